/*
 * Runs the dam chapter's step flow: static entry points wrap per-step instance methods in
 * try/catch and report failures through Oops, returning a neutral value so a broken step never
 * throws into its caller. An integer step is routed through switch statements to its entry, tick,
 * objective, marker, prompt and start-spot handlers, with _step recording the one in play.
 * StageFor and Before rebuild the world for a step, or for before the chapter: powers, weather,
 * clock, dam and yacht. LateUpdate holds the chapter's clock and weather while a step runs, plays
 * out the dawn and the deferred tidy-up after Finished, and eases AudioListener.volume down under
 * narration started by Speak and back up in StepDuck.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {

        /// <summary>
        /// Decides by priority: no running step or motor gives false; holding the case or a pending
        /// roll gives true even in a vehicle; driving or standing at the helm gives false;
        /// otherwise true only when he is near the case or near the truck's back at the right step.
        /// Distances are compared squared, so no square root is taken.
        /// </summary>
        public static bool OwnsY
        {
            get
            {
                var it = _it;
                if (it == null || it._step == 0 || it._motor == null) return false;
                // _rollAt at or above zero counts as a roll in progress, so it is checked ahead of
                // the vehicle test.
                if (SwingCase.Held || it._rollAt >= 0f) return true;
                if (SwingDriver.Active || SwingBoats.AtHelm) return false;
                var p = it._motor.transform.position;
                var cc = SwingCase.It;
                // A stowed case counts only during In. With the case 3 units away, 9 is under
                // 10.24 (3.2 squared), so this returns true.
                if (cc != null && (!cc.Stowed || it._step == In)
                    && (cc.Middle - p).sqrMagnitude < 3.2f * 3.2f) return true;
                // The truck's back only counts at Dock or Load, and only before the case is out or
                // aboard, within 3.4 units.
                if (it._truckBack != null && !it._caseOut && !it._caseAboard
                    && (it._step == Dock || it._step == Load)
                    && (it._truckBack.transform.position - p).sqrMagnitude < 3.4f * 3.4f) return true;
                return false;
            }
        }

        /// <summary>
        /// Only starts the step; each frame's work then comes from Tick.
        /// </summary>
        public static void Enter(int step)
        {
            try { It.Begin(step); } catch (Exception e) { Oops("entering " + Name(step), e); }
        }

        /// <summary>
        /// Returns the step to be in after this frame. If no player is found, or anything throws,
        /// the same step comes back, so the caller stays where it was.
        /// </summary>
        public static int Tick(int step, Vector3 me, float t)
        {
            try
            {
                var it = It;
                // Safety net: if Begin somehow didn't run, start here.
                if (it._step != step) it.Begin(step);
                if (!it.FindHim()) return step;
                return it.StepNow(step, me, t);
            }
            catch (Exception e) { Oops(Name(step), e); return step; }
        }

        /// <summary>
        /// A failure reads as null, the same as having no objective line to show.
        /// </summary>
        public static string Objective(int step, Vector3 me)
        {
            try { return It.Line(step, me); }
            catch (Exception e) { Oops("the objective of " + Name(step), e); return null; }
        }

        /// <summary>
        /// On failure every out is zeroed and false is returned, so the caller simply draws no
        /// marker.
        /// </summary>
        public static bool Mark(int step, Vector3 me,
                                out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            try { return It.Where(step, me, out at, out floor, out label, out column); }
            catch (Exception e) { Oops("the marker of " + Name(step), e); at = floor = Vector3.zero; label = null; column = false; return false; }
        }

        /// <summary>
        /// Failure clears both strings and returns false, meaning no prompt is shown.
        /// </summary>
        public static bool Prompt(int step, Vector3 me, out string key, out string what)
        {
            try { return It.Button(step, me, out key, out what); }
            catch (Exception e) { Oops("the prompt of " + Name(step), e); key = what = null; return false; }
        }

        /// <summary>
        /// False means no fixed start position; the zeroed outs should then be ignored.
        /// </summary>
        public static bool Spot(int step, out Vector3 at, out float yaw)
        {
            try { return It.StartSpot(step, out at, out yaw); }
            catch (Exception e) { Oops("the start of " + Name(step), e); at = Vector3.zero; yaw = 0f; return false; }
        }

        public static void Stage(int step)
        {
            try { It.StageFor(step); } catch (Exception e) { Oops("staging " + Name(step), e); }
        }

        /// <summary>
        /// On failure the current step is returned, so a failed retry leaves the step as it was.
        /// </summary>
        public static int Retry(int step)
        {
            try { return It.TryAgain(step); } catch (Exception e) { Oops("the retry of " + Name(step), e); return step; }
        }

        /// <summary>
        /// Each release has its own try, so the first one failing still lets the second run. The
        /// instance cleanup is skipped when no instance was ever made.
        /// </summary>
        public static void Strike()
        {
            try { SwingDam.SeaOriginalLetGo("the chapter was put away"); }
            catch (Exception e) { Oops("letting the original sea walk go", e); }
            try { SwingDam.SeaPlainLetGo("the chapter was put away"); }
            catch (Exception e) { Oops("letting version 2 of the sea walk go", e); }
            if (_it == null) return;
            try { _it.StrikeAll(); } catch (Exception e) { Oops("putting the chapter away", e); }
        }

        /// <summary>
        /// Zero in _step means no chapter step is in play; Before, Finished and leaving the story
        /// all set it back to zero.
        /// </summary>
        public static bool Running { get { return _it != null && _it._step != 0; } }

        /// <summary>
        /// Sets _step before anything else so handlers that read _step see the new value, and
        /// resets _t. The previous step is named in the log only when it was nonzero and different.
        /// The night and weather are held before the Enter handler runs.
        /// </summary>
        private void Begin(int step)
        {
            var was = _step;
            _step = step; _t = 0f;
            FindHim();
            Log("step " + Name(step) + (was != 0 && was != step ? " (from " + Name(was) + ")" : ""));
            WarmLooks();
            HoldTheNight(true, step);
            // Only the listed steps have an entry handler; any other value still becomes _step but
            // gets no setup.
            switch (step)
            {
                case Drive: EnterDrive(); break;
                case Dock: EnterDock(); break;
                case Load: EnterLoad(); break;
                case Cross: EnterCross(); break;
                case In: EnterIn(); break;
                case Signal: EnterSignal(); break;
                case WayOut: EnterWayOut(); break;
                case Yard: EnterYard(); break;
                case Bridge: EnterBridge(); break;
                case Fly: EnterFly(); break;
                case Done: EnterPassed(); break;
            }
        }

        /// <summary>
        /// Stores this frame's t first so the Tick handlers can read _t. WayOut and Yard share
        /// TickOut, which tells them apart by _step rather than by the argument.
        /// </summary>
        private int StepNow(int step, Vector3 me, float t)
        {
            _t = t;
            switch (step)
            {
                case Drive: return TickDrive(me);
                case Dock: return TickDock(me);
                case Load: return TickLoad(me);
                case Cross: return TickCross(me);
                case In: return TickIn(me);
                case Signal: return TickSignal(me);
                case WayOut: return TickOut(me);
                case Yard: return TickOut(me);
                case Bridge: return TickBridge(me);
                case Fly: return TickFly(me);
                case Done: return TickPassed(me);
                default: return step;
            }
        }

        /// <summary>
        /// Readable labels for logs and error messages; an unknown step falls back to its number.
        /// </summary>
        private static string Name(int s)
        {
            switch (s)
            {
                case Drive: return "the drive to the bridge";
                case Dock: return "to the dock";
                case Load: return "the case aboard";
                case Cross: return "the crossing";
                case In: return "the way in";
                case Signal: return "the chamber";
                case WayOut: return "the way out";
                case Yard: return "the corridors and the yard";
                case Bridge: return "the bridge";
                case Fly: return "the opposition";
                case Done: return "mission passed";
                default: return s.ToString();
            }
        }

        /// <summary>
        /// No objective while a card is up; Done has no objective line.
        /// </summary>
        private string Line(int step, Vector3 me)
        {
            if (_card != null) return null;
            switch (step)
            {
                case Drive: return LineDrive(me);
                case Dock: return LineDock(me);
                case Load: return LineLoad(me);
                case Cross: return LineCross(me);
                case In: return LineIn(me);
                case Signal: return LineSignal(me);
                case WayOut: return LineWayOut(me);
                case Yard: return LineYard(me);
                case Bridge: return LineBridge(me);
                case Fly: return LineFly(me);
                default: return null;
            }
        }

        /// <summary>
        /// Hidden while a card or cutscene is showing. column defaults to true, but every routed
        /// handler assigns all the outs itself.
        /// </summary>
        private bool Where(int step, Vector3 me,
                           out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero; label = null; column = true;
            if (_card != null || SwingCutscene.Playing) return false;
            switch (step)
            {
                case Drive: return WhereDrive(me, out at, out floor, out label, out column);
                case Dock: return WhereDock(me, out at, out floor, out label, out column);
                case Load: return WhereLoad(me, out at, out floor, out label, out column);
                case Cross: return WhereCross(me, out at, out floor, out label, out column);
                case In: return WhereIn(me, out at, out floor, out label, out column);
                case Signal: return WhereSignal(me, out at, out floor, out label, out column);
                case WayOut: return WhereWayOut(me, out at, out floor, out label, out column);
                case Yard: return WhereYard(me, out at, out floor, out label, out column);
                case Bridge: return WhereBridge(me, out at, out floor, out label, out column);
                case Fly: return WhereFly(me, out at, out floor, out label, out column);
                default: return false;
            }
        }

        /// <summary>
        /// Drive, Dock and Load share one prompt handler, which is passed the step to tell them
        /// apart. In, Signal and Done never show a prompt.
        /// </summary>
        private bool Button(int step, Vector3 me, out string key, out string what)
        {
            key = what = null;
            if (_card != null || SwingCutscene.Playing) return false;
            switch (step)
            {
                case Drive:
                case Dock:
                case Load:
                    return ButtonDrive(step, me, out key, out what);
                case Cross:
                    return ButtonCross(me, out key, out what);
                case WayOut:
                    return ButtonWayOut(me, out key, out what);
                case Yard:
                    return ButtonYard(me, out key, out what);
                case Bridge:
                    return ButtonBridge(out key, out what);
                case Fly:
                    return ButtonFly(me, out key, out what);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Drive always returns false, so it has no fixed restart spot. Dock, Load and Cross share
        /// the dock start, but only once FindDock succeeds.
        /// </summary>
        private bool StartSpot(int step, out Vector3 at, out float yaw)
        {
            at = Vector3.zero; yaw = 0f;
            switch (step)
            {
                case Drive:
                    return false;
                case Dock:
                case Load:
                case Cross:
                {
                    if (!FindDock()) return false;
                    at = _dkStart; yaw = _dkStartYaw;
                    return true;
                }
                case In:
                {
                    if (!SwingDam.Built) return false;
                    // In picks among three starts: the sea hall facing its far end when StartAt is
                    // 1 or more; else the berth gangway facing the second point of PierCasePath,
                    // or PierGate when the path has fewer than two points; else the core door.
                    if (WayInBuilt && StartAt >= 1) { at = SwingDam.SeaHallStart; yaw = YawTo(at, SwingDam.SeaHallEnd); return true; }
                    if (WayInBuilt) { at = SwingDam.BerthGangway; yaw = YawTo(at, SwingDam.PierCasePath.Count > 1 ? SwingDam.PierCasePath[1] : SwingDam.PierGate); return true; }
                    at = SwingDam.CoreDoor; yaw = SwingDam.CoreDoorYaw;
                    return true;
                }
                case Signal:
                {
                    if (!SwingDam.Built) return false;
                    at = SwingDam.CoreDoor; yaw = SwingDam.CoreDoorYaw;
                    return true;
                }
                case Yard:
                {
                    if (!SwingDam.Built) return false;
                    // The yard's own start, else the corridors' start, else
                    // just inside the chamber's door.
                    if (StartOut >= 1 && SwingDam.YardReady) { at = SwingDam.YardStart; yaw = SwingDam.YardStartYaw; return true; }
                    // A CorrBStart equal to Vector3.zero is treated as not set.
                    if (SwingDam.CorrBStart != Vector3.zero) { at = SwingDam.CorrBStart; yaw = SwingDam.CorrBStartYaw; return true; }
                    // Flatten drops the height, so the 8-unit step from the centre toward the door
                    // is horizontal. A door at (20,5,0) from a centre at the origin gives a start
                    // at (8,0,0).
                    at = SwingDam.ChamberCentre + Flatten(SwingDam.ChamberDoorAt - SwingDam.ChamberCentre).normalized * 8f;
                    yaw = YawTo(at, SwingDam.ChamberDoorAt);
                    return true;
                }
                case WayOut:
                {
                    if (!SwingDam.Built) return false;
                    if (StartOut >= 1) { at = SwingDam.HallStart; yaw = SwingDam.HallStartYaw; return true; }
                    // Inside the chamber, facing its door.
                    at = SwingDam.ChamberCentre + Flatten(SwingDam.ChamberDoorAt - SwingDam.ChamberCentre).normalized * 8f;
                    yaw = YawTo(at, SwingDam.ChamberDoorAt);
                    return true;
                }
                case Bridge:
                {
                    if (!SwingDam.Built) return false;
                    at = SwingDam.BridgeIslandEnd; yaw = SwingDam.BridgeIslandEndYaw;
                    return true;
                }
                case Fly:
                {
                    if (!SwingDam.Built) return false;
                    // Turned half round from the stored yaw of the bridge's city end.
                    at = SwingDam.BridgeCityEnd; yaw = SwingDam.BridgeCityEndYaw + 180f;
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Vector3 is a struct passed by value, so zeroing y here leaves the caller's vector
        /// untouched.
        /// </summary>
        private static Vector3 Flatten(Vector3 v) { v.y = 0f; return v; }

        // What he owns at each step.
        private static void PowersFor(int step)
        {
            // Gives or takes each power, so staging a lower step also removes powers from later
            // steps.
            void Has(string w, bool on)
            {
                if (on) SwingAbilityWheel.StoryGive(w); else SwingAbilityWheel.StoryTake(w);
            }
            Has("SWING", step >= WayOut);
            // At Yard with StartOut of 1 or more, FIRE and ELECTRIC are given even though the step
            // is below Bridge.
            bool transmitting = step == Yard && StartOut >= 1;
            Has("FIRE", step >= Bridge || transmitting);
            Has("ELECTRIC", step >= Bridge || transmitting);
            Has("SPEED", step >= Fly);
            Has("FLIGHT", step >= Done);
            // FightsKey is 0 before WayOut and 1 from it on; Save writes the prefs out at once.
            PlayerPrefs.SetInt(FightsKey, step < WayOut ? 0 : 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Picks the latest power this step has and reselects it on the wheel only if the story
        /// actually holds it, so nothing absent from the wheel is ever selected.
        /// </summary>
        private static void SelectFor(int step)
        {
            string w = step >= Fly ? "SPEED"
                     : step >= Bridge ? "FIRE"
                     : step == Yard && StartOut >= 1 ? "ELECTRIC"
                     : step >= WayOut ? "SWING" : null;
            if (w != null && SwingAbilityWheel.StoryHas(w)) SwingAbilityWheel.Reselect(w);
        }

        /// <summary>
        /// The whole reset sits in one try, so an exception logs and skips whatever steps remain
        /// after it.
        /// </summary>
        public static void Before()
        {
            try
            {
                if (SwingDam.Built)
                {
                    SwingDam.ResetState();
                    SwingDam.SetBridgeClosed(false);
                    SwingDam.HoldBridgeOpen(false);
                    SwingDam.SetSearchlights(false);
                    SwingDam.GateAuto = true;
                }
                if (SwingDam.Mako != null) SwingDam.MakoAt(0);
                // The powers before the dam.
                foreach (var w in new[] { "SWING", "FIRE", "ELECTRIC", "SPEED", "FLIGHT" }) SwingAbilityWheel.StoryTake(w);
                PlayerPrefs.SetInt(FightsKey, 0); PlayerPrefs.DeleteKey(BossKey);
                SwingMorality.Retract("teamup", true);
                SwingStoryAsk.SideIsNow("before the dam");
                PlayerPrefs.DeleteKey(OutKey); PlayerPrefs.Save();
                SwingWheelLesson.Stop();
                ForgetDone();
                SwingArmy.Clear();
                // Clears the instance's step and night hold directly; StrikeAll is not run here.
                if (_it != null) { _it._nightHeld = false; _it._step = 0; }
                _dawn = false;
                SwingBoats.StoryMakoHelmLocked = false;
                // Only in weather Mode 0: state 3 turns to 2 over 60 seconds, state 0 is re-held
                // at 0, and any other state is left alone.
                if (SwingWeather.State == 3 && SwingWeather.Mode == 0)
                    SwingWeather.TurnTo(2, 60f);
                else if (SwingWeather.Mode == 0 && SwingWeather.State == 0)
                    SwingWeather.TurnTo(0, 60f);
                Log("before the dam: the island at rest, the bridge open, MAKO at her dock, its powers not his yet");
            }
            catch (Exception e) { Oops("putting the island back to before the chapter", e); }
        }

        // Put the island and him where this step is played from.
        private void StageFor(int step)
        {
            if (!FindHim()) return;
            StrikeAll(false);
            PowersFor(step);
            SelectFor(step);
            // The weather the step is worked in.
            SwingWeather.Hold(WeatherFor(step), 3600f);
            HoldTheNight(true, step);
            _crossFar = 0f;
            _crossK = step > Cross ? 1f : 0f;
            // The plant's state from scratch; the bridge closed until its own step.
            if (SwingDam.Built) SwingDam.ResetState();
            // The bridge stays closed for every step before Bridge.
            SwingDam.SetBridgeClosed(step < Bridge);
            switch (step)
            {
                case Drive:
                case Dock:
                case Load:
                    YachtToDock();
                    break;
                case Cross:
                    YachtToDock();
                    // Cross starts aboard with the case stowed; _caseAboard keeps whether the
                    // stowing succeeded.
                    _caseAboard = StowCaseOnMako();
                    PutHimAboard();
                    break;
                case In:
                    SwingDam.MakoAt(1);
                    // The three choices match StartSpot's for In: the chamber door without the way
                    // in, the sea hall when StartAt is 1 or more, else aboard with the case.
                    if (!WayInBuilt) StageAtChamberDoor();
                    else if (StartAt >= 1) StageAtSeaHall();
                    else { _caseAboard = StowCaseOnMako(); PutHimAboard(); }
                    break;
                case Signal:
                    SwingDam.MakoAt(1);
                    StageAtChamberDoor();
                    break;
                case Yard:
                    SwingDam.MakoAt(1);
                    CaseAfterSignal();
                    // Yard and WayOut both start with the alarm on at level 0.3.
                    if (SwingDam.Built) { SwingDam.SetAlarm(true); SwingDam.AlarmLevel = 0.3f; }
                    ForgetDone();
                    if (StartOut >= 1) StageYard(false);
                    else StageCorridors(false);
                    break;
                case WayOut:
                    SwingDam.MakoAt(1);
                    CaseAfterSignal();
                    if (SwingDam.Built) { SwingDam.SetAlarm(true); SwingDam.AlarmLevel = 0.3f; }
                    ForgetDone();
                    StageWayOut(false);
                    break;
                case Bridge:
                case Fly:
                    SwingDam.MakoAt(1);
                    StageAfterSignal();
                    break;
            }
            // Steps before WayOut clear the done record too; Yard and WayOut already cleared it in
            // their cases.
            if (step < WayOut) ForgetDone();
            // Run once here as LateUpdate does every frame during In, before ClockFor reads
            // WayDusk.
            if (step == In) StepWayK();
            var tod = UnityEngine.Object.FindAnyObjectByType<SwingTimeOfDay>();
            if (tod != null) tod.SetTOD(ClockFor(step));
            // The powers in the log are read back from the prefs key, not from the wheel.
            Log("staged for " + Name(step) + " (powers: " + PlayerPrefs.GetString("swing.story.powers", "") + "; the clock at " + ClockFor(step).ToString("0") + ")");
        }

        // The dam as the signal left it: alarm at 0.3, the rooms barred, the column on.
        private void StageAfterSignal()
        {
            if (!SwingDam.Built) return;
            CaseAfterSignal();
            SetColumn(true);
            for (int r = 0; r < 5; r++) SwingDam.CloseBlastDoor(r, 0.3f);
            SwingDam.ReadersLocked = true;
            SwingDam.SetAlarm(true);
            SwingDam.AlarmLevel = 0.3f;
        }

        /// <summary>
        /// Rebuilds the case at CaseStuck's position, turned to its yaw only, then hands it to the
        /// signal code to settle.
        /// </summary>
        private void CaseAfterSignal()
        {
            if (!SwingDam.Built) return;
            // The case where it got stuck after the signal.
            var p = SwingDam.CaseStuck.position;
            var sp = SwingDam.CaseStuck;
            SwingCase.Make(p, sp.rotation.eulerAngles.y);
            SwingStoryDamSignal.SettleCase();
        }

        // Put away everything the way out staged, each part on its own so one
        // failing doesn't keep the rest.
        private void StrikeOut()
        {
            // Wraps one cleanup so its exception is logged and the remaining parts still run.
            void Part(string what, Action put)
            {
                try { put(); } catch (Exception e) { Oops("putting away " + what, e); }
            }
            Part("the way out's rooms", StrikeRooms);
            Part("the way out's prompts", StrikeGive);
            Part("the turbine hall", StrikeHall);
            Part("the corridors", StrikeCorridors);
            Part("the wheel's refusals", () => SwingAbilityWheel.Refuse = null);
            Part("the yard", StrikeYard);
            Part("the way out's sound", StrikeSound);
            Part("the city's quiet", SwingArmyQuiet.On);
            Part("the army", SwingArmy.Clear);
            Part("the scene's note", SwingStoryHandoff.Clear);
            // Clearing _offRetry here stops a retry queued earlier in the frame from firing in
            // LateUpdate.
            _offT = 0f; _offRetry = false;
        }

        /// <summary>
        /// Puts away every stage's pieces plus the shared case, column, music, lines, barks and
        /// grants. StageFor and StepRest pass false to skip the log.
        /// </summary>
        private void StrikeAll(bool log = true)
        {
            StrikeCrossing();
            StrikeChamber();
            StrikeOut();
            StrikeEscape();
            StrikeFinale();
            SwingCase.Strike();
            SetColumn(false);
            Music(null, 0f, 1.5f);
            _card = null; _lineText = null;
            _barkQueue.Clear(); StopBark(false); _said.Clear(); _lineSpeaker = null; _lineFrom = null;
            if (_mouth != null) _mouth.Stop();
            _restLater = false;
            SwingWheelLesson.Stop();
            SwingPowerGrant.Drop();
            // A countdown of -1 stops it, and the card readers are unlocked.
            if (SwingDam.Built) { SwingDam.SetCountdown(-1f, true); SwingDam.ReadersLocked = false; }
            // The spider-sense override is restored only if this chapter took it.
            if (_timeTaken) { SwingSpiderSense.Override = -1f; _timeTaken = false; }
            EndDuck();               // no narration left to duck for
            if (log) Log("chapter put away");
        }

        // The way out and the yard: their own tick, then a check that he
        // hasn't wandered off the route.
        private int TickOut(Vector3 me)
        {
            if (_step == Yard)
            {
                var yr = TickYard(me);
                if (yr != Yard) return yr;
                if (_card != null || SwingCutscene.Playing) return Yard;
                if (!YardStaged && OffTheRoute(me)) OffRoute(me);
                return Yard;
            }
            var s = TickWayOut(me);
            if (s != WayOut) return s;
            if (_card != null || SwingCutscene.Playing) return WayOut;
            if (OffTheRoute(me)) OffRoute(me);
            return WayOut;
        }

        /// <summary>
        /// The timer resets whenever he is held, in the corridors or in any zone; otherwise it
        /// gathers unscaled time. Example: 1.6 s outside every zone and 50 units across from the
        /// chamber centre returns true.
        /// </summary>
        private bool OffTheRoute(Vector3 me)
        {
            if (!SwingDam.Built) return false;
            if (SwingShark.Holding) { _offT = 0f; return false; }
            if (SwingDam.InCorridors(me)) { _offT = 0f; return false; }
            if (SwingDam.ZoneOf(me) != null) { _offT = 0f; return false; }
            _offT += Time.unscaledDeltaTime;
            // Off for a moment and either above the light's top or far from the chamber.
            return _offT > 1.5f && (me.y > SwingDam.LightTop.y - 3f
                || Flat(me - SwingDam.ChamberCentre) > 45f);
        }

        /// <summary>
        /// Only queues the retry; LateUpdate carries it out after this frame's ticks. A second call
        /// before then only resets the timer.
        /// </summary>
        private void OffRoute(Vector3 me)
        {
            _offT = 0f;
            if (_offRetry) return;
            _offRetry = true;
            WayLog("off the route (zone " + (SwingDam.ZoneOf(me) ?? "none") + ", at " + me.ToString("F1") + "): back to his checkpoint");
        }

        /// <summary>
        /// Clock values sit on a 0 to 100 day, matching the wrap in ClockTo. Cross moves from
        /// DayTod to 50 as _crossK goes 0 to 1, so 0.5 lands halfway.
        /// </summary>
        private float ClockFor(int step)
        {
            switch (step)
            {
                case Drive:
                case Dock:
                case Load:
                    return DayTod;
                case Cross:
                    return Mathf.Lerp(DayTod, 50f, _crossK);
                case In:
                    return Mathf.Lerp(50f, 56f, WayDusk);
                case Signal:
                    return 76f;
                case WayOut:
                    return 86f;
                default:
                    return NightTod;
            }
        }

        // How far MAKO has come from her berth on the crossing, 0 to 1; it
        // only ever grows.
        private void StepCrossK()
        {
            if (_step != Cross)
            {
                if (_step > Cross) _crossK = 1f;
                return;
            }
            var m = SwingDam.Mako;
            if (m == null || !SwingDam.Built) return;
            float far = Flat(m.position - SwingDam.BoatBerth.position);
            if (_crossFar < 40f) _crossFar = Mathf.Max(60f, far);
            _crossK = Mathf.Max(_crossK, Mathf.Clamp01(1f - (far - YardOutDeck) / Mathf.Max(YardOutDeck, _crossFar - YardOutDeck)));
        }

        // The storm until the yard, clear from then on.
        private static int WeatherFor(int step)
        {
            return step < Yard ? 3 : 0;
        }

        /// <summary>
        /// Turning it off only clears the flag. Turning it on cancels the dawn and, in Mode 0,
        /// turns toward the step's weather when it differs.
        /// </summary>
        private void HoldTheNight(bool on, int step)
        {
            _nightHeld = on;
            if (!on) return;
            _dawn = false;
            int w = WeatherFor(step);
            if (SwingWeather.State != w && SwingWeather.Mode == 0)
                SwingWeather.TurnTo(w, 3600f);
        }

        // Walk the clock toward a target, forward round the day. True once
        // there, or when the target is only a little behind.
        private bool ClockTo(float want, float rate)
        {
            if (_tod == null) _tod = UnityEngine.Object.FindAnyObjectByType<SwingTimeOfDay>();
            if (_tod == null) return true;
            float d = Mathf.Repeat(want - _tod.timeOfDay, 100f);
            if (d < 0.02f || d > 75f) return true;
            _tod.timeOfDay = Mathf.Repeat(_tod.timeOfDay + Mathf.Min(d, (d > YardOutDeck ? rate * 2f : rate) * Time.deltaTime),
                                          100f);
            return false;
        }

        // The morning after the chapter: the clock runs on to sunrise, then
        // the morning is held clear until he's home or it times out.
        private void StepDawn()
        {
            if (!_dawn) return;
            if (_tod == null) _tod = UnityEngine.Object.FindAnyObjectByType<SwingTimeOfDay>();
            if (_tod == null || !SwingSaveGame.InStory) { _dawn = false; return; }
            float tod = _tod.timeOfDay;
            if (_dawnPhase == 0)
            {
                // The clock runs fastest through the night, at 1.1 above 60 or below 6: at 70 the
                // rate is 1.1, at 8 it is 0.38, and it is 0.3 otherwise.
                float rate = tod > 60f || tod < 6f ? 1.1f : tod < 12f ? 0.38f : 0.3f;
                if (ClockTo(20f, rate) || Time.time - _dawnAt > HvSee) { _dawnPhase = 1; Log("sunrise: the morning held clear until he's home"); }
                return;
            }
            bool home = _motor != null && HeIsHome(_motor.transform.position);
            if (home || Time.time - _dawnAt > MorningFor || tod >= 60f || tod < YardBridgeNear)
            {
                _dawn = false;
                Log(home ? "he's home: the clock is its own again" : "the morning let go: the clock is its own again");
                return;
            }
            if (tod > MorningHeld) _tod.timeOfDay = MorningHeld;
            // Re-issued only every 240 frames, so a turn in progress is not restarted each frame.
            if (SwingWeather.Mode == 0 && SwingWeather.State != 0 && Time.frameCount % 240 == 0)
                SwingWeather.TurnTo(0, MorningFor);
        }

        /// <summary>
        /// Counts as home within 2.2 units vertically and 9 horizontally of the apartment spawn
        /// point computed here; false until the apartment is ready.
        /// </summary>
        internal static bool HeIsHome(Vector3 me)
        {
            if (!SwingApartment.Ready) return false;
            Vector3 sp = SwingApartment.SpawnSource / U;
            return Mathf.Abs(me.y - sp.y) < 2.2f && Flat(me - sp) < 9f;
        }

        /// <summary>
        /// Ducking steps first, even when the chapter is idle. Leaving the story tears everything
        /// down and returns before the dawn, rest or hold can run.
        /// </summary>
        private void LateUpdate()
        {
            StepDuck();
            // Out of the story (slot switched, save deleted): the chapter is
            // over, and so is everything it left on the island.
            if (_step != 0 && !SwingSaveGame.InStory)
            {
                Log("out of story: chapter put away");
                _step = 0;
                StrikeAll();
                _nightHeld = false;
                SwingBoats.StoryMakoHelmLocked = false;
                if (SwingDam.Built) { SwingDam.ResetState(); SwingDam.SetBridgeClosed(false); }
                if (SwingDam.Mako != null) SwingDam.MakoAt(0);
                if (SwingWeather.State == 3 && SwingWeather.Mode == 0)
                    SwingWeather.TurnTo(2, 60f);
                else if (SwingWeather.Mode == 0 && SwingWeather.State == 0)
                    SwingWeather.TurnTo(0, 60f);
                return;
            }
            StepDawn();
            StepRest();
            // The chapter's clock and weather, held until the chapter ends.
            if (_nightHeld && _step != 0 && !_dawn)
            {
                StepCrossK();
                if (_step == In) StepWayK();
                ClockTo(ClockFor(_step), 7f);
                int w = WeatherFor(_step);
                if (SwingWeather.State != w && SwingWeather.Mode == 0 && Time.frameCount % 120 == 0)
                    SwingWeather.TurnTo(w, 3600f);
            }
            // && binds tighter than ||, so the helm is locked before Cross while the case isn't
            // aboard, and from In onward.
            SwingBoats.StoryMakoHelmLocked = _step != 0 && (_step < Cross && !_caseAboard || _step >= In);
            StepScore();
            StepCue();
            StepCards();
            StepLines();
            StepBarks();
            StepDoor();
            // Off the route: back to his checkpoint.
            if (_offRetry)
            {
                _offRetry = false;
                try { SwingStoryGuide.RetryCheckpoint(); } catch (Exception e) { Oops("the retry off the route", e); }
            }
        }

        /// <summary>
        /// Idle unless a step runs or _watchOffer is set; with no step, only the finale updates.
        /// </summary>
        private void Update()
        {
            if (_step == 0 && !_watchOffer) return;
            if (!FindHim()) return;
            if (_step == 0) { UpdateFinale(); return; }
            UpdateCrossing();
            UpdateChamber();
            UpdateEscape();
            UpdateFinale();
        }

        // The chapter is done: the storm breaks, and the island is put to
        // rest once he's away from it.
        public static void Finished()
        {
            if (_it == null) return;
            _it._nightHeld = false;
            _it._step = 0;
            SwingBoats.StoryMakoHelmLocked = false;
            Daybreak();
            _it._restLater = true;
            Log("chapter done: the storm breaks, the sky clears, the clock runs on to sunrise; the island's put to rest once he's away from it");
        }

        // Once he's far from the dam (or home) with no cutscene playing and no
        // chopper near him, the chapter's things are put away and the island
        // set back at rest.
        private void StepRest()
        {
            if (!_restLater || _step != 0) return;
            if (SwingSaveGame.InStory)
            {
                if (!FindHim() || SwingCutscene.Playing) return;
                Vector3 me = _motor.transform.position;
                if (SwingDam.Built && (Flat(me - SwingDam.Location) <= 450f && !HeIsHome(me))) return;
                foreach (var c in _choppers)
                    if (c != null && Flat(c.Position - me) < 260f) return;
            }
            _restLater = false;
            StrikeAll(false);
            if (SwingDam.Built)
            {
                SwingDam.ResetState();
                SwingDam.SetBridgeClosed(false);
                SwingDam.HoldBridgeOpen(false);
                SwingDam.SetSearchlights(false);
                SwingDam.GateAuto = true;
            }
            // The yacht goes back to her dock only when MakoAboard is false.
            if (SwingDam.Mako != null && !SwingDam.MakoAboard) SwingDam.MakoAt(0);
            Log("he's away from the island: the chapter's things put away, the dam at rest, the bridge open, the yacht at her dock");
        }

        // The storm breaks: the weather turns clear and the dawn starts.
        private static void Daybreak()
        {
            if (_dawn) return;
            _dawn = true;
            _dawnAt = Time.time;
            _dawnPhase = 0;
            if (SwingWeather.Mode == 0) SwingWeather.TurnTo(0, MorningFor);
            Log("the storm breaks: the weather turned clear, the clock running on to sunrise");
        }

        // Play a line over the rest of the sound, which is ducked under it.
        // ignoreListenerVolume keeps the clip out of the ducked listener
        // volume, so its level is set from the volume before the duck.
        internal static void Speak(AudioSource src, AudioClip clip,
                                   float under = 0.25f, float trim = 1f, float delay = 0f)
        {
            if (src == null || clip == null) return;
            if (!_ducking || _hisVolume < 0f) _hisVolume = AudioListener.volume;
            src.ignoreListenerVolume = true;
            src.volume = Mathf.Clamp01(_hisVolume * 1.6f * trim * SwingSfx.Volume);
            src.Stop();
            src.clip = clip;
            if (delay > 0f) src.PlayDelayed(delay);
            else src.Play();
            _duckTo = _ducking && Time.unscaledTime < _duckUntil ? Mathf.Min(_duckTo, under) : under;
            _duckUntil = Mathf.Max(_duckUntil, Time.unscaledTime + delay + clip.length + 0.1f);
            _ducking = true;
        }

        // The level a line plays at right now.
        internal static float LineLevel(float trim = 1f)
        {
            return Mathf.Clamp01((_hisVolume >= 0f ? _hisVolume : AudioListener.volume) *
                                 1.6f * trim * SwingSfx.Volume);
        }

        // The line is done: let the duck ease back out.
        internal static void SpokeEnd()
        {
            if (_ducking) _duckUntil = Time.unscaledTime;
        }

        /// <summary>
        /// Going down, the duck moves at span/0.12 per second; coming back, at span/0.5. With
        /// _duckTo at 0.25 the span is 0.75, so it drops in 0.12 s and recovers in 0.5 s, then
        /// EndDuck restores the base.
        /// </summary>
        private static void StepDuck()
        {
            if (!_ducking) return;
            // The pause and settings menus own the sound while they're up.
            if (SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen)
            {
                // With a menu up, a lowered volume is restored; once restored, whatever the menu
                // sets becomes the new base.
                if (_duckK < 1f) { AudioListener.volume = _hisVolume; _duckK = 1f; }
                else _hisVolume = AudioListener.volume;
                return;
            }
            bool still = Time.unscaledTime < _duckUntil;
            float want = still ? _duckTo : 1f;
            float span = Mathf.Max(0.05f, 1f - _duckTo);
            _duckK = Mathf.MoveTowards(_duckK, want, span / (still ? 0.12f : 0.5f) * Time.unscaledDeltaTime);
            AudioListener.volume = _hisVolume * _duckK;
            if (!still && _duckK >= 0.999f) EndDuck();
        }

        // The listener goes back to the volume it had before the duck.
        private static void EndDuck()
        {
            if (_ducking && _hisVolume >= 0f) AudioListener.volume = _hisVolume;
            _ducking = false;
            _duckK = 1f;
            _duckTo = 1f;
            _duckUntil = -1f;
        }

        /// <summary>
        /// Restores the listener volume if the component is disabled partway through a duck.
        /// </summary>
        private void OnDisable() { EndDuck(); }
    }
}
