/*
 * Keeps a pool of tracer rounds that gunners, visual-only ghosts and ownerless sources launch, and
 * moves each live round every frame, testing it against the world. Each frame Update splits a
 * round's travel into one to eight sub-steps. Each sub-step is tested in a fixed order: solid
 * geometry first, then vehicles, aircraft, animals, downed bodies, walls, water, standing
 * opponents, actors, the rival, bystanders, the player and networked players. The first test that
 * claims the round ends it. Round positions are kept unscaled and divided by U before any Physics
 * query or transform write; hit distances come back multiplied by U. Awake must run before any
 * shot, because it sets Instance, the cached director and player, and the tracer material. Tracers
 * are never destroyed: a finished one is hidden and reused by the next shot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Every round in the world, the player's opponents' and any other source's, stepped along its flight
    /// and tested against everything it can strike.
    /// </summary>
    public sealed class SwingBullets : MonoBehaviour
    {
        /// <summary>
        /// Pool of every tracer made so far. It only grows, through NewTracer, and the alive flag
        /// marks the entries in use.
        /// </summary>
        private readonly List<Tracer> _tracers = new List<Tracer>(64);
        /// <summary>
        /// Scratch buffer shared by ClearLine and FirstSolid, so each call overwrites the last
        /// one's results. RaycastNonAlloc keeps at most 12 hits, and any further colliders along
        /// the line are not seen.
        /// </summary>
        private static readonly UnityEngine.RaycastHit[] _lineHits = new UnityEngine.RaycastHit[12];
        private Material _tracerMat;
        private Mesh _boxMesh;
        /// <summary>
        /// Scale divisor: tracer positions divided by U give the positions used for Physics and
        /// transforms, and Physics distances multiplied by U give tracer units again.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Set in Awake; if several components wake, the last one wins.
        /// </summary>
        public static SwingBullets Instance { get; private set; }
        public const float BulletSpeed = 430f;
        public const float BulletRange = 620f;
        /// <summary>
        /// Lifetime of a default round in seconds: 620 / 430 ≈ 1.44 s. Update ends a round on
        /// whichever comes first, this lifetime or the travelled distance reaching its range.
        /// </summary>
        public const float BulletLife = BulletRange / BulletSpeed;
        public const float DmgRifle = 9f, DmgPistol = 6f;

        // Stamped when a gunner fires at him.
        public static float ShotAtHimAt = -99f;
        /// <summary>
        /// Same stamp as ShotAtHimAt, but written only when the gunner's faction is crook. Both
        /// start at -99, so any elapsed-time comparison reads as long ago until the first shot.
        /// </summary>
        public static float CrookShotAtHimAt = -99f;

        /// <summary>
        /// One pooled round. p and v are its position and velocity in unscaled units; swept is the
        /// last point already passed to the light and glass sweeps; owner is null for FireFrom
        /// rounds.
        /// </summary>
        private sealed class Tracer
        {
            public bool alive;
            public Transform mesh;
            public Vector3 p;
            public Vector3 v;
            public float life;
            /// <summary>
            /// Distance flown so far; the round ends once this reaches range.
            /// </summary>
            public float travelled;
            public SwingOpponent owner;
            /// <summary>
            /// Limits each round to one whiz sound near the player.
            /// </summary>
            public bool whizzed;
            /// <summary>
            /// Limits each round to one carve into the giant's gore body.
            /// </summary>
            public bool carved;
            /// <summary>
            /// A ghost round skips every damage test and is stopped only by solids, water, range,
            /// the street surface or city boxes.
            /// </summary>
            public bool ghost;
            public Vector3 swept;
            public float range = BulletRange;
        }

        /// <summary>
        /// Director and player are looked up once here. If neither exists yet, they stay null and
        /// the code that needs them is skipped from then on.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _director = FindFirstObjectByType<SwingOpponentDirector>();
            _player = FindFirstObjectByType<SwingPlayerCombatState>();
            _tracerMat = new Material(Shader.Find("Unlit/Color")) { color = Hex(0xffe9a0) };
            _boxMesh = SwingPrimitives.Cube;
        }

        /// <summary>
        /// Splits a 0xRRGGBB integer into channels from 0 to 1; for example 0x80FF00 gives (0.502,
        /// 1, 0).
        /// </summary>
        private static Color Hex(int rgb) =>
            new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>
        /// Sets a tracer going: places and orients its mesh and shows it.
        /// </summary>
        private static void Shown(Tracer t)
        {
            SwingReplay.Touch(t.mesh);
            // LookRotation needs a non-zero direction, so a round with near-zero velocity keeps
            // whatever rotation its mesh had before.
            if (t.v.sqrMagnitude > 1e-8f)
                t.mesh.SetPositionAndRotation(t.p / U, Quaternion.LookRotation(t.v.normalized, Vector3.up));
            t.mesh.gameObject.SetActive(true);
            SwingReplay.Touch(t.mesh);
        }

        /// <summary>
        /// Builds a hidden child box stretched to 5.2 along its forward axis, so that LookRotation
        /// on the velocity draws it as a streak. The box is added to the pool and returned for the
        /// caller to fill.
        /// </summary>
        private Tracer NewTracer()
        {
            var go = new GameObject("Tracer", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = _boxMesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _tracerMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The size is divided by U like every position written to a transform.
            go.transform.localScale = new Vector3(0.22f, 0.22f, 5.2f) / U;
            go.SetActive(false);
            var t = new Tracer { mesh = go.transform };
            _tracers.Add(t);
            return t;
        }

        /// <summary>Whether the gunner's head has a clear line to the target.</summary>
        public static bool GunnerLOS(SwingOpponent o, Vector3 target, bool targetIsPlayer)
        {
            var from = o.N[1].pos;
            // The target point is raised 6 above a player and 1.5 above any other target, the same
            // offsets FireGunnerShot adds to its aim.
            float eyeShrink = targetIsPlayer ? 6f : 1.5f;
            Vector3 to = new Vector3(target.x, target.y + eyeShrink, target.z);
            if (!ClearLine(from, to)) return false;

            // After the Physics test, four points at 1/5, 2/5, 3/5 and 4/5 of the line are checked
            // against the city boxes. For a line from x=0 to x=10 these are x=2, 4, 6 and 8; the
            // two end points are not sampled.
            const int rimSamples = 4;
            for (int i = 1; i <= rimSamples; i++)
            {
                float f = i / (rimSamples + 1f);
                float rx = from.x + (to.x - from.x) * f;
                float ry = from.y + (to.y - from.y) * f;
                float rz = from.z + (to.z - from.z) * f;
                if (SwingCityBoxes.BlocksRound(rx, ry, rz)) return false;
            }
            return true;
        }
        /// <summary>
        /// Casts in scaled space and reports a clear line unless some hit is a collider other than
        /// the player, apartment glass or a non-kinematic rigidbody. The first such collider
        /// returns false. A line shorter than 0.001 scaled units counts as clear.
        /// </summary>
        public static bool ClearLine(Vector3 fromSrc, Vector3 toSrc)
        {
            Vector3 from = fromSrc / U, to = toSrc / U - from;
            float d = to.magnitude;
            if (d < 0.001f) return true;
            int count = Physics.RaycastNonAlloc(new Ray(from, to / d), _lineHits, d,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = _lineHits[i].collider;
                if (c == null || IsPlayer(c) || c.GetComponent<SwingApartmentGlass>() != null) continue;
                var rb = c.attachedRigidbody;
                // Dynamic rigidbodies never block a line; only static and kinematic colliders do.
                if (rb != null && !rb.isKinematic) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the player motor on first need and caches its transform in a static field. Until a
        /// motor exists, the search runs again on every call. Any collider under that transform
        /// counts as the player.
        /// </summary>
        private static bool IsPlayer(Collider c)
        {
            if (_playerRoot == null)
            {
                var motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (motor != null) _playerRoot = motor.transform;
            }
            return _playerRoot != null && c.transform.IsChildOf(_playerRoot);
        }

        /// <summary>
        /// Returns the nearest hit along the segment that is not the player, not a car box, and
        /// that SwingBars.Stops accepts. hit.distance is in scaled units. Segments shorter than
        /// 1e-5 scaled units return false with a default hit.
        /// </summary>
        private static bool FirstSolid(Vector3 fromSrc, Vector3 toSrc, out RaycastHit hit)
        {
            hit = default;
            Vector3 from = fromSrc / U, to = toSrc / U - from;
            float d = to.magnitude;
            if (d < 1e-5f) return false;
            int count = Physics.RaycastNonAlloc(new Ray(from, to / d), _lineHits, d,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var h  = _lineHits[i];
                var c  = h.collider;
                // Hits farther than the current nearest are dropped before the costlier checks
                // run.
                if (c == null || IsPlayer(c) || h.distance >= nearest) continue;
                if (SwingGunner.CarBox(c)) continue;                // car shells are handled by Vehicles
                // Stops takes the hit by ref and may change it, so the distance is tested against
                // nearest once more below.
                if (!SwingBars.Stops(ref h, to / d)) continue;
                if (h.distance >= nearest) continue;
                nearest = h.distance; hit = h; found = true;
            }
            return found;
        }
        private SwingOpponentDirector _director;
        private SwingPlayerCombatState _player;
        /// <summary>
        /// Static so that the static IsPlayer can fill and read it.
        /// </summary>
        private static Transform _playerRoot;
        /// <summary>
        /// Stamps the shot times, raises alarms and alerts, picks the muzzle, aims with a lead and
        /// random spread, then takes a pooled tracer and sends the shot to sound and the network. A
        /// crook is reported to the cop cars even when the shot is not aimed at the player.
        /// </summary>
        public void FireGunnerShot(SwingOpponent o, Vector3 aimAt, bool atPlayer, Vector3 playerVel)
        {
            if (atPlayer)
            {
                ShotAtHimAt = Time.time;
                if (o.faction == "crook") CrookShotAtHimAt = Time.time;
            }
            if (o.faction == "crook") SwingCopCars.Report(o.anchor);
            SwingStrayCats.Heard(o.anchor / U, 35f);

            // The first shot from a crook raises the alarm and sets every cop looking for a target.
            if (o.faction == "crook" && !o.cityCrook && !SwingOpponentAI.CrookAlarm)
            {
                // The alarm is a static flag, so only the first crook shot that is not from a city
                // crook sets the site, alerts bystanders and resets every cop's tgtCd.
                SwingOpponentAI.CrookAlarm = true;
                SwingOpponentAI.CrookAlarmSite = o.N != null ? o.N[1].pos : o.anchor;
                SwingBystanders.TriggerAlert(o.anchor.x, o.anchor.z, 4f, 1f);
                if (_director != null)
                {
                    var all = _director.Opponents;
                    for (int i = 0; i < all.Count; i++)
                        if (all[i].faction == "cop") all[i].tgtCd = 0f;
                }
            }

            // o.N[9].pos is used unless the gun prop exists and its root object is active.
            Vector3 muzzle = o.N[9].pos;
            if (o.gunProp != null && o.gunProp.root != null && o.gunProp.root.gameObject.activeSelf)
                muzzle = o.gunProp.MuzzleWorld;

            // Only for player targets that are not a network peer. When PinAim returns true it may
            // have rewritten aimAt, and the lead velocity is dropped so the round heads straight
            // for that point.
            if (atPlayer && !SwingNet.TargetIsPeer
                && SwingCover.PinAim(o, ref aimAt))
                playerVel = Vector3.zero;

            // Aim at his centre and lead him by his own velocity.
            float pSpeed = atPlayer ? playerVel.magnitude : 0f;
            // The lead time is half the straight flight time, capped at 0.4 s. For example, at 172
            // units away: 172 / 430 = 0.4, halved to 0.2 s, so a player moving at 50 is led by 10
            // units.
            float tFly = atPlayer ? Mathf.Min(0.4f, Vector3.Distance(muzzle, aimAt) / BulletSpeed * 0.5f) : 0f;
            var targetVel = atPlayer ? playerVel : Vector3.zero;
            Vector3 dir = new Vector3(
                aimAt.x + targetVel.x * tFly - muzzle.x,
                aimAt.y + (atPlayer ? 6f : 1.5f) + targetVel.y * tFly - muzzle.y,
                aimAt.z + targetVel.z * tFly - muzzle.z).normalized;
            // Spread grows with how fast he runs.
            float spread = 0.028f + Mathf.Min(0.11f, pSpeed * 0.00045f);
            // Spread is 0.028 plus 0.00045 per unit of player speed, and the extra part is capped
            // at 0.11. At speed 100 this gives 0.073, and the cap (0.138) is reached at about 244.
            // Each axis gets a uniform offset in [-spread, spread] before the direction is
            // normalised again.
            dir += new Vector3((Random.value - 0.5f) * 2 * spread,
                               (Random.value - 0.5f) * 2 * spread,
                               (Random.value - 0.5f) * 2 * spread);
            dir.Normalize();

            Tracer t = null;
            // Reuses the first dead tracer in list order; the pool grows only when every tracer is
            // alive.
            for (int k = 0; k < _tracers.Count; k++)
                if (!_tracers[k].alive) { t = _tracers[k]; break; }
            if (t == null) t = NewTracer();
            t.alive = true; t.life = BulletLife; t.range = BulletRange;
            // The round starts 2.6 units ahead of the muzzle. swept starts at the same point, so
            // the light and glass sweeps begin there.
            t.p = muzzle + dir * 2.6f; t.v = dir * BulletSpeed; t.travelled = 0f;
            // Every per-round flag is reset because the tracer may be a reused one.
            t.owner = o; t.whizzed = false; t.carved = false; t.ghost = false;
            t.swept = t.p;
            Shown(t);
            if (o.gunProp != null) o.gunProp.flashT = 0.06f;
            SwingSfx.EnemyShot(muzzle / U, o.role == "swat" || o.faction == "crook");
            SwingNet.ManFired(o, muzzle, dir);
        }

        /// <summary>
        /// A visual-only round: it flies and shows like a gunner's shot but strikes nothing alive.
        /// </summary>
        public void FireGhost(SwingOpponent o, Vector3 from, Vector3 dir)
        {
            // No alarm, stamp or network report is made. dir is used as given, so its length
            // scales the round's speed. owner may be null.
            if (o != null && o.gunProp != null && o.gunProp.root != null && o.gunProp.root.gameObject.activeSelf)
                from = o.gunProp.MuzzleWorld;
            Tracer t = null;
            for (int k = 0; k < _tracers.Count; k++)
                if (!_tracers[k].alive) { t = _tracers[k]; break; }
            if (t == null) t = NewTracer();
            // Same lifetime and speed as a gunner round.
            t.alive = true; t.life = BulletLife; t.range = BulletRange;
            t.p = from + dir * 2.6f; t.v = dir * BulletSpeed; t.travelled = 0f;
            t.owner = o; t.whizzed = false; t.carved = false; t.ghost = true;
            t.swept = t.p;
            Shown(t);
            if (o != null && o.gunProp != null) o.gunProp.flashT = 0.06f;
            // A missing owner counts the same as a swat or crook gunner for the sound.
            SwingSfx.EnemyShot(from / U, o == null || o.role == "swat" || o.faction == "crook");
        }

        /// <summary>A round with no gunner behind it, fired from any source with its own range.</summary>
        public void FireFrom(Vector3 fromSource, Vector3 dirSource, float rangeSource, float spread = 0.02f)
        {
            // A near-zero direction fires nothing. Range is floored at 1 and life is range /
            // BulletSpeed, so time and distance run out together; for example, range 215 gives
            // life 0.5 s. With no owner, the round uses the non-rifle hole and can hit the player
            // and anyone of any faction.
            if (dirSource.sqrMagnitude < 1e-6f) return;
            SwingStrayCats.Heard(fromSource / U, 35f);
            Vector3 dir = dirSource.normalized;
            dir += new Vector3((Random.value - 0.5f) * 2 * spread,
                               (Random.value - 0.5f) * 2 * spread,
                               (Random.value - 0.5f) * 2 * spread);
            dir.Normalize();
            Tracer t = null;
            for (int k = 0; k < _tracers.Count; k++)
                if (!_tracers[k].alive) { t = _tracers[k]; break; }
            if (t == null) t = NewTracer();
            t.alive = true;
            t.p = fromSource + dir * 2.6f; t.v = dir * BulletSpeed; t.travelled = 0f;
            t.owner = null; t.ghost = false;
            t.range = Mathf.Max(1f, rangeSource);
            t.life = t.range / BulletSpeed;
            t.whizzed = false; t.carved = false;
            t.swept = t.p;
            Shown(t);
            SwingSfx.EnemyShot(fromSource / U, true);
        }

        /// <summary>
        /// For each live round, its life is reduced first. An expired round skips stepping and is
        /// retired below in the same frame.
        /// </summary>
        private void Update()
        {
            float dtf = Time.deltaTime;
            var opps = _director != null ? _director.Opponents : null;
            for (int i = 0; i < _tracers.Count; i++)
            {
                var t = _tracers[i];
                if (!t.alive) continue;
                t.life -= dtf;
                bool hit = t.life <= 0f;
                float metres = t.v.magnitude * dtf;
                // One sub-step per 5 units of travel, clamped to 1..8. At 430 and dt = 1/60 the
                // round moves 7.17 units, which gives 2 sub-steps of dt/2. At dt = 0.1 it moves 43
                // units, which gives 9, clamped to 8.
                int steps = Mathf.Max(1, Mathf.Min(8, Mathf.CeilToInt(metres / 5f)));
                float h = dtf / steps;

                // _path is static and rebuilt for each tracer; PassedGlass reads it after the
                // sub-steps.
                _path.Clear();                 // every step's start, breached glass or not
                _path.Add(t.swept / U);
                for (int s = 0; s < steps && !hit; s++)
                {
                    Vector3 stepFrom = t.p;
                    t.p += t.v * h;
                    Vector3 dir = t.v.normalized;

                    bool blocked = FirstSolid(stepFrom, t.p, out var hit0);
                    Vector3 to = t.p;
                    // When a solid is hit, the segment given to the later tests ends 1 unit past
                    // the hit, with the scaled distance times U. For example, a wall at scaled 0.5
                    // is 3.38 units away, so the tests stop at 4.38. Vehicles are tested on this
                    // clipped segment before the wall can claim the round.
                    if (blocked && hit0.distance * U + 1f < (t.p - stepFrom).magnitude)
                        to = stepFrom + dir * (hit0.distance * U + 1f);

                    // Vehicles come first, so the wall behind a car can't take the round instead.
                    if (!t.ghost && Vehicles(t, stepFrom, to)) { hit = true; break; }

                    // Aircraft: its shell, then its pilot.
                    if (!t.ghost)
                    {
                        Vector3 a = stepFrom / U;
                        Vector3 wallToo = blocked ? hit0.point : t.p / U;
                        Vector3 dir2 = t.v.normalized;
                        float reach = (wallToo - a).magnitude;

                        // Lamps are shot along the segment whatever else it hits.
                        SwingAircraft.ShootLampsAlong(a, wallToo, null, false);
                        bool pilotHit = SwingAircraft.PilotAlong(a, wallToo, null, false, out var ph);

                        // When the pilot is struck, the shell counts only if it is hit no more
                        // than 0.2 past the pilot's distance. Otherwise the shell is searched up
                        // to 0.4 past the segment's reach.
                        var craft = SwingAircraft.ShellNear(wallToo, reach + 0.5f, null, null, false);
                        if (craft != null)
                        {
                            if (SwingBulletMark.Instance.TryHitCar(craft, a - dir2 * 0.2f, dir2, pilotHit ? ph.dist + 0.2f : reach + 0.4f, out var cPt, out _))
                            { SwingSfx.EnemyImpact(cPt, true);
                              SwingCarDamage.Shot(craft, cPt + dir2 * 0.05f, dir2, HoleOf(t), true); SwingBulletMark.Instance.HitCar(craft, cPt - dir2 * 1.2f, dir2, 2.5f, HoleOf(t));
                              // Impact points come back in scaled units and are multiplied by U to
                              // become the round's position.
                              t.p = cPt * U; hit = true; break; }
                        }

                        if (pilotHit)
                        {
                            SwingAircraft.PilotShot(ph, a, dir2, HoleOf(t));
                            SwingSfx.EnemyImpact(ph.at, false);
                            t.p = ph.at * U; hit = true; break;
                        }
                    }

                    // Animals.
                    if (!t.ghost)
                    {
                        bool killed;
                        // The animal test is given the wall hit point and collider so that it can
                        // weigh the animal against the wall in front.
                        if (SwingAnimals.RoundAlong(stepFrom / U, t.p / U,
                            blocked ? hit0.point : t.p / U, blocked ? hit0.collider : null,
                            dir, HoleOf(t), false, out var onAt, out killed))
                        {
                                // onAt is scaled, so it is multiplied back before being stored.
                                t.p = onAt * U; hit = true; break;
                        }
                    }

                    // Bodies already down.
                    if (!t.ghost && SwingBreakable.KeepsBreaking && HitDown(t, stepFrom / U, blocked ? hit0.point : t.p / U, _director))
                    { hit = true; break; }

                    // The giant's gore body takes one carve per round; the round flies on.
                    if (!t.ghost && !t.carved && (t.owner == null || !t.owner.armyAlly)
                        && SwingApexGiant.FormGore is SwingGoreBody byGore
                        && byGore.MarkRound(stepFrom / U, blocked ? hit0.point : t.p / U, dir, HoleOf(t)))
                    { t.carved = true; }

                    // Walls claim the round only after the vehicle, aircraft, animal and
                    // downed-body tests.
                    if (blocked)
                    {
                        // Apartment glass breaks and lets the round through, slowed.
                        var apt = hit0.collider.GetComponent<SwingApartmentGlass>();
                        // Glass moves the round 0.02 scaled units past the pane and keeps 88% of
                        // its speed, so two panes leave about 77%. continue skips the rest of the
                        // sub-step: travelled, swept and _path are not updated for this one.
                        if (apt != null)
                        {
                            bool rifle = t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook");
                            apt.Shot(hit0.point, dir, rifle ? SwingGlassCracks.Round.Rifle : SwingGlassCracks.Round.Pistol);
                            SwingPigeons.Disturb(hit0.point, 12f);
                            t.p = (hit0.point + dir * 0.02f) * U;   // the round went through
                            t.v *= 0.88f;
                            continue;
                        }
                        t.p = hit0.point * U;
                        // Any other solid stops the round at the hit point. Heard decides whether
                        // the impact is within earshot of the player.
                        SwingGunner.RoundStops(hit0, dir, HoleOf(t), Heard(hit0.point));
                        hit = true; break;
                    }

                    // Water.
                    if (SwingWaterRounds.Crossfire(stepFrom / U, t.p / U, t.v / U,
                        t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook")))
                    { hit = true; break; }

                    // The range check uses distance actually flown, so FireFrom's custom range
                    // ends the round as well as its life.
                    t.travelled += t.v.magnitude * h;
                    if (t.travelled >= t.range) { hit = true; break; }
                    // Below the street surface the round ends, unless that spot is over water.
                    if (t.p.y < SwingCityBoxes.StreetSurfaceHeightAt(t.p.x, t.p.z)
                        && !SwingWaterRounds.OverWater(t.p / U))
                    { hit = true; break; }       // the pavement takes it

                    // Opponents standing in the crowd.
                    if (opps != null && !t.ghost && HitCrowd(t, opps, _director)) { hit = true; break; }

                    // Scripted actors, outside cutscenes.
                    if (!SwingCutscene.Playing && !t.ghost)
                    {
                        // Actors are tested with a radius of 0.05 scaled units. When notHisRound
                        // is set, it replaces Shot.
                        var snHit = SwingActor.Hit(stepFrom / U, t.p / U, 0.05f, out var snAt);
                        if (snHit != null)
                        {
                            if (snHit.notHisRound != null) snHit.notHisRound(snAt, t.v.normalized, HoleOf(t));
                            else snHit.Shot(snAt, t.v.normalized, 55f, HoleOf(t));
                            hit = true; break;
                        }
                    }

                    // The live rival: a capsule around his chest.
                    var rv = SwingRival.Live;
                    // While cd is above zero the rival cannot be hit.
                    if (rv != null && !t.ghost && rv.cd <= 0f)
                    {
                        // When bodies keep breaking, a downed rival is tested only by HitDown
                        // earlier in this sub-step.
                        if (SwingBreakable.KeepsBreaking && rv.Down) { /* handled by HitDown */ }
                        else
                        {
                            var rc = rv.ChestPos;
                            const float rr = 2.6f;
                            float rdx = t.p.x - rc.x, rdz = t.p.z - rc.z;
                            float rdyM = t.p.y - (rc.y - rr), rdyT = t.p.y - (rc.y + rr);
                            // The capsule test adds the horizontal distance squared to the smaller
                            // squared vertical distance to two ends, 2.6 above and below the
                            // chest. Level with the chest both ends are 2.6 away, so 6.76 + r² <
                            // 19.36 gives a reach of about 3.55; at either end the reach is 4.4.
                            if (rdx * rdx + rdz * rdz + Mathf.Min(rdyM * rdyM, rdyT * rdyT) < 4.4f * 4.4f && rv.Takes)
                            {
                                // Falls back to 1 for a near-vertical round, which turns the
                                // horizontal push into a tiny vector instead of dividing by zero.
                                float rnm = Mathf.Sqrt(t.v.x * t.v.x + t.v.z * t.v.z); if (rnm < 1e-4f) rnm = 1f;
                                bool rRifle = t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook");
                                rv.TakeHit(t.v.x / rnm, t.v.z / rnm, 74f, 14f, 0.03f, rRifle ? 34f : 26f);
                                rv.Wound(t.p / U, t.v.normalized, HoleOf(t), true);
                                hit = true; break;
                            }
                        }
                    }

                    // Bystanders, standing or already down.
                    var civ = t.ghost ? null : SwingBystanders.CivAt(t.p.x, t.p.y, t.p.z, 4.4f);
                    // A downed bystander is looked up only when no standing one is within 4.4.
                    if (civ == null && !t.ghost) civ = SwingBystanders.DownAt(t.p.x, t.p.y, t.p.z, 4.4f);
                    if (civ != null)
                    {
                        float nm = Mathf.Sqrt(t.v.x * t.v.x + t.v.z * t.v.z); if (nm < 1e-4f) nm = 1f;
                        // A posted bystander is hit without the body-part and gore path.
                        if (civ.posted)
                            SwingBystanders.Hit(civ, t.v.x / nm, t.v.z / nm, 55f, 12f, false, false);
                        else
                        {
                            bool atHead = t.p.y > civ.pos.y + 11.5f * civ.scale;
                            // Body part by height. With scale 1 and the bystander at y = 0, a
                            // round at 12 gives 2, at 3 gives 10 or 13 at random, and at 8 gives
                            // 1.
                            int part = atHead ? 2
                                : ((t.p.y - civ.pos.y) / Mathf.Max(0.5f, civ.scale) < 5.5f
                                    ? (Random.value < 0.5f ? 10 : 13) : 1);      // leg or belly
                            SwingBystanders.Hit(civ, t.v.x / nm, t.v.z / nm, 55f, 12f, true, atHead, part);
                            SwingFleshDummy.Crossfire(civ.mesh, t.p / U, t.v.normalized, HoleOf(t), civ.shirt != null ? civ.shirt.color : new Color(0.35f, 0.33f, 0.3f));
                        }
                        hit = true; break;
                    }

                    // The city boxes are tested after the people, so a person standing in a box
                    // takes the round first.
                    if (SwingCityBoxes.BlocksRound(t.p.x, t.p.y, t.p.z))
                    {
                        hit = true;
                        SwingSfx.EnemyImpact(t.p / U, false);
                        break;
                    }
                    // Cape and garments are told about the segment, but the round does not stop.
                    if (!t.ghost && SwingCape.Live) SwingCape.Round(stepFrom / U, t.p / U);
                    if (!t.ghost) SwingGarments.HisRound(stepFrom / U, t.p / U);
                    // The player, while he is on his feet.
                    if (_player != null && !_player.IsDown)
                    {
                        var srcP = _player.SourcePos;
                        // The whiz plays once, when the round comes within 40 of a point 8 above
                        // the player.
                        if (!t.whizzed && (srcP + Vector3.up * 8f - t.p).sqrMagnitude < 40f * 40f)
                        {
                            t.whizzed = true;
                            SwingSfx.Whiz(t.p / U);
                        }
                        float sdx = t.p.x - srcP.x, sdz = t.p.z - srcP.z;
                        float syM = t.p.y - (srcP.y + 3.5f);                                             // mid
                        // Same two-end capsule test as the rival, with the lower end 3.5 above the
                        // player and the upper end from SwingCover.HitTop.
                        float syT = t.p.y - (srcP.y + SwingCover.HitTop(9f));                                // top
                        // Allies never hit him.
                        if ((t.owner == null || !t.owner.armyAlly)
                            && !t.ghost && sdx * sdx + sdz * sdz
                            + Mathf.Min(syM * syM, syT * syT) < 4.4f * 4.4f)
                        {
                            float nm = Mathf.Sqrt(t.v.x * t.v.x + t.v.z * t.v.z);
                            if (nm < 1e-4f) nm = 1f;
                            bool rifle = t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook");
                            // When TakeBullet returns true the round stays alive (hit is false),
                            // yet it still leaves the sub-step loop. Its remaining sub-steps this
                            // frame are dropped, and it carries on next frame.
                            hit = !_player.TakeBullet(t.v.x / nm, t.v.z / nm, rifle);
                            if (hit) SwingCape.Wounded(t.p / U, t.v.normalized);
                            if (hit) SwingGarments.HisWound(t.p / U);
                            if (hit && SwingNet.InRoom) SwingNet.MyWound(t.p / U, t.v.normalized, HoleOf(t));
                            break;
                        }
                    }
                    // Another player in the room.
                    if (!t.ghost && t.owner != null
                        && SwingNet.ManRoundAlong(stepFrom / U, t.p / U, dir, t.owner.role == "swat" || t.owner.faction == "crook", HoleOf(t)))
                    { hit = true; break; }
                    // At the end of a sub-step that nothing claimed, lights are swept from the
                    // last swept point to here, and the point is added to the frame's path.
                    PassedLights(t, t.swept, t.p);
                    t.swept = t.p;
                    _path.Add(t.p / U);
                }
                // On a hit, the last stretch up to the impact point is swept and added, so lights
                // and glass are covered right to the stop.
                if (hit) { PassedLights(t, t.swept, t.p); t.swept = t.p; _path.Add(t.p / U); }
                // Runs for live and finished rounds alike.
                PassedGlass(t);
                // A finished round is hidden but stays in the pool for reuse; a live one has its
                // mesh moved and turned to match its velocity.
                if (hit) { t.alive = false; SwingReplay.Touch(t.mesh); t.mesh.gameObject.SetActive(false); SwingReplay.Touch(t.mesh); }
                else { t.mesh.position = t.p / U; t.mesh.rotation = Quaternion.LookRotation(t.v.normalized, Vector3.up); }
            }
        }

        /// <summary>
        /// The argument is in scaled units and is compared with the player's transform position,
        /// with a range of 60. With no player, every point counts as heard.
        /// </summary>
        private bool Heard(Vector3 atMetres)
        {
            if (_player == null) return true;
            return (atMetres - _player.transform.position).sqrMagnitude < 60f * 60f;
        }

        /// <summary>
        /// Filled by BreakAlongPath; entry i is read as the flag for the path segment from point i
        /// to point i+1.
        /// </summary>
        private static readonly List<bool> _pathBroke = new List<bool>(10);
        /// <summary>Breaks any glass the last frame's flight crossed.</summary>
        private void PassedGlass(Tracer t)
        {
            // Needs at least two path points. The glass sound plays only for segments flagged
            // broken and within earshot. Zero-length segments skip the sound, the shards and the
            // apartment glass.
            if (_path.Count < 2) return;
            var who = t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook")
                ? SwingGlassCracks.Round.Rifle : SwingGlassCracks.Round.Pistol;
            SwingCarGlass.BreakAlongPath(_path, _pathBroke, (int)who);
            for (int i = 0; i + 1 < _path.Count; i++)
            {
                var a = _path[i]; var b = _path[i + 1];
                if ((b - a).sqrMagnitude < 1e-8f) continue;
                if (_pathBroke[i] && Heard(b))
                    SwingSfx.BulletImpact(b, SwingSfx.Surface.Glass, 1f);
                SwingGlassShards.ShootTeeth(a, b);
                SwingApartmentGlass.ShootOpenAlong(a, b, who);
            }
        }
        private static readonly List<Vector3> _path = new List<Vector3>(10);
        /// <summary>
        /// Takes unscaled points, scales them, and skips zero-length segments.
        /// </summary>
        private void PassedLights(Tracer t, Vector3 fromSource, Vector3 toSource)
        {
            Vector3 a = fromSource / U, b = toSource / U;
            if ((b - a).sqrMagnitude < 1e-8f) return;
            SwingBlackout.ShootAlong(a, b, HoleOf(t));
        }
        /// <summary>Height above the street past which vehicles are not tested.</summary>
        private const float VehicleReach = 2.0f * 20f;

        // At most one dent per car every tenth of a second, and a limited number per frame.
        private static readonly System.Collections.Generic.Dictionary<SwingTraffic.Car, float> _dents = new System.Collections.Generic.Dictionary<SwingTraffic.Car, float>(64);
        private static int _dentFrame = -1;
        private static int _dentsNow;
        /// <summary>
        /// The frame counter resets when frameCount changes, and DentsAFrame allows only one dent
        /// in the whole frame. Each car also has a cooldown of DentEvery. For example, a car dented
        /// at 1.00 is refused at 1.05 and allowed at 1.12. A stored time later than now is ignored.
        /// Past 512 cars the book is cleared, which resets every cooldown.
        /// </summary>
        private static bool DentNow(SwingTraffic.Car car)
        {
            int f = UnityEngine.Time.frameCount;
            if (f != _dentFrame) { _dentFrame = f; _dentsNow = 0; }
            if (_dentsNow >= DentsAFrame) return false;
            float now = UnityEngine.Time.time;
            if (_dents.TryGetValue(car, out float was) && now - was < DentEvery && now >= was) return false;
            if (_dents.Count > 512) _dents.Clear();     // don't let the book grow forever
            _dents[car] = now; _dentsNow++;
            return true;
        }
        private const float DentEvery = 0.1f;
        private const int DentsAFrame = 1;

        /// <summary>
        /// Skips segments that lie entirely more than VehicleReach above the street. The three
        /// lookups use unscaled ground coordinates with a reach of 10 plus the step length.
        /// </summary>
        private bool Vehicles(Tracer t, Vector3 fromSource, Vector3 toSource)
        {
            if (Mathf.Min(fromSource.y, toSource.y) - SwingCityBoxes.StreetSurfaceHeightAt(toSource.x, toSource.z) > VehicleReach) return false;
            Vector3 a = fromSource / U, b = toSource / U;
            Vector3 seg = b - a;
            float len = seg.magnitude;
            if (len < 1e-5f) return false;
            Vector3 along = seg / len;
            float reach = 10f + len * U;

            var traffic = SwingTraffic.CarNear(toSource.x, toSource.z, reach);
            var cop     = SwingCopCars.ShellNear(toSource.x, toSource.z, reach);
            var van     = SwingVanController.ShellNear(toSource.x, toSource.z, reach);
            if (traffic == null && cop == null && van == null) return false;

            // The nearest body hit along the step.
            SwingTraffic.Car best = null;
            Vector3 bestP = default;
            // Starts 0.2 past the segment end, so a body hit just beyond the step still counts.
            float bestD = len + 0.2f;
            bool Body(SwingTraffic.Car car)
            {
                // Returns true whenever the segment crosses the padded box, even if TryHitCar then
                // finds no hit. carHit and cruiserHit therefore mean near the body, and they drive
                // the occupant test. Calls run traffic, cop, then van, and the smallest distance
                // along the step wins.
                if (car == null || car.root == null) return false;
                if (!NearBody(car, a, a + along * len)) return false;
                    if (!SwingBulletMark.Instance.TryHitCar(car, a - along * 0.2f, along,
                        bestD + 0.2f, out var hAt, out _)) return true;
                float s = Vector3.Dot(hAt - a, along);
                if (s < bestD) { bestD = s; best = car; bestP = hAt; }
                return true;
            }
            bool carHit = Body(traffic), cruiserHit = Body(cop);
            Body(van);

            // The stop point is the nearest body hit, clamped to the segment, or the segment end
            // when no body was hit.
            Vector3 at = best != null ? a + along * Mathf.Clamp(bestD, 0f, len) : b;
            // Occupants are tested before any dent; the van's nearness is not used for them.
            if (carHit || cruiserHit)
            {
                if (Seated(t, carHit ? traffic : null, cruiserHit, a, at))
                {
                    if (Heard(at)) SwingSfx.BulletImpact(at, SwingSfx.Surface.Body, 0.8f);
                    t.p = at * U;
                    return true;
                }
            }
            // From here the nearest body takes the round.
            if (best == null) return false;

            float hole = HoleOf(t);
            if (best == traffic)
            {
                // Only a traffic car is knocked loose, with an impulse of 0.012 times the round's
                // horizontal velocity.
                SwingLooseCars.GoLoose(traffic, t.v.x * 0.012f, t.v.z * 0.012f, 0.15f, 1f);
            }
            SwingSfx.EnemyImpact(bestP, true);
            // DentNow decides whether this hit may dent, so at most one car is dented per frame
            // and each car at most once every tenth of a second.
            SwingCarDamage.Shot(best, bestP + along * 0.05f, along, hole, DentNow(best));
            SwingBulletMark.Instance.HitCar(best, bestP - along * 1.2f, along, 2.5f, hole);
            t.p = bestP * U;
            return true;
        }

        /// <summary>Whether the segment crosses the car's padded local bounding box.</summary>
        private static bool NearBody(SwingTraffic.Car car, Vector3 a, Vector3 b)
        {
            // Slab test in the car's local frame. The points are rotated into that frame and
            // multiplied by U, so the box is in unscaled units. Half-width is w/2 + 2; half-length
            // is l/2 + 2, plus 5 with a truck; height runs from -2 to the larger of h and top plus
            // 4. For example, w = 8 gives hx = 6.
            var t = car.root;
            Quaternion invRot = Quaternion.Inverse(t.rotation);
            Vector3 pos = t.position;
            Vector3 mL0 = invRot * (a - pos) * U, mL1 = invRot * (b - pos) * U;

            float hx = car.kind.w * 0.5f + 2f, hz = car.kind.l * 0.5f + 2f + (car.truck != null ? 5f : 0f);
            float yLow = -2f, yHigh = Mathf.Max(car.kind.h, car.kind.top) + 4f;
            float lo = 0f, hi = 1f;
            for (int ax = 0; ax < 3; ax++)
            {
                float min = ax == 0 ? -hx : ax == 1 ? yLow : -hz, max = ax == 0 ? hx : ax == 1 ? yHigh : hz;
                float p0 = mL0[ax], dd = mL1[ax] - mL0[ax];
                // A segment parallel to an axis misses whenever its start lies outside that axis's
                // slab.
                if (Mathf.Abs(dd) < 1e-6f) { if (p0 < min || p0 > max) return false; continue; }
                float t0 = (min - p0) / dd, t1 = (max - p0) / dd;
                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > lo) lo = t0;
                if (t1 < hi) hi = t1;
                // Each axis narrows the segment parameter range within [0, 1]; an empty range
                // means no crossing.
                if (lo > hi) return false;
            }
            return true;
        }

        /// <summary>Occupants of traffic, cruisers and responder cars.</summary>
        private bool Seated(Tracer t, SwingTraffic.Car car, bool cruiserNear, Vector3 a, Vector3 b)
        {
            // Traffic occupants are shot first. If the round is not a seat hit, the car is made
            // driverless. Cop cars and then store responders are tried only when a cruiser was
            // near. A zero-length segment hits no one.
            Vector3 along = b - a;
            if (along.sqrMagnitude < 1e-8f) return false;
            float hole = HoleOf(t);

            if (car != null && SwingTrafficOccupants.Shoot(car, a, b, t.v, hole, out bool notSeat, out bool killed))
            {
                if (notSeat && SwingTraffic.Instance != null) SwingTraffic.Instance.MakeDriverless(car);
                return true;
            }
            if (!cruiserNear) return false;
            if (SwingCopCars.ShootAboard(a, b, t.v, hole, out killed, false, t.owner)) return true;

            return SwingStoreResponders.ShootAboard(a, b, t.v, hole, out killed, false);
        }

        /// <summary>
        /// Rounds into bodies that are already down: limp bodies, downed opponents, downed
        /// bystanders and a downed rival.
        /// </summary>
        private static bool HitDown(Tracer t, Vector3 from, Vector3 to, SwingOpponentDirector director)
        {
            // Tried in order: limp bodies, downed opponents, downed bystanders, then a downed
            // rival, and the first that claims the round wins. from and to are scaled.
            float h = HoleOf(t);
            if (SwingFleshDummy.LimpAlong(from, to, h, out var limpAt)) { t.p = limpAt * U; return true; }

            var opps = director != null ? director.Opponents : null;
            float nm = Mathf.Sqrt(t.v.x * t.v.x + t.v.z * t.v.z); if (nm < 1e-4f) nm = 1f;
            float nx = t.v.x / nm, nz = t.v.z / nm;

            if (opps != null)
            for (int i = 0; i < opps.Count; i++)
            {
                var o = opps[i];
                // Skips disabled, removed and van-riding opponents, the shooter, anyone standing,
                // and same-faction opponents unless Sides puts them on opposite sides.
                if (o.populationDisabled || o == t.owner || o.vanPassenger || o.corpseRemoved) continue;
                if (o.state == "stand") continue;
                if (t.owner != null && o.faction == t.owner.faction && !Sides(t.owner, o)) continue;
                {
                var mesh = (director != null) ? director.MeshOf(o) : null;
                // A limp mesh not yet kept is registered with a callback that keeps the corpse.
                if (mesh != null && mesh.Limp != null && !SwingFleshDummy.Kept(mesh))
                    SwingFleshDummy.Keeps(mesh, o, SwingOpponent.JMap, () => director.KeepCorpse(o));
                if (mesh != null && !mesh.LimpHeld
                    && SwingFleshDummy.Near(o, SwingOpponent.JMap, from, to))
                {
                    var own = t.owner; bool world = own == null;
                    bool anti = own != null && (own.role == "swat" || own.faction == "crook");
                    // Near is the coarse test and RoundIntoDown the precise one. Its two callbacks
                    // apply 9999 or 100 damage, each only if the opponent is still alive.
                    if (SwingFleshDummy.RoundIntoDown(mesh, new Color(0.22f, 0.22f, 0.24f), o, SwingOpponent.JMap, from, to, h,
                            () => { if (!o.Dead) SwingOpponentDamage.Hit(o, nx, nz, 74f, 14f, own, 9999f, world); },
                            () => { if (!o.Dead) SwingOpponentDamage.Hit(o, nx, nz, 74f, 14f, own, 100f, world); },
                            () => director.KeepCorpse(o),
                            true,
                            out var dAt))
                    {
                        // A dead body is woken so it settles again; a living one takes the usual
                        // 34 for rifle or 26 damage.
                        if (o.Dead) { o.corpseSleeping = false; o.settleT = 0f; }
                        else SwingOpponentDamage.Hit(o, nx, nz, 74f, 14f, own, anti ? 34f : 26f, world);
                        t.p = dAt * U; return true;
                    }
                }
                }
            }
            var civ = SwingBystanders.DownAlong(from, to, h, true, out var cAt);
            if (civ != null)
            {
                // Damage is applied only to a living, non-posted bystander, but the round stops at
                // the body either way.
                if (!civ.isDead && !civ.posted)
                    SwingBystanders.Hit(civ, nx, nz, 55f, 12f, true);
                t.p = cAt * U; return true;
            }
            var rv = SwingRival.Live;
            if (rv != null && rv.RoundWhileDown(from, to, h, 74f, 26f, true, out var rvAt))
            { t.p = rvAt * U; return true; }
            return false;
        }

        /// <summary>Any standing opponent within 4.4 m of a round's position takes it.</summary>
        private static bool HitCrowd(Tracer t, IReadOnlyList<SwingOpponent> opps, SwingOpponentDirector director)
        {
            // Uses the same two-end capsule test as the rival, with ends 2.6 above and below
            // o.N[1].pos. The first opponent in list order that passes takes the round, not the
            // nearest one.
            for (int i = 0; i < opps.Count; i++)
            {
                var o = opps[i];
                if (o.populationDisabled || o == t.owner || o.vanPassenger || o.corpseRemoved) continue;
                // When bodies do not keep breaking, downed opponents are tested here as well.
                if (SwingBreakable.KeepsBreaking && o.state != "stand") continue;          // down: HitDown only
                if (t.owner != null && o.faction == t.owner.faction && !Sides(t.owner, o)) continue;
                SwingEnemyMesh fm = (director != null) ? director.MeshOf(o) : null;
                // Opponents whose mesh root is inactive in the hierarchy are skipped.
                if (fm != null && fm.root != null && !fm.root.gameObject.activeInHierarchy) continue;
                Vector3 cc = o.N[1].pos;
                float dx = t.p.x - cc.x, dz = t.p.z - cc.z;
                float dyM = t.p.y - (cc.y - 2.6f), dyT = t.p.y - (cc.y + 2.6f);
                if (dx * dx + dz * dz + Mathf.Min(dyM * dyM, dyT * dyT) < 4.4f * 4.4f)
                {
                    float nm = Mathf.Sqrt(t.v.x * t.v.x + t.v.z * t.v.z); if (nm < 1e-4f) nm = 1f;
                    bool rifle = t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook");
                    bool world = t.owner == null;
                    // Rifle rounds from swat or crook owners deal 34, others 26. An ownerless
                    // round is flagged as coming from the world.
                    SwingOpponentDamage.Hit(o, t.v.x / nm, t.v.z / nm, 74f, 14f, t.owner, rifle ? 34f : 26f, world);
                    if (director != null)
                    {
                        var own = t.owner;
                        float nx = t.v.x / nm, nz = t.v.z / nm;
                        // The Crossfire callbacks apply 9999 or 100 damage, using the direction
                        // captured here.
                        SwingFleshDummy.Crossfire(
                            director.MeshOf(o), t.p / U, t.v.normalized, HoleOf(t),
                            new Color(0.22f, 0.22f, 0.24f),
                            () => SwingOpponentDamage.Hit(o, nx, nz, 74f, 14f, own, 9999f, world),
                            () => SwingOpponentDamage.Hit(o, nx, nz, 74f, 14f, own, 100f, world));
                    }
                    // Spatter is drawn whether or not a director exists.
                    SwingVanController.Spatter(t.p / U, t.v.normalized);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Same faction, but on opposite sides of the army alliance with a soldier among them.</summary>
        private static bool Sides(SwingOpponent a, SwingOpponent b)
            => a.armyAlly != b.armyAlly && (a.armyMan || b.armyMan);

        /// <summary>
        /// Wound hole size for a round: rifles 1, everything else 1.1.
        /// </summary>
        private static float HoleOf(Tracer t)
            => (t.owner != null && (t.owner.role == "swat" || t.owner.faction == "crook")) ? 1f : 1.1f;
    }
}
