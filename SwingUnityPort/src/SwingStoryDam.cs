/*
 * Runs the dam chapter of the story as one persistent MonoBehaviour that tracks its progress in
 * _step, which counts as the dam from Drive through Passed and reaches Done at the end. Boot
 * builds the object once the first scene has loaded, and It rebuilds or finds it when asked. The
 * map and the save loader steer where the mission starts: Picked and Resumed write two player-pref
 * flags, StartAt and StartOut, and ChapterOn reads them back together with the live step. Blocked
 * and Possible judge availability from SwingDam's state. Villain freezes which side comes for the
 * player once the way out begins, and Fresh resets the statics whenever play restarts in the same
 * process.
 */
using System;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE DAM · the story's hero and villain.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        private const float U = 6.76f;

        /// <summary>
        /// Stage numbers, in ascending order. IsDam treats 25 through 35 as the dam, and Done at
        /// 100 lies outside that range. Tests such as step &lt;= Cross in Blocked and _step &gt; In
        /// in ChapterOn rely on this ordering, so a new stage must keep it.
        /// </summary>
        public const int Drive = 25, Dock = 26, Load = 27, Cross = 28, In = 29, Signal = 30,
            WayOut = 31, Yard = 32, Bridge = 33, Fly = 34, Passed = 35, Done = 100;
        /// <summary>
        /// The single live instance. Boot sets it, It finds or builds it on demand, and Fresh
        /// clears it.
        /// </summary>
        private static SwingStoryDam _it;
        /// <summary>
        /// Current stage, one of the constants above. Villain and ChapterOn read it through _it, so
        /// it is only seen from outside while an instance exists.
        /// </summary>
        private int _step;
        private float _t;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        /// <summary>
        /// Holder for objects the mission creates, made lazily by Set.
        /// </summary>
        private Transform _set;

        /// <summary>
        /// Set before a chapter's shot loads it, cleared by going back to the map. When it
        /// is set this mission begins at the head of that shot and ends with it.
        /// </summary>
        public const string StartKey = "swing.story.damleg";
        /// <summary>
        /// Picked and ChapterOn compare these headings as exact strings, so they must match the
        /// map's headings character for character.
        /// </summary>
        public const string SeaHallChapter = "5 · THE SEA HALL";
        public const string SeaHallOriginalChapter = "5 · THE SEA HALL · ORIGINAL";
        public const string SeaHallPlainChapter = "5 · THE SEA HALL · VERSION 2";
        /// <summary>
        /// Player-pref key behind StartOut, which is 1 when the way out began at the turbine hall
        /// or the yard rather than at its head.
        /// </summary>
        public const string OutKey = "swing.story.damout";
        public const string HallChapter = "5 · THE TURBINE HALL";
        public const string CorridorsChapter = "5 · THE CORRIDORS";
        public const string YardChapter = "5 · THE YARD";

        private float _offT;
        private bool _offRetry;

        private const int _skip = 0;

        private const float NightTod = 92f, DayTod = 46f, SunUp = 20f;
        private const float MorningHeld = 26f;
        private const float MorningFor = 900f;
        private bool _nightHeld;
        private SwingTimeOfDay _tod;

        private float _crossFar, _crossK;
        /// <summary>
        /// Static so the value survives a scene load; Fresh puts _dawn and _dawnPhase back at the
        /// start of each play session.
        /// </summary>
        private static bool _dawn;
        private static float _dawnAt;
        private static int _dawnPhase;
        private const int YardWeather = 0;
        private bool _restLater;

        internal const float DuckLine = 0.25f;
        internal const float DuckBark = 0.4f;
        private const float LineLift = 1.6f;
        /// <summary>
        /// Static as well, and cleared by Fresh along with the duck levels.
        /// </summary>
        private static bool _ducking;

        private Card _card;
        private bool _timeTaken;
        private string _lineWho;
        private string _lineText;
        private Color _lineC;
        private float _lineAt, _lineLen;
        private AudioSource _mouth;
        private SwingActor _lineSpeaker;
        private Func<Vector3> _lineFrom;
        private SwingActor _saying;
        private float _sayingAt;

        private AudioSource _score, _scoreOut;
        private string _scoreName;
        private float _scoreTo;
        private float _scoreRate, _scoreOutRate;

        private Transform _column;
        private Light _columnLight;
        private Material _columnMat;
        private float _columnK;
        private const float AlarmUnderPlay = 0.3f;

        private int _sig;
        private float _sigAt;

        private const float WindowRaise = 0.5f;
        private SwingActor _winBlue;
        private Light _winFill;

        private bool _glance, _glanced, _regrab;
        private Renderer[] _glHid;
        private bool[] _glHidWas;
        private SwingActor _guard, _henchman;
        private Vector3 _guardHome;

        private int _guardSaid, _henchSaid;
        private float _guardAt, _henchAt;
        private bool _caseOut, _caseAboard, _helmTaken, _madeFast, _overboardSeen, _boarding;
        private bool _caseSeated;
        private float _overT, _boltNext, _slowT, _stuckT, _stowNext;
        private Vector3 _makoLast, _himLast;
        private SwingStoryDamHotspot _truckBack, _unstrap;

        private bool _dockOk, _dockMissed;
        private Vector3 _dockBerthAt;

        private Vector3 _dkCentre, _dkAl, _dkAc, _dkOut, _dkRun;
        private float _dkLen, _dkWid, _dkTop;
        private bool _dkHead;
        private Vector3 _dkBoard, _dkPost;
        private Vector3 _dkStart;
        private float _dkPostYaw, _dkStartYaw;
        private Transform _ramp;
        private bool _rampTried, _pierFound;
        private Vector3 _rampFoot, _pierEnd;
        private Vector3 _quay;
        private float _pierTop;
        private static Material _rampSteel, _rampYellow;

        private const float ZoneR = 22.5f;
        private const float ZoneSpeed = 12f;
        private Transform _zone;
        private Vector3 _zoneAt;
        private static Material _buoyHull, _buoyOn, _buoyDim;
        private bool _docking;
        private bool _dockThere;
        private float _dockT, _bellAt;

        private LineRenderer _bolt;
        private Light _boltLight;
        private bool _boltBelow, _boltWasHeld;

        private bool _offLoaded, _wayIn, _unloading;
        private float _offAt, _ashoreT;
        private bool _sharkHad;

        private float _fadeHalf;
        private Action _fadeMid;
        private bool _fadeMidDone;
        private SwingOpponentDirector _dir;

        private SwingElectricArc _volt;
        private SwingStoryDamChopper _padChopper;
        private bool _ready;
        private float _waveAt, _stageAt;
        private bool _holdFire, _byReach;
        private int _choppersDown;
        private bool _speedCard, _sprint;
        private const string BoostMove = "boost";
        private float _boostT;
        public const string BossKey = "swing.story.boss";
        private bool _flyCard;
        private bool _launched;
        private bool _retreated;
        private bool _passedShown;
        private bool _killing;
        private int _offer;
        private int _pick;
        private bool _pickHeld;
        private int _stickDir;
        private Rect _leftR, _rightR;
        private float _passedAt, _decidedAt, _offerAt, _flyCardAt;
        private SwingStoryDamChopper _his;
        private SwingActor _blueDoor;
        private LineRenderer _strap;
        private bool _watchOffer, _watchVillain;

        private const string FightsKey = "swing.story.fights";

        private Light _doorLight;
        private Vector3 _doorAt;
        private Renderer[] _hid;
        private bool[] _hidWas;
        private bool _froze;
        private AudioSource _doorVoice;
        private bool _choiceSettling;
        private float _settleAt;

        /// <summary>
        /// Indices 0 to 5 of a six-stage sequence, with HvSteps giving the count, 6, for sizing or
        /// bounding loops over them.
        /// </summary>
        private const int HvHover = 0, HvTarget = 1, HvHit = 2, HvNext = 3, HvGo = 4, HvDrop = 5, HvSteps = 6;
        private const float HvSee = 150f;
        private const float HvFlyFirst = 25f;
        private const float HvOfferFor = 10f;
        private const float HvRest = 20f;
        private const int HvOffersMost = 3;
        private const float HvHurtCounts = 0.3f;
        private const bool HvStopAtLock = true;
        private SwingLockOn _hvLock;
        private SwingStoryDamChopper _hvNear, _hvNearKeep;
        private SwingStoryDamChopper _hvOn;
        private SwingStoryDamChopper _hvHpOf;
        private SwingAsk _hvAskA, _hvAskB;
        private bool _hvTwo;
        private bool _hvOther;
        private bool _hvAny, _hvMarked, _hvFlew, _hvStopped, _hvStopOn;
        private float _hvHp;
        private float _hvHurt;
        private string _hvHandWas, _hvPickWords;
        private Func<Vector3?> _hvMarkNear;
        private float _barkNextAt;
        private float _barkLen;
        private string _barkText;
        private bool _barkOn;
        private bool _voltWas;
        private static Material _hornMat;

        private const float YachtL = 38f;
        private const float YachtHalfDeck = 3.63f;
        private const float PlankZ = -17.75f;
        private const float PlankIn = 2.9f;
        private const float PlankW = 1.3f;
        private const float PlankT = 0.07f;
        private const float CrestH = 0.27f;
        private Vector3 _dkEdge, _dkBerth, _dkCleatA, _dkCleatB;
        private float _dkBerthYaw;
        private float _dkPlankR;
        private bool _dkSlid, _dkPlankOk, _slidSaid;
        private float _berthCheckAt;
        private Plank _dockPlank, _islePlank;
        private Transform _wedge;
        private static Material _plankAlu, _plankRope;
        private float _steady;

        private const float TruckRampLen = 2.7f;
        private Transform _truckRamp;
        private Transform _truckRampSlide;
        private BoxCollider _truckRampCol;
        private float _truckRampAngle;
        private bool _rollBegun, _rollClanged;
        private Vector3 _truckWas;
        private Vector3 _approachTo;
        private bool _approach, _approachThere;
        private Rigidbody _hisBody;
        private int _strapN;
        private bool _unstrapped;
        private float _plankT;

        private const string OaPassed = "arms";
        private const string OaGone = "armsgone";
        private const float OaStepFor = 6f;
        private const float OaFlash = 0.5f;
        private const int OaSwingsShown = 3;
        private int _oaStep, _oaSwings, _oaSide;
        private float _oaAsked, _oaLitL, _oaLitR;
        private bool _oaMarker, _oaHadL, _oaHadR, _oaAirL, _oaAirR, _oaThenWall;
        private SwingWebSystem _oaWebs;

        private const string CorrDna = "YOUR DNA IS STILL CHANGING";
        private const float CorrJump = 1.7f;
        private bool _ocStaged, _ocFromHall, _ocSealed, _ocBegun, _ocBackSaid;
        private bool _ocHas8, _ocHas2, _ocHas1, _ocHas0, _ocHas5;
        private Vector3 _ocD8, _ocN8, _ocD2, _ocD1, _ocD0, _ocD5, _ocOut5;
        private int _ocUpB, _ocUpFile, _ocUpKnot;
        private SwingOpponent _ocNearB, _ocNearBolt;
        private Vector3 _ocKnotMid;
        private bool _ocKnotHas;
        private float _ocManAt;
        private bool _ocKnotOn, _ocDoor2, _ocFireOn, _ocAlight, _ocAlightSaid, _ocFireKill, _ocFireLine;
        private bool _ocDoor2Shutting, _ocDoor2Done, _ocDoor2BackSaid;
        private float _ocT0;
        private bool _ocA, _ocDoor1, _ocFileFree, _ocBoltAsked, _ocBoltDid, _ocBoltKill, _ocBoltLine;
        private int _ocHoldSeen, _ocBlastSeen, _ocZapAsk, _ocBursts, _ocZapSeen, _ocBoltMen;
        private float _ocBoltHp, _ocHeld, _ocAAt;
        private SwingElectricArc _ocArc;
        private bool _ocDoor0, _ocKnotFree, _ocBlastAsked, _ocBlastDid, _ocRoom, _ocWheelSeen, _ocWheelDown, _ocLoop;
        private float _ocWheelAt;
        private Func<Vector3?> _ocMarkB, _ocMarkFile, _ocMarkKnot;
        private Func<bool> _ocBurnt, _ocZapped, _ocBlasted, _ocWheelOpened, _ocNoSkip;
        private Func<Vector3?> _ogMarked;
        private string _ogWheel;
        private const float OgWheelLen = 4f;
        private const string OgKey = "swing.story.did.";
        private string _ogPower;
        private string _ogLine1;
        private bool _ogSurge;
        private const float OgSurgeLen = 0.9f;
        private const float OgSurgeScale = 0.25f;
        private const float OgNameLen = 2.6f;
        private const float OgFlash = 0.35f;

        private const string TurbLine = "...Forget alive.";
        private const float TurbBlockNear = 1.6f;
        private const float TurbWetFor = 0.35f;
        private const float TurbCarrySpeed = 11f;
        private bool _otStaged, _otOn, _otFire, _otIn, _otClosing, _otSealed, _otAcross, _otDoor8;
        private bool _otHas12, _otHas8, _otLesson, _otLessonSaid, _otLetGo, _otLetGoSaid, _otBlockWas, _otCarry;
        private bool _otEndSaid, _otNoDoor8, _otTargetDid, _otSwingDid;
        private SwingOpponent _otThrown;
        private bool _otHelped, _otFromBay, _otJumpWas;
        private int _otPumps;
        private SwingInput _otInput;
        private Func<bool> _otGrabbedF, _otThrewF, _otPumpedF;
        private bool _otBaySaid, _otBayBlockedSaid, _otGone;
        private int _otCount, _otCap, _otTakes, _otCarryI;
        private float _otT0, _otWet, _otManAt, _otDidAt, _otCarryT;
        private Vector3 _otD12, _otD8, _otWetAt;
        private SwingOpponent _otNear;
        private SwingWebSystem _otWebs;
        private SwingLockOn _otLock;
        private Rigidbody _otRb;
        private Func<Vector3, bool> _otInPit;
        private Action<SwingOpponent> _otTook;
        private Action _otDone;
        private Func<Vector3, float> _otKick;
        private Func<Vector3?> _otBlock, _otManMark;
        private Func<bool> _otLocked, _otIsAcross, _otNotAcross;

        private const float OutU = 6.76f;
        private bool _owStaged, _owOnWall, _owWasClimbing, _owHandL, _owHandR;
        private int _owWin, _owHits, _owPane;
        private float _owEndAt, _owCrawl, _owFill0, _owWash0;
        private Vector3 _owLast;
        private Light _owWash;
        private SwingRival _owRival;
        private bool _owRivalHeld, _owRivalWas;
        private SwingWebSystem _owWebs;
        private SwingLockOn _owLock;
        private Func<Vector3?> _owBossMark;

        private int _ohState, _ohPlaced;
        private SwingOpponent _ohA, _ohB, _ohThrown;
        private Light _ohTorchA, _ohTorchB;
        private bool _ohHolding, _ohHelped, _ohSkipTarget, _ohHeldWas, _ohSlow, _ohWheel, _ohSealed, _ohAway;
        private float _ohAt, _ohGrabAt, _ohHelpAt;
        private Func<Vector3?> _ohMark, _ohOther;
        private Func<bool> _ohLocked, _ohGrabbed, _ohThrew;
        private string _ohWhy;

        private const float YardPartNear = 3.7f;
        private const float YardOutSea = 12f;
        private const float YardOutDeck = 30f;
        private const float YardOutUp = 120f;
        private const float YardBridgeNear = 14f;
        private const float YardShutClear = 4.5f;
        private const float YardShutAbort = 2.4f;
        private const float YardBridgeWall = 12f;
        private const float YardShutManNear = 6f;
        private const float YardShutManWait = 8f;
        private bool _oyStaged, _oyFromCorr, _oyRestaged, _oyNoPoints;
        private int _oyTotal, _oyTrucksN, _oyHelisN;
        private float _oyAt;
        private Vector3 _oyDoor;
        private bool _oyDoor0Shut, _oyCorrDone;
        private float _oyDoor0At;
        private int _oyRankN;
        private float _oyRankAt, _oyPreAt;
        private int _oyHeliWant;
        private float _oyWreckAt;
        private bool _oyParted, _oyThrough, _oyRoom, _oyShot, _oyNudge;
        private float _oyPartAt, _oyThroughAt, _oyShotAt, _oyNudgeT;
        private SwingCameraRig _oyRig;
        private bool _oyWave2, _oyT4Sent, _oySwatFree, _oyWave4, _oyLast, _oyZero, _oyColHidden;
        private float _oyWave2At, _oyLastAt, _oySecAt;
        private int _oyDown60;
        private bool _oyOut, _oyFailed, _oyBoundSaid;
        private float _oyOutT, _oyShoreAt, _oyShoreD;
        private int _oyOutN;
        private bool _oyShutAsked, _oyShutDone, _oyBridge, _oyAtWall;
        private float _oyShutWait;
        private string _oyPlate, _oyTurn;
        private int _oyNeed, _oyFirstN, _oyPreN, _oyPoolWant, _oyPoolStall, _oyHelisBuilt;
        private float _oyOptAt;
        private SwingStoryDamChopper _oyAwayPad;
        private float _oyGuardAt;
        private string _oyMark;
        private bool _oyHolds;

        /// <summary>
        /// CueBar, 2.857142857..., is exactly four times this value, so one bar holds four of these
        /// beats.
        /// </summary>
        private const double CueBeat = 0.7142857142857143;
        private const float SeaBoltSky = 0.55f;
        private const float SeaBoltGapLo = 13.5f;
        private const float SeaBoltGapHi = 20f;
        private const float SeaRideDown = 9f;
        private bool _seaOpened, _guardsUp;
        private float _guardMadeAt;
        private float _wayLen, _wayS;
        private int _waySeg;
        private bool _wayFound;
        private float _mPortal, _mSeaHall, _mTubeEnd, _mYard, _mPersonnel, _mHall, _mHallWest;
        private const int CueStages = 6;
        private const double CueBar = 2.857142857142857;
        private const float CueTop = 0.92f;
        private AudioSource _cueA, _cueB;
        private double _cueSwapAt;
        private float _cueGain, _cueGainTo, _cueGainRate, _cueLevel;
        private bool _cueTop, _cueNone;
        private int _shark;
        private bool _saidLast, _saidCore, _saidAway;
        private float _sharkAt;
        private SwingActor _checker;
        private int _checkSaid;
        private int _leg;
        private bool _wayBuilt, _hoistSent, _hoistOver;
        private float _hoistLeftT, _pitT, _aloneT;
        private Vector3 _hallWestDoor;
        private Vector3 _pendant;
        private bool _seaHallMarked;

        /// <summary>
        /// True for 25 through 35 inclusive; steps before Drive and Done (100) both give false.
        /// </summary>
        public static bool IsDam(int step) { return step >= Drive && step <= Passed; }

        // An embedded player's scene lives across play invocations with the process,
        // so every static this class stamps is put back here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // _oops has to be emptied too; otherwise counts left from the previous run would keep
            // Oops from logging a repeated fault's first full error again.
            _it = null; _oops.Clear(); _dawn = false; _dawnPhase = 0;
            _ducking = false; _hisVolume = -1;
            _duckK = _duckTo = 1f; _duckUntil = -1f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Returning early keeps a later scene load, or a call from It, from making a second
            // object and registering the two cutscenes twice.
            if (_it != null) return;
            GameObject go = new GameObject("~SwingStoryDam");
            // Keeps the object, and with it _step and every cached reference, alive across scene
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoryDam>();
            // The two entries differ only in the flag passed to WatchOffer, false for the hero's
            // chopper and true for the villain's, and both use WatchOfferBlocked to decide
            // availability.
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · THIS ISN'T OVER", where = "HARBOR DAM · HIS CHOPPER (HERO)", blocked = WatchOfferBlocked, watch = () => WatchOffer(false) });
            SwingCutscenes.Add(new SwingCutscenes.Entry { name = "THE SHARK MAN · THE OFFER", where = "HARBOR DAM · HIS CHOPPER (VILLAIN)", blocked = WatchOfferBlocked, watch = () => WatchOffer(true) });
        }
        /// <summary>
        /// Prefers an instance already in the scene; only if none is found does it call Boot, which
        /// then passes its early return because _it is still null.
        /// </summary>
        private static SwingStoryDam It { get { if (_it == null) _it = FindFirstObjectByType<SwingStoryDam>(); if (_it == null) Boot(); return _it; } }
        /// <summary>
        /// Created on first use. If the holder is destroyed, Unity's overloaded null test makes the
        /// next read create a fresh one.
        /// </summary>
        private Transform Set { get { if (_set == null) _set = new GameObject("~DamMissionSet~nomerge").transform; return _set; } }
        private bool FindHim()
        {
            // The player's motor and its SwingInput are cached. The result is false while no motor
            // exists, so callers can wait and try again; if the motor has no SwingInput, _input
            // stays null and is looked for again on the next call.
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor != null && _input == null) _input = _motor.GetComponent<SwingInput>();
            return _motor != null;
        }
        private static void Log(string s) { Debug.Log("[SWING] dam mission · " + s); }
        private static void WayLog(string s) { Debug.Log("[SWING] way out · " + s); }
        /// <summary>
        /// Horizontal distance with height ignored; for example, (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
        /// <summary>
        /// Smoothstep after clamping to 0..1: 0.5 maps to 0.5, 0.25 to 0.15625, and anything at or
        /// below 0 to 0.
        /// </summary>
        private static float Smooth(float x)
        { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

        // Yaw, degrees, that turns a body's own +Z to face a point.
        private static float YawTo(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0;
            // Atan2(x, z) makes +Z 0 degrees and +X 90, so a target offset by (1, 0, 1) gives 45.
            // When the points are almost level-coincident, with squared flat distance under
            // 0.0001, it returns 0 rather than an unstable angle.
            return d.sqrMagnitude > 0.0001f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0;
        }

        internal static bool Villain
        {
            get
            {
                SwingSides.Side m = SwingSides.MeterSide;
                // A meter leaning Shark decides the matter; with no lean, the answer given in the
                // opening (path 2) decides instead.
                bool mdl = m == SwingSides.Side.Shark || (m == SwingSides.Side.None && SwingStoryOpening.Path == 2);
                // With no instance, or outside WayOut up to Done, the answer is live and
                // _sideFixed goes back to -1, so each new entry into the way out fixes the side
                // again.
                if (_it == null || _it._step < WayOut || _it._step >= Done) { _sideFixed = -1; return mdl; }
                // Who comes for him is fixed the frame the way out began.
                if (_sideFixed < 0) { _sideFixed = mdl ? 1 : 0; Debug.Log("[SWING] dam mission · who comes for him is fixed: " + (mdl ? "the police" : "the militia") + " (" + (m == SwingSides.Side.None ? "his answer" : "the meter") + ")"); }
                // Once fixed, the cached side stands until Done or a step before WayOut, even if
                // the meter moves in between.
                return _sideFixed == 1;
            }
        }
        /// <summary>
        /// What stops this mission from being available, or "".
        /// </summary>
        public static string Blocked(int step)
        {
            // Checks run in order and the first failing reason is returned; an empty string means
            // the mission can run.
            if (!SwingDam.IslandReady) return "this city drew no island";
            if (!SwingDam.Built) return "the dam isn't up yet";
            // The warehouse dock and the yacht only matter up to Cross (28), so a mission resumed
            // at In or later runs without them.
            if (step <= Cross && !SwingDam.WarehouseDockReady) return "no dock at the warehouse for the yacht";
            if (step <= Cross && SwingDam.Mako == null) return "the yacht isn't afloat yet";
            return "";
        }
        /// <summary>
        /// Needs an island, and then either no dam yet or a dam with a warehouse dock. Unlike
        /// Blocked, it does not require the yacht to be afloat.
        /// </summary>
        public static bool Possible { get { return SwingDam.IslandReady && (!SwingDam.Built || SwingDam.WarehouseDockReady); } }

        // What has been said now and again, so a repeating fault is one log line and a
        // warning every 600 times rather than an error each time.
        private static void Oops(string where, Exception e)
        {
            // The key joins place, exception type and message, so the same fault from another
            // place, or with another message, is counted separately.
            string k = where + "|" + e.GetType().Name + "|" + e.Message;
            // TryGetValue leaves n at 0 for a new key, so the first occurrence counts 1 and is
            // logged in full with its stack. The 600th, 1200th and so on give a short warning, and
            // every other occurrence is silent.
            int n; _oops.TryGetValue(k, out n); _oops[k] = ++n;
            if (n == 1) Debug.LogError("[SWING] dam mission · " + where + " threw: " + e);
            else if (n % 600 == 0) Debug.LogWarning("[SWING] dam mission · " + where + " has thrown " + n + " times now (" + e.GetType().Name + ": " + e.Message + ")");
        }

        /// <summary>
        /// Whether a chapter heading is one of this script's extra chapters.
        /// </summary>
        public static bool ExtraChapter(string chapter)
        {
            // Only the two sea hall variants count; the plain SeaHallChapter heading does not.
            return chapter == SeaHallOriginalChapter || chapter == SeaHallPlainChapter;
        }

        // Where a chapter began, kept in the player's prefs.
        private static int StartAt
        {
            get { return PlayerPrefs.GetInt(StartKey, 0); }
            // Writes and saves only when the value changes, so repeated picks of the same chapter
            // cost no disk write.
            set { if (PlayerPrefs.GetInt(StartKey, 0) != value) { PlayerPrefs.SetInt(StartKey, value); PlayerPrefs.Save(); } }
        }
        private static int StartOut
        {
            get { return PlayerPrefs.GetInt(OutKey, 0); }
            set { if (PlayerPrefs.GetInt(OutKey, 0) != value) { PlayerPrefs.SetInt(OutKey, value); PlayerPrefs.Save(); } }
        }
        /// <summary>
        /// THE MAP PICKED A CHAPTER. Remembered, and nothing else is done: loading it is
        /// the map's own job.
        /// </summary>
        public static void Picked(string chapter)
        {
            // Each step has its own try so that one throwing call does not stop the later picks
            // from being applied.
            try
            {
                // Any of the three sea hall headings sets 1 and every other heading sets 0, so
                // picking another chapter clears a remembered sea hall start.
                StartAt = (chapter == SeaHallChapter || chapter == SeaHallOriginalChapter
                    || chapter == SeaHallPlainChapter) ? 1 : 0;
                // Only the turbine hall and yard headings set 1; THE CORRIDORS, like every other
                // heading, sets 0.
                StartOut = (chapter == HallChapter || chapter == YardChapter) ? 1 : 0;
            }
            catch (Exception e) { Oops("the map's pick", e); }
            // Version 2 is released first unless it is the one picked; then the original's choice
            // is set true or false; then version 2 is taken last. Picking ORIGINAL, for example,
            // gives SeaPlainPick(false), then SeaOriginalPick(true), and no third call.
            try { if (chapter != SeaHallPlainChapter) SwingDam.SeaPlainPick(false, chapter); }
            catch (Exception e) { Oops("letting version 2 of the sea walk go", e); }
            try { SwingDam.SeaOriginalPick(chapter == SeaHallOriginalChapter, chapter); }
            catch (Exception e) { Oops("the original sea walk's pick", e); }
            try { if (chapter == SeaHallPlainChapter) SwingDam.SeaPlainPick(true, chapter); }
            catch (Exception e) { Oops("version 2 of the sea walk's pick", e); }
        }
        public static bool ChapterOn(string chapter)
        {
            // Open when the run began at the sea hall, or when the live step is already past In
            // (29).
            if (chapter == SeaHallChapter) return StartAt >= 1 || (_it != null && _it._step > In);
            // The variants need their SwingDam flag as well as the remembered sea hall start; the
            // live step alone does not open them.
            if (chapter == SeaHallOriginalChapter) return SwingDam.SeaOriginal && StartAt >= 1;
            if (chapter == SeaHallPlainChapter) return SwingDam.SeaPlain && StartAt >= 1;
            // Open when the way out began inside, or when the live step is past WayOut (31).
            // StartOut set by a yard pick opens this heading as well.
            if (chapter == HallChapter) return StartOut >= 1 || (_it != null && _it._step > WayOut);
            // Every heading not handled above, THE CORRIDORS included, is reported open. The yard
            // needs StartOut or a live step past Yard (32).
            return chapter != YardChapter || (StartOut >= 1 || (_it != null && _it._step > Yard));
        }
        /// <summary>
        /// Once a save is carried on, read the state it was actually on.
        /// </summary>
        public static void Resumed(int step)
        {
            try
            {
                // For the yard, StartOut becomes 1 only if the dam is built, the yard is ready, a
                // respawn point exists, and that point lies within 6 units flat and 3 units in
                // height of YardStart. A point 4 units away and 1 unit up counts; one 7 units away
                // does not.
                if (step == Yard)
                    StartOut = SwingDam.Built && SwingDam.YardReady
                        && SwingStoryGuide.Respawn(out Vector3 server, out float freel)
                        && Flat(server - SwingDam.YardStart) < 6f && Mathf.Abs(server.y - SwingDam.YardStart.y) < 3f ? 1 : 0;
                // The same nearness test is made against HallStart, with no yard check. Steps
                // other than Yard and WayOut leave StartOut as it was.
                if (step == WayOut)
                    StartOut = SwingDam.Built && SwingStoryGuide.Respawn(out Vector3 h, out float hf)
                        && Flat(h - SwingDam.HallStart) < 6f && Mathf.Abs(h.y - SwingDam.HallStart.y) < 3f ? 1 : 0;
                // Reports which start the carried-on save took, reading StartOut back after it has
                // been written.
                if (step == Yard) Log("a save carried on at step 32: " + (StartOut == 1 ? "its checkpoint was the yard's, inside door 5" : "from the corridors' head"));
                if (step == WayOut) Log("a save carried on at the way out: " + (StartOut == 1 ? "its checkpoint was the turbine hall's" : "from the window"));
            }
            catch (Exception e) { Oops("reading a save's start of the way out", e); }
        }
    }
}
