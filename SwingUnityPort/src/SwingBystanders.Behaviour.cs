/*
 * Drives how street bystanders react to the player: reactions to having a gun aimed at them,
 * spreading that alarm to neighbours, knocking them down or killing them, and recording on the
 * player's record any harm he caused. Most public entry points are static and act through the
 * shared Instance and its _civs list, so they do nothing when no instance exists. Harm reaches the
 * record through ByHim, which sorts victims by side. Blasts and blows on civs who sit in vehicles
 * go to the seated-occupant groups through HitSeated and SeatBlow. Line-of-sight helpers and hit
 * tests by point or segment let other systems ask which civ is visible, standing or lying at a
 * spot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBystanders
    {
        /// <summary>
        /// A null civ returns false. A posted civ can still react if its side is Innocent.
        /// </summary>
        public static bool AimReaches(Civ c)
        {
            return c != null && c.routeActive && c.state == "stand" && !c.isDead && !c.seated && !c.mark && !c.carried && (!c.posted || c.side == Side.Innocent);
        }

        /// <summary>
        /// Passes a null source, so AimCatch treats every qualifying civ near the point as a
        /// bystander and none is excluded.
        /// </summary>
        public static void AimedNear(Vector3 atSource, Vector3 him)
        {
            if (Instance != null)
            {
                Instance.AimCatch(atSource, null, him);
            }
        }

        /// <summary>
        /// Reacts only once per stance. Modes 1, 2 and 4 already hold a reaction, and a panicked
        /// civ in mode 3 is left alone. Only a fresh target goes on to AimReact.
        /// </summary>
        public static void AimedAt(Civ c, Vector3 him)
        {
            if (Instance == null || !AimReaches(c))
            {
                return;
            }
            // Stamped before the mode checks, so the time refreshes even when no new reaction
            // follows.
            c.aimLast = Time.time;
            if (c.aimMode == 1 || c.aimMode == 2 || c.aimMode == 4)
            {
                return;
            }
            if (c.aimMode == 3 && c.panicT > 0.6f)
            {
                return;
            }
            Instance.AimReact(c, him);
        }

        /// <summary>
        /// Writes a shared static timestamp. Nothing in this file reads it back.
        /// </summary>
        public static void AimFired()
        {
            _aimShotAt = Time.time;
        }

        /// <summary>
        /// Counts hands-up (1) and cowering (2) civs only. Mode 4 flinchers are not counted.
        /// Returns 0 with no instance.
        /// </summary>
        public static int AimStanding()
        {
            if (Instance == null)
            {
                return 0;
            }
            int n = 0;
            foreach (Civ c in Instance._civs)
            {
                if (c.aimMode == 1 || c.aimMode == 2)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Ground-plane distance divided by U gives meters. The distance band picks two thresholds,
        /// and r is compared against them: below pound raises hands, below pound+rise cowers,
        /// anything else flinches inside 14 m or bolts beyond it. Example: at 5 m, pound is 0.55
        /// and rise is 0.2, so r=0.6 cowers and r=0.8 flinches. At 25 m, pound is 0.15 and rise is
        /// 0, so any r of 0.15 or more bolts.
        /// </summary>
        private void AimReact(Civ c, Vector3 him)
        {
            float meters = Mathf.Sqrt((him.x - c.pos.x) * (him.x - c.pos.x) + (him.z - c.pos.z) * (him.z - c.pos.z)) / U;
            // r depends only on the civ's id, so the same civ at the same distance picks the same
            // branch each time, unless panic overrides it below.
            float r = Frac01(c.id * 0.7548777f + 0.13f);
            float pound = meters < 9f ? 0.55f : meters < 20f ? 0.32f : 0.15f;
            float rise = meters < 9f ? 0.2f : meters < 20f ? 0.14f : 0f;
            // Clears timers from any earlier stance so an old watch, duck, film or gun state
            // cannot carry into the new reaction.
            c.fameMode = 0;
            c.watchT = 0f;
            c.duckT = 0f;
            c.idleT = 0f;
            c.filmWant = 0f;
            c.aimT = 0f;
            c.aimLine = 0;
            c.flinch = 1f;
            c.gunMode = 0;
            // Setting r to 1 fails both thresholds, since pound+rise is at most 0.75. A panicked
            // civ that is not posted therefore always flinches or bolts.
            if (c.panicT > 0.6f && !c.posted)
            {
                r = 1f;
            }
            // Posted or laid civs always cower whatever r is. This branch returns early, so it
            // makes its own AimCatch and log calls instead of the shared ones at the end.
            if (c.posted || c.laid)
            {
                c.aimMode = 2;
                c.aimBreak = 99f;
                // Random.value is in 0..1, so the next step lands 1.8 to 2.6 s ahead.
                c.aimNext = Time.time + 1.8f + UnityEngine.Random.value * 0.8f;
                c.routePanic = false;
                c.hasFlee = false;
                c.panicT = 0f;
                if (c.woman)
                {
                    // The line is chosen by id modulo the table length, so each civ repeats the
                    // same cower line.
                    SayWoman(c, CowerLines[c.id % CowerLines.Length], true);
                }
                else
                {
                    Say(c, CowerLines[c.id % CowerLines.Length], true);
                }
                AimCatch(c.pos, c, him);
                Debug.Log("[SWING] aim · a " + (c.woman ? "woman" : "man") + (c.posted ? " at work" : " sat down") + " " + meters.ToString("0") + " m off: ducks");
                return;
            }
            if (r < pound)
            {
                c.aimMode = 1;
                // aimBreak is fixed per id on a 3.5 s base, while aimNext falls 1.5 to 2.1 s
                // ahead.
                c.aimBreak = 3.5f + Frac01(c.id * 0.31f) * 6f;
                c.aimNext = Time.time + 1.5f + UnityEngine.Random.value * 0.6f;
                c.routePanic = false;
                c.hasFlee = false;
                c.panicT = 0f;
                if (c.woman)
                {
                    // Adding (int)(Time.time*3) moves the index every third of a second, so
                    // repeated hands-up reactions vary their line.
                    SayWoman(c, HandsFirst[(c.id + (int)(Time.time * 3f)) % HandsFirst.Length], true);
                }
                else
                {
                    Say(c, HandsFirst[(c.id + (int)(Time.time * 3f)) % HandsFirst.Length], true);
                }
            }
            else if (r < pound + rise)
            {
                c.aimMode = 2;
                c.aimBreak = 99f;
                c.aimNext = Time.time + 1.8f + UnityEngine.Random.value * 0.8f;
                c.routePanic = false;
                c.hasFlee = false;
                c.panicT = 0f;
                if (c.woman)
                {
                    // Women in this branch either plead in words or scream, depending on
                    // WomenPlead.
                    if (WomenPlead())
                    {
                        SayWoman(c, CowerLines[c.id % CowerLines.Length], true);
                    }
                    else
                    {
                        SwingSfx.Scream(ChestOf(c), true);
                    }
                }
                else
                {
                    Say(c, CowerLines[c.id % CowerLines.Length], true);
                }
            }
            else if (meters < 14f)
            {
                // Mode 4 is the close-range flinch. Men say "what" about 60% of the time, women
                // gasp, and others stay silent.
                c.aimMode = 4;
                if (!c.woman && UnityEngine.Random.value < 0.6f)
                {
                    Say(c, "what", true);
                }
                else if (c.woman)
                {
                    SwingSfx.CivGasp(ChestOf(c));
                }
            }
            else
            {
                // Far away and past both thresholds, the civ runs at once.
                AimBolt(c, true);
            }
            // Alarm spreads from the target's own position. Passing c excludes it from the
            // bystander pass.
            AimCatch(c.pos, c, him);
            Debug.Log("[SWING] aim · a " + (c.woman ? "woman" : "man") + " " + meters.ToString("0") + " m off: " + (c.aimMode == 1 ? "hands up" : c.aimMode == 2 ? "cowers" : c.aimMode == 4 ? "flinches, then runs" : "runs"));
        }

        /// <summary>
        /// Alarms up to 14 idle standing civs within AimCatchReach*U of the point. Each gets one
        /// draw r: within near of the gunman and r&lt;0.3 raises hands, otherwise r&lt;0.8 bolts,
        /// and the rest flinch and look. Example: r=0.2 far from the gunman bolts, because the near
        /// test fails and 0.2&lt;0.8. Sound is limited to one gasp and at most one "gun" shout per
        /// call.
        /// </summary>
        private void AimCatch(Vector3 at, Civ src, Vector3 him)
        {
            float reach = AimCatchReach * U;
            float near = 40.56f;
            int w = 0;
            bool seen = false;
            bool heard = false;
            // w counts only civs actually affected. Skipped civs do not use up the cap of 14.
            for (int i = 0; i < _civs.Count && w < 14; i++)
            {
                Civ c = _civs[i];
                // Civs already reacting (aimMode not 0) or panicked above 0.6 are left alone, as
                // are posted, seated, dead, carried and marked ones.
                if (c == src || !c.routeActive || c.state != "stand" || c.posted || c.mark || c.seated || c.isDead || c.carried || c.aimMode != 0 || c.panicT > 0.6f)
                {
                    continue;
                }
                float dx = c.pos.x - at.x;
                float dz = c.pos.z - at.z;
                if (dx * dx + dz * dz > reach * reach)
                {
                    continue;
                }
                w++;
                float hx = c.pos.x - him.x;
                float hz = c.pos.z - him.z;
                float r = UnityEngine.Random.value;
                c.fameMode = 0;
                c.watchT = 0f;
                if (hx * hx + hz * hz < near * near && r < 0.3f)
                {
                    c.aimMode = 1;
                    c.aimT = 0f;
                    c.aimLine = 1;
                    // aimLast is set 1.2 s ahead of now rather than to now.
                    c.aimLast = Time.time + 1.2f;
                    c.aimBreak = 2.5f + UnityEngine.Random.value * 2f;
                    c.aimNext = Time.time + 2f + UnityEngine.Random.value;
                    c.flinch = 0.7f;
                }
                else if (r < 0.8f)
                {
                    AimBolt(c, false);
                }
                else
                {
                    c.flinch = 0.8f;
                    c.lookT = 2f;
                    c.idleT = 1.2f + UnityEngine.Random.value;
                }
                // The first affected civ always gasps. The shout goes to a later man whose draw
                // was under 0.8, which covers both hands-up and bolting.
                if (!seen)
                {
                    seen = true;
                    SwingSfx.CivGasp(ChestOf(c));
                }
                else if (!heard && !c.woman && r < 0.8f)
                {
                    heard = true;
                    Say(c, "gun", false);
                }
            }
        }

        /// <summary>
        /// Sorts harm by victim side. Officers always count, kill or hurt (1 or 0.25), and anger
        /// the police, except an army officer while SwingArmy is active. Crooks count only when
        /// killed, and not for army crooks under NoCredit. A helpless non-army crook is recorded as
        /// Helpless instead of Crook. Every other side is recorded as Defenceless with the caller's
        /// amount and reason.
        /// </summary>
        private static void ByHim(Side side, bool army, bool killed, float amount, string why, Vector3 at, bool helpless)
        {
            if (side == Side.Officer)
            {
                if (army && SwingArmy.Active)
                {
                    Debug.Log("[SWING] record · an army officer by his hand: the army's rule, nothing counted");
                    return;
                }
                SwingMorality.Harm(SwingMorality.Who.Cop, killed ? 1f : 0.25f, killed ? "officer killed" : "officer hurt", at, false, false, false);
                Debug.Log(string.Concat("[SWING] record · by his hand: ", killed ? "officer killed" : "officer hurt", " (not an innocent) — wanted ", SwingWanted.Stars));
                // The director is looked up once and cached in a static field. If none is found it
                // stays null and the lookup repeats on the next officer harm.
                if (_byHimDirector == null)
                {
                    _byHimDirector = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
                }
                // at is in the record's space and is scaled by U for the police call. Without a
                // director, null opponents are passed.
                SwingOpponentAI.AngerPoliceAtPlayer(at * U, _byHimDirector != null ? _byHimDirector.Opponents : null);
                return;
            }
            if (side == Side.Crook)
            {
                if (!killed || (army && SwingArmyRules.NoCredit))
                {
                    return;
                }
                bool mercy = helpless && !army;
                SwingMorality.Harm(mercy ? SwingMorality.Who.Helpless : SwingMorality.Who.Crook, 1f, mercy ? "crook finished off" : "crook taken down", at, false, false, false);
                SwingGoals.Count("crook", 1);
                SwingGoals.Xp(15);
                Debug.Log("[SWING] record · by his hand: crook taken down (not an innocent)");
                return;
            }
            SwingMorality.Harm(SwingMorality.Who.Defenceless, amount, why, at, false, false, false);
        }

        /// <summary>
        /// A null civ counts as an innocent who is not helpless. A civ is helpless when it is not
        /// seated. Army is always false here.
        /// </summary>
        public static void ByHim(Civ c, bool killed, float amount, string why, Vector3 at)
        {
            ByHim(c != null ? c.side : Side.Innocent, false, killed, amount, why, at, c != null && !c.seated);
        }

        /// <summary>
        /// Walks civs from the end so that removing the current civ in DiscardSeated does not shift
        /// the indices still to visit. The guard skips an index if the list has shrunk below it.
        /// Seated and marked civs are untouched. Civs past Max that are not posted are discarded.
        /// Civs that were in play are retired through RetireCorpse with a respawn delay of 0.35 to
        /// 2.75 s. Returns discarded plus retired, then zeroes the alert and gun state.
        /// </summary>
        public static int Reseed()
        {
            SwingBystanders b = Instance;
            if (b == null)
            {
                return 0;
            }
            int kept = 0;
            for (int i = b._civs.Count - 1; i >= 0; i--)
            {
                if (i >= b._civs.Count)
                {
                    continue;
                }
                Civ c = b._civs[i];
                if (c == null || c.seated || c.mark)
                {
                    continue;
                }
                SwingCombatWeb.ClearTarget(c);
                if (i >= Max && !c.posted)
                {
                    DiscardSeated(c);
                    kept++;
                    continue;
                }
                // A civ counts as having been in play if it is on a route, dead, or still has an
                // active root. Idle unspawned slots are skipped.
                bool moved = c.routeActive || c.isDead || (c.root != null && c.root.gameObject.activeSelf);
                if (!moved)
                {
                    continue;
                }
                if (b.RetireCorpse(c))
                {
                    c.spawnDelay = 0.35f + UnityEngine.Random.value * 2.4f;
                    if (c.posted)
                    {
                        // Resets the posted civ's return time.
                        c.postBackAt = 0f;
                    }
                    kept++;
                }
            }
            _alertT = 0f;
            _alertLevel = 0f;
            _gunT = 0f;
            return kept;
        }

        /// <summary>
        /// Null-safe. Clears the seat flag and the flesh dummy on the mesh, drops the civ from the
        /// live list, then destroys its GameObject. After this the civ must not be used.
        /// </summary>
        public static void DiscardSeated(Civ c)
        {
            if (c == null)
            {
                return;
            }
            c.seated = false;
            if (c.mesh != null && c.mesh.root != null)
            {
                SwingFleshDummy.Clear(c.mesh.root);
            }
            if (Instance != null)
            {
                Instance._civs.Remove(c);
            }
            if (c.root != null)
            {
                UnityEngine.Object.Destroy(c.root.gameObject);
            }
        }

        /// <summary>
        /// Releases a carried civ. A held ragdoll brain is switched off first. The dead, and any
        /// civ when there is no instance, stay down for at least 12 s. Sedated civs stay down for
        /// their remaining sleep. Only awake living civs are placed at feetSource and stood up.
        /// </summary>
        public static void SetDown(Civ c, Vector3 feetSource)
        {
            if (c == null)
            {
                return;
            }
            c.carried = false;
            if (c.rag != null && c.rag.Brain.mode == SwingRagdollBrain.Mode.Held)
            {
                c.rag.Brain.mode = SwingRagdollBrain.Mode.Off;
            }
            if (c.isDead || Instance == null)
            {
                c.downT = Mathf.Max(c.downT, 12f);
                return;
            }
            if (SwingSedation.Asleep(c))
            {
                c.downT = Mathf.Max(c.downT, SwingSedation.SleepLeft(c));
                return;
            }
            c.pos = feetSource;
            Instance.PopStanding(c);
        }

        /// <summary>
        /// Faces the civ away from the last alert point. If it stands almost on that point, it
        /// faces away from the player instead. If both are degenerate, it faces +x. Example: alert
        /// at the origin and civ at (0,0,5) gives Atan2(0,1)=0, facing along +z, away from the
        /// alert. The civ is then reset to panicked standing with fresh animation memory and sent
        /// to a flee point.
        /// </summary>
        private void PopStanding(Civ c)
        {
            float x = c.pos.x - _alertX;
            float z = c.pos.z - _alertZ;
            float len = Mathf.Sqrt(x * x + z * z);
            if (len < 0.01f && _playerT)
            {
                Vector3 h = _playerT.position * U;
                x = c.pos.x - h.x;
                z = c.pos.z - h.z;
                len = Mathf.Sqrt(x * x + z * z);
            }
            if (len < 0.0001f)
            {
                x = 1f;
                z = 0f;
                len = 1f;
            }
            // Atan2 takes x first, so a heading of 0 points along +z.
            c.facing = Mathf.Atan2(x / len, z / len);
            c.state = "stand";
            c.downT = 0f;
            c.moveSpeed = 0f;
            c.hitCd = 0.35f;
            c.panicT = Mathf.Max(c.panicT, 4f);
            c.routePanic = true;
            c.idleT = 0f;
            if (c.mesh != null && c.mesh.root)
            {
                c.mesh.root.localRotation = Quaternion.identity;
            }
            // A new Memory drops any animation state left over from the carry or ragdoll.
            c.mem = new SwingBipedAnim.Memory();
            FleePoint(c);
        }

        /// <summary>
        /// Positions come in scaled by U and are divided back to world space. Returns true with no
        /// main camera, when the point is off-screen, or when it is farther than SightM. Within 2 m
        /// it is always in sight. Otherwise it counts as hidden only when both the tallM-high ray
        /// and the 0.3 m ray are blocked.
        /// </summary>
        public static bool OutOfSight(Vector3 sourcePos, float tallM = 1.8f)
        {
            Camera cam = Camera.main;
            if (!cam || HiddenFromView(sourcePos))
            {
                return true;
            }
            Vector3 c = cam.transform.position;
            Vector3 p = sourcePos / U;
            float dist = Vector3.Distance(c, p);
            if (dist > SightM)
            {
                return true;
            }
            if (dist < 2f)
            {
                return false;
            }
            return SightCut(c, p + Vector3.up * tallM) && SightCut(c, p + Vector3.up * 0.3f);
        }

        /// <summary>
        /// The ray is shortened by 0.8 so that geometry right at the target point is not counted as
        /// blocking. Rays under 0.5 after that never block. Only colliders without an attached
        /// rigidbody block, so moving bodies do not hide anything. At most _sightHits.Length hits
        /// are examined.
        /// </summary>
        private static bool SightCut(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float dist = d.magnitude - 0.8f;
            if (dist < 0.5f)
            {
                return false;
            }
            int n = Physics.RaycastNonAlloc(a, d.normalized, _sightHits, dist, -37, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (_sightHits[i].collider != null && _sightHits[i].collider.attachedRigidbody == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Never hidden near a network peer within 60. Otherwise a point behind the camera
        /// (z&lt;=0) or outside the 0..1 viewport counts as hidden. With no main camera it is also
        /// hidden.
        /// </summary>
        public static bool HiddenFromView(Vector3 sourcePos)
        {
            if (SwingNet.NearPeer(sourcePos, 60f))
            {
                return false;
            }
            Camera cam = Camera.main;
            if (!cam)
            {
                return true;
            }
            Vector3 vp = cam.WorldToViewportPoint(sourcePos / U);
            return vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f;
        }

        /// <summary>
        /// at and radius are in world space and scaled by U to match civ positions. A civ is
        /// reached when its horizontal distance and its vertical gap are each within r. Push scales
        /// with falloff times blast exposure. Example: force 100, d=0.8r, full exposure gives
        /// falloff 0.2, k=1 and push 52, which is not lethal because 0.2 is not above 0.35. At
        /// d=0.5r the push is 70 and the blast is lethal.
        /// </summary>
        public static void Blast(Vector3 at, float radius, float force)
        {
            SwingGarments.Blast(at, radius);
            SwingBystanders b = Instance;
            if (b == null)
            {
                return;
            }
            Vector3 p = at * U;
            float r = radius * U;
            bool his = SwingCabCrew.HisRound;
            foreach (Civ c in b._civs)
            {
                if (c == null || c.root == null || !c.root.gameObject.activeSelf)
                {
                    continue;
                }
                float dx = c.pos.x - p.x;
                float dz = c.pos.z - p.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > r || Mathf.Abs(c.pos.y - p.y) > r)
                {
                    continue;
                }
                float inv = d > 0.001f ? 1f / d : 0f;
                float falloff = 1f - d / r;
                // Standing civs are tested from their position. Ragdolled civs are tested from
                // ragdoll node 1, with a lower height.
                float seen = (c.state != "ragdoll" || c.rag == null) ? SwingBlastSight.Standing(c.pos / U, 1.7f, c.root) : SwingBlastSight.Lying(c.rag.N[1].pos / U, 1.6f, c.root);
                if (seen < 0.05f)
                {
                    continue;
                }
                falloff *= seen;
                float k = Mathf.Min(1f, 0.4f + seen);
                // Zeroing hitCd stops Hit's cooldown check from swallowing the blast after a
                // recent blow.
                c.hitCd = 0f;
                bool wasAlive = !c.isDead;
                Hit(c, dx * inv, dz * inv, force * (0.4f + 0.6f * falloff) * k, force * 0.5f * (0.4f + 0.6f * falloff) * k, falloff > 0.35f, false);
                // Only civs alive before the blast are recorded, as killed (1) or hurt (0.3), when
                // the round is his.
                if (his && wasAlive)
                {
                    ByHim(c, c.isDead, c.isDead ? 1f : 0.3f, c.isDead ? "innocent killed" : "innocent hurt", c.pos / U);
                }
            }
            // Seated occupants get the same blast in world units, as a ring blow that costs 1 when
            // it kills.
            HitSeated(new SeatBlow
            {
                at = at,
                reach = radius,
                force = force,
                up = force * 0.5f,
                harm = Harm.Blast,
                ring = true,
                his = his,
                cost = 1f,
                why = "innocent killed",
            });
        }

        /// <summary>
        /// Needs either a single target (only) or a positive reach. Web harm raises NotARound
        /// around the occupant calls, and the finally block lowers it again even if a call throws.
        /// Returns the total number struck across all occupant groups.
        /// </summary>
        public static int HitSeated(SeatBlow b)
        {
            if (b.only == null && b.reach <= 0f)
            {
                return 0;
            }
            int n = 0;
            bool kept = b.harm == Harm.Web;
            if (kept)
            {
                SwingFleshDummy.NotARound++;
            }
            try
            {
                n += SwingTrafficOccupants.Struck(in b);
                n += SwingCopCars.StruckAboard(in b);
                n += SwingCabCrew.Struck(in b);
                n += SwingHeliCrew.StruckAny(in b);
                n += SwingBoats.StruckHelm(in b);
                n += SwingAircraft.StruckPilots(in b);
                n += SwingSeatBody.Struck(in b);
            }
            finally
            {
                if (kept)
                {
                    SwingFleshDummy.NotARound--;
                }
            }
            return n;
        }

        /// <summary>
        /// Divides the position and reach by U into world units and packs them into a SeatBlow.
        /// </summary>
        public static int HitSeated(Vector3 atSource, float reachSource, float nx, float nz, float force, float up, bool lethal, Harm harm, bool his = true, float cost = 0f, string why = null, bool ring = false, Transform not = null)
        {
            return HitSeated(new SeatBlow
            {
                at = atSource / U,
                reach = reachSource / U,
                dir = new Vector3(nx, 0f, nz),
                force = force,
                up = up,
                lethal = lethal,
                harm = harm,
                ring = ring,
                his = his,
                cost = cost,
                why = why,
                not = not,
            });
        }

        /// <summary>
        /// Applies a 0.24 s per-key cooldown on seated hits. Blasts and single-target blows skip
        /// the check but still refresh the cooldown. Above 48 entries, expired keys are first
        /// collected into a reusable list, because entries cannot be removed while the dictionary
        /// is being enumerated. A null key is never ready.
        /// </summary>
        public static bool SeatReady(object key, in SeatBlow b)
        {
            if (key == null)
            {
                return false;
            }
            float t = Time.time;
            float gone;
            if (b.harm != Harm.Blast && b.only == null && _seatCd.TryGetValue(key, out gone) && t < gone)
            {
                return false;
            }
            if (_seatCd.Count > 48)
            {
                _seatCdGone.Clear();
                foreach (KeyValuePair<object, float> pair in _seatCd)
                {
                    if (pair.Value < t)
                    {
                        _seatCdGone.Add(pair.Key);
                    }
                }
                for (int i = 0; i < _seatCdGone.Count; i++)
                {
                    _seatCd.Remove(_seatCdGone[i]);
                }
                _seatCdGone.Clear();
            }
            _seatCd[key] = t + 0.24f;
            return true;
        }

        public static void SeatHurt(object key, in SeatBlow b, Side side, bool army, bool killed, Vector3 at, bool count = true)
        {
            // Blast and fire harm play no personal hit sound here.
            if (b.harm != Harm.Blast && b.harm != Harm.Fire)
            {
                SwingSfx.PersonHit(key, at, killed, b.harm == Harm.Blow || b.harm == Harm.Speed, false, false, false);
            }
            // Blows that are not his, or that have a single target, play their sound but never
            // reach the record.
            if (!count || !b.his || b.only != null)
            {
                return;
            }
            // An innocent hurt with no cost is ignored. Kills always count.
            if (side == Side.Innocent && b.cost <= 0f && !killed)
            {
                return;
            }
            // A kill costs at least 1, or more if cost is higher. A hurt costs its cost, or 0.3
            // when there is none. A kill reason that is null or mentions "hurt" or "beaten"
            // becomes "innocent killed". A hurt with no reason becomes "innocent hurt".
            ByHim(side, army, killed, killed ? Mathf.Max(1f, b.cost) : (b.cost > 0f ? b.cost : 0.3f), killed ? (b.why == null || b.why.Contains("hurt") || b.why.Contains("beaten") ? "innocent killed" : b.why) : (b.why ?? "innocent hurt"), at);
        }

        /// <summary>
        /// Appends seated civs near me from cabs, helicopters, boats and aircraft. The list is not
        /// cleared first. A null list is ignored.
        /// </summary>
        public static void SeatedCivs(Vector3 me, float r, List<Civ> into)
        {
            if (into == null)
            {
                return;
            }
            SwingCabCrew.Civs(me, r, into);
            SwingHeliCrew.Civs(me, r, into);
            SwingBoats.HelmCivs(me, r, into);
            SwingAircraft.PilotCivs(me, r, into);
        }

        /// <summary>
        /// Measures from the upper-body bone, falling back to the root, in unscaled space. On a
        /// match it overwrites chest and pos in scaled space, with pos half a unit below the chest,
        /// so callers get fresh coordinates.
        /// </summary>
        internal static bool SeatedNear(Civ c, Vector3 me, float r)
        {
            if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy || c.isDead)
            {
                return false;
            }
            var rig = c.mesh != null ? c.mesh.Rig : null;
            Vector3 chestM = (rig != null && rig.BoneUpperBody != null ? rig.BoneUpperBody.position : c.root.position);
            if ((chestM - me).sqrMagnitude > r * r)
            {
                return false;
            }
            c.chest = chestM * U;
            c.pos = (chestM + Vector3.down * 0.5f) * U;
            return true;
        }

        /// <summary>
        /// Seated civs are redirected to HitSeated as a single-target Blow. Others are shoved
        /// visibly even during cooldown, but the ragdoll, death, sound and alert steps are skipped
        /// while hitCd is above zero.
        /// </summary>
        public static void Hit(Civ c, float nx, float nz, float force = 72f, float up = 18f, bool lethal = false, bool head = false, int hurtJoint = -1, bool floored = false, Vector3? at = null)
        {
            if (c == null || c.root == null || !c.root.gameObject.activeSelf)
            {
                return;
            }
            if (c.seated)
            {
                HitSeated(new SeatBlow { only = c, dir = new Vector3(nx, 0f, nz), force = force, up = up, lethal = lethal, harm = Harm.Blow });
                return;
            }
            if (c.mesh != null)
            {
                SwingFleshDummy.Shove(c.mesh, nx, nz, force, up);
            }
            if (c.hitCd > 0f)
            {
                return;
            }
            if (c.carried)
            {
                Debug.Log("[SWING] carry · a blow that isn't his on the one on his shoulder (" + force.ToString("0") + (lethal ? ", lethal" : "") + ")");
            }
            // When following over the network, the hit is also sent as a request for civs whose id
            // is in range, and netOwnT is set.
            if (SwingNet.Following && c.id >= 0 && c.id < Max)
            {
                SwingNet.CivHitAsk(c.id, nx, nz, force, up, lethal, head, hurtJoint, floored);
                c.netOwnT = 1.6f;
            }
            bool wasAlive = !c.isDead;
            SwingRigRagdoll rag = EnsureRagdoll(c, true);
            if (rag != null)
            {
                rag.Launch(Vector3.zero, nx, nz, force, up);
                // The civ falls to the floor if floored is asked for, if up exceeds 24, or if
                // force exceeds 95. The hurt point is at, else the chest, else 9 above the feet.
                rag.Think(new Vector3(nx, 0f, nz), force, hurtJoint, !lethal && wasAlive, floored || up > 24f || force > 95f, at.HasValue ? at.Value * U : (c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f));
            }
            c.state = "ragdoll";
            if (lethal)
            {
                c.isDead = true;
                c.downT = 30f;
            }
            else
            {
                // A non-lethal blow keeps the civ down 2 to 2.7 s. A lethal one keeps it down 30
                // s.
                c.downT = 2f + UnityEngine.Random.value * 0.7f;
            }
            if (wasAlive)
            {
                SwingSfx.PersonHit(c, (c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f) / U, lethal, false, true, c.woman, head);
            }
            c.hitCd = 0.24f;
            c.routePanic = true;
            c.panicT = Mathf.Max(c.panicT, 4.5f);
            c.moveSpeed = 0f;
            TriggerAlert(c.pos.x, c.pos.z, 1.7f, 0.8f);
        }

        /// <summary>
        /// Damage over toughness, with toughness floored at 0.05, divided by 100. Example: 150
        /// damage at toughness 1 gives 1.5, read as 1.5 of a man.
        /// </summary>
        public static float ManOf(float force, float up)
        {
            return SwingOpponentDamage.HitDamage(force, up, null) / Mathf.Max(0.05f, SwingOpponentDamage.Toughness) / 100f;
        }

        /// <summary>
        /// Kills only when FistPowered is on and the blow reaches one man.
        /// </summary>
        public static bool Kills(float force, float up)
        {
            return SwingVehicleImpact.FistPowered && ManOf(force, up) >= 1f;
        }

        internal static Transform Him
        {
            get
            {
                if (!(Instance != null))
                {
                    return null;
                }
                return Instance._playerT;
            }
        }

        /// <summary>
        /// Returns true only when this blow killed a civ that was alive. Carried civs are ignored.
        /// Non-lethal or non-killing blows may record a hurt on non-innocents when countHurt is
        /// set. Kills show gore scaled by man*shows, unless the civ is seated or shows is 0, and
        /// are logged and recorded as killed.
        /// </summary>
        public static bool HisBlow(Civ c, float nx, float nz, float force, float up, bool countHurt = false, float shows = 1f, int hurtJoint = -1, Vector3? touched = null)
        {
            if (c == null || c.root == null)
            {
                return false;
            }
            if (c.carried)
            {
                return false;
            }
            bool wasAlive = !c.isDead;
            bool blow = Kills(force, up);
            // Read before Hit, because Hit sets hitCd to 0.24 and every blow would otherwise look
            // non-countable.
            bool countable = c.seated || c.hitCd <= 0f;
            // hurtJoint 2 is passed on as a head hit.
            Hit(c, nx, nz, force, up, blow, hurtJoint == 2, hurtJoint, false, touched);
            if (!blow || !wasAlive || !c.isDead)
            {
                if (countHurt && countable && wasAlive && c.side != Side.Innocent)
                {
                    ByHim(c, false, 0f, null, (c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f) / U);
                }
                return false;
            }
            float man = ManOf(force, up);
            if (!c.seated && shows > 0f)
            {
                SwingCarGore.Blow(c, new Vector3(nx, 0f, nz), man * shows);
            }
            Vector3 at = (c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 9f) / U;
            // The same message either way. The first form logs without a stack trace.
            if (SwingBreakable.NoSlamHitch)
            {
                Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", new object[] { string.Format("[SWING] street · a hard blow ({0:0.00} of a man) killed {1}{2}", man, c.side == Side.Officer ? "an officer" : c.side == Side.Crook ? "a crook" : "an innocent", SwingBreakable.GoreOn ? string.Empty : " (gore off: nothing shows)") });
            }
            else
            {
                Debug.Log(string.Format("[SWING] street · a hard blow ({0:0.00} of a man) killed {1}{2}", man, c.side == Side.Officer ? "an officer" : c.side == Side.Crook ? "a crook" : "an innocent", SwingBreakable.GoreOn ? string.Empty : " (gore off: nothing shows)"));
            }
            ByHim(c, true, 1f, "innocent killed", at);
            return true;
        }

        /// <summary>
        /// Returns the first standing, active civ near the point. Laid civs are tested by distance
        /// to the segment from laidA to laidB, with the projection clamped to its ends. Others use
        /// horizontal distance plus the smaller of the vertical gaps to heights 3.5*scale and
        /// 9*scale. Example: scale 1, point 4 above pos and 1 aside, r=2 gives 1+0.25=1.25, under
        /// 4, so it hits.
        /// </summary>
        public static Civ CivAt(float x, float y, float z, float r)
        {
            SwingBystanders b = Instance;
            if (b == null)
            {
                return null;
            }
            float r2 = r * r;
            for (int i = 0; i < b._civs.Count; i++)
            {
                Civ c = b._civs[i];
                if (!c.routeActive || c.root == null || !c.root.gameObject.activeSelf || c.state != "stand")
                {
                    continue;
                }
                float s = c.scale;
                if (c.laid)
                {
                    Vector3 a0 = c.laidA;
                    Vector3 d = c.laidB - c.laidA;
                    float lx = d.sqrMagnitude;
                    float f = lx < 0.0001f ? 0f : Mathf.Clamp01(((x - a0.x) * d.x + (y - a0.y) * d.y + (z - a0.z) * d.z) / lx);
                    float ex = x - (a0.x + d.x * f);
                    float ey = y - (a0.y + d.y * f);
                    float ez = z - (a0.z + d.z * f);
                    if (ex * ex + ey * ey + ez * ez < r2)
                    {
                        return c;
                    }
                    continue;
                }
                float dx = x - c.pos.x;
                float dz = z - c.pos.z;
                float cdy = y - (c.pos.y + 3.5f * s);
                float hdy = y - (c.pos.y + 9f * s);
                if (dx * dx + dz * dz + Mathf.Min(cdy * cdy, hdy * hdy) < r2)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies only when a mesh remains but its root object is gone and the civ is not
        /// ragdolled. The civ's own root is then destroyed and both references cleared.
        /// </summary>
        private bool RigLost(Civ c)
        {
            if (c.mesh == null || c.mesh.root != null || c.state == "ragdoll")
            {
                return false;
            }
            if (c.root)
            {
                UnityEngine.Object.Destroy(c.root.gameObject);
            }
            c.root = null;
            c.mesh = null;
            return true;
        }

        /// <summary>
        /// Hit test for downed civs. It passes civs within 2.5*U horizontally, then checks every
        /// ragdoll node against r plus 0.2*U. Civs with a missing or inactive mesh root are
        /// skipped, as are unseated civs while KeepsBreaking is on.
        /// </summary>
        public static Civ DownAt(float x, float y, float z, float r)
        {
            SwingBystanders b = Instance;
            if (b == null)
            {
                return null;
            }
            float r2 = (r + 0.2f * U) * (r + 0.2f * U);
            float radius = 2.5f * U;
            float radius2 = radius * radius;
            Vector3 p = new Vector3(x, y, z);
            for (int i = 0; i < b._civs.Count; i++)
            {
                Civ c = b._civs[i];
                if (c.state != "ragdoll" || c.rag == null || c.root == null || !c.root.gameObject.activeSelf)
                {
                    continue;
                }
                if (c.mesh != null && (c.mesh.root == null || !c.mesh.root.gameObject.activeInHierarchy))
                {
                    continue;
                }
                if (SwingBreakable.KeepsBreaking && !c.seated)
                {
                    continue;
                }
                float dx = x - c.pos.x;
                float dz = z - c.pos.z;
                if (dx * dx + dz * dz > radius2)
                {
                    continue;
                }
                foreach (var n in c.rag.N)
                {
                    if (n != null && (n.pos - p).sqrMagnitude < r2)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first downed, unseated civ whose body lies along the segment from from to to.
        /// at defaults to to and is set by RoundIntoDown on a hit. A limp mesh not yet kept is
        /// first registered with a callback that holds a dead civ down for at least 30 s.
        /// </summary>
        public static Civ DownAlong(Vector3 from, Vector3 to, float hole, bool crossfire, out Vector3 at)
        {
            at = to;
            SwingBystanders b = Instance;
            if (b == null)
            {
                return null;
            }
            for (int i = 0; i < b._civs.Count; i++)
            {
                Civ d = b._civs[i];
                if (d.state != "ragdoll" || d.seated || d.rag == null || d.root == null || !d.root.gameObject.activeSelf || d.mesh == null)
                {
                    continue;
                }
                if (d.mesh.Limp != null && !SwingFleshDummy.Kept(d.mesh))
                {
                    Civ had = d;
                    SwingFleshDummy.Keeps(d.mesh, d.rag, null, delegate
                    {
                        if (had.isDead)
                        {
                            had.downT = Mathf.Max(had.downT, 30f);
                        }
                    });
                }
                if (!d.mesh.LimpHeld && SwingFleshDummy.Near(d.rag, null, from, to))
                {
                    Civ tooK = d;
                    // Uses the shirt colour when the civ has a shirt, else a fixed grey. Success
                    // returns this civ at once, leaving later civs unchecked.
                    if (SwingFleshDummy.RoundIntoDown(d.mesh, d.shirt != null ? d.shirt.color : new Color(0.35f, 0.33f, 0.3f), d.rag, null, from, to, hole, null, null, delegate
                        {
                            if (tooK.isDead)
                            {
                                tooK.downT = Mathf.Max(tooK.downT, 30f);
                            }
                        }, crossfire, out at))
                    {
                        return d;
                    }
                }
            }
            return null;
        }
    }
}
