/*
 * Runs the drive, dock and load steps of the dam story's step machine. Each Enter method sets up
 * crew, the ramp and the case rules. Each Tick method returns the next step constant (Drive, Dock,
 * Load or Cross), chosen from distances and from timed dialogue counters, while the Line, Where
 * and Button methods feed the objective text, the marker and the prompt. FindDock derives the pier
 * geometry in the _dk fields and caches it; People, DockRamp, DockFoot and TickLoad all read those
 * fields. Elsewhere the case is kept in his truck's bay only while unseen, and Glance plays a
 * short shot with the player's renderers hidden until GlanceOver restores them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam
    {
        /// <summary>
        /// Plays a single 2.5 s shot of the window, hiding every renderer under the motor and
        /// saving each one's prior enabled state so GlanceOver can restore it.
        /// </summary>
        void Glance(Vector3 me)
        {
            // Set before the guard clause, so the glance counts as done even when it cannot play.
            _glanced = true;
            if (_winBlue == null || SwingCutscene.Playing || _motor == null || SwingPlayerDamage.Dead) return;
            var back = SwingDam.ChamberCentre;
            var forward = Flatten(SwingDam.ChamberDoorAt - back).normalized;
            var head = me + Vector3.up * 1.62f;
            // Pulls the eye back along the chamber axis so it sits no more than 6.2 m ahead of the
            // chamber centre; a head 10 m ahead gets moved back 3.8 m, while a head 4 m ahead
            // stays put because Max clamps the pull to 0.
            var eye = head - forward * Mathf.Max(0f, Vector3.Dot(head - back, forward) - 6.2f);
            // Re-evaluated on every call, so focus and look follow the figure; when that figure is
            // gone they fall back to the fixed window point.
            Func<Vector3> win = () => _winBlue != null ? _winBlue.Feet + Vector3.up * 1.45f : SwingDam.ControlRoomWindow;
            // The true argument includes inactive children, so renderers under disabled objects
            // are captured and restored too.
            _glHid = _motor.GetComponentsInChildren<Renderer>(true);
            _glHidWas = new bool[_glHid.Length];
            for (var i = 0; i < _glHid.Length; i++)
            {
                // Null entries are recorded as false and skipped when restoring.
                _glHidWas[i] = _glHid[i] != null && _glHid[i].enabled;
                if (_glHid[i] != null) _glHid[i].enabled = false;
            }
            SwingCutscene.HidesHim = true;
            var beat = new List<SwingCutscene.Shot>
            {
                new SwingCutscene.Shot { at = 0, len = 2.5f, eye = eye, look = win(), fov = YardOutDeck, fovTo = HvFlyFirst, focusOn = win, aperture = 4f, hand = 0.3f, note = "THE WINDOW", lookOn = win }
            };
            _glance = true;
            // Records whether the case was held as the glance began.
            _regrab = SwingCase.Held;
            // GlanceOver is the finish callback, so renderers and the camera come back however the
            // shot ends through that path.
            SwingCutscene.Play("the window", beat, new List<SwingCutscene.Cue>(), null,
                () => head,
                GlanceOver, null).Fades(0.12f, 0.15f);
            Log("he looks up: the man at the window");
        }

        /// <summary>
        /// Restores each saved renderer state, then nulls the array, so a repeat call leaves
        /// renderers alone; the camera snaps to the motor's facing yaw with pitch zero.
        /// </summary>
        void GlanceOver()
        {
            if (_glHid != null)
            {
                for (var i = 0; i < _glHid.Length; i++) if (_glHid[i] != null) _glHid[i].enabled = _glHidWas[i];
                _glHid = null;
            }
            SwingCutscene.HidesHim = false;
            _glance = false;
            var rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
            if (rig != null && _motor != null) rig.SnapLook(_motor.FacingYaw, 0f);
        }

        void StrikeChamber()
        {
            // Ends a running glance first so the player's renderers are back before the window is
            // struck.
            if (_glance) GlanceOver();
            _regrab = false;
            StrikeWindow();
            _sig = 0;
            SwingStoryDamSignal.Strike();
        }

        void EnterDrive()
        {
            // Only touched when the dam exists; the bridge is closed as the drive begins.
            if (SwingDam.Built) SwingDam.SetBridgeClosed(true);
            YachtToDock();
            _guardSaid = 0;
            _henchSaid = 0;
            People();
        }

        /// <summary>
        /// Spawns the bridge guard and his man lazily, once each, then tries the ramp and the case;
        /// it is called on every tick, so these calls must stay cheap after their first success.
        /// </summary>
        void People()
        {
            if (_guard == null && SwingDam.Built)
            {
                var booth = SwingDam.BridgeGuardPost;
                // A post at exactly zero is treated as unset, and the guard then stands 6 m left
                // of the barrier.
                var stand = booth.at != Vector3.zero ? booth.at : SwingDam.BridgeBarrierAt + Vector3.left * 6f;
                _guard = Crewman("Bridge guard (dam)", stand, booth.yaw);
                _guardHome = stand;
                Log("the bridge's guard at his booth, " + stand.ToString("0"));
            }
            // The man needs FindDock to succeed first, because _dkPost and _dkPostYaw are computed
            // there.
            if (_henchman == null && FindDock()) { _henchman = Crewman("MAKO's man (dam)", _dkPost, _dkPostYaw); Log("the blue man's man on the dock's deck by MAKO, " + _dkPost.ToString("0.0")); }
            DockRamp();
            KeepCaseAboard();
        }

        /// <summary>
        /// Keeps a case in his truck only during Drive, Dock and Load, and only before the case is
        /// out, aboard or due to roll.
        /// </summary>
        void KeepCaseAboard()
        {
            // && binds tighter than ||, so this returns when the step is none of the three, or
            // when any one flag is set.
            if (_step != Drive && _step != Dock && _step != Load || _caseOut || _caseAboard || _rollAt >= 0f) return;
            var van = SwingDepot.HisTruck;
            if (van == null || van.root == null) return;
            var c = SwingCase.It;
            // A case already stowed in this truck is only moved down to the doors.
            if (c != null && c.Stowed && c.transform.parent == van.root) { CaseToTheDoors(van, c); return; }
            // A loose case in the world is left alone; none is spawned beside it.
            if (c != null && !c.Stowed) return;
            var yaw = van.root.eulerAngles.y;
            var spot = van.root.TransformPoint(CaseAtDoors);
            // A new case is made only where the player cannot see it appear.
            if (!BayUnseen(van, spot)) return;
            c = SwingCase.Make(spot, yaw);
            c.Stow(van.root, spot, yaw, false);
            Log("the case aboard his truck, in its bay at the doors");
        }

        /// <summary>
        /// Offsets in the truck root's local space; the doors spot lies about 1.18 m further back
        /// on z than the front spot.
        /// </summary>
        static Vector3 CaseAtDoors { get { return new Vector3(0f, 1.1242603f, -2.6223667f); } }
        static Vector3 CaseAtFront { get { return new Vector3(-0.03f, 1.1242603f, -1.4421301f); } }

        /// <summary>
        /// With both doors shut below 0.001 the bay counts as unseen; otherwise a box 1.2 m tall,
        /// resting on the spot, is tested against the view.
        /// </summary>
        static bool BayUnseen(SwingVan truck, Vector3 at)
        {
            if (truck.DoorOpenL < 0.001f && truck.DoorOpenR < 0.001f) return true;
            return !SwingJobUnseen.Seen(new Bounds(at + Vector3.up * 0.6f, new Vector3(OgSurgeLen, 1.2f, 1.4f)), truck.root);
        }

        static void CaseToTheDoors(SwingVan truck, SwingCase c) => CaseInBayAt(truck, c, CaseAtDoors, "down its bay's aisle to the doors, ready to come out");

        static void CaseInBayAt(SwingVan truck, SwingCase c, Vector3 spot, string what)
        {
            var at = truck.root.TransformPoint(spot);
            // Skips when the case is already within 5 cm (0.0025 is 0.05 squared) or when either
            // door is open, so it never jumps in view.
            if ((c.transform.position - at).sqrMagnitude < 0.0025f || truck.DoorOpenL >= 0.001f || truck.DoorOpenR >= 0.001f) return;
            c.Reseat(at);
            Log("the case " + what + " (the bay shut)");
        }

        /// <summary>
        /// Keeps the day's case per guide stage: stage 2 does nothing, stage 0 strikes a stowed
        /// case when unseen, and other stages move it to the front of the bay or make one there.
        /// Any exception is logged, not thrown.
        /// </summary>
        public static void KeepTheDaysCase()
        {
            try
            {
                var truck = SwingDepot.HisTruck;
                if (truck == null || truck.root == null) return;
                var stage = SwingStoryGuide.CaseStage;
                if (stage == 2) return;
                var c = SwingCase.It;
                var aboard = c != null && c.Stowed && c.transform.parent == truck.root;
                if (stage == 0)
                {
                    if (aboard && BayUnseen(truck, c.transform.position)) { SwingCase.Strike(); Log("not his load now: the case out of his truck"); }
                    return;
                }
                if (aboard)
                {
                    CaseInBayAt(truck, c, CaseAtFront, "back up its bay's aisle to the front, out of the doors' way");
                    return;
                }
                var yaw = truck.root.eulerAngles.y;
                var spot = truck.root.TransformPoint(CaseAtFront);
                if (!BayUnseen(truck, spot)) return;
                // No second case is made while the current one is held, gliding or drawn on
                // screen.
                if (c != null && (SwingCase.Held || c.Gliding || SwingJobUnseen.SeenDrawn(c.transform))) return;
                c = SwingCase.Make(spot, yaw);
                c.Stow(truck.root, spot, yaw, false);
                Log("the day's last job aboard his truck: the case at the front of its bay");
            }
            catch (Exception e) { Oops("keeping the day's case in his truck", e); }
        }

        /// <summary>
        /// Returns Dock early when the player is on foot near the man's post. Otherwise the guard's
        /// three lines advance _guardSaid from 0 to 3, each waiting for the previous line's length
        /// plus a pad, and Dock follows 0.6 s after the last line.
        /// </summary>
        int TickDrive(Vector3 me)
        {
            People();
            if (!SwingDriver.Active && FindDock() && Flat(me - _dkPost) < YardOutDeck) return Dock;
            if (_guard == null)
            {
                // Without a guard the step moves on once _t passes 6.
                return _t > 6f ? Dock : Drive;
            }
            var waiting = !_guard.Down;
            // A downed guard is measured from his home spot, so the counters still advance but no
            // line is spoken.
            var d = Flat(me - (waiting ? _guard.Feet : _guardHome));
            // Within 70 m a standing guard tracks the player's head height, falling back to his
            // own feet when there is no motor.
            if (waiting && d < 70f)
                _guard.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.4f : _guard.Feet, 0f, YardOutUp);
            if (_guardSaid == 0 && d < 48f)
            {
                _guardSaid = 1;
                _guardAt = Time.time;
                if (waiting)
                {
                    _lineSpeaker = _guard;
                    Say(0f, _guard, "dam_guard_closed", "GUARD", "Bridge is closed!", CrewC);
                }
            }
            else if (_guardSaid == 1 && Time.time - _guardAt > LineLength("dam_guard_closed", "") + OgSurgeLen && d < 60f)
            {
                _guardSaid = 2;
                _guardAt = Time.time;
                if (waiting) Say(0f, _guard, "dam_guard_delivery", "GUARD", "You the delivery?", CrewC);
            }
            else if (_guardSaid == 2 && Time.time - _guardAt > LineLength("dam_guard_delivery", "") + PlankW)
            {
                _guardSaid = 3;
                _guardAt = Time.time;
                if (waiting) Say(0f, _guard, "dam_guard_dock", "GUARD", "...Dock by the warehouse. There's a boat.", CrewC);
            }
            else if (_guardSaid == 3 && Time.time - _guardAt > LineLength("dam_guard_dock", "") + 0.6f)
            {
                return Dock;
            }
            return Drive;
        }

        /// <summary>
        /// The objective changes once the guard first speaks and clears after his last line.
        /// </summary>
        string LineDrive(Vector3 me)
        {
            if (_guardSaid >= 3) return null;
            if (_guardSaid > 0) return "THE BRIDGE IS CLOSED";
            return "DELIVER TO HARBOR DAM";
        }

        bool WhereDrive(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = true;
            // The marker shows only until the guard first speaks.
            if (!SwingDam.Built || _guardSaid > 0) return false;
            var toll = SwingDam.BridgeCityEnd;
            at = toll + Vector3.up * 3.4f;
            floor = toll;
            label = "HARBOR DAM";
            return true;
        }

        /// <summary>
        /// Shows GET OUT while driving in Dock or Load within 60 m of DockFoot, until the case is
        /// out; Y on a pad, F otherwise.
        /// </summary>
        bool ButtonDrive(int step, Vector3 me, out string key, out string what)
        {
            key = what = null;
            if (!SwingDriver.Active) return false;
            // && binds tighter than ||, so the step test is grouped by its own parentheses.
            if ((step == Dock || step == Load) && !_caseOut && Flat(me - DockFoot) < 60f)
            {
                key = SwingPrompt.Pad ? "Y" : "F";
                what = "GET OUT";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses the pier nearest the berth, then derives the board point, the man's post and the
        /// start point for the case. The result is cached until the waterfront rebuilds or the
        /// berth moves 10 cm or more.
        /// </summary>
        bool FindDock()
        {
            if (!SwingDam.WarehouseDockReady)
            {
                _dockOk = false;
                return false;
            }
            var berth = SwingDam.WarehouseDockBerth.position;
            // 0.01 is 0.1 squared, so the cache holds while the berth stays within 10 cm.
            if (_dockBuild == SwingWaterfront.Builds && (berth - _dockBerthAt).sqrMagnitude < 0.01f) return _dockOk;
            _dockOk = false;
            _dockBuild = SwingWaterfront.Builds;
            _dockBerthAt = berth;
            var piers = SwingWaterfront.Piers;
            var best = -1;
            var bestOff = float.MaxValue;
            for (var i = 0; i < piers.Count; i++)
            {
                var p = piers[i];
                var off = Flatten(berth - p.centre);
                // Distance from the berth to the pier's rectangle, measured along and across its
                // axes; for a pier 20 m long, a berth 13 m along and 0 across lies 3 m out, and a
                // berth inside the rectangle scores 0.
                var outAlong = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(off, Flatten(p.along).normalized)) - p.length * 0.5f);
                var outAcross = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(off, Flatten(p.across).normalized)) - p.width * 0.5f);
                var dist = Mathf.Sqrt(outAlong * outAlong + outAcross * outAcross);
                if (dist < bestOff)
                {
                    bestOff = dist;
                    best = i;
                }
            }
            if (best < 0 || bestOff > HvFlyFirst)
            {
                // Logged once until the next success, since _dockMissed is set here and checked
                // first.
                if (!_dockMissed) Log("no pier within reach of MAKO's berth (" + (best < 0 ? "none built" : bestOff.ToString("0") + " m off the nearest") + "): no dock to load her from");
                _dockMissed = true;
                return false;
            }
            var pier = piers[best];
            _dkAl = Flatten(pier.along).normalized;
            _dkAc = Flatten(pier.across).normalized;
            _dkCentre = pier.centre;
            _dkLen = pier.length;
            _dkWid = pier.width;
            _dkTop = pier.centre.y;
            var across = Vector3.Dot(Flatten(berth - pier.centre), _dkAc);
            var fwd = Flatten(SwingDam.WarehouseDockBerth.rotation * Vector3.forward).normalized;
            // The berth counts as across the pier's head when her forward leans more onto the
            // across axis than onto the along axis.
            _dkHead = Mathf.Abs(Vector3.Dot(fwd, _dkAc)) > Mathf.Abs(Vector3.Dot(fwd, _dkAl));
            var span = _dkHead ? _dkWid : _dkLen;
            Vector3 edge;
            if (_dkHead)
            {
                _dkOut = _dkAl;
                _dkRun = Vector3.Dot(fwd, _dkAc) >= 0f ? _dkAc : -_dkAc;
                edge = pier.centre + _dkAl * (_dkLen * 0.5f);
            }
            else
            {
                // On a side berth, out points toward the side the berth lies on.
                _dkOut = across >= 0f ? _dkAc : -_dkAc;
                _dkRun = Vector3.Dot(fwd, _dkAl) >= 0f ? _dkAl : -_dkAl;
                edge = pier.centre + _dkOut * (_dkWid * 0.5f);
            }
            _dkEdge = edge;
            _dkBerth = berth;
            _dkBerthYaw = SwingDam.WarehouseDockBerth.rotation.eulerAngles.y;
            _dkSlid = false;
            // Slide may change fwd through ref, and fwd is then used for the point behind her.
            if (_dkHead) Slide(berth, ref fwd);
            var behind = _dkBerth - fwd * 16f;
            var plank = Vector3.Dot(Flatten(_dkBerth - edge), _dkRun) + PlankZ;
            // The plank must keep 1.9 m from either end of the edge; a side plank also fails when
            // a side post lies near its foot.
            var room = span * 0.5f - 1.9f;
            _dkPlankR = Mathf.Clamp(plank, -room, room);
            _dkPlankOk = Mathf.Abs(plank) <= room + 0.01f && (_dkHead || !SidePostNear(Vector3.Dot(edge + _dkRun * plank - pier.centre, _dkAl)));
            // With no plank, the point 16 m behind the berth is projected onto the edge instead,
            // kept 2.2 m in from either end.
            var along = _dkPlankOk ? _dkPlankR : Mathf.Clamp(Vector3.Dot(Flatten(behind - edge), _dkRun), -(span * 0.5f - 2.2f), span * 0.5f - 2.2f);
            // Steps back from the edge onto the deck: PlankIn with a plank, otherwise 1.5 m.
            _dkBoard = edge + _dkRun * along - _dkOut * (_dkPlankOk ? PlankIn : 1.5f);
            _dkPostYaw = Mathf.Atan2(-_dkAl.x, -_dkAl.z) * Mathf.Rad2Deg;
            string where;
            if (_dkPlankOk)
            {
                var foot = edge + _dkRun * along;
                var aside = _dkHead ? (along > 0.5f ? -_dkRun : _dkRun) : -_dkAl;
                // The post sits 2.75 m inboard and 1.5 m aside from the plank foot, then is
                // clamped to 1.2 m inside the pier outline.
                var postOff = Flatten(foot - _dkOut * 2.75f + aside * 1.5f - pier.centre);
                var x = Mathf.Clamp(Vector3.Dot(postOff, _dkAl), -_dkLen * 0.5f + 1.2f, _dkLen * 0.5f - 1.2f);
                var z = Mathf.Clamp(Vector3.Dot(postOff, _dkAc), -_dkWid * 0.5f + 1.2f, _dkWid * 0.5f - 1.2f);
                _dkPost = pier.centre + _dkAl * x + _dkAc * z;
                where = "on the gangplank's landward side, 1.5 m off the case's line";
            }
            else if (SwingDam.WarehouseDockPost.at != Vector3.zero)
            {
                _dkPost = SwingDam.WarehouseDockPost.at;
                _dkPostYaw = SwingDam.WarehouseDockPost.yaw;
                where = "no gangplank: on the dam's own post";
            }
            else
            {
                var reach = span * 0.5f - 1.6f;
                // The post goes 5.9 m further along; if clamping leaves it under 3.2 m ahead, it
                // goes 5.9 m the other way. With reach 8 and along 6, 11.9 clamps to 8, a gap of
                // 2, so 0.1 is used.
                var post = Mathf.Clamp(along + 5.9f, -reach, reach);
                if (post - along < 3.2f) post = Mathf.Clamp(along - 5.9f, -reach, reach);
                _dkPost = edge + _dkRun * post - _dkOut * 2.2f;
                where = "no gangplank: along the edge";
            }
            // The case starts 6 m back along the pier from the board point, kept 2 m inside its
            // ends.
            var start = Mathf.Clamp(Vector3.Dot(Flatten(_dkBoard - pier.centre), _dkAl) - 6f, -_dkLen * 0.5f + 2f, _dkLen * 0.5f - 2f);
            _dkStart = pier.centre + _dkAl * start;
            // All three points are flattened onto the deck height.
            _dkBoard.y = _dkPost.y = _dkStart.y = _dkTop;
            _dkStartYaw = YawTo(_dkStart, _dkBoard);
            _dockOk = true;
            Log(string.Format("the dock: the pier at ({0:0}, {1:0}), {2:0} x {3:0} m, its deck at {4:0.00} m; MAKO {5}", pier.centre.x, pier.centre.z, _dkLen, _dkWid, _dkTop, _dkHead ? "across its head" : "along its side")
                + (_dkSlid ? ", slid along it for her aft deck to meet it" : "")
                + (_dkPlankOk ? "" : " (her aft deck out of a gangplank's reach)")
                + "; the case goes aboard from " + _dkBoard.ToString("0.0") + ", his man at " + _dkPost.ToString("0.0") + " (" + where + ")");
            return true;
        }

        /// <summary>
        /// Prefers the ramp foot, then the quay, then the pier start; zero means no dock, and
        /// DockWay relies on that.
        /// </summary>
        Vector3 DockFoot
        {
            get
            {
                if (_ramp != null) return _rampFoot;
                if (_pierFound) return _quay;
                return _dockOk ? _dkStart : Vector3.zero;
            }
        }

        static bool GroundAt(Vector3 p, out float y)
        {
            y = p.y;
            // Casts from 4 m above down 9 m, so ground from 4 m above to 5 m below is found; layer
            // 2, the built-in Ignore Raycast layer, and triggers are skipped. On a miss y keeps
            // p.y.
            if (!Physics.Raycast(new Vector3(p.x, p.y + 4f, p.z), Vector3.down, out var hit, 9f, ~(1 << 2), QueryTriggerInteraction.Ignore)) return false;
            y = hit.point.y;
            return true;
        }

        /// <summary>
        /// Tried only once per _rampTried. The quay is set 2.5 m behind the pier's end, then ramps
        /// of 6.5, 5.2 and 4.2 m are tried in turn, the longest first.
        /// </summary>
        void DockRamp()
        {
            if (_rampTried || !FindDock()) return;
            _rampTried = true;
            var al = _dkAl;
            _pierTop = _dkTop;
            _pierEnd = _dkCentre - al * (_dkLen * 0.5f);
            _quay = _pierEnd - al * 2.5f;
            if (GroundAt(_quay, out var quayY)) _quay.y = quayY;
            _pierFound = true;
            foreach (var back in new[] { 6.5f, 5.2f, 4.2f })
            {
                var foot = _pierEnd - al * back;
                // The foot must be at least 0.6 m below the deck and the midpoint at least 0.25 m
                // below, so the ramp does not cut into rising ground; for a 6.5 m ramp the
                // midpoint is tested 3.25 m back.
                if (GroundAt(foot, out var footY) && footY <= _pierTop - 0.6f && GroundAt(_pierEnd - al * (back * 0.5f), out var midY) && midY <= _pierTop - 0.25f)
                {
                    foot.y = footY;
                    // The top lands 0.3 m onto the deck and 2 cm up; the width is 3.2 m at most
                    // and never wider than the pier less 1.2 m.
                    BuildRamp(foot, _pierEnd + al * 0.3f + Vector3.up * 0.02f, Mathf.Min(3.2f, _dkWid - 1.2f));
                    _rampFoot = foot;
                    Log(string.Format("a loading ramp off the dock's end: {0:0.0} m, from the promenade at {1:0.00} m up to the deck at {2:0.00} m", back, footY, _pierTop));
                    return;
                }
            }
            Log("no room behind the dock's end for a ramp: the case goes aboard from the quay at its foot");
        }

        void BuildRamp(Vector3 foot, Vector3 top, float width)
        {
            LoadingMaterials();
            var run = top - foot;
            _ramp = new GameObject("Loading ramp (dam)~nomerge").transform;
            _ramp.SetParent(Set, false);
            // The root sits at the midpoint facing up the run, so local z runs along the ramp and
            // the children need only z offsets.
            _ramp.SetPositionAndRotation((foot + top) * 0.5f, Quaternion.LookRotation(run.normalized, Vector3.up));
            var len = run.magnitude;
            var plate = SwingPrimitives.Create(_ramp, "Ramp plate", PrimitiveType.Cube, _rampSteel);
            // Centred 4 cm down with 8 cm thickness, so the plate's top face lies on the
            // foot-to-top line.
            plate.localPosition = new Vector3(0f, -0.04f, 0f);
            plate.localScale = new Vector3(width, 0.08f, len);
            plate.gameObject.AddComponent<BoxCollider>();
            foreach (var side in new[] { -1f, 1f })
            {
                var rim = SwingPrimitives.Create(_ramp, "Ramp edge", PrimitiveType.Cube, _rampYellow);
                rim.localPosition = new Vector3(side * (width * 0.5f - 0.05f), 0.04f, 0f);
                rim.localScale = new Vector3(0.1f, 0.08f, len);
            }
            // Treads start DuckBark in from the low end and repeat every 0.45 m up to the top.
            for (var z = -len * 0.5f + DuckBark; z < len * 0.5f; z += 0.45f)
            {
                var tread = SwingPrimitives.Create(_ramp, "Ramp tread", PrimitiveType.Cube, _rampSteel);
                tread.localPosition = new Vector3(0f, 0.004f, z);
                tread.localScale = new Vector3(width - 0.3f, 0.012f, 0.04f);
            }
        }

        void EnterDock()
        {
            People();
            _henchSaid = 0;
            CaseRules();
        }

        void CaseRules()
        {
            // Read lazily at grab time; && binds tighter than ||, so in Signal the case may be
            // grabbed only while _sig is below 2.
            SwingCase.MayGrab = () => _step == Dock || _step == Load || _step == In || _step == Signal && _sig < 2;
            SwingCase.GrabLine = () => "{Y} GRAB THE CASE";
        }

        /// <summary>
        /// Four spoken lines and one silent pause advance _henchSaid from 0 to 4, and the step
        /// leaves for Load after the last line plus DuckBark. Nothing advances while driving or
        /// while the driver is transitioning.
        /// </summary>
        int TickDock(Vector3 me)
        {
            People();
            KeepBerth();
            RigDock(SwingDam.Mako);
            StepShy();
            KeepTruckBack();
            if (_henchman == null)
            {
                // Without the man the step moves on once _t passes 6.
                return _t > 6f ? Load : Dock;
            }
            var waiting = !_henchman.Down;
            var at = waiting ? _henchman.Feet : _dkPost;
            var d = Flat(me - at);
            if (waiting && d < YardOutDeck)
                _henchman.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.4f : _henchman.Feet, 0f, HvSee);
            if (SwingDriver.Active || SwingDriver.Transitioning) return Dock;
            // The first line needs the player within 9.5 m and within 2.5 m of height, so it is
            // not heard from a level above or below.
            if (_henchSaid == 0 && d < 9.5f && Mathf.Abs(me.y - at.y) < 2.5f)
            {
                _henchSaid = 1;
                _henchAt = Time.time;
                if (waiting)
                {
                    _lineSpeaker = _henchman;
                    var to = me - _henchman.Feet;
                    to.y = 0f;
                    // He only turns when the player is more than 10 cm away, since 0.01 is 0.1
                    // squared.
                    if (to.sqrMagnitude > 0.01f) _henchman.TurnTo(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0.6f);
                    Say(0f, _henchman, "dam_marina_boss", "HIS MAN", "Boss's boat. Don't scratch it.", CrewC);
                }
            }
            else if (_henchSaid == 1 && Time.time - _henchAt > LineLength("dam_marina_boss", "") + 0.5f)
            {
                _henchSaid = 2;
                _henchAt = Time.time;
            }
            else if (_henchSaid == 2 && Time.time - _henchAt > 0.3f)
            {
                _henchSaid = 3;
                _henchAt = Time.time;
                if (waiting) Say(0f, _henchman, "dam_marina_flips", "HIS MAN", "Anything smaller flips.", CrewC);
            }
            else if (_henchSaid == 3 && Time.time - _henchAt > LineLength("dam_marina_flips", "") + 0.7f)
            {
                _henchSaid = 4;
                _henchAt = Time.time;
                if (waiting)
                {
                    Say(0f, _henchman, "dam_marina_paperwork", "HIS MAN", "Paperwork says you.", CrewC);
                    // The keys sound plays 0.8 m in front of his chest toward the player.
                    SwingSfx.Scene("keys_toss", _henchman.Chest + Flatten(me - _henchman.Feet).normalized * 0.8f, 1f, 4f, 22000f);
                    _henchman.Nod();
                }
            }
            else if (_henchSaid == 4 && Time.time - _henchAt > LineLength("dam_marina_paperwork", "") + DuckBark)
            {
                Log("MAKO's keys handed over");
                return Load;
            }
            return Dock;
        }

        /// <summary>
        /// Static access through _it; it gives a foot only during Dock, and a zero foot counts as
        /// none.
        /// </summary>
        public static bool DockWay(out Vector3 foot)
        {
            foot = Vector3.zero;
            if (_it == null || _it._step != Dock || !_it.FindDock()) return false;
            foot = _it.DockFoot;
            return foot != Vector3.zero;
        }

        string LineDock(Vector3 me)
        {
            if (_henchSaid > 0) return null;
            // Within 60 m of the dock foot while driving, the text asks the player to park.
            if (SwingDriver.Active) return Flat(me - DockFoot) < 60f ? "PARK AND GET OUT" : "GO TO THE DOCK BY THE WAREHOUSE";
            return "GO TO THE DOCK BY THE WAREHOUSE";
        }

        bool WhereDock(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = true;
            if (!FindDock() || _henchSaid > 0) return false;
            // The marker follows the man while he stands, or his post when he is down.
            var him = _henchman != null && !_henchman.Down ? _henchman.Feet : _dkPost;
            at = him + Vector3.up * YardShutAbort;
            floor = him;
            label = "THE DOCK";
            return true;
        }

        void EnterLoad()
        {
            People();
            CaseRules();
            _stuckT = 0f;
            _boarding = false;
            if (_caseAboard) return;
            // The case counts as out when a roll is pending (_rollAt at 0 or above) or the case
            // lies loose.
            _caseOut = _rollAt >= 0f || SwingCase.It != null && !SwingCase.It.Stowed;
            var truck = SwingDepot.HisTruck;
            // The truck is brought to the dock foot only when it is parked, the case is still
            // inside and the truck is further than YardOutUp away.
            if (!_caseOut && truck != null && truck.root != null && FindDock() && !truck.driven && Flat(truck.root.position - DockFoot) > YardOutUp)
                SwingDepot.BringHisTruck(DockFoot);
        }

        /// <summary>
        /// Returns Cross once the case is strapped aboard and Load otherwise. Once begun, strapping
        /// keeps stepping even if the case leaves her deck, because _strapAt stays at 0 or above
        /// until StepStraps finishes.
        /// </summary>
        int TickLoad(Vector3 me)
        {
            People();
            KeepBerth();
            RigDock(SwingDam.Mako);
            StepShy();
            if (_caseAboard) return Cross;
            if (_boarding) return Load;
            var c = SwingCase.It;
            if (!_caseOut && c != null && !c.Stowed) _caseOut = true;
            if (!_caseOut)
            {
                KeepTruckBack();
                return Load;
            }
            if (c == null)
            {
                // With the case gone and no roll pending, the case counts as in again, so the
                // truck logic resumes.
                if (_rollAt < 0f) _caseOut = false;
                return Load;
            }
            if (c.Gliding || !FindDock() || SwingDam.Mako == null) return Load;
            if (_dockPlank != null && (_strapAt >= 0f || OnHerDeck(c, SwingDam.Mako, _dockPlank.side)))
            {
                if (StepStraps(c, SwingDam.Mako))
                {
                    _strapAt = -1f;
                    _caseAboard = true;
                    Log("the case is aboard the yacht, strapped down on her aft deck");
                }
                return Load;
            }
            StepPlankStuck(c, SwingDam.Mako, _dockPlank, true);
            // Without a plank, the case boards within YardShutAbort of the board point and 0.6 m
            // of deck height.
            var board = _dockPlank == null && Flat(c.Feet - _dkBoard) < YardShutAbort && Mathf.Abs(c.Feet.y - _dkTop) < 0.6f;
            // With no ramp built, reaching within 3.2 m of the quay also boards it.
            if (_ramp == null && _pierFound) board |= Flat(c.Feet - _quay) < 3.2f;
            var below = _pierFound && c.Feet.y < _pierTop - 0.3f && Flat(c.Feet - DockFoot) < 9f;
            // The stuck timer builds while the case is held below the deck near the foot and
            // drains at a quarter of that rate otherwise; after 10 s away it drops by 2.5 s.
            _stuckT = below && SwingCase.Held ? _stuckT + Time.deltaTime : Mathf.Max(0f, _stuckT - Time.deltaTime * 0.25f);
            if (_stuckT > 40f)
            {
                board = true;
                Log("the case never made it up onto the dock: aboard from where it is");
            }
            if (board) Board(c);
            return Load;
        }
    }
}
