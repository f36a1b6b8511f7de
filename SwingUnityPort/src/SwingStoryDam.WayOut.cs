/*
 * Runs the "way out" story step: it stages a window scene and a two-man hallway, places the player
 * and camera at the hand-off, and advances both beats each frame until the player leaves through
 * door 8. TickWayOut is the per-frame driver; it stages on demand, then calls StepWall, StepPane,
 * StepWindow, StepHallway and StepTorches in that order until the hallway is sealed. The window
 * beat uses _owWin as a small state machine (0 waiting for a shot or timeout, 1 fading, 2 done),
 * and the hallway uses _ohState (0 idle, 1 active, 3 finished). Prompts are shown with Do and
 * removed with Undo by key, and the lambdas built while staging supply their marks and completion
 * tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        private void StandWindow()
        {
            // The look-at target is a lambda, so the watchers follow the player as he moves; with
            // no motor they look at the chamber centre instead.
            WindowMen();
            Func<Vector3> a = () =>
                _motor != null ? _motor.transform.position + Vector3.up * 1.4f : SwingDam.ChamberCentre;
            if (_winBlue != null)
            {
                _winBlue.keepHeight = true;
                _winBlue.LookAt(a);
            }
            foreach (SwingActor m in _winMen)
            {
                if (m == null)
                    continue;
                m.keepHeight = true;
                m.LookAt(a);
            }
            if (_winFill != null)
            {
                // The fill light is only ever raised, never lowered. _owFill0 keeps the result as
                // the base that StepWindow fades from.
                _winFill.intensity = Mathf.Max(_winFill.intensity, 3.2f);
                _winFill.range = Mathf.Max(_winFill.range, 9f);
                _owFill0 = _winFill.intensity;
            }
            // The wash is built once and only when the blue watcher exists, because its height is
            // taken from his feet.
            if (_owWash == null && _winBlue != null)
            {
                Vector3 outward = Flatten(SwingDam.ControlRoomWindowNormal);
                // A normal shorter than 0.1 becomes zero, so the wash then sits right at the
                // window point instead of 3 units back along a meaningless direction.
                outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.zero;
                GameObject wash = new GameObject("Window wash (way out)");
                wash.transform.SetParent(Set, false);
                _owWash = wash.AddComponent<Light>();
                _owWash.type = LightType.Point;
                _owWash.color = new Color(0.6f, 0.78f, 1f);
                _owWash.intensity = 3.5f;
                _owWash.range = TurbCarrySpeed;
                _owWash.shadows = LightShadows.None;
                Vector3 mouth = SwingDam.ControlRoomWindow - outward * 3f;
                mouth.y = _winBlue.Feet.y + YardShutAbort;
                wash.transform.position = mouth;
                // _owWash0 is the wash's starting intensity, which StepWindow scales down to zero.
                _owWash0 = _owWash.intensity;
            }
            // The boss marker floats 1.5 above the blue watcher only while the window beat is
            // unresolved (_owWin 0); after that it yields null, so the "shoot" prompt loses its
            // mark.
            _owBossMark = () =>
                _owWin == 0 && _winBlue != null ? _winBlue.Feet + Vector3.up * 1.5f : (Vector3?)null;
        }

        private void StandHallway()
        {
            // Clears the previous placement so a restage never keeps stale men or a stale unit id.
            _ohUnit = -1;
            _ohA = _ohB = null;
            _ohPlaced = 0;
            Vector3 centre = SwingDam.CoreDoor;
            float lift = centre.y;
            Vector3 inward;
            float depth = 13f;
            // When door 12 is found, the hallway runs from the core door towards it. Otherwise it
            // falls back to the core-to-chamber direction, and B stays at A's floor height.
            if (SwingDam.DoorWay(12, out Vector3 door12, out Vector3 port))
            {
                inward = Flatten(door12 - SwingDam.CoreDoor);
                float width = inward.magnitude;
                // A door closer than 0.5 flat units gives no usable direction, so the fallback
                // direction is used.
                inward = width > 0.5f ? inward / width : Flatten(SwingDam.CoreDoor - SwingDam.ChamberDoorAt).normalized;
                lift = door12.y;
                // Depth works out to width - 1.5, clamped to 2.5..13. For example, width 8 gives
                // 6.5, width 3 gives 2.5 and width 20 gives 13.
                depth = Mathf.Clamp(Mathf.Min(13f, width + 1f - 2.5f), 2.5f, 13f);
            }
            else
            {
                inward = Flatten(SwingDam.CoreDoor - SwingDam.ChamberDoorAt).normalized;
                OutLog("the hallway · door 12 was not found: B stands on A's floor");
            }
            // A stands one unit back from the core door; B's depth is measured from this shifted
            // point.
            centre -= inward * 1f;
            Vector3 bFoot = centre + inward * depth;
            bFoot.y = lift;
            float yaw = YawTo(centre + inward, centre);
            List<Vector3> feet = new List<Vector3> { centre, bFoot };
            _ohUnit = SwingArmy.AddUnit("hallway", SwingArmy.Kind.Foot, feet, yaw, false, false);
            SwingArmy.Man(_ohUnit, 2, true, true);
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            // Only real, manned slots of this unit count. The first such man found within 1 unit
            // of A's spot becomes A; any other becomes B.
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.unit != _ohUnit || s.state != SwingArmy.State.Real || s.man == null)
                    continue;
                if (_ohPlaced == 0 && (s.at - centre).sqrMagnitude < 1f)
                {
                    _ohA = s.man;
                }
                else
                {
                    _ohB = s.man;
                }
                _ohPlaced++;
            }
            // Unsubscribing first keeps a restage from attaching the fall handler twice.
            SwingArmy.Fell -= OnHallFell;
            SwingArmy.Fell += OnHallFell;
            // Fire is held only if at least one man was placed; an empty hallway never holds.
            _ohHolding = _ohPlaced > 0;
            _holdFire = _ohHolding;
            if (_ohPlaced > 0)
            {
                OutLog("the hallway · " + _ohPlaced + " of 2 men placed: A at " + centre.ToString("0.0") +
                    ", B at " + bFoot.ToString("0.0") + " (pinned, holding fire)");
            }
            else
            {
                OutLog("the hallway · 0 of 2 men placed (no body free): the hallway is empty, its lesson is not taught");
            }
            // These lambdas are reevaluated whenever the prompts poll them. The throw counts as
            // done only when the last held man is free of every web and is dead or ragdolled.
            _ohMark = () => HallChest(HallMarked());
            _ohOther = () => HallChest(HallOther());
            _ohLocked = () => _owLock != null && (HallIs(_owLock.Target) || HallIs(_owLock.HoverMan));
            _ohGrabbed = () => HallHeld() != null;
            _ohThrew = () => _ohThrown != null && SwingCombatWeb.HeldCountFor(_ohThrown) == 0 &&
                (_ohThrown.Dead || _ohThrown.state == "ragdoll");
        }

        private void HandOff(bool fromScene)
        {
            // start is where the camera is aimed from, so it must end at wherever the player
            // actually ends up.
            Vector3 start = _motor.transform.position;
            bool onWall = false;
            Vector3 wall = default;
            _owOnWall = false;
            if (fromScene)
            {
                onWall = SwingStoryHandoff.OnWall;
                wall = SwingStoryHandoff.WallPoint;
                // The wall note is used only if the cling succeeds; a failed cling falls through
                // to the floor mark.
                if (onWall && _motor.StoryCling(SwingStoryHandoff.WallPoint, SwingStoryHandoff.WallNormal))
                {
                    _owOnWall = true;
                    start = wall;
                    OutLog("hand-off · on the wall (cut C's note at " + wall.ToString("0.0") + ")");
                }
                else
                {
                    if (StartSpot(WayOut, out Vector3 spot, out float faced))
                    {
                        // If the floor mark is found but the move fails, the player stays where
                        // the scene left him and start is left unchanged.
                        if (!SwingFastTravel.ToSpot(_motor, spot, out string placed))
                        {
                            OutLog("hand-off · he could not be put on the floor mark (" + placed +
                                "): he starts where the scene left him");
                        }
                        else
                        {
                            _motor.FaceYaw(faced);
                            start = spot;
                        }
                    }
                    OutLog("hand-off · on the floor mark: " + (onWall ? "the cling failed" : "no note (cut A or B)"));
                }
                // The hand-off note is cleared so it is consumed exactly once.
                SwingStoryHandoff.Clear();
            }
            else
            {
                // Without a scene, the mark is used for the camera only when the player already
                // stands within 3 flat units of it. He is not moved.
                if (StartSpot(WayOut, out Vector3 marked, out float faced) && Flat(start - marked) < 3f)
                    start = marked;
                OutLog("hand-off · on the floor mark (a retry, the map or a save)");
            }
            SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null)
            {
                // On the wall the eye is the cling point itself; on the floor it is 1.5 up.
                Vector3 eye = start + Vector3.up * (_owOnWall ? 0f : 1.5f);
                Vector3 mouth = SwingDam.ControlRoomWindow - Vector3.up * 3f;
                // Pitch is the angle from the eye up to a point 3 below the window. The flat
                // distance is floored at 0.5 so standing under the window cannot give a
                // near-vertical look. For example, a rise of 3 over 6 flat gives about 26.6
                // degrees, which lies inside the -20..55 clamp.
                float pitch = Mathf.Atan2(mouth.y - eye.y, Mathf.Max(0.5f, Flat(mouth - eye))) *
                              Mathf.Rad2Deg;
                rig.SnapLook(YawTo(eye, mouth), Mathf.Clamp(pitch, -20f, 55f));
            }
            if (fromScene && onWall && _winBlue != null)
            {
                // The scene's shot is placed where the line from the wall point to the blue
                // watcher's chest meets the window's plane.
                Vector3 chest = _winBlue.Feet + Vector3.up * 1.62f;
                Vector3 normal = SwingDam.ControlRoomWindowNormal;
                Vector3 aim = chest - wall;
                float denom = Vector3.Dot(aim, normal);
                Vector3 glass = SwingDam.ControlRoomWindow;
                if (Mathf.Abs(denom) > 0.0001f)
                {
                    // u is the plane-crossing fraction along that line, clamped so the point stays
                    // between wall and chest. If the line runs parallel to the plane (denominator
                    // near zero), the window point itself is used.
                    float u = Mathf.Clamp01(Vector3.Dot(SwingDam.ControlRoomWindow - wall, normal) / denom);
                    glass = wall + aim * u;
                }
                Collider pane = SwingDam.ControlRoomPane;
                // Snapping onto the pane's collider keeps the crack on the actual glass.
                if (pane != null && pane.enabled)
                    glass = pane.ClosestPoint(glass);
                bool cracked = SwingDam.CrackPane(glass);
                OutLog("the glass · the scene's shot " + (cracked ? "is on it at " + glass.ToString("0.0") : "could not be drawn"));
            }
        }

        private void EnterWayOut()
        {
            try
            {
                // Staging is attempted here so that a retry, map jump or save load still gets a
                // staged scene.
                if (!_owStaged)
                    StageWayOut(fromScene: false);
                // If the hallway is already sealed, the step resumes in the turbine hall: the
                // window and hallway beats are skipped, and only the shot counters are reset.
                if (_owStaged && _ohSealed)
                {
                    _owT0 = Time.time;
                    _owHits = 0;
                    _owHitAt = -1f;
                    // The pane baseline starts at the dam's current hit count, so hits from before
                    // this step are not counted by StepPane.
                    _owPane = SwingDam.Built ? SwingDam.PaneHits : 0;
                    OutLog("beat 5 · the step begins in the turbine hall");
                    _oaMarker = !Did(OaGone);
                    EnterHall();
                    return;
                }
                _owT0 = Time.time;
                _owWin = 0;
                _ohState = 0;
                _owHits = 0;
                _owHitAt = -1f;
                _owPane = SwingDam.Built ? SwingDam.PaneHits : 0;
                if (!_owStaged || !FindHim())
                {
                    OutLog("beat 1 · nothing is staged (the dam is not built or he was not found)");
                    return;
                }
                bool climbing = _motor.Climbing;
                _owWasClimbing = climbing;
                _owCrawl = 0f;
                _owLast = _motor.transform.position;
                OutLog("beat 1 · the window (" + (climbing ? "on the wall" : "on the floor") + ")");
                Bark("dam_blue_advised", "Be advised — he's been exposed. His strength, his senses, his " +
                    "abilities... will be unpredictable.", WayOut, () => _owWin == 0);
                // The fallback prompts are used only when ArmsBegin declines. The wall prompts
                // appear only if he starts climbing, and "shoot" is shown in either case.
                if (!ArmsBegin(climbing))
                {
                    if (climbing)
                    {
                        // The crawl counts as done after more than 0.6 units of climbing movement
                        // gathered by StepWall.
                        Do("crawl", OutKeyStick, "CRAWL", mark: null, () => _owCrawl > 0.6f);
                        Do("letgo", OutKeyB, "JUMP OFF THE WALL", mark: null, () =>
                            _owWasClimbing && _motor != null && !_motor.Climbing);
                        Do("slam", OutKeySlam, "SLAM", mark: null, () => _motor != null && _motor.AirSlamActive);
                    }
                    Do("shoot", SwingPrompt.RT, "SHOOT AT HIM", _owBossMark, () => _owHits > 0);
                }
            }
            catch (Exception e)
            {
                Oops("the way out's start", e);
            }
        }

        /// <summary>
        /// Returns the step to run next: WayOut to stay, Yard once he is through door 8.
        /// </summary>
        private int TickWayOut(Vector3 me)
        {
            try
            {
                StepGive();
                // Until staging succeeds, each tick waits for the dam to be built and the player
                // to be found, then enters the step.
                if (!_owStaged)
                {
                    if (!SwingDam.Built || !FindHim())
                        return WayOut;
                    EnterWayOut();
                    if (!_owStaged)
                        return WayOut;
                }
                if (_motor == null)
                    return WayOut;
                HoldRival();
                StepArms();
                // Once the hallway is sealed, none of these run again; only the hall tick and the
                // exit check go on.
                if (!_ohSealed)
                {
                    SwingDam.OpenBlastDoor(3);
                    // _ohDoorAt records the first tick the chamber door reads as open. StepHallway
                    // times the 12 s hold from it.
                    if (_ohDoorAt < 0f && SwingDam.BlastDoorOpen(3))
                        _ohDoorAt = Time.time;
                    StepWall(me);
                    StepPane();
                    StepWindow();
                    StepHallway(me);
                    StepTorches();
                }
            }
            catch (Exception e)
            {
                Oops("the way out's tick", e);
            }
            // Each stage has its own try block, so an exception in one still lets the others run
            // this tick.
            try { TickHall(me); }
            catch (Exception e) { Oops("the hall's tick", e); }
            PreStageCorridors(me);
            try
            {
                if (HallEnds(me))
                {
                    ArmsMarkerDone("through door 8");
                    // StartOut is reset before handing over to the yard step.
                    StartOut = 0;
                    OutLog("the corridors · beat 9 · he is through door 8: step 32");
                    return Yard;
                }
            }
            catch (Exception e)
            {
                Oops("the hand to the corridors", e);
            }
            return WayOut;
        }

        private void StepWall(Vector3 me)
        {
            bool climbing = _motor.Climbing;
            if (climbing)
            {
                // Movements of 1 unit or more in one tick are ignored, so jumps and teleports do
                // not count as crawling. For example, steps of 0.25 pass 0.6 on the third tick.
                float moved = (me - _owLast).magnitude;
                if (_owWasClimbing && moved < 1f)
                    _owCrawl += moved;
            }
            else
            {
                // Leaving the wall withdraws the crawl prompt if it is still up.
                if (OgUp("crawl"))
                    Undo("crawl");
            }
            if (climbing)
                _owWasClimbing = true;
            _owLast = me;
        }

        private void StepPane()
        {
            int before = _owHits;
            int now = SwingDam.PaneHits;
            // Only increases of the dam's hit count are added. For example, a baseline of 2 and a
            // count of 4 add 2 hits.
            if (now > _owPane)
                _owHits += now - _owPane;
            _owPane = now;
            // The web system is looked up on the player first, then anywhere in the scene, and
            // cached once found.
            if (_owWebs == null)
                _owWebs = _motor != null ? _motor.GetComponent<SwingWebSystem>() : null;
            if (_owWebs == null)
                _owWebs = FindFirstObjectByType<SwingWebSystem>();
            if (_owWebs != null)
            {
                if (LineOnPane(_owWebs.leftHand, ref _owHandL))
                    _owHits++;
                if (LineOnPane(_owWebs.rightHand, ref _owHandR))
                    _owHits++;
            }
            // The first-hit time is stamped only on the transition from zero hits, so the window
            // waits 1.2 s after the earliest hit.
            if (before == 0 && _owHits > 0)
            {
                _owHitAt = Time.time;
                OutLog("lesson · his shot hit the glass");
            }
        }

        /// <summary>A line that has just anchored on the glass counts once and cracks it.</summary>
        private static bool LineOnPane(SwingWebSystem.HandState h, ref bool was)
        {
            bool on = h != null && h.attached;
            // was is updated on every call, so a hand counts only on the tick it goes from
            // unattached to attached. A line that attaches while the pane is missing is not
            // counted later.
            bool onRun = on && !was;
            was = on;
            if (!onRun)
                return false;
            Collider pane = SwingDam.ControlRoomPane;
            if (pane == null || !pane.enabled)
                return false;
            // The anchor must lie within 0.3 units (the square root of 0.09) of the pane.
            if ((pane.ClosestPoint(h.anchor) - h.anchor).sqrMagnitude > 0.09f)
                return false;
            SwingDam.CrackPane(h.anchor);
            return true;
        }

        private void StepWindow()
        {
            float now = Time.time;
            if (_owWin == 0)
            {
                // Beat 2 starts 1.2 s after the first hit or 8 s into the step, whichever comes
                // first, but not while an arms lesson is running.
                bool shot = _owHitAt >= 0f && now > _owHitAt + 1.2f;
                bool topped = now > _owT0 + 8f;
                if (!shot && !topped)
                    return;
                if (ArmsRunning)
                    return;
                _owWin = 1;
                _owEndAt = now;
                OutLog("beat 2 · he walks off (" + (shot ? "his shot" : "8 s") + ")");
                Undo("shoot");
                Vector3 back = Flatten(SwingDam.ControlRoomWindowNormal);
                // The watchers step back along the flattened window normal, or along world forward
                // if that normal is nearly vertical.
                back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.forward;
                foreach (SwingActor m in _winMen)
                {
                    if (m != null)
                        m.Walk(new List<Vector3> { m.Feet - back * 1.2f }, OgSurgeLen);
                }
                if (_winBlue != null)
                {
                    _winBlue.LookAway();
                    _winBlue.Walk(new List<Vector3> { _winBlue.Feet - back * 3.6f }, 1.2f);
                }
                if (_winFill != null)
                    _owFill0 = _winFill.intensity;
                return;
            }
            if (_owWin != 1)
                return;
            // k falls from 1 as Smooth of the fraction of 1.5 s rises. At 0.75 s the fraction is
            // 0.5.
            float k = 1f - Smooth((now - _owEndAt) / 1.5f);
            if (_winFill != null)
                _winFill.intensity = _owFill0 * k;
            if (_owWash != null)
                _owWash.intensity = _owWash0 * k;
            // The window is struck 3 s after the walk-off, after the 1.5 s fade has finished.
            if (now - _owEndAt < 3f)
                return;
            StrikeWindow();
            if (_owWash != null)
            {
                Destroy(_owWash.gameObject);
                _owWash = null;
            }
            SwingDam.ControlGlassClear(false);
            // State 2 ends the window beat; StepWindow then does nothing.
            _owWin = 2;
        }

        private static bool HallUp(SwingOpponent o) =>
            o != null && !o.Dead && !o.populationDisabled && !o.corpseRemoved && SwingArmy.SlotOf(o) != null;

        private bool HallIs(SwingOpponent o) => o != null && (o == _ohA || o == _ohB);

        /// <summary>
        /// A is preferred; B is marked only when A is not up.
        /// </summary>
        private SwingOpponent HallMarked()
            => HallUp(_ohA) ? _ohA : HallUp(_ohB) ? _ohB : (SwingOpponent)null;

        private SwingOpponent HallOther()
        {
            SwingOpponent held = HallHeld();
            if (held == null)
                return null;
            SwingOpponent other = held == _ohA ? _ohB : _ohA;
            return HallUp(other) ? other : (SwingOpponent)null;
        }

        private SwingOpponent HallHeld()
            => _ohA != null && SwingCombatWeb.HeldCountFor(_ohA) > 0 ? _ohA :
               _ohB != null && SwingCombatWeb.HeldCountFor(_ohB) > 0 ? _ohB : (SwingOpponent)null;

        private static Vector3? HallChest(SwingOpponent o)
            => o != null && o.N != null && !o.populationDisabled ? o.N[1].pos / U : (Vector3?)null;

        private void OnHallFell(SwingArmy.Slot s, string cause)
        {
            // Falls from other units are ignored. Any man here that is not A, including a null
            // one, is logged as B.
            if (s == null || s.unit != _ohUnit)
                return;
            OutLog("the hallway · man " + (s.man != null && s.man == _ohA ? "A" : "B") + " down (" + cause + ")");
        }

        private void EndHallHold(string why)
        {
            // The hold is released only once; later calls do nothing.
            if (!_ohHolding)
                return;
            _ohHolding = false;
            SwingArmy.Hold(_ohUnit, false);
            _holdFire = false;
            OutLog("the hallway · they stop holding their fire (" + why + ")");
        }

        private void StepHallway(Vector3 me)
        {
            float now = Time.time;
            // Once finished, the hallway only keeps the slow-motion released.
            if (_ohState == 3)
            {
                StepSlow(null);
                return;
            }
            SwingOpponent held = HallHeld();
            bool a = HallUp(_ohA);
            bool b = HallUp(_ohB);
            // The hallway wakes when the window beat has moved on, the chamber door is at least
            // 35% open, and the player is within 12 flat units of the chamber door or in
            // corridorC.
            if (_ohState == 0 && _owWin >= 1 && SwingDam.BlastDoorOpenness(3) >= 0.35f)
            {
                if (Flat(me - SwingDam.ChamberDoorAt) < 12f || SwingDam.ZoneOf(me) == "corridorC")
                {
                    _ohState = 1;
                    _ohAt = now;
                    // The auto-target help may fire 8 s after the hallway wakes.
                    _ohHelpAt = now + 8f;
                    OutLog("beat 3 · the hallway: two men, torches on him, holding fire");
                    SwingArmy.EnterRoom("corridorC");
                    if (_ohPlaced > 0)
                    {
                        // The bark is conditioned on _holdFire, which only stays set while the men
                        // hold fire.
                        Bark("dam_blue_breathing", "Nets and tasers. I want him breathing.", WayOut,
                            () => _holdFire);
                    }
                }
            }
            if (_ohHolding)
            {
                if (held != null)
                {
                    EndHallHold("one is grabbed");
                }
                else if (_ohPlaced > 0 && ((!a && _ohA != null) || (!b && _ohB != null)))
                {
                    EndHallHold("one is down");
                }
                else if (!ArmsRunning && _ohDoorAt >= 0f && now > _ohDoorAt + 12f &&
                    (_ohState != 1 || now > _ohAt + YardBridgeNear))
                {
                    EndHallHold("12 s");
                }
            }
            if (held != null)
            {
                _ohThrown = held;
                // The grab time is stamped only on the first tick of a hold, in unscaled time, so
                // the 3 s slow lasts 3 real seconds whatever the time scale.
                if (!_ohHeldWas)
                    _ohGrabAt = Time.unscaledTime;
            }
            _ohHeldWas = held != null;
            StepSlow(held);
            // An empty hallway closes only after it has woken (state 1); before that it waits for
            // the player to arrive.
            if (!a && !b && (_ohPlaced > 0 || _ohState == 1))
            {
                _ohState = 3;
                EndHallHold("both are down");
                _holdFire = false;
                HallPromptsDown();
                StepSlow(null);
                if (_ohPlaced > 0)
                {
                    OutLog("beat 4 · both down");
                    if (!_ohWheel)
                    {
                        _ohWheel = true;
                        WheelLine("SWING");
                    }
                }
                else
                {
                    OutLog("beat 4 · the hallway is empty (no man was placed)");
                }
                return;
            }
            // If the thrown man dies after being released, the wheel line is shown once, the same
            // as when both fall.
            if (!_ohWheel && _ohThrown != null && held == null && _ohThrown.Dead)
            {
                _ohWheel = true;
                WheelLine("SWING");
            }
            // While the hall is on and he is in the hall zone, the hallway prompts are taken down
            // once and left down.
            if (HallOn && SwingDam.ZoneOf(me) == "hall")
            {
                if (!_ohAway)
                {
                    _ohAway = true;
                    HallPromptsDown();
                }
                return;
            }
            _ohAway = false;
            if (_ohState != 1)
                return;
            SwingOpponent target = HallMarked();
            if (target == null)
            {
                HallPromptsDown();
                return;
            }
            // With webs off, the only prompt is to pick SWING on the wheel. It has no completion
            // test, so it stays until webs are enabled.
            if (!SwingAbilityWheel.WebsEnabled)
            {
                Undo("target");
                Undo("grab");
                Undo("throw");
                SwingCombatWeb.StoryMark = null;
                Do("pick", WheelKey, "HOLD  ·  PICK SWING", mark: null, null);
                return;
            }
            Undo("pick");
            if (_owLock == null)
                _owLock = _motor != null ? _motor.GetComponent<SwingLockOn>() : null;
            if (_owLock == null)
                _owLock = FindFirstObjectByType<SwingLockOn>();
            // The targeting lesson counts as passed if it was done, or if it was skipped because
            // he grabbed first.
            bool locked = Did("target") || _ohSkipTarget;
            if (!locked)
            {
                if (held != null)
                {
                    Undo("target");
                    _ohSkipTarget = true;
                    locked = true;
                }
                else
                {
                    Do("target", OutKeyLS, "CLICK  ·  TARGET HIM", _ohMark, _ohLocked);
                }
            }
            // The help only runs when nothing is targeted or hovered among A and B. A failed lock
            // retries every second and logs a reason only when the reason changes.
            if (!locked && !_ohHelped && held == null && now > _ohHelpAt && _owLock != null &&
                !HallIs(_owLock.Target) && !HallIs(_owLock.HoverMan))
            {
                if (_owLock.StoryLock(target))
                {
                    _ohHelped = true;
                    OutLog("lesson · targeted for her after 8 s");
                }
                else
                {
                    _ohHelpAt = now + 1f;
                    string why = HallNoLockWhy(target, me);
                    if (why != _ohWhy)
                    {
                        _ohWhy = why;
                        OutLog("lesson · could not target for her: " + why);
                    }
                }
            }
            if (locked && held == null)
            {
                if (!Did("grab"))
                    Do("grab", SwingPrompt.RT, "HOLD  ·  GRAB HIM", _ohMark, _ohGrabbed);
                SwingCombatWeb.StoryMark = target;
                // A snap angle of 0 or less from the army rules falls back to 20 degrees.
                SwingCombatWeb.StoryMarkDeg = SwingArmyRules.SnapDeg > 0f ? SwingArmyRules.SnapDeg : 20f;
            }
            else
            {
                SwingCombatWeb.StoryMark = null;
            }
            if (held != null)
            {
                if (!Did("throw"))
                    Do("throw", SwingPrompt.RT, "LET GO  ·  THROW HIM", _ohOther, _ohThrew);
            }
            else if (OgUp("throw") && !_ohThrew())
            {
                Undo("throw");
            }
        }

        private string HallNoLockWhy(SwingOpponent o, Vector3 me)
        {
            // The checks run in order, and the first that matches gives the reason.
            try
            {
                if (o == null || o.Dead || o.populationDisabled || o.corpseRemoved)
                    return "he is down, or out of the world";
                if (_owLock.HoverBare || _owLock.HoverLocked)
                    return "the hover holds the lock";
                if (_owLock.HasPoint)
                    return "a point holds the lock";
                if (_owLock.input == null && _owLock.GetComponent<SwingInput>() == null)
                    return "the lock has no input";
                if (_owLock.director != null && !_owLock.director.enemiesEnabled)
                    return "enemies are OFF (the director is skipping every man)";
                // The distance is flat and divided by U, while the reach test multiplies it back
                // by U against 372. The log reports both values divided by U.
                float dist = Flat(o.anchor / U - me);
                if (dist * U >= 372f)
                    return "past the lock's reach (" + dist.ToString("0") + " m, it lets go at " +
                        (372f / U).ToString("0") + " m)";
                return "his chest cannot be found (hidden, or shot away) at " + dist.ToString("0") + " m";
            }
            catch (Exception e)
            {
                Oops("the hallway's why", e);
                return "unknown";
            }
        }

        private void HallPromptsDown()
        {
            // Removes every hallway prompt and the web's story mark together, so no mark is left
            // pointing at a man.
            Undo("target");
            Undo("grab");
            Undo("throw");
            Undo("pick");
            SwingCombatWeb.StoryMark = null;
        }

        /// <summary>True once the hallway is done with: both men down, or sealed.</summary>
        private bool HallwayDown => _ohState == 3;

        private void SealHallway()
        {
            try
            {
                // Sealing runs once; _ohSealed also makes TickWayOut stop the way-out steps and
                // makes EnterWayOut resume in the hall.
                if (_ohSealed)
                    return;
                _ohSealed = true;
                HallPromptsDown();
                Undo("crawl");
                Undo("letgo");
                Undo("slam");
                Undo("shoot");
                Undo("armleft");
                Undo("armright");
                StepSlow(null);
                if (_ohTorchA != null)
                    Destroy(_ohTorchA.gameObject);
                if (_ohTorchB != null)
                    Destroy(_ohTorchB.gameObject);
                _ohTorchA = _ohTorchB = null;
                // If the window beat never reached state 2, it is finished here the same way
                // StepWindow finishes it.
                if (_owWin != 2)
                {
                    StrikeWindow();
                    if (_owWash != null)
                    {
                        Destroy(_owWash.gameObject);
                        _owWash = null;
                    }
                    if (SwingDam.Built)
                        SwingDam.ControlGlassClear(false);
                    _owWin = 2;
                }
                // The unit id is -1 when no unit was added, so there is nothing to dismiss.
                if (_ohUnit >= 0)
                    SwingArmy.Dismiss(_ohUnit);
                _ohThrown = null;
                _ohA = _ohB = null;
                _ohState = 3;
                _ohHolding = false;
                if (SwingDam.Built)
                    SwingDam.CloseBlastDoor(3);
                OutLog("the hallway · sealed behind him: its men are gone, the chamber door shut");
            }
            catch (Exception e)
            {
                Oops("the hallway's sealing", e);
            }
        }

        /// <summary>
        /// Slow the world for a moment after a man is grabbed. Released when the hand lets go,
        /// the time is up, the card rides up, or the menu or the settings opens.
        /// </summary>
        private void StepSlow(SwingOpponent held)
        {
            // Slow-motion is not applied while the sense is paused or the menu or settings is
            // open.
            bool noted = SwingSpiderSense.Paused || (_input != null && (_input.MenuOpen || _input.SettingsOpen));
            if (held != null && Time.unscaledTime - _ohGrabAt < 3f && _card == null && !noted)
            {
                SwingSpiderSense.Override = 0.35f;
                _ohSlow = true;
            }
            else if (_ohSlow)
            {
                // When a card is up, the override is left alone and only the local flag is
                // cleared.
                if (_card == null)
                    SwingSpiderSense.Override = -1f;
                _ohSlow = false;
            }
        }

        private void StepTorches()
        {
            // Torches show once the chamber door is more than 10% open.
            bool open = SwingDam.BlastDoorOpenness(3) > 0.1f;
            Torch(ref _ohTorchA, _ohA, open, "A");
            Torch(ref _ohTorchB, _ohB, open, "B");
        }

        private void Torch(ref Light l, SwingOpponent o, bool open, string who)
        {
            // A torch is kept only for an up man who is standing or recovering and is not held by
            // any web; otherwise it is destroyed.
            bool wanted = open && _ohState != 3 && HallUp(o) &&
                (o.state == "stand" || o.state == "recover") && SwingCombatWeb.HeldCountFor(o) == 0;
            Vector3? chest = wanted ? HallChest(o) : null;
            if (!wanted || chest == null)
            {
                if (l != null)
                {
                    Destroy(l.gameObject);
                    l = null;
                }
                return;
            }
            // Each torch is built once, under Set, and then only moved and turned.
            if (l == null)
            {
                GameObject go = new GameObject("Torch " + who + " (way out)");
                go.transform.SetParent(Set, false);
                l = go.AddComponent<Light>();
                l.type = LightType.Spot;
                l.color = new Color(0.86f, 0.93f, 1f);
                l.intensity = 2.2f;
                l.range = YardBridgeNear;
                l.spotAngle = 28f;
                l.shadows = LightShadows.None;
            }
            Vector3 face = Flatten(o.forward);
            face = face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward;
            // The torch sits 0.45 ahead of the man's chest along his flattened facing and points
            // at the player, 1.2 above his position.
            Vector3 at = chest.Value + face * 0.45f;
            Vector3 aim = _motor.transform.position + Vector3.up * 1.2f - at;
            l.transform.position = at;
            // The rotation is left unchanged when the torch is nearly at the aim point, since a
            // zero direction has no rotation.
            if (aim.sqrMagnitude > 0.01f)
                l.transform.rotation = Quaternion.LookRotation(aim);
        }

        /// <summary>Keeps the rival switched off while he is held, noting that he was on.</summary>
        private void HoldRival()
        {
            // Nothing happens unless the rival is flagged as held and exists.
            if (!_owRivalHeld || _owRival == null)
                return;
            if (_owRival.rivalEnabled)
            {
                _owRivalWas = true;
                _owRival.rivalEnabled = false;
            }
        }

        private string LineWayOut(Vector3 me)
        {
            try
            {
                // While the hall runs, its own line takes over. Otherwise the line is "GET OUT"
                // once the window beat has moved on, and nothing before that or on an exception.
                if (HallOn)
                    return LineHall(me);
                bool shot = _owStaged && _owWin >= 1;
                return shot ? "GET OUT" : null;
            }
            catch (Exception e)
            {
                Oops("the way out's line", e);
                return null;
            }
        }
    }
}
