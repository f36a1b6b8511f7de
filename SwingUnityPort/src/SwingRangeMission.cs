/*
 * Runs the gun range's two missions, the staged shooting lesson and the timed shoot house, on top
 * of targets, rooms and a cover drill that SwingGunRange supplies. Each frame Update finds the
 * player, then ticks one state (Idle, Lesson, House or Results) and posts that state's HUD asks.
 * Idle watches the two start rings; Begin hooks every target's hit callbacks to this object and
 * hands the player the GUNNER ability. The lesson and house ticks advance on those callbacks and
 * on timers. Leave or ToResults unhooks the targets and lowers them all, and Close or Leave gives
 * the earlier ability back. Best results and story or sandbox progress flags are kept in
 * PlayerPrefs.
 */
using System.Collections.Generic;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Gun range: a shooting lesson in stages, scored on hit quality and on the rounds spent,
    /// and a timed shoot house. Each lesson stage asks for its own weapon first, and one stage
    /// is grenades only.
    ///
    /// The first shoot house run starts with a cover drill in six beats: take a crate, lean out
    /// and shoot the red, blind fire, move to the next crate, shoot the red and not the blue,
    /// then leave cover. The house clock starts once it is done.
    ///
    /// In the shoot house a room's targets only come up when he steps inside it, and the finish
    /// ring shows once the last room is sprung. Red is a hostile and blue is not: five seconds
    /// for each hostile left standing, ten for each friendly shot.
    /// </summary>
    [DefaultExecutionOrder(71)]
    public sealed class SwingRangeMission : MonoBehaviour
    {
        /// <summary>
        /// Idle shows the start rings, Lesson and House are the two running missions, and Results
        /// holds the score card until it is dismissed.
        /// </summary>
        enum State { Idle, Lesson, House, Results }

        /// <summary>
        /// Beats of the first-run cover drill, in the order DrillStep moves through them; Off means
        /// no drill is running.
        /// </summary>
        enum Drill { Off, TakeCover, LeanOut, BlindFire, NextCover, RedBlue, LeaveCover }
        /// <summary>
        /// _leanedOn records the beat during which he last leaned out, so DrillBox can keep a fire
        /// beat's box hidden after that.
        /// </summary>
        Drill _drill = Drill.Off, _leanedOn = Drill.Off;
        /// <summary>
        /// Shot count seen on the previous drill tick, and the rounds counted as blind fire since
        /// the BlindFire beat began.
        /// </summary>
        int _shotsSeen, _blindShots;
        /// <summary>
        /// SwingCover.InReach is sampled into _inReach at most every 0.2 s of unscaled time, and
        /// OnGUI reads the sample.
        /// </summary>
        float _reachAt; bool _inReach;
        public const string StoryDrillKey = "swing.story.range.coverdrill";

        const string SandboxDrillKey = "swing.range.coverdrill";
        /// <summary>
        /// Rounds that must be fired from cover without leaning out before the blind fire beat
        /// passes.
        /// </summary>
        const int BlindRounds = 3;

        // The grenade stage's own record, kept apart from the lesson and shoot house records.
        public const string StoryGrenadeKey = "swing.story.range.grenade";

        const string SandboxGrenadeKey = "swing.range.grenade";
        /// <summary>
        /// How long, in unscaled seconds, the fuse explanation replaces the grenade asks after the
        /// untaught player's first throw.
        /// </summary>
        const float FuseLineSeconds = 5.0f;

        /// <summary>
        /// _taught comes from the grenade record at Begin; _lendThird asks the gunner for an
        /// over-the-shoulder view each lesson tick; _gReadied stays true once a grenade has been
        /// held; _fuseShown stops the fuse line from showing a second time.
        /// </summary>
        bool _taught, _lendThird, _gReadied, _fuseShown;
        /// <summary>
        /// SwingCarry's thrown counter at the start of the grenade stage; throws are counted from
        /// this baseline.
        /// </summary>
        int _gThrownAtStage;
        /// <summary>
        /// Timestamps, all on unscaled time: the fuse line ends at _fuseUntil, _shrugAt throttles
        /// the grenade-only banner, and _lookedAt throttles the player search. The negative starts
        /// let the first check pass at once.
        /// </summary>
        float _fuseUntil = -1f, _shrugAt = -9f, _lookedAt = -10f;
        /// <summary>
        /// Points scored in each lesson stage, indexed by stage, so a stage restart can take back
        /// exactly what it added to _points.
        /// </summary>
        readonly List<float> _stagePoints = new List<float>(8);
        string _rank = "";
        float _reachAskedAt = -9f;
        int _grenadesUsed;

        /// <summary>
        /// Picks the story or the sandbox record, so each mode runs the cover drill once.
        /// </summary>
        static string DrillKey
        {
            get { return Swing.UnityPort.SwingSaveGame.InStory ? StoryDrillKey : SandboxDrillKey; }
        }

        /// <summary>Whether the shoot house is running, its cover drill included.</summary>
        public static bool InHouse
        {
            get { return _instance != null && _instance._state == State.House; }
        }

        /// <summary>
        /// True only in the shoot house while a drill beat is active; after the drill ends, InHouse
        /// stays true and this becomes false.
        /// </summary>
        public static bool InCoverDrill
        {
            get { return _instance != null && _instance._state == State.House && _instance._drill != Drill.Off; }
        }

        public const string StoryLessonKey = "swing.story.range.lesson";
        public const string StoryHouseKey = "swing.story.range.house";

        const float RingRadius = 1.6f;
        const float AgainHoldSeconds = 1f;
        const float LeaveMetres = 14f;

        static readonly Color Gold = new Color(0.85f, 0.72f, 0.3f);
        static readonly Color Pale = new Color(1f, 0.9f, 0.62f);

        const string BestLessonKey = "swing.range.lesson.bestScore";
        const string BestHouseKey = "swing.range.house.bestTime";

        static SwingRangeMission _instance;
        State _state = State.Idle;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingGunner _gunner;
        Transform _root, _lessonRing, _houseRing, _finishRing;
        Material _glowA, _glowB, _glowF;

        /// <summary>
        /// Whatever SwingAbilityWheel.Hand gave back, paired with _handed, so Restore can return it
        /// when the mission ends.
        /// </summary>
        int _hadAbility;
        bool _handed;
        Vector3 _startedAt;
        /// <summary>
        /// _startTime is the mission clock (reset again when the drill ends); _againHeld counts
        /// unscaled seconds of the Y hold; _resultsAt is when the card came up.
        /// </summary>
        float _startTime, _againHeld, _resultsAt;
        /// <summary>
        /// _yFromRing blocks the interact press that started the mission from also counting as a
        /// restart hold until the button is released.
        /// </summary>
        bool _yDown, _againDone, _yFromRing;

        /// <summary>
        /// Gunner shot counts taken at mission start and at stage start; rounds spent are
        /// differences from these.
        /// </summary>
        int _shotsAtStart, _shotsAtStage;
        float _points, _accuracy, _best;
        int _hits, _shown, _score, _inRing;
        int _stage, _stageHits, _present;
        float _stageAt, _nextAt;

        // Shoot house: hostiles down, hostiles in all, friendlies shot, and the final time.
        int _hostilesDown, _hostiles, _friendliesShot;
        float _houseTime;
        /// <summary>
        /// _wasLesson picks which rows and title the results card shows; _newBest colours the best
        /// row.
        /// </summary>
        bool _wasLesson, _newBest;

        // While arming, the wheel demo runs again after this long with the wheel closed.
        const float DemoAgain = 8f;
        /// <summary>
        /// Unscaled time at which the wheel demo runs again, pushed back whenever the wheel is open
        /// or a swap is in progress.
        /// </summary>
        float _demoAgainAt;

        // Targeting, first lesson only. Three beats: the click targets, a flick moves
        // between two, and the click is cover instead once he is where one would cover him.
        // Advances only when the controls did, so it cannot drift from what they teach.
        bool _arming;
        bool _yPressArming;   // whether the Y hold began while arming, so it is not read as a restart

        SwingLockOn _lock;
        int _targetTaught;          // 0 nothing yet, 1 has targeted, 2 has switched
        int _switchesWas;
        bool _coverNear;
        bool _waiting;

        // Grenade hits, and the house's raw time and hostiles left standing, for the results card.
        int _grenadeHits;
        float _rawTime;
        int _standing;
        string _lessonNote, _houseNote;

        public static bool MenuLesson { get { return _instance != null && _instance._state == State.Lesson; } }

        /// <summary>The pause menu's restart, for this mission alone.</summary>
        public static void MenuRetry() { if (Running) _instance.Again(); }

        /// <summary>The pause menu's quit, for this mission alone.</summary>
        public static void MenuQuit() { if (Running) _instance.Leave("RANGE CLOSED"); }

        /// <summary>
        /// The static accessors read the instance stored here, so the one whose Awake ran last is
        /// the one they report on.
        /// </summary>
        void Awake()
        {
            _instance = this;
            useGUILayout = false;
        }

        void Update()
        {
            // Both Y flags last only one frame: they are cleared here, and only the state ticks
            // that want them set them again.
            OwnsY = false;
            HoldsY = false;
            // The player search runs at most twice a second of unscaled time until a motor is
            // found, because FindFirstObjectByType walks the scene.
            if (_motor == null && Time.unscaledTime - _lookedAt > 0.5f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _input = _motor.GetComponent<SwingInput>();
                    _gunner = _motor.GetComponentInChildren<SwingGunner>();
                }
                // If the gunner is not under the motor, any gunner in the scene is used.
                if (_motor != null && _gunner == null) _gunner = FindFirstObjectByType<SwingGunner>();
            }
            // With no player, no built range or the HUD suppressed, a running mission is dropped
            // without a banner and the markers are hidden.
            if (_motor == null || !SwingGunRange.Built || SwingHomeScreen.HudSuppressed)
            {
                if (Running) Leave("");
                _state = State.Idle;
                if (_root != null) _root.gameObject.SetActive(false);
                return;
            }
            // The markers are built lazily on the first frame that gets this far.
            EnsureMarkers();
            _root.gameObject.SetActive(true);
            switch (_state)
            {
                case State.Idle: TickIdle(); break;
                // TickRun can call Leave, which sets the state to Idle, so the lesson or house
                // tick only runs if the state survived it.
                case State.Lesson: TickRun(); if (_state == State.Lesson) TickLesson(); break;
                case State.House: TickRun(); if (_state == State.House) TickHouse(); break;
                case State.Results: TickResults(); break;
            }
            // HUD asks are posted after the tick, so they show the state as it now stands.
            Post();
        }

        // =================================================================== SELECTION

        void TickIdle()
        {
            Place(_lessonRing, SwingGunRange.LessonRing, true);
            Place(_houseRing, SwingGunRange.HouseRing, true);
            _finishRing.gameObject.SetActive(false);
            // Glow alpha pulses between 0.16 and 0.32: sin of time times 3 gives a 0 to 1 value
            // that repeats about every 2.1 s.
            float glow = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
            _glowA.color = _glowB.color = new Color(Gold.r, Gold.g, Gold.b, 0.16f + 0.16f * glow);
            Vector3 p = _motor.transform.position;
            FreePractice(p);
            // 0 when he cannot start or is in neither ring, 1 in the lesson ring, 2 in the house
            // ring; the lesson ring is checked first.
            _inRing = !CanStart() ? 0 : In(p, SwingGunRange.LessonRing) ? 1 : In(p, SwingGunRange.HouseRing) ? 2 : 0;
            if (_inRing == 0) return;
            OwnsY = true;
            // One interact press starts the mission for the ring he stands in; Post shows the
            // matching prompt.
            if (_input != null && _input.InteractPressed) Begin(_inRing == 1);
        }

        float _practiceAt;

        /// <summary>
        /// Outside a mission, the untimed practice targets come up within reach of the lesson
        /// ring, three seconds after they last changed, and come down away from it.
        /// </summary>
        void FreePractice(Vector3 p)
        {
            if (Time.time < _practiceAt) return;
            _practiceAt = Time.time + 0.5f;
            // 5625 is 75 squared, so practice targets are up while he is within 75 units of the
            // lesson ring, measured in all three axes.
            bool in_range = (p - SwingGunRange.LessonRing).sqrMagnitude < 5625f;
            for (int i = 0; i < SwingGunRange.Stages.Count; i++)
            {
                var s = SwingGunRange.Stages[i];
                // Stages whose targets pop up on a timer, and the MOVERS stage, never take part in
                // free practice.
                if (s.exposure > 0f || s.name == "MOVERS") continue;
                foreach (var t in s.targets)
                {
                    // Targets not flagged for practice, or any target when he is out of range, are
                    // lowered; the others come back up 3 s after their last change, rechecked
                    // every 0.5 s.
                    if (!in_range || !t.practice)
                    {
                        if (t.Up) t.Lower();
                    }
                    else if (!t.Up && Time.time - t.ChangedAt > 3f) t.Raise();
                }
            }
        }

        /// <summary>
        /// Within 2 units on the ground plane (4 is 2 squared) and 2.5 units up or down of the
        /// ring's centre.
        /// </summary>
        static bool In(Vector3 p, Vector3 ring)
        {
            Vector3 d = p - ring;
            // For example, standing 1.5 units east and 1 unit north of the ring gives 2.25 + 1 =
            // 3.25, which is inside.
            return new Vector2(d.x, d.z).sqrMagnitude < 4f && Mathf.Abs(d.y) < 2.5f;
        }

        bool CanStart()
        {
            if (SwingDriver.Active || SwingDriver.Transitioning) return false;
            if (_motor.Seated) return false;
            if (SwingPlayerDamage.Dead) return false;
            if (SwingCourseMission.Running) return false;
            // With no SwingInput found, only the earlier checks can block a start.
            return _input == null ||
                   !_input.MenuOpen && !_input.SettingsOpen && !_input.CharacterStudioActive;
        }

        // ======================================================================== BEGIN

        void Begin(bool lesson)
        {
            if (_gunner == null) { Banner("NO GUN TO SHOOT WITH"); return; }
            // The mission needs the GUNNER ability on the wheel; Hand reports whether it managed
            // that, and outs what it replaced for later Restore.
            _handed = SwingAbilityWheel.Hand("GUNNER", out _hadAbility);
            if (!_handed) { Banner("GUNNER IS NOT ON THE WHEEL"); return; }
            LowerAll();
            _startedAt = lesson ? SwingGunRange.LessonRing : SwingGunRange.HouseRing;
            _startTime = Time.time;
            _againHeld = 0f; _againDone = false; _yDown = false;
            // The interact press that began the mission is still held, so TickRun ignores the hold
            // until it is released once.
            _yFromRing = true;
            // Rounds for accuracy and economy are counted from this baseline; in the house,
            // DrillDone moves it again.
            _shotsAtStart = _gunner.ShotCount;
            _hits = 0; _shown = 0; _points = 0f;
            _targetTaught = 0;
            _stagePoints.Clear();
            _grenadeHits = 0; _grenadesUsed = 0;
            // Reads the grenade taught flag and clears the over-the-shoulder view and fuse line
            // before any stage can use them.
            GrenadeBegin();
            // From here until Leave or ToResults, every range target reports hits to OnStruck,
            // OnBlown and OnShrugged.
            Hook(true);
            if (lesson)
            {
                _state = State.Lesson;
                _gunner.MissionWeapon(SwingGunner.Weapon.Rifle, 0);
                // Stage 0 either starts arming, if he holds the wrong weapon, or goes straight to
                // Armed.
                StartStage(0);
                Debug.Log("[SWING] range · lesson started");
            }
            else
            {
                _state = State.House;
                _hostilesDown = 0; _friendliesShot = 0;
                _hostiles = 0;
                foreach (var room in SwingGunRange.Rooms)
                {
                    room.sprung = false;
                    // Only Hostile targets are counted into the total; it sets how many can be
                    // left standing at the finish.
                    foreach (var t in room.targets) if (t.kind == SwingRangeTarget.Kind.Hostile) _hostiles++;
                }
                _gunner.MissionWeapon(SwingGunner.Weapon.Rifle, 0);
                SwingSfx.Ui("checkpoint");
                // The cover drill runs first, once; the house clock starts when it is done.
                DrillBegin();
                Debug.Log("[SWING] range · shoot house started");
            }
        }

        void Hook(bool on)
        {
            foreach (var s in SwingGunRange.Stages)
                foreach (var t in s.targets)
                {
                    if (t == null) continue;
                    // Each target holds a single callback per event, set by plain assignment, so
                    // hooking twice cannot double a hit and unhooking clears it.
                    t.Struck = on ? (System.Action<SwingRangeTarget, float, Vector3, SwingGunner.Weapon>)OnStruck : null;
                    t.Blown = on ? (System.Action<SwingRangeTarget, float, Vector3>)OnBlown : null;
                    t.Shrugged = on ? (System.Action<SwingRangeTarget>)OnShrugged : null;
                }
            foreach (var room in SwingGunRange.Rooms)
                foreach (var t in room.targets)
                {
                    if (t == null) continue;
                    t.Struck = on ? (System.Action<SwingRangeTarget, float, Vector3, SwingGunner.Weapon>)OnStruck : null;
                    t.Blown = on ? (System.Action<SwingRangeTarget, float, Vector3>)OnBlown : null;
                    t.Shrugged = on ? (System.Action<SwingRangeTarget>)OnShrugged : null;
                }
            var drill = SwingGunRange.Drill;
            if (drill != null)
            {
                // The drill's three targets sit outside the stage and room lists, so they are
                // hooked on their own.
                SetHook(drill.red1, on);
                SetHook(drill.red2, on);
                SetHook(drill.blue, on);
            }
        }

        void SetHook(SwingRangeTarget t, bool on)
        {
            if (t == null) return;
            t.Struck = on ? (System.Action<SwingRangeTarget, float, Vector3, SwingGunner.Weapon>)OnStruck : null;
            t.Blown = on ? (System.Action<SwingRangeTarget, float, Vector3>)OnBlown : null;
            t.Shrugged = on ? (System.Action<SwingRangeTarget>)OnShrugged : null;
        }

        /// <summary>
        /// Lowers every stage, room and drill target that is up; it is used at start, restart,
        /// leave and results, so nothing is left raised from the mission.
        /// </summary>
        static void LowerAll()
        {
            foreach (var st in SwingGunRange.Stages)
                foreach (var t in st.targets) if (t.Up) t.Lower();
            foreach (var room in SwingGunRange.Rooms)
                foreach (var t in room.targets) if (t.Up) t.Lower();
            var drill = SwingGunRange.Drill;
            if (drill != null)
            {
                if (drill.red1.Up) drill.red1.Lower();
                if (drill.red2.Up) drill.red2.Lower();
                if (drill.blue.Up) drill.blue.Lower();
            }
        }

        // ================================================================ UPKEEP

        void TickRun()
        {
            OwnsY = false;
            // Y stays with the mission for the restart hold, except while a tap of Y is offered as
            // the long-gun swap.
            HoldsY = !YSwaps;
            Place(_lessonRing, SwingGunRange.LessonRing, false);
            Place(_houseRing, SwingGunRange.HouseRing, false);
            if (SwingDriver.Active || SwingPlayerDamage.Dead) { Leave("RANGE CLOSED"); return; }
            // Leaving by more than LeaveMetres is handled by SwingMissionRange, which is given
            // this mission's name and whether he is outside the range.
            SwingMissionRange.Stay(_state == State.Lesson ? "the shooting lesson" : "the shoot house",
                SwingGunRange.Outside(_motor.transform.position), LeaveMetres, null);
            // If GUNNER is no longer enabled, the handed flag is cleared before Leave, so Leave
            // does not restore the ability.
            if (!SwingAbilityWheel.GunnerEnabled) { _handed = false; Leave("RANGE CLOSED"); return; }
            bool hold = _input != null && _input.InteractHeld;
            // Until the starting press is released, the hold reads as not held, so it cannot build
            // toward a restart.
            if (_yFromRing)
            {
                if (!hold) _yFromRing = false;
                hold = false;
            }
            if (hold)
            {
                if (!_yDown)
                {
                    _yDown = true;
                    // Set once, at the start of each hold: a hold that began while arming never
                    // counts, even after arming ends during it.
                    _yPressArming = _arming;
                    _againHeld = 0f;
                    _againDone = false;
                }
                // A hold begun while arming is not read as a restart.
                if (!_yPressArming && !_againDone)
                {
                    _againHeld += Time.unscaledDeltaTime;
                    // After one unscaled second of holding, the lesson quits and the shoot house
                    // restarts. _againDone stops a second trigger until Y is released.
                    if (_againHeld >= AgainHoldSeconds)
                    {
                        _againDone = true;
                        _againHeld = 0f;
                        // In the lesson a full hold quits; Again for the lesson is only reached
                        // from the pause menu's restart, where it reruns the current stage.
                        if (_state == State.Lesson) { Leave("LEFT THE RANGE"); return; }
                        Again();
                        return;
                    }
                }
            }
            else { _yDown = false; _againHeld = 0f; _againDone = false; }
        }

        void Again()
        {
            // SwingCarry.Pocket is called before any restart, together with lowering every target.
            SwingCarry.Pocket();
            LowerAll();
            if (_state == State.Lesson)
            {
                // Takes back this stage's hits, points and grenade hits so the stage reruns from
                // zero: with 3 hits worth 2.6 points, _hits and _points both drop by those
                // amounts.
                _hits -= _stageHits;
                _points -= _stagePoints[_stage];
                if (Stage.grenade) _grenadeHits -= _stageHits;
                StartStage(_stage);
                return;
            }
            // During the drill, the restart skips it.
            if (_drill != Drill.Off) { DrillDone(); return; }
            // While seated, the restart does nothing.
            if (_motor.Seated) return;
            SwingWebSystem web = _motor.GetComponent<SwingWebSystem>();
            // Both web hands are let go and the motor's traversal and safe-position state cleared
            // before the move, so nothing carries over.
            if (web != null) { web.Release(web.leftHand); web.Release(web.rightHand); }
            _motor.ResetTraversalState();
            _motor.ForgetSafePosition();
            Rigidbody body = _motor.GetComponent<Rigidbody>();
            // He is put back a quarter unit above the house ring, on the rigidbody and the
            // transform, with velocity zeroed.
            Vector3 at = SwingGunRange.HouseRing + Vector3.up * 0.25f;
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            }
            _motor.transform.position = at;
            // The ability is given back first so that Begin can hand GUNNER out again and keep the
            // right one to restore.
            if (_handed) { SwingAbilityWheel.Restore(_hadAbility); _handed = false; }
            // Begin(false) consults the drill record again; once DrillDone has saved it, the rerun
            // skips the drill.
            Begin(false);
        }

        /// <summary>
        /// Ends a running mission: every target is lowered and unhooked, the ability is given back
        /// if it was handed, and the state returns to Idle.
        /// </summary>
        void Leave(string why)
        {
            _arming = false;
            _drill = Drill.Off;
            GrenadeLeave();
            LowerAll();
            Hook(false);
            if (_handed)
            {
                SwingAbilityWheel.Restore(_hadAbility);
            }
            _handed = false;
            _againDone = false; _againHeld = 0f; _yDown = false;
            _state = State.Idle;
            // An empty reason leaves without a banner, as Update does when the range goes away.
            if (why.Length > 0) Banner(why);
        }

        // ====================================================================== LESSON

        SwingGunRange.Stage Stage { get { return SwingGunRange.Stages[_stage]; } }

        void StartStage(int index)
        {
            _stage = index;
            SwingGunRange.Stage st = Stage;
            _stageHits = 0; _present = -1; _waiting = false;
            while (_stagePoints.Count <= index) _stagePoints.Add(0f);
            _stagePoints[index] = 0f;
            foreach (var t in st.targets) if (t.Up) t.Lower();
            if (st.grenade) GrenadeStageStart();
            // Arming is needed when the stage is not grenades and he holds another weapon or is
            // mid-swap; otherwise the stage arms at once.
            _arming = !st.grenade && (_gunner.Current != st.weapon || _gunner.IsSwapping);
            if (!_arming) { Armed(); return; }
            // The wheel demo points to the stage's weapon; TickLesson repeats it after DemoAgain
            // seconds with the wheel closed.
            _gunner.WheelDemo(st.weapon);
            _demoAgainAt = Time.unscaledTime + DemoAgain;
        }

        // The teaching boxes draw from OnGUI, on the repaint pass only.
        void OnGUI()
        {
            // In the shoot house the drill box takes over OnGUI while a beat is active, and
            // nothing else is drawn.
            if (_state == State.House && _drill != Drill.Off && SwingHud.Play &&
                Event.current.type == EventType.Repaint)
            {
                GUI.depth = 40;
                DrillBox();
                return;
            }
            if (_state != State.Lesson || _gunner == null || !SwingHud.Play || Event.current.type != EventType.Repaint)
                return;
            GUI.depth = 40;
            if (!_arming)
            {
                if (Stage.grenade) { GrenadeBox(); return; }
                TargetBox();
                return;
            }
            SwingGunRange.Stage st = Stage;
            // Between two long guns a tap of Y swaps to the next one, beside the wheel.
            SwingAsk alt = YSwaps ? SwingAsk.Tap(SwingBtn.Y, "G", "NEXT LONG GUN") : default(SwingAsk);
            // With a tap of Y offered as the swap, the text speaks of the wheel as the other way;
            // otherwise it names the weapon to point at.
            string how = YSwaps
                ? "Or hold for the wheel, point at it, let go."
                : "Hold it, point at the " + FullName(st.weapon).ToLowerInvariant() + ", let go.";
            SwingTeachBox.Draw("GET THE " + FullName(st.weapon),
                alt, SwingAsk.Hold(SwingBtn.RB, "ALT", "THE GUN WHEEL"), how);
        }

        // Every weapon but the pistol counts as a long gun.
        static bool IsLong(SwingGunner.Weapon w) { return w != SwingGunner.Weapon.Pistol; }

        /// <summary>
        /// True only while arming in the lesson with a long gun wanted and a long gun in hand, for
        /// example a shotgun stage while holding the rifle.
        /// </summary>
        bool YSwaps
        {
            get
            {
                return _state == State.Lesson && _arming && _gunner != null &&
                       IsLong(Stage.weapon) && IsLong(_gunner.Current);
            }
        }

        /// <summary>
        /// Rifle is shown as MACHINE GUN; any other weapon shows its enum name in capitals.
        /// </summary>
        static string FullName(SwingGunner.Weapon w)
        {
            if (w == SwingGunner.Weapon.Rifle) return "MACHINE GUN";
            return w.ToString().ToUpperInvariant();
        }

        void Armed()
        {
            SwingGunRange.Stage st = Stage;
            _arming = false;
            // Each gun stage sets the stage weapon's rounds to its startRounds; the grenade stage
            // leaves them alone.
            if (!st.grenade) _gunner.MissionRounds(st.weapon, st.startRounds);
            _stageAt = Time.time;
            _shotsAtStage = _gunner.ShotCount;
            // The first target comes up 0.9 s after arming, so none appears at the moment of the
            // swap.
            _nextAt = Time.time + 0.9f;
        }

        bool Targeted { get { return _lock != null && _lock.BoardTarget != null; } }
        bool Aiming { get { return _input != null && _input.WallRunLeftHeld; } }
        bool ClickIsCover { get { return !SwingCover.Active && !Aiming && _coverNear; } }

        void StepTargeting()
        {
            if (_lock == null && _motor != null) _lock = _motor.GetComponent<SwingLockOn>();
            // Cover reach is sampled every quarter second of unscaled time, and ClickIsCover reads
            // the sample.
            if (Time.unscaledTime >= _reachAskedAt) { _reachAskedAt = Time.unscaledTime + 0.25f; _coverNear = SwingCover.InReach; }
            // Progress goes from 0 to 1 on the first lock, noting the switch counter then, and to
            // 2 once that counter changes; it never goes back within a run.
            if (_targetTaught == 0 && Targeted) { _targetTaught = 1; _switchesWas = SwingLockOn.Switches; }
            else if (_targetTaught == 1 && SwingLockOn.Switches != _switchesWas) _targetTaught = 2;
        }

        /// <summary>On the pad, the right stick one way is next target and the other is back;
        /// without it, the comma and full stop keys.</summary>
        static SwingAsk FlickAsk(string verb)
        {
            if (!SwingPrompt.Pad)
                return SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, ",", ".", verb, SwingGesture.Press);
            SwingAsk a = SwingAsk.Tilt(SwingBtn.RS, Vector2.right, "MOUSE", verb);
            a.dir2 = Vector2.left; return a;
        }

        static SwingAsk TargetAsk(bool withAim)
        {
            if (!withAim) return SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TARGET");
            return SwingAsk.Together(SwingBtn.LT, SwingBtn.LSClick, "RIGHT CLICK", "SHIFT", "TARGET");
        }

        /// <summary>
        /// Drawn only in the first stage, after its targets are up, before he has switched targets,
        /// and never while aiming.
        /// </summary>
        void TargetBox()
        {
            if (_stage != 0 || _present < 0 || _targetTaught >= 2 || Aiming) return;
            if (Targeted)
            {
                // The flick box appears only if more than one target is still unhit; with one left
                // there is nothing to switch to.
                if (Stage.targets.Count - _stageHits > 1)
                    SwingTeachBox.Draw("NEXT TARGET", FlickAsk("NEXT TARGET"),
                        default(SwingAsk), "A quick flick, toward the one you want.");
                return;
            }
            if (_targetTaught != 0) return;
            // When the click would take cover, the box teaches aim plus click to target and the
            // click alone for cover.
            if (ClickIsCover)
                SwingTeachBox.Draw("TARGET ONE", TargetAsk(true),
                    SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TAKE COVER"),
                    "Aiming, the click targets. In cover, the click alone does.");
            else
                SwingTeachBox.Draw("TARGET ONE", TargetAsk(false), default(SwingAsk),
                    "One click on, one click off. A hit moves it to the next.");
        }

        void TickLesson()
        {
            SwingGunRange.Stage st = Stage;
            float t = Time.time;
            StepTargeting();
            if (st.grenade) StepGrenade();
            if (_arming)
            {
                // Keeps the wheel pointing at the stage weapon while arming; Armed runs once that
                // weapon is in hand and the swap is over.
                SwingGunner.WheelPoint(st.weapon, 0.3f);
                if (_gunner.Current == st.weapon && !_gunner.IsSwapping) { Armed(); return; }
                // The demo waits while the wheel is open or a swap is on, and runs again after that.
                if (_gunner.WheelOpen || _gunner.IsSwapping) _demoAgainAt = Time.unscaledTime + DemoAgain;
                else if (Time.unscaledTime >= _demoAgainAt)
                {
                    _gunner.WheelDemo(st.weapon);
                    _demoAgainAt = Time.unscaledTime + DemoAgain;
                }
                return;
            }
            // A stage with no exposure time raises all its targets together and ends once every
            // one has been hit.
            if (st.exposure <= 0f)
            {
                // All targets come up at once at _nextAt, and _shown counts each of them.
                if (_present < 0 && t >= _nextAt) { _present = 0; foreach (var x in st.targets) { x.Raise(); _shown++; } }
                // Needs as many hits as targets; a target that is never hit leaves this stage
                // running.
                if (_present >= 0 && _stageHits >= st.targets.Count) NextStage();
                return;
            }
            // Exposure stages show one target at a time, each up until hit or until its exposure
            // runs out.
            if (!_waiting && _present >= 0 && _present < st.targets.Count)
            {
                SwingRangeTarget cur = st.targets[_present];
                // A target ends on a hit or on time: it is lowered, the next one is lined up 0.55
                // s later, and after the last one the stage ends whether it was hit or not.
                if (cur.Hit || t >= _nextAt)
                {
                    if (cur.Up) cur.Lower();
                    _present++;
                    // For example, with exposure 1.5, a target raised at t=10 drops at 11.5 if
                    // missed, and the next comes up at 12.05.
                    _nextAt = t + 0.55f;
                    if (_present >= st.targets.Count) { NextStage(); return; }
                    // Waiting covers the 0.55 s gap, during which the next target is not yet up.
                    _waiting = true;
                }
            }
            // The first raise waits for Armed's 0.9 s delay; each later one waits out the gap.
            if (_present < 0 || _waiting)
            {
                if (t >= _nextAt)
                {
                    if (_present < 0) _present = 0;
                    _waiting = false;
                    st.targets[_present].Raise();
                    _shown++;
                    // _nextAt now marks when this target comes down if it is not hit.
                    _nextAt = t + st.exposure;
                }
            }
        }

        void NextStage()
        {
            SwingSfx.Ui("checkpoint");
            if (Stage.grenade) GrenadeStageDone();
            // After the last stage the lesson finishes and scores; otherwise the next stage starts
            // and may arm first.
            if (_stage + 1 < SwingGunRange.Stages.Count) StartStage(_stage + 1);
            else FinishLesson();
        }

        void OnStruck(SwingRangeTarget t, float score, Vector3 at, SwingGunner.Weapon weapon)
        {
            // The hit sound changes for a score of 0.95 or more; grenade blasts come in through
            // OnBlown with no sound.
            SwingSfx.HitConfirm(score >= 0.95f);
            Scored(t, score);
        }

        void OnBlown(SwingRangeTarget t, float score, Vector3 at) { Scored(t, score); }

        void Scored(SwingRangeTarget t, float score)
        {
            // In the lesson every hit counts, with its score added to the run and to the current
            // stage.
            if (_state == State.Lesson)
            {
                _hits++; _stageHits++;
                _points += score;
                _stagePoints[_stage] += score;
                if (Stage.grenade) _grenadeHits++;
                return;
            }
            if (_state != State.House) return;
            // The drill names a shot friendly but does not count it.
            if (_drill != Drill.Off)
            {
                if (t.kind == SwingRangeTarget.Kind.Friendly) Banner("FRIENDLY", true);
                return;
            }
            // A friendly shot adds ten seconds at the finish and a warning banner; it is not a
            // hostile down.
            if (t.kind == SwingRangeTarget.Kind.Friendly)
            {
                _friendliesShot++;
                Banner("FRIENDLY", true);
                return;
            }
            // Every kind other than Friendly counts as a hostile down.
            _hostilesDown++;
        }

        /// <summary>A target that only a grenade puts down was hit by something else: say so,
        /// at most once every four seconds.</summary>
        void OnShrugged(SwingRangeTarget t)
        {
            if (Time.unscaledTime - _shrugAt < 4f) return;
            _shrugAt = Time.unscaledTime;
            Banner("ONLY A GRENADE PUTS THESE DOWN");
        }

        void TickHouse()
        {
            if (_drill != Drill.Off) { TickDrill(); return; }
            Vector3 p = _motor.transform.position;
            Place(_finishRing, SwingGunRange.HouseFinish, true);
            // A room's targets come up the first time he is inside it.
            foreach (SwingGunRange.Room r in SwingGunRange.Rooms)
            {
                // Each room is sprung once, the first time his position is inside it; its targets
                // come up then and are not raised again.
                if (r.sprung || !r.Holds(p)) continue;
                r.sprung = true;
                foreach (SwingRangeTarget t in r.targets) t.Raise();
            }
            List<SwingGunRange.Room> rs = SwingGunRange.Rooms;
            // The finish ring appears only after the last room in the list is sprung, or at once
            // when there are no rooms.
            bool last = rs.Count == 0 || rs[rs.Count - 1].sprung;
            _finishRing.gameObject.SetActive(last);
            if (last && In(p, SwingGunRange.HouseFinish)) FinishHouse();
        }

        void FinishHouse()
        {
            // The raw time runs from the drill's end, or from Begin when there was no drill.
            float raw = Time.time - _startTime;
            int standing = Mathf.Max(0, _hostiles - _hostilesDown);
            // For example, 52.3 s raw with 2 hostiles standing and 1 friendly shot gives 52.3 + 10
            // + 10 = 72.3 s, rank A.
            _houseTime = raw + standing * 5f + _friendliesShot * 10f;
            // Rounds are floored at 1, so a run with no shots fired cannot divide by zero.
            int shots = Mathf.Max(1, _gunner.ShotCount - _shotsAtStart);
            _accuracy = Mathf.Clamp01((float)(_hostilesDown + _friendliesShot) / shots);
            // Ranks by final time: S up to 60 s, A up to 78, B up to 100, C up to 130, D beyond.
            _rank = _houseTime <= 60f ? "S" : _houseTime <= 78f ? "A" : _houseTime <= 100f ? "B" : _houseTime <= 130f ? "C" : "D";
            _best = PlayerPrefs.GetFloat(BestHouseKey, 0f);
            // Lower is better here; a stored 0 means no best yet, so the first run always sets
            // one.
            _newBest = _best <= 0f || _houseTime < _best;
            if (_newBest)
            {
                PlayerPrefs.SetFloat(BestHouseKey, _houseTime);
                PlayerPrefs.Save();
                _best = _houseTime;
            }
            // The final time with penalties is submitted to SwingOnline under the shoot-house key.
            SwingOnline.Submit("shoot-house", _houseTime);
            _rawTime = raw;
            _standing = standing;
            _wasLesson = false;
            if (SwingSaveGame.InStory)
            {
                PlayerPrefs.SetInt(StoryHouseKey, 1);
                PlayerPrefs.Save();
            }
            Debug.Log(string.Format("[SWING] range · shoot house done: {0:0.0} s raw, {1} hostile(s) standing, {2} friendly shot, ",
                raw, standing, _friendliesShot) + string.Format("{0:0.0} s final, rank {1}, {2} rounds", _houseTime, _rank, shots));
            ToResults();
        }

        void FinishLesson()
        {
            _arming = false;
            // Rounds from mission start, floored at 1; grenades do not add to this count.
            int shots = Mathf.Max(1, _gunner.ShotCount - _shotsAtStart);
            int possible = 0, conventional = 0;
            foreach (var st in SwingGunRange.Stages)
            {
                possible += st.targets.Count;
                if (!st.grenade) conventional += st.targets.Count;
            }
            // Accuracy counts gun hits over rounds spent; grenade hits are left out of it.
            _accuracy = Mathf.Clamp01((float)(_hits - _grenadeHits) / shots);
            float quality = possible > 0 ? _points / possible : 0f;
            // Economy is the gun targets over rounds spent, capped at 1: 20 targets for 25 rounds
            // gives 0.8.
            float economy = Mathf.Clamp01((float)conventional / shots);
            // Quality is average points per possible target, grenade targets included, so a missed
            // target scores zero.
            _score = LessonScore(quality, economy, out _rank);
            _best = PlayerPrefs.GetFloat(BestLessonKey, 0f);
            // Higher is better; the score is stored as a float, and a new best needs to beat the
            // old one strictly.
            _newBest = _score > _best;
            if (_newBest)
            {
                PlayerPrefs.SetFloat(BestLessonKey, _score);
                PlayerPrefs.Save();
                _best = _score;
            }
            SwingOnline.Submit("shooting-lesson", _score);
            // The lesson's time is only shown on the card; it plays no part in the score.
            _houseTime = Time.time - _startTime;
            _wasLesson = true;
            if (SwingSaveGame.InStory) { PlayerPrefs.SetInt(StoryLessonKey, 1); PlayerPrefs.Save(); }
            Debug.Log(string.Format("[SWING] range · lesson done: {0}/{1} hit with {2} rounds ({3:0}%), ",
                _hits, possible, shots, _accuracy * 100f) + string.Format("quality {0:0.00}, score {1} rank {2}, {3:0.0} s", quality, _score, _rank, _houseTime));
            ToResults();
        }

        /// <summary>A lesson's score and rank from its hit quality and its economy (the sniper lesson's too).</summary>
        public static int LessonScore(float quality, float economy, out string rank)
        {
            // 70 percent quality and 30 percent economy, scaled to 10000: quality 0.9 and economy
            // 0.6 give 0.63 + 0.18, so 8100.
            int score = Mathf.RoundToInt(10000f * (0.7f * quality + 0.3f * economy));
            // 8100 falls between 7200 and 8600, so rank A; S needs 8600 or more and D is anything
            // under 4000.
            rank = score >= 8600 ? "S" : score >= 7200 ? "A" : score >= 5600 ? "B" : score >= 4000 ? "C" : "D";
            return score;
        }

        // ==================================================================== RESULTS

        void ToResults()
        {
            // The grenade view, targets and callbacks are cleared first, so nothing scores after
            // the run is over.
            GrenadeLeave();
            LowerAll();
            Hook(false);
            _finishRing.gameObject.SetActive(false);
            _state = State.Results;
            _resultsAt = Time.time;
            if (_gunner != null) _gunner.LeaveScope();
            SwingSfx.Ui("finish");
            // Each finished run counts toward the lesson or house goal and gives 100 XP; runs that
            // are left do not.
            SwingGoals.Count(_wasLesson ? "lesson" : "house", 1);
            SwingGoals.Xp(100);
        }

        void TickResults()
        {
            OwnsY = true;
            float elapsed = Time.time - _resultsAt;
            // Interact closes the card only after 1.2 s, so a late press from the run cannot skip
            // it; after 12 s it closes anyway.
            if (elapsed > 1.2f && _input != null && _input.InteractPressed) { Close(); return; }
            if (elapsed >= 12f) Close();
        }

        void Close()
        {
            // The ability stays handed through the results card and is given back only on close.
            if (_handed) SwingAbilityWheel.Restore(_hadAbility);
            _handed = false;
            _state = State.Idle;
        }

        /// <summary>
        /// Prompt buffer reused every frame; Post fills the first n slots, and no path in it fills
        /// more than the six there are.
        /// </summary>
        readonly SwingAsk[] _asks = new SwingAsk[6];
        float _notesAt = -10f;
        /// <summary>
        /// Result rows are rebuilt only when a new results card begins, then reused each frame.
        /// </summary>
        readonly SwingCardRow[] _rows = new SwingCardRow[8];
        int _rowsN;
        float _rowsAt = -1f;

        void Post()
        {
            if (_state == State.Idle)
            {
                PostPlaces();
                if (_inRing != 0)
                    SwingHud.Prompt(SwingAsk.Interact(_inRing == 1 ? "START THE LESSON" : "RUN THE SHOOT HOUSE"), SwingHud.Pri.Interact);
                return;
            }
            if (_state == State.Results) { PostResults(); return; }
            // n counts asks filled so far; each branch below adds to it.
            int n = 0;
            if (_state == State.Lesson)
            {
                SwingGunRange.Stage st = Stage;
                SwingHud.Step("range", "SHOOTING LESSON  ·  " + (_stage + 1) + " OF " + SwingGunRange.Stages.Count, 0);
                // The hit counter shows this stage only, for example 4 / 6.
                if (!_arming) SwingHud.Count("range.hits", st.name, _stageHits + " / " + st.targets.Count, SwingUI.Ink, 10);
                SwingHud.Objective(_arming ? "GET THE " + FullName(st.weapon) : st.goal, SwingHud.Pri.Mission);
                if (st.grenade)
                {
                    n = PostGrenade(n);
                }
                else if (SwingCarry.GrenadeUp)
                {
                    n = GrenadeAsks(n, true);
                }
                else if (_gunner != null && !_arming)
                {
                    // An empty gun that is not reloading shows only the reload ask.
                    if (_gunner.CurrentAmmo <= 0 && !_gunner.Reloading)
                        _asks[n++] = SwingAsk.Press(SwingBtn.LB, "R", "RELOAD");
                    else if (st.weapon == SwingGunner.Weapon.Sniper && _gunner.IsSniper)
                    {
                        // In cover the only ask is to leave it; out of it, the scope, then zoom and lean.
                        if (SwingCover.Active) _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.down, "S", "LEAVE COVER");
                        else if (!_gunner.Scoped) _asks[n++] = SwingAsk.Click(SwingBtn.RS, "MIDDLE MOUSE", "INTO THE SCOPE");
                        else
                        {
                            _asks[n++] = SwingAsk.Press(SwingBtn.DPad, "WHEEL", "ZOOM");
                            _asks[n++] = SwingAsk.Together(SwingBtn.LT, SwingBtn.DPad, "RIGHT CLICK", "[ ]", "LEAN");
                        }
                    }
                    else if (!_gunner.IsSniper)
                    {
                        if (Targeted)
                        {
                            // The flick ask is shown only for all-at-once stages with more than
                            // one target left.
                            if (st.targets.Count - _stageHits > 1 && st.exposure <= 0f)
                                _asks[n++] = FlickAsk("NEXT TARGET");
                            // When the click would take cover, it is not shown as letting go.
                            if (!ClickIsCover) _asks[n++] = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "LET GO");
                        }
                        else
                        {
                            _asks[n++] = TargetAsk(ClickIsCover);
                            if (ClickIsCover) _asks[n++] = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TAKE COVER");
                            else if (SwingCover.Active && !Aiming) _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.down, "S", "LEAVE COVER");
                        }
                    }
                }
            }
            else
            {
                if (_drill != Drill.Off)
                {
                    n = PostDrill();
                    if (SwingCarry.GrenadeUp) n = GrenadeAsks(0, true);
                }
                else
                {
                    SwingHud.Step("range", "SHOOT HOUSE", 0);
                    SwingHud.Clock("range.time", "TIME", Time.time - _startTime, true, SwingUI.Ink, 20);
                    SwingHud.Count("range.hostiles", "HOSTILES", _hostilesDown + " / " + _hostiles, SwingUI.Ink, 10);
                    if (_friendliesShot > 0) SwingHud.Count("range.friendlies", "FRIENDLIES SHOT", _friendliesShot, SwingUI.DangerC, 11);
                    SwingHud.Objective("CLEAR THE HOUSE", SwingHud.Pri.Mission);
                    if (SwingCarry.GrenadeUp) n = GrenadeAsks(n, true);
                }
            }
            // The hold verb matches what the hold does: QUIT in the lesson, SKIP during the drill,
            // RESTART in the house.
            string verb = _state == State.Lesson ? "QUIT" : _drill != Drill.Off ? "SKIP" : "RESTART";
            // Once the hold passes a quarter second, its progress ask replaces every other ask; at
            // 0.5 s held it shows half filled.
            if (_againHeld > 0.25f && !_yPressArming)
            {
                _asks[0] = SwingAsk.Hold(SwingBtn.Y, "T", verb, Mathf.Clamp01(_againHeld / AgainHoldSeconds));
                n = 1;
            }
            else if (!_arming) _asks[n++] = SwingAsk.Hold(SwingBtn.Y, "T", verb);
            SwingHud.Prompt(_asks, n, SwingHud.Pri.Mission, false);
        }

        // Markers for the range door and the two start rings, with the best results as notes.
        void PostPlaces()
        {
            // Best results are read from PlayerPrefs at most once a second; the house note falls
            // back to TIMED and the lesson note to none.
            if (Time.unscaledTime - _notesAt > 1f)
            {
                _notesAt = Time.unscaledTime;
                float lb = PlayerPrefs.GetFloat(BestLessonKey, 0f), hb = PlayerPrefs.GetFloat(BestHouseKey, 0f);
                _lessonNote = lb > 0f ? "BEST " + lb.ToString("0") : null;
                _houseNote = hb > 0f ? "BEST " + Clock(hb) : "TIMED";
            }
            Vector3 p = _motor.transform.position, d = SwingGunRange.Door - p;
            // The door marker is within 45 units on the ground plane; the ring markers are within
            // 40 units in full distance.
            if (d.x * d.x + d.z * d.z < 45f * 45f)
                SwingMarker.City(SwingGunRange.Door + Vector3.up * 7.5f, "GUN RANGE", SwingMarker.Kind.Place, null);
            if ((SwingGunRange.LessonRing - p).sqrMagnitude < 40f * 40f)
                SwingMarker.City(SwingGunRange.LessonRing + Vector3.up * 2.9f, "SHOOTING LESSON", SwingMarker.Kind.Place, _lessonNote);
            if ((SwingGunRange.HouseRing - p).sqrMagnitude < 40f * 40f)
                SwingMarker.City(SwingGunRange.HouseRing + Vector3.up * 2.9f, "SHOOT HOUSE", SwingMarker.Kind.Place, _houseNote);
        }

        void PostResults()
        {
            // _resultsAt changes each time a card starts, so the rows are built once per card.
            if (_rowsAt != _resultsAt)
            {
                _rowsAt = _resultsAt; _rowsN = 0;
                if (_wasLesson)
                {
                    int total = 0;
                    foreach (var st in SwingGunRange.Stages) total += st.targets.Count;
                    AddRow("TARGETS HIT", SwingType.Ratio(_hits, total));
                    AddRow("ACCURACY", Mathf.RoundToInt(_accuracy * 100f) + "%");
                    AddRow("GRENADES", _grenadesUsed.ToString());
                    AddRow("TIME", Clock(_houseTime));
                    AddRow("SCORE", SwingType.Int(_score));
                    // No colour is passed unless it is a new best, so the row takes the card's
                    // default.
                    AddRow(_newBest ? "NEW BEST" : "BEST", _best.ToString("0"),
                        _newBest ? SwingUI.GoodC : new Color());
                }
                else
                {
                    AddRow("TIME", Clock(_rawTime));
                    // Penalty rows show only when they apply: 2 standing reads as 2 with +10 S.
                    if (_standing > 0) AddRow("LEFT STANDING", _standing + "  ·  +" + (_standing * 5) + " S", SwingUI.DangerC);
                    if (_friendliesShot > 0) AddRow("FRIENDLIES SHOT", _friendliesShot + "  ·  +" + (_friendliesShot * 10) + " S", SwingUI.DangerC);
                    AddRow("FINAL", Clock(_houseTime));
                    AddRow("ACCURACY", Mathf.RoundToInt(_accuracy * 100f) + "%");
                    AddRow(_newBest ? "NEW BEST" : "BEST", Clock(_best),
                        _newBest ? SwingUI.GoodC : new Color());
                }
            }
            float elapsed = Time.time - _resultsAt;
            // The last argument rises from 0 to 1 over the card's first 0.35 s; the DONE ask waits
            // for the same 1.2 s as the close.
            SwingCard.Results(_wasLesson ? "LESSON COMPLETE" : "SHOOT HOUSE CLEAR", _rows, _rowsN, _rank,
                elapsed > 1.2f ? SwingAsk.Interact("DONE") : default(SwingAsk), default(SwingAsk),
                Mathf.Clamp01(elapsed / 0.35f));
        }

        void AddRow(string key, string value, Color ink = default(Color))
        {
            // Rows beyond eight are dropped; neither card adds more than six.
            if (_rowsN < _rows.Length) _rows[_rowsN++] = new SwingCardRow { key = key, value = value, ink = ink };
        }

        void Banner(string text, bool bad = false)
        {
            SwingToast.Say(text, bad ? SwingToast.Rank.Danger : SwingToast.Rank.Info, 2.5f, "range", false);
        }

        static string Clock(float seconds)
        {
            // Time is rounded down to tenths and never goes below zero.
            int t = Mathf.Max(0, Mathf.FloorToInt(seconds * 10f));
            // For example, 83.47 s gives 834 tenths, shown as 1:23.4.
            return (t / 600) + ":" + ((t % 600) / 10).ToString("00") + "." + (t % 10);
        }

        // ========================================================= COVER DRILL

        // The cover drill's beats, each passed by doing what it asks.
        void TickDrill()
        {
            SwingGunRange.CoverDrill d = SwingGunRange.Drill;
            Vector3 p = _motor.transform.position;
            // Offset to the second crate, used to check he is holding cover at it.
            Vector3 b = d.crateB.position - p;

            switch (_drill)
            {
                case Drill.TakeCover:
                    // Reach is sampled here only during the TakeCover beat, for DrillBox to read.
                    if (Time.unscaledTime >= _reachAt)
                    {
                        _reachAt = Time.unscaledTime + 0.2f;
                        _inReach = SwingCover.InReach;
                    }
                    SwingMarker.Post(d.crateA.position + Vector3.up * 1.1f, "COVER", SwingMarker.Kind.Story, null);
                    // Passed once he holds cover, not just when it is within reach.
                    if (SwingCover.Holding) DrillStep(Drill.LeanOut);
                    break;
                case Drill.LeanOut:
                    if (d.red1.Hit) DrillStep(Drill.BlindFire);
                    break;
                case Drill.BlindFire:
                    if (_gunner.ShotCount != _shotsSeen)
                    {
                        // Only shots fired while holding cover with little or no lean count as
                        // blind; shots while leaned out just move the baseline.
                        if (SwingCover.Holding && SwingCover.AimOut < 0.3f) _blindShots += _gunner.ShotCount - _shotsSeen;
                        _shotsSeen = _gunner.ShotCount;
                    }
                    // Firing three rounds in one burst can pass the beat at once.
                    if (_blindShots >= BlindRounds) DrillStep(Drill.NextCover);
                    break;
                case Drill.NextCover:
                    SwingMarker.Post(d.crateB.position + Vector3.up * 1.1f, "NEXT COVER", SwingMarker.Kind.Story, null);
                    // He must be holding cover within 2.8 units of crate B on the ground plane;
                    // holding cover anywhere else does not count.
                    if (SwingCover.Holding && new Vector2(b.x, b.z).magnitude < 2.8f)
                        DrillStep(Drill.RedBlue);
                    break;
                case Drill.RedBlue:
                    if (d.red2.Hit) DrillStep(Drill.LeaveCover);
                    break;
                case Drill.LeaveCover:
                    if (!SwingCover.Active) DrillDone();
                    break;
            }
        }

        void DrillStep(Drill to)
        {
            SwingGunRange.CoverDrill d = SwingGunRange.Drill;
            _drill = to;
            SwingSfx.Ui("gate");
            Debug.Log("[SWING] range · cover drill: " + to);
            switch (to)
            {
                case Drill.LeanOut:
                    // Raised once the crate is taken, so taking it is what brings it up.
                    d.red1.Raise();
                    break;
                case Drill.BlindFire:
                    d.red1.Raise();
                    // Blind rounds are counted from the shot count at the moment this beat starts.
                    _shotsSeen = _gunner.ShotCount; _blindShots = 0;
                    break;
                case Drill.NextCover:
                    d.red1.Lower();
                    break;
                case Drill.RedBlue:
                    d.red2.Raise();
                    d.blue.Raise();
                    break;
                case Drill.LeaveCover:
                    d.red2.Lower();
                    d.blue.Lower();
                    break;
            }
        }

        /// <summary>Ends the drill, marks it done, and starts the house clock and round count
        /// from here.</summary>
        void DrillDone()
        {
            SwingGunRange.CoverDrill d = SwingGunRange.Drill;
            // The drill targets go down and the crates break, whether the drill was finished or
            // skipped.
            if (d != null) { d.red1.Lower(); d.red2.Lower(); d.blue.Lower(); }
            SwingGunRange.DrillCratesBreak();
            _drill = Drill.Off;
            // The drill record is saved here, so later house runs in this mode go straight to the
            // clock.
            PlayerPrefs.SetInt(DrillKey, 1);
            PlayerPrefs.Save();
            // Clock, round count and friendlies restart here, so nothing from the drill adds to
            // the house time or accuracy.
            _startTime = Time.time;
            _shotsAtStart = _gunner.ShotCount;
            _friendliesShot = 0;
            SwingSfx.Ui("checkpoint");
            SwingToast.Say("THE CLOCK IS RUNNING", SwingToast.Rank.Info, 2.5f, "range", false);
            Debug.Log("[SWING] range · cover drill: done, the clock is running");
        }

        void DrillBegin()
        {
            // The drill runs only if its record is unset and the range has a drill; otherwise its
            // crates are broken at once.
            bool go = PlayerPrefs.GetInt(DrillKey, 0) == 0 && SwingGunRange.Drill != null;
            _drill = go ? Drill.TakeCover : Drill.Off;
            if (go) Debug.Log("[SWING] range · cover drill: on, the clock waits for it");
            else SwingGunRange.DrillCratesBreak();
        }

        string DrillTitle()
        {
            switch (_drill)
            {
                case Drill.TakeCover: return "GET BEHIND THE CRATE";
                case Drill.LeanOut: return "LEAN OUT AND SHOOT THE RED";
                case Drill.BlindFire: return "BLIND FIRE";
                case Drill.NextCover: return "RUN TO THE NEXT COVER";
                case Drill.RedBlue: return "SHOOT THE RED, NOT THE BLUE";
                default: return "LEAVE COVER";
            }
        }

        static readonly SwingAsk AskCover = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TAKE COVER");

        void DrillBox()
        {
            // No box while he leans out; on a fire beat, once he has leaned out it stays away.
            if (SwingCover.AimOut > 0.3f) { _leanedOn = _drill; return; }
            bool hold = SwingCover.Holding;
            // On the other beats the box comes back once he stops leaning.
            if (hold && _leanedOn == _drill &&
                (_drill == Drill.LeanOut || _drill == Drill.RedBlue)) return;
            switch (_drill)
            {
                // Shown only once cover is within reach.
                case Drill.TakeCover:
                    if (_inReach)
                        SwingTeachBox.Draw(DrillTitle(), AskCover, default(SwingAsk), "Close to something solid, press it.");
                    break;
                case Drill.LeanOut:
                    if (!hold) SwingTeachBox.Draw("BACK BEHIND COVER", AskCover, default(SwingAsk), "Then lean out from there.");
                    else SwingTeachBox.Draw(DrillTitle(), SwingAsk.Aim("LEAN OUT"), SwingAsk.Fire("SHOOT"), "Let go of the aim and you're back behind it.");
                    break;
                case Drill.BlindFire:
                    if (!hold) SwingTeachBox.Draw("BACK BEHIND COVER", AskCover, default(SwingAsk), "Then fire from there.");
                    else SwingTeachBox.Draw(DrillTitle(), SwingAsk.Fire("BLIND FIRE"), default(SwingAsk), "Fire without leaning out: head down, gun up, and it goes wide.");
                    break;
                case Drill.NextCover:
                    SwingTeachBox.Draw(DrillTitle(), SwingAsk.Jump("NEXT COVER"), default(SwingAsk), "Look at the next crate and press it: a low run, in behind it.");
                    break;
                case Drill.RedBlue:
                    SwingTeachBox.Draw(DrillTitle(), SwingAsk.Aim("LEAN OUT"), SwingAsk.Fire("SHOOT"), "Red is a hostile. Blue has its hands up: ten seconds on your time.");
                    break;
                case Drill.LeaveCover:
                    SwingTeachBox.Draw(DrillTitle(), SwingAsk.Tilt(SwingBtn.LS, Vector2.down, "S", "LEAVE COVER"), default(SwingAsk), "Pull away from it, then the clock starts.");
                    break;
            }
        }

        /// <summary>
        /// Returns how many asks it filled from the start of the buffer; Post sets n from it.
        /// </summary>
        int PostDrill()
        {
            int n = 0;
            SwingHud.Step("range", "SHOOT HOUSE  ·  COVER DRILL", 0);
            SwingHud.Objective(DrillTitle(), SwingHud.Pri.Mission);
            // Only the fire beats add the gun asks.
            if (_drill == Drill.LeanOut || _drill == Drill.RedBlue)
            {
                if (_gunner != null && _gunner.CurrentAmmo <= 0 && !_gunner.Reloading)
                    _asks[n++] = SwingAsk.Press(SwingBtn.LB, "R", "RELOAD");
                else if (SwingCover.AimOut > 0.3f)
                {
                    _asks[n++] = SwingAsk.Fire("SHOOT");
                    _asks[n++] = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TARGET");
                }
            }
            return n;
        }

        // ============================================================ GRENADES

        /// <summary>The grenade record: the story's in story, the sandbox's otherwise.</summary>
        static string GrenadeKey
        {
            get { return Swing.UnityPort.SwingSaveGame.InStory ? StoryGrenadeKey : SandboxGrenadeKey; }
        }

        void GrenadeBegin()
        {
            // Taught only if the record holds exactly 1 for the current mode.
            _taught = PlayerPrefs.GetInt(GrenadeKey, 0) == 1;
            _lendThird = false;
            _fuseUntil = -1f;
        }

        void GrenadeStageStart()
        {
            // Throws in this stage are counted from SwingCarry's running total at its start.
            _gThrownAtStage = SwingCarry.GrenadesThrown;
            _fuseUntil = -1f;
            Debug.Log("[SWING] range · grenade stage" +
                (_taught ? "" : ": the first time, the view goes over his shoulder at his first grenade"));
        }

        void StepGrenade()
        {
            bool holding = SwingCarry.GrenadeUp;
            // Once a grenade has been held, the ready box does not come back for this run.
            if (holding) _gReadied = true;
            // Until taught, his first throw shows the fuse line for a few seconds.
            if (!_taught && !_fuseShown && SwingCarry.GrenadesThrown > _gThrownAtStage)
            {
                _fuseShown = true;
                _fuseUntil = Time.unscaledTime + FuseLineSeconds;
            }
            // The first time an untaught player holds a grenade, the over-the-shoulder view is
            // turned on and kept on until the stage ends or the mission is left.
            if (!_taught && holding && !_lendThird)
            {
                _lendThird = true;
                Debug.Log("[SWING] range · his first grenade: the view over his shoulder");
            }
            // The view is asked for each lesson tick, since only this flag keeps it on.
            if (_lendThird) SwingGunner.LendThirdPerson();
        }

        void GrenadeStageDone()
        {
            // Grenades used are the throws since the stage began, never negative; the card shows
            // this count.
            _grenadesUsed = Mathf.Max(0, SwingCarry.GrenadesThrown - _gThrownAtStage);
            _lendThird = false;
            _fuseUntil = -1f;
            // Finishing the grenade stage marks grenades as taught for this mode, so the view and
            // fuse line are skipped after that.
            if (!_taught) { PlayerPrefs.SetInt(GrenadeKey, 1); PlayerPrefs.Save(); }
            _taught = true;
            Debug.Log(string.Format("[SWING] range · grenade stage done with {0} grenade(s)", _grenadesUsed));
        }

        void GrenadeLeave()
        {
            _lendThird = false;
            _fuseUntil = -1f;
        }

        int PostGrenade(int n)
        {
            SwingGunRange.Stage st = Stage;
            for (int i = 0; i < st.groups.Count; i++)
            {
                SwingGunRange.Group g = st.groups[i];
                // Group markers show only after the stage's targets are up, and only for groups
                // still standing.
                if (_present >= 0 && g.Standing)
                    SwingMarker.Post(g.at, g.label, SwingMarker.Kind.Target, null);
            }
            // While the fuse line runs, it is the only grenade ask.
            if (Time.unscaledTime < _fuseUntil)
            {
                _asks[n++] = AskFuse;
                return n;
            }
            // The put-away ask is offered only until taught, after a throw, while none has yet
            // been put away.
            return GrenadeAsks(n, !_taught && SwingCarry.GrenadesThrown > 0 && SwingCarry.GrenadesPutAway == 0);
        }

        int GrenadeAsks(int n, bool putAway)
        {
            // One ask per grenade phase: ready it, then aim, then throw; put-away joins the aim
            // ask when asked for.
            if (!SwingCarry.GrenadeUp)
            {
                _asks[n++] = AskReady;
            }
            else if (SwingCarry.GrenadeAiming)
            {
                _asks[n++] = AskThrow;
            }
            else
            {
                _asks[n++] = AskAim;
                if (putAway) _asks[n++] = AskPutAway;
            }
            return n;
        }

        void GrenadeBox()
        {
            // The box shows only before any grenade has been readied, held or thrown, and never
            // once taught.
            if (_taught || _gReadied || SwingCarry.GrenadeUp || SwingCarry.GrenadesThrown > 0) return;
            SwingTeachBox.Draw("READY A GRENADE", AskReady, default(SwingAsk), "Into your free hand. Then aim it, and throw.");
        }

        static readonly SwingAsk AskReady = SwingAsk.Tap(SwingBtn.Y, "T", "READY A GRENADE");
        static readonly SwingAsk AskAim = SwingAsk.Hold(SwingBtn.LT, "RIGHT CLICK", "AIM");
        static readonly SwingAsk AskThrow = SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "THROW");
        static readonly SwingAsk AskPutAway = SwingAsk.Tap(SwingBtn.Y, "T", "PUT IT AWAY");
        static readonly SwingAsk AskFuse = SwingAsk.Words("IT BOUNCES, THEN GOES OFF IN 2.5 S  ·  THE BLAST REACHES BEHIND COVER");

        // ======================================================================= MENU

        public static bool StoryLessonDone { get { return PlayerPrefs.GetInt(StoryLessonKey, 0) == 1; } }
        public static bool StoryHouseDone { get { return PlayerPrefs.GetInt(StoryHouseKey, 0) == 1; } }
        public static bool StoryBothDone { get { return StoryLessonDone && StoryHouseDone; } }
        /// <summary>
        /// Cleared at the start of each Update and set by the idle tick in a start ring and by the
        /// results tick, so it holds for the current frame only.
        /// </summary>
        public static bool OwnsY { get; private set; }
        public static bool HoldsY { get; private set; }
        /// <summary>
        /// 1 for the lesson ring, 2 for the house ring, and 0 outside them, when a mission runs, or
        /// when he cannot start.
        /// </summary>
        public static int AtStartRing { get { return _instance != null && _instance._state == State.Idle && OwnsY ? _instance._inRing : 0; } }
        public static bool Running { get { return _instance != null && (_instance._state == State.Lesson || _instance._state == State.House); } }
        public static bool ResultsUp { get { return _instance != null && _instance._state == State.Results; } }

        /// <summary>
        /// Activation is changed only when it differs, and a hidden ring keeps its old position.
        /// </summary>
        void Place(Transform ring, Vector3 at, bool show)
        {
            if (ring == null) return;
            if (ring.gameObject.activeSelf != show) ring.gameObject.SetActive(show);
            if (show) ring.position = at;
        }

        void EnsureMarkers()
        {
            // Built once; _root also stands for all three rings existing.
            if (_root != null) return;
            _root = new GameObject("RangeMissionMarkers").transform;
            _root.SetParent(transform, false);
            // The three rings share one ring material and one column material, but each has its
            // own glow, so the idle pulse can set the two start glows apart from the finish glow.
            Texture2D fade = SwingCourseMission.FadeUp();
            Material ring = SwingCourseMission.Solid("RangeRing", Pale);
            Material column = SwingCourseMission.Glow("RangeRingColumn", new Color(Gold.r, Gold.g, Gold.b, 0.40f), fade);
            _glowA = SwingCourseMission.Glow("RangeRingGlowA", new Color(Gold.r, Gold.g, Gold.b, 0.25f), null);
            _glowB = SwingCourseMission.Glow("RangeRingGlowB", new Color(Gold.r, Gold.g, Gold.b, 0.25f), null);
            _glowF = SwingCourseMission.Glow("RangeRingGlowF", new Color(Gold.r, Gold.g, Gold.b, 0.30f), null);
            _lessonRing = MakeRing("LessonRing", ring, _glowA, column);
            _houseRing = MakeRing("HouseRing", ring, _glowB, column);
            _finishRing = MakeRing("FinishRing", ring, _glowF, column);
        }

        /// <summary>
        /// The ring is built from three parts made with SwingCourseMission's helpers, parented
        /// under _root, and starts hidden until Place shows it.
        /// </summary>
        Transform MakeRing(string name, Material ring, Material glow, Material column)
        {
            var t = new GameObject(name).transform;
            t.SetParent(_root, false);
            SwingCourseMission.Part(t, "Glow", SwingCourseMission.Disc(1.35f, 40), glow, 0.05f);
            SwingCourseMission.Part(t, "Ring", SwingCourseMission.Ring(1.35f, RingRadius, 56), ring, 0.07f);
            SwingCourseMission.Part(t, "Column", SwingCourseMission.Tube(RingRadius, 2.6f, 40), column, 0.07f);
            t.gameObject.SetActive(false);
            return t;
        }
    }
}
