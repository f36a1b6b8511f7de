/*
 * Runs the yard fight at the dam. YardDoorStep parts door 5 and, once the player is through or
 * enough time has passed, fires the first shot, starting wave 1 and setting the timers that
 * YardWaves and YardGuard read. YardWaves moves the fight through waves 2 to 4 and the last-men
 * phase using one-way latches (_oyWave2, _oyWave4, _oyLast), with trucks T3 and T4 carrying SWAT
 * men under a small state machine in _oyCarrier. YardGuard runs every 2 s over all slots, keeping
 * a clock per man in _oyClock to move or finish men who are stuck, lost or shut inside. Other
 * methods apply the boundary countdown, keep the helicopters going, shut the blast door behind the
 * player and shut the bridge.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        private void YardDoorStep(Vector3 me, float now)
        {
            if (!_oyParted)
            {
                // A restaged player who is outside every zone and the corridors skips the distance
                // test, so the door parts wherever he stands.
                if (!(_oyRestaged && SwingDam.ZoneOf(me) == null && !SwingDam.InCorridors(me)))
                {
                    // Otherwise the door parts only when he is within 3 m of its height and within
                    // YardPartNear flat of it.
                    if (Mathf.Abs(me.y - _oyDoor.y) > 3f || Flat(me - _oyDoor) > YardPartNear) { return; }
                }
                // When he comes from the corridors, parting is held for PlankW seconds after _oyAt
                // while any _oyRank men are still waiting; after that it goes ahead regardless.
                if (_oyFromCorr && now - _oyAt < PlankW && YardWaitingIn(_oyRank) > 0) { return; }

                _oyParted = true;
                _oyPartAt = now;
                SwingDam.Door5Glow(false, Villain);
                Undo("wheel");
                CorrRoomLoop(false);
                ArmyLog("door 5 parts");
            }
            // This is re-issued on every call until a shut has been asked; from then on
            // YardShutInside alone drives door 5.
            if (!_oyShutAsked) { SwingDam.OpenBlastDoor(5, OgSurgeLen); }  // the heavy steel stays parted behind him
            YardShutInside(me, now);

            // a is the flat distance past the door along _oyOutDir; a positive value means he is
            // on the outward side.
            float a = Vector3.Dot(Flatten(me - _oyDoor), _oyOutDir);
            // Through is latched only once, and only on the outward side, within 4 m vertically
            // and 8 m flat of the door.
            if (!_oyThrough && a > 0f && Mathf.Abs(me.y - _oyDoor.y) < 4f && Flat(me - _oyDoor) < 8f)
            {
                _oyThrough = true;
                _oyThroughAt = now;
                // The view is eased only when no stick is on it (look magnitude under 0.12), or
                // when there is no input at all.
                _oyNudge = _input == null || _input.LookInputMag < 0.12f;
                _oyNudgeT = 0f;
                ArmyLog("he is through the door" + (_oyNudge ? "" : " (his stick is on the view: it is not eased)"));
            }
            if (_oyNudge)
            {
                _oyNudgeT += Time.unscaledDeltaTime;
                // The ease ends after 0.6 s of real time, or as soon as look input passes 0.2, so
                // the player's own aiming takes over.
                if (_oyNudgeT > 0.6f || (_input != null && _input.LookInputMag > 0.2f)) { _oyNudge = false; }
                else
                {
                    if (_oyRig == null) { _oyRig = FindFirstObjectByType<SwingCameraRig>(); }
                    // Each frame closes 1 − e^(−6·dt) of the remaining gap. At 60 fps that is 1 −
                    // e^(−0.1) ≈ 0.095 per frame, so the ease runs the same at any frame rate.
                    if (_oyRig != null)
                    { _oyRig.NudgeTowards(SwingDam.YardRevealYaw, _oyRig.LookPitch, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f)); }
                }
            }
            // The room is entered once, either when he is through or 2.5 s after parting, so the
            // rules are set even if he lingers in the doorway.
            if (!_oyRoom && (_oyThrough || now - _oyPartAt > 2.5f)) { _oyRoom = true; SwingArmy.EnterRoom("yard"); SwingArmyOptions.RulesSet(); }
            if (_oyShot) { return; }
            // Example: the door parts at t=10 and he is through at t=11. b becomes true at 12.5
            // and c at 13.5, so the shot comes at 12.5. If he is never through, it comes at 13.5.
            bool b = _oyThrough && now - _oyThroughAt >= 1.5f;
            bool c = now - _oyPartAt >= 3.5f;
            if (!(b || c)) { return; }

            _oyShot = true;
            _oyShotAt = now;
            // Seeds the once-a-second tick in YardWaves and the 2 s stall-guard clock in
            // YardGuard.
            _oySecAt = now + 1f;
            _oyGuardAt = now + 2f;
            if (!_oyRoom) { _oyRoom = true; SwingArmy.EnterRoom("yard"); SwingArmyOptions.RulesSet(); }
            // The first two units are freed together and wave 1 begins.
            SwingArmy.Free(_oyRank);
            SwingArmy.Free(_oyFar);
            SwingArmy.StartWave(1);
            Music(Villain ? "villain_fight_1" : "dam_escape", 0.8f, 0.3f);
            ArmyLog("the first shot (" + (b ? "1.5 s past the door" : "3.5 s after it parted") + ")");
        }

        /// <summary>
        /// Counts the men still aboard T3 and T4 (indices 2 and 3), but only for trucks that are
        /// not wrecked and are unloading (carrier state 2).
        /// </summary>
        private int YardAboard()
        {
            int n = 0;
            for (int j = 0; j < 2; j++)
            {
                SwingVan v = _oyT[2 + j];
                if (v != null && !v.wrecked && _oyCarrier[j] == 2) { n += SwingArmyTrucks.Aboard(v); }
            }
            return n;
        }

        private void YardWaves(Vector3 me, float now)
        {
            bool web = WebBuild;
            if (!_oyWave2)
            {
                // The wave 2 threshold is _oyNeed when positive, otherwise 11 on a web build and
                // 24 elsewhere. It is compared with _oyDown60, which OnYardFell raises only for
                // _oyRank and _oyFar.
                int need = _oyNeed > 0 ? _oyNeed : (web ? 11 : 24);
                bool whole = _oyDown60 >= need;
                bool timeout = now - _oyShotAt >= 45f;
                bool empty = SwingArmy.LeftIn(_oyRank) + SwingArmy.LeftIn(_oyFar) == 0;
                // Any one of three triggers is enough: that many men down, 45 s since the first
                // shot, or both first units used up.
                if (whole || timeout || empty)
                {
                    _oyWave2 = true;
                    _oyWave2At = now;
                    SwingDam.GateOpen(true);
                    SwingArmy.Reserve(_oySwat);
                    SwingArmy.StartWave(2);
                    // The log says "sixty" unless _oyFirstN holds a positive count other than 60
                    // on a non-web build.
                    string first = (_oyFirstN == 60 || _oyFirstN <= 0 || web) ? "sixty" : _oyFirstN.ToString();
                    ArmyLog("wave 2 · why: " + (whole ? need + " of the first " + first + " down" : timeout ? "45 s" : "none of the first " + first + " left"));
                    // T3 is sent at once; T4 follows 1.2 s later in the else branch.
                    YardSend(0, now);
                }
            }
            else
            {
                if (!_oyT4Sent && now - _oyWave2At >= 1.2f) { _oyT4Sent = true; YardSend(1, now); }
                for (int j = 0; j < 2; j++) { YardCarrier(j, now); }
                // _oySwatOutAt is stamped the first time any slot of the SWAT unit is not Dead;
                // wave 3 frees the unit 6 s after that.
                if (_oySwatOutAt < 0f && _oySwat >= 0 && YardOut(_oySwat)) { _oySwatOutAt = now; }
                if (!_oySwatFree && _oySwatOutAt >= 0f && now - _oySwatOutAt >= 6f)
                {
                    _oySwatFree = true;
                    SwingArmy.Free(_oySwat);
                    SwingArmy.StartWave(3);
                    ArmyLog("wave 3 · the SWAT wall is free");
                }
            }
            if (_oyWave2 && !_oyWave4)
            {
                // The wave 4 clock starts at the first SWAT man out, or, if there is none yet, at
                // _oyWave2At + YardOutDeck. Example: SWAT out at t=100 means the timeout fires at
                // t=160.
                float left = _oySwatOutAt >= 0f ? _oySwatOutAt : _oyWave2At + YardOutDeck;
                // The early trigger needs T4 to have been sent, at most 3 SWAT men left in the
                // unit, and nobody aboard an unloading truck.
                bool a = _oyT4Sent && SwingArmy.LeftIn(_oySwat) <= 3 && YardAboard() == 0;
                bool timeout = now - left >= 60f;
                if (a || timeout)
                {
                    _oyWave4 = true;
                    // The column marches up the bridge from its island end. If he is looking at that end, the column is held back
                    // until he turns away; if no path is found for it, it comes on by turn where it stands.
                    bool seen = YardBridgeEndSeen(me);
                    bool held = false;
                    // A seen column stays hidden and is marched later by the once-a-second tick;
                    // held only records that no path was found.
                    if (seen) { _oyColHidden = true; }
                    else { held = !YardColumnOn(); }
                    SwingArmy.StartWave(4);
                    ArmyLog("wave 4 · why: " + (a ? "3 SWAT left" : _oySwatOutAt >= 0f ? "60 s from the first SWAT man out" : "no SWAT man out: 90 s from wave 2") + (seen ? " · he is out at the bridge's end looking at it: the column comes on out of his frame" : held ? " · THE PLACE GAVE NO PATH for the column: it comes on by turn where it stands" : ""));
                    if (Villain) { Bark("dam_police_units", "All units. Take him down.", Yard, null); }
                    else { Bark("dam_blue_bridge", "Don't let him reach the bridge.", Yard, null); }
                    // Brings the next bark forward to no later than 0.6 s from now, keeping any
                    // sooner time already set.
                    _barkNextAt = Mathf.Min(_barkNextAt, Time.unscaledTime + 0.6f);
                }
            }
            if (now >= _oySecAt)
            {
                _oySecAt = now + 1f;
                if (_oyWave2 && _oySwat >= 0)
                {
                    int held = YardWaitingIn(_oySwat);
                    if (held > 0)
                    {
                        // pend is the number of SWAT men the trucks are still expected to bring: 5
                        // for a truck that is driving or for a T4 not yet sent, and the count
                        // aboard for an unloading truck. Example: held 9, T3 unloading with 3
                        // aboard and T4 unsent gives pend 8, so one man is released.
                        int pend = 0;
                        for (int j = 0; j < 2; j++)
                        {
                            SwingVan v = _oyT[2 + j];
                            if (v != null && !v.wrecked)
                            {
                                if (_oyCarrier[j] == 1 || (j == 1 && !_oyT4Sent)) { pend += 5; }
                                else if (_oyCarrier[j] == 2) { pend += SwingArmyTrucks.Aboard(v); }
                            }
                        }
                        // Only the excess over pend is released, and never more than 2 per second.
                        if (held > pend) { SwingArmy.ManHidden(_oySwat, Mathf.Min(2, held - pend)); }
                    }
                }
                // Once freed, the SWAT unit is freed again every second.
                if (_oySwatFree && _oySwat >= 0) { SwingArmy.Free(_oySwat); }
                // A hidden column is unhidden when none of it is waiting, marched once he looks
                // away, and otherwise has two men passed to ManHidden per tick.
                if (_oyColHidden && _oyCol >= 0)
                {
                    if (YardWaitingIn(_oyCol) == 0) { _oyColHidden = false; }
                    else if (!YardBridgeEndSeen(me)) { _oyColHidden = false; YardColumnOn(); ArmyLog("the column: he is not looking at the bridge's end now: on stage, marching"); }
                    else { SwingArmy.ManHidden(_oyCol, 2); }
                }
            }
            // The last-men phase latches when 1 to 5 men remain; a count of zero does not trigger
            // it.
            if (!_oyLast && SwingArmy.Left <= 5 && SwingArmy.Left > 0)
            {
                _oyLast = true;
                _oyLastAt = now;
                // If wave 4 never started, it is latched here with the same seen check, but the
                // column is only shown, not marched.
                if (!_oyWave4) { _oyWave4 = true; if (YardBridgeEndSeen(me)) { _oyColHidden = true; } else { SwingArmy.ShowFigures(_oyCol, true); } }
                SwingDam.GateOpen(true);
                int brought = SwingArmy.ManAll();
                SwingArmyRules.LastMen();
                SwingArmyOptions.RulesSet();
                ArmyLog("the last men: " + brought + " made real (" + SwingArmy.Left + " left)");
            }
        }

        /// <summary>
        /// The bridge end counts as seen when he is within 34 m of it on the flat and a point 1.2 m
        /// above it is not hidden from view.
        /// </summary>
        private bool YardBridgeEndSeen(Vector3 me)
        {
            return Flat(me - SwingDam.BridgeIslandEnd) < 34f && !SwingBystanders.HiddenFromView((SwingDam.BridgeIslandEnd + Vector3.up * 1.2f) * U);
        }

        /// <summary>
        /// The figures are shown before the path is looked up. With fewer than 2 path points they
        /// stay shown but unmarched, and false is returned.
        /// </summary>
        private bool YardColumnOn()
        {
            SwingArmy.ShowFigures(_oyCol, true);
            List<Vector3> path = YardTake(SwingDam.YardColumnPath, int.MaxValue);
            if (path.Count < 2) { return false; }
            SwingArmy.March(_oyCol, path, 1.6f, SwingDam.YardColumnGate);
            return true;
        }

        /// <summary>
        /// Returns true if any slot of the unit is in any state other than Dead.
        /// </summary>
        private bool YardOut(int unit)
        {
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].unit == unit && slots[i].state != SwingArmy.State.Dead) { return true; }
            }
            return false;
        }

        /// <summary>
        /// j 0 or 1 selects truck index 2 or 3 (T3 or T4). The truck gives up (state 3) when the
        /// van is missing or wrecked, the path has fewer than 2 points, or there is no truck pose;
        /// the give-up is logged only if YardHasTruck. Otherwise the van drives at 8 with 5 SWAT
        /// men and enters state 1.
        /// </summary>
        private void YardSend(int j, float now)
        {
            int t = 2 + j;
            SwingVan v = _oyT[t];
            List<Vector3> path = v != null && !v.wrecked ? YardTake(SwingDam.YardTruckPath(t), int.MaxValue) : null;
            if (path == null || path.Count < 2 || !SwingDam.YardTruck(t, out Vector3 _, out float heading))
            {
                _oyCarrier[j] = 3;
                if (YardHasTruck(t))
                {
                    ArmyLog("T" + (t + 1) + " cannot carry its men (" + (v == null ? "not made" : v.wrecked ? "a wreck" : "no path") + "): they come on at the gate");
                }
                return;
            }
            // With no motor the test uses the world origin. A truck that would appear in his view
            // of the bridge end gives up as well.
            if (YardBridgeEndSeen(_motor != null ? _motor.transform.position : Vector3.zero))
            {
                _oyCarrier[j] = 3;
                ArmyLog("T" + (t + 1) + " would appear in his view at the bridge's end: its men come on at the gate");
                return;
            }
            SwingArmyTrucks.Show(v, true);
            SwingArmyTrucks.Drive(v, path, 8f, heading, _oySwat, 5);
            _oyCarrier[j] = 1;
            _oyDriveAt[j] = now;
        }

        /// <summary>
        /// Advances one truck: state 1 goes to 2 when driving stops, which unloads 5 men, or to 3
        /// after 20 s on the road. State 2 goes to 3 once the truck is empty and more than 1 s has
        /// passed since the unload. A wreck in state 1 or 2 goes to 3.
        /// </summary>
        private void YardCarrier(int j, float now)
        {
            int st = _oyCarrier[j];
            if (st == 0 || st == 3) { return; }
            SwingVan v = _oyT[2 + j];
            if (v == null || v.wrecked)
            {
                _oyCarrier[j] = 3;
                ArmyLog("T" + (3 + j) + " wrecked " + (st == 1 ? "on the road" : "at its doors") + ": its men still aboard come on at the gate");
                return;
            }
            if (st == 1)
            {
                if (!SwingArmyTrucks.Driving(v))
                {
                    _oyCarrier[j] = 2;
                    _oyDriveAt[j] = now;
                    SwingArmyTrucks.Unload(v, _oySwat, 5);
                    return;
                }
                if (now - _oyDriveAt[j] > 20f)
                {
                    _oyCarrier[j] = 3;
                    ArmyLog("T" + (3 + j) + " never arrived (20 s): its men come on at the gate");
                }
                return;
            }
            if (now - _oyDriveAt[j] > 1f && SwingArmyTrucks.Aboard(v) == 0) { _oyCarrier[j] = 3; }
        }

        /// <summary>
        /// Only logs which of the four trucks became a wreck; any exception is passed to Oops
        /// instead of leaving the handler.
        /// </summary>
        private void OnYardTruck(SwingVan v)
        {
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    if (_oyT[i] == v)
                    {
                        ArmyLog("T" + (i + 1) + " is a wreck");
                        return;
                    }
                }
            }
            catch (System.Exception e)
            {
                Oops("the yard's truck down", e);
            }
        }

        private void OnYardFell(SwingArmy.Slot s, string cause)
        {
            try
            {
                // Uncounted slots are ignored entirely. Only men from the first two units feed the
                // wave 2 threshold.
                if (s == null || !s.counted) { return; }
                if (s.unit == _oyRank || s.unit == _oyFar) { _oyDown60++; }
                ArmyLog("down · " + SwingArmy.UnitName(s.unit) + " man " + SwingArmy.ManNo(s) + " · " + cause + " · " + SwingArmy.Left + " left");
            }
            catch (System.Exception e)
            {
                Oops("the yard's man down", e);
            }
        }

        /// <summary>
        /// Creates a clock for a slot on first use, with refD set to the current distance and every
        /// timestamp set to now, so a new man starts with fresh clocks.
        /// </summary>
        private SwingStoryDam.OyClock YardClock(SwingArmy.Slot s, float now, float d)
        {
            SwingStoryDam.OyClock oc;
            if (!_oyClock.TryGetValue(s, out oc)) { oc = new SwingStoryDam.OyClock { refD = d, refAt = now, firedAt = now, movedAt = now }; _oyClock[s] = oc; }
            return oc;
        }

        /// <summary>
        /// Stamps firedAt for counted, real men in "burst" mode who already have a clock. Men
        /// without a clock are skipped until YardGuard creates one.
        /// </summary>
        private void YardFiring(float now)
        {
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                SwingStoryDam.OyClock oc;
                if (s.counted && s.state == SwingArmy.State.Real && s.man != null && s.man.aiMode == "burst" && _oyClock.TryGetValue(s, out oc)) { oc.firedAt = now; }
            }
        }

        private void YardGuard(Vector3 me, float now)
        {
            // The guard runs at most once every 2 s.
            if (now < _oyGuardAt) { return; }
            _oyGuardAt = now + 2f;
            float floor = SwingDam.ChamberFloorY;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            int hidden = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                // Dead slots lose their clock here, so _oyClock does not keep them.
                if (s.state == SwingArmy.State.Dead) { if (_oyClock.Count > 0) { _oyClock.Remove(s); } continue; }
                if (!s.counted || s.state != SwingArmy.State.Real) { continue; }
                SwingOpponent o = s.man;
                if (o == null || o.Dead) { continue; }
                Vector3 p = o.anchor / U;
                float d = Flat(p - me);
                SwingStoryDam.OyClock oc = YardClock(s, now, d);
                bool locked = s.pinned || o.armyPin;
                // The progress clock resets when the man is pinned or gets at least 1.5 m closer
                // than his recorded distance. Example: at refD 30, a distance of 28.4 resets it,
                // while 29 leaves refAt running.
                if (locked || d < oc.refD - 1.5f) { oc.refD = d; oc.refAt = now; }
                else if (d > oc.refD) { oc.refD = d; }  // backing away keeps the record worst; it is the holding clock that runs down
                bool frame = o.corpseRemoved || o.populationDisabled;
                string zone = SwingDam.ZoneOf(p + Vector3.up);
                bool low = p.y < floor - 3f && zone == null && now - oc.refAt > HvOfferFor;  // fell below the plateau outside any zone, out of play >10 s
                bool strip = zone == null && !SwingDam.IsIsland(o.anchor.x, o.anchor.z) && !SwingDam.OnBridge(o.anchor.x, o.anchor.z);
                // A man is lost when he is out of the world, more than 400 m off, low, or on a
                // strip outside every zone, off the island and off the bridge.
                bool gone = frame || d > 400f || low || strip;
                bool shut = _oyShutDone && SwingDam.InShutInside(p + Vector3.up);
                if (gone)
                {
                    if (oc.lostAt < 0f) { oc.lostAt = now; }
                    // He is finished at once when out of the world or when a point 8 m above him
                    // is hidden from view; otherwise he is finished after 6 s lost.
                    if (frame || now - oc.lostAt >= 6f || SwingBystanders.HiddenFromView(o.anchor + Vector3.up * 8f))
                    {
                        YardFinish(o, s, frame ? "out of the world" : d > 400f ? "400 m away" : strip ? "off the island" : "under the plateau");
                        continue;
                    }
                }
                else if (!shut) { oc.lostAt = -1f; }
                if (shut)
                {
                    Vector3 sp;
                    // Up to two men per pass (the hidden counter is shared with stuck moves) are
                    // moved to a hidden spot near him.
                    if (hidden < 2 && SwingArmyBodies.HiddenSpot(me, 15f, HvFlyFirst, out sp))
                    {
                        SwingArmyBodies.Move(o, sp, YawTo(sp, me));
                        oc.moves++;
                        oc.movedAt = now;
                        oc.refAt = now;
                        oc.refD = Flat(sp - me);
                        oc.lostAt = -1f;
                        hidden++;
                        ArmyLog("stall guard: a man shut inside brought out to him (" + SwingArmy.UnitName(s.unit) + ")");
                        continue;
                    }
                    // A shut-in man who cannot be moved gets HvOfferFor seconds before he is
                    // finished.
                    if (oc.lostAt < 0f) { oc.lostAt = now; continue; }
                    if (now - oc.lostAt < HvOfferFor) { continue; }
                    YardFinish(o, s, "shut inside behind door 5");
                    continue;
                }
                if (!locked)
                {
                    // A man is stuck when he is farther than HvFlyFirst and has neither made
                    // progress nor fired for HvOfferFor. He counts as last when, in the last
                    // phase, he is over 62 m away and 20 s have passed since the later of the
                    // phase start and his last move.
                    bool stuck = d > HvFlyFirst && now - oc.refAt > HvOfferFor && now - oc.firedAt > HvOfferFor;
                    bool last = _oyLast && d > 62f && now - Mathf.Max(_oyLastAt, oc.movedAt) > 20f;
                    if (!stuck && !last) { continue; }
                    if (o.state != "stand") { continue; }  // a man falling is not a man stuck
                    bool offSeen = SwingBystanders.HiddenFromView(o.anchor + Vector3.up * 8f);
                    // He is finished after three moves, or when he sits in view without progress
                    // for 40 s. Otherwise he is moved only if a point above him is hidden from
                    // view, so the move is not seen.
                    if (oc.moves >= 3 || (!offSeen && now - oc.refAt > 40f)) { YardFinish(o, s, oc.moves >= 3 ? "brought to him three times and still stuck" : "stuck in his view for 40 s"); continue; }
                    Vector3 spot;
                    if (offSeen && hidden < 2 && SwingArmyBodies.HiddenSpot(me, 15f, HvFlyFirst, out spot))
                    {
                        SwingArmyBodies.Move(o, spot, YawTo(spot, me));
                        oc.moves++;
                        oc.movedAt = now;
                        oc.refAt = now;
                        oc.refD = Flat(spot - me);
                        hidden++;
                        ArmyLog("stall guard: a stuck man brought to him (" + SwingArmy.UnitName(s.unit) + ", " + d.ToString("0") + " m off, " + (last && !stuck ? "one of the last" : "no nearer in 10 s") + ")");
                    }
                }
            }
            // Each pass also releases up to two waiting _oyRank men, and in the last phase every
            // waiting man.
            if (_oyRank >= 0 && YardWaitingIn(_oyRank) > 0) { SwingArmy.ManHidden(_oyRank, 2); }
            if (_oyLast && SwingArmy.Waiting > 0) { SwingArmy.ManAll(); }
        }

        /// <summary>
        /// Drops the clock, counts the man down as "lost", removes his body, then logs the new
        /// count left.
        /// </summary>
        private void YardFinish(SwingOpponent o, SwingArmy.Slot s, string why)
        {
            string unit = SwingArmy.UnitName(s.unit);
            _oyClock.Remove(s);
            SwingArmy.ManDown(o, "lost");
            SwingArmyBodies.Vanish(o);
            ArmyLog("stall guard: a lost man finished (" + unit + ": " + why + ") · " + SwingArmy.Left + " left");
        }

        /// <summary>
        /// Does nothing after failure. While SwingShark.Holding, no test runs and he counts as
        /// inside.
        /// </summary>
        private void YardBoundary(Vector3 me)
        {
            if (_oyFailed) { return; }
            if (!_oyBoundSaid)
            {
                _oyBoundSaid = true;
                ArmyLog("boundary · armed (from the first shot): out is " + 12f.ToString("0") + " m past the island's shore over the sea, " + YardOutDeck.ToString("0") + " m along the bridge, " + YardOutUp.ToString("0") + " m up");
            }
            string why = null;
            float by = 0f;
            if (!SwingShark.Holding)
            {
                if (me.y > SwingDam.ChamberFloorY + YardOutUp) { why = "too high"; by = me.y - SwingDam.ChamberFloorY; }
                else
                {
                    float x = me.x * U, z = me.z * U;
                    bool onBridge = SwingDam.OnBridge(x, z);
                    // Under the deck he is not on the deck; there he is tested as over the water.
                    bool aboveDeck = onBridge && SwingDam.SurfaceAt(x, z, out float dkY) && me.y > dkY / U - 2.5f;
                    // along is the flat distance along the deck direction from the island end.
                    float along = onBridge ? Vector3.Dot(Flatten(me - SwingDam.BridgeIslandEnd), _oyDeckDir) : 0f;
                    if (onBridge && along > YardOutDeck) { why = "along the bridge"; by = along; }
                    else if (!aboveDeck && !SwingDam.IsIsland(x, z) && SwingDam.ZoneOf(me) == null)
                    {
                        // The shore distance is refreshed at most every 0.25 s of real time; in
                        // between, the cached _oyShoreD is used.
                        if (Time.unscaledTime >= _oyShoreAt)
                        {
                            _oyShoreAt = Time.unscaledTime + 0.25f;
                            bool seaRoute = SwingDam.ShoreNear(me, out _, out float range);
                            // With no sea route and no finite range the distance is 0, which never
                            // counts as out.
                            _oyShoreD = seaRoute || range < float.MaxValue ? range : 0f;
                        }
                        if (_oyShoreD > 12f) { why = "over the water"; by = _oyShoreD; }
                    }
                    else { _oyShoreD = 0f; _oyShoreAt = 0f; }
                }
            }
            // Stepping back inside cancels the countdown completely, so the next exit starts again
            // from 4 s.
            if (why == null) { if (_oyOut) { _oyOut = false; _oyOutN = 0; ArmyLog("boundary · back inside"); } return; }
            if (!_oyOut)
            {
                _oyOut = true;
                _oyOutT = 0f;
                _oyOutN = 4;
                SwingSfx.Ui("crime_alert");
                ArmyLog("boundary · TURN BACK (" + why + ") · " + by.ToString("0") + " m " + (why == "too high" ? "over the plateau" : why == "along the bridge" ? "along the deck from the island's end" : "off the island's shore"));
            }
            if (Time.timeScale > 0f) { _oyOutT += Time.unscaledDeltaTime; }  // 4 s of real out of the fight: holding play never spends it
            // n is the whole seconds left. Example: _oyOutT 2.3 gives n 2. A gate tick plays on
            // each change, and the mission fails at 4.0 s.
            int n = 4 - (int)_oyOutT;
            if (n <= 0)
            {
                _oyFailed = true;
                _oyOut = false;
                _oyOutN = 0;
                ArmyLog("boundary · MISSION FAILED: he left the fight");
                SwingStoryGuide.MissionFailed("YOU LEFT THE FIGHT");
            }
            else if (n != _oyOutN) { _oyOutN = n; SwingSfx.Ui("gate"); }
        }

        /// <summary>
        /// Switches every live chopper that is circling over to Evade.
        /// </summary>
        private void YardEvade()
        {
            for (int i = 0; i < _choppers.Count; i++)
            {
                SwingStoryDamChopper ch = _choppers[i];
                if (ch != null && !ch.Down && ch.plan == SwingStoryDamChopper.Plan.Circle) { ch.plan = SwingStoryDamChopper.Plan.Evade; }
            }
        }

        private void YardChoppers(Vector3 me, float now)
        {
            // With _oyZero, live choppers that are circling or evading are sent to chase with no
            // focus and a top speed of YardOutDeck.
            if (_oyZero)
            {
                for (int i = 0; i < _choppers.Count; i++)
                {
                    SwingStoryDamChopper ch = _choppers[i];
                    if (ch == null || ch.Down || (ch.plan != SwingStoryDamChopper.Plan.Circle && ch.plan != SwingStoryDamChopper.Plan.Evade)) { continue; }
                    ch.focus = null;
                    ch.plan = SwingStoryDamChopper.Plan.Chase;
                    ch.topSpeed = YardOutDeck;
                }
                return;
            }
            YardEvade();
            if (_oyHeliWant <= 0) { return; }
            int live = 0;
            for (int i = 0; i < _choppers.Count; i++)
            {
                SwingStoryDamChopper ch = _choppers[i];
                if (ch != null && !ch.Down && ch.plan != SwingStoryDamChopper.Plan.Escape) { live++; }
            }
            // A replacement is scheduled 8 s ahead only when fewer than _oyHeliWant are live, none
            // is pending, and _oyHeliAt0 and _oyHeliAt1 are both negative.
            if (live < _oyHeliWant && _oyHeliDue < 0f && _oyHeliAt0 < 0f && _oyHeliAt1 < 0f) { _oyHeliDue = now + 8f; ArmyLog("helicopter · one down: another in 8 s"); }
            if (_oyHeliDue >= 0f && now >= _oyHeliDue)
            {
                _oyHeliDue = -1f;
                Choppers(_oyHeliWant, Villain, null);
                // The newly made choppers are switched out of circling right away.
                YardEvade();
                int nn = 0;
                for (int i = 0; i < _choppers.Count; i++) { if (_choppers[i] != null && !_choppers[i].Down) { nn++; } }
                ArmyLog("helicopter · a new one flies in (" + nn + " up)");
            }
            // Wreck cleanup runs once a second.
            if (now < _oyWreckAt) { return; }
            _oyWreckAt = now + 1f;
            int wrecks = 0;
            for (int i = 0; i < _choppers.Count; i++) { if (_choppers[i] != null && _choppers[i].Wrecked) { wrecks++; } }
            if (wrecks <= 2) { return; }
            // Two wrecks are kept: the first other wreck out of view is taken away; the pad's chopper stays.
            for (int i = 0; i < _choppers.Count; i++)
            {
                SwingStoryDamChopper ch = _choppers[i];
                if (ch != null && ch.Wrecked && ch != _padChopper && SwingBystanders.HiddenFromView(ch.Position * U))
                {
                    // At most one wreck is removed per pass; the loop breaks straight after
                    // RemoveAt because the list indices have shifted.
                    _choppers.RemoveAt(i);
                    ch.Release();
                    ArmyLog("helicopter · an old wreck taken away (two are kept)");
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the shut-door cycle. From idle, it asks for a shut once he and the camera are
        /// clear. While asked, it reopens if he comes back, or marks the shut done once the door is
        /// shut and turns the interior off. When done, it reopens and turns the interior on again
        /// if he goes back inside. Turning the option off resets all of this.
        /// </summary>
        private void YardShutInside(Vector3 me, float now)
        {
            if (_oyZero || !SwingDam.Built) { return; }
            if (!SwingArmyOptions.InsideShutNow)
            {
                if (_oyShutAsked || _oyShutDone) { _oyShutAsked = _oyShutDone = false; SwingDam.InsideOff(false); ArmyLog("the door is open again and the inside is on (the ARMY tab)"); }
                return;
            }
            Vector3 door = _oyDoor + Vector3.up * 1.4f;
            Vector3 dec = me + Vector3.up * 0.5f;
            bool insideIsh = SwingDam.InShutInside(dec) || SwingDam.OnSeaRoute(dec, true);
            if (_oyShutDone)
            {
                if (insideIsh)
                {
                    _oyShutAsked = _oyShutDone = false;
                    _oyShutWait = now + 1.5f;
                    SwingDam.InsideOff(false);
                    SwingDam.OpenBlastDoor(5, 0.5f);
                    ArmyLog("he is INSIDE with the door shut: it opens for him and the inside is on again; it shuts once he is out and clear");
                }
                else if (!SwingDam.InsideIsOff) { SwingDam.InsideOff(true); }
                return;
            }
            if (_oyShutAsked)
            {
                // 5.76 is 2.4², so this means within 2.4 m of the door point.
                if (insideIsh || (me - door).sqrMagnitude < 5.76f)
                {
                    _oyShutAsked = false;
                    _oyShutWait = now + 1.5f;
                    SwingDam.OpenBlastDoor(5, 0.5f);
                }
                else if (SwingDam.BlastDoorShut(5))
                {
                    _oyShutDone = true;
                    int left = YardShutMen();
                    SwingDam.InsideOff(true, out int renderers, out int lights, out int lit);
                    ArmyLog("the door is shut behind him: " + renderers + " interior renderers and " + lights + " interior lights off for the fight" + " (" + lit + " of the lights were lit; the beacons, the readers and the hall's fins are not stepped; the klaxon is kept)" + (left > 0 ? " · " + left + " of the corridors' men still in there put away" : ""));
                }
                return;
            }
            // Before asking for a shut he must be past _oyShutWait, outside the inside and the sea
            // route, and more than 4.5 m from the door point; otherwise the clear timer restarts.
            if (now < _oyShutWait || insideIsh || SwingDam.OnSeaRoute(dec, false) || (me - door).sqrMagnitude < 4.5f * 4.5f) { _oyClearAt = -1f; return; }
            Camera mainCam = Camera.main;
            if (mainCam != null)
            {
                Vector3 canvas = mainCam.transform.position;
                // The camera too must not be inside or within 1.5 m of the door point.
                if (SwingDam.InShutInside(canvas) || (canvas - door).sqrMagnitude < 1.5f * 1.5f) { _oyClearAt = -1f; return; }
            }
            if (_oyClearAt < 0f) { _oyClearAt = now; }
            // After 8 s of unbroken clearance, men inside within 6 m no longer hold the door; only
            // a man within 2.2 m of it still does.
            bool sweep = now - _oyClearAt >= 8f;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.state != SwingArmy.State.Real || !CorrUp(s.man)) { continue; }
                Vector3 p = CorrPelvis(s.man);
                float dd = Flat(p - _oyDoor);
                if (dd < 2.2f) { return; }
                if (!sweep && dd < 6f && SwingDam.InShutInside(p + Vector3.up)) { return; }
            }
            _oyShutAsked = true;
            _oyClearAt = -1f;
            SwingDam.CloseBlastDoor(5, 1f);
        }

        /// <summary>
        /// Removes uncounted, real, upright corridor men whose point 1 m above the pelvis is inside
        /// the shut area, and returns how many were removed.
        /// </summary>
        private int YardShutMen()
        {
            int n = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.counted || s.state != SwingArmy.State.Real || !CorrUp(s.man)) { continue; }
                if (!SwingDam.InShutInside(CorrPelvis(s.man) + Vector3.up)) { continue; }
                SwingArmyBodies.Vanish(s.man);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Repeating the same state does nothing. The flag and the log update even when the dam is
        /// not built, but the wall is applied only when it is.
        /// </summary>
        private void YardBridge(bool shut, string why)
        {
            if (shut == _oyBridge) { return; }
            _oyBridge = shut;
            if (SwingDam.Built) { SwingDam.BridgeShut(shut, 12f); }
            ArmyLog(shut ? "the bridge is shut for the fight (an invisible wall across the deck " + 12f.ToString("0") + " m out from the island's end and down both its sides, to over the arena's ceiling; " + why + ")" : "the bridge opens (" + why + ")");
        }
    }
}
