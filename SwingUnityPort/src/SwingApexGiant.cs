/*
 * Declares the fields of a Unity component that Unity updates after components with a lower
 * execution order, since the attribute sets its order to 150 and the default is 0. Per-instance
 * fields hold each component's own running state, grouped by shared name prefixes. Static members,
 * including string-keyed tables, preallocated result arrays and cached shader and animator IDs,
 * are one copy shared by every instance. Constants fix timings, limits and index slots when the
 * code is compiled. No methods appear here, so the fields set no required order of calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(150)]
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// Static and readonly: one dictionary serves every instance for the life of the app
        /// domain. Readonly fixes only the reference, so any code can still add or remove entries.
        /// String keys use the default ordinal, case-sensitive comparer, so "Ape" and "ape" would
        /// be separate entries. Reading a missing key through the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false.
        /// </summary>
        public static readonly Dictionary<string, SwingRagdollBrain.ActiveSpec>
            AirSpecs = new Dictionary<string, SwingRagdollBrain.ActiveSpec>();

        /// <summary>
        /// Set semantics: adding a name already present changes nothing and Add returns false. It
        /// records only whether a name is in the set, never how many times it was added.
        /// </summary>
        public static readonly HashSet<string> AirForms =
            new HashSet<string>();

        private SwingGoreBody _ar;
        private Body _arBody;
        private string _arWhy;
        /// <summary>
        /// A delegate field stays null until something assigns it, and invoking it while null
        /// throws NullReferenceException. Whatever closure is assigned also keeps its captured
        /// objects alive for as long as this field holds it.
        /// </summary>
        private Func<bool> _arTakes;
        private float _arStart;
        private float _arStand;
        private float _arTakeoffY;
        private float _arTopY;
        private bool _arAirborne;
        private bool _arLaunched;
        private bool _arOwnedWas;
        private bool _arGlide;
        private bool _arEndAir;
        private float _arAirFor;
        /// <summary>
        /// An enum field starts at Phase's zero value until it is assigned.
        /// </summary>
        private Phase _arPhaseWas;
        private SwingApexGiantAirRagHooks _arHooks;
        private SwingGoreBody _mgGore;
        private Body _mgGoreOf;
        private Vector3 _mgAnimPos;
        private Vector3 _arLead0;
        private Vector3 _arCapAt;
        private Vector3 _arCapV;
        private bool _arCapHave;
        private float _arGy;
        private float _arGyV;
        /// <summary>
        /// Static readonly fixes the array reference, but its elements stay writable. A change made
        /// through one instance is seen by all of them.
        /// </summary>
        private static readonly Vector3[] MegaJointAt;
        private int _apeCombo;
        private float _apeT;
        private bool _apeQueued;
        private bool _apeLanded;
        private bool _apeLunged;
        private int _apeSwingN;
        private int _apeSmashN;
        private int _apeGrabN;
        private Vector3 _apeFrom0;
        private Vector3 _apeFrom1;
        private bool _apeBWait;
        private bool _apeSmashAir;
        private bool _apeSmashLanded;
        private float _apeGrabT;
        private bool _apeGrabDone;
        private Vector3 _apeGrabFrom;
        private bool _apeCoiling;
        private float _apeClimbed;
        private int _apeHand;
        private Vector3 _apeReachFrom;
        private bool _apeWasClimbing;
        private bool _apeHanging;
        private Vector3 _apeHangAt;
        private float _apeRope;
        private float _apeHangSince;
        private bool _apeWasAir;
        private float _apeFall;
        private float _apeStride;
        private int _apePlant;
        private float _apeLensV;
        private Vector3 _apeLastWallP;
        private float _apRear;
        private float _apLean;
        private float _apCrouch;
        private float _apPitch;
        private float _apTwist;
        /// <summary>
        /// Nullable, so HasValue tells "no look target" apart from a real target at the origin,
        /// which a plain Vector3 defaulting to zero could not.
        /// </summary>
        private Vector3? _apLook;
        /// <summary>
        /// Public consts are copied into any assembly that reads them when that assembly is
        /// compiled. If these values change, dependent assemblies must be rebuilt to see the new
        /// ones.
        /// </summary>
        public const float ApeHeightK = 0.5f;
        public const float ApeLengthK = 0.62f;
        /// <summary>
        /// Written in exponent form. As a float it holds 1,600,000 exactly, because that whole
        /// number is below 2^24.
        /// </summary>
        private const float ApeCrackPa = 1.6e6f;
        private float _apeShare;
        private bool _apeBrace;
        private SwingWebSystem _apeWeb;
        /// <summary>
        /// Public static floats with no initializer start at the language default of 0. Any code
        /// can reassign them, and a new value applies to every instance at once.
        /// </summary>
        public static float ApeReachK;
        public static float ApeSwingTop;
        public static float ApeTopK;
        public static float ApeGiveK;
        private const float ApeCladdingTakes = 60000f;
        private Vector3 _apeAcross;
        private Vector3 _apeAcrossN;
        private bool _apeAcrossK;
        private bool _apeLaidK;
        /// <summary>
        /// Static, so one flag is shared by all instances, and it starts false.
        /// </summary>
        public static bool ApeHoldTalk;
        private string _apeTalk;
        private string _apeTalkFar;
        private bool _apeStrideOn;
        private float _apeStrideEnd;
        private float _apeStrideGap;
        private Vector3 _apeStrideAlong;
        private Vector3 _apeStrideFrom;
        public static float ApePumpK2;
        public static float ApeGripG;
        public static float ApeArcMost;
        public static float ApePullK;
        public static float ApePowerK;
        public static float ApeCatchSoft;
        /// <summary>
        /// These three limits rise in order: 1.15, then 1.45, then 1.6.
        /// </summary>
        private const float ApeLineMost = 1.15f;
        private const float ApeFarMost = 1.45f;
        private const float ApeAcrossMost = 1.6f;
        private float _apePumpDL;
        private bool _apeRopeOn;
        private Vector3 _apeRopeN;
        private float _apeRopeL;
        private float _apePumpWas;
        private float _apeE;
        private Vector3 _apeSv;
        private Vector3 _apeSp;
        private Vector3 _apeSset;
        private Vector3 _apePumpDir;
        private bool _apeSok;
        private bool _apePumpIn;
        private float _apePumpAmp;
        private float _apeU;
        private float _apeTen;
        private float _apeCatchT;
        private float _apePumpT;
        private float _apeWPump;
        private float _apeWArm;
        private float _apeWLoss;
        private float _apeWSlide;
        public static float ApeSwingRate;
        public static float ApeStreetHold;
        public static float ApeStreetHoldRT;
        public static float ApeStreetClimbV;
        public static float ApeStreetClimbAfter;
        private bool _apeStreetClimb;
        private bool _apeOntoAsk;
        /// <summary>
        /// Static and written per instance: a value stored by one component is read by every other,
        /// and the last writer wins.
        /// </summary>
        private static Vector3 _climbAsk;
        private static float _climbAskAt;
        /// <summary>
        /// Compile-time limits paired with a per-instance counter and a long tick total. The long
        /// keeps a large tick sum from overflowing, which an int would reach much sooner.
        /// </summary>
        private const float ApeSearchMs = 4f;
        private const float ApeSearchFrameMs = 10f;
        private const int ApeSearchesPerFrame = 12;
        private int _apeSearchN;
        private long _apeSearchTicks;
        /// <summary>
        /// Typed object, so == on this field compares references, not values, unless both operands
        /// have a static type that overloads the operator.
        /// </summary>
        private object _apeSearchSaidFor;
        /// <summary>
        /// Static readonly arrays: each reference is fixed, but every element can still be
        /// rewritten and is shared by all instances.
        /// </summary>
        private static readonly float[] FistWind;
        private static readonly float[] FistStrike;
        private static readonly float[] FistFollow;
        private static readonly float[] FistRecover;
        public static float ApeWindK;
        public static float ApeRecoverK;
        public static float ApeCommitK;
        public static float ApeGlideK;
        public static float ApeChargeHomeK;
        public static float ApeThrowSpeed;
        public static float ApeThrowLift;
        private const float ApeAimPlant = 24f;
        private const float ApeCarTop = 1.25f;
        /// <summary>
        /// Named slots into a per-axis value set. BX through BSway take the indices 0 to 10 in
        /// order.
        /// </summary>
        private const int BX = 0;
        private const int BY = 1;
        private const int BZ = 2;
        private const int BYaw = 3;
        private const int BPitch = 4;
        private const int BRoll = 5;
        private const int BTwist = 6;
        private const int BBend = 7;
        private const int BCurl = 8;
        private const int BArch = 9;
        private const int BSway = 10;
        /// <summary>
        /// BN is one past BSway's index 10. That makes it equal to the 11 named slots, so an array
        /// of length BN has a place for each one.
        /// </summary>
        private const int BN = 11;
        private int _abDrop;
        private Body _abBody;
        private int _abPinWant;
        private int _abPinLast;
        private bool _abRoot;
        private bool _abRootWant;
        private bool _abBroke;
        private Vector3 _abGlide;
        private Vector3 _abRootAt;
        private float _apeTw;
        private float _apeTs;
        private float _apeTf;
        private float _apeTr;
        private float _apeShort;
        private float _apeGlideD;
        private bool _apeAimed;
        private bool _apeHitHas;
        private bool _apeCSet;
        private bool _apeQueue2;
        private Vector3 _apeHitAt;
        private Vector3 _apeGlideDir;
        private SwingContact.Window _apeFistW;
        /// <summary>
        /// The four smash values add up to 0.36 + 0.14 + 0.2 + 0.46 = 1.16.
        /// </summary>
        private const float ApeSmashUp = 0.36f;
        private const float ApeSmashDn = 0.14f;
        private const float ApeSmashFollow = 0.2f;
        private const float ApeSmashRecover = 0.46f;
        private float _apeSmUp;
        private float _apeSmDn;
        private float _apeSmRec;
        private bool _apeSmashOld;
        /// <summary>
        /// The four grab values add up to 0.1 + 0.2 + 0.07 + 0.26 = 0.63.
        /// </summary>
        private const float GrabWind = 0.1f;
        private const float GrabReach = 0.2f;
        private const float GrabClose = 0.07f;
        private const float GrabLift = 0.26f;
        /// <summary>
        /// The four throw values add up to 0.24 + 0.09 + 0.14 + 0.34 = 0.81. HeaveUp is declared
        /// separately and is not part of that total.
        /// </summary>
        private const float ThrowWind = 0.24f;
        private const float ThrowStrike = 0.09f;
        private const float ThrowFollow = 0.14f;
        private const float ThrowRecover = 0.34f;
        private const float HeaveUp = 0.18f;
        private bool _apeGrabThrown;
        private SwingTraffic.Car _apeCar;
        private SwingContact.Window _apeSmashW;
        private SwingTraffic.Car _apeTouchedCar;
        /// <summary>
        /// The two charge values together come to 0.14 + 0.16 = 0.3.
        /// </summary>
        private const float ChargeCoil = 0.14f;
        private const float ChargeLaunch = 0.16f;
        private float _apeChargeLeft;
        private float _apeChargePut;
        private float _apeChargeV0;
        public static float ApePloughK;
        private const float PloughDown = 0.3f;
        private int _apePloughWas;
        private float _apePloughDrift;
        private float _apePloughK;
        private bool _apePloughSet;
        private SwingContact.Window _apeChargeW;
        private float _apeChargeSide;
        private float _apeChargeOff;
        private bool _apeBeatRow;
        /// <summary>
        /// A delegate that takes two vectors and a float and returns a Vector4. It is null until
        /// assigned, so calling it before then throws.
        /// </summary>
        private Func<Vector3, Vector3, float, Vector4> _apeLegWorldFn;
        public static float ApeClimbRate;
        private SwingBigClimb _apeClimb;
        private bool _apeClimbWas;
        private float _apeTopY;
        private float _apeTopIn;
        private Vector3 _apeTopFrom;
        private Vector3 _apeTopN;
        private Vector3 _apeTopL;
        private Vector3 _apeTopR;
        private Vector3 _apeOntoN;
        private Vector3 _apeOntoV;
        private Vector3 _apeCornerN;
        private Vector3 _apeDrawN;
        private const float ApeCornerTurn = 0.5f;
        private const float ApeTopHaul = 0.62f;
        public static float ApeLungeRise;
        public static float ApeLungeT;
        private float _apeLungeFor;
        private float _apeLungeH;
        private Vector3 _apeLungeFrom;
        private Vector3 _apeLungeDir;
        private bool _apeLungeAsk;
        private bool _apeLungeNext;
        public static float ApeClimbStride;
        private float _crawl0;
        private float _climbJump0;
        private bool _crawlKept;
        public static float ApeClimbK;
        private Vector2 _apeTrkWas;
        private int _apeTrkAsk;
        private bool _apeTrkHalf;
        /// <summary>
        /// ApeFlipFor (1.3) is larger than ApeSpinFor (1.1). ApeTrkHurryIn, PressKeep and
        /// ComboGrace below are small values between 0.3 and 0.35.
        /// </summary>
        private const float ApeFlipFor = 1.3f;
        private const float ApeSpinFor = 1.1f;
        private const float ApeTrkFitMost = 0.72f;
        private const float ApeTrkHurryIn = 0.3f;
        private const float PressKeep = 0.3f;
        private const float ComboGrace = 0.35f;
        private int _bmPushed;
        private float _bmPushLeft;
        private float _bmPushRate;
        private float _rtPushLeft;
        private float _rtPushRate;
        private float _rtPushPut;
        private float _rtPushV0;
        public static float BearChargeLaunch;
        private int _bmPress;
        private int _bmStep;
        private bool _bmAir;
        private float _bmFall;
        private const float StalkPace = 0.22f;
        private Body _bmBody;
        private float _bhPh;
        private float _bhCarry;
        private float _bearRunIn;
        private float _bhHug;
        private float _bhHugSide;
        private bool _bhOn;
        private float _bhLipT;
        private float _bhLipOut;
        private float _bhLipTop;
        private float _bhLipD0;
        private float _bhLipR;
        private Vector3 _bhLipFrom;
        private Vector3 _bhLipN;
        private CapsuleCollider _bhCap;
        private SwingGoreBody _bwGore;
        private Body _bwFor;
        private Vector3[] _bwN;
        private Vector3 _bwAnchor0;
        private Vector3 _bwRigOff;
        private bool _bwHave;
        private Vector3 _bwN0Mid;
        /// <summary>
        /// Allocated once and shared by every instance, so at most 128 colliders fit in it. Its
        /// contents are overwritten by whichever caller fills it next.
        /// </summary>
        private static readonly Collider[] _bwPoleOv = new Collider[128];
        private CapsuleCollider _bwHisCap;
        private const float BwFat = 1.2f;
        private object _bwImpactOn;
        private bool _bwScraping;
        private bool _bwThinHit;
        private Vector3 _bwStagV;
        private Vector3 _bwGoodFwd;
        private bool _bwJam;
        private float _bwCarAt;
        private Vector3[] _bwOther;
        private Vector3 _bwKickN;
        private float _bwKickK;
        private SwingBodyWorld.Face _bwRelFace;
        private float _bwWrapK;
        private bool _bwRelHave;
        private float _bwLogAt;
        private float _bwDeepIn;
        private float _bwDeepOut;
        /// <summary>
        /// A static readonly table of float values keyed by string. Its reference is fixed, but its
        /// entries can still change.
        /// </summary>
        private static readonly Dictionary<string, float> _bwLead;
        private object _bwFeetRig;
        private Vector3 _bwJolt;
        private float _bwJoltK;
        private Vector3 _bwLensOff;
        private Vector3 _bwLensOffV;
        private float _bwLensW;
        private float _bwLensWV;
        private bool _bwLensOn;
        /// <summary>
        /// A static readonly result array shared by all instances. Its contents belong to whichever
        /// caller last filled it.
        /// </summary>
        private static readonly RaycastHit[] _bwLensHits;
        public static float CatClingFor;
        public static float CatClimbK;
        public static float WallLeapK;
        /// <summary>
        /// A shared registry keyed by form name with the default case-sensitive comparer. Storing a
        /// value under an existing key through the indexer replaces the old entry, while Add with
        /// that key throws ArgumentException.
        /// </summary>
        public static readonly Dictionary<string, SwingApexGiant.WallLeaper> WallLeapers
            = new Dictionary<string, SwingApexGiant.WallLeaper>();
        private int _wallChain;
        private bool _wallLandedFace;
        private bool _leaping;
        private bool _leapPounce;
        private Vector3 _leapV;
        private float _leapAt;
        private float _leapCarry;
        private Vector3 _leapLastP;
        private bool _cling;
        private Vector3 _clingP;
        private Vector3 _clingN;
        private float _slideV;
        private float _slid;
        private bool _scraping;
        private bool _catOnFaceWas;
        private float _clingCyc;
        private float _crouchD;
        private float _clingVin;
        private float _clingAlong;
        private bool _reached;
        private bool _wrOn;
        private float _wrYawOff;
        private float _wrSide;
        private Vector3 _seam;
        private Vector3 _seamN;
        private bool _seamFace;
        private float _wpFrom;
        private float _wpDelta;
        private float _wpVUp;
        private float _wpCam0;
        private float _wpCamDelta;
        private bool _wpCam;
        private bool _wpCat;
        private bool _wpPounce;
        private float _quadFov;
        private float _quadFovV;
        private Body _qGroundBody;
        private Vector3 _qLeft;
        private Vector3 _qPosLeft;
        private bool _qLeftHas;
        private Vector3 _fePre0;
        private bool _feFresh0;
        private Vector3 _qOwn;
        private Vector3 _qLate0;
        private float _facePush;
        private float _facePushV;
        private Mark _stkKind;
        private object _stkWho;
        private Vector3 _stkAt;
        private bool _stkHas;
        private bool _apWas;
        private Vector3 _drawnLast;
        private Vector3 _seamRes;
        private bool _drawnHave;
        private float _seamOut0;
        private float _seamOutS;
        private Body _seamBody;
        private Vector3 _noseOff;
        private Vector3 _noseOffV;
        private float _noseRear;
        private float _noseRearV;
        private float _noseHit;
        private Vector3 _noseN;
        private bool _noseClimb;
        /// <summary>
        /// Static but not readonly, so the whole array can be replaced, and every instance then
        /// sees the new one.
        /// </summary>
        private static float[] _spinTab;
        private int _wrTouches;
        private Vector3 _wrVin;
        private const float CatBuffer = 0.36f;
        private const float PounceCoilStand = 0.26f;
        private const float PounceCoilRun = 0.12f;
        private const float JumpCoilStand = 0.12f;
        private const float JumpCoilRun = 0.06f;
        private const float PivotFor = 0.5f;
        private CatMv _cmv;
        private CatMv _cBuf;
        private bool _cmvStill;
        private bool _cLaunched;
        private bool _cmvHeld;
        private int _cmvSide;
        private float _coilFor;
        private Vector3 _cAim;
        private bool _cHasAim;
        private int _airSwipeSide;
        private Vector3 _pvFrom;
        private Vector3 _pvTo;
        private float _pvSp0;
        private float _pvDelta;
        private float _pvFor;
        private bool _turning;
        private float _turnYaw;
        private float _roarWindK;
        private float _roarWindV;
        private bool _stalkOn;
        private Vector3 _rootV;
        private Body _catSeen;
        private SwingApexGiantCatEarly _catEarly;
        /// <summary>
        /// Private constants used inside this class. Changing one takes effect at the next compile
        /// of this class only.
        /// </summary>
        private const float BodyTall = 1.8f;
        private const float BlowWeightFrom = 100f;
        private const float BlowStopGap = 0.3f;
        public static float HitStopK;
        private const float StrikeStale = 0.3f;
        private Mark _aimKind;
        private object _aimWho;
        private const float AimHold = 0.4f;
        private SwingLockOn _lockOn;
        private const float AimStep = 1f;
        private int _crushed;
        private SwingContact.Window _crushW;
        public static float TreadSwing;
        private SwingContact.Window _treadW;
        private SwingGoreBody _bendsFor;
        private Vector3[] _bwBend;
        private bool _bwBendAny;
        private SwingContact.Window _bodyW;
        private Body _bodyWFor;
        private SwingGoreBody _bodyWGore;
        public static float CarWallUnder;
        private SwingContact.Part[] _megaJaws;
        private SwingContact.Part[] _megaHead;
        private SwingContact.Part[] _megaBody;
        private SwingContact.Part[] _megaTail;
        private SharkBody _megaFor;
        private ElDo _elDo;
        private ElephantBody _elWas;
        private float _elT0;
        private int _elBeat;
        private bool _elLanded;
        private bool _elThrown;
        private bool _elNext;
        private int _elFeet;
        private int _elStruck;
        private SwingBystanders.Civ _elCiv;
        private SwingOpponent _elOpp;
        private SwingTraffic.Car _elCar;
        private Vector3 _elAim;
        private float _elRunTo;
        private float _elTick;
        private Vector3 _elPush;
        private float _elFaceHold;
        private float _elPile;
        private float _elStaggerReady;
        private float _elSpinNow;
        private bool _elPivot;
        private bool _elGot;
        private bool _elWrapped;
        private SwingContact.Window _elChargeW;
        private const float ElBuffer = 0.3f;
        /// <summary>
        /// A static readonly array of move values. The reference is fixed for all instances, but
        /// its elements can still be written.
        /// </summary>
        private static readonly SwingElephantRig.Move[] ElGores;
        private Vector3 _elSetV;
        private bool _elSetHas;
        /// <summary>
        /// Holds the same 9.81 value as G below; 9.81 is the usual rounded figure for standard
        /// gravity in m/s².
        /// </summary>
        private const float FeelG = 9.81f;
        /// <summary>
        /// A shared pace table keyed by string. PaceK beside it starts at 1 instead of the language
        /// default of 0.
        /// </summary>
        public static readonly Dictionary<string, Pace> Paces;
        public static float PaceK = 1;
        public static float LeapK;
        public static float StickRunAt;
        private bool _stickRun;
        private Vector3 _fePre;
        private bool _feFresh;
        private bool _feAir;
        private bool _feOwnedWas;
        private bool _feFromGround;
        private float _feAirCap;
        private Body _feSaid;
        private bool _feBurstHeld;
        /// <summary>
        /// Shared tables keyed by string, one copy for every instance. An entry added through one
        /// component is visible to all.
        /// </summary>
        public static readonly Dictionary<string, Frame> Frames
            = new Dictionary<string, Frame>();
        private Body _lensSaid;
        private float _aheadV;
        private float _dropV;
        private float _sideV;
        public static readonly Dictionary<string, EyeAt> Eyes
            = new Dictionary<string, EyeAt>();
        private SwingApexGiant.Body _feBody;
        private SkinnedMeshRenderer _feSkin;
        private Transform _feHead;
        private Vector3 _fpOff;
        private bool _fpOffKnown;
        private SwingApexGiant.SkinTwin _fpTwin;
        private ShadowCastingMode _twinSrcMode;
        private bool _partsOff;
        /// <summary>
        /// Shader.PropertyToID is computed once, when the type is initialized. Setting material
        /// properties with the int ID avoids looking up the "Size" name on every call.
        /// </summary>
        private static readonly int IdSize = Shader.PropertyToID("Size");
        /// <summary>
        /// A MaterialPropertyBlock lets per-renderer values be set without creating a new material
        /// instance. It is null until something creates one.
        /// </summary>
        private MaterialPropertyBlock _coatMpb;
        private SwingApexGiantEarly _feEarly;
        private SwingApexGiantLate _feLate;
        private float _wrongFor;
        /// <summary>
        /// A public static switch that starts true and is shared by every instance.
        /// </summary>
        public static bool NewChange = true;
        private SwingFormChange _pfc;
        private SkinnedMeshRenderer _pfcSkin;
        private bool _pfcIn;
        /// <summary>
        /// Scale fields start at 1 instead of the language default of 0, and any code can change
        /// them for all instances at once.
        /// </summary>
        public static float BearScale = 1;
        public static float WolfScale = 1;
        public static float ElephantScale = 1;
        public static float ApeScale = 1;
        /// <summary>
        /// Public consts bounding a range from 4 to 30. As with the other public consts, assemblies
        /// that read them keep the compiled values until rebuilt.
        /// </summary>
        public const float ApeMin = 4f;
        public const float ApeMax = 30f;
        private float _chargeTick;
        /// <summary>
        /// A private static table keyed by string, shared by all instances.
        /// </summary>
        private static readonly Dictionary<string, View> _views
            = new Dictionary<string, View>();
        private bool _manFp;
        private bool _manFpKept;
        private SwingCameraRig _camRig;
        private Vector3 _eye;
        private Vector3 _eyeV;
        /// <summary>
        /// A static list of tuples pairing a SwingPrimate with a float. It is shared across
        /// instances, so entries added by one component are seen by all.
        /// </summary>
        private static readonly List<(SwingPrimate, float)> _dead
            = new List<(SwingPrimate, float)>();
        /// <summary>
        /// The separate bool lets a lookup that found nothing be told apart from one not yet made,
        /// because a null FieldInfo alone cannot show which case happened. Both are static, so the
        /// lookup state covers every instance.
        /// </summary>
        private static FieldInfo _apeClimbField;
        private static bool _apeClimbLooked;
        public static float MegaCruise;
        public static float MegaTop;
        public static float MegaTurn;
        /// <summary>
        /// MegaIdle, LeapMin and BreachSpeed are 3, 13 and 30, rising in that order.
        /// </summary>
        private const float MegaIdle = 3f;
        private const float LeapMin = 13f;
        private const float BreachSpeed = 30f;
        private float _mYaw;
        private float _mYawV;
        private float _mPitch;
        private float _mPitchV;
        private float _mSpeed;
        private float _mSpeedV;
        private float _mRamAt;
        private float _mSprayK;
        private Vector3 _mVel;
        private bool _mAir;
        private bool _mBreach;
        private bool _mDrop;
        private bool _mJumpWas;
        private bool _mBurstWas;
        private bool _diveOff;
        private bool _diveWas;
        private MegaDo _mDo;
        private float _mDoAt;
        private Vector3 _mPos;
        private Vector3 _mEye;
        private float _dYaw;
        private float _dYawV;
        private float _dPitch;
        private float _dPitchV;
        private float _dBank;
        private float _dBankV;
        private float _dBend;
        private float _dBendV;
        private float _dRate;
        private float _dRateV;
        private float _dSwim;
        private float _dSwimV;
        private float _dPh;
        /// <summary>
        /// A Quaternion field defaults to all zeros, not Quaternion.identity. Reading it before
        /// assigning gives a rotation that Unity does not treat as valid.
        /// </summary>
        private Quaternion _fpRot;
        private MgDo _mgDo;
        private float _mgT0;
        private bool _mgLunge;
        private bool _mgNearTop;
        private float _mgThrustV;
        private float _mgSpeedWas;
        private float _mgArch;
        private float _mgArchV;
        private float _mgWaveV;
        private float _mgPitchWas;
        private float _mgJaw;
        private float _mgJawV;
        private float _mgOut;
        private float _mgOutV;
        private float _mgYaw;
        private float _mgYawV;
        private float _mgRoll;
        private float _mgRollV;
        private float _mgLift;
        private float _mgLiftV;
        private float _mgBend;
        private float _mgBendV;
        private float _mgWetV;
        private bool _mPl;
        private bool _mPlHold;
        private bool _mPlBedNear;
        private bool _mDeepLift;
        private Vector3 _mPlV;
        private float _mPlFrom;
        private float _mPlDeep;
        private float _mBreachSp;
        private float _mgHead;
        private float _mgHeadV;
        private float _mgUpper;
        private float _mgUpperV;
        private float _mgEye;
        private float _mgEyeV;
        private float _mgFlex;
        private float _mgFlexV;
        private float _mgLandK;
        private float _mgYawRate;
        private float _mgPitchRate;
        /// <summary>
        /// MegaLine (40) is a little over twice ManLine (18.6), because 40 / 18.6 ≈ 2.15.
        /// </summary>
        private const float MegaLine = 40f;
        private const float ManLine = 18.6f;
        private const float MgThrashHz = 1.9f;
        public static float MegaWindK;
        public static float MegaRecoverK;
        private SwingContact.Window _mgRamW;
        /// <summary>
        /// Four plunge constants. PlungeCd is the smallest at 0.051, and PlungeClimb is the largest
        /// at 16.
        /// </summary>
        private const float PlungeCd = 0.051f;
        private const float PlungePullG = 2.5f;
        private const float PlungeGrip = 0.2f;
        private const float PlungeClimb = 16f;
        private float _mgAcc;
        private bool _sprayOn;
        public static float SnakeClimbK;
        private float _snCrawl0;
        private bool _snCrawlKept;
        private bool _snClimbWas;
        private float _snCarry;
        private float _fovBase;
        private float _kick;
        private float _kickV;
        /// <summary>
        /// Public consts, so reading assemblies copy 2 and 1.5 when they compile.
        /// </summary>
        public const float RoomMargin = 2f;
        public const float RoomHeadroom = 1.5f;
        public static float FitYaw;
        public static bool FitBothEnds;
        public const float SnakeRun = 0.6f;
        /// <summary>
        /// Holds the same 6.76 as U further down, so the two are equal in value.
        /// </summary>
        private const float RoomU = 6.76f;
        /// <summary>
        /// A static motor reference shared by every instance. A Unity object destroyed later still
        /// compares equal to null through Unity's overloaded ==.
        /// </summary>
        private static SwingPlayerMotor _roomMotor;
        public static float ApeSmallK;
        private const float ApeSmallKg = 92181f;
        private const float ApeSmallH = 8.75f;
        /// <summary>
        /// Preallocated static buffers: 64 collider slots here and 64 raycast-hit slots in _smHits.
        /// They are shared by all instances, so their contents last only until the next call that
        /// fills them.
        /// </summary>
        private static readonly Collider[] _smOv = new Collider[64];
        private int _smPosts;
        private int _smProps;
        private int _smBroke;
        private static readonly RaycastHit[] _smHits = new RaycastHit[64];
        private Transform _bodyTop;
        private bool _takeHeld;
        private bool _takeOwned;
        /// <summary>
        /// A public const int, compiled as 29 into any assembly that reads it.
        /// </summary>
        public const int SharkNums = 29;
        /// <summary>
        /// Animator.StringToHash runs once, at type initialization. Animator parameter calls that
        /// take the int hash then skip hashing the name string each time.
        /// </summary>
        private static readonly int TkPhase = Animator.StringToHash("SharkPhase");
        private static readonly int TkSwim = Animator.StringToHash("SharkSwim");
        private static readonly int TkBend = Animator.StringToHash("SharkBend");
        private static readonly int TkStun = Animator.StringToHash("SharkStun");
        private static readonly int TkArch = Animator.StringToHash("MegaArch");
        private static readonly int TkWave = Animator.StringToHash("MegaWave");
        public static float TurnAt;
        public static float TurnK;
        public static float TurnGoFrom;
        public static float PivotAt;
        public static float PivotGrip;
        public static float PivotBrake;
        private bool _tnOn;
        private bool _tnLight;
        private bool _tnPivoted;
        private float _tnYaw;
        private float _tnTo;
        private float _tnW;
        private float _tnGo;
        private float _tnCoil;
        private bool _tnPv;
        private Body _tnBody;
        /// <summary>
        /// A static readonly set of Wall values. Membership uses Wall's own equality and hash code,
        /// or reference identity if Wall defines none.
        /// </summary>
        private static readonly HashSet<Wall> _wallSaid;
        private static object _wallSaidFor;
        public static float EagleScale;
        public static float CrocScale;
        private float _xL;
        private float _xR;
        private float _xvL;
        private float _xvR;
        private float _holdL;
        private float _holdR;
        private float _holdLV;
        private float _holdRV;
        private float _actL;
        private float _actR;
        private float _impL;
        private float _impR;
        private float _upL;
        private float _upR;
        private float _wingSaidL;
        private float _wingSaidR;
        private int _beatQ;
        /// <summary>
        /// Private float consts for wing handling. HoldBottom (0.35) is more than three times
        /// HoldPart (0.1).
        /// </summary>
        private const float WingOn = 0.3f;
        private float _foldWantL;
        private float _foldWantR;
        private float _tuckWant;
        private float _gaugeFor;
        public static float WingQuick;
        private const float HoldBottom = 0.35f;
        private const float HoldPart = 0.1f;
        private float _holdTL;
        private float _holdTR;
        private bool _relL;
        private bool _relR;
        private float _fsFrom;
        private float _fsWas;
        private float _fsMinL;
        private float _fsMinR;
        private bool _fsOver;
        private float _spinSign;
        private float _spinV0;
        private Vector3 _rollV;
        private bool _spinOn;
        private bool _spinBeat;
        private int _spinNext;
        private Vector2 _trickWas;
        /// <summary>
        /// SpinAntic (10) and SpinOver (9) are far larger than SpinWind (0.16), SpinCatch (0.8) and
        /// PlateauRamp (0.3).
        /// </summary>
        private const float SpinWind = 0.16f;
        private const float SpinCatch = 0.8f;
        private const float SpinAntic = 10f;
        private const float SpinOver = 9f;
        private const float PlateauRamp = 0.3f;
        private bool _swoopArmed;
        private bool _swoopIn;
        private Mark _huntKind;
        private object _huntWho;
        private const float GrabHunt = 0.7f;
        private const float RakeFor = 0.6f;
        private const float RakeTick = 0.12f;
        private bool _eFly;
        private bool _overWater;
        private float _eSpeed;
        private float _eYaw;
        private float _ePitch;
        private float _eBank;
        private float _eBankV;
        private float _ePitchV;
        private float _eClimb;
        private float _eYawKick;
        private float _tuck;
        private float _tuckV;
        private float _foldL;
        private float _foldR;
        private float _foldLV;
        private float _foldRV;
        private float _quiet;
        private float _eYaw0;
        private float _ePitch0;
        private float _eBank0;
        private float _eAoA;
        private float _eAoA0;
        private float _eAoAV;
        private float _eFlare;
        private float _eFlare0;
        private float _eFlareV;
        private float _eLoad;
        private float _eYawRate;
        private float _eYawRate0;
        private float _landHit;
        private bool _reactDue;
        private Vector3 _eVel;
        private Vector3 _eLast;
        private int _eStuck;
        /// <summary>
        /// Has the same value as FeelG, 9.81.
        /// </summary>
        private const float G = 9.81f;
        private bool _pullOut;
        private bool _landBeat;
        private bool _pullSaid;
        private float _stoodL;
        private float _stoodR;
        private float _eLeapV;
        private const float LeapPush = 0.22f;
        /// <summary>
        /// Rho's 1.225 matches standard sea-level air density in kg/m³. The constants that follow
        /// are fixed per compile and shared by all instances.
        /// </summary>
        private const float Rho = 1.225f;
        private const float CLMax = 1.8f;
        private const float CD0 = 0.02f;
        private const float AspectR = 6.8f;
        private const float Oswald = 0.85f;
        private const float RefSpan = 2.1f;
        private const float RefKg = 5f;
        public static float PullG;
        public static float StrokePush;
        public static float StrokeHeave;
        public static float TopSpeed;
        public static float EagleRushFov;
        private float _eLensFov;
        private float _eLensFovV;
        private float _eLensLift;
        private float _eLensLiftV;
        private float _eStrokeLens;
        public static float CrocJump;
        public static float CrocSwim;
        public static float CrocDiveRate;
        public static float CrocWindK;
        public static float CrocRecoverK;
        public static float SnakeWindK;
        public static float SnakeRecoverK;
        public static float EagleWindK;
        public static float EagleRecoverK;
        private CrocDo _cDo;
        private float _cW;
        private float _cH;
        private float _cF;
        private float _cE;
        private bool _cDealt;
        private int _cHalves;
        private const float Buffer = 0.3f;
        private bool _tailBig;
        private int _tailN;
        private float _rmFor;
        private float _rmDist;
        private float _cSink;
        private float _cSinkV;
        private bool _cUnderSaid;
        private float _cAirFor;
        private float _cFallV;
        private bool _cAir;
        private int _hurts;
        private bool _snLong;
        private SwingBystanders.Civ _wCiv;
        private SwingOpponent _wOpp;
        private SwingRigRagdoll _wShadow;
        private int _plumeN;
        private float _plumeOwed;
        private static Material _plumeMatA;
        private static Material _plumeMatB;
        private static Mesh _plumeMesh;
        /// <summary>
        /// A public string const, copied into reading assemblies when they compile.
        /// </summary>
        public const string SetName = "CHANGE FORM";
        private const float U = 6.76f;
        public static float CatScale;
        public static float SnakeLength;
        public static float SharkScale;
        public static float Toughness;
        public static int CatKind;
        public static int Stars;
        /// <summary>
        /// A shared lens table keyed by string. It is static readonly, so the reference is fixed
        /// but its entries are not.
        /// </summary>
        public static readonly Dictionary<string, Lens> Lenses;
        /// <summary>
        /// A static readonly list shared by every instance. Items can still be added, removed or
        /// reordered through the fixed reference.
        /// </summary>
        private static readonly List<Form> _forms;
        /// <summary>
        /// A single static reference to a component of this type. When Unity destroys that
        /// component, the reference still points at the managed object, but Unity's overloaded ==
        /// reports it as null.
        /// </summary>
        private static SwingApexGiant _it;
        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private SwingInput _input;
        /// <summary>
        /// A component reference that stays null until assigned. Unity's overloaded == treats a
        /// destroyed Rigidbody as null.
        /// </summary>
        private Rigidbody _rb;
        private SwingCombat _combat;
        private Transform _root;
        private Body _body;
        private Form _form;
        private Form _next;
        private Phase _phase;
        private float _t;
        private Vector3 _rigScale0;
        private bool _scaleKept;
        private float _camKV;
        private float _liftV;
        private float _jumpSerial;
        private bool _died;
        /// <summary>
        /// A private int const fixed at compile time and shared by all instances.
        /// </summary>
        private const int WheelOwner = 3;
        private bool _wheelOpen;
        private bool _wheelRawPrev;
        private bool _answerSwallow;
        private Vector2 _aim;
        /// <summary>
        /// The array is null until assigned, and reading its Length before then throws.
        /// </summary>
        private string[] _names;
        /// <summary>
        /// SwellFor, GrowFor, ShrinkFor and BackFor lie between 0.24 and 0.34. GrowFor is the
        /// longest and SwellFor the shortest.
        /// </summary>
        private const float SwellFor = 0.24f;
        private const float GrowFor = 0.34f;
        private const float ShrinkFor = 0.28f;
        private const float BackFor = 0.26f;
        private float _hideAt;
        private Vector3 _drRoot;
        private bool _drHave;
        private bool _wallLunge;
        private bool _wallPushed;
        private float _wallLungeAt;
        private Vector3 _wallN;
        private float _xReady;
        private float _bReady;
        private float _rtReady;
        private float _ltReady;
        private bool _pouncing;
        private SwingOpponentDirector _dir;
        private float _panicAt;
        private float _treadAt;
        private SwingBystanders.Civ _heldCiv;
        private SwingOpponent _heldOpp;
        private float _heldT;
        private int _seizes;
        private SwingRigRagdoll _oppShadow;
        /// <summary>
        /// A static readonly int array. Its reference is fixed for all instances, but its elements
        /// can still be written.
        /// </summary>
        private static readonly int[] KMap;
        private const float HoldFor = 1.6f;
        private const float SwallowFor = 0.45f;
        private float _fovV;
        private float _rowFor;
        private Light _light;
        private Vector3 _flashAt;
        private float _flashK;
        /// <summary>
        /// Static mesh, material and property block, so one copy serves every instance. Destroying
        /// any of them affects all components that use it.
        /// </summary>
        private static Mesh _quad;
        private static Material _flashMat;
        private static MaterialPropertyBlock _mpb;
        /// <summary>
        /// A static readonly Color. Color is a struct, so each read returns a copy, and the stored
        /// value cannot be changed through that copy.
        /// </summary>
        private static readonly Color Apex;
    }
}
