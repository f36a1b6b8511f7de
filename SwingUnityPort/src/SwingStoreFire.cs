/*
 * Runs one timed rescue act in a burning store as a single persistent MonoBehaviour. Boot creates
 * the instance, and Begin or Show calls Go, which resets state, measures the store and sets the
 * beat to Upstairs. Each frame Update builds the cast one step at a time over four frames, ticks
 * fire, smoke, van, people and guidance, and lets Clock drive the deadlines. The upstairs clock
 * starts when he nears the door; once the upstairs pair are settled, Help starts #4's clock and
 * plays the call cutscene. Results are exposed as static flags, which Strike and Fresh reset,
 * while LateUpdate decides each frame whether the player is fireproof.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The store fire: one act in the story. Three people are in the burning jewelry
    /// store: the clerk behind the strongroom's grille, a customer behind the barricaded
    /// door upstairs, and the owner (#4) under the rubble in the stock room downstairs.
    /// The two upstairs are on a clock from the moment he reaches the door; once they're
    /// settled, #4 calls for help, and who he gets to matters.
    /// </summary>
    [DefaultExecutionOrder(70)]
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        /// <summary>
        /// Outcome flags are static so other code can read them with no instance at hand; Fresh,
        /// Strike and Go all clear them.
        /// </summary>
        public static bool Running { get; private set; }
        public static bool Over { get; private set; }
        public static bool SavedClerk { get; private set; }
        public static bool SavedCustomer { get; private set; }
        public static bool SavedFour { get; private set; }
        public static bool LeftFour { get; private set; }
        public static bool IgnoredFour { get; private set; }
        public static bool HeardHelp { get; private set; }
        public static bool WentForFour { get; private set; }
        /// <summary>
        /// False whenever no instance exists, so callers need no null check.
        /// </summary>
        public static bool Choosing => _it != null && _it._choosing;
        public static bool OwnsY { get; private set; }

        const float U = 6.76f;

        /// <summary>
        /// The single instance: Boot creates it and Fresh drops it, and every public static entry
        /// point does nothing while it is null.
        /// </summary>
        static SwingStoreFire _it;

        /// <summary>
        /// Cleared by VanGo, Strike and Fresh.
        /// </summary>
        public static bool HoldVan;
        /// <summary>
        /// UpClock counts from the moment _doorAt is set and FourClock from Help. ClockAnyway
        /// starts the upstairs clock at that scene time even if he never comes within 15 m of the
        /// door.
        /// </summary>
        const float UpClock = 150f, FourClock = 120f, ClockAnyway = 200f;
        const float VanSees = 70f;
        /// <summary>
        /// Being more than WalkedOff metres from the door on the flat for longer than WalkedOffFor
        /// seconds ends the act as "he walked off".
        /// </summary>
        const float WalkedOff = 260f, WalkedOffFor = 10f, TeaseFor = 4f, PartR = 3.2f;
        const float LineSpeed = 5.5f, LineAccel = 5f;
        const float LegUpper = 3.84f, LegLower = 3.30f;
        const float ArmUpper = 3.04f, ArmLower = 2.64f;
        const float AlarmVolume = 0.16f;

        /// <summary>
        /// Idle means nothing is running: Update and LateUpdate return early on it, and Go refuses
        /// to start unless it is Idle.
        /// </summary>
        Beat _beat;
        /// <summary>
        /// _wasGone holds last frame's "out of the store" state, so Clock can catch the one frame
        /// in which he steps out.
        /// </summary>
        bool _dev, _tidied, _help, _heard, _answered, _crashed, _choosing, _backTaken, _doorOpen, _wasGone, _inSinceHelp, _upLost, _fourTimeUp, _autoSend;
        /// <summary>
        /// Counts the Make steps done, from 0 to 4; UpstairsResolved stays false until all four are
        /// done.
        /// </summary>
        int _built;
        /// <summary>
        /// _t is scene time summed from Time.deltaTime only while a run is active, and every
        /// deadline is measured against it. _farFor is the unbroken time spent beyond WalkedOff.
        /// </summary>
        float _t, _farFor, _afterT;
        // the store's geometry
        Vector3 _door, _entrance, _kerb, _away, _out, _street, _pavement;
        Transform _set;
        SwingPlayerMotor _motor;
        SwingLockOn _lockFor;
        SwingInput _input;
        SwingCombat _combat;
        SwingProceduralRig _hisRig;
        SwingCameraRig _camRig;
        Camera _cam;
        float _burningFor;
        /// <summary>
        /// 0 when idle, 1 after Scorch asks for a fireproof frame, 2 once LateUpdate has granted
        /// it; LateUpdate's next ordinary frame returns it to 0.
        /// </summary>
        int _pulse;
        /// <summary>
        /// Whether the last LateUpdate forced Fireproof on, so the first frame without protection
        /// restores it from the ability wheel instead of leaving it stuck on.
        /// </summary>
        bool _scorchSaid, _fpHeld;

        /// <summary>
        /// The last position he held inside the store; Clock uses it to tell whether he stepped out
        /// from the stock room.
        /// </summary>
        Vector3 _lastIn;
        float _helpAt;     // since HELP
        float _feedUntil, _crackAt, _smokeOwed, _hazeOwed, _lickOwed, _upSmokeOwed;
        int _lit;
        const float WayClear = 1.3f, WayClearLate = 1f;
        AudioSource _alarm;
        float _alarmK, _alarmQuietFor;
        static AudioClip _bell;
        SwingVan _van;
        AudioSource _vanIdle, _vanRev;
        Light _beamL, _beamR;
        float _vanV;
        Vector3 _pullOut;                      // the pull-out motion's destination
        bool _revved, _vanSkid2, _vanPast;
        SwingGunProp _fourGun;

        // the fight up front
        SwingRangeTarget _lockTarget;
        bool _lockGone;
        int _barricadeHits;
        bool _barricadeDown;
        float _punchProg = -1f;
        SwingCombat.Kind _punchKind;
        Person _onLine;
        bool _held;
        int _pick, _stickDir;

        // the two-way choice: him or #4
        float _choiceT, _answersAt, _settleAt, _leaveCallAt;
        Rect _leftRect, _rightRect;
        Vector2 _mouseWas;
        bool _choiceUp, _choiceSettling;

        int _flare;
        float _flareAt;
        bool _rushed;
        Vector3 _partAt;
        float _ringOwed;

        // #4's words
        const string FourTalk = "Help — you have to help — they left me here!";
        const string FourPlea = "Please... they left me here. Get me out.";
        float _callAt;
        int _callNext;
        string _subWho, _subText; // the line at the bottom of the screen
        Color _subC = SwingUI.Ink;
        float _subLen;
        int _sirenN;
        int _cpResets;            // how many times the checkpoint has been used
        bool _cpDirty, _yArmed, _cpDead;
        Vector3 _cp; float _cpYaw;
        Func<Vector3?> _cpRespawn;
        SwingStoreFireLock _lockY;
        SwingStoreFireRubble _rubbleY;
        int _lockTries, _yKickStage;
        bool _yKickNext, _kickingWas;
        static System.Reflection.MethodInfo _startCombo;
        static bool _startComboLooked;

        float _winSmokeOwed;
        Light _winDay, _winFire, _goal;
        float _winAt = -1f, _goalK = -1f;
        Vector3 _goalAt;
        bool _goalOn;
        SwingCameraRig _tightRig;
        float _tightK = -1f, _tightFloor0, _tightAir0, _tightRad0, _tightFloorSet, _tightAirSet, _tightRadSet;
        bool _tightHeld;
        Light[] _fireLights;
        bool _fireGraded;
        float _gradeK;
        bool _shadowed;
        SwingPostFX _post;
        const float RoomExposure = 1f, RoomAdapt = 0.1f;
        Light _torch;
        ParticleSystem _psSmoke, _psHaze;
        int _smokeMax0, _hazeMax0;
        bool _capped;
        Transform _smokeLid;
        Light[] _fills;
        const float LensGone = 1f, LensFull = 3f;
        const float LayerClear = 1.9f, LayerDark = 2.7f, LayerThin = 0.05f;
        const float UpFloor = 4.05f, UpSplit = 3.75f;
        const float StoreHalfW = 4.5f, StoreDeep = 17f;
        ParticleSystemRenderer _smokeR;
        Material _smokeMat0, _roomSmoke;
        bool _smokeLent, _noRoomSmoke;
        float _smokeK;
        float _lowFloor = -1f;
        // the call goes through: a cinematic of what he sees
        CallWatch _callWatch;
        float _callT;
        float _callBackYaw;
        Vector3 _callBack;
        bool _callStoreWas, _callSeen;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the statics start clean on
        /// each play even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            WentForFour = false;
            HeardHelp = false;
            IgnoredFour = false;
            LeftFour = false;
            SavedFour = false;
            SavedCustomer = false;
            SavedClerk = false;
            Over = false;
            Running = false;
            HoldVan = false;
        }

        /// <summary>
        /// Runs after the first scene loads; the guard keeps it to one instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingStoreFire");
            // The object outlives scene changes, and Update strikes the run if the store is no
            // longer Ready.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoreFire>();
        }

        /// <summary>Start the store fire for real: the story's trigger.</summary>
        public static void Begin() { if (_it != null) _it.Go(false); }

        /// <summary>Start it as a dev run.</summary>
        public static void Show() { if (_it != null) _it.Go(true); }

        /// <summary>The van's root, while it's still in the scene.</summary>
        public static Transform Van => _it != null && _it._van != null && !_it._van.TakenFromScene ? _it._van.root : null;

        /// <summary>
        /// Releases the hold, then starts the van pulling away from his position, but only if the
        /// van and its root exist and _vanT is still negative.
        /// </summary>
        public static void VanGo() {
            HoldVan = false;
            if (_it != null && _it._van != null && _it._van.root != null && _it._vanT < 0f) _it.Pull(_it.Me());
        }

        /// <summary>Clear the store fire and reset every outcome.</summary>
        public static void Strike()
        {
            // The instance's scene is cleared first, then every static outcome is reset, HoldVan
            // included.
            if (_it != null) _it.Clear();
            WentForFour = false;
            HeardHelp = false;
            IgnoredFour = false;
            LeftFour = false;
            SavedFour = false;
            SavedCustomer = false;
            SavedClerk = false;
            Over = false;
            Running = false;
            HoldVan = false;
        }

        /// <summary>
        /// These three forward to the instance and fall back to false, an empty verb, or nothing
        /// when there is none.
        /// </summary>
        internal static bool CanInteractWith(int who) => _it != null && _it.CanY(who);

        internal static string VerbFor(int who) => _it != null ? _it.Verb(who) : "";

        internal static void InteractWith(int who) { if (_it != null) _it.Y(who); }

        /// <summary>
        /// Hands over #4's actor only when he is alive, his fate is Out and SavedFour is set;
        /// otherwise it returns null. His pose is released, his hunch, cough and look target are
        /// cleared and his line is hushed before the actor is returned.
        /// </summary>
        internal static SwingActor TakeFour() {
            Person f = _it != null ? _it.Four : null;
            if (f == null || !f.Alive || f.fate != Fate.Out || !SavedFour) return null;
            f.sitAt = -1f;
            if (f.p != null) { f.p.Release(0.8f); f.p.hunch = 0f; f.p.coughs = false; f.p.lookF = null; }
            _it.Hush(f);
            return f.a;
        }

        // ------------------------------------------------------ the whole thing

        void Go(bool dev)
        {
            // A second start while running or after the end is refused; Strike must return the
            // beat to Idle first.
            if (_beat != Beat.Idle)
            {
                Debug.Log("[SWING] store fire · Begin: it's " + (Over ? "over already" : "on already") + " (Strike first, for it again)");
                return;
            }
            // The store is built on demand; if none can be built, nothing starts.
            if (!SwingJewelryStore.Ready && !SwingJewelryStore.Build())
            {
                Debug.Log("[SWING] store fire · no jewelry store in this city: nothing to burn");
                return;
            }
            // Clear runs before the new _set object is made, so nothing from an earlier run
            // carries over.
            Clear();
            FindHim();
            _cam = Camera.main;
            Measure();
            _set = new GameObject("~StoreFire~nomerge").transform;
            _dev = dev;
            _tidied = false;
            _t = 0f;
            _doorAt = -1f;
            // float.MaxValue keeps both deadlines from passing before Clock or Help sets them.
            _upLostAt = _fourLostAt = float.MaxValue;
            // -1 is the "not set yet" value for _doorAt, _helpDue, _outAt and _wayOffAt, and Clock
            // tests for it with < 0 or >= 0.
            _helpDue = -1f;
            _farFor = 0f;
            _outAt = -1f;
            _built = 0;
            _help = _heard = _answered = _crashed = _choosing = _backTaken = _doorOpen = _upLost = _fourTimeUp = _inSinceHelp = false;
            _wayOffAt = -1f;
            SwingJewelryStore.ShowWayToHim(false);
            _autoSend = true;
            // Seeded with the current state, so a start made while he is already outside does not
            // look like a step out on the first Clock.
            _wasGone = SwingJewelryStore.Out(Me(), 0.6f);
            _callAt = 2.5f;
            _callNext = 0;
            _feedUntil = float.MaxValue;
            _crackAt = 26f;
            _beat = Beat.Upstairs;
            Running = true;
            Over = false;
            WentForFour = false;
            HeardHelp = false;
            IgnoredFour = false;
            LeftFour = false;
            SavedFour = false;
            SavedCustomer = false;
            SavedClerk = false;
            LayFuel();
            SwingStoreResponders.Begin();
            Debug.Log("[SWING] store fire · Begin: the store at " + _door.ToString("0")
                + ", he's " + Flat(Me() - _door).magnitude.ToString("0") + " m off; "
                + _pads.Count + " fires round the way through" + (dev ? " (F10)" : ""));
        }

        /// <summary>
        /// Looks up the player's motor and takes SwingInput and SwingCombat from the same object;
        /// both are null when there is no motor. Update retries this at most once per unscaled
        /// second while the motor is missing.
        /// </summary>
        void FindHim()
        {
            _motor = FindFirstObjectByType<SwingPlayerMotor>();
            _input = _motor != null ? _motor.GetComponent<SwingInput>() : null;
            _combat = _motor != null ? _motor.GetComponent<SwingCombat>() : null;
        }

        /// <summary>
        /// _out is the front-yaw direction flipped, if needed, to point the same way as entrance to
        /// door. The pavement point lies along _out: with the kerb 5 m out it sits at min(2.5, 3.5)
        /// = 2.5 m, with the kerb at 3.6 m at min(2.5, 2.1) = 2.1 m, and at 3 m or less at 2 m.
        /// _street is the kerb-to-away direction, falling back to the kerb yaw when those points
        /// are within 1 m on the flat.
        /// </summary>
        void Measure()
        {
            _door = SwingJewelryStore.Door;
            _entrance = SwingJewelryStore.Entrance;
            _kerb = SwingJewelryStore.Kerb;
            _away = SwingJewelryStore.StreetAway;
            Vector3 fwd = Ahead(SwingJewelryStore.FrontYaw);
            if (Vector3.Dot(fwd, Flat(_door - _entrance)) < 0f) fwd = -fwd;
            _out = fwd;
            float toKerb = Vector3.Dot(Flat(_kerb - _door), _out);
            _pavement = Ground(_door + _out * (toKerb > 3f ? Mathf.Min(2.5f, toKerb - 1.5f) : 2f));
            Vector3 along = Flat(_away - _kerb);
            _street = along.sqrMagnitude > 1f ? along.normalized : Ahead(SwingJewelryStore.KerbYaw);
        }

        /// <summary>
        /// One step per call: step 0 builds van, alarm, lock, interactables and lights; steps 1 to
        /// 3 build the clerk, the customer and #4 in turn.
        /// </summary>
        void Make(int step)
        {
            switch (step)
            {
                case 0:
                    MakeVan();
                    MakeAlarm();
                    ArmTheLock();
                    ArmTheYThings();
                    MakeSceneLights();
                    break;
                case 1:
                    MakeClerk();
                    break;
                case 2:
                    MakeCustomer();
                    break;
                case 3:
                    MakeFour();
                    Debug.Log("[SWING] store fire · the three are in: the clerk behind the strongroom's grille, the customer behind the barricaded door upstairs, #4 under the rubble in the stock room");
                    break;
            }
        }

        /// <summary>
        /// CallWatchTick and the F10 watch key run even while Idle. A run is struck if the store
        /// disappears, or, outside a dev run, if the game leaves the story. Checkpoints run before
        /// the pause test, but a zero dt stops everything after it, so _t and all clocks freeze.
        /// </summary>
        void Update()
        {
            CallWatchTick();
            if (Application.isEditor || Debug.isDebugBuild)
            {
                if (Keyboard.current != null && Keyboard.current.f10Key.wasPressedThisFrame) Watch();
            }
            if (_beat == Beat.Idle) return;
            if (!SwingJewelryStore.Ready)
            {
                Debug.Log("[SWING] store fire · the store's gone: struck");
                Strike();
                return;
            }
            if (!_dev && !SwingSaveGame.InStory)
            {
                Debug.Log("[SWING] store fire · out of the story: struck");
                Strike();
                return;
            }
            Checkpoints();
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            _t += dt;
            if (_motor == null && Time.unscaledTime - _lookedFor > 1f)
            {
                _lookedFor = Time.unscaledTime;
                FindHim();
            }
            if (_cam == null) _cam = Camera.main;
            Vector3 me = Me();
            // Builds one step per frame, so the cast is complete on the fourth active frame.
            if (_built < 4) Make(_built++);
            Fire(dt, me);
            Smoke(dt);
            DriveVan(dt, me);
            Calls(me);
            // A running choice is ticked; once it ends, SettleChoice runs on later frames while
            // _choiceSettling is set.
            if (_choosing) TickChoice(dt);
            else if (_choiceSettling) SettleChoice();
            Tease(dt);
            Tweens();
            HeaveRubble(dt);
            Scorch(dt, me);
            Punches(me);
            People(dt, me);
            // With auto-send on and nobody on the line, the next waiting person starts sliding by
            // themselves.
            if (_autoSend && _onLine == null)
            {
                Person next = NextWaiting();
                if (next != null) StartSlide(next, "on their own");
            }
            Guide(dt, me);
            // The deadlines only advance in the Upstairs and Four beats; in After, _afterT counts
            // up and Tidy runs instead.
            switch (_beat)
            {
                case Beat.Upstairs:
                case Beat.Four:
                    Clock(dt, me);
                    break;
                case Beat.After:
                    _afterT += dt;
                    Tidy(me);
                    break;
            }
            AlarmLevel(dt);
            Sirens();
        }

        /// <summary>
        /// Decides fireproofing after Update: a running tease forces it on and clears any pulse; a
        /// pulse of 1 from Scorch grants one protected frame and moves to 2; otherwise protection
        /// holds while running with a motor, not burning, and Safe. Example: Scorch sets 1 in
        /// Update, this frame protects and sets 2, and the next frame falls through to the normal
        /// test and sets 0. People's poses are applied here, after animation has run.
        /// </summary>
        void LateUpdate()
        {
            SeeInThere();
            if (_beat == Beat.Idle) return;
            bool proof;
            if (_teaseT >= 0f)
            {
                proof = true;
                _pulse = 0;
            }
            else if (_pulse == 1)
            {
                proof = true;
                _pulse = 2;
            }
            else
            {
                _pulse = 0;
                proof = Running && _motor != null && !SwingFire.PlayerBurning && Safe(Me());
            }
            // When no protection is wanted and none was forced last frame, Fireproof is left as
            // other code set it.
            if (proof) SwingFire.Fireproof = true;
            else if (_fpHeld) SwingFire.Fireproof = SwingAbilityWheel.FireEnabled;
            _fpHeld = proof;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            for (int i = 0; i < _people.Count; i++)
                if (_people[i].p != null) _people[i].p.Apply(dt, _t);
            ThrowArm(dt);
        }

        /// <summary>
        /// Holding the cable protects him, and so do the 1.5 s after he lets go. Outside the store
        /// he is safe unless in a window mouth. Inside he must be on the path, not within 1.4 m on
        /// the flat of the back door while _flare is 1, and not within 1.4 m of any hot spot.
        /// </summary>
        bool Safe(Vector3 me)
        {
            SwingRope cable = SwingJewelryStore.Cable;
            if (cable != null && cable.held)
            {
                _offCableAt = Time.time;
                return true;
            }
            if (Time.time - _offCableAt < 1.5f) return true;
            if (!SwingJewelryStore.Holds(me)) return !SwingJewelryStore.InWindowMouth(me);
            if (!SwingJewelryStore.OnPath(me)) return false;
            if (_flare == 1 && Flat(me - SwingJewelryStore.BackDoorInside).sqrMagnitude < 1.4f * 1.4f) return false;
            for (int i = 0; i < _hotSpots.Count; i++)
                if ((me - _hotSpots[i]).sqrMagnitude < 1.4f * 1.4f) return false;
            return true;
        }

        /// <summary>
        /// Near means inside the store or within 4 m of the door on the flat (16 = 4 squared).
        /// After 1.5 s of unbroken burning there, it asks LateUpdate for a one-frame protection
        /// pulse and restarts the count. No pulse is asked for while one is in flight or a tease
        /// runs, and the log line is written only once.
        /// </summary>
        void Scorch(float dt, Vector3 me)
        {
            bool near = SwingJewelryStore.Holds(me) || Flat(me - _door).sqrMagnitude < 16f;
            _burningFor = SwingFire.PlayerBurning && near ? _burningFor + dt : 0f;
            if (_burningFor < 1.5f || _pulse != 0 || _teaseT >= 0f) return;
            _burningFor = 0f;
            _pulse = 1;
            if (!_scorchSaid)
            {
                _scorchSaid = true;
                Debug.Log("[SWING] store fire · his burn in the store beaten out at 1.5 s (scorching, not fatal)");
            }
        }

        /// <summary>
        /// The upstairs clock starts at 15 m from the door or at 200 s in: arriving at t = 40 sets
        /// the upstairs deadline at 190. While a choice is open, both deadlines move on by dt, so
        /// ten seconds of choosing push 190 to 200. Help comes 2.5 s after the upstairs pair are
        /// settled, for example at 97.5 if they settle at 95.
        /// </summary>
        void Clock(float dt, Vector3 me)
        {
            float dist = Flat(me - _door).magnitude;
            if (_doorAt < 0f && (dist < 15f || _t > ClockAnyway))
            {
                _doorAt = _t;
                _upLostAt = _t + UpClock;
                Debug.Log("[SWING] store fire · he's at the door, " + _t.ToString("0") + " s in: " + UpClock.ToString("0") + " s for the two upstairs");
                _doorNoteAt = Time.time;
                SwingStoreResponders.AtTheDoor();
            }
            if (_choosing)
            {
                _upLostAt += dt;
                _fourLostAt += dt;
            }
            if (!_upLost && _t >= _upLostAt) UpstairsTimeUp();
            if (!_help && _helpDue < 0f && UpstairsResolved()) _helpDue = _t + 2.5f;
            if (!_help && _helpDue >= 0f && _t >= _helpDue) Help();
            // The guidance to #4 goes off 6 s after he answers, or at once when a choice opens.
            if (_wayOffAt >= 0f && (_t >= _wayOffAt || _choosing))
            {
                _wayOffAt = -1f;
                SwingJewelryStore.ShowWayToHim(false);
            }

            Person four = Four;
            // Riding the zip line counts as gone, as does being out of the store.
            bool gone = SwingJewelryStore.Out(me, 0.6f) || _motor != null && _motor.OnZipLine;
            // He only counts as ignoring #4 after he has been inside since the call, so walking
            // away before ever coming in is not treated as ignoring.
            if (_help && !gone) _inSinceHelp = true;
            if (_help && four != null && four.fate == Fate.Pinned)
            {
                // Being within 70 m of #4's feet at any point after the call marks the call as
                // heard, which later decides whether an unanswered call counts as ignored.
                if (four.a != null && Flat(me - four.a.Feet).sqrMagnitude < 70f * 70f) _heard = true;
                if (!_answered && SwingJewelryStore.InStockRoom(me))
                {
                    _answered = true;
                    WentForFour = true;
                    _wayOffAt = _t + 6f;
                    Earn(3);
                    Debug.Log("[SWING] store fire · he's answered the call: into the stock room, " + (_t - _helpAt).ToString("0") + " s after it");
                }
                if (!_answered && gone && _inSinceHelp)
                    Ignore("he's gone out" + (_motor != null && _motor.OnZipLine ? " down the line" : ""));
                else if (_t >= _fourLostAt && !_fourTimeUp)
                    FourTimeUp();
            }
            // He leaves #4 behind when he answered, #4 is still pinned, he stepped out this very
            // frame, and his last inside position was in the stock room.
            if (four != null && four.fate == Fate.Pinned && _answered && gone && !_wasGone && SwingJewelryStore.InStockRoom(_lastIn))
            {
                LeftFour = true;
                Leave(four, "he walked out past him");
            }
            // Standing within 1.3 m of the back door on the flat, inside the stock room, opens it,
            // unless #4 is already saved.
            if (!_doorOpen && SwingJewelryStore.InStockRoom(me)
                && Flat(me - SwingJewelryStore.BackDoorInside).sqrMagnitude < 1.3f * 1.3f
                && (four == null || four.fate != Fate.Saved))
                OpenBackDoor("he shoulders it open");
            if (SwingJewelryStore.Holds(me)) _lastIn = me;
            _wasGone = gone;

            // The walk-off check runs in every active beat; an unanswered, heard call for a
            // still-pinned #4 counts as ignored.
            _farFor = dist > WalkedOff ? _farFor + dt : 0f;
            if (_farFor > WalkedOffFor)
            {
                if (_help && _heard && !_answered && four != null && four.fate == Fate.Pinned) IgnoredFour = true;
                Finish("he walked off");
                return;
            }

            // The act is done after the call once #4 has any settled fate, or is ignored, or is
            // missing. The finish then waits until he is out, plus 8 s from that moment when #4
            // was saved.
            bool done = _help && (four == null || four.fate == Fate.Out || four.fate == Fate.Lost
                || four.fate == Fate.Left || four.fate == Fate.Saved || IgnoredFour);
            if (done && gone)
            {
                if (_outAt < 0f) _outAt = _t;
                bool waitForHim = four != null && four.fate == Fate.Saved && _t - _outAt < 8f;
                if (!waitForHim)
                {
                    Finish(null);
                    return;
                }
            }
            else _outAt = -1f;
        }

        /// <summary>
        /// Only people whose who is not 3 count. Each must be Out, Lost, or Sliding at step 3 or
        /// later; an empty list resolves at once after building.
        /// </summary>
        bool UpstairsResolved()
        {
            if (_built < 4) return false;
            for (int i = 0; i < _people.Count; i++)
            {
                Person p = _people[i];
                if (p.who == 3) continue;
                bool settled = p.fate == Fate.Out || p.fate == Fate.Lost || p.fate == Fate.Sliding && p.step >= 3;
                if (!settled) return false;
            }
            return true;
        }

        /// <summary>
        /// Anyone not numbered 3 who is still Waiting is lost, but those already sliding carry on,
        /// and auto-send is turned back on.
        /// </summary>
        void UpstairsTimeUp()
        {
            _upLost = true;
            for (int i = 0; i < _people.Count; i++)
            {
                Person p = _people[i];
                if (p.who != 3 && p.fate == Fate.Waiting)
                    Lose(p, "the fire's got into the room with " + (p.who == 1 ? "him" : "her"));
            }
            _autoSend = true;
            Debug.Log("[SWING] store fire · the time's up upstairs, " + _t.ToString("0") + " s in");
        }

        /// <summary>
        /// Does nothing unless #4 is still pinned; an unanswered call counts as ignored only if he
        /// heard it.
        /// </summary>
        void FourTimeUp()
        {
            _fourTimeUp = true;
            Person four = Four;
            if (four == null || four.fate != Fate.Pinned) return;
            if (!_answered && _heard) IgnoredFour = true;
            Lose(four, _answered ? "the fire got to him first" : "nobody came");
            Debug.Log("[SWING] store fire · #4's time's up" + (_answered ? " (he was on his way)" : " (the call went unanswered: ignored)"));
        }

        /// <summary>
        /// Starts #4's 120 s clock and the Four beat. If #4 is pinned, every line is hushed and his
        /// plea is spoken, with the next call due 2.5 s after it ends. When the cutscene cannot
        /// play, the stock door bursts at once and the workshop's collapse is heard; otherwise the
        /// cutscene's cue bursts it.
        /// </summary>
        void Help()
        {
            _help = true;
            HeardHelp = true;
            _helpAt = _t;
            _fourLostAt = _t + FourClock;
            _beat = Beat.Four;
            Earn(2);
            Person four = Four;
            if (four != null && four.fate == Fate.Pinned)
            {
                Hush(null);
                float len = Say(four, "store_four_left", FourTalk, Me(), 1.6f);
                _callAt = _t + len + 2.5f;
                if (four.p != null)
                {
                    four.p.struggles = true;
                    four.p.Heave();
                }
            }
            bool shown = TheCall(four);
            if (!shown) BurstStockDoor();
            SealWorkshop(!shown);
            SwingJewelryStore.ShowWayToHim(true);
            Debug.Log("[SWING] store fire · HELP: #4 calling from the stock room downstairs, " + _t.ToString("0") + " s in — its door blows open (" + FourClock.ToString("0") + " s to get to him)");
        }

        /// <summary>
        /// The workshop door is hidden and the rubble shown even when the doorway point is zero;
        /// only the effects then are skipped. Sounds play only when heard is true.
        /// </summary>
        void SealWorkshop(bool heard)
        {
            Transform door = SwingJewelryStore.WorkshopDoor;
            Transform rubble = SwingJewelryStore.CrashRubble;
            if (door != null)
            {
                Remember(door);
                door.gameObject.SetActive(false);
            }
            if (rubble != null)
            {
                Remember(rubble);
                rubble.gameObject.SetActive(true);
            }
            Vector3 at = SwingJewelryStore.WorkshopDoorway;
            if (at == Vector3.zero) return;
            if (heard)
            {
                SwingSfx.Scene("impact_wood", at, 1.3f, 12f, 22000f);
                SwingSfx.Scene("window_collapse", at, 0.8f, 10f, 22000f);
            }
            SwingFire.Sparks(at + Vector3.up * 1.2f, 40, 5f);
            for (int i = 0; i < 8; i++)
                SwingFire.Wisp(at + Vector3.up * UnityEngine.Random.Range(0.3f, 1.9f) + UnityEngine.Random.insideUnitSphere * 0.4f,
                    Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f,
                    UnityEngine.Random.Range(1.4f, 2.4f), UnityEngine.Random.Range(4f, 7f), 0.3f);
            Debug.Log("[SWING] store fire · the workshop's doorway upstairs comes down (it is not the way: the stock room's door, downstairs, is)");
        }

        /// <summary>
        /// Called when the call cutscene ends; nothing happens without a motor.
        /// </summary>
        void AfterCall()
        {
            if (_motor == null) return;
            StandAtTheCallsDoor();
        }

        /// <summary>
        /// Can run from the cutscene cue and again from BurstStockDoorIfShut, and does nothing
        /// without a stock door.
        /// </summary>
        void BurstStockDoor()
        {
            Transform door = SwingJewelryStore.StockDoor;
            if (door == null) return;
            Remember(door);
            Hinge(door, -95f, 0.22f);
            Vector3 at = door.position + Vector3.up * 1.1f;
            SwingSfx.Scene("impact_wood", at, 1.3f, 9f, 22000f);
            SwingSfx.Scene("car_fire_catch", at, 1f, 9f, 22000f);
            SwingFire.Sparks(at, 30, 4f);
            for (int i = 0; i < 6; i++)
                SwingFire.Wisp(at + UnityEngine.Random.insideUnitSphere * 0.4f,
                    -_out * UnityEngine.Random.Range(-1.2f, -0.6f) + Vector3.up * 0.4f,
                    UnityEngine.Random.Range(1.2f, 2f), UnityEngine.Random.Range(4f, 6f), 0.04f);
        }

        /// <summary>
        /// Declines, so Help bursts the door itself, when #4 has no actor, another cutscene is
        /// playing, or he is already in the stock room. Three shots run back to back from 0 to 1.4
        /// s, 1.4 to 3.2 s and 3.2 to 5.6 s, placed with InStore. The last shot aims at the gun
        /// prop, or at #4's chest when there is none.
        /// </summary>
        bool TheCall(Person f)
        {
            if (f == null || f.a == null || SwingCutscene.Playing || SwingJewelryStore.InStockRoom(Me())) return false;
            Vector3 him = f.a.Chest;
            Vector3 gun = _fourGun != null && _fourGun.root != null ? _fourGun.root.position : him;

            var shots = new List<SwingCutscene.Shot>();
            Vector3 doorEye = Seen(InStore(0.8f, 1.65f, 7.4f), InStore(0.8f, 1.2f, 10.4f));
            shots.Add(CallShot(0f, 1.4f, doorEye, InStore(0.8f, 1.15f, 10.4f), 50f, "THE DOOR", () => InStore(0.8f, 1.2f, 10.4f)));

            Vector3 roomAt = InStore(-1.9f, 0.7f, 15f);
            Vector3 roomEye = Seen(InStore(1.3f, 2.75f, 11.05f), roomAt);
            SwingCutscene.Shot room = CallShot(1.4f, 3.2f, roomEye, roomAt, 60f, "THE ROOM", () => roomAt);
            // The eye drifts 8 percent of the way toward the room during the shot, and 10 percent
            // toward him in the last one.
            room.eyeTo = Vector3.Lerp(roomEye, roomAt, 0.08f);
            shots.Add(room);

            Vector3 himAt = InStore(3.05f, 0.3f, 14.25f);
            Vector3 himEye = Seen(InStore(3.9f, 1.35f, 16.35f), himAt);
            SwingCutscene.Shot himShot = CallShot(3.2f, 5.6f, himEye, himAt, 46f, "HIM", () => gun);
            himShot.eyeTo = Vector3.Lerp(himEye, himAt, 0.1f);
            shots.Add(himShot);

            var cues = new List<SwingCutscene.Cue>
            {
                new SwingCutscene.Cue { at = 0.5f, act = BurstStockDoor, note = "the door goes" }
            };
            var lines = new List<SwingCutscene.Line>
            {
                new SwingCutscene.Line { at = 0.1f, len = 1.25f, who = "DOWNSTAIRS", text = "The back room", colour = SwingUI.Ink }
            };
            // The follow target falls back to the chest position captured here if his actor goes
            // away mid-scene.
            SwingCutscene.Play("the call", shots, cues, lines, () => f.a != null ? f.a.Chest : him, AfterCall, BurstStockDoorIfShut).Fades(0.12f, 0.2f);
            Debug.Log("[SWING] store fire · THE CALL: the door, him, his gun");
            return true;
        }
    }
}
