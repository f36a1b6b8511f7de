/*
 * Fires web strands from the player's wrists toward the camera's aim point and resolves the blows
 * they deliver. Strike picks a target by raycasting through a viewport point and fans three
 * strands per free hand. Each strand is spawned through the shared shot pool and mirrored over
 * SwingNet, and then ComboHits applies pull or throw blows inside a stage-specific cone under one
 * shared contact budget. WebHitOpponents is a separate static test that strikes only the first
 * thing within close reach, checking opponents, vehicles, standing and seated bystanders, actors
 * and then animals. Combat positions here are in source units: multiplying a world position by U
 * converts into them and dividing converts back.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Fires web strands from the player's hands and applies the web combo's hits to the world.
    /// </summary>
    public sealed class SwingWebStrike : MonoBehaviour
    {
        /// <summary>
        /// For example, CastStrip's 170 source-unit reach becomes 170 / 6.76 ≈ 25.1 world metres.
        /// </summary>
        const float U = 6.76f; // source units -> this Unity world's metres
        /// <summary>
        /// Each hand casts three strands: index 1 is the centre strand, and indices 0 and 2 are
        /// rotated to either side of it.
        /// </summary>
        const int Strips = 3;

        /// <summary>The shared web force, read from the rag config.</summary>
        public static float WebForce => SwingRagConfig.WebForce;

        public SwingProceduralRig rig;
        public SwingPlayerMotor motor;
        public SwingWebSystem webs;
        public Camera aimCamera;

        // ===== Strikes =====
        // Per combo stage: strand fan spread, hit range, half cone angle and maximum contacts.
        static readonly float[] Fan = { 0.15f, 0.19f, 0.26f };
        /// <summary>
        /// Indexed by the stage after Strike clamps it to 0..2. Ranges are in source units because
        /// ComboHits measures distances from head, which is body * U; stage 2's 56 is about 8.3
        /// metres.
        /// </summary>
        static readonly float[] ComboRange = { 42f, 46f, 56f };
        /// <summary>
        /// Half-angles in radians; ComboHits compares against their cosine, so stage 0's 0.21 rad
        /// (about 12°) becomes cos ≈ 0.978.
        /// </summary>
        static readonly float[] ComboHalf = { 0.21f, 0.25f, 0.34f };
        /// <summary>
        /// One budget shared by opponents, the rival, standing and seated bystanders and actors
        /// within a single ComboHits call.
        /// </summary>
        static readonly int[] ComboMax = { 2, 2, 4 };
        /// <summary>
        /// Used by CastStrip for every strand, and as the reticle probe mask when there is no web
        /// system.
        /// </summary>
        public LayerMask stripMask = ~(1 << 2); // everything but Ignore Raycast
        /// <summary>
        /// Cached lazily with FindFirstObjectByType and shared by the instance method ComboHits and
        /// the static WebHitOpponents. Unity's null checks treat a destroyed object as null, so a
        /// stale cache triggers a fresh lookup.
        /// </summary>
        static SwingOpponentDirector _director;
        static SwingRival _rival;
        /// <summary>
        /// Fetched only when a combo first lands a contact.
        /// </summary>
        SwingPlayerCombatState _combatState;

        static SwingWebStrike _instance;
        /// <summary>
        /// Returns the instance registered in Awake, or searches the scene when none is registered
        /// or it has been destroyed.
        /// </summary>
        public static SwingWebStrike Instance
        {
            get
            {
                if (!_instance) _instance = FindFirstObjectByType<SwingWebStrike>();
                return _instance;
            }
        }

        void Awake()
        {
            // The first instance to wake keeps the slot; later ones do not replace it.
            if (!_instance) _instance = this;
        }

        void OnDestroy()
        {
            // Cleared only by its owner, so destroying a duplicate leaves the live instance
            // registered.
            if (_instance == this) _instance = null;
        }

        void Start()
        {
            // Fills only the references left empty in the inspector; Strike repeats these lookups
            // because it can run before Start or after a reference is destroyed.
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!webs) webs = GetComponent<SwingWebSystem>();
            if (!rig) rig = GetComponentInChildren<SwingProceduralRig>();
            if (!aimCamera) aimCamera = Camera.main;
        }

        /// <summary>
        /// Trigger colliders are ignored. On a miss it still returns the far end of the ray, with a
        /// normal facing back along it, so a strand can be drawn whether or not it hit.
        /// </summary>
        bool CastStrip(Vector3 from, Vector3 dir, out Vector3 point, out Vector3 normal)
        {
            float max = 170f / U;
            if (Physics.Raycast(new Ray(from, dir), out var hit, max, stripMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }

            point = from + dir * max;
            normal = -dir;
            return false;
        }

        [Header("Diagnostics")]
        public bool logStrike = true;

        public void Strike(int stage)
        {
            // The early returns skip everything below, including the network messages and the
            // impact flash.
            if (!SwingAbilityWheel.WebsEnabled) return; // webs switched off - nothing fires.
            stage = Mathf.Clamp(stage, 0, 2);
            if (!aimCamera) aimCamera = Camera.main;
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!webs) webs = GetComponent<SwingWebSystem>();
            if (!rig) rig = GetComponentInChildren<SwingProceduralRig>();
            if (!aimCamera || !motor)
            {
                Debug.LogWarning($"[SWING] Web strike aborted: camera={(aimCamera ? "OK" : "NULL")} motor={(motor ? "OK" : "NULL")}");
                return;
            }

            // Aim through the reticle point (aimViewportY) used for webs and grapple alike.
            Vector3 aim = aimCamera.transform.forward;
            Vector3 body = motor.transform.position;
            Vector3 target;
            // Reticle probe length is 1.6 times the web system's grapple range, or 992 source
            // units (about 146.7 metres) when there is no web system.
            float reel = webs ? webs.grappleRange * 1.6f : 992f / U;
            Vector2 aimPoint = new Vector2(0.5f, webs ? webs.aimViewportY : 0.66f);
            // His own body is not the reticle's point: the nearest hit that is not him.
            bool onReticle = false;
            RaycastHit reticle = default;
            // RaycastAll gives no distance order, so the loop keeps the nearest hit itself and
            // skips colliders under the player's own transform.
            foreach (RaycastHit h in Physics.RaycastAll(aimCamera.ViewportPointToRay(aimPoint), reel,
                    webs ? webs.grappleMask : stripMask, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(transform) && (!onReticle || h.distance < reticle.distance)) { reticle = h; onReticle = true; }
            if (onReticle)
            {
                target = reticle.point;
            }
            else
            {
                // With nothing under the reticle, the aim falls on a point 90 source units along
                // the camera forward and 6 up, about 13.3 m and 0.9 m.
                target = body + aim * (90f / U) + Vector3.up * (6f / U);
            }

            Vector3 baseDir = (target - body);
            // A target sitting on the body would give a zero vector, which cannot be normalised,
            // so camera forward is used instead.
            if (baseDir.sqrMagnitude < 1e-8f) baseDir = aim;
            baseDir.Normalize();

            // Stage 2 fires from both hands; earlier stages from the combo's lead hand.
            bool[] hands = stage == 2 ? new[] { false, true } : new[] { SwingCombat.WebLeadSide(stage) >= 0f };

            // When there is no pool, strands are still cast and sent over the network, but none
            // are spawned or counted in fired.
            SwingWebShot pool = SwingWebShot.Instance;
            float spacing = Fan[stage];
            int fired = 0;
            foreach (bool left in hands)
            {
                // A busy hand plays no thwip and casts no strands.
                if (webs && webs.HandBusy(left)) continue; // this hand is busy; the other may still fire.
                if (webs) webs.PlayThwip(left);
                // Without a rig, strands start 6 source units above the body.
                Vector3 wrist = rig ? rig.GetWristWorld(left) : body + Vector3.up * (6f / U);
                Vector3 wd = target - wrist;
                // Each hand aims from its own wrist at the shared target, so the two hands' centre
                // strands converge there.
                wd = wd.sqrMagnitude < 1e-8f ? baseDir : wd.normalized;
                for (int i = 0; i < Strips; i++)
                {
                    // Maps i = 0, 1, 2 to off = -1, 0, 1. The outer strands turn about world up by
                    // ±spacing radians; at stage 2 that is ±0.26 rad, about ±14.9°.
                    float off = ((float)i / 2f) * 2f - 1f;
                    Vector3 d = i == 1 ? wd : Quaternion.AngleAxis(off * spacing * Mathf.Rad2Deg, Vector3.up) * wd;
                    bool hit = CastStrip(wrist, d, out Vector3 p, out Vector3 n);
                    if (pool)
                    {
                        pool.Spawn(wrist, p, n, hit, true);
                        fired++;
                    }

                    // Sent for every strand, whether it hit and whether the pool exists.
                    SwingNet.PowerStrand(wrist, p);
                }
            }

            if (logStrike)
                Debug.Log($"[SWING] Web strike stage {stage}: {fired} strand(s), " +
                          "pool=" + (pool ? "OK" : "NULL") + " rig=" + (rig ? "OK" : "NULL") + " " +
                          $"hands={hands.Length}");

            // Runs whatever fired counts, so blows still land when both hands were busy.
            ComboHits(stage, baseDir, body);
            SwingNet.PowerCone(body, baseDir, stage); // the cone punch lands for the partner too.
            SwingImpactFlash.Fire(1f);
        }

        /// <summary>Real body contact per fan stage: no body, no force.</summary>
        void ComboHits(int stage, Vector3 baseDir, Vector3 body)
        {
            // Contacts are spent in a fixed order: opponents, the rival, standing bystanders,
            // seated bystanders, then actors, each stopping once struck reaches max. At stage 2
            // vehicles are hit as well without using the budget. Early stages pull targets toward
            // the player and stage 2 pushes them away.
            if (!_director) _director = FindFirstObjectByType<SwingOpponentDirector>();
            if (!_rival) _rival = FindFirstObjectByType<SwingRival>();
            float range = ComboRange[stage];
            // A target passes when the cosine between baseDir and the direction to it, Dot(to,
            // baseDir) / dist, is at least this value.
            float cone = Mathf.Cos(ComboHalf[stage]);
            int max = ComboMax[stage];
            int struck = 0;
            // The player's position converted to source units and raised 6, matching the units of
            // opponent and bystander positions.
            Vector3 head = body * U + Vector3.up * 6f;

            if (_director)
            {
                var opps = _director.Opponents;
                for (int i = 0; opps != null && i < opps.Count && struck < max; i++)
                {
                    var o = opps[i];
                    if (o == null || SwingOpponentDirector.Off(o) || o.vanPassenger) continue;
                    // Only opponents in the "stand" or "recover" state can be hit.
                    bool upright = o.state == "stand" || o.state == "recover";
                    if (!upright) continue;
                    Vector3 to = o.N[1].pos - head;
                    float dist = to.magnitude;
                    // Rejects anything nearer than 1.2 source units, beyond range or outside the
                    // cone; the minimum distance also keeps the division by dist away from zero.
                    if (dist < 1.2f || dist > range || Vector3.Dot(to, baseDir) / dist < cone) continue;

                    // Clearing cd also lets WebHitOpponents, which skips opponents with cd > 0,
                    // strike this opponent straight away.
                    o.cd = 0f;
                    // Horizontal parts of the unit direction to the target; the early stages
                    // negate them so the push points back toward the player.
                    float nx = to.x / dist, nz = to.z / dist;
                    if (stage < 2)
                    {
                        // Early stages pull the target in.
                        SwingOpponentDamage.Hit(o, -nx, -nz, 54f, 10f);
                    }
                    else
                    {
                        // The final stage throws the target away.
                        SwingOpponentDamage.Hit(o, nx, nz, 104f, 26f);
                    }
                    struck++;
                }
            }

            // Vehicles are hit only at stage 2, inside a sphere centred halfway along the range
            // with radius half the range, and they never use the contact budget.
            if (stage >= 2)
            {
                Vector3 center = head + baseDir.normalized * (range * 0.5f);
                // The counter is raised only for this call, and the finally block restores it even
                // if ApplyAt throws.
                SwingFleshDummy.NotARound += 1;
                try
                {
                    SwingVehicleImpact.ApplyAt(center, range * 0.5f, head, 199.68f, 46.8f, 5f, 2f);
                }
                finally
                {
                    SwingFleshDummy.NotARound -= 1;
                }
            }

            // The rival takes the same range and cone test, and is skipped once down or when the
            // budget is spent.
            if (_rival && struck < max && !_rival.Down)
            {
                Vector3 to = _rival.ChestPos - head;
                float dist = to.magnitude;
                if (dist >= 1.2f && dist <= range && Vector3.Dot(to, baseDir) / dist >= cone)
                {
                    float nx = to.x / dist, nz = to.z / dist;
                    if (stage < 2)
                    {
                        _rival.TakeHit(-nx, -nz, 54f, 10f, 0.25f);
                    }
                    else
                    {
                        _rival.TakeHit(nx, nz, 104f, 26f, 0.25f);
                    }

                    struck++;
                }
            }

            var crowd = SwingBystanders.Instance;
            if (crowd != null && struck < max)
            {
                var civs = crowd.Civs;
                for (int i = 0; civs != null && i < civs.Count && struck < max; i++)
                {
                    var c = civs[i];
                    // Skips bystanders that are off their route, have no root, or whose root is
                    // inactive.
                    if (c == null || !c.routeActive || c.root == null || !c.root.gameObject.activeSelf)
                        continue;
                    if (c.state != "stand" || c.hitCd > 0f) continue;
                    Vector3 to = c.chest - head;
                    float dist = to.magnitude;
                    if (dist < 1.2f || dist > range || Vector3.Dot(to, baseDir) / dist < cone) continue;
                    float nx = to.x / dist, nz = to.z / dist;
                    // When HisBlow reports false, ByHim charges the blow as harm: 0.15 for early
                    // stages and 0.3 for the last, at the chest position converted to world
                    // metres.
                    bool svc = stage < 2
                        ? SwingBystanders.HisBlow(c, -nx, -nz, 46f, 9f)
                        : SwingBystanders.HisBlow(c, nx, nz, 92f, 24f);
                    // An unresolved blow on a bystander is charged as harm.
                    if (!svc)
                        SwingBystanders.ByHim(c, c.isDead,
                            stage < 2 ? 0.15f : 0.3f,
                            "innocent hurt", c.chest / U);
                    struck++;
                }
            }

            // Seated bystanders share the same contact budget.
            if (struck < max)
                struck += SwingBystanders.HitSeated(new SwingBystanders.SeatBlow
                {
                    at = head / U, reach = range / U, dir = baseDir, cone = cone,
                    force = stage < 2 ? 46f : 92f,
                    up = stage < 2 ? 9f : 24f,
                    harm = SwingBystanders.Harm.Web, his = true,
                    cost = stage < 2 ? 0.15f : 0.3f,
                    why = "innocent hurt"
                });

            // Actors are searched in world metres and given only the budget that is left, max -
            // struck. The stage < 2 flag marks a pulling blow.
            if (struck < max)
            {
                struck += SwingActor.Cone(
                    head / U, baseDir, 1.2f / U, range / U, cone, max - struck,
                    stage < 2 ? 46f : 92f,
                    stage < 2 ? 9f : 24f, stage < 2,
                    stage < 2 ? "reeled in by a web" : "thrown by a web");
            }

            // Any landed contact shakes the player; the final stage also flashes.
            if (struck > 0)
            {
                // A landed contact shakes the player by 0.7 at stage 2 and 0.3 otherwise.
                if (_combatState == null) _combatState = GetComponent<SwingPlayerCombatState>();
                if (_combatState != null) _combatState.AddShake(stage == 2 ? 0.7f : 0.3f);
                if (stage == 2) SwingImpactFlash.Fire(1f);
            }
        }

        /// <summary>Web hit test: the first opponent, vehicle, bystander, actor or animal in reach is struck.</summary>
        public static bool WebHitOpponents(Vector3 headSource, float dirX, float dirZ)
        {
            // headSource is in source units. Without a director or an opponent list the method
            // returns false before any other kind of target is tried.
            if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
            if (_director == null) return false;
            var opps = _director.Opponents; if (opps == null) return false;
            // A zero horizontal direction strikes nothing; otherwise it is normalised, so for
            // example (3, 4) becomes (0.6, 0.8).
            float dl = Mathf.Sqrt(dirX * dirX + dirZ * dirZ); if (dl < 1e-5f) return false;
            float dx = dirX / dl, dz = dirZ / dl;
            for (int i = 0; i < opps.Count; i++)
            {
                var o = opps[i];
                if (o == null || SwingOpponentDirector.Off(o)) continue;
                // Opponents on cooldown, removed corpses and van passengers are skipped.
                if (o.cd > 0f) continue;
                if (o.corpseRemoved) continue;
                if (o.vanPassenger) continue;
                // Reach is 4.5 source units, measured to N[1].
                if (Vector3.Distance(headSource, o.N[1].pos) >= 4.5f) continue;
                // Force is at least 102, or 92% of WebForce when that is larger; lift is at least
                // 18, or 62% of Up.
                float force = Mathf.Max(102f, WebForce * 0.92f);
                float up = Mathf.Max(18f, SwingRagConfig.Up * 0.62f);
                // A captured, living opponent takes damage capped so it keeps at least one health.
                if (SwingCombatWeb.HeldCountFor(o) > 0 && !o.Dead)
                {
                    // For example, health 10 and Toughness 0.5 cap the damage at 9 × 0.5 = 4.5;
                    // Toughness is floored at 0.05, and health of 1 or less gives a cap of 0.
                    float softCap = Mathf.Max(0f, o.health - 1f) * Mathf.Max(0.05f, SwingOpponentDamage.Toughness);
                    SwingOpponentDamage.Hit(o, dx, dz, force, up, null,
                        Mathf.Min(SwingOpponentDamage.HitDamage(force, up), softCap),
                        false, -1, false, false);
                }
                else
                    SwingOpponentDamage.Hit(o, dx, dz, force, up);
                // Only the first opponent in list order that passes is struck, not the nearest
                // one.
                return true;
            }

            // Vehicles in reach are flung by the web.
            SwingFleshDummy.NotARound += 1;
            try
            {
                // Vehicles within 22 source units are hit from a point 22 units behind along the
                // web's direction. Force is scaled by 3.2 × 0.55 = 1.76 and lift by 1.7, and any
                // vehicle affected ends the search.
                if (SwingVehicleImpact.ApplyAt(headSource, 22f, headSource - new Vector3(dx, 0f, dz) * 22f,
                    Mathf.Max(102f, WebForce * 0.92f) * 3.2f * 0.55f,
                    Mathf.Max(18f, SwingRagConfig.Up * 0.62f) * 1.7f,
                    5f, 2f, false) > 0) return true;
            }
            finally
            {
                SwingFleshDummy.NotARound -= 1;
            }

            var crowd = SwingBystanders.Instance;
            if (crowd != null)
            {
                var civs = crowd.Civs;
                for (int i = 0; civs != null && i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c == null || !c.routeActive || c.root == null || !c.root.gameObject.activeSelf ||
                        c.state != "stand" || c.hitCd > 0f) continue;
                    if (Vector3.Distance(headSource, c.chest) >= 4.5f) continue;
                    bool svc = false;
                    // Held bystanders take a plain Hit with svc left false, so their harm is
                    // always charged; others go through HisBlow.
                    if (SwingCombatWeb.HeldCountFor(c) > 0)
                        SwingBystanders.Hit(c, dx, dz, Mathf.Max(92f, WebForce * 0.82f), 20f);
                    else
                        svc = SwingBystanders.HisBlow(c, dx, dz, Mathf.Max(92f, WebForce * 0.82f), 20f);
                    // An unresolved blow on a bystander is charged as harm.
                    if (!svc)
                        SwingBystanders.ByHim(c, c.isDead,
                            0.3f, "innocent hurt", c.chest / U);
                    return true;
                }
            }

            // Seated bystanders are hit the same way.
            if (SwingBystanders.HitSeated(headSource, 4.5f, dx, dz,
                Mathf.Max(92f, WebForce * 0.82f), 20f, false,
                SwingBystanders.Harm.Web, true, 0.3f,
                "innocent hurt") > 0) return true;

            // An actor found within reach ends the search only if Struck returns true; otherwise
            // the search falls through to animals.
            var target = SwingActor.Near(headSource / U, 4.5f / U);
            if (target != null)
            {
                if (target.Struck(dx, dz, Mathf.Max(92f, WebForce * 0.82f), 20f, false, headSource / U,
                    "hit by a web", 0f, default, true)) return true;
            }

            // Uses the same world-metre reach and the same force and lift as the bystander blows.
            if (SwingAnimals.BlowAlong(headSource / U, 4.5f / U, dx, dz,
                Mathf.Max(92f, WebForce * 0.82f), 20f, "hit by a web"))
            {
                // A web landing on a big cat knocks it out of its leap.
                if (SwingAnimals.LastBlown != null && SwingAnimals.LastBlown.keeper is SwingBigCat wbc)
                    wbc.Webbed();
                return true;
            }
            // Nothing within reach was struck.
            return false;
        }
    }
}
