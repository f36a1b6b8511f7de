/*
 * Runs the dam's turbine hall, where the player must cross a gap over shark water by putting a web
 * line on a block and swinging or being carried to the east deck. Per-frame helpers (TurbPrompts,
 * TurbLesson, TurbWater) read the motor, web hands and army slots and update the shared _ot fields
 * that drive the prompts and markers. TurbCarry writes a waypoint path that FixedHall follows each
 * physics step until TurbEndCarry. Falling in the water starts a shark attack, and its end in
 * TurbDone counts a take and puts the player back at the west bay. StrikeHall returns every hall
 * field to its starting value.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Interactions;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        /// <summary>
        /// Handles the shark taking an opponent. If the opponent's slot is in the hall's unit, the
        /// log gives its index from _otFirst; for example, slot id 7 with _otFirst 5 logs "man 2".
        /// Blood is spawned only when the pelvis, moved down to the water height, lies inside the
        /// hall pit.
        /// </summary>
        private void TurbTook(SwingOpponent o)
        {
            try
            {
                if (!_otStaged || !SwingDam.Built) { return; }
                SwingArmy.Slot slot = o != null ? SwingArmy.SlotOf(o) : null;
                bool held = slot != null && slot.unit == _otUnit;
                OutLog("the hall · the shark took a body" + (held ? " (man " + (slot.id - _otFirst) + ")" : ""));
                SwingDam.HallFinsUnder(4f);
                if (o != null)
                {
                    Vector3 at = TurbPelvis(o);
                    // Blood is placed on the water surface, not at the body's own height.
                    at.y = SwingDam.HallWaterY;
                    if (SwingDam.InHallPit(at)) { SwingDam.HallBlood(at); }
                }
            }
            catch (Exception ex) { Oops("the hall's body taken", ex); }
        }

        /// <summary>
        /// Runs for each fallen army slot but only logs men of the hall's unit; a negative _otUnit
        /// means no unit is set, so nothing is logged.
        /// </summary>
        private void OnTurbFell(SwingArmy.Slot s, string cause)
        {
            try
            {
                if (s == null || s.unit != _otUnit || _otUnit < 0) { return; }
                int i = s.id - _otFirst;
                // A man reported as "other" or "hit" whose pelvis is in the hall water is logged
                // as a shark kill.
                if ((cause == "other" || cause == "hit")
                    && s.man != null && SwingDam.Built && TurbInWater(TurbPelvis(s.man)))
                {
                    cause = "shark";
                }
                OutLog(string.Format("the hall · man {0} down ({1}) at {2} · {3} of {4} left",
                    i, cause, TurbPost(i), SwingArmy.LeftIn(_otUnit), _otCount));
            }
            catch (Exception ex) { Oops("the hall's man down", ex); }
        }

        /// <summary>
        /// Drives the hall's prompts. With webs disabled, only the hold-to-pick-swing prompt shows,
        /// and only until the gap is crossed. With webs enabled, it runs the target, pull-down and
        /// throw chain on the nearest hall man.
        /// </summary>
        private void TurbPrompts(Vector3 me, float now, bool inHall)
        {
            if (!inHall) { return; }
            if (!SwingAbilityWheel.WebsEnabled)
            {
                if (OgUp("target")) { Undo("target"); }
                if (OgUp("swing")) { Undo("swing"); }
                if (!_otAcross) { Do("pick", WheelKey, "HOLD  ·  PICK SWING", null, null); }
                else if (OgUp("pick")) { Undo("pick"); }
                return;
            }
            if (OgUp("pick")) { Undo("pick"); }
            if (OgUp("target")) { Undo("target"); }
            // The chain is cleared when no man is near, after crossing, during a carry, or while a
            // line is on the block, so the man prompts never compete with the swing.
            if (_otNear == null || _otAcross || _otCarry || TurbOnBlock()) { TurbChainDown(); return; }
            if (_otLock == null) { _otLock = _motor.GetComponent<SwingLockOn>(); }
            // If the motor has no lock-on component, the first one in the scene is used.
            if (_otLock == null) { _otLock = UnityEngine.Object.FindFirstObjectByType<SwingLockOn>(); }
            SwingOpponent held = TurbHeld();
            bool aimed = _otLocked();
            if (held != null)
            {
                // While a man is held, only the throw prompt shows, and the combat web mark is
                // cleared.
                Undo("htarget"); Undo("hgrab");
                _otThrown = held;
                Do("hthrow", SwingPrompt.RT, "LET GO  ·  THROW HIM", null, _otThrewF);
                SwingCombatWeb.StoryMark = null;
            }
            else
            {
                // The throw prompt stays up as long as _otThrewF reports true, so it can finish
                // after the hold ends.
                if (OgUp("hthrow") && !_otThrewF()) { Undo("hthrow"); }
                if (!aimed)
                {
                    Undo("hgrab");
                    // _otAimedAt records the first frame without a lock. It is reset to -1 once a
                    // lock is made.
                    if (_otAimedAt < 0f) { _otAimedAt = now; }
                    Do("htarget", OutKeyLS, "CLICK  ·  TARGET HIM UP THERE", _otManMark, _otLocked);
                    // After 6 s without a lock, and only if the target prompt was never done, the
                    // lock is made for the player once. If StoryLock fails, moving the start to
                    // now-5 retries 1 s later; for example, a failure at 20 s sets the start to
                    // 15, and the next try comes just after 21 s.
                    if (!_otHelped && !Did("htarget") && now - _otAimedAt > 6f
                        && _otLock != null)
                    {
                        if (_otLock.StoryLock(_otNear)) { _otHelped = true; OutLog("the hall · lesson · targeted for her after 6 s"); }
                        else { _otAimedAt = now - 5f; }
                    }
                }
                else
                {
                    _otAimedAt = -1f;
                    Do("hgrab", SwingPrompt.RT, "HOLD  ·  PULL HIM DOWN", _otManMark, _otGrabbedF);
                }
                // Marks the near man for the combat web, with HvFlyFirst passed as the marker
                // angle.
                SwingCombatWeb.StoryMark = _otNear;
                SwingCombatWeb.StoryMarkDeg = HvFlyFirst;
            }
        }

        /// <summary>
        /// Removes the man prompts and keeps the throw prompt only while _otThrewF still reports
        /// true. The combat web mark is cleared only when TurbMine says it belongs to this hall, so
        /// another stage's mark is left alone.
        /// </summary>
        private void TurbChainDown()
        {
            if (OgUp("htarget")) { Undo("htarget"); }
            if (OgUp("hgrab")) { Undo("hgrab"); }
            if (OgUp("hthrow"))
            {
                if (_otThrewF == null || !_otThrewF()) { Undo("hthrow"); }
            }
            if (SwingCombatWeb.StoryMark != null && TurbMine(SwingCombatWeb.StoryMark))
            {
                SwingCombatWeb.StoryMark = null;
            }
            _otAimedAt = -1f;
        }

        /// <summary>
        /// Returns the first man of the hall's unit that has at least one web hold on him, or null
        /// when no unit is set or none is held.
        /// </summary>
        private SwingOpponent TurbHeld()
        {
            if (_otUnit < 0) { return null; }
            var all = SwingArmy.Slots;
            for (int i = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s.unit == _otUnit && s.man != null && SwingCombatWeb.HeldCountFor(s.man) > 0)
                {
                    return s.man;
                }
            }
            return null;
        }

        /// <summary>
        /// True when either web hand is attached within 1.6 m of the hall block. Squared distances
        /// are compared, so r is 2.56. Returns false while no web system is found.
        /// </summary>
        private bool TurbOnBlock()
        {
            if (_otWebs == null) { _otWebs = _motor.GetComponent<SwingWebSystem>(); }
            if (_otWebs == null) { return false; }
            Vector3 b = SwingDam.HallBlock;
            float r = 1.6f * 1.6f;
            var l = _otWebs.leftHand; var r2 = _otWebs.rightHand;
            return (l != null && l.attached && (l.anchor - b).sqrMagnitude < r) ||
                   (r2 != null && r2.attached && (r2.anchor - b).sqrMagnitude < r);
        }

        /// <summary>
        /// At the west end means within 1 m of its height and, by Flat, less than reach away from
        /// it on the level.
        /// </summary>
        private bool TurbAtEnd(Vector3 me, float reach)
        {
            Vector3 e = SwingDam.HallWestEnd;
            return Mathf.Abs(me.y - e.y) < 1f && Flat(me - e) < reach;
        }

        /// <summary>
        /// On the west bay means more than 3 m below the west end, more than 19 m west of the
        /// hall's midpoint along _otEast, and in the zone "hall". For example, with the midpoint at
        /// x 0 and _otEast pointing right, x -20 gives a dot of -20 and passes.
        /// </summary>
        private bool TurbOnWestBay(Vector3 me)
        {
            Vector3 e = SwingDam.HallWestEnd;
            Vector3 mid = (e + SwingDam.HallEastEnd) * 0.5f;
            return me.y < e.y - 3f && Vector3.Dot(Flatten(me - mid), _otEast) < -19f
                   && SwingDam.ZoneOf(me) == "hall";
        }

        /// <summary>
        /// The swing lesson, run each frame. It marks the block as the web anchor, shows the swing
        /// prompts, counts jump pumps from the west bay, raises the LET GO hint, and starts
        /// carries. Crossing or carrying switches all of it off.
        /// </summary>
        private void TurbLesson(Vector3 me, float now)
        {
            if (_otAcross || _otCarry) { _otLesson = false; _otLetGo = false; SwingWebSystem.StoryAnchor = null; return; }
            bool grabbed = TurbOnBlock();
            bool webs = SwingAbilityWheel.WebsEnabled;
            bool fromBay = webs && _motor.Grounded && TurbOnWestBay(me);
            // Any frame grounded at the west end, on the block, or grounded on the west bay renews
            // _otLessonAt. The lesson then stays on for 0.6 s; a last qualifying frame at 10.0 s
            // keeps it until 10.6 s.
            if (webs && ((_motor.Grounded && TurbAtEnd(me, 4f)) || grabbed || fromBay)) { _otLessonAt = now; }
            bool lesson = webs && now - _otLessonAt < 0.6f;
            if (lesson)
            {
                // The catch angle is 60° from the bay, YardOutDeck after two takes, and 20°
                // otherwise.
                float deg = fromBay ? 60f : _otTakes >= 2 ? YardOutDeck : 20f;
                if (fromBay && !_otBaySaid)
                {
                    _otBaySaid = true;
                    OutLog("the hall · after three takes: the block is marked from the west bay too (catch 60°), a line on it carries her from there");
                }
                if (!_otLessonSaid)
                {
                    _otLessonSaid = true;
                    OutLog("the hall · beat 7 · the swing lesson: the block is marked (catch " + deg.ToString("0") + "°)");
                }
                bool kicked = _otNear != null && !Did("hthrow");
                string key = ArmFor(SwingDam.HallBlock, out string what);
                // Away from the end, or from the bay, the "bayswing" prompt is used and is kept
                // while grabbed. At the end, "swing" shows until it is done once, and after that
                // never again.
                if (fromBay || !TurbAtEnd(me, 4f))
                {
                    if (!kicked || grabbed) { Do("bayswing", key, "HOLD  ·  SWING ACROSS  ·  " + what, _otBlock, _otIsAcross); }
                }
                else if (!_otSwingDid)
                {
                    if (Did("swing")) { _otSwingDid = true; }
                    else { Do("swing", key, "HOLD  ·  SWING ACROSS  ·  " + what, _otBlock, _otIsAcross); }
                }
                SwingWebSystem.StoryAnchor = _otBlock;
                SwingWebSystem.StoryAnchorDeg = deg;
            }
            else
            {
                if (_otLesson && OgUp("swing")) { Undo("swing"); }
                // Outside the lesson, "bayswing" is only removed once no line is on the block.
                if (OgUp("bayswing") && !grabbed) { Undo("bayswing"); }
                SwingWebSystem.StoryAnchor = null;
            }
            _otLesson = lesson;
            if (_otInput == null && _motor != null) { _otInput = _motor.GetComponent<SwingInput>(); }
            bool jump = _otInput != null && _otInput.JumpPressed;
            // On the first frame of a grab, it records whether the grab came from the bay: on the
            // bay itself, or airborne more than 2 m below the west end. Pumps also restart at
            // zero.
            if (grabbed && !_otBlockWas)
            {
                _otFromBay = TurbOnWestBay(me)
                             || (!_motor.Grounded && me.y < SwingDam.HallWestEnd.y - 2f);
                _otPumps = 0;
            }
            if (!grabbed) { _otPumps = 0; if (OgUp("pump")) { Undo("pump"); } }
            if (grabbed && !_motor.Grounded)
            {
                // Only a jump press that was not held the frame before counts, so holding jump
                // adds one pump. _otJumpWas is updated below for the next frame.
                if (jump && !_otJumpWas) { _otPumps++; }
                if (_otFromBay) { Do("pump", SwingPrompt.Jump, "TAP TAP TAP  ·  SWING HARDER", null, _otPumpedF); }
                // Three counted taps after a bay grab start the bay carry path.
                if (_otFromBay && _otPumps >= 3 && !_otCarry && !_otAcross)
                {
                    TurbCarry(me, "pumped across from the west bay (" + _otPumps + " taps)", true);
                }
            }
            _otJumpWas = jump;
            // LET GO shows while grabbed and airborne above the east end's height, and no more
            // than 0.5 m west of the east end along _otEast.
            bool letgo = grabbed && !_motor.Grounded
                         && me.y > SwingDam.HallEastEnd.y
                         && Vector3.Dot(Flatten(me - SwingDam.HallEastEnd), _otEast) > -0.5f;
            if (letgo && !_otLetGoSaid)
            {
                _otLetGoSaid = true;
                OutLog("the hall · the swing · LET GO! shown");
            }
            // Clearing this once the line is off lets the next grab log the hint again.
            if (!grabbed) { _otLetGoSaid = false; }
            _otLetGo = letgo;
            Vector3 mid2 = (SwingDam.HallWestEnd + SwingDam.HallEastEnd) * 0.5f;
            // along is the distance east of the midpoint between both ends.
            float along = Vector3.Dot(Flatten(me - mid2), _otEast);
            // Falling or near the top of the arc (vertical speed below 0.5) between 3 and 7.3 m
            // east of the midpoint, and not more than 3 m below the east end, the line sets the
            // player down on the east deck.
            if (grabbed && !_motor.Grounded && _motor.Velocity.y < 0.5f
                && along > 3f && along < 7.3f
                && me.y > SwingDam.HallEastEnd.y - 3f)
            {
                TurbCarry(me, "the line sets him down on the east deck");
            }
            // After three takes, the first frame of a grab carries the player across, either from
            // near the west end's height or from the bay.
            if (grabbed && !_otBlockWas && _otTakes >= 3
                && !_motor.Grounded && me.y > SwingDam.HallWestEnd.y - 1.5f && along < 7f)
            {
                TurbCarry(me, "carried across after three takes");
            }
            else if (grabbed && !_otBlockWas && _otTakes >= 3
                     && !_motor.Grounded && TurbOnWestBay(me))
            {
                TurbCarry(me, "carried across after three takes, from the west bay", true);
            }
            _otBlockWas = grabbed;
        }

        /// <summary>
        /// Returns the extra kick for a line fired at an anchor, or 0. Only anchors within 1.6 m of
        /// the hall block count. After three takes, the line carries the player instead and the
        /// kick is 0. Otherwise 0.6 is returned only from the west end (within 3 m) or the west
        /// bay.
        /// </summary>
        private float TurbKick(Vector3 anchor)
        {
            try
            {
                if (!_otStaged || !_otOn || _otAcross || _otCarry
                    || _motor == null || !SwingDam.Built) { return 0f; }
                if ((anchor - SwingDam.HallBlock).sqrMagnitude > 1.6f * 1.6f) { return 0f; }
                Vector3 me = _motor.transform.position;
                if (_otTakes >= 3)
                {
                    if (TurbAtEnd(me, YardShutClear))
                    {
                        TurbCarry(me, "carried across after three takes");
                    }
                    else if (TurbOnWestBay(me))
                    {
                        TurbCarry(me, "carried across after three takes, from the west bay", true);
                    }
                    return 0f;
                }
                if (!TurbAtEnd(me, 3f) && !TurbOnWestBay(me)) { return 0f; }
                float extra = 0.6f;
                OutLog("the hall · the swing · his line is on the block: the kick from the deck (" + extra.ToString("0.#") + ")");
                return extra;
            }
            catch (Exception ex) { Oops("the hall's kick", ex); return 0f; }
        }

        /// <summary>
        /// Fills _otPath for FixedHall and starts the carry; it does nothing while a carry runs or
        /// with no motor. The bay path rises to 1.8 m above the west end, crosses to 1 m east of
        /// it, then comes over and down to 2.5 m east of the east end, with 8 s allowed. The deck
        /// path has three points and 4 s.
        /// </summary>
        private void TurbCarry(Vector3 me, string why, bool fromBay = false)
        {
            if (_otCarry || _motor == null) { return; }
            Vector3 we = SwingDam.HallWestEnd;
            Vector3 ee = SwingDam.HallEastEnd;
            Vector3 dk = (we + ee) * 0.5f;
            if (fromBay)
            {
                float level = we.y + 1.8f;
                // Checks for a ceiling by casting up from 1 m above the player to 1 m above the
                // carry level, on every layer but 2. For example, at y 0 with a level of 10, the
                // ray runs from 1 to 11. If anything is hit, the carry is refused and logged once.
                if (Physics.Raycast(me + Vector3.up * 1f, Vector3.up,
                        level + 1f - me.y, ~4, QueryTriggerInteraction.Ignore))
                {
                    if (!_otBayBlockedSaid) { _otBayBlockedSaid = true; OutLog("the hall · the swing · not carried from the west bay: something is over her head there"); }
                    return;
                }
                _otPath[0] = new Vector3(me.x, level, me.z);
                _otPath[1] = new Vector3(we.x, level, we.z) + _otEast * 1f;
                _otPath[2] = ee + _otEast * 2.5f + Vector3.up * 1.4f;
                _otPath[3] = ee + _otEast * 2.5f + Vector3.up * 0.15f; _otPathN = 4;
                _otCarryMax = 8f;
            }
            else
            {
                _otPath[0] = dk - Vector3.up * 1.2f;
                _otPath[1] = ee + _otEast * 2.5f + Vector3.up * 1.4f;
                _otPath[2] = ee + _otEast * 2.5f + Vector3.up * 0.15f;
                // When the player is already east of the deck midpoint, the first point stays at
                // the player's own spot, raised to at least 1.4 m above the east end, so the carry
                // does not pull back west.
                if (Vector3.Dot(Flatten(me - dk), _otEast) > 0f)
                {
                    _otPath[0] = new Vector3(me.x, Mathf.Max(me.y, ee.y + 1.4f), me.z);
                }
                _otPathN = 3;
                _otCarryMax = 4f;
            }
            // _otWet is cleared so the time spent in water starts again at zero.
            _otCarryI = 0; _otCarryT = 0f; _otCarry = true; _otLetGo = false;
            _otWet = 0f;
            _motor.LeaveGroundForImpulse();
            SwingSfx.Scene("swing_whoosh", me + Vector3.up * 1.4f, 1f, 8f, 22000f);
            OutLog("the hall · the swing · " + why);
        }

        /// <summary>
        /// Moves the rigidbody toward the current waypoint each physics step. It ends the carry if
        /// the motor or rigidbody is gone, the body is kinematic, the story step is not WayOut or
        /// Yard, or the time limit passes.
        /// </summary>
        private void FixedHall()
        {
            try
            {
                if (!_otCarry) { return; }
                if (_motor == null) { TurbEndCarry("he is gone"); return; }
                if (_otRb == null) { _otRb = _motor.GetComponent<Rigidbody>(); }
                Rigidbody rb = _otRb;
                if (rb == null || rb.isKinematic || (_step != WayOut && _step != Yard)
                    || _otCarryI >= _otPathN)
                {
                    TurbEndCarry("stopped");
                    return;
                }
                Vector3 go = _otPath[_otCarryI] - rb.position;
                float swing = TurbCarrySpeed * Time.fixedDeltaTime;
                // A waypoint counts as reached within one step plus 0.05 m, and aim moves on to
                // the next one at once.
                if (go.magnitude <= swing + 0.05f)
                {
                    _otCarryI++;
                    // Both lines are released as the carry heads for the last waypoint, the drop
                    // onto the deck.
                    if (_otCarryI == _otPathN - 1 && _otWebs != null) { _otWebs.ReleaseAll(); }
                    if (_otCarryI >= _otPathN)
                    {
                        TurbEndCarry("set down on the east deck");
                        return;
                    }
                    go = _otPath[_otCarryI] - rb.position;
                }
                _motor.LeaveGroundForImpulse();
                if (_otWebs != null)
                {
                    // Rope on attached hands is let out so the lines do not pull against the path.
                    TurbPayOut(_otWebs.leftHand, rb.position);
                    TurbPayOut(_otWebs.rightHand, rb.position);
                }
                // The speed is capped at the distance left divided by the step time, so a point is
                // never overshot. For example, with a speed of 10 and a step of 0.02 s, a point
                // 0.1 m away gets 5, which covers exactly 0.1 m.
                rb.linearVelocity = go.normalized * Mathf.Min(TurbCarrySpeed, go.magnitude / Time.fixedDeltaTime);
                _otCarryT += Time.fixedDeltaTime;
                if (_otCarryT > _otCarryMax) { TurbEndCarry(_otCarryMax.ToString("0") + " s"); }
            }
            catch (Exception ex) { Oops("the hall's carry", ex); _otCarry = false; }
        }

        /// <summary>
        /// Lengthens an attached hand's rope to the distance plus 0.6 m when that is longer. It
        /// never shortens the rope.
        /// </summary>
        private static void TurbPayOut(SwingWebSystem.HandState h, Vector3 at)
        {
            if (h == null || !h.attached) { return; }
            float need = Vector3.Distance(at, h.anchor) + 0.6f;
            if (need > h.ropeLength) { h.ropeLength = need; }
        }

        /// <summary>
        /// Ends a carry at most once: it stops the body, clears the fall, releases both lines and
        /// logs why.
        /// </summary>
        private void TurbEndCarry(string why)
        {
            if (!_otCarry) { return; }
            _otCarry = false;
            if (_motor != null)
            {
                Rigidbody rb = _otRb != null ? _otRb : _motor.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; }
                _motor.ClearFall();
            }
            if (_otWebs != null) { _otWebs.ReleaseAll(); }
            OutLog("the hall · the carry ends (" + why + ")");
        }

        /// <summary>
        /// The player must stay in the water for 0.35 s without a break. Leaving the water, a carry
        /// or death resets the timer. The spot is kept for blood, and a shark attack starts with
        /// _otDone; if Attack returns false, the take is finished at once.
        /// </summary>
        private void TurbWater(Vector3 me, float dt)
        {
            if (_otCarry || SwingPlayerDamage.Dead || !TurbInWater(me)) { _otWet = 0f; return; }
            _otWet += dt;
            if (_otWet < 0.35f) { return; }
            _otWet = 0f;
            _otWetAt = me;
            _otLetGo = false;
            OutLog("the hall · he is in the water");
            SwingDam.HallFinsUnder(6f);
            if (!SwingShark.Attack(me, SwingDam.HallWaterY, _otDone))
            {
                TurbDone();
            }
        }

        /// <summary>
        /// Counts a shark take and resets the swing. The player is moved back to HallStart facing
        /// its yaw with the camera snapped; if the move fails, the lines are released and the
        /// failure is logged. Blood goes at the last wet spot, on the water surface.
        /// </summary>
        private void TurbDone()
        {
            try
            {
                if (!_otStaged) { return; }
                _otTakes++;
                _otWet = 0f; _otLetGo = false;
                // Setting -9 keeps the lesson off until a new qualifying frame renews it.
                _otLessonAt = -9f;
                _otAcross = false; _otLetGoSaid = false;
                _otLow = _otOnFloor = true;
                if (_motor != null && SwingDam.Built)
                {
                    string moveErr;
                    if (SwingFastTravel.ToSpot(_motor, SwingDam.HallStart, out moveErr))
                    {
                        _motor.FaceYaw(SwingDam.HallStartYaw);
                        SwingCameraRig cam = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
                        if (cam != null) { cam.SnapLook(SwingDam.HallStartYaw, 0f); }
                    }
                    else
                    {
                        if (_otWebs != null) { _otWebs.ReleaseAll(); }
                        OutLog("the hall · he could not be put back on the west bay (" + moveErr + ")");
                    }
                    SwingPlayerDamage.ForgetSafeSpot();
                    Vector3 blood = _otWetAt; blood.y = SwingDam.HallWaterY;
                    SwingDam.HallBlood(blood);
                }
                OutLog($"the hall · shark take {_otTakes}: back at the west bay, nothing restaged"
                    + (_otTakes == 2 ? " · the block's catch is 30° now" : _otTakes >= 3 ? " · the block is marked from the west bay now: the next line on it carries her across from there" : ""));
            }
            catch (Exception ex) { Oops("the hall's shark reset", ex); }
        }

        /// <summary>
        /// True once the player is through door 8 or in corridorB. For door 8, the player must be
        /// within 3 m of its height. The direction runs from door 12 to door 8, or is _otEast when
        /// door 12 is missing or they are under 0.1 m apart. The test needs more than DuckBark past
        /// the door and less than OgNameLen to the side.
        /// </summary>
        private bool HallEnds(Vector3 me)
        {
            try
            {
                if (!_otStaged || !SwingDam.Built) { return false; }
                bool through = false;
                if (!_otHas8)
                {
                    // A missing door 8 is logged once.
                    if (!_otNoDoor8)
                    {
                        _otNoDoor8 = true;
                        OutLog("the hall · the hall's end · door 8 was not found: only corridor B or leaving the route ends the built part");
                    }
                }
                else if (Mathf.Abs(me.y - _otD8.y) < 3f)
                {
                    Vector3 dir = _otHas12 ? Flatten(_otD8 - _otD12) : _otEast;
                    dir = dir.sqrMagnitude > 0.01f ? dir.normalized : _otEast;
                    Vector3 off = Flatten(me - _otD8);
                    float past = Vector3.Dot(off, dir);
                    float side = (off - dir * past).magnitude;
                    through = past > DuckBark && side < OgNameLen;
                }
                if (!through) { through = SwingDam.ZoneOf(me) == "corridorB"; }
                if (through && !_otEndSaid)
                {
                    _otEndSaid = true;
                    OutLog("the hall · the hall's end: he is through door 8");
                }
                return through;
            }
            catch (Exception ex) { Oops("the hall's end", ex); return false; }
        }

        /// <summary>
        /// Objective text: "GET OUT" after crossing, "SWING ACROSS" while low and not carried, and
        /// "GET ACROSS" otherwise. Null when the hall is not on.
        /// </summary>
        private string LineHall(Vector3 me)
        {
            try
            {
                if (!_otOn) { return null; }
                if (_otAcross) { return "GET OUT"; }
                return _otLow && !_otCarry ? "SWING ACROSS" : "GET ACROSS";
            }
            catch (Exception ex) { Oops("the hall's line", ex); return null; }
        }

        /// <summary>
        /// Sets the objective marker. Before crossing, it points at the block when on the floor and
        /// not carried, or else 1.6 m over the west end. After crossing, it points 3 m over door 8,
        /// and there is no marker if door 8 is missing.
        /// </summary>
        private bool WhereHall(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            // The outputs are set before the try, so every early return leaves defined values.
            at = floor = Vector3.zero;
            label = null;
            column = false;
            try
            {
                if (!_otOn || !SwingDam.Built) { return false; }
                if (!_otAcross)
                {
                    if (_otOnFloor && !_otCarry)
                    {
                        floor = at = SwingDam.HallBlock;
                        label = "SWING FROM HERE";
                        return true;
                    }
                    floor = SwingDam.HallWestEnd;
                    at = floor + Vector3.up * 1.6f;
                    label = "THE GAP";
                    return true;
                }
                if (!_otHas8) { return false; }
                floor = _otD8;
                at = _otD8 + Vector3.up * 3f;
                label = "SECTOR 4";
                return true;
            }
            catch (Exception ex)
            {
                Oops("the hall's marker", ex);
                at = floor = Vector3.zero;
                label = null;
                return false;
            }
        }

        /// <summary>
        /// Draws the LET GO! banner, centred at 30% of the screen height and 68k tall; with H 1080
        /// and k 1, it starts at y 290. It is skipped while the HUD is suppressed, a cutscene
        /// plays, or a card shows.
        /// </summary>
        private void DrawHall(float W, float H, float k)
        {
            try
            {
                if (!_otLetGo || !_otStaged) { return; }
                if (SwingHomeScreen.HudSuppressed || SwingCutscene.Playing || _card != null) { return; }
                Rect r = new Rect(0f, H * 0.3f - 34f * k, W, 68f * k);
                Rect sb = SwingHud.OldText(r, "LET GO!", 44f, true);
                // Moves the drawn rect by however far SwingHud.Block shifted the measured block.
                r.y += SwingHud.Block(sb, SwingHud.Id("dam.letgo")).y - sb.y;
                SwingUI.Text(r, "LET GO!", 44f, SwingUI.HeroC, TextAnchor.MiddleCenter, true);
                SwingHud.EndBlock();
            }
            catch (Exception ex) { Oops("the hall's drawing", ex); }
        }

        /// <summary>
        /// Tears down the hall. It cancels the shark if staged, clears the static web hooks, stops
        /// a running carry without the release or log of TurbEndCarry, unsubscribes from Fell and
        /// closes the hall escape. Every field returns to its starting value, including _otLessonAt
        /// -9, _otEast right and the three-point, 4 s carry defaults.
        /// </summary>
        private void StrikeHall()
        {
            try
            {
                if (_otStaged) { SwingShark.Cancel(); }
                SwingShark.NoPool();
                SwingWebSystem.KickFromFeet = null;
                SwingWebSystem.StoryAnchor = null; SwingWebSystem.StoryAnchorDeg = 0f;
                if (_otCarry)
                {
                    _otCarry = false;
                    if (_motor != null)
                    {
                        Rigidbody rb = _otRb != null ? _otRb : _motor.GetComponent<Rigidbody>();
                        if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; }
                        _motor.ClearFall();
                    }
                }
                SwingArmy.Fell -= OnTurbFell;
                if (SwingDam.Built && SwingDam.HallEscapeOn) { SwingDam.HallEscape(false); }
                _otStaged = _otOn = _otFire = _otIn = _otClosing = _otSealed = _otAcross = _otDoor8 = false;
                _otHas12 = _otHas8 = _otLesson = _otLessonSaid = _otLetGo = _otLetGoSaid = _otBlockWas = _otEndSaid = _otNoDoor8 = false;
                _otTargetDid = _otSwingDid = false;
                _otGone = false;
                // The combat web mark is only cleared when TurbMine says it belongs to this hall.
                if (SwingCombatWeb.StoryMark != null && TurbMine(SwingCombatWeb.StoryMark))
                {
                    SwingCombatWeb.StoryMark = null;
                }
                _otThrown = null; _otHelped = _otFromBay = _otJumpWas = false;
                _otAimedAt = -1f; _otPumps = 0; _otInput = null; _otBaySaid = _otBayBlockedSaid = false;
                _otPathN = 3;
                _otCarryMax = 4f;
                _otLow = _otOnFloor = true;
                _otUnit = -1; _otFirst = -1; _otCount = _otCap = 0;
                _otTakes = _otCarryI = 0;
                _otT0 = _otWet = _otManAt = _otDidAt = _otCarryT = 0f;
                _otLessonAt = -9f;
                _otD12 = _otD8 = _otWetAt = Vector3.zero;
                _otEast = Vector3.right;
                if (_otManWet != null) { for (int i = 0; i < _otManWet.Length; i++) { _otManWet[i] = 0f; } }
                if (_otPostList != null) { _otPostList.Clear(); }
                _otNear = null;
                _otWebs = null;
                _otLock = null;
                _otRb = null;
            }
            catch (Exception ex) { Oops("the hall's strike", ex); }
        }

        /// <summary>
        /// Every way-out log line carries the same prefix.
        /// </summary>
        private static void OutLog(string s) { Debug.Log("[SWING] way out · " + s); }
        /// <summary>
        /// Prompt key labels are given as a pad name and a keyboard name.
        /// </summary>
        private static string OutKeyLS   { get { return SwingPrompt.Key("LS", "SHIFT"); } }
        private static string OutKeyStick   { get { return SwingPrompt.Key("LS", "WASD"); } }
        private static string OutKeyB    { get { return SwingPrompt.Key("B", "C"); } }
        private static string OutKeySlam    { get { return SwingPrompt.Pad ? "A + B B" : "SPACE + C C"; } }

        /// <summary>
        /// Stages the way out once, guarded by _owStaged. Coming from the scene resets StartOut to
        /// 0, so the full lockdown, window and hallway staging run. With StartOut at 1 or more, the
        /// run starts at the turbine hall, and the hallway state is written as already done.
        /// StageHall runs in finally whenever the dam and its target were found, even if a later
        /// step threw, and it has its own catch.
        /// </summary>
        private void StageWayOut(bool fromScene)
        {
            bool got = false;
            bool placed = false;
            try
            {
                if (fromScene) { StartOut = 0; }
                if (_owStaged) { return; }
                if (!SwingDam.Built || !FindHim()) { return; }
                _owStaged = true;
                got = true;
                placed = !fromScene && StartOut >= 1;
                OutPlaceShut();
                if (!placed) { SwingDam.ControlGlassClear(true); }
                _owPane = SwingDam.PaneHits;
                if (!placed) { StandWindow(); }
                SwingArmy.Begin(Villain);
                if (!placed)
                {
                    SwingArmy.EnterRoom("chamber");
                    StandHallway();
                    HandOff(fromScene);
                }
                else
                {
                    _owWin = 2;
                    _ohState = 3;
                    _ohPlaced = 0;
                    _ohUnit = -1;
                    _ohSealed = true;
                }
                OutPlaceRival();
                if (placed)
                {
                    OutLog("staged · the turbine hall's start: doors 3 and 12 shut behind him, the hall's men at their rails");
                }
                else
                {
                    OutLog("staged · lockdown, the window's three, door 3 shut, the hallway's men behind it"
                        + (fromScene ? " (under the card)" : ""));
                }
            }
            catch (Exception ex) { Oops("the way out's staging", ex); }
            finally
            {
                if (got)
                {
                    try { StageHall(placed); }
                    catch (Exception ex) { Oops("the hall's staging", ex); }
                }
            }
        }

        /// <summary>
        /// Repeats only the door lockdown, the army start and the rival hold.
        /// </summary>
        private void StageOutPlace()
        {
            OutPlaceShut();
            SwingArmy.Begin(Villain);
            OutPlaceRival();
        }

        /// <summary>
        /// Locks the card readers. Doors 0 to 4 are closed only if not already shut, while doors 6,
        /// 7, 12, 8, 19 and 5 are closed unconditionally. The chamber and the aperture are then
        /// locked down, the horns sound and the ability wheel's refuse setting is applied.
        /// </summary>
        private void OutPlaceShut()
        {
            SwingDam.ReadersLocked = true;
            for (int i = 0; i <= 4; i++)
            {
                if (!SwingDam.BlastDoorShut(i)) { SwingDam.CloseBlastDoor(i, 0.3f); }
            }
            SwingDam.CloseBlastDoor(6, 0.3f);
            SwingDam.CloseBlastDoor(7, 0.3f);
            SwingDam.CloseBlastDoor(12, 0.3f);
            SwingDam.CloseBlastDoor(8, 0.3f);
            SwingDam.CloseBlastDoor(19, 0.3f);
            SwingDam.CloseBlastDoor(5, 0.3f);
            SwingDam.ChamberLockdown(true);
            SwingDam.CapAperture(true);
            Horns();
            SwingAbilityWheel.Refuse = _owNoNone;
        }

        /// <summary>
        /// Finds the scene's rival and holds it, recording that it was not held before.
        /// </summary>
        private void OutPlaceRival()
        {
            _owRival = UnityEngine.Object.FindFirstObjectByType<SwingRival>();
            _owRivalHeld = true;
            _owRivalWas = false;
            HoldRival();
        }
    }

}
