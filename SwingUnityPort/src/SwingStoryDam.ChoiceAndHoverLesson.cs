/*
 * Runs the dam fight's closing stages: the Shark Man's two-way choice, the pull-back of the
 * opposition, the flight prompts and chopper markers, an in-fight hover lesson, and the
 * mission-passed card. TickChoice waits for the choice widget to report a pick. It then voices a
 * line, arms _escapeAt for UpdateFinale to act on later, and records the outcome through Decided
 * in PlayerPrefs. StepHoverLesson runs each frame: HoverScan refreshes which choppers are near or
 * held, HvDid marks lesson moves done, and at most one eligible undone move is offered through
 * HvAsk, resting after each timeout. StrikeFinale and StrikeHoverLesson clear the finale state so
 * TryAgain can restage a step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
    public sealed partial class SwingStoryDam : MonoBehaviour {
        /// <summary>
        /// Keeps the settings input open and the offering chopper alongside on every call until the
        /// choice widget's Step reports a pick. It then starts the settle window that SettleChoice
        /// reads. A pick of 1 takes the team-up branch; any other pick takes the kill branch.
        /// </summary>
        void TickChoice() {
            if (_input != null) _input.SetSettingsOpen(true);
            if (_his != null) _his.plan = SwingStoryDamChopper.Plan.Alongside;
            if (!_choice.Step()) return;
            _choiceSettling = true;
            _settleAt = Time.unscaledTime;
            if (_choice.Picked == 1) {
                if (_blueDoor != null) _blueDoor.Nod();
                // The subtitle's length comes from the clip when it loads and falls back to 1.5 s
                // otherwise, so the line still shows if the resource is absent.
                AudioClip touch = Resources.Load<AudioClip>("VO/dam_blue_touch");
                VoiceFromDoor(touch);
                _lineWho = "THE SHARK MAN";
                _lineText = "I'll be in touch.";
                _lineC = BlueC;
                _lineAt = Time.unscaledTime;
                _lineLen = touch != null ? touch.length : 1.5f;
                // The escape is deferred rather than started here. UpdateFinale calls _his.Escape
                // once Time.time passes this mark, which is 1.6 s of scaled time after the pick.
                _escapeAt = Time.time + 1.6f;
                _offer = 4;
                Decided(1);
                // The pledge is only recorded while _watchOffer is false.
                if (!_watchOffer) SwingMorality.Pledge(true, "teamed up with the Shark Man", "teamup", false);
                Log("the villain's choice: TEAM UP");
                return;
            }
            if (_blueDoor != null) _blueDoor.Nod();
            AudioClip notOver = Resources.Load<AudioClip>("VO/dam_blue_notover");
            VoiceFromDoor(notOver);
            _lineWho = "THE SHARK MAN";
            _lineText = "This isn't over.";
            _lineC = BlueC;
            _lineAt = Time.unscaledTime;
            _lineLen = notOver != null ? notOver.length : 1.5f;
            // Clearing takeable makes checks that read it, such as HoverScan's filter, pass over
            // this chopper.
            if (_his != null) _his.takeable = false;
            // This branch waits OgSurgeLen seconds before the escape instead of the team-up
            // branch's 1.6 s.
            _escapeAt = Time.time + OgSurgeLen;
            // Retracts under the same "teamup" key that the other branch pledges with.
            if (!_watchOffer) SwingMorality.Retract("teamup", false);
            _offer = 4;
            Decided(4);
            Log("the villain's choice: KILL HIM (he gets away)");
        }
        /// <summary>
        /// Ends the settle window when the widget reports Settled or when more than 3 s of unscaled
        /// time have passed since the pick, whichever comes first. Until then it re-asserts the
        /// open settings state on each call. Unscaled time keeps a changed time scale from
        /// stretching the timeout.
        /// </summary>
        void SettleChoice() {
            if (_choice.Settled || Time.unscaledTime - _settleAt > 3f) {
                _choiceSettling = false;
                _choice.Close();
                if (_input != null) _input.SetSettingsOpen(false);
            } else if (_input != null) {
                _input.SetSettingsOpen(true);
            }
        }
        /// <summary>
        /// Stores the outcome code under BossKey and saves at once. Code 3 also sends _his fleeing
        /// at topSpeed 45, but only if he is up and not already escaping. Codes 1, 2 and 4 get
        /// their own log text; any other code logs as "got away".
        /// </summary>
        void Decided(int how) {
            _decidedAt = Time.time;
            PlayerPrefs.SetInt(BossKey, how);
            PlayerPrefs.Save();
            if (how == 3 && _his != null && !_his.Down && _his.plan != SwingStoryDamChopper.Plan.Escape && _motor != null) {
                // The direction is the vector from the player to the chopper, so he flies straight
                // away from the player.
                _his.Escape(_his.Position - _motor.transform.position);
                _his.topSpeed = 45f;
            }
            string what;
            switch (how) {
                case 1: what = "allied"; break;
                case 2: what = "dead — he's the boss now"; break;
                case 4: what = "went for him; got away"; break;
                default: what = "got away"; break;
            }
            Log("the blue man: " + what + " (swing.story.boss = " + how + ")");
        }
        /// <summary>
        /// Sets _retreated, then branches on Villain. When Villain is false it recalls villains
        /// with 75f and stands the men down; when true it clears the wanted state. In both cases
        /// every live chopper other than _his that is not already escaping flees away from the
        /// player.
        /// </summary>
        void Retreat() {
            _retreated = true;
            if (!Villain) {
                SwingVanController.RecallVillains(75f);
                StandMenDown();
            } else {
                SwingWanted.Forget();
            }
            foreach (SwingStoryDamChopper h in _choppers) {
                if (h != null && !h.Down && h != _his && h.plan != SwingStoryDamChopper.Plan.Escape && _motor != null)
                    h.Escape(h.Position - _motor.transform.position);
            }
            Music("dam_escape", 0f, 4f);
            Log("the opposition pulls back");
        }
        /// <summary>
        /// Gives an objective line only while the fly card is up: "TAKE OUT THE OPPOSITION" before
        /// the offer starts, "TAKE HIM DOWN" while _killing, and null otherwise.
        /// </summary>
        string LineFly(Vector3 me) {
            if (!_flyCard) return null;
            if (_offer == 0) return "TAKE OUT THE OPPOSITION";
            if (_killing) return "TAKE HIM DOWN";
            return null;
        }
        /// <summary>
        /// Picks the nearest chopper by squared distance to carry the marker. The label sits 3
        /// units above it and the floor point at its position, and column is always false. Returns
        /// false when there is no fly card, the wheel lesson is running, the hover lesson has
        /// marked a target, or no chopper qualifies.
        /// </summary>
        bool WhereFly(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column) {
            at = floor = Vector3.zero;
            label = null;
            column = false;
            if (!_flyCard || SwingWheelLesson.Running) return false;
            if (_hvMarked) return false;
            SwingStoryDamChopper best = null;
            float bestD = float.MaxValue;
            foreach (SwingStoryDamChopper h in _choppers) {
                if (h == null || h.Down || h.Gone || h.plan == SwingStoryDamChopper.Plan.Escape) continue;
                // Before the kill, a chopper counts only when its police flag equals Villain and
                // it is not _his. During the kill, only _his counts.
                if (!_killing && (h.police != Villain || h == _his)) continue;
                if (_killing && h != _his) continue;
                float d = (h.Position - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            if (best == null) return false;
            at = best.Position + Vector3.up * 3f;
            floor = best.Position;
            label = _killing ? "HIM" : "CHOPPER";
            return true;
        }
        /// <summary>
        /// Always returns false with both outs null, so this stage never supplies a button prompt.
        /// </summary>
        bool ButtonFly(Vector3 me, out string key, out string what) {
            key = what = null;
            return false;
        }
        /// <summary>
        /// A hover-lesson move that is up takes priority while no offer runs. Otherwise the
        /// hold-to-fly prompt shows only when flight is enabled, the player is not flying or
        /// hovering, and no more than HvFlyFirst seconds have passed since the fly card. Exceptions
        /// go to Oops so a prompt failure cannot break the frame.
        /// </summary>
        void FlyPrompt() {
            try {
                if (_motor == null || _card != null || SwingCutscene.Playing || OgSurging || SwingAbilityWheel.Open) return;
                if (_hvUp >= 0 && _offer == 0) {
                    // _hvTwo is set by HvAsk's drop-out case when flight is enabled, which shows
                    // the drop-out and fly-on prompts as a pair.
                    if (_hvTwo) SwingHud.Prompt(_hvAskA, _hvAskB, SwingHud.Pri.Story);
                    else SwingHud.Prompt(_hvAskA, SwingHud.Pri.Story);
                    return;
                }
                // Once the offer has started, the fly prompt continues only during the kill.
                if ((_offer != 0 && !_killing) || _motor.Flying || SwingWheelLesson.Running) return;
                if (!SwingAbilityWheel.FlightEnabled || Time.time - _flyCardAt > HvFlyFirst) return;
                if (_hvLock != null && _hvLock.InHover) return;
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FLY", -1f), SwingHud.Pri.Story);
            } catch (Exception e) { Oops("the fight's prompt", e); }
        }
        /// <summary>
        /// True only in the Fly step with a lesson move up. DrawExtras uses it to hold back the fly
        /// toast.
        /// </summary>
        bool HoverPrompting { get { return _step == Fly && _hvUp >= 0; } }
        /// <summary>
        /// Builds the marker delegate once. The delegate reads _hvNear, or _hvNearKeep as a
        /// fallback, each time it is called, so it follows later changes. It returns the cabin
        /// point at local offset HvCabin, or null when there is no chopper or that chopper is down.
        /// </summary>
        void HoverHooks() {
            if (_hvMarkNear != null) return;
            _hvMarkNear = () => {
                SwingStoryDamChopper near = _hvNear != null ? _hvNear : _hvNearKeep;
                if (near == null || near.Down) return null;
                return near.transform.TransformPoint(HvCabin);
            };
        }
        /// <summary>
        /// Installs the hooks before clearing _ogUp, then wipes saved progress and per-fight state,
        /// so the lesson starts from nothing.
        /// </summary>
        void HoverLessonBegin() {
            try {
                HoverHooks();
                _ogUp.Clear();
                HoverLessonForget();
                HoverLessonReset();
            } catch (Exception e) { Oops("the hover's lesson, begun", e); }
        }
        /// <summary>
        /// Deletes the saved OgKey entries for both current and old move names, and drops the
        /// current names from _ogAsked. PlayerPrefs is saved only if a key was actually deleted.
        /// </summary>
        void HoverLessonForget() {
            bool changed = false;
            for (int j = 0; j < HvMoves.Length; j++) {
                if (PlayerPrefs.HasKey(OgKey + HvMoves[j])) { PlayerPrefs.DeleteKey(OgKey + HvMoves[j]); changed = true; }
                _ogAsked.Remove(HvMoves[j]);
            }
            for (int j = 0; j < HvOldMoves.Length; j++) {
                if (PlayerPrefs.HasKey(OgKey + HvOldMoves[j])) { PlayerPrefs.DeleteKey(OgKey + HvOldMoves[j]); changed = true; }
            }
            if (changed) PlayerPrefs.Save();
        }
        void HoverLessonReset() {
            // Six slots index the moves as HvAsk words them: 0 hover, 1 target, 2 hit, 3 next
            // target, 4 go there or drop a target, 5 drop out. Every array must hold at least six
            // entries.
            for (int j = 0; j < 6; j++) {
                _hvDone[j] = false;
                _hvCan[j] = false;
                _hvOffering[j] = false;
                _hvOffers[j] = 0;
                _hvUpFor[j] = 0f;
                _hvRestTill[j] = 0f;
            }
            // The stop-and-show hold is released before its flag is cleared so it is never left
            // held.
            if (_hvStopOn) { SwingStopShow.Release("the lesson reset"); _hvStopOn = false; }
            _hvNear = _hvNearKeep = _hvOn = _hvHpOf = null;
            _hvUp = -1;
            _hvTwo = false;
            _hvOther = _hvAny = _hvMarked = _hvFlew = _hvStopped = false;
            // The -1 values act as sentinels. The flick and drop counters re-baseline on the next
            // step, HvPickWords rebuilds its text, and the first dt after a reset is zero.
            _hvFlicks0 = -1;
            _hvDrops0 = -1;
            _hvPickMask = -1;
            _hvHp = 0f;
            _hvHurt = 0f;
            _hvLastAt = -1f;
            _hvHandWas = null;
            _hvPickWords = null;
        }
        /// <summary>
        /// Hides the lesson but keeps the done, offer and rest arrays, unlike HoverLessonReset. It
        /// releases the hold, undoes any move prompt that is up, and clears the current pick and
        /// the chopper references.
        /// </summary>
        void HoverLessonDown() {
            if (_hvStopOn) { SwingStopShow.Release("the lesson put away"); _hvStopOn = false; }
            for (int j = 0; j < HvMoves.Length; j++) if (OgUp(HvMoves[j])) Undo(HvMoves[j]);
            _hvUp = -1;
            _hvTwo = false;
            _hvNear = _hvNearKeep = _hvOn = null;
            _hvOther = false;
            _hvMarked = false;
        }
        /// <summary>
        /// The per-frame lesson driver. It scans, credits finished moves, works out which moves are
        /// possible now, offers the lowest eligible one with timeouts and rests, and manages the
        /// one-time stop-and-show for targeting.
        /// </summary>
        void StepHoverLesson(Vector3 me) {
            try {
                // Once the offer starts, or the motor or lock-on is missing, the lesson is put
                // down, but StepGive still runs on every path.
                if (_offer != 0 || _motor == null) { HoverLessonDown(); StepGive(); return; }
                if (_hvLock == null) _hvLock = _motor.GetComponent<SwingLockOn>();
                if (_hvLock == null) { HoverLessonDown(); StepGive(); return; }
                HoverHooks();
                SwingLockOn lockOn = _hvLock;
                float now = Time.unscaledTime;
                // dt is capped at 0.25 s. A 2 s hitch therefore adds only 0.25 s to a prompt's
                // visible time, and the first step adds nothing.
                float dt = _hvLastAt < 0f ? 0f : Mathf.Min(0.25f, now - _hvLastAt);
                _hvLastAt = now;
                // Records the counters on the first step so flicks and drops made before the
                // lesson do not count as done.
                if (_hvFlicks0 < 0) { _hvFlicks0 = lockOn.HoverFlicks; _hvDrops0 = lockOn.HoverDropsByLS; }
                bool inHover = lockOn.InHover;
                bool flight = SwingAbilityWheel.FlightEnabled;
                string hand = SwingAbilityWheel.SelectedName ?? "";
                if (_motor.Flying) _hvFlew = true;
                HoverScan(me, inHover);
                if (inHover) HvDid(0);
                if (inHover && _hvOn != null) HvDid(1);
                // If the tracked chopper went down, that counts as enough damage: 0.3 meets the
                // hit threshold below.
                if (_hvHpOf != null && _hvHpOf.Down) { _hvHurt = 0.3f; _hvHpOf = null; }
                // The first frame on a new chopper only records its health. Later frames add
                // positive losses and ignore healing. For example, 1.0 to 0.85 to 0.7 sums to 0.3,
                // which completes move 2.
                if (inHover && _hvOn != null) {
                    if (_hvHpOf != _hvOn) {
                        _hvHpOf = _hvOn;
                        _hvHp = _hvOn.health;
                    } else {
                        float lost = _hvHp - _hvOn.health;
                        if (lost > 0f) _hvHurt += lost;
                        _hvHp = _hvOn.health;
                    }
                } else {
                    _hvHpOf = null;
                }
                if (_hvHurt >= 0.3f) HvDid(2);
                // Any change in the lock-on's counters since the stored baseline completes the
                // move, and the baseline moves up to match.
                if (lockOn.HoverFlicks != _hvFlicks0) { _hvFlicks0 = lockOn.HoverFlicks; HvDid(3); }
                if (inHover && lockOn.HoverMarked && flight && _motor.Zooming) HvDid(4);
                if (lockOn.HoverDropsByLS != _hvDrops0) { _hvDrops0 = lockOn.HoverDropsByLS; HvDid(5); }
                // Taking a power other than flight from the wheel while hovering shows the player
                // already knows the wheel, so its lesson stops.
                if (inHover && _hvHandWas != null && hand != _hvHandWas && hand != "FLIGHT" && hand.Length > 0 && SwingWheelLesson.Running) {
                    SwingWheelLesson.Stop();
                    Log("the wheel's lesson put away: he has just taken " + hand + " in the hover");
                }
                _hvHandWas = inHover ? hand : null;
                bool wheelFree = !SwingWheelLesson.Running;
                bool bare = inHover && lockOn.HoverBare;
                bool onOne = inHover && _hvOn != null;
                bool ready = !inHover && lockOn.HoverReady;
                // While the player has not flown and the fly card is younger than HvFlyFirst, move
                // 0 is held back so the fly prompt has room.
                bool early = !_hvFlew && Time.time - _flyCardAt < HvFlyFirst;
                // After these two lines _hvNearKeep is _hvNear when marking is possible and null
                // otherwise. The marker delegate falls back to it while _hvNear is null.
                if (_hvNear != null) _hvNearKeep = _hvNear;
                bool canMark = bare && _hvNear != null && !lockOn.HoverPressDrops;
                if (!canMark) _hvNearKeep = null;
                bool hit = _hvDone[2];
                // The player has already hit something and is in a bare hover where the press
                // would drop out instead of marking.
                bool drops = hit && bare && !canMark && lockOn.HoverPressDrops;
                // Every move needs the wheel lesson stopped. Moves 3 to 5 also need move 2 (hit)
                // done, and move 3 needs another chopper on screen.
                _hvCan[0] = wheelFree && ready && _hvAny && !early;
                _hvCan[1] = wheelFree && canMark;
                _hvCan[2] = wheelFree && onOne;
                _hvCan[3] = wheelFree && hit && onOne && _hvOther;
                // Move 4 applies either while a target is marked and the player is not zooming
                // yet, or in a bare hover where the press would not drop out.
                _hvCan[4] = wheelFree && hit && flight && inHover && (lockOn.HoverMarked ? !_motor.Zooming : bare && !drops);
                _hvCan[5] = wheelFree && hit && drops;
                // Takes the lowest-index move that is undone and possible. A move already being
                // offered keeps its place; any other needs fewer than 3 offers and an expired
                // rest.
                int pick = -1;
                for (int j = 0; j < 6 && pick < 0; j++) {
                    if (_hvDone[j] || !_hvCan[j]) continue;
                    if (_hvOffering[j] || (_hvOffers[j] < 3 && now >= _hvRestTill[j])) pick = j;
                }
                // A newly offered move counts one more offer and starts its visible-time clock at
                // zero.
                if (pick >= 0 && !_hvOffering[pick]) {
                    _hvOffering[pick] = true;
                    _hvOffers[pick]++;
                    _hvUpFor[pick] = 0f;
                    OutLog("lesson · " + HvMoves[pick] + " offered (" + _hvOffers[pick] + " of 3)");
                }
                // The clock runs only while the prompt is actually visible and no stop-and-show
                // hold is on.
                bool shown = pick >= 0 && SwingHud.Play && _card == null && !OgSurging;
                if (shown && !_hvStopOn) {
                    _hvUpFor[pick] += dt;
                    if (_hvUpFor[pick] > HvOfferFor) {
                        _hvOffering[pick] = false;
                        // The rest grows with each offer: 20 s after the first timeout and 40 s
                        // after the second. After the third, _hvOffers is 3, so the pick rule
                        // never offers that move again.
                        _hvRestTill[pick] = now + 20f * _hvOffers[pick];
                        OutLog("lesson · " + HvMoves[pick] + " left " + HvOfferFor.ToString("0") + " s: rests"
                            + (_hvOffers[pick] >= 3 ? ", not offered again this fight" : " " + (20f * _hvOffers[pick]).ToString("0") + " s"));
                        pick = -1;
                    }
                }
                // Undoes every other move's prompt so at most one lesson move shows at a time.
                for (int j = 0; j < 6; j++) if (j != pick && OgUp(HvMoves[j])) Undo(HvMoves[j]);
                _hvUp = pick;
                if (pick >= 0) HvAsk(pick, hand, flight, lockOn);
                StepGive();
                // True only when the target move is up and the delegate finds a cabin point.
                // WhereFly hides its chopper marker while this is set.
                _hvMarked = pick == 1 && _hvMarkNear().HasValue;
                // Happens at most once per reset, guarded by _hvStopped.
                if (!_hvStopped && pick == 1 && _hvMarked && shown) {
                    _hvStopped = true;
                    _hvStopOn = true;
                    SwingStopShow.Hold(OutKeyLS, "TARGET THE HELICOPTER", "YOU STAY IN THE AIR, LOCKED ON IT", _hvMarkNear);
                    Log("the hover's lesson · stop and show: " + HvMoves[1]);
                }
                // The hold ends when the target move is done, when another move is up, or when
                // SwingStopShow stops holding. The release reason names which case applied.
                if (_hvStopOn && (_hvDone[1] || pick != 1 || !SwingStopShow.Holding)) {
                    SwingStopShow.Release(HvMoves[1] + (_hvDone[1] ? " done" : pick != 1 ? " (not there to do now)" : " (timed out)"));
                    _hvStopOn = false;
                }
            } catch (Exception e) { _hvMarked = false; _hvUp = -1; Oops("the hover's lesson", e); }
        }
        /// <summary>
        /// Repeated calls do nothing. The first call stops the move's offer, logs whether its
        /// prompt was showing, and undoes the prompt if it is up.
        /// </summary>
        void HvDid(int i) {
            if (_hvDone[i]) return;
            _hvDone[i] = true;
            _hvOffering[i] = false;
            OutLog("lesson · " + HvMoves[i] + " done" + (_hvUp == i ? "" : " (its prompt was not up)"));
            if (OgUp(HvMoves[i])) Undo(HvMoves[i]);
        }
        /// <summary>
        /// Builds the prompt for move i into _hvAskA, plus _hvAskB for drop-out when flight is
        /// enabled. It also chooses the key, which is OutKeyLS unless a case changes it. Only the
        /// target move passes the marker delegate to Do.
        /// </summary>
        void HvAsk(int i, string hand, bool flight, SwingLockOn L) {
            _hvTwo = false;
            string key = OutKeyLS;
            string words;
            Func<Vector3?> mark = null;
            switch (i) {
                case 0:
                    words = "HOVER";
                    _hvAskA = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", words);
                    break;
                case 1:
                    words = "TARGET IT";
                    _hvAskA = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", words);
                    mark = _hvMarkNear;
                    break;
                case 2:
                    // Holding gun, electric or fire asks the player to use it. Any other power
                    // asks them to hold the wheel, with the text built from the powers available.
                    if (hand == "GUNNER" || hand == "ELECTRIC" || hand == "FIRE") {
                        words = hand == "GUNNER" ? "SHOOT IT" : hand == "ELECTRIC" ? "SHOCK IT" : "BURN IT";
                        _hvAskA = SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", words, -1f);
                        key = SwingPrompt.RT;
                    } else {
                        words = HvPickWords();
                        _hvAskA = SwingAsk.Hold(SwingBtn.LB, "TAB", words, -1f);
                        key = WheelKey;
                    }
                    break;
                case 3:
                    words = "NEXT TARGET";
                    // On a pad this is a right-stick tilt that also accepts left; on a keyboard
                    // either comma or period works.
                    if (SwingPrompt.Pad) {
                        _hvAskA = SwingAsk.Tilt(SwingBtn.RS, Vector2.right, "MOUSE", words);
                        _hvAskA.dir2 = Vector2.left;
                    } else {
                        _hvAskA = SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, ",", ".", words, SwingGesture.Press);
                    }
                    key = SwingPrompt.Key("RS", ", .");
                    break;
                case 4:
                    if (L.HoverMarked) {
                        words = "GO THERE";
                        _hvAskA = SwingAsk.Together(SwingBtn.RT, SwingBtn.A, "LEFT CLICK", "SPACE", words);
                        key = SwingPrompt.Key("RT + A", "LEFT CLICK + SPACE");
                    } else {
                        words = "DROP A TARGET";
                        _hvAskA = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", words);
                    }
                    break;
                default:
                    words = "DROP OUT";
                    _hvAskA = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", words);
                    if (flight) {
                        _hvAskB = SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FLY ON", -1f);
                        _hvTwo = true;
                    }
                    break;
            }
            Do(HvMoves[i], key, words, mark, null);
        }
        /// <summary>
        /// Caches the text by a 3-bit mask of available powers. For example, gunner and fire give
        /// mask 5 and "PICK GUNS OR FIRE  ·  YOU STAY UP". All three give "GUNS, ELECTRIC OR FIRE",
        /// and none gives "A POWER".
        /// </summary>
        string HvPickWords() {
            bool guns = HvHas("GUNNER");
            bool electric = HvHas("ELECTRIC");
            bool fire = HvHas("FIRE");
            int mask = (guns ? 1 : 0) | (electric ? 2 : 0) | (fire ? 4 : 0);
            if (mask == _hvPickMask && _hvPickWords != null) return _hvPickWords;
            _hvPickMask = mask;
            var picks = new List<string>(3);
            if (guns) picks.Add("GUNS");
            if (electric) picks.Add("ELECTRIC");
            if (fire) picks.Add("FIRE");
            string which = picks.Count == 0 ? "A POWER"
                : picks.Count == 1 ? picks[0]
                : string.Join(", ", picks.GetRange(0, picks.Count - 1)) + " OR " + picks[picks.Count - 1];
            _hvPickWords = "PICK " + which + "  ·  YOU STAY UP";
            return _hvPickWords;
        }
        /// <summary>
        /// Every set counts as available unless the wheel is story-locked.
        /// </summary>
        static bool HvHas(string set) {
            return !SwingAbilityWheel.StoryLocked || SwingAbilityWheel.StoryHas(set);
        }
        /// <summary>
        /// Clears the per-frame results, then walks the opposing choppers, skipping _his and any
        /// that are down, gone, escaping or untakeable. The chopper whose damage the lock-on holds
        /// becomes _hvOn and skips the other checks. A cabin within 150 units sets _hvAny; one
        /// within 300 units of the camera and inside the central view sets _hvOther. _hvNear
        /// becomes the lowest-cost take.
        /// </summary>
        void HoverScan(Vector3 me, bool inHover) {
            _hvNear = null;
            _hvOn = null;
            _hvOther = false;
            _hvAny = false;
            SwingLockOn lockOn = _hvLock;
            SwingHeliDamage held = lockOn.HoverHeli;
            Camera cam = Camera.main;
            bool villain = Villain;
            // Taking is possible from a bare hover, or from just before hovering when flight is
            // enabled and the hover is ready.
            bool canTake = lockOn.HoverBare || (!inHover && SwingAbilityWheel.FlightEnabled && lockOn.HoverReady);
            // A near target is wanted until the target move is done, and again once the hit move
            // is done.
            bool wantNear = !_hvDone[1] || _hvDone[2];
            float best = float.MaxValue;
            for (int j = 0; j < _choppers.Count; j++) {
                SwingStoryDamChopper h = _choppers[j];
                if (h == null || h.Down || h.Gone || h.plan == SwingStoryDamChopper.Plan.Escape || h.police != villain || h == _his || !h.takeable) continue;
                SwingHeliDamage damage = h.Rig != null ? h.Rig.Damage : null;
                if (held != null && damage == held) { _hvOn = h; continue; }
                Vector3 cabin = h.transform.TransformPoint(HvCabin);
                bool inRange = (cabin - me).sqrMagnitude <= 22500f;
                if (inRange) _hvAny = true;
                if (cam != null && (cabin - cam.transform.position).sqrMagnitude < 90000f) {
                    Vector3 view = cam.WorldToViewportPoint(cabin);
                    // z > 0.3 keeps points in front of the camera, and the 0.06 margins trim 6%
                    // from each screen edge.
                    if (view.z > 0.3f && view.x > 0.06f && view.x < 0.94f && view.y > 0.06f && view.y < 0.94f) _hvOther = true;
                }
                if (canTake && wantNear && inRange && damage != null && lockOn.HoverWouldTake(damage, out float cost) && cost < best) {
                    best = cost;
                    _hvNear = h;
                }
            }
        }
        /// <summary>
        /// Records the card's start time, grants powers for the Done step, then runs the day, sound
        /// and music changes.
        /// </summary>
        void EnterPassed() {
            _passedAt = Time.unscaledTime;
            _passedShown = true;
            PowersFor(Done);
            Daybreak();
            SwingSfx.Ui("finish");
            Music(null, 0f, 2f);
            Log("MISSION PASSED · ALL POWERS UNLOCKED");
        }
        /// <summary>
        /// Stays on Passed until 6.5 s of unscaled time have passed since EnterPassed, then moves
        /// to Done.
        /// </summary>
        int TickPassed(Vector3 me) {
            if (Time.unscaledTime - _passedAt > 6.5f) return Done;
            return Passed;
        }
        void DrawPassed(float W, float H, float k) {
            float t = Time.unscaledTime - _passedAt;
            // Ramps in over DuckBark seconds and out across 5.6 to 6.3 s, just before TickPassed
            // moves on at 6.5 s.
            float alpha = Smooth(t / DuckBark) * (1f - Smooth((t - 5.6f) / 0.7f));
            if (alpha <= 0.002f) return;
            string title = "MISSION PASSED";
            string sub = "ALL POWERS UNLOCKED";
            float y = H * 0.3f;
            float w = SwingUI.Width(title, 44f, true) + 160f * k;
            Rect block = new Rect(W * 0.5f - w * 0.5f, y - 6f * k, w, 110f * k);
            // SwingHud.Block may move the rect, so y shifts by the same offset and the plate and
            // text follow.
            y += SwingHud.Block(block, SwingHud.Id("dam.passed")).y - block.y;
            SwingUI.Plate(new Rect(block.x, y - 6f * k, w, 110f * k), 0.5f * alpha);
            SwingUI.Text(new Rect(0f, y, W, 58f * k), title, 44f, new Color(SwingUI.GoodC.r, SwingUI.GoodC.g, SwingUI.GoodC.b, alpha), TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(0f, y + 56f * k, W, 40f * k), sub, 28f, new Color(SwingUI.Ink.r, SwingUI.Ink.g, SwingUI.Ink.b, alpha), TextAnchor.MiddleCenter, true);
            SwingHud.EndBlock();
        }
        void UpdateFinale() {
            if (_watchOffer && _motor) OfferTick(_motor.transform.position);
            // Setting _escapeAt to -1 disarms the timer, so the deferred escape fires once.
            if (_escapeAt > 0f && Time.time > _escapeAt && _his != null && _motor) {
                _escapeAt = -1f;
                _his.Escape(_his.Position - _motor.transform.position);
                _his.topSpeed = 45f;
            }
        }
        void DrawExtras(float W, float H, float k) {
            // In the Fly step before the offer, this shows the chopper count. The toast shows once
            // per fly card, because _flyToldFor records the card time, and only between 2.5 and 16
            // s after the card while no lesson prompt is up.
            if (_step == Fly && _flyCard && _offer == 0) {
                SwingHud.Count("dam.choppers", "CHOPPERS LEFT", Opposing(), Villain ? BlueC : SwingAbilityWheel.ColourOf("FLIGHT"), 10);
                float since = Time.time - _flyCardAt;
                if (_flyToldFor != _flyCardAt && since > 2.5f && since < 16f && !SwingWheelLesson.Running && !HoverPrompting) {
                    _flyToldFor = _flyCardAt;
                    SwingToast.Say("FLY INTO THEM AT SPEED  ·  OR ANY ABILITY", SwingToast.Rank.Info, HvOfferFor, "dam.fly", false);
                }
            }
            // _offer 3 draws the Shark Man's line and the two-way choice beneath it.
            if (_step == Fly && _offer == 3) {
                float y = H * 0.54f;
                DrawSub(W, H, k, y, "THE SHARK MAN", BlueC, "You're impressive. We should team up.", 1f);
                _choice.Draw(y + NightTod * k, "TEAM UP", "KILL HIM", 1f);
            }
            if (_step == Passed && _passedShown) DrawPassed(W, H, k);
            // The black fade is drawn last so it covers everything above.
            float fade = FadeBlack();
            if (fade > 0.002f) SwingUI.Fill(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, fade));
        }
        /// <summary>
        /// An offer that is hidden or frozen is closed first, then the door objects are destroyed
        /// and their references cleared. Flags and timers are reset, and the settings input is
        /// closed unless a cutscene is playing.
        /// </summary>
        void StrikeFinale() {
            if (_hid != null || _froze) OfferOver();
            if (_blueDoor != null) Destroy(_blueDoor.gameObject);
            if (_strap != null) Destroy(_strap.gameObject);
            if (_doorVoice != null) Destroy(_doorVoice.gameObject);
            if (_doorLight != null) Destroy(_doorLight.gameObject);
            _blueDoor = null;
            _strap = null;
            _doorVoice = null;
            _his = null;
            _doorLight = null;
            _flyCard = _launched = _retreated = _passedShown = _killing = _watchOffer = false;
            _offer = 0;
            _escapeAt = -1f;
            _flyCardAt = 0f;
            if (_input != null && !SwingCutscene.Playing) _input.SetSettingsOpen(false);
            StrikeHoverLesson();
        }
        /// <summary>
        /// Puts the lesson down while its references are still valid, then wipes saved and
        /// per-fight progress. Clearing _hvLock makes the next step fetch the lock-on again.
        /// </summary>
        void StrikeHoverLesson() {
            try {
                HoverLessonDown();
                HoverLessonForget();
                HoverLessonReset();
                _hvLock = null;
            } catch (Exception e) { Oops("the hover's lesson, put away", e); }
        }
        /// <summary>
        /// Cross uses its own retry. Any other step moves the player to the step's start spot and
        /// facing when both are found, then restages the step and returns it unchanged.
        /// </summary>
        int TryAgain(int step) {
            if (step == Cross) return TryAgainCross();
            if (FindHim() && StartSpot(step, out Vector3 spot, out float yaw)) {
                SwingFastTravel.ToSpot(_motor, spot, out string why);
                _motor.FaceYaw(yaw);
            }
            StageFor(step);
            return step;
        }
        public static void ColumnOn() { It.SetColumn(true); }
        public static void ColumnOff() { It.SetColumn(false); }
    }
}
