/*
 * Stages and runs three story beats that share one partial class: the corridors, the way out's
 * lessons and power hand-overs, and the hall. Their state lives in fields prefixed _oc, _og and
 * _ot. The corridors and the hall each have methods that set a beat up, a per-frame tick or draw,
 * and a strike that resets the fields. The lessons keep a list of asked moves (_ogUp), complete
 * them through predicates in StepGive and record them in PlayerPrefs. StageHall must run before
 * TurbBegin or TickHall do anything, and TurbHooks builds the delegates that StageHall then hands
 * to SwingShark.Pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam
    {
        // ===================================================================
        // THE CORRIDORS
        // ===================================================================
        private void CorrRoomDress(Vector3 me, bool wheel)
        {
            CorrHooks();
            SwingArmy.EnterRoom("checkpoint");
            SwingDam.ZoneLights("checkpoint", 0.30f, 0.6f, 2);
            SwingDam.Door5Glow(true, Villain);
            Music(null, 0f, 1.5f);
            // Makes _ocOut5 point to the side of door 5 away from him. For example, if he stands 4
            // m along _ocOut5 from the door, the dot is 4, which is above 0, so the vector is
            // negated. CorrRoomLoop places the engine sound along _ocOut5, so the sound ends up on
            // the far side.
            if (_ocHas5 && Vector3.Dot(Flatten(me - _ocD5), _ocOut5) > 0f) _ocOut5 = -_ocOut5;
            if (Villain) Bark("dam_police_out", "This is the police. Come out with your hands up.", Yard, _ocNoSkip);
            else Bark("dam_blue_yard", "Hold the yard— hold it!", Yard, _ocNoSkip);
            // Min only ever pulls the next bark earlier, to at most 0.6 s from now; a bark already
            // due sooner keeps its time.
            _barkNextAt = Mathf.Min(_barkNextAt, Time.unscaledTime + 0.6f);
            // The wheel lesson completes when _ocWheelOpened returns true, without the button, and
            // has no bracket mark.
            if (wheel) Do("wheel", WheelKey, "HOLD  ·  CHANGE POWER", null, _ocWheelOpened);
        }
        private void CorrRoomLoop(bool on)
        {
            // The loop starts only when door 5 was found. The off branch runs only if a loop is
            // playing, so repeated calls with false do nothing.
            if (on && _ocHas5)
            {
                _ocLoop = true;
                // The loop sits 1.5 m out from door 5 along _ocOut5 and 1 m up.
                SwingSfx.LoopAt("car_eng_idle", 0.45f, _ocD5 + _ocOut5 * 1.5f + Vector3.up, YardBridgeNear, 1f, 3f);
            }
            else if (_ocLoop)
            {
                _ocLoop = false;
                SwingSfx.LoopAt("car_eng_idle", 0f, null, YardBridgeNear, 1f, 3f);
            }
        }

        private string LineCorridors(Vector3 me)
        {
            // The player's position is not used; the line depends only on whether the corridors
            // have begun.
            try { return _ocBegun ? "GET OUT" : null; }
            catch (Exception e) { Oops("the corridors' line", e); return null; }
        }

        // The marker: the next door on his way out, 3 m above its floor.
        private bool WhereCorridors(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            // Every out parameter gets a default first, so each early return hands back zeros and
            // a null label; column is never set to true here.
            at = Vector3.zero; floor = Vector3.zero; label = null; column = false;
            try
            {
                if (!_ocBegun || !SwingDam.Built) return false;
                bool have; Vector3 mark;
                // Picks the door by progress: door 5 once in the room, otherwise door 0 once _ocA
                // is set, otherwise door 2.
                if (_ocRoom) { have = _ocHas5; mark = _ocD5; }
                else if (_ocA) { have = _ocHas0; mark = _ocD0; }
                else { have = _ocHas2; mark = _ocD2; }
                if (!have) return false;
                floor = mark;
                // For example, a door floor at y 10 puts the marker at y 13.
                at = mark + Vector3.up * 3f;
                label = "THE WAY OUT";
                return true;
            }
            catch (Exception e) { Oops("the corridors' marker", e); at = floor = Vector3.zero; label = null; return false; }
        }

        // The button: the first lesson the way out asks, while the corridors are staged.
        private bool ButtonCorridors(Vector3 me, out string key, out string what)
        {
            key = null; what = null;
            // The && short-circuits, so GivePrompt runs only while staged; otherwise key and what
            // stay null from the line above.
            try { return _ocStaged && GivePrompt(out key, out what); }
            catch (Exception e) { Oops("the corridors' button", e); key = null; what = null; return false; }
        }

        private void DrawCorridors(float W, float H, float k)
        {
        }

        // Everything the corridors set, put back.
        private void StrikeCorridors()
        {
            try
            {
                SwingFire.OppJump = 0f;
                SwingFirePower.StoryNoShove = false;
                SwingFirePower.StoryFireproof = false;
                SwingElectricArc.StoryNoShove = false;
                // Removing a handler that was never added does nothing, so this is harmless if the
                // corridors never subscribed.
                SwingArmy.Fell -= OnCorrFell;
                // Calls into SwingDam are made only while the dam is built.
                if (SwingDam.Built)
                {
                    if (SwingDam.CorridorsEscapeOn) SwingDam.CorridorsEscape(false);
                    SwingDam.Door5Glow(false, false);
                }
                // The loop is silenced before _ocLoop is cleared below; clearing it first would
                // skip this stop.
                if (_ocLoop) SwingSfx.LoopAt("car_eng_idle", 0f, null, YardBridgeNear, 1f, 3f);
                _ocStaged = _ocFromHall = _ocSealed = _ocBegun = _ocBackSaid = false;
                _ocB = _ocFile = _ocKnot = -1;
                _ocFirstB = _ocFirstFile = _ocFirstKnot = -1;
                _ocHas8 = _ocHas2 = _ocHas1 = _ocHas0 = _ocHas5 = false;
                _ocD8 = _ocN8 = _ocD2 = _ocD1 = _ocD0 = _ocD5 = _ocOut5 = Vector3.zero;
                // The directions go back to unit vectors, not zero, so code that reads them after
                // a strike still has a usable axis.
                _ocNorth = Vector3.forward; _ocWest = Vector3.left;
                _ocUpB = _ocUpFile = _ocUpKnot = 0;
                _ocNearB = _ocNearBolt = null;
                _ocKnotMid = Vector3.zero; _ocKnotHas = false;
                _ocManAt = 0f; _ocKnotOn = false;
                _ocDoor2 = _ocFireOn = _ocAlight = _ocAlightSaid = _ocFireKill = _ocFireLine = _ocDoor2Shutting = _ocDoor2Done = _ocDoor2BackSaid = false;
                _ocT0 = 0f;
                _ocA = _ocDoor1 = _ocFileFree = _ocBoltAsked = _ocBoltDid = _ocBoltKill = _ocBoltLine = false;
                _ocHoldSeen = _ocBlastSeen = _ocZapAsk = _ocBursts = 0;
                _ocZapSeen = _ocBoltMen = 0; _ocBoltFrame = -9;
                _ocBoltHp = 0f; _ocHeld = 0f; _ocAAt = 0f; _ocArc = null;
                _ocDoor0 = _ocKnotFree = _ocBlastAsked = _ocBlastDid = false;
                _ocRoom = _ocWheelSeen = _ocWheelDown = _ocLoop = false;
                _ocWheelAt = 0f;
                _ocPostsB.Clear(); _ocPostsFile.Clear(); _ocPostsKnot.Clear();
            }
            catch (Exception e) { Oops("the corridors' strike", e); }
        }
        // ===================================================================
        // THE WAY OUT — hand-overs and lessons.
        // ===================================================================

        // HandOver(power, line1) — grants the power and records when it was given.
        private void HandOver(string power, string line1)
        {
            try
            {
                // An empty power is ignored: nothing is granted, recorded or logged.
                if (string.IsNullOrEmpty(power)) return;
                // Keyed by power name, so granting the same power again overwrites its time and
                // restarts HandOverDone's wait.
                _ogGiven[power] = Time.unscaledTime;
                SwingPowerGrant.Grant(power, line1);
                // The log notes whether the ability wheel's selection ended up on this power.
                OutLog("hand-over · " + power + " · " + (SwingAbilityWheel.SelectedName == power
                    ? "selected" : "NOT selected (the wheel has no such set ready)"));
            }
            catch (Exception e) { Oops("the way out's HandOver", e); }
        }
        // The hand-over's surge has run its length and no surge is playing.
        private bool HandOverDone(string power)
        {
            // False for an empty or never-given power. For example, a power given at t 10 reads
            // done only once t reaches 10 plus OgSurgeLen and no surge is playing.
            return !string.IsNullOrEmpty(power) && _ogGiven.TryGetValue(power, out float t)
                   && Time.unscaledTime - t >= OgSurgeLen && !OgSurging;
        }
        // True while the power grant's surge plays.
        private bool OgSurging => SwingPowerGrant.Surging;
        // The surge ran its length: the spider sense's override is released.
        private void StepSurge()
        {
            // Waits until a surge is flagged and OgSurgeLen seconds have passed since _ogGiveAt.
            if (!_ogSurge || Time.unscaledTime - _ogGiveAt < OgSurgeLen) return;
            _ogSurge = false;
            // The override is handed back with -1 only if it still holds the 0.25 value and no
            // card, slow-down or time-taken state is active; otherwise it is left alone.
            if (_card == null && !_ohSlow && !_timeTaken && Mathf.Approximately(SwingSpiderSense.Override, 0.25f))
                SwingSpiderSense.Override = -1f;
        }

        // Do(move, key, what, mark, done) — the player's own lesson:
        //   `move` = answered key for PlayerPrefs, `key` = the button drawn, `what` = its
        //   name, `mark` = the body to bracket (optional), `done` (optional) = a predicate
        //   that completes the move without the button.
        private void Do(string move, string key, string what, Func<Vector3?> mark = null, Func<bool> done = null)
        {
            try
            {
                // An empty move name is ignored.
                if (string.IsNullOrEmpty(move)) return;
                // A move already in the list returns here, so the same move is never queued twice.
                for (int i = 0; i < _ogUp.Count; i++)
                    if (_ogUp[i].move == move)
                    {
                        OgPrompt f = _ogUp[i]; f.key = key; f.what = what; f.mark = mark; f.done = done;
                        return;
                    }
                // A move recorded as done in PlayerPrefs is not asked again.
                if (Did(move)) return;
                _ogUp.Add(new OgPrompt { move = move, key = key, what = what, mark = mark, done = done });
                // _ogAsked is a set and is not cleared by StrikeGive, so each move logs "asked"
                // once, however often it is re-queued.
                if (_ogAsked.Add(move)) OutLog("lesson · " + move + " asked (" + what + ")");
            }
            catch (Exception e) { Oops("the way out's Do", e); }
        }

        // The player answered this move before — read through PlayerPrefs.
        private bool Did(string move)
        {
            // Reads the key that StepGive writes as 1. A missing key reads 0, so a move never done
            // reads false.
            return PlayerPrefs.GetInt(OgKey + move, 0) == 1;
        }

        // This move is being asked right now.
        private bool OgUp(string move)
        {
            for (int i = 0; i < _ogUp.Count; i++) if (_ogUp[i].move == move) return true;
            return false;
        }

        // This move is no longer asked — removed without being recorded.
        private void Undo(string move)
        {
            // Runs backwards so RemoveAt does not skip entries, and removes every entry with that
            // move. PlayerPrefs is untouched, so the move can be asked again later.
            for (int i = _ogUp.Count - 1; i >= 0; i--) if (_ogUp[i].move == move) _ogUp.RemoveAt(i);
        }

        // Give's step: surge end, prompt doneness, bracket refresh.
        private void StepGive()
        {
            try
            {
                // The surge is checked first, so the spider sense override is released before
                // prompts are judged.
                StepSurge();
                // Runs backwards because finished lessons are removed during the walk.
                for (int i = _ogUp.Count - 1; i >= 0; i--)
                {
                    OgPrompt o = _ogUp[i];
                    bool d = false;
                    // A predicate that throws is logged and counts as not done, so one bad lesson
                    // cannot stop the others from being checked.
                    try { d = o.done != null && o.done(); }
                    catch (Exception e) { Oops("the way out's prompt " + o.move, e); }
                    if (d)
                    {
                        // Save writes the record to disk at once, so a completed lesson survives a
                        // crash or quit.
                        PlayerPrefs.SetInt(OgKey + o.move, 1); PlayerPrefs.Save();
                        OutLog("lesson · " + o.move + " done");
                        _ogUp.RemoveAt(i);
                    }
                }
                string moveKey;
                Func<Vector3?> markNow = OgMarkOf(out moveKey);
                // Delegates are compared by equality, so SwingArmyAim is called only when the
                // first marked lesson changes, not every frame.
                if (markNow != _ogMarked)                               // one bracket at a time
                {
                    _ogMarked = markNow;
                    if (markNow != null) SwingArmyAim.Mark(markNow, SwingArmyRules.SnapDeg);
                    else SwingArmyAim.Unmark();
                }
            }
            catch (Exception e) { Oops("the way out's StepGive", e); }
        }

        // The mark of the first lesson that has one — null if none.
        private Func<Vector3?> OgMarkOf(out string key)
        {
            key = null;
            // Returns the first lesson in list order that has a mark. The out key is that lesson's
            // button key, which DrawBracket uses as its label.
            for (int i = 0; i < _ogUp.Count; i++) if (_ogUp[i].mark != null) { key = _ogUp[i].key; return _ogUp[i].mark; }
            return null;
        }

        // Tells him a power is on his wheel.
        private void WheelLine(string power)
        {
            if (string.IsNullOrEmpty(power)) return;
            _ogWheel = power + " IS ON YOUR WHEEL";
            _ogWheelAt = Time.unscaledTime;
            // The toast lasts 4 s, and DrawGive clears _ogWheel after the same 4 s.
            SwingToast.Say(_ogWheel, SwingToast.Rank.Info, 4f, key: "dam.wheel");
            OutLog("the wheel line · " + _ogWheel);
        }
        private bool GivePrompt(out string key, out string what)
        {
            key = what = null;
            // No button is shown while no lesson is up, while a surge plays, or while the ability
            // wheel is open.
            if (_ogUp.Count == 0 || OgSurging || SwingAbilityWheel.Open) return false;
            // Only the first lesson becomes the button; DrawGive stacks the rest above it.
            key = _ogUp[0].key; what = _ogUp[0].what;
            // A lesson that lacks either a key or a name yields no button, though it stays in the
            // list.
            return !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(what);
        }

        // Give's draw: the hand-over banner, the extra prompts, and the bracket over the marked body.
        private void DrawGive(float W, float H, float k)
        {
            try
            {
                // Nothing is drawn over the home screen, a cutscene, a card or the story opening.
                if (SwingHomeScreen.HudSuppressed || SwingCutscene.Playing || _card != null || SwingStoryOpening.Up) return;  // not over a scene/menu
                DrawHandOver(W, H, k);
                // The hand-over banner still draws during a surge; the extra prompts and the
                // bracket wait until it ends.
                if (!OgSurging && !SwingAbilityWheel.Open)
                {
                    // Lesson i sits 54·i·k above the HvSee line; with k 1, the third lesson (i 2)
                    // is 108 px above it.
                    for (int i = 1; i < _ogUp.Count; i++)              // the first is the button; the rest stack above it
                        SwingUI.Prompt(W * 0.5f, H - (HvSee + 54f * i) * k, _ogUp[i].key, _ogUp[i].what, SwingUI.SwingC);
                    DrawBracket(W, H, k);
                }
                if (_ogWheel != null && Time.unscaledTime - _ogWheelAt > 4f) _ogWheel = null;
            }
            catch (Exception e) { Oops("the way out's DrawGive", e); }
        }
        private void DrawHandOver(float W, float H, float k)
        {
            if (_ogPower == null) return;
            float age = Time.unscaledTime - _ogGiveAt;
            // The banner lasts OgNameLen seconds, then _ogPower is cleared so later frames return
            // at once.
            if (age > OgNameLen) { _ogPower = null; return; }
            if (age < OgSurgeLen)                                      // the surge's wash in the power's colour
            {
                // Wash falls linearly from 1 to 0 across the surge and is squared for the alpha.
                // Halfway through, wash is 0.5 and alpha is 0.35 × 0.25 = 0.0875.
                float wash = 1f - age / OgSurgeLen;
                SwingUI.Fill(new Rect(0f, 0f, W, H),
                    new Color(_ogColour.r, _ogColour.g, _ogColour.b, 0.35f * wash * wash));
            }
            // The product of a rise over the first 0.2 s and a fall over the last DuckBark seconds
            // of the banner's life.
            float alpha = Smooth(age / 0.2f) * Smooth((OgNameLen - age) / DuckBark);
            // Skips drawing when the text would be practically invisible.
            if (alpha <= 0.002f) return;
            float cy = H * 0.13f;
            if (!string.IsNullOrEmpty(_ogLine1))
                SwingUI.HintLine(cy, _ogLine1, SwingUI.Ink, alpha, 28f);
            // The power's name goes 42·k below the optional first line, in the power's colour and
            // at a larger size.
            SwingUI.HintLine(cy + 42f * k, _ogPower, _ogColour, alpha, 70f);
        }

        // Four L-brackets at the marked body's screen position, breathing, with its key under them.
        private void DrawBracket(float W, float H, float k)
        {
            Func<Vector3?> mark = OgMarkOf(out string label);
            if (mark == null) return;
            // A mark that returns no position means no bracket this frame.
            Vector3? at = mark();
            if (!at.HasValue) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 s = cam.WorldToScreenPoint(at.Value);
            // A depth under 0.3 means the point is behind or too close to the camera, where its
            // screen position is meaningless.
            if (s.z < 0.3f) return;                                    // behind the camera: no bracket
            // Unity's screen y runs up from the bottom, while the GUI draws from the top, hence H
            // minus y.
            float x = s.x, y = H - s.y;                                // screen-top origin
            // A 60·k margin lets the bracket stay visible while the body is just past the screen
            // edge.
            if (x < -60f * k || x > W + 60f * k || y < -60f * k || y > H + 60f * k) return;  // off-screen
            // The scale swings between 0.94 and 1.06.
            float breathe = 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 5f);
            // With k 1, the corners sit 48 px from the centre, give or take about 2.9 px from
            // breathing, with 20 px legs and a 4 px stroke.
            float half = 48f * k * breathe, leg = 20f * k, weight = Mathf.Max(3f, 4f * k);
            Color c = SwingUI.SwingC;
            // i and j each take the values -1 and +1, giving the four corners.
            for (int i = -1; i <= 1; i += 2)                           // the four corners, one L-bracket each
                for (int j = -1; j <= 1; j += 2)
                {
                    float cx = x + i * half, cy = y + j * half;
                    // The horizontal leg of the L. For left corners (i < 0) it starts at the
                    // corner and runs right; for right corners it is shifted left by the leg's
                    // length, so every L points inward.
                    SwingUI.Fill(new Rect(i < 0 ? cx : cx - leg, j < 0 ? cy : cy - weight, leg, weight), c);
                    // The vertical leg, shifted the same way on the y axis, so top corners run
                    // down and bottom corners run up.
                    SwingUI.Fill(new Rect(i < 0 ? cx : cx - weight, j < 0 ? cy : cy - leg, weight, leg), c);
                }
            if (string.IsNullOrEmpty(label)) return;                   // no key: brackets only
            // The pill is at least 34·k wide, or the label's width plus 18·k of padding if that is
            // wider.
            float w = Mathf.Max(34f * k, SwingUI.Width(label, 18f, true) + 18f * k), h = YardOutDeck * k;
            // The pill hangs below the bottom brackets, offset by HvOfferFor·k.
            Rect lab = new Rect(x - w * 0.5f, y + half + HvOfferFor * k, w, h);
            SwingUI.Pill(lab, c);
            SwingUI.Text(lab, label, 18f, new Color(0.05f, 0.06f, 0.08f), TextAnchor.MiddleCenter, true);
        }

        // Everything the way out set, put back.
        private void StrikeGive()
        {
            try
            {
                _ogUp.Clear(); _ogMarked = null; SwingArmyAim.Unmark();
                _ogWheel = null; _ogWheelAt = -99f;
                // Releases the spider sense override at once, under the same conditions StepSurge
                // uses, instead of waiting out the surge.
                if (_ogSurge)                                                  // a hand-over mid-surge
                {
                    _ogSurge = false;
                    if (_card == null && !_ohSlow && !_timeTaken && Mathf.Approximately(SwingSpiderSense.Override, 0.25f))
                        SwingSpiderSense.Override = -1f;
                }
                // Setting the times to -99 makes any age computed from them large, so nothing
                // reads as fresh.
                _ogGiven.Clear(); _ogPower = null; _ogLine1 = null; _ogGiveAt = -99f;
            }
            catch (Exception e) { Oops("the way out's StrikeGive", e); }
        }
        // Forget: every move un-recorded.
        private static void ForgetDone()
        {
            // Only the moves listed in OgMoves are deleted; any other key under OgKey stays. A
            // single Save follows the deletions.
            try { for (int i = 0; i < OgMoves.Length; i++) PlayerPrefs.DeleteKey(OgKey + OgMoves[i]); PlayerPrefs.Save(); }
            catch (Exception e) { Oops("the way out's ForgetDone", e); }
        }

        // ===================================================================
        // THE HALL — beat 5: the men at the rails, and the water.
        // ===================================================================
        private bool HallOn { get { return _otOn; } }

        private void StageHall(bool startHere)
        {
            try
            {
                // Staging happens once; later calls return until _otStaged is cleared.
                if (_otStaged) return;
                // If the dam is not built or FindHim fails, nothing is marked staged, so a later
                // call can try again.
                if (!SwingDam.Built || !FindHim()) return;
                _otStaged = true;
                // The delegates must exist before SwingShark.Pool receives _otInPit and _otTook
                // below.
                TurbHooks();
                SwingDam.HallEscape(true);
                Vector3 unused;
                // Only each door's first position is kept; the second out value is discarded.
                _otHas12 = SwingDam.DoorWay(12, out _otD12, out unused);
                _otHas8 = SwingDam.DoorWay(8, out _otD8, out unused);
                Vector3 east = Flatten(SwingDam.HallEastEnd - SwingDam.HallWestEnd);
                // The hall's flat west-to-east axis. If the two ends lie within 0.1 m of each
                // other (squared length under 0.01), Vector3.right is used.
                _otEast = east.sqrMagnitude > 0.01f ? east.normalized : Vector3.right;
                // Caps the hall at 6 men on a web build and 8 otherwise.
                _otCap = WebBuild ? 6 : 8;
                _otUnit = -1; _otFirst = -1; _otCount = 0;
                int placed = 0;
                IReadOnlyList<Vector3> posts = SwingDam.HallPosts;
                if (posts != null && posts.Count > 0)
                {
                    _otPostList.Clear();
                    for (int i = 0; i < posts.Count; i++) _otPostList.Add(posts[i]);
                    _otCount = _otPostList.Count;
                    float yaw = YawTo(SwingDam.HallEastEnd, SwingDam.HallWestEnd);
                    _otUnit = SwingArmy.AddUnit("hall", SwingArmy.Kind.Foot, _otPostList, yaw, false, false);
                    SwingArmy.Man(_otUnit, _otCap, true, true);
                    IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        SwingArmy.Slot s = slots[i];
                        if (s.unit != _otUnit) continue;
                        // _otFirst is the id of the unit's first slot in list order. TurbMen
                        // subtracts it from slot ids to index _otManWet.
                        if (_otFirst < 0) _otFirst = s.id;
                        // Counts only slots that have a real body, to report how many men were
                        // placed.
                        if (s.state == SwingArmy.State.Real && s.man != null) placed++;
                    }
                }
                // Removing before adding keeps exactly one subscription if staging is reached
                // again.
                SwingArmy.Fell -= OnTurbFell;
                SwingArmy.Fell += OnTurbFell;
                SwingShark.Pool(_otInPit, SwingDam.HallWaterY, _otTook);
                SwingWebSystem.KickFromFeet = null;
                SwingWebSystem.StoryAnchor = null;
                SwingWebSystem.StoryAnchorDeg = 0f;
                _otTakes = 0;
                // Starting in the hall puts him inside with door 12 already sealed, so TurbBegin
                // will not open it.
                if (startHere)
                {
                    _otIn = true;
                    _otSealed = true;
                    SwingDam.CloseBlastDoor(12, 0.3f);
                    SwingArmy.EnterRoom("hall");
                }
                OutLog(string.Format("the hall · staged: {0} of {1} men placed (pinned, holding fire), the water is the shark's at y {2:0.00}, ropes off, hoist dead, five lamps",
                           placed, _otCount, SwingDam.HallWaterY)
                       + (placed == 0 ? " · NO MAN could be placed (no body free, or no posts): the room is empty, its swing and its water still run" : ""));
            }
            catch (Exception e) { Oops("the hall's staging", e); }
        }

        // The hall's delegates, built once.
        private void TurbHooks()
        {
            // _otInPit doubles as the "already built" flag, so the lambdas are made once and keep
            // the same identity.
            if (_otInPit != null) return;
            // Each wrapped call logs an exception and returns false or null, so a failing dam
            // query does not propagate into its caller.
            _otInPit = p =>
            {
                try { return SwingDam.InHallPit(p); }
                catch (Exception e) { Oops("the hall's pit test", e); return false; }
            };
            _otTook = TurbTook;
            _otDone = TurbDone;
            _otKick = TurbKick;
            _otBlock = () =>
            {
                try
                {
                    if (!SwingDam.Built) return null;
                    return SwingDam.HallBlock;
                }
                catch (Exception e) { Oops("the hall's block", e); return null; }
            };
            _otManMark = () =>
            {
                try
                {
                    // Marks the nearest man's chest only while that man is alive and belongs to
                    // the hall's unit.
                    if (!TurbMine(_otNear)) return null;
                    return TurbChest(_otNear);
                }
                catch (Exception e) { Oops("the hall's mark", e); return null; }
            };
            _otLocked = () =>
            {
                // Counts as locked if either the lock's target or the man it hovers belongs to the
                // hall.
                try { return _otLock != null && (TurbMine(_otLock.Target) || TurbMine(_otLock.HoverMan)); }
                catch (Exception e) { Oops("the hall's lock", e); return false; }
            };
            _otIsAcross = () => _otAcross;
            _otNotAcross = () => !_otAcross;
            _otGrabbedF = () => TurbHeld() != null;
            // A thrown man counts once no web holds him any more.
            _otThrewF = () => _otThrown != null && SwingCombatWeb.HeldCountFor(_otThrown) == 0;
            // Completes after at least three pumps.
            _otPumpedF = () => _otPumps >= 3;
        }

        private void EnterHall()
        {
            try { TurbBegin("he starts in the hall"); }
            catch (Exception e) { Oops("the hall's start", e); }
        }

        private void TurbBegin(string why)
        {
            // Needs staging first and runs once; _otOn stays set afterward.
            if (_otOn || !_otStaged) return;
            _otOn = true;
            _otT0 = Time.time;
            // When sealed (the start-here path), the door stays shut and the log says so instead.
            if (!_otSealed)
            {
                SwingDam.OpenBlastDoor(12);
                OutLog("the hall · door 12 opens (" + why + ")");
            }
            else OutLog("the hall · door 12 is shut behind him (" + why + ")");
            OutLog("the hall · beat 5 · white light, fins in the water, " + TurbUpCount() + " men at the rails");
            // The men hold fire until TurbFire clears this.
            _holdFire = true;
            // The bark's condition is _otNotAcross, so it is tied to his not having crossed the
            // hall.
            Bark("dam_blue_forget", TurbLine, WayOut, _otNotAcross);
            _barkNextAt = Mathf.Min(_barkNextAt, Time.unscaledTime + 0.3f);
            OutLog("the hall · the PA: \"...Forget alive.\" (dam_blue_forget)");
            // Set only now, while StageHall cleared it, so the kick is live only once the beat has
            // begun.
            SwingWebSystem.KickFromFeet = _otKick;
        }

        private void TurbFire(string why)
        {
            // Fires once; later calls return.
            if (_otFire) return;
            _otFire = true;
            // Lifts the hold only if a unit was created.
            if (_otUnit >= 0) SwingArmy.Hold(_otUnit, false);
            _holdFire = false;
            Music("dam_escape", 0.5f, 1.5f);
            OutLog("the hall · they open fire (" + why + ")");
        }

        private int TickHall(Vector3 me)
        {
            try
            {
                // Every path returns WayOut; before staging, or without a built dam or a motor,
                // nothing else happens.
                if (!_otStaged || !SwingDam.Built || _motor == null) return WayOut;
                float now = Time.time;
                float dt = Time.deltaTime;
                bool inHall = SwingDam.ZoneOf(me) == "hall";
                if (!_otOn)
                {
                    // The beat begins on one of three triggers: he started in the hall,
                    // HallwayDown is true, or he stands within 3 m vertically and 5.3 m flat of
                    // door 12.
                    if (_otIn) TurbBegin("he starts in the hall");
                    else if (HallwayDown) TurbBegin("both are down");
                    else if (_otHas12 && Mathf.Abs(me.y - _otD12.y) < 3f && Flat(me - _otD12) < 5.3f) TurbBegin("he is at the door");
                    // Until the beat begins, the rest of the tick is skipped.
                    if (!_otOn) return WayOut;
                }
                // His signed distance east of door 12 along the hall axis; 4 m inside reads 4.
                // Without door 12 it falls back to 99 inside the hall and 0 outside.
                float past = _otHas12 ? Vector3.Dot(Flatten(me - _otD12), _otEast) : inHall ? 99f : 0f;
                // Door 12 is held open every frame until it starts closing or is sealed.
                if (!_otSealed && !_otClosing) SwingDam.OpenBlastDoor(12);
                if (_otDoor8 && !_otGone) SwingDam.OpenBlastDoor(8);
                // While the shark holds him, the water timer and let-go flag are reset and the
                // rest of the tick waits.
                if (SwingShark.Holding)
                {
                    _otWet = 0f;
                    _otLetGo = false;
                    return WayOut;
                }
                if (!_otFire)
                {
                    // The men open fire at the end of TurbLine's bark or 2.5 s after the beat
                    // began, whichever comes first.
                    if (_barkText == TurbLine && Time.unscaledTime > _barkStartAt + _barkLen) TurbFire("the line's end");
                    else if (now > _otT0 + 2.5f) TurbFire("2.5 s");
                }
                // He counts as in once he is in the hall zone, or over 1 m past door 12 while
                // within 4 m vertically and 8 m flat of it.
                if (!_otIn && (inHall || (_otHas12 && past > 1f && Mathf.Abs(me.y - _otD12.y) < 4f && Flat(me - _otD12) < 8f)))
                {
                    _otIn = true;
                    SwingArmy.EnterRoom("hall");
                    StartOut = 1;
                    SwingStoryGuide.CheckpointHere(SwingDam.HallStart, SwingDam.HallStartYaw);
                    OutLog("the hall · checkpoint (31, 1): the west bay, 3 m inside door 12");
                }
                if (!_otSealed)
                {
                    if (!_otClosing)
                    {
                        // The door starts closing once he is 6 m past it and inside the hall, or
                        // at once if there is no door 12.
                        if (_otIn && past >= 6f && (inHall || !_otHas12))
                        {
                            _otClosing = true;
                            SwingDam.CloseBlastDoor(12);
                        }
                    }
                    else if (past < 0.3f && !inHall)
                    {
                        // He slipped back out under the closing door, so it reopens and closing
                        // can start again later.
                        _otClosing = false;
                        SwingDam.OpenBlastDoor(12);
                        OutLog("the hall · he went back out under the closing door: door 12 opens again");
                    }
                    else if (SwingDam.BlastDoorShut(12))
                    {
                        // Sealing waits for the door to report itself shut, then SealHallway
                        // closes door 3 as well.
                        _otClosing = false;
                        _otSealed = true;
                        SealHallway();
                        OutLog("the hall · sealed: doors 3 and 12 shut behind him");
                    }
                }
                TurbMen(me, now, dt);
                TurbPrompts(me, now, inHall);
                TurbLesson(me, now);
                // Height flags update only while grounded, so they keep their last values in the
                // air.
                if (_motor.Grounded)
                {
                    _otLow = me.y < SwingDam.HallWestEnd.y - 1.2f;
                    _otOnFloor = me.y < SwingDam.HallWestStairFoot.y + 0.8f;
                }
                if (!_otAcross && _motor.Grounded)
                {
                    Vector3 west = SwingDam.HallWestEnd;
                    Vector3 eastEnd = SwingDam.HallEastEnd;
                    Vector3 mid = (west + eastEnd) * 0.5f;
                    // Crossing needs him grounded, more than 7 m east of the hall's midpoint along
                    // the axis, within 40 m of it, and either above the east end's height minus 1
                    // m or outside the pit.
                    if (Vector3.Dot(Flatten(me - mid), _otEast) > 7f && Flat(me - mid) < 40f
                        && (me.y > eastEnd.y - 1f || !SwingDam.InHallPit(me)))
                    {
                        _otAcross = true;
                        _otDoor8 = true;
                        _otLesson = false;
                        _otLetGo = false;
                        SwingWebSystem.StoryAnchor = null;
                        OutLog("the hall · beat 8 · on the east side: door 8 opens");
                    }
                }
                // Door 8 also opens when he comes within 3 m vertically and 5.3 m flat of it,
                // unless it already opened or _otGone is set.
                if (!_otDoor8 && !_otGone && _otHas8 && Mathf.Abs(me.y - _otD8.y) < 3f && Flat(me - _otD8) < 5.3f)
                {
                    _otDoor8 = true;
                    OutLog("the hall · he is at door 8: it opens");
                }
                TurbWater(me, dt);
            }
            catch (Exception e) { Oops("the hall's tick", e); }
            return WayOut;
        }

        private static bool TurbUp(SwingOpponent o)
        {
            // A man counts as up only if he exists, is not dead and has not been disabled or had
            // his corpse removed.
            return o != null && !o.Dead && !o.populationDisabled && !o.corpseRemoved;
        }

        // A living man of the hall's unit.
        private bool TurbMine(SwingOpponent o)
        {
            // Besides being up, the man must hold a slot in the hall's unit; with no unit, nobody
            // qualifies.
            if (!TurbUp(o) || _otUnit < 0) return false;
            SwingArmy.Slot slot = SwingArmy.SlotOf(o);
            return slot != null && slot.unit == _otUnit;
        }

        private static Vector3 TurbPelvis(SwingOpponent o)
        {
            // Falls back to the anchor when the body has no node array; both paths divide by U.
            if (o.N == null) return o.anchor / U;
            return o.N[0].pos / U;
        }

        private static Vector3 TurbChest(SwingOpponent o)
        {
            // Without nodes, the chest is taken as the anchor raised by PlankW.
            if (o.N == null) return o.anchor / U + Vector3.up * PlankW;
            return o.N[1].pos / U;
        }

        private static string TurbPost(int i)
        {
            // An index outside TurbPosts yields a generic "post i" name instead of throwing.
            if (i < 0 || i >= TurbPosts.Length) return "post " + i;
            return TurbPosts[i];
        }

        private static bool TurbInWater(Vector3 p)
        {
            // Water means inside the pit and below the hall's water level, so a man in the pit but
            // above the surface is dry.
            return SwingDam.InHallPit(p) && p.y < SwingDam.HallWaterY;
        }

        private int TurbUpCount()
        {
            // Counts only real slots of the hall's unit whose man is up.
            if (_otUnit < 0) return 0;
            int up = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.unit == _otUnit && s.state == SwingArmy.State.Real && TurbUp(s.man)) up++;
            }
            return up;
        }

        // The hall's men: the nearest one, the water's toll, and a fresh man out of frame.
        private void TurbMen(Vector3 me, float now, float dt)
        {
            // Cleared every frame so a man who died or left is never kept as the nearest.
            _otNear = null;
            if (_otUnit < 0) return;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            int up = 0;
            int freeIndex = -1;
            SwingArmy.Slot free = null;
            SwingOpponent drowned = null;
            float best = float.MaxValue;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.unit != _otUnit) continue;
                // The slot's index within the unit, counted from _otFirst; the range checks below
                // keep it inside _otManWet.
                int n = s.id - _otFirst;
                if (s.state == SwingArmy.State.Waiting)
                {
                    // Keeps the first waiting slot as the candidate for a new man.
                    if (free == null) { free = s; freeIndex = n; }
                }
                else if (s.state != SwingArmy.State.Real || !TurbUp(s.man))
                {
                    // A dead or non-real slot has its water timer reset, so a later man in that
                    // slot starts dry.
                    if (n >= 0 && n < _otManWet.Length) _otManWet[n] = 0f;
                }
                else
                {
                    up++;
                    Vector3 pelvis = TurbPelvis(s.man);
                    float d2 = (pelvis - me).sqrMagnitude;
                    // Nearest by squared pelvis distance, which avoids a square root and gives the
                    // same order.
                    if (d2 < best) { best = d2; _otNear = s.man; }
                    if (n >= 0 && n < _otManWet.Length)
                    {
                        if (TurbInWater(pelvis))
                        {
                            // A man dies after 0.35 s in the water without surfacing. At 60 fps
                            // (dt about 0.0167) that is about 21 frames, and at most one man
                            // drowns per frame.
                            _otManWet[n] += dt;
                            if (_otManWet[n] >= 0.35f && drowned == null)
                            {
                                drowned = s.man;
                                _otManWet[n] = 0f;
                            }
                        }
                        else _otManWet[n] = 0f;
                    }
                }
            }
            if (drowned != null)
            {
                // The cause is "shark" only for this hit; finally restores the previous cause even
                // if Hit throws.
                string cause = SwingArmy.Cause;
                SwingArmy.Cause = "shark";
                try { SwingOpponentDamage.Hit(drowned, 0f, 0f, 40f, 0f, null, 999f, false, -1, false, false); }
                finally { SwingArmy.Cause = cause; }
                // The drowned man is counted as down at once, before the refill check below.
                up--;
            }
            // A man is added only while a slot is waiting, fewer than the cap minus 2 are up
            // (under 6 with a cap of 8) and 0.5 s have passed since the last try. The timer
            // advances even if nobody gets placed.
            if (free != null && up < _otCap - 2 && now >= _otManAt)
            {
                _otManAt = now + 0.5f;
                // The new man appears only where his post, raised 1.2 m, is hidden from view.
                // Whether he holds fire follows whether the hall has opened fire.
                if (SwingBystanders.HiddenFromView((free.at + Vector3.up * 1.2f) * U) && SwingArmy.ManNext(_otUnit, true, !_otFire) != null)
                    OutLog(string.Format("the hall · a man placed out of frame at post {0} ({1}) · {2} up", freeIndex, TurbPost(freeIndex), up + 1));
            }
        }
    }
}
