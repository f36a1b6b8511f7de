/*
 * Runs the "in" step of the dam story and the lockdown around it. Each frame, TickIn takes a case
 * that is stowed aboard MAKO, gets it onto the island's pier and then on toward the core door, and
 * returns In to stay in this step or Signal to move on. OffLoad, PutCaseOnPier and
 * StageAtChamberDoor share the _offLoaded, _wayIn and _unloading flags with TickIn, and OffLoad
 * does its work halfway through a timed fade (Fade, StepFade, FadeBlack). Garrison builds a list
 * of posts, and StepGarrison fills them with free crook opponents through NextPost, FreeMan and
 * Place. Choppers tops up circling helicopters, and StrikeCrossing tears everything down so the
 * steps can run again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        /// <summary>
        /// Resets the per-step flags, then skips the unloading phase if the case is already
        /// unstowed near the berth gangway (within 40 flat units) or inside a named zone, so
        /// re-entering the step does not ask for it again.
        /// </summary>
        void EnterIn()
        {
            _offLoaded = false;
            _wayIn = false;
            _unloading = false;
            _ashoreT = 0f;
            // A negative _strapAt means no strap action is under way; LineIn and the hotspot's
            // condition both test for it.
            _strapAt = -1f;
            _unstrapped = false;
            CaseRules();
            if (SwingDam.Built)
            {
                SwingDam.SearchlightTarget = null;
                SwingDam.ReadersLocked = false;
                // Each lift is called only when it is idle and somewhere else, so a lift that is
                // already moving is never sent a second call.
                if (!SwingDam.PierLift.Moving && SwingDam.PierLift.At != 1) SwingDam.PierLift.Call(1);
                if (!SwingDam.YardLift.Moving && SwingDam.YardLift.At != 0) SwingDam.YardLift.Call(0);
            }
            PostGuards();
            SwingCase box = SwingCase.It;
            if (box != null && !box.Stowed && SwingDam.Built
                && (Flat(box.Feet - SwingDam.BerthGangway) < 40f || SwingDam.ZoneOf(box.Middle) != null))
            {
                _offLoaded = true;
                _wayIn = true;
            }
        }

        /// <summary>
        /// Works in three phases: recreate a missing case, get the stowed case ashore, then follow
        /// the way in to the core door. The result is In to stay in this step or Signal to advance.
        /// </summary>
        int TickIn(Vector3 me)
        {
            Lightning(me);
            StepShy();
            SeatCase();
            PostGuards();
            BackToTheIsland(me);
            SwingCase box = SwingCase.It;
            if (box == null)
            {
                // If the case has gone while the dam is built and no fade is running, it is remade
                // on the pier or at the chamber door, and both flags are set so the next tick goes
                // straight to the way-in phase.
                if (SwingDam.Built && !_unloading)
                {
                    if (WayInBuilt) PutCaseOnPier();
                    else StageAtChamberDoor();
                    _offLoaded = _wayIn = true;
                }
                return In;
            }
            if (!_offLoaded)
            {
                StepGuards();
                // While the OffLoad fade runs, the rest of the unloading logic waits.
                if (_unloading) return In;
                Transform mako = SwingDam.Mako;
                RigIsland(mako);
                StepUnstrap();
                if (box.Stowed)
                {
                    // The hotspot is made once; its condition lambda re-checks the state every
                    // time, so it hides itself during a fade, during strapping, after offloading
                    // or while he is at the helm.
                    if (_unstrap == null)
                    {
                        _unstrap = SwingStoryDamHotspot.Make(Set, "Take the case ashore (dam)",
                            () => "TAKE IT ASHORE",
                            () => _step == In && !_offLoaded && !_unloading && _strapAt < 0f
                                  && SwingCase.It != null && SwingCase.It.Stowed && !SwingBoats.AtHelm,
                            () => OffLoad(),
                            2.1f);
                    }
                    // The hotspot is moved onto the case every tick because the case moves with
                    // the boat.
                    _unstrap.Root = box.transform;
                    _unstrap.Outline = box.transform;
                    _unstrap.Place(box.Middle, new Vector3(1.9f, 1.6f, 1.9f));
                    if (_islePlank == null)
                    {
                        // && binds tighter than ||, so this reads (not aboard and on the island)
                        // or (not aboard, within YardBridgeNear of the gangway and no more than
                        // 0.6 below it).
                        bool ashore = !SwingDam.MakoAboard && SwingDam.IsIsland(me.x * U, me.z * U)
                            || !SwingDam.MakoAboard && Flat(me - SwingDam.BerthGangway) < YardBridgeNear
                               && me.y > SwingDam.BerthGangway.y - 0.6f;
                        // The timer only builds up while he stays ashore and drops to zero as soon
                        // as he is not, so 2.5 unbroken seconds ashore with no plank rigged
                        // triggers OffLoad by itself.
                        _ashoreT = ashore ? _ashoreT + Time.deltaTime : 0f;
                        if (_ashoreT > 2.5f) OffLoad();
                    }
                    return In;
                }
                StepPlankStuck(box, mako, _islePlank, false);
                // Level means the case has stopped gliding and its feet are within 0.25 of the
                // gangway's height.
                bool level = !box.Gliding && Mathf.Abs(box.Feet.y - SwingDam.BerthGangway.y) < 0.25f;
                // Projects the case's offset from the plank crest onto the direction from the
                // plank's foot (in MAKO's space) to the crest. For example, with the case 1.5
                // units beyond the crest the dot is 1.5 > 1.2, so it counts as past.
                bool pastCrest = _islePlank != null && mako != null
                    && Vector3.Dot(Flatten(box.Feet - _islePlank.crest),
                                   Flatten(_islePlank.crest - mako.TransformPoint(_islePlank.footLocal)).normalized) > 1.2f;
                // The case has landed when it is level and either in the "pier" zone more than 6.5
                // sideways from MAKO's centre line (or there is no MAKO) or past the crest.
                // Anywhere in "piertunnel" counts whether it is level or not.
                if (level && (SwingDam.ZoneOf(box.Middle) == "pier"
                              && (mako == null || Mathf.Abs(mako.InverseTransformPoint(box.Feet).x) > 6.5f)
                              || pastCrest)
                    || SwingDam.ZoneOf(box.Middle) == "piertunnel")
                {
                    _offLoaded = true;
                    _wayIn = true;
                    _offAt = Time.time;
                    Log("the case is ashore on the island's pier at " + box.Feet.ToString("0.0"));
                }
                return In;
            }
            if (!_wayIn) return In;
            // Without the way in, reaching within 12 flat units of the core door is enough to
            // advance.
            if (!WayInBuilt)
                return Flat(box.Feet - SwingDam.CoreDoor) < 12f ? Signal : In;
            StepWay(me);
            // With the way in built, the case must be unstowed, within YardShutClear of the core
            // door and within 2 of its height before the step advances.
            if (!box.Stowed && Flat(box.Feet - SwingDam.CoreDoor) < YardShutClear
                && Mathf.Abs(box.Feet.y - SwingDam.CoreDoor.y) < 2f)
                return Signal;
            return In;
        }

        /// <summary>
        /// For 4 seconds after a shark lets go of him, he is put back on the island's pier if he
        /// has come up on land that is not the island, not a bridge and not near the boat berth.
        /// Setting _sharkLetGoAt to -99 closes that window so this happens once per release.
        /// </summary>
        void BackToTheIsland(Vector3 me)
        {
            if (!SwingDam.Built) return;
            if (SwingShark.Holding)
            {
                _sharkHad = true;
                return;
            }
            if (_sharkHad)
            {
                _sharkHad = false;
                _sharkLetGoAt = Time.time;
            }
            if (Time.time - _sharkLetGoAt > 4f) return;
            if (SwingBoats.Aboard || SwingDam.IsIsland(me.x * U, me.z * U)
                || Flat(me - SwingDam.BoatBerth.position) < YardOutUp) return;
            if (!SwingOcean.IsLand(me.x * U, me.z * U) || SwingDam.OnBridge(me.x * U, me.z * U)) return;
            _sharkLetGoAt = -99f;
            List<Vector3> path = SwingDam.PierCasePath;
            // The pier path is used only when it has more than two points, because both path[0]
            // and path[2] are read; otherwise the gangway and the pier gate stand in.
            Vector3 spot = path.Count > 2 ? path[0] : SwingDam.BerthGangway;
            SwingFastTravel.ToSpot(_motor, spot, out _);
            float yaw = YawTo(spot, path.Count > 2 ? path[2] : SwingDam.PierGate);
            _motor.FaceYaw(yaw);
            SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            Log("the shark had him and the water put him back in the city: stood on the island's pier instead");
        }

        /// <summary>
        /// _unloading blocks re-entry until the fade's midpoint. The case is moved and he is placed
        /// while the screen is fully black. PutCaseOnPier sets _wayIn itself, which is why only the
        /// chamber-door branch sets it here.
        /// </summary>
        void OffLoad()
        {
            SwingCase box = SwingCase.It;
            if (box == null || !box.Stowed || !SwingDam.Built || _unloading) return;
            _unloading = true;
            SwingSfx.Scene("strap_ratchet", box.Middle, 0.8f, 5f, 22000f);
            SwingSfx.Scene("case_load", box.Middle, 1f, 6f, 22000f);
            Fade(0.5f, () =>
            {
                _unloading = false;
                _offLoaded = true;
                _offAt = Time.time;
                if (!WayInBuilt)
                {
                    StageAtChamberDoor();
                    _wayIn = true;
                    Log("the way in isn't built yet (piece f): him and the case at the chamber's door");
                    return;
                }
                PutCaseOnPier();
            });
        }

        /// <summary>
        /// Seats the case at path[1] facing path[2]. When a plank is rigged, it is seated 1.25 past
        /// the plank crest along path[0]→path[1], at path[1]'s height. He is put 1.65 behind it,
        /// facing the same way.
        /// </summary>
        void PutCaseOnPier()
        {
            if (!SwingDam.Built || !FindHim()) return;
            List<Vector3> path = SwingDam.PierCasePath;
            Vector3 seat = path.Count > 2 ? path[1] : SwingDam.BerthGangway;
            Vector3 facing = Flatten((path.Count > 2 ? path[2] : SwingDam.PierGate) - seat).normalized;
            if (_islePlank != null && path.Count > 2)
            {
                Vector3 along = Flatten(path[1] - path[0]).normalized;
                seat = _islePlank.crest + along * 1.25f;
                seat.y = path[1].y;
                Vector3 ahead = Flatten(path[2] - seat);
                // Removes the part of the heading that runs along the pier. For example, along
                // (0,0,1) and ahead (3,0,4) leave (3,0,0), so the case faces +x. This is kept only
                // when more than 1 unit of sideways offset remains.
                ahead -= along * Vector3.Dot(ahead, along);
                if (ahead.sqrMagnitude > 1f) facing = ahead.normalized;
            }
            if (facing.sqrMagnitude < 0.5f) facing = Vector3.forward;
            // Atan2(x, z) gives a yaw measured from +z; facing (1,0,0) gives 90 degrees.
            float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            SwingCase box = SwingCase.Make(seat, yaw);
            box.Open(0f);
            SwingFastTravel.ToSpot(_motor, box.Feet - facing * 1.65f, out _);
            _motor.FaceYaw(yaw);
            SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            SwingSfx.Scene("case_bump", box.Feet + Vector3.up * 0.3f, 0.8f, 5f, 22000f);
            _wayIn = true;
            Log("the case is off MAKO, on the island's pier at " + box.Feet.ToString("0.0"));
        }

        /// <summary>
        /// Returns the on-screen instruction, or null to show none while a fade or a strap action
        /// is running.
        /// </summary>
        string LineIn(Vector3 me)
        {
            if (_unloading || _strapAt >= 0f) return null;
            if (!_offLoaded)
            {
                SwingCase box = SwingCase.It;
                if (box == null || box.Stowed) return "TAKE THE CASE ASHORE";
                // While he pushes a case that points away from the crest and the case is still
                // within 3.4 of MAKO's centre line, he is told to push from the other end.
                if (SwingCase.Held && _islePlank != null
                    && Vector3.Dot(box.Forward, Flatten(_islePlank.crest - box.Feet)) < 0f
                    && SwingDam.Mako != null
                    && Mathf.Abs(SwingDam.Mako.InverseTransformPoint(box.Feet).x) < 3.4f)
                    return "PUSH IT FROM ITS OTHER END";
                return SwingCase.Held ? "PUSH IT ASHORE" : "GET THE CASE ASHORE";
            }
            if (WayInBuilt) return LineWay(me);
            SwingCase held = SwingCase.It;
            if (held != null && held.Gliding) return null;
            return SwingCase.Held ? "PUSH IT TO THE CORE" : "GRAB THE CASE";
        }

        /// <summary>
        /// Gives the guide marker. It returns false when there is no marker, and column says
        /// whether a vertical column is drawn. While he pushes toward a plank, the marker sits 1.6
        /// beyond the crest on the side away from the case, so it leads him off the boat. Otherwise
        /// it marks the case and is shown only when he is not holding it.
        /// </summary>
        bool WhereIn(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = true;
            SwingCase box = SwingCase.It;
            if (box == null || box.Gliding || _unloading) return false;
            if (_offLoaded && WayInBuilt) return WhereWay(me, out at, out floor, out label, out column);
            if (SwingCase.Held && _islePlank != null)
            {
                Vector3 crest = _islePlank.crest;
                Vector3 beyond = crest + Flatten(crest - box.Feet).normalized * 1.6f;
                at = beyond + Vector3.up * 1.6f;
                floor = beyond;
                label = "THE PIER";
                column = false;
                return true;
            }
            at = box.Middle + Vector3.up * 1.2f;
            floor = box.Feet;
            label = "THE CASE";
            column = !box.Stowed;
            return !SwingCase.Held;
        }

        /// <summary>
        /// The way-in-not-built path. It puts the case 0.2 past the core door toward the chamber,
        /// ends any driving, puts him 1.65 behind it, locks the readers and opens the chamber door.
        /// </summary>
        void StageAtChamberDoor()
        {
            if (!SwingDam.Built || !FindHim()) return;
            Vector3 chamber = SwingDam.ChamberDoorAt;
            Vector3 door = SwingDam.CoreDoor;
            Vector3 facing = Flatten(chamber - door).normalized;
            // When the chamber point and the door coincide in plan, the door's own yaw gives the
            // facing.
            if (facing.sqrMagnitude < 0.5f)
                facing = Quaternion.Euler(0f, SwingDam.CoreDoorYaw, 0f) * Vector3.forward;
            float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            Vector3 seat = door + facing * 0.2f;
            if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.Exit();
            SwingFastTravel.ToSpot(_motor, seat - facing * 1.65f, out _);
            _motor.FaceYaw(yaw);
            SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            SwingCase.Make(seat, yaw).Open(0f);
            SwingDam.ReadersLocked = true;
            SwingDam.OpenChamberDoor();
        }

        /// <summary>
        /// Uses unscaled time so the fade still runs if time scale is zero. The half length is held
        /// at 0.1 or more. A new call replaces any mid callback that has not fired yet.
        /// </summary>
        void Fade(float half, Action mid)
        {
            _fadeAt = Time.unscaledTime;
            _fadeHalf = Mathf.Max(0.1f, half);
            _fadeMid = mid;
            _fadeMidDone = false;
        }

        /// <summary>
        /// Fires the mid callback exactly once after the first half. It is cleared before being
        /// invoked, and any exception is only logged, so the fade still finishes.
        /// </summary>
        void StepFade()
        {
            if (_fadeAt < 0f) return;
            float t = Time.unscaledTime - _fadeAt;
            if (t >= _fadeHalf && !_fadeMidDone)
            {
                _fadeMidDone = true;
                Action mid = _fadeMid;
                _fadeMid = null;
                try
                {
                    mid?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            // The fade ends at two halves plus a 0.25 hold; with half 0.5 that is 1.25 seconds.
            if (t >= _fadeHalf * 2f + 0.25f) _fadeAt = -1f;
        }

        /// <summary>
        /// Gives the screen's blackness from 0 to 1: it rises over the first half, and the fall
        /// begins 0.25 after the midpoint, matching the end time that StepFade uses.
        /// </summary>
        float FadeBlack()
        {
            if (_fadeAt < 0f) return 0f;
            float t = Time.unscaledTime - _fadeAt;
            if (t < _fadeHalf) return Smooth(t / _fadeHalf);
            return 1f - Smooth((t - _fadeHalf - 0.25f) / _fadeHalf);
        }

        void UpdateCrossing()
        {
            StepFade();
            StepRollOut();
            // The bolt keeps running through both the crossing and the in step.
            if (_step == Cross || _step == In) StepBolt();
            if (_step == Cross)
            {
                StepZone();
                return;
            }
            // The crossing zone and its buoys live only during Cross and are destroyed on the
            // first update after the step changes.
            if (_zone != null)
            {
                Destroy(_zone.gameObject);
                _zone = null;
                _buoys.Clear();
                _buoyLamps.Clear();
            }
        }

        /// <summary>
        /// Destroys everything the crossing and in steps built and returns every flag, timer and
        /// list to its starting value, so the steps can start again from scratch.
        /// </summary>
        void StrikeCrossing()
        {
            if (_guard != null) Destroy(_guard.gameObject);
            if (_henchman != null) Destroy(_henchman.gameObject);
            _guard = _henchman = null;
            _shy.Clear();
            _shyHome.Clear();
            _shyAt.Clear();
            if (_truckBack != null) Destroy(_truckBack.gameObject);
            if (_unstrap != null) Destroy(_unstrap.gameObject);
            _truckBack = _unstrap = null;
            if (_ramp != null) Destroy(_ramp.gameObject);
            _ramp = null;
            _rampTried = false;
            _pierFound = false;
            StrikeLoading();
            StrikeWay();
            _caseOut = _caseAboard = _helmTaken = _madeFast = _offLoaded = _wayIn = _boarding = _unloading = _caseSeated = false;
            _guardSaid = _henchSaid = 0;
            _stuckT = 0f;
            _slowT = 0f;
            _ashoreT = 0f;
            _stowNext = 0f;
            _makoLast = _himLast = Vector3.zero;
            _sharkHad = false;
            // -99 keeps BackToTheIsland's four-second window closed.
            _sharkLetGoAt = -99f;
            // The story ease on MAKO is ended only if docking had started it.
            if (_docking) SwingBoats.StoryMakoEaseEnd();
            _docking = _dockThere = false;
            _dockT = 0f;
            if (_zone != null) Destroy(_zone.gameObject);
            _zone = null;
            _buoys.Clear();
            _buoyLamps.Clear();
            if (_bolt != null)
            {
                Destroy(_bolt.gameObject);
                _bolt = null;
                _boltLight = null;
            }
            _boltT = -1f;
            _fadeAt = -1f;
            _fadeMid = null;
            if (SwingDam.Built) SwingDam.SearchlightTarget = null;
            SwingVan truck = SwingDepot.HisTruck;
            // The truck's doors are closed only when the truck exists and is not being driven.
            if (truck != null && truck.root != null && !truck.driven) truck.SetDoors(0f, 0f);
        }

        static bool WebBuild
        {
            get { return Application.platform == RuntimePlatform.WebGLPlayer; }
        }

        /// <summary>
        /// Caps how many garrison gunmen are up at once: 18 on WebGL, 28 elsewhere.
        /// </summary>
        static int MenCap
        {
            get { return WebBuild ? 18 : 28; }
        }

        /// <summary>
        /// Rebuilds the post list from the guard posts, skipping any whose name starts with
        /// "checkpoint desk" or "control room" and any not on the ground. It then adds one point
        /// per patrol loop that has at least three points: the first grounded point from a random
        /// start index. Every post is kind 2. The free count is used only for the log line.
        /// </summary>
        void Garrison()
        {
            _posts.Clear();
            int free = Mathf.Min(MenCap, FreeMen());
            int posts = 0;
            int patrols = 0;
            foreach (SwingDam.Spot spot in SwingDam.GuardPosts)
            {
                string name = spot.name ?? "";
                if (name.StartsWith("checkpoint desk") || name.StartsWith("control room") || !OnTheGround(spot.at)) continue;
                _posts.Add(new Post { at = spot.at, kind = 2, name = name.Length > 0 ? name : "a post" });
                posts++;
            }
            foreach (List<Vector3> loop in SwingDam.PatrolLoops)
            {
                if (loop == null || loop.Count < 3) continue;
                int start = UnityEngine.Random.Range(0, loop.Count);
                for (int i = 0; i < loop.Count; i++)
                {
                    Vector3 at = loop[(start + i) % loop.Count];
                    if (!OnTheGround(at)) continue;
                    _posts.Add(new Post { at = at, kind = 2, name = "a patrol's round" });
                    patrols++;
                    break;
                }
            }
            Log(string.Format("the lockdown: {0} places for his gunmen — ", _posts.Count)
                + string.Format("{0} posts and {1} patrols on the island's ground; {2} bodies free for them now (the cap is {3} up at once)",
                    posts, patrols, free, MenCap));
        }

        /// <summary>
        /// Counts crooks that could be placed: removed corpses, or idle standing ones not already
        /// in _men. Disabled ones, van passengers, city crooks and any held by the web are
        /// excluded.
        /// </summary>
        int FreeMen()
        {
            if (!Director()) return 0;
            int count = 0;
            IReadOnlyList<SwingOpponent> all = _dir.Opponents;
            for (int i = 0; i < all.Count; i++)
            {
                SwingOpponent o = all[i];
                if (o == null || o.faction != "crook" || o.populationDisabled || o.vanPassenger || o.cityCrook
                    || SwingCombatWeb.HeldCountFor(o) > 0) continue;
                if (o.corpseRemoved || !_men.Contains(o) && o.state == "stand" && o.aiMode == "idle") count++;
            }
            return count;
        }

        /// <summary>
        /// Flat distance from p to his route, dock → outside gate → island end of the bridge, taken
        /// as the nearer of the two segments.
        /// </summary>
        float OffHisWay(Vector3 p)
        {
            Vector3 dock = Axis;
            Vector3 gate = Flatten(SwingDam.OutsideGate);
            Vector3 bridge = Flatten(SwingDam.BridgeIslandEnd);
            p = Flatten(p);
            return Mathf.Min(ToSegment(p, dock, gate), ToSegment(p, gate, bridge));
        }

        /// <summary>
        /// Clamps the projection onto the segment, with a tiny divisor floor for zero-length
        /// segments. For a=(0,0,0), b=(10,0,0): p=(5,0,3) gives t=0.5 and distance 3; p=(-4,0,3)
        /// clamps to t=0 and gives distance 5.
        /// </summary>
        static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Anchors are stored scaled by U (see Place), so they are divided back before comparing. A
        /// within above 1e6 counts every living man wherever he is.
        /// </summary>
        int MenUp(Vector3 me, float within)
        {
            int count = 0;
            foreach (SwingOpponent o in _men)
            {
                if (o == null || o.Dead || o.corpseRemoved) continue;
                if (within > 1e6f || Flat(o.anchor / U - me) < within) count++;
            }
            return count;
        }

        /// <summary>
        /// Throttled to once every 0.1 seconds unless now is set. now allows up to 64 placements in
        /// one call, otherwise one. It stops at the cap, when no post is left or when no free body
        /// is found.
        /// </summary>
        void StepGarrison(bool now)
        {
            if (!_ready || !SwingDam.Built || _motor == null || !Director()) return;
            if (!now && Time.time < _stageAt) return;
            _stageAt = Time.time + 0.1f;
            Vector3 me = _motor.transform.position;
            int budget = now ? 64 : 1;
            for (int i = 0; i < budget; i++)
            {
                if (MenUp(me, float.MaxValue) >= MenCap) return;
                Post post = NextPost(me);
                if (post == null) return;
                SwingOpponent body = FreeMan();
                if (body == null) return;
                // A failed Man counts against the post, and after six failures the post is marked
                // manned so NextPost skips it.
                if (!Man(post, body, me) && ++post.tries >= 6) post.manned = true;
            }
        }

        /// <summary>
        /// Picks the unmanned post with the lowest score. Before EndHold, score is kind×1000 plus
        /// distance off his route for kind 2, so a kind 2 post 30 off the route scores 2030. After
        /// EndHold, only kind 2 posts within 140 are used, closer than 55 only if hidden from view,
        /// and the nearest wins.
        /// </summary>
        Post NextPost(Vector3 me)
        {
            Post best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < _posts.Count; i++)
            {
                Post post = _posts[i];
                if (post.manned) continue;
                float score;
                if (_byReach)
                {
                    if (post.kind != 2) continue;
                    float reach = Flat(post.at - me);
                    if (reach > 140f
                        || reach < 55f && !SwingBystanders.HiddenFromView((post.at + Vector3.up * 1.2f) * U)) continue;
                    score = reach;
                }
                else
                {
                    score = post.kind * 1000f + (post.kind == 2 ? OffHisWay(post.at) : i);
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = post;
                }
            }
            return best;
        }

        bool Man(Post post, SwingOpponent body, Vector3 me)
        {
            // The body's original position is stored only the first time, so later re-postings
            // keep its real home.
            if (!_menHome.ContainsKey(body)) _menHome[body] = new Vector2(body.sx, body.sz);
            Place(body, post.at, me);
            if (!_men.Contains(body)) _men.Add(body);
            post.man = body;
            post.manned = true;
            return true;
        }

        /// <summary>
        /// Always switches NextPost to reach mode. The rest runs once while _holdFire is set:
        /// standing men start circling with random 0.5–2.4 attack cooldowns so they do not all fire
        /// together, and the alarm is raised.
        /// </summary>
        void EndHold(string why)
        {
            _byReach = true;
            if (!_holdFire) return;
            _holdFire = false;
            int up = 0;
            foreach (SwingOpponent o in _men)
            {
                if (o == null || o.Dead || o.state != "stand") continue;
                o.aiMode = "circle";
                o.attackCool = UnityEngine.Random.Range(0.5f, 2.4f);
                up++;
            }
            AlarmOnHim();
            Log("his men stop holding their fire (" + why + "): " + up + " gunmen on their feet");
        }

        bool Director()
        {
            // The lookup is cached and retried on every call while it is still null.
            if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
            return _dir != null;
        }

        void AlarmOnHim()
        {
            if (_motor == null) return;
            SwingOpponentAI.CrookAlarm = true;
            // The site is scaled by U, the same scale as the opponents' anchors.
            SwingOpponentAI.CrookAlarmSite = _motor.transform.position * U;
        }

        /// <summary>
        /// Makes two passes: the first takes a removed corpse for reuse, and the second takes an
        /// idle standing crook not already ours and not leaving, which must be out of sight unless
        /// SwingArmy.Covered. The first match wins.
        /// </summary>
        SwingOpponent FreeMan()
        {
            if (!Director()) return null;
            IReadOnlyList<SwingOpponent> all = _dir.Opponents;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    SwingOpponent o = all[i];
                    if (o == null || o.faction != "crook" || o.populationDisabled || o.vanPassenger || o.cityCrook
                        || SwingCombatWeb.HeldCountFor(o) > 0) continue;
                    bool ours = _men.Contains(o);
                    bool take = pass == 0
                        ? o.corpseRemoved
                        : !ours && !o.leaving && o.state == "stand" && o.aiMode == "idle"
                          && (SwingArmy.Covered || !_dir.SeenNow(o));
                    if (take) return o;
                }
            }
            return null;
        }

        void Place(SwingOpponent o, Vector3 at, Vector3 me)
        {
            // Positions are stored in U-scaled world units; MenUp divides by U to compare them.
            Vector3 world = at * U;
            o.sx = world.x;
            o.sz = world.z;
            o.anchor = world;
            Vector3 look = Flatten(me - at);
            // He faces toward the player, or +z when the player stands on the post.
            o.forward = look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward;
            o.state = "stand";
            o.aiMode = "idle";
            o.cd = 0f;
            o.staggerT = 0f;
            // A zero or negative max health is replaced with 100 before he is healed to full.
            if (o.maxHealth <= 0f) o.maxHealth = 100f;
            o.health = o.maxHealth;
            o.corpseSleeping = false;
            o.deadAge = 0f;
            o.corpseRemoved = false;
            o.corpseFade = 1f;
            o.shotDead = false;
            o.ragT = 0f;
            o.settleT = 0f;
            o.recoverT = 0f;
            o.attackT = 0f;
            o.attackHit = false;
            o.comboLeft = 0;
            o.dodgeT = 0f;
            o.guardT = 0f;
            o.pullAge = 0f;
            o.pullVX = 0f;
            o.pullVZ = 0f;
            o.pullDirX = 0f;
            o.pullDirZ = 0f;
            o.pullPunchWindow = 0f;
            o.pullPassed = false;
            o.vanPassenger = false;
            o.noticed = true;
            o.cityPlaced = true;
            o.placed = true;
            o.tgtPos = null;
            o.returning = false;
            o.tac = "";
            o.broke = false;
            o.moraleChecked = false;
            SwingOpponentPose.PrepareStanding(o, "chase");
            SwingOpponentPose.Write(o, 1f);
            SwingEnemyMesh mesh = _dir.MeshOf(o);
            if (mesh != null && mesh.root != null)
            {
                SwingFleshDummy.Clear(mesh.root);
                if (mesh.Rig != null)
                {
                    SwingCharacterSkinData skin = SwingCharacterSkin.Default();
                    skin.outfitPreset = 46;
                    skin.skinColor = "#2C2D33";
                    skin.clothingColor = "";
                    skin.parts.Clear();
                    // A failure to apply the skin is only logged, so the man stays placed with his
                    // old look.
                    try
                    {
                        SwingCharacterSkin.Apply(mesh.Rig, skin);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Living men are set to flee with broken morale and no cover, the crook alarm is cleared,
        /// and a time 7 seconds ahead is kept in _vanishAt.
        /// </summary>
        void StandMenDown()
        {
            foreach (SwingOpponent o in _men)
            {
                if (o == null || o.Dead) continue;
                o.broke = true;
                o.moraleChecked = true;
                o.tac = "flee";
                o.tacT = 0f;
                o.hasCover = false;
            }
            SwingOpponentAI.CrookAlarm = false;
            _vanishAt = Time.time + 7f;
            Log("his men fall back");
        }

        /// <summary>
        /// Tops up to count airborne choppers of the given side, counting those not down, on that
        /// side and not escaping. For crooks, the parked helipad chopper is taken first if it is
        /// free and within 400 of the centre. focus is read once here for the centre and handed to
        /// each chopper.
        /// </summary>
        void Choppers(int count, bool police, Func<Vector3> focus = null)
        {
            if (!SwingDam.Built || _motor == null) return;
            Vector3 centre = focus != null ? focus() : _motor.transform.position;
            int flying = 0;
            foreach (SwingStoryDamChopper chopper in _choppers)
            {
                if (chopper != null && !chopper.Down && chopper.police == police
                    && chopper.plan != SwingStoryDamChopper.Plan.Escape) flying++;
            }
            if (!police && _padChopper == null && SwingStoryDamChopper.CanTake(SwingDam.ParkedHeli)
                && flying < count && Flat(SwingDam.ParkedHeli.position - centre) < 400f)
            {
                _padChopper = SwingStoryDamChopper.Take(SwingDam.ParkedHeli);
                if (_padChopper != null)
                {
                    _padChopper.slot = NextSlot();
                    _padChopper.focus = focus;
                    _padChopper.LiftOff(SwingStoryDamChopper.Plan.Circle);
                    _padChopper.onDown = OnChopperDown;
                    _choppers.Add(_padChopper);
                    flying++;
                    Log("the helipad's chopper lifts off");
                }
            }
            for (int i = flying; i < count; i++)
            {
                // New choppers come in 240 away on a random bearing, 55 above the centre's height
                // (the base height has a lower floor), and turn to face the centre.
                Vector3 from = centre + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 240f;
                from.y = Mathf.Max(centre.y, -2.0710058f) + 55f;
                SwingStoryDamChopper chopper = SwingStoryDamChopper.Make(Set, from, YawTo(from, centre), police);
                chopper.plan = SwingStoryDamChopper.Plan.Circle;
                chopper.slot = NextSlot();
                chopper.focus = focus;
                chopper.onDown = OnChopperDown;
                _choppers.Add(chopper);
            }
        }

        /// <summary>
        /// Returns the lowest slot from 0 to 7 not held by a chopper that is still up. When all
        /// eight are held, it falls back to the list's count, which is then at least 8.
        /// </summary>
        int NextSlot()
        {
            for (int slot = 0; slot < 8; slot++)
            {
                bool taken = false;
                foreach (SwingStoryDamChopper chopper in _choppers)
                {
                    if (chopper != null && !chopper.Down && chopper.slot == slot) taken = true;
                }
                if (!taken) return slot;
            }
            return _choppers.Count;
        }

        /// <summary>
        /// Downed choppers stay in the list; Choppers and NextSlot skip them by their Down flag.
        /// </summary>
        void OnChopperDown(SwingStoryDamChopper chopper)
        {
            _choppersDown++;
        }
    }
}
