/*
 * Builds and runs the route along which he pushes the case into the dam. BuildWay, called every
 * tick from StepWay but doing work only once after SwingDam is built, fills three lists from
 * SwingDam's geometry: doors that open near him or the case, lift descriptors that read live
 * platform state through delegates, and an ordered list of legs, each with a marker point, a label
 * and a "past" test. Each tick, StepWay runs the door, lift, hoist, guard, checkpoint, cue and
 * talk steps, then advances _leg past every leg whose test holds. StepHoist sets _hoistOver, which
 * the hoist leg, StepWayDoors and LineWay's prompts all read. StepCue separately crossfades
 * layered music loops on bar boundaries.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam
    {
        // ================================================================ the way in =========

        // ---------------------------------------------------------- route geometry (from SwingDam) ---
        void BuildWay()
        {
            // The flag is set before anything is read, so a later tick never rebuilds; every
            // position below comes from SwingDam, so nothing is built until its geometry exists.
            if (_wayBuilt || !SwingDam.Built) return;
            _wayBuilt = true;
            _wayDoors.Clear(); _legs.Clear(); _lifts.Clear();
            // A build starts with the first leg current and the hoist neither sent nor over.
            _leg = 0; _hoistSent = _hoistOver = false; _hoistLeftT = 0f;

            var pier = SwingDam.PierCasePath;
            var path = SwingDam.CasePath;
            var load = SwingDam.CaseLiftLoad; var unload = SwingDam.CaseLiftUnload;
            // the doors along the way (indices into SwingDam.BlastDoors: 0..2 the doors, 3 the
            // chamber's, 8 ahead of the turbine hall): open while he or his case is close,
            // except the receiving shutter, which shuts behind the case
            void D(int i, Vector3 at, float reach, bool shuts = false) =>
                _wayDoors.Add(new WayDoor { index = i, at = at, reach = reach, shuts = shuts });
            // Door 9 needs the pier path's fifth point, so it is added only when the path has more
            // than five points, the same guard the pier legs use.
            if (pier.Count > 5) D(9, pier[4], 7f);                               // ahead of the pier lift
            D(16, SwingDam.LiftHouseOut, 7f);                                    // ahead of the yard lift
            // the shipping bay's shutter: reached from ~13m, and kept down once the case
            // is through on the checkpoint side (StepWayDoors)
            _wayDoors.Add(new WayDoor { index = 19, at = SwingDam.ReceivingDoor, reach = 13f,
                shuts = true });
            // Only as many of doors 0..2 as BlastDoors actually holds.
            for (int i = 0; i < 3 && i < SwingDam.BlastDoors.Count; i++) D(i, SwingDam.BlastDoors[i], 7f);
            D(8, SwingDam.TurbineHallEntry, 7f);
            // The west door marker sits two case-path points past the first point lower than the
            // unload stop plus 6.5; if no point qualifies or k+2 runs off the end (k = 10 on a
            // 12-point path), it falls back to 6 m beyond the unload point along the flattened
            // load-to-unload direction.
            int k = path.FindIndex(p => p.y < unload.y + 6.5f);                  // past the hoist's stop
            _hallWestDoor = k >= 0 && k + 2 < path.Count ? path[k + 2]
                : unload + Flatten(unload - load).normalized * 6f;
            D(12, _hallWestDoor, 7f);
            // The chamber door gets a 16 m reach, over twice the 7 m of the other doors.
            D(3, SwingDam.ChamberDoorAt, 16f);

            // ------------------------------------------------- lift tables + legs -----------------
            _pendant = SwingDam.HoistPendant;
            // Platform, state and stop are delegates so each tick reads the lift's current values;
            // "from" is the stop at which the case boards and which the lift is called back to.
            _lifts.Add(new LiftRef { name = "the pier lift", from = 1,
                plat = () => SwingDam.PierLift.Platform, moving = () => SwingDam.PierLift.Moving,
                stop = () => SwingDam.PierLift.At, ride = SwingDam.PierLift.Ride, call = SwingDam.PierLift.Call });
            Vector3 yardOut = Vector3.zero;
            // si finds the pier point within 0.2 m of SeaTubeEnd (0.04 is 0.2 squared); the scan
            // starts just after it, or at index 1 when none matches, and takes the flattened
            // direction from the first point more than 3 m above the tube's end to the next point.
            // With no such point yardOut stays zero and the yard lift does not turn the case.
            int si = pier.FindIndex(p => (p - SwingDam.SeaTubeEnd).sqrMagnitude < 0.04f);
            for (int i = Mathf.Max(0, si) + 1; i + 1 < pier.Count; i++)
                if (pier[i].y > SwingDam.SeaTubeEnd.y + 3f) { yardOut = Flatten(pier[i + 1] - pier[i]).normalized; break; }
            _lifts.Add(new LiftRef { name = "the yard lift", from = 0, turns = yardOut != Vector3.zero, exit = yardOut,
                plat = () => SwingDam.YardLift.Platform, moving = () => SwingDam.YardLift.Moving,
                stop = () => SwingDam.YardLift.At, ride = SwingDam.YardLift.Ride, call = SwingDam.YardLift.Call });

            float seaY = SwingDam.SeaHallStart.y;                                // case lands on the sea hall's floor
            float yardY = SwingDam.PersonnelDoor.y;                              // case lands at the yard end of the hall
            // Legs are checked in list order, and each marker is a lambda so it follows moving
            // platforms and positions read at the time.
            if (pier.Count > 5)
                _legs.Add(new Leg { at = () => pier[4] + Vector3.up * 1.6f, label = "THE PIER", past = c => Flat(c.Feet - pier[4]) < 3.5f });
            if (pier.Count > 5)
                // "THE PORTAL" before "THE LIFT": the portal hands its case on to the lift
                _legs.Add(new Leg { at = () => SwingDam.PortalComeTo + Vector3.up * 1.4f, label = "THE PORTAL",
                    past = c => Flat(c.Feet - SwingDam.PortalComeTo) < 3.5f
                        || SwingDam.ZoneOf(c.Middle) != "portal" && Vector3.Dot(c.Feet - SwingDam.PortalComeTo, SwingDam.PortalExit - SwingDam.PortalComeTo) > 1.2f });
            // The pier lift leg counts as passed as soon as the case's middle is out of the "pier"
            // zone.
            _legs.Add(new Leg { at = () => pier[pier.Count - 1] + Vector3.up * 1.4f, label = "THE LIFT",
                past = c => SwingDam.ZoneOf(c.Middle) != "pier" });
            _legs.Add(new Leg { at = () => PlatAt(SwingDam.YardLift.Platform, SwingDam.SeaTubeEnd), label = "THE LIFT",
                past = c => SwingDam.ZoneOf(c.Middle) != "yardlift" });
            _legs.Add(new Leg { at = () => SwingDam.LiftHouseOut + Vector3.up * 1.4f, label = "RECEIVING",
                past = c => SwingDam.ZoneOf(c.Middle) != "yardlift" });
            // Passed by reaching the swing point, by coming within YardShutClear of the shutter,
            // or by the case already being in the checkpoint zone.
            _legs.Add(new Leg { at = () => SwingDam.ReceivingSwing + Vector3.up * 1.4f, label = "RECEIVING",
                past = c => Flat(c.Feet - SwingDam.ReceivingSwing) < 3f || Flat(c.Feet - SwingDam.ReceivingDoor) < YardShutClear
                    || SwingDam.ZoneOf(c.Middle) == "checkpoint" });
            _legs.Add(new Leg { at = () => SwingDam.ReceivingIn + Vector3.up * 1.4f, label = "RECEIVING",
                past = c => SwingDam.ZoneOf(c.Middle) == "checkpoint" });
            _legs.Add(new Leg { at = () => SwingDam.WideGate + Vector3.up * 1.4f, label = "THE WIDE GATE",
                past = c => SwingDam.PastWideGate(c.Feet) });
            if (SwingDam.BlastDoors.Count > 0)
                _legs.Add(new Leg { at = () => SwingDam.BlastDoors[0] + Vector3.up * 1.6f, label = "THE BLAST DOOR",
                    past = c => Flat(c.Feet - SwingDam.BlastDoors[0]) < 3f });
            _legs.Add(new Leg { at = () => SwingDam.TurbineHallEntry + Vector3.up * 1.6f, label = "THE TURBINE HALL",
                past = c => Flat(c.Feet - SwingDam.TurbineHallEntry) < 3.5f || SwingDam.ZoneOf(c.Middle) == "hall" });
            // Recorded so LineWay can tell when the hoist is the current leg.
            _hoistLeg = _legs.Count;
            _legs.Add(new Leg { at = () => SwingDam.CaseLift.Deck + Vector3.up * 1.4f, label = "THE HOIST",
                past = c => _hoistOver });
            // This leg never passes; StepWay's advance loop also stops at the last leg, so the
            // core stays the final marker.
            _legs.Add(new Leg { at = () => SwingDam.CoreDoor + Vector3.up * 1.6f, label = "THE CORE", past = c => false });
        }

        /// <summary>
        /// Marker point PlankW above the platform, or above the fallback while the platform is
        /// missing.
        /// </summary>
        static Vector3 PlatAt(Transform plat, Vector3 fallback) =>
            plat != null ? plat.position + Vector3.up * PlankW : fallback + Vector3.up * PlankW;

        /// <summary>
        /// True when p lies inside the platform's local square of half-width half in x and z, and
        /// between 0.5 below the deck and OgNameLen above it; a null platform always gives false.
        /// </summary>
        static bool OnDeck(Transform plat, Vector3 p, float half)
        {
            if (plat == null) return false;
            var local = plat.InverseTransformPoint(p);
            return Mathf.Abs(local.x) < half && Mathf.Abs(local.z) < half && local.y > -0.5f && local.y < OgNameLen;
        }

        // ----------------------------------------------------------- processes ---
        void StepWayDoors(Vector3 me, SwingCase c)
        {
            // a door opens while he or the case is near it
            foreach (var d in _wayDoors)
            {
                // His reach is 0.5 m shorter than the case's; both need to be within 4 m
                // vertically, so doors on other floors stay shut.
                bool near = Flat(me - d.at) < d.reach - 0.5f && Mathf.Abs(me.y - d.at.y) < 4f;
                if (c != null && !near) near = Flat(c.Feet - d.at) < d.reach && Mathf.Abs(c.Feet.y - d.at.y) < 4f;
                // Only the receiving shutter takes this branch, and only while a case exists.
                if (d.shuts && c != null)
                {   // the receiving shutter: once the case is clear of it on the checkpoint side
                    // the door goes back down; with the case back near it, it opens again
                    float f = Flat(c.Feet - d.at);
                    string z = SwingDam.ZoneOf(c.Middle);
                    // A latch: through turns on past YardShutClear in the checkpoint zone and off
                    // within 4 m; in between it keeps its last value, so the shutter does not flap
                    // at the boundary.
                    if (f > YardShutClear && z == "checkpoint") d.through = true;
                    else if (f < 4f) d.through = false;
                    // While latched, the shutter stays down even with him standing at it.
                    if (d.through) near = false;
                }
                // Doors without "shuts" are only ever opened here; a shutting door is closed only
                // when it is not already shut.
                if (near) SwingDam.OpenBlastDoor(d.index);
                else if (d.shuts && !SwingDam.BlastDoorShut(d.index)) SwingDam.CloseBlastDoor(d.index);
            }
            // Once the hoist has set the case down, the chamber door is reopened every tick, while
            // the readers are locked and logged only once.
            if (_hoistOver)
            {   // the chamber's door is held open ahead of the case, the readers locked
                SwingDam.OpenChamberDoor();
                if (!SwingDam.ReadersLocked)
                {
                    SwingDam.ReadersLocked = true;
                    Log("the case is over the hall: the chamber's door held open ahead of it, the readers locked (the control room isn't his)");
                }
            }
        }

        void StepLift(LiftRef L, Vector3 me, SwingCase c)
        {
            var plat = L.plat();
            // Nothing happens without a platform or a case, or while the case glides.
            if (plat == null || c == null || c.Gliding) return;
            bool moving = L.moving();
            if (c.Stowed)
            {
                // A stowed case belongs to this lift only when parented to its platform; cases
                // stowed elsewhere are left alone.
                if (c.transform.parent != plat) return;
                if (moving)
                {   // on a turning lift the case swings round to face the exit
                    if (!L.turns) return;
                    // The first moving tick snapshots the case's local pose, so the turn eases out
                    // from where it sat.
                    if (!L.turning)
                    { L.turning = true; L.rideT = 0f; L.rot0 = c.transform.localRotation; L.pos0 = c.transform.localPosition; }
                    L.rideT += Time.deltaTime;
                    // The turn's input runs from 0 at 0.8 s into the ride to 1 at 4.4 s (0.8 +
                    // 3.6).
                    float u = Smooth((L.rideT - 0.8f) / 3.6f);       // still in the cradle at the mouth, then clear of it
                    // Facing the exit direction, expressed as a rotation local to the platform,
                    // because the case is its child.
                    var goal = Quaternion.Inverse(plat.rotation) * Quaternion.LookRotation(L.exit, Vector3.up);
                    // The slide ends 0.3 m from the platform's centre toward the exit, at the
                    // height the case started.
                    var p1 = plat.InverseTransformPoint(plat.position + L.exit * 0.3f);
                    p1.y = L.pos0.y;
                    c.transform.localRotation = Quaternion.Slerp(L.rot0, goal, u);
                    c.transform.localPosition = Vector3.Lerp(L.pos0, p1, u);
                    return;
                }
                L.turning = false;
                // Once the lift stops, the case is unparented where and as it stands.
                c.Free(c.transform.position, c.transform.eulerAngles.y);
                Log("the case off " + L.name + " at stop " + L.stop());
                return;
            }
            bool caseOn = OnDeck(plat, c.Feet, 1.2f);
            // A case on a moving deck is stowed at once, and the boarding timer resets.
            if (caseOn && moving) { c.Stow(plat, c.Feet, c.Yaw); L.both = 0f; return; }
            // A lift waiting at its other stop is called back when the case is within 8 m
            // horizontally yet more than 3 m above or below the deck.
            if (!moving && L.stop() != L.from && Flat(c.Feet - plat.position) < 8f && Mathf.Abs(c.Feet.y - plat.position.y) > 3f)
            { L.call(L.from); Log(L.name + " called to the case"); return; }
            bool counterStop = !moving && L.stop() == L.from;
            // Time accumulates only while the lift is still at its boarding stop with the case on
            // the deck and him on it with the wider 1.62 half-width; any break resets it, and
            // after OgSurgeLen seconds the lift rides.
            L.both = caseOn && counterStop && OnDeck(plat, me, 1.62f) ? L.both + Time.deltaTime : 0f;
            if (L.both > OgSurgeLen)
            { L.both = 0f; Log("he and the case are aboard " + L.name + ": it goes"); L.ride(); }
        }

        void StepHoist(Vector3 me, SwingCase c)
        {
            var plat = SwingDam.CaseLift.Platform;
            if (plat == null || c == null || c.Gliding) return;
            if (c.Stowed)
            {
                // A stowed case waits, untouched, until the hoist stops.
                if (c.transform.parent != plat || SwingDam.CaseLift.Moving) return;
                if (SwingDam.CaseLift.End == 1)
                {   // set down beyond the hall: out of the cradle facing the hall's west door
                    var exit = Flatten(_hallWestDoor - SwingDam.CaseLiftUnload);
                    // The exit direction falls back to pointing away from the load point when the
                    // west door is within 0.1 m of the unload point; Atan2(x, z) gives the yaw, so
                    // an exit along +x yields 90°.
                    exit = exit.sqrMagnitude > 0.01f ? exit.normalized : -Flatten(SwingDam.CaseLiftLoad - SwingDam.CaseLiftUnload).normalized;
                    c.Free(c.transform.position, Mathf.Atan2(exit.x, exit.z) * Mathf.Rad2Deg);
                    // Passes the hoist leg and makes StepWayDoors hold the chamber door open.
                    _hoistOver = true;
                    SwingSfx.Scene("case_bump", c.Feet + Vector3.up * 0.3f, 0.7f, 6f, 22000f);
                    Log("the hoist set the case down on the far bay");
                }
                else c.Free(c.transform.position, c.transform.eulerAngles.y);
                return;
            }
            if (_hoistOver) return;
            // Only a case on the deck's 0.95 half-width while the hoist sits at its near end
            // counts.
            bool marked = OnDeck(plat, c.Feet, 0.95f) && SwingDam.CaseLift.End == 0;
            if (!marked) { _hoistLeftT = 0f; return; }
            if (SwingDam.CaseLift.Moving)
            { c.Stow(plat, c.Feet, c.Yaw, hang: true); _hoistSent = true; Log("the case is on the hoist: over it goes"); return; }
            bool left = !SwingCase.Held && !OnDeck(plat, me, 1.5f);
            _hoistLeftT = left ? _hoistLeftT + Time.deltaTime : 0f;
            // Left for 0.7 s, with the case not held and him off the deck, the hoist sends it
            // itself.
            if (_hoistLeftT > 0.7f) { _hoistLeftT = 0f; Log("the case left on the hoist: it's sent across"); SwingDam.CaseLift.Ride(); }
        }

        // ------------------------------------------------- the first-arrival view ---
        void StageAtSeaHall()
        {
            if (!SwingDam.Built || !FindHim()) return;
            Vector3 a = SwingDam.SeaHallStart, rh = Flatten(SwingDam.SeaHallEnd - a);
            // The hall's flattened direction, or Vector3.back when the hall is under 0.5 m long
            // (0.25 is 0.5 squared).
            rh = rh.sqrMagnitude > 0.25f ? rh.normalized : Vector3.back;
            float yaw = Mathf.Atan2(rh.x, rh.z) * Mathf.Rad2Deg;
            if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.Exit();
            // The case is made OgNameLen into the hall and he is placed 1.65 m behind it, both
            // facing down the hall.
            var kase = SwingCase.Make(a + rh * OgNameLen, yaw);
            kase.Open(0f);
            var spot = kase.Feet - rh * 1.65f;
            SwingFastTravel.ToSpot(_motor, spot, out string _);
            _motor.FaceYaw(yaw);
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, SeaStartPitch);
            SwingDam.ReadersLocked = false;     // the readers unlocked again
            // These flags put the way in running with the sea hall already marked, so MarkSeaHall
            // does nothing afterwards.
            _offLoaded = true;
            _wayIn = true;
            _seaHallMarked = true;          // the sea hall's checkpoint isn't posted again
            SwingDam.SeaReset();
            SeaOpened(0f);
            Log("staged at the sea hall's door: the case at " + kase.Feet.ToString("0.0") + ", the hall ahead");
        }

        /// <summary>The case crossed into the sea hall: the checkpoint posts at its door.</summary>
        void MarkSeaHall(SwingCase c)
        {
            // Posts once, only for a loose case whose middle is in the "seahall" zone.
            if (_seaHallMarked || c == null || c.Stowed || SwingDam.ZoneOf(c.Middle) != "seahall") return;
            _seaHallMarked = true;
            StartAt = 1;
            SwingStoryGuide.CheckpointHere(SwingDam.SeaHallStart, YawTo(SwingDam.SeaHallStart, SwingDam.SeaHallEnd));
            Log("the case is in the sea hall: checkpoint at its door");
        }

        // ------------------------------------------------------------ the way's tick ---
        void StepWay(Vector3 me)
        {
            // Cheap after the first build, so it sits at the top of each tick.
            BuildWay();
            var c = SwingCase.It;
            MarkSeaHall(c);
            StepWayDoors(me, c);
            foreach (var L in _lifts) StepLift(L, me, c);
            StepHoist(me, c);
            StepGuards();
            Checkpoint(me);
            CueBegin();
            SeaTell();
            SeaGoingDown(c);
            StepWayTalk(me, c);
            if (c != null)
                while (_leg < _legs.Count - 1 && _legs[_leg].past(c)) _leg++;

            // at the ropes his hands are emptied for them
            if (!SwingAbilityWheel.FreeRunEnabled && me.y > SwingDam.RopeStart.y - 1.5f && SwingDam.ZoneOf(me) == "hall"
                && (Flat(me - SwingDam.RopeStart) < 9f || Flat(me - SwingDam.RopeEnd) < 9f))
            {
                SwingAbilityWheel.ClearSelection();
                Log("at the ropes: his hands empty for them (the wheel's set put away)");
            }

            // down in the turbine pit: faded back up to the near walkway
            bool inPit = SwingDam.ZoneOf(me) == "hall" && me.y < SwingDam.CaseLiftLoad.y - 0.7f && _fadeAt < 0f && !SwingPlayerDamage.Dead;
            _pitT = inPit ? _pitT + Time.deltaTime : 0f;
            if (_pitT > PlankW)
            {
                _pitT = 0f;
                Fade(0.35f, () =>
                {
                    // The callback runs once the fade is dark, so he is looked up again then.
                    if (!FindHim()) return;
                    SwingFastTravel.ToSpot(_motor, SwingDam.RopeFallBack, out string _);
                    _motor.FaceYaw(SwingDam.RopeFallBackYaw);
                    var rig = FindFirstObjectByType<SwingCameraRig>();
                    if (rig != null) rig.SnapLook(SwingDam.RopeFallBackYaw, 0f);
                    Log("out of the turbine pit: back on the near walkway");
                });
            }

            // at the core's door without the case: it's brought to him
            bool alone = c != null && Flat(me - SwingDam.CoreDoor) < 9f && Mathf.Abs(me.y - SwingDam.CoreDoor.y) < 3f
                && Flat(c.Feet - me) > YardOutDeck && _fadeAt < 0f;
            _aloneT = alone ? _aloneT + Time.deltaTime : 0f;
            if (_aloneT > 2.5f)
            {
                _aloneT = 0f;
                Fade(0.45f, () =>
                {
                    StageAtChamberDoor();
                    Log("at the chamber's door without the case: it's brought up to him");
                });
            }
        }

        /// <summary>The prompt for the way in, or null where none shows.</summary>
        string LineWay(Vector3 me)
        {
            var c = SwingCase.It;
            if (c == null || c.Gliding) return null;
            string z = SwingDam.ZoneOf(me);
            // No prompt while he is in the sea hall or tube.
            if (z == "seahall" || z == "seatube") return null;
            if (c.Stowed)
                return c.transform.parent == SwingDam.CaseLift.Platform ? "CROSS ON THE ROPES" : null;
            // Hoist prompts show only while the hoist is the current leg, the case is on it and it
            // has not been sent.
            if (!_hoistSent && _leg == _hoistLeg && OnDeck(SwingDam.CaseLift.Platform, c.Feet, 0.95f))
            {
                if (SwingCase.Held) return "LEAVE THE CASE ON THE HOIST";
                return OnDeck(SwingDam.CaseLift.Platform, me, 1.5f) ? "STEP OFF  ·  THE HOIST TAKES IT ACROSS" : "CROSS ON THE ROPES";
            }
            // Prompts him aboard when a waiting lift has the case on deck but not him.
            foreach (var L in _lifts)
                if (!L.moving() && L.stop() == L.from && OnDeck(L.plat(), c.Feet, 1.2f) && !OnDeck(L.plat(), me, 1.62f))
                    return "STEP ON THE LIFT WITH IT";
            return SwingCase.Held ? "PUSH THE CASE TO THE CORE" : "GRAB THE CASE";
        }

        // ------------------------------------------- the guards along the way + the PA ---
        void StepWayTalk(Vector3 me, SwingCase c)
        {
            // Talk needs a case, WayLine, no card showing and no cutscene.
            if (c == null || !WayLine() || _card != null || SwingCutscene.Playing) return;
            // PA: by where he is, once each, keeping the budget's countdown honest
            if (_paNext < 0)
            {   // first tick: the beats behind it are done, the budget shows its current top
                _paNext = 0;
                while (_paNext < PaBeats.Length && _wayS > PaMark(_paNext) + 8f) _paNext++;
                if (_paNext > 0) SwingDam.SetCountdown(PaBeats[_paNext - 1].Item3 * 0.85f, true);
            }
            // Each beat plays once, when the case's distance reaches its mark and no line is
            // speaking; the post-increment consumes it.
            if (_paNext < PaBeats.Length && _wayS >= PaMark(_paNext) && !LineBusy)
            {
                var p = PaBeats[_paNext++];
                SayAt(0f, () => _motor != null ? _motor.transform.position + Vector3.up * 5f : SwingDam.ChamberCentre,
                    p.Item1, "PA", p.Item2, PaC);
                SwingDam.SetCountdown(p.Item3, true);
            }
            string z = SwingDam.ZoneOf(me);
            // Shark states: 0 not yet armed, 1 armed, 2 seen, 3 done; arming needs him in the sea
            // hall or tube, with _wayS in its window.
            if (_shark == 0 && _wayS >= _mSeaHall + 9f && _wayS < _mTubeEnd - 6f &&
                (z == "seahall" || z == "seatube"))
            { _shark = 1; _sharkAt = Time.time; }
            if (_shark == 1)
            {
                if (SwingDam.SharkAtGlass(me))
                {
                    // A sighting after DuckBark seconds counts as seen; earlier it goes straight
                    // to done.
                    bool bark = Time.time - _sharkAt > DuckBark;
                    Log(bark ? "a shark hit the glass beside him in the sea hall"
                            : "the shark at the glass: nothing to show (the sea isn't drawn)");
                    _shark = bark ? 2 : 3;                               // an eyeful: that's all it's for
                    _sharkAt = Time.time;
                }
                else if (Time.time - _sharkAt > 9f) _shark = 3;          // never glanced: nothing to show
            }
            else if (_shark == 2 && Time.time - _sharkAt > OgSurgeLen)
            {
                _shark = 3;
                var sg = GuardNear(c.Feet, 50f, "sea hall");
                if (sg != null) GuardSays(sg, 0f, "dam_way_sharks", "They get like that before a test.");
            }
            // the rest is for the case's own walk only (a reset to the near side could
            // chat at a guard the case hasn't seen)
            if (c.Stowed) return;
            // The guards below are looked for around the case, not around him.
            Vector3 mePos = c.Feet;
            if (!_saidLast && _wayS < _mPortal + 4f)
            {
                var g = GuardNear(mePos, 6f, "pier");
                if (g != null) { _saidLast = true; GuardSays(g, 0.2f, "dam_way_last", "That the last one?"); }
            }
            if (!_saidCore && _wayS >= _mYard - 1f && _wayS < _mPersonnel + 6f)
            {
                var g = GuardNear(mePos, 7f, "yard lift house") ?? GuardNear(mePos, 6f, "loading bay")
                    ?? GuardNear(mePos, 5f, "yard");
                if (g != null) { _saidCore = true; GuardSays(g, 0.3f, "dam_way_core", "Core's waiting."); }
            }
            if (!_saidAway && _checkSaid != 0 && _wayS > _mPersonnel + HvOfferFor)
            {
                // An empty post matches every guard name, since any name starts with "".
                var g = GuardNear(mePos, 3.6f, "");
                if (g != null) { _saidAway = true; GuardSays(g, 0.25f, "dam_way_away", "Keep it away from me."); }
            }
        }

        /// <summary>
        /// Beat 0 is at 3, beat 1 at _mYard + 4, beat 2 at _mHall + 3, and any later index at
        /// _mHallWest + 6.
        /// </summary>
        float PaMark(int i) =>
            i == 2 ? _mHall + 3f : i == 1 ? _mYard + 4f : i == 0 ? 3f : _mHallWest + 6f;

        Vector3 MouthOf(Guard g)
        {
            if (g.actor != null) return g.actor.Head;
            // Without an actor, the mouth is the hand's position divided by U, raised 1.6 m, else
            // 1.6 m above home.
            return g.hand != null && g.hand.c != null ? g.hand.c.pos / U + Vector3.up * 1.6f
                : g.home + Vector3.up * 1.6f;
        }

        Guard GuardNear(Vector3 at, float within, string post)
        {
            Guard best = null;
            float rr = within;
            for (int i = 0; i < _guards.Count; i++)
            {
                var g = _guards[i];
                // Skips pending guards, guards without actor or hand, unnamed ones, those whose
                // name lacks the post prefix, and downed actors.
                if (g.pending || (g.actor == null && g.hand == null) || g.name == null || !g.name.StartsWith(post)) continue;
                if (g.actor != null && g.actor.Down) continue;
                var p = MouthOf(g);
                // The mouth, less 1.6 m, must be within 2.5 m of the point's height.
                if (Mathf.Abs(p.y - 1.6f - at.y) > 2.5f) continue;
                float d = Flat(p - at);
                // Strictly nearer than the best so far, so a guard exactly at "within" is excluded
                // and ties keep the first found.
                if (d < rr) { rr = d; best = g; }
            }
            return best;
        }

        void GuardSays(Guard g, float delay, string clip, string text)
        {
            // A guard with an actor turns to the case before speaking.
            if (g.actor != null && SwingCase.It != null) g.actor.LookAt(SwingCase.It.transform, 0f, 160f);
            SayAt(delay, () => MouthOf(g), clip, "GUARD", text, CrewC);
        }

        // ------------------------------------------------------------ the checkpoint ---
        void Checkpoint(Vector3 me)
        {
            if (!SwingDam.Built) return;
            if (_checker == null)
            {
                // The checkpoint guard is made lazily, 0.75 m from the desk along its yaw plus
                // 90°, and _checkSaid resets with him.
                var deskFwd = Quaternion.Euler(0, SwingDam.CheckpointDeskYaw + 90f, 0) * Vector3.forward;
                _checker = Crewman("Checkpoint guard (dam)",
                    SwingDam.CheckpointDesk + deskFwd * 0.75f, SwingDam.CheckpointDeskYaw);
                _checker.LookSpeed(0.3f, 0.8f);
                _checkSaid = 0;
            }
            var c = SwingCase.It;
            // Fires once, for a loose case in the checkpoint zone within 11 m of him.
            if (_checkSaid == 0 && c != null && !c.Stowed && SwingDam.ZoneOf(c.Middle) == "checkpoint"
                && Flat(c.Feet - _checker.Feet) < 11f)
            {
                _checkSaid = 1;
                // A downed guard still sets _checkSaid, so the line is then never said.
                if (!_checker.Down)
                {
                    _checker.LookAt(c.transform, 0f, 60f);
                    _lineSpeaker = _checker;   // this crewman's actor is lowered before the ledger — the speaker carries his post
                    Say(0.5f, _checker, "dam_check_stripe", "CHECKPOINT",
                        "Don't touch anything with a yellow stripe.", CrewC);
                }
            }
        }

        // ------------------------------------------------------------ the cue ---
        void StepCue()
        {
            // The sea's bed is told on every call, even when the cue has no source.
            SeaTell();                                              // the sea's bed
            if (_cueA == null) return;
            // Outside the In and Signal steps the cue is struck at once.
            if (_step != In && _step != Signal) { CueStrike(); return; }   // off the console's scenes: nothing
            // Unscaled time, so the gain and level keep easing regardless of the time scale.
            float dt = Time.unscaledDeltaTime;
            _cueGain = Mathf.MoveTowards(_cueGain, _cueGainTo, _cueGainRate * dt);
            // Once faded to target zero and under 0.001, the cue is struck.
            if (_cueGainTo <= 0f && _cueGain <= 0.001f) { CueStrike(); return; }

            // the swap: the next layer comes in on the next whole bar
            int top = CueStageNow();
            // a stage whose clip is not authored yet rides on the last one that is
            while (top > _cueStage && _cueClips[top] == null) top--;
            // A swap is scheduled only when none is pending and the current layer is playing.
            if (_cueNext < 0 && top > _cueStage && _cueA.isPlaying && _cueA.clip != null)
            {
                double freq = _cueA.clip.frequency;
                double bar = CueBar * freq;
                // Seconds to the next bar line: with a 2 s bar at 48000 Hz, a bar is 96000
                // samples; at timeSamples 190000 the remainder is 2000 samples, about 0.04 s.
                double toNext = (bar - _cueA.timeSamples % bar) / freq;
                // Under 0.3 s is too soon, so the swap waits one more bar, about 2.04 s in that
                // case.
                if (toNext < 0.3) toNext += CueBar;
                _cueSwapAt = AudioSettings.dspTime + toNext;
                _cueB.Stop();
                _cueB.clip = _cueClips[top];
                _cueB.timeSamples = 0;
                _cueB.volume = 0f;
                // The next layer starts silent and sample-exact at the bar, through the DSP clock.
                _cueB.PlayScheduled(_cueSwapAt);
                _cueNext = top;
                Log($"the entrance's cue: loop {top + 1} comes in on the bar, {toNext:0.0} s on (the case {_wayS:0} m in of {_wayLen:0})");
            }

            // the level: the committed bed eases toward its stage's level, or climbs toward CueTop
            // once the swells begin (_cueTop); the gain and the dB trim sit on top
            int stage = _cueNext >= 0 ? _cueNext : _cueStage;
            // The level eases toward its stage's value at 0.06 per second, or toward CueTop at 0.2
            // per second once _cueTop is set.
            _cueLevel = Mathf.MoveTowards(_cueLevel, _cueTop ? CueTop : CueLevel[Mathf.Clamp(stage, 0, CueLevel.Length - 1)],
                dt * (_cueTop ? 0.2f : 0.06f));
            // The gain and the SwingMusic trim, with HvOfferFor raised to TrimDb/20, scale the
            // level.
            float target = _cueLevel * _cueGain * Mathf.Pow(HvOfferFor, SwingMusic.TrimDb / 20f);

            if (_cueNext >= 0)
            {   // equal-power blend of the two layers over the crossfade bar
                // Fraction of the crossfade bar elapsed; before the scheduled start it is negative
                // and clamps to 0, so the new layer stays silent until it actually plays.
                float x = Mathf.Clamp01((float)((AudioSettings.dspTime - _cueSwapAt) / CueBar));
                // Cosine and sine make the squared volumes add to one; halfway each layer is about
                // 0.707 of the target.
                _cueA.volume = Mathf.Clamp01(target * Mathf.Cos(x * Mathf.PI * 0.5f));
                _cueB.volume = Mathf.Clamp01(target * Mathf.Sin(x * Mathf.PI * 0.5f));
                if (x >= 1f)
                {
                    _cueA.Stop();
                    // After the blend the sources trade places, so _cueA is always the layer that
                    // is playing.
                    var t = _cueA; _cueA = _cueB; _cueB = t;
                    _cueStage = _cueNext; _cueNext = -1;
                }
            }
            else _cueA.volume = Mathf.Clamp01(target);
        }
    }
}
