using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Low-poly pedestrians moving on ground in city space (metres).</summary>
    public sealed partial class SwingBystanders : MonoBehaviour
    {
        const float U = 6.76f;
        public const int Max = 240;
        public const int BuildPerFrame = 4;
        public const int BystanderMax = 240;
        const string CountPref = "SWING.BystanderCount";
        const string CountVersionPref = "SWING.BystanderCountVersion";
        const int CountVersion = 2;

        int _routeTurn;
        Transform _playerT;
        static float _alertX;
        static float _alertZ;
        static float _alertT;
        static float _alertLevel;
        static float _gunT;
        static int _duckBudget;
        const float DuckChance = 0.35f;
        SwingPlayerCombatState _combatState;
        SwingOpponentDirector _director;
        SwingRival _rival;
        const float FleeLook = 120f;
        const float CivShoulder = 2.2f;
        const float KnockSpeed = 5.2f;
        SwingPlayerMotor _motor;
        const float CrowdCarRange = 520f;
        const float CarThreatSpeed = 24f;
        const float BumpMaxKg = 40f;
        const int StyleCount = 28;
        static int _citySeed;
        static bool _seedResolved;
        const float LeftBehindM = 45f;
        Vector3 _eye;
        bool _hasEye;
        const float PoseNearRange = 300f;
        static SwingOpponentDirector _byHimDirector;
        public const float SightM = 220f;
        public const float ShutReach = 0.15f;
        public const float ShutArc = 0.6f;
        const int AimNone = 0;
        const int AimHands = 1;
        const int AimCower = 2;
        const int AimRun = 3;
        const int AimFlinch = 4;
        public static float FameTest;
        const float FameFromMeter = 0.12f;
        const int FameNone = 0;
        const int FameFilm = 1;
        const int FameWalkUp = 2;
        const int FameFilmThenRun = 3;
        float _fameS;
        float _fameSpeed;
        bool _fameTrouble;
        const float TroubleWithin = 45f;
        Vector3 _famePos;
        int _fansNow;
        int _fansWas;
        int _fansAdded;
        static Material _phoneMat;
        static Material _flashMat;
        const int GunNone = 0;
        const int GunStare = 1;
        const int GunBack = 2;
        const int GunAway = 3;
        const int GunFilm = 4;
        static bool _gunOut;
        static bool _gunLow;
        static bool _gunRollsLive;
        static bool _gunHandWas;
        static bool _gunHandKnown;
        static Vector3 _gunHim;
        static SwingGunner.Weapon _gunWeaponWas;
        SwingGunner _gunner;
        float _gunnerFindAt;
        float _gunTokens;
        float _gunPublicAt;
        float _gunLogAt;
        int _gunScan;
        int _gunPublic;
        int _gunStares;
        int _gunBacks;
        int _gunAways;
        int _gunFilms;
        int _gunRuns;
        int _gunGlances;
        const int LineSeen = 0;
        const int LineIsThat = 1;
        const int LineOmg = 2;
        const int LineNoNo = 3;

        /// <summary>How many of the 240 walk the streets.</summary>
        public static int ActiveCount => Instance ? Mathf.Clamp(Instance.activeCount, 0, Max) : 48;

        /// <summary>Runtime count, no rebuild. Saved to PlayerPrefs when asked.</summary>
        public static void SetCount(int n, bool save = true)
        {
            // The count is held to 0..240, matching Max; the same clamped value is both applied
            // and saved.
            int c = Mathf.Clamp(n, 0, Max);
            if (Instance) Instance.activeCount = c;
            if (save) { PlayerPrefs.SetInt(CountPref, c); PlayerPrefs.Save(); }
        }
        /// <summary>How many are actually allowed on the street right now, out of the active budget.
        /// Live, not a spawn gate, so dragging the slider up thickens the street without a reload.</summary>
        public static int VisibleCastLimit
        {
            get
            {
                if (ActiveCount <= 0) return 0;
                // Visible cap is the active count split by castDivisor, rounded up, then held
                // under castCap. For example, 48 active with a divisor of 8 gives 6 figures. With
                // no Instance the cap falls back to StyleCount and the divisor to 8. The result is
                // at least 1 whenever the active count is above zero.
                return Mathf.Min(Instance ? Mathf.Max(1, Instance.castCap) : StyleCount,
                    Mathf.Max(1, Mathf.CeilToInt((float)ActiveCount / (Instance ? Mathf.Max(1, Instance.castDivisor) : 8))));
            }
        }
        /// <summary>What stops the <c>doing</c> role — clears the shared fields it leaves
        /// standing, and tells it.</summary>
        static void EndDoing(Civ c)
        {
            // These shared fields are reset before the null check, so they clear even when no role
            // is running.
            c.calmPace = 0f;  c.laid = false;
            var was = c.doing; if (was == null) return;
            // The role is detached before Done is called, so anything Done triggers already sees
            // the civ without a role.
            c.doing = null;
            was.Done(c);
        }
        public static bool WalkClear(Vector3[] pts) => pts != null && pts.Length > 0 && RouteClear(pts);

        /// <summary>Send a walker home. Walkers only — posted and carried figures are left
        /// alone; false when it cannot be retired.</summary>
        public static bool Dismiss(Civ c) => Instance != null && c != null && c.routeActive
            && !c.posted && !c.carried && Instance.Retire(c, true);

        public static bool Alerted(out Vector3 atSource)
        {
            atSource = new Vector3(_alertX, 0f, _alertZ);
            return _alertT > 0f;
        }

        /// <summary>Hand a puppet and a point, get a bystander standing there until Unpost.</summary>
        public static Civ Post(Vector3 worldMetres, float yawDegrees, Outfit outfit,
                                Action<SwingEnemyMesh> dress = null)
        {
            // Posted figures take ids from 20000 upward. Their position and facing are kept in the
            // same scaled space as the player's position times U, with yaw converted to radians.
            var c = new Civ
            {
                id = 20000 + _posts.Count, posted = true,
                postPos = worldMetres * U, postFacing = yawDegrees * Mathf.Deg2Rad,
                pos = worldMetres * U, facing = yawDegrees * Mathf.Deg2Rad,
                hasPostOutfit = true, postOutfit = outfit, postDress = dress,
                woman = outfit.woman, scale = 0.98f, route = Array.Empty<Vector3>(),
            };
            _posts.Add(c);
            return c;
        }

        /// <summary>Drop every posted figure — for a scene that rebuilds its staging.</summary>
        public static void ClearPosts()
        {
            foreach (var c in _posts)
            {
                SwingCombatWeb.ClearTarget(c);
                if (c.mesh != null && c.mesh.root != null) SwingFleshDummy.Clear(c.mesh.root);
                if (c.root) Destroy(c.root.gameObject);
                // The figure is also dropped from the live list, so the update loop stops touching
                // a destroyed root.
                if (Instance != null) Instance._civs.Remove(c);
            }
            _posts.Clear();
        }

        /// <summary>Send one posted figure away.</summary>
        public static void Unpost(Civ c)
        {
            if (c == null) return;
            SwingCombatWeb.ClearTarget(c);   // a web pinning a despawned civ is still holding it
            // Fleshed figures: the dummy's limbs are free-floating transforms outside the
            // body, so destroying the civ's root leaves orphaned pieces behind.
            if (c.mesh != null && c.mesh.root != null) SwingFleshDummy.Clear(c.mesh.root);
            // The figure is removed from both lists before its root is destroyed, so neither list
            // keeps a dead entry.
            _posts.Remove(c);
            if (Instance != null) Instance._civs.Remove(c);
            if (c.root) Destroy(c.root.gameObject);
            c.root = null;
        }

        public IReadOnlyList<Civ> Civs => _civs;

        public static SwingBystanders Instance { get; private set; }

        /// <summary>External noise — a fight, a breaking table — that walkers respond to. Keeps
        /// the one closest to the player and the loudest level.</summary>
        public static void TriggerAlert(float x, float z, float seconds, float level)
        {
            // A hit the player has walked away from shouldn't freeze the city.
            if (_alertT > 0f && Instance != null && Instance._playerT)
            {
                // An existing alert is only replaced by one at least as close to the player. A
                // farther source returns early and changes nothing.
                var pm = Instance._playerT.position * U;
                float curD = (_alertX - pm.x) * (_alertX - pm.x) + (_alertZ - pm.z) * (_alertZ - pm.z);
                if ((x - pm.x) * (x - pm.x) + (z - pm.z) * (z - pm.z) > curD) return;
            }
            _alertX = x; _alertZ = z;
            // Time and level each keep their maximum. A nearer but quieter alert moves the source
            // yet keeps the louder level and the longer timer.
            _alertT = Mathf.Max(_alertT, seconds);
            _alertLevel = Mathf.Max(_alertLevel, level);
        }

        void UpdateCrowdAlert(float dt)
        {
            // The level only drops back to zero once the timer has run out, so a short loud event
            // stays loud for its whole window.
            _alertT = Mathf.Max(0f, _alertT - dt);
            if (_alertT <= 0f) _alertLevel = 0f;
            _gunT = Mathf.Max(0f, _gunT - dt);
            if (_combatState == null && _playerT) _combatState = _playerT.GetComponent<SwingPlayerCombatState>();
            var playerCombat = _playerT ? _playerT.GetComponent<SwingCombat>() : null;
            if (_director == null) _director = FindAnyObjectByType<SwingOpponentDirector>();
            if (_rival == null) _rival = FindAnyObjectByType<SwingRival>();
            var pm = _playerT ? _playerT.position * U : Vector3.zero;
            // A combo in progress: low level, but enough to make a stranger shrug.
            var c = _playerT ? _playerT.GetComponent<SwingCombat>() : null;
            if (c != null && c.Active)
            {
                float p = c.Progress;
                if (p > 0.12f && p < 0.92f)
                {
                    var k = c.ComboKind;
                    float lvl = k == SwingCombat.Kind.Kick ? 1.2f : (k == SwingCombat.Kind.Web ? 1f : 0.9f);
                    TriggerAlert(pm.x, pm.z, 0.25f, lvl);
                }
            }
            // NPC punches/kicks read as situation nearby.
            if (_director != null)
            {
                var ops = _director.Opponents;
                // A player in fight stance lets only the first unsettled opponent raise an alert,
                // through this flag. Ongoing attacks and staggers still raise their own alerts
                // below.
                bool calm = playerCombat != null && playerCombat.FightStance > 0.35f;
                for (int i = 0; ops != null && i < ops.Count; i++)
                {
                    var o = ops[i];
                    if (o == null || o.populationDisabled) continue;
                    if (calm && (o.state != "stand" || o.attackT > 0.01f || o.staggerT > 0.01f))
                    {
                        TriggerAlert(o.anchor.x, o.anchor.z, 0.25f, 1f);
                        calm = false;   // their fight is the event they noticed
                    }
                    if (o.state == "ragdoll" || o.attackT > 0.01f || o.staggerT > 0.01f)
                        TriggerAlert(o.anchor.x, o.anchor.z, 0.3f, 0.9f);
                    // An opponent bringing a gun up.
                    if (o.gun && o.aimPose > 0.35f)
                    {
                        TriggerAlert(o.anchor.x, o.anchor.z, 0.45f, 1.25f);
                        // Setting the gun timer here separates gun alerts from plain fight noise;
                        // it decays in UpdateCrowdAlert.
                        _gunT = 1.5f;
                    }
                }
            }
            // The rival stepping up is a fight being staged, which people respond to.
            if (_rival != null && playerCombat != null && playerCombat.FightStance > 0.35f)
            {
                var rv = _rival.ChestPos;
                // The alert sits at the midpoint between rival and player, and only fires when
                // they are within 70 of each other.
                if (Vector2.Distance(new Vector2(rv.x, rv.z), new Vector2(pm.x, pm.z)) < 70f)
                    TriggerAlert((rv.x + pm.x) * 0.5f, (rv.z + pm.z) * 0.5f, 0.25f, 1.2f);
            }
        }

        void FleePoint(Civ c)
        {
            // A walker that fears the player runs from the fame position; any other walker runs
            // from the shared alert source.
            float dx = c.pos.x - (c.fearHim ? _famePos.x : _alertX),
                  dz = c.pos.z - (c.fearHim ? _famePos.z : _alertZ);
            float ln = Mathf.Sqrt(dx * dx + dz * dz);
            // A walker standing exactly on the source has no direction, so it falls back to +x
            // instead of dividing by zero.
            if (ln < 0.0001f) { dx = 1f; dz = 0f; ln = 1f; }
            dx /= ln; dz /= ln;
            // The wanted distance is 80 plus 0..120, plus 26 for each level of alert. At level 1
            // that is 106..226.
            float want = 80f + UnityEngine.Random.value * FleeLook + _alertLevel * 26f;

            // Score twelve headings fanned 30° apart by open road, biased toward straight away:
            // open depth wins, and a raised surface a short way out adds a little.
            float jitter = UnityEngine.Random.Range(-0.25f, 0.25f);
            float best = float.MinValue; float bx = dx, bz = dz, blen = FleeLook;
            for (int k = 0; k < 12; k++)
            {
                // The headings go 0, +30°, -30°, +60° and so on, ending at +180°, so straight away
                // is tried first and every side is covered. 0.5236 is 30° in radians.
                int step = (k + 1) / 2;
                float a = step * 0.5236f * (k % 2 == 1 ? 1f : -1f) + jitter;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                float hx = dx * ca - dz * sa, hz = dx * sa + dz * ca;
                float clear = ClearRun(c.pos, hx, hz, FleeLook);
                // Open depth counts for up to 1.4 and the cosine of the turn for up to 0.9. A
                // fully open road behind can still beat a blocked road straight ahead.
                float sc = (clear / FleeLook) * 1.4f + ca * 0.9f + UnityEngine.Random.value * 0.15f;
                float deep = Mathf.Min(clear, 60f);
                if (deep > 12f && SwingCityBoxes.StreetSurfaceHeightAt(
                        c.pos.x + hx * deep, c.pos.z + hz * deep) > 0.4f) sc += 0.22f;
                // A heading this walker has been holding keeps a bonus, so flee goals do not
                // flip on every retarget.
                if (c.hasFlee) sc += 0.35f * (hx * c.fleeDirX + hz * c.fleeDirZ);
                if (sc > best) { best = sc; bx = hx; bz = hz; blen = clear; }
            }
            // The run stops 6 short of the first obstacle but never under 14. For example, want
            // 150 with 50 clear gives 44.
            float want2 = Mathf.Min(want, Mathf.Max(blen - 6f, 14f));
            float tx = c.pos.x + bx * want2, tz = c.pos.z + bz * want2;
            // Never flee into the sea. Pull back toward them until it is land or we run out of road.
            for (int k = 0; k < 12 && !SwingOcean.IsLand(tx, tz); k++) { tx = Mathf.Lerp(tx, c.pos.x, 0.3f); tz = Mathf.Lerp(tz, c.pos.z, 0.3f); }
            c.fleeTarget = new Vector3(tx, SwingCityBoxes.StreetSurfaceHeightAt(tx, tz), tz);
            c.fleeDirX = bx; c.fleeDirZ = bz; c.hasFlee = true;
            // Re-evaluate on a short, randomised timer, so walkers do not all retarget on the
            // same frame.
            c.retargetT = ShutArc + UnityEngine.Random.value * 0.7f;
        }

        /// <summary>Distance a straight line holds clear of every obstacle a fleeing walker
        /// actually stops for, so the scorer can see the walls. Same test as
        /// <see cref="WalkerFree"/>, out to <c>maxLen</c> in 6 m steps.</summary>
        static float ClearRun(Vector3 from, float hx, float hz, float maxLen)
        {
            float clear = SwingCityBoxes.WalkerClearRun(from.x, from.z, from.y, hx, hz, maxLen, 1.6f);
            // Samples are taken every 6 along the line. The result is the last sample that passed,
            // so it can be 0 when the first one fails.
            for (float t = 6f; t < clear; t += 6f)
            {
                float x = from.x + hx * t, z = from.z + hz * t;
                if (!SwingOcean.IsLand(x, z) || SwingSubway.BlocksWalker(x, z) || CrowdCarAt(x, z)) return t - 6f;
                if (SwingWalkBlockers.Blocked(x, z, from.y, 1.6f, false)) return t - 6f;   // the shared blocker registry
            }
            return clear;
        }
        /// <summary>
        /// With blockers false, the shared registry and the off-limits zones are skipped.
        /// Everything else is still tested.
        /// </summary>
        static bool WalkerFree(float x, float z, float y, bool blockers = true) =>
            !SwingOpponentAI.AnchorBlocked(x, z, y)
            && SwingOcean.IsLand(x, z)
            && !SwingSubway.BlocksWalker(x, z)
            && !CrowdCarAt(x, z) && !PropAt(x, z) && !SwingCarHulls.Blocks(x, z, y, 2.028f)
            // Kiosks, hut, tree, lamp, signpost, standpipe — the shared blocker registry, so a
            // walker stops at the nearest side instead of threading past a prop.
            && (!blockers || (!SwingWalkBlockers.Blocked(x, z, y, 1.6f, false)
                              && !OffLimits(x, z, y)));

        /// <summary>The park pond, the warehouse district and the inside of the tower are kept
        /// off the walker loop.</summary>
        static bool OffLimits(float x, float z, float y) =>
            SwingCentralPark.IsParkWorld(x, z) && SwingCentralPark.IsInPond(x, z)
            || SwingWarehouseDistrict.IsWarehouseWorld(x, z)
            || SwingApartment.IsInsideTower(x, y, z);

        /// <summary>Acceptance for a freshly drawn spot: on land, off the sim's blocked list,
        /// and not off limits — a walker inside a room is face to face with the interior camera.</summary>
        static bool SpotOk(float x, float z, float y) =>
            SwingOcean.IsLand(x, z) && !SwingCityBoxes.BlocksWalker(x, z, y, 3f)
            && !OffLimits(x, z, y);

        /// <summary>Keep the heading when the way ahead is clear; otherwise try each turn in
        /// <see cref="AheadTurns"/> to either side, preferring the side already being slid along.
        /// Leaves the heading unchanged when no turn is open.</summary>
        static void AheadSteer(Civ c, ref float dx, ref float dz)
        {
            if (AheadClear(c, dx, dz)) return;
            // A walker already being sent around keeps going the same way.
            float prefer = c.slideSign != 0f ? c.slideSign : ((c.id & 1) == 0 ? 1f : -1f);
            foreach (var s in AheadTurns)
            for (int t = 0; t < 2; t++)
            {
                float a = s * Mathf.Deg2Rad * (t == 0 ? prefer : -prefer);
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                // This rotates the heading by angle a. A positive prefer turns one way and -prefer
                // the other.
                float tx = dx * ca + dz * sa, tz = -dx * sa + dz * ca;
                // The side that worked is remembered in slideSign, so the next blocked frame tries
                // it first.
                if (AheadClear(c, tx, tz)) { c.slideSign = t == 0 ? prefer : -prefer; dx = tx; dz = tz; return; }
            }
        }

        /// <summary>Blocker probe at 6 m and 12 m along the line, 2 m wide.</summary>
        static bool AheadClear(Civ c, float dx, float dz)
        {
            for (int k = 1; k <= 2; k++)
            {
                float x = c.pos.x + dx * 6f * k, z = c.pos.z + dz * 6f * k;
                if (SwingWalkBlockers.Blocked(x, z, SwingCityBoxes.StreetSurfaceHeightAt(x, z), 2f, true)) return false;
            }
            return true;
        }

        /// <summary>Contact with the player. A walking player shoves them out of the way;
        /// anything faster ragdolls them off at the motor's own speed. Returns true when the
        /// civilian goes down.</summary>
        bool Contact(Civ c, float dt)
        {
            // A walker an earlier push knocked sideways keeps sliding under its own velocity
            // instead of snapping back onto the route when the hit fades.
            if (c.shoveVX != 0f || c.shoveVZ != 0f)
            {
                float nx = c.pos.x + c.shoveVX * dt, nz = c.pos.z + c.shoveVZ * dt;
                // Each axis is tested on its own so a shoved walker slides along a wall. The
                // blocked axis loses its velocity.
                if (WalkerFree(nx, c.pos.z, c.pos.y)) c.pos.x = nx; else c.shoveVX = 0f;
                if (WalkerFree(c.pos.x, nz, c.pos.y)) c.pos.z = nz; else c.shoveVZ = 0f;
                // Decays within ~half a second — the push is a body shouldering, not a ride.
                float k = Mathf.Exp(-6f * dt);
                c.shoveVX *= k; c.shoveVZ *= k;
                // Below a speed of 0.5 the push is zeroed, so it cannot creep on forever.
                if (c.shoveVX * c.shoveVX + c.shoveVZ * c.shoveVZ < 0.25f) { c.shoveVX = 0f; c.shoveVZ = 0f; }
                c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            }
            // While the player is driving, or getting in or out, there is no body contact; car
            // threats handle that case.
            if (_motor == null || _playerT == null || SwingDriver.Active || SwingDriver.Transitioning) return false;
            var ppos = _playerT.position * U;
            // A player more than 6 above or below, such as on a roof or ledge, cannot touch the
            // walker.
            if (Mathf.Abs(ppos.y - c.pos.y) > 6f) return false;

            float px = c.pos.x - ppos.x, pz = c.pos.z - ppos.z;
            float reach = _motorRadius + CivShoulder * c.scale;
            float d2 = px * px + pz * pz;
            if (d2 >= reach * reach) return false;

            var v = _motor.Velocity;
            float speed = Mathf.Sqrt(v.x * v.x + v.z * v.z);
            float d = Mathf.Sqrt(d2);
            float nx0, nz0;
            if (d > 0.001f) { nx0 = px / d; nz0 = pz / d; }
            else if (speed > 0.05f) { nx0 = v.x / speed; nz0 = v.z / speed; }
            else { nx0 = Mathf.Sin(c.facing); nz0 = Mathf.Cos(c.facing); }
            // closing is the cosine between the player's motion and the line to the walker. 1
            // means heading straight at them, 0 or below means passing or moving away.
            float closing = speed > 0.05f ? (v.x * nx0 + v.z * nz0) / speed : 0f;
            // A speed the gore path takes over: nothing left to do here.
            if (SwingSpeedGore.Takes(_motor, speed)) return false;

            // A knockdown needs speed above KnockSpeed, movement toward the walker, and an expired
            // hit cooldown. Otherwise the contact is a shove.
            if (speed > KnockSpeed && closing > 0.25f && c.hitCd <= 0f)
            {
                // The ragdoll gets thrown the way the player is going, blended with the
                // pedestrian-to-player line, so it reads as having been hit rather than dodged.
                float rx = v.x / speed * 0.8f + nx0 * 0.2f;
                float rz = v.z / speed * 0.8f + nz0 * 0.2f;
                float rm = Mathf.Sqrt(rx * rx + rz * rz);
                if (rm < 0.0001f) { rx = nx0; rz = nz0; rm = 1f; }
                // The first force term is 20 + 5·speed, held to 40..85. At KnockSpeed it is 46,
                // and it reaches the cap at speed 13.
                Hit(c, rx / rm, rz / rm, Mathf.Clamp(20f + speed * 5f, 40f, 85f), 8f + speed * 0.8f,
                    false, false, -1, true, null);
                return true;
            }

            // Walked into: step back out so we are standing tangent to the push, and absorb
            // enough speed that this civilian resumes the route rather than frictioning along it.
            float over = reach - d;
            // The walker is pushed out by exactly the overlap so the two circles just touch. Each
            // axis is only taken if that spot is free.
            float ex = c.pos.x + nx0 * over, ez = c.pos.z + nz0 * over;
            if (WalkerFree(ex, c.pos.z, c.pos.y)) c.pos.x = ex;
            if (WalkerFree(c.pos.x, ez, c.pos.y)) c.pos.z = ez;
            c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);

            // Throw them the way the suit is going, blended with the line through both
            // centres: a push along the bare overlap line alone had it sliding backwards.
            float hx = nx0, hz = nz0;
            if (speed > 0.05f)
            {
                hx += v.x / speed * 0.5f * Mathf.Max(0f, closing);
                hz += v.z / speed * 0.5f * Mathf.Max(0f, closing);
            }
            float hm = Mathf.Sqrt(hx * hx + hz * hz);
            if (hm > 0.0001f) { hx /= hm; hz /= hm; }
            // The shove speed is (1.2 + 0.5·speed)·U. A standing player still gives 1.2·U.
            float shoe = (1.2f + speed * 0.5f) * U;
            // A new shove only replaces one weaker than about 71% of it, so repeated contact never
            // piles up speed.
            if (c.shoveVX * c.shoveVX + c.shoveVZ * c.shoveVZ < shoe * shoe * 0.5f)
            { c.shoveVX = hx * shoe; c.shoveVZ = hz * shoe; }
            c.moveSpeed *= 0.5f;
            c.idleT = Mathf.Max(c.idleT, 0.5f + UnityEngine.Random.value * 0.5f);
            c.lookT = Mathf.Max(c.lookT, 1.2f);   // they see the thing that hit them
            // The squeak of being bumped.
            SwingSfx.Bumped(c.chest.sqrMagnitude > 0f ? c.chest / U : c.pos / U + Vector3.up * 1.3f, c.woman);
            return false;
        }
        void RefreshCrowdCars()
        {
            _crowdCars.Clear();
            _crowdCarHalf.Clear();
            if (!_playerT) return;
            Vector3 p = _playerT.position * U;
            float r2 = CrowdCarRange * CrowdCarRange;
            var traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                foreach (var car in traffic.Cars)
                {
                    if (car == null || car.root == null) continue;
                    Vector3 w = car.root.position * U;
                    float dx = w.x - p.x, dz = w.z - p.z;
                    // Only cars within CrowdCarRange of the player are listed, which keeps
                    // per-walker car tests short.
                    if (dx * dx + dz * dz >= r2) continue;
                    _crowdCars.Add(car.root);
                    _crowdCarHalf.Add(new Vector2(car.kind.w * 0.5f, car.kind.l * 0.5f));
                    TrackCar(car.root, w, car.kind.w * 0.5f, p, r2);
                }
            }
            // The van and the cruiser are NOT in SwingTraffic, so without this they were
            // invisible to the crowd: a dodge that headed a bystander straight into one, and
            // a player standing in either while the gun was out still drew the crowd,
            // because the car sense above read it as open street.
            TrackOtherVehicles(p, r2);
        }

        /// <summary>Remember where <c>t</c> stood last frame; a vehicle moving fast within range
        /// of the player is listed as a threat the walkers dodge.</summary>
        static void TrackCar(Transform t, Vector3 w, float halfW, Vector3 player, float r2)
        {
            if (t == null) return;
            // The first call each frame resets the fast-car list. A list left from a frame with no
            // calls is rejected in CarComing by the frame check.
            if (_carLastFrame != Time.frameCount)
            {
                _carLastFrame = Time.frameCount;
                _fastCars.Clear();
                // The position cache is wiped past 480 entries so it cannot grow without limit.
                // Those cars then show no velocity for one frame.
                if (_carLast.Count > 480) _carLast.Clear();
            }
            float dt = Time.deltaTime;
            // Velocity needs both a position from an earlier frame and a nonzero dt, so a car
            // first seen this frame is never a threat yet.
            if (_carLast.TryGetValue(t, out var last) && dt > 0.0001f)
            {
                float vx = (w.x - last.x) / dt, vz = (w.z - last.z) / dt;
                float v2 = vx * vx + vz * vz;
                float dx = w.x - player.x, dz = w.z - player.z;
                // The upper bound of 700 rejects jumps such as a respawn that would read as
                // impossible speed.
                if (v2 > CarThreatSpeed * CarThreatSpeed && v2 < 700f * 700f && dx * dx + dz * dz < r2)
                    _fastCars.Add(new CarThreat { x = w.x, z = w.z, vx = vx, vz = vz, hw = halfW });
            }
            _carLast[t] = w;
        }

        /// <summary>The player's own car, the vans and the cruisers.</summary>
        static void TrackOtherVehicles(Vector3 p, float r2)
        {
            var driver = SwingDriver.Instance;
            if (SwingDriver.Active && driver != null && driver.Car != null && driver.Car.root != null)
                TrackCar(driver.Car.root, driver.Car.root.position * U, 8.5f, p, r2);
            var vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                var van = vans[i];
                if (van != null && van.root != null && van.root.gameObject.activeSelf)
                    TrackCar(van.root, van.root.position * U, 8.6f, p, r2);
            }
            var cruisers = SwingCopCars.AllCruisers;
            for (int i = 0; cruisers != null && i < cruisers.Count; i++)
            {
                var cruiser = cruisers[i];
                if (cruiser != null && cruiser.root != null && cruiser.root.gameObject.activeSelf)
                    TrackCar(cruiser.root, cruiser.pos, 9.0720005f, p, r2);
            }
        }

        /// <summary>A horn sounding down <paramref name="forward"/>: every walker in the lane
        /// steps aside, some shout. Returns how many were in the lane.</summary>
        public static int Honked(Vector3 fromSource, Vector3 forward, float halfWidthSource)
        {
            var self = Instance;
            if (self == null) return 0;
            int count = 0;
            float fx = forward.x, fz = forward.z;
            for (int i = 0; i < self._civs.Count; i++)
            {
                var c = self._civs[i];
                if (!InHorn(c, fromSource, fx, fz, halfWidthSource, out var lat)) continue;
                count++;
                float side = lat >= 0f ? 1f : -1f;
                // sx, sz points along the perpendicular away from the lane centre, on the side the
                // walker already stands.
                float sx = -fz * side, sz = fx * side;
                // Step the other way when this side is blocked and that one is open.
                if (!WalkerFree(c.pos.x + sx * 10f, c.pos.z + sz * 10f, c.pos.y)
                    && WalkerFree(c.pos.x - sx * 10f, c.pos.z - sz * 10f, c.pos.y))
                { sx = -sx; sz = -sz; }
                c.dodgeX = sx; c.dodgeZ = sz;
                // Dodge time shrinks with distance from the centre line. At lat 0 with half width
                // 10 the raw value is 1, which is held to 0.8; walkers near the edge get 0.3.
                c.dodgeCarT = Mathf.Clamp((halfWidthSource + 30f - Mathf.Abs(lat)) / 40f, 0.3f, 0.8f);
                c.idleT = Mathf.Max(c.idleT, 0.4f + UnityEngine.Random.value * 0.6f);
                var head = c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 8.7f;
                if (UnityEngine.Random.value < 0.5f) SwingTactics.BarkCiv(head, "car", c.woman);
            }
            return count;
        }

        /// <summary>True when any walker stands in the lane ahead of the source.</summary>
        public static bool InHisWay(Vector3 fromSource, Vector3 forward, float halfWidthSource)
        {
            var self = Instance;
            if (self == null) return false;
            for (int i = 0; i < self._civs.Count; i++)
                if (InHorn(self._civs[i], fromSource, forward.x, forward.z, halfWidthSource, out _)) return true;
            return false;
        }

        /// <summary>A standing walker within 270 ahead of the source and inside the lane's width;
        /// <paramref name="lat"/> is its signed offset from the centre line.</summary>
        static bool InHorn(Civ c, Vector3 fromSource, float fx, float fz, float halfWidthSource, out float lat)
        {
            lat = 0f;
            if (c == null || c.root == null || !c.root.gameObject.activeSelf || c.state != "stand"
                || c.posted || c.seated) return false;
            float dx = c.pos.x - fromSource.x, dz = c.pos.z - fromSource.z;
            float along = dx * fx + dz * fz;
            if (along <= 0f || along > 270f) return false;
            lat = -dx * fz + dz * fx;
            return Mathf.Abs(lat) <= halfWidthSource + 27f;
        }

        /// <summary>A fast car about to pass through this walker within 1.3 s: pick the side to
        /// jump to, shout, and start the dodge. True when a dodge began.</summary>
        bool CarComing(Civ c)
        {
            // Only standing walkers that are not posted react, and only to threats gathered this
            // frame.
            if (c.state != "stand" || c.posted || _fastCars.Count == 0 || _carLastFrame != Time.frameCount) return false;
            for (int i = 0; i < _fastCars.Count; i++)
            {
                var car = _fastCars[i];
                float dx = c.pos.x - car.x, dz = c.pos.z - car.z;
                if (dx * dx + dz * dz > 150f * 150f) continue;
                float v2 = car.vx * car.vx + car.vz * car.vz;
                // t is the time until the car is closest to the walker. A result of zero or less
                // means the car has already passed.
                float t = (dx * car.vx + dz * car.vz) / v2;
                if (t <= 0f || t > 1.3f) continue;
                float v = Mathf.Sqrt(v2);
                float ux = car.vx / v, uz = car.vz / v;
                float lat = -dx * uz + dz * ux;
                // The lane is the car's half width plus a margin of 4.5 on either side.
                if (Mathf.Abs(lat) > car.hw + 4.5f) continue;
                float side = lat >= 0f ? 1f : -1f;
                float sx = -uz * side, sz = ux * side;
                if (!WalkerFree(c.pos.x + sx * 10f, c.pos.z + sz * 10f, c.pos.y)
                    && WalkerFree(c.pos.x - sx * 10f, c.pos.z - sz * 10f, c.pos.y))
                { sx = -sx; sz = -sz; }
                c.dodgeX = sx; c.dodgeZ = sz;
                // This uses the same shape as the horn dodge but with a tighter margin. For
                // example, hw 5 at lat 0 gives 12/30 = 0.4.
                c.dodgeCarT = Mathf.Clamp((car.hw + 7f - Mathf.Abs(lat)) / 30f, 0.3f, 0.8f);
                c.idleT = Mathf.Max(c.idleT, 0.5f + UnityEngine.Random.value * 0.6f);
                var head = c.chest.sqrMagnitude > 0f ? c.chest : c.pos + Vector3.up * 8.7f;
                if (UnityEngine.Random.value < DuckChance) SwingSfx.Scream(head / U, c.woman);
                SwingTactics.BarkCiv(head, "car", c.woman);
                return true;
            }
            return false;
        }

        /// <summary>One frame of the sideways jump out of a car's path.</summary>
        void StepCarDodge(Civ c, float dt)
        {
            c.dodgeCarT -= dt;
            float run = 30f + c.scale * 8f;
            // Speed eases toward a sprint of 30 + 8·scale, closing about 10·dt of the gap each
            // frame.
            c.moveSpeed += (run - c.moveSpeed) * Mathf.Min(1f, dt * 10f);
            float nx = c.pos.x + c.dodgeX * c.moveSpeed * dt, nz = c.pos.z + c.dodgeZ * c.moveSpeed * dt;
            // Already standing in a blocker: let it move out instead of pinning it there.
            bool inside = SwingWalkBlockers.Blocked(c.pos.x, c.pos.z, c.pos.y, 0.5f, false);
            if (WalkerFree(nx, c.pos.z, c.pos.y, !inside)) c.pos.x = nx;
            if (WalkerFree(c.pos.x, nz, c.pos.y, !inside)) c.pos.z = nz;
            c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            // The turn is wrapped to -π..π so the walker always turns the short way.
            float turn = Mathf.Repeat(Mathf.Atan2(c.dodgeX, c.dodgeZ) - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            c.facing += turn * Mathf.Min(1f, dt * 9f);
            c.walkPhase = Mathf.Repeat(c.walkPhase + dt * SwingBipedAnim.Cadence(c.moveSpeed, in c.gait), 1f);
        }
    }
}
