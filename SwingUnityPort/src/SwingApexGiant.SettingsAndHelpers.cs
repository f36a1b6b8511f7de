using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // ---- Settings the menu tunes (defaults are the menu's reset values); the rows' names for
        // the fields the code reads are joined by the lab's own keys ("character.<row>") ----
        public static float SlamCount = 12f;
        public static float MeVo { get => SwingFinalVillain.Size; set => SwingFinalVillain.Size = value; }
        public static int GiantSize = 2;
        public static int GiantBodyMode = 0;
        public static float CatSize { get => CatScale; set => CatScale = value; }
        public static float SnakeSize { get => SnakeLength; set => SnakeLength = value; }
        public static float MegPace { get => SharkScale; set => SharkScale = value; }
        public static float MegSwimSpeed { get => MegaCruise; set => MegaCruise = value; }
        public static float MegSprintForm { get => MegaTop; set => MegaTop = value; }
        public static float MegTurn { get => MegaTurn; set => MegaTurn = value; }
        public static float BearWolfSize { get => BearScale; set => BearScale = value; }
        public static float HerbSize { get => WolfScale; set => WolfScale = value; }
        public static float ElephantSize { get => ElephantScale; set => ElephantScale = value; }
        public static float GorillaSize { get => ApeScale; set => ApeScale = value; }
        public static float GorillaClimb { get => ApeClimbK; set => ApeClimbK = value; }
        public static float EagleSize { get => EagleScale; set => EagleScale = value; }
        public static float CrocSize { get => CrocScale; set => CrocScale = value; }
        public static float CrocCling { get => CatClingFor; set => CatClingFor = value; }
        public static float CrocJumps = 1f;
        public static float SnakeClimb { get => WallLeapK; set => WallLeapK = value; }
        public static float GiantSnakeClimb { get => SnakeClimbK; set => SnakeClimbK = value; }
        public static float WallPace { get => PaceK; set => PaceK = value; }
        public static float Jump { get => LeapK; set => LeapK = value; }
        public static float CrocSlowSwim { get => CrocSwim; set => CrocSwim = value; }
        public static float Alive { get => SwingApexBeasts.WildMost; set => SwingApexBeasts.WildMost = Mathf.RoundToInt(value); }
        public static float GiantTake { get => Toughness; set => Toughness = value; }
        public static float GiantCatch { get => Stars; set => Stars = Mathf.RoundToInt(value); }
        public static int LionTake { get => CatKind; set => CatKind = value; }
        public static float MegalodonCount { get => SwingApexMegalodons.Count; set => SwingApexMegalodons.Count = Mathf.RoundToInt(value); }
        public static float MegalodonSize { get => SwingApexMegalodons.Scale; set => SwingApexMegalodons.Scale = value; }
        /// <summary>The menu's name for the croc's dive rate (CrocDiveRate).</summary>
        public static float CrocDive { get => CrocDiveRate; set => CrocDiveRate = value; }
        public const float DefCamBack = 1f;         // chosen: a lens's default pull-back factor
        public const float DefCamUp = 1f;           // chosen: a lens's default lift factor

        /// <summary>The climb direction he asks of the motor this frame (zero when none).</summary>
        public static Vector3 ClimbAskNow;

        /// <summary>Raised for each megalodon splash, bite, thrash or ram.</summary>
        public static event Action<MegaFxKind, Vector3, Vector3, float> MegaFx;

        private void FxAt(MegaFxKind kind, Vector3 at, Vector3 vel, float size)
        {
            if (kind == MegaFxKind.Breach || kind == MegaFxKind.Leave)
            {
                _mgBreakAt = at; _mgBreakDir = vel; _mgBreakK = 1f; _mgBreakTime = Time.time;
            }
            MegaFx?.Invoke(kind, at, vel, size);
        }

        private Vector3 _mgBreakAt, _mgBreakDir;
        private float _mgBreakK, _mgBreakTime = -9f;

        /// <summary>The form name he is in, or null while he is a man.</summary>
        public static string HisForm => _it != null && _it._form != null ? _it._form.name : null;

        /// <summary>True while he drives the big cat body.</summary>
        public static bool InCatBody => _it != null && _it._body is CatBody;

        /// <summary>The gore body of the form he is in, or null.</summary>
        public static SwingGoreBody FormGore => _it != null && _it._body != null ? _it.AirGoreIfMade() : null;

        /// <summary>Where the megalodon is breaking the water, fading over a second and a half.</summary>
        public static bool MegaBreaking(out Vector3 at, out Vector3 dir, out float k)
        {
            at = dir = Vector3.zero; k = 0f;
            var g = _it;
            if (g == null || g._form == null || g._form.name != "MEGALODON") return false;
            float age = Time.time - g._mgBreakTime;
            if (age < 0f || age > 1.5f) return false;
            at = g._mgBreakAt; dir = g._mgBreakDir.sqrMagnitude > 1e-6f ? g._mgBreakDir.normalized : Vector3.up;
            k = g._mgBreakK * (1f - age / 1.5f);
            return true;
        }

        /// <summary>The megalodon's wake: where its body cuts the surface, its velocity, and how strong.</summary>
        public static bool MegaTrail(out Vector3 at, out Vector3 vel, out float k)
        {
            at = vel = Vector3.zero; k = 0f;
            var g = _it;
            if (g == null || g._form == null || g._form.name != "MEGALODON" || g._rb == null) return false;
            Vector3 mid = g._body.Middle;
            float surf = SwingOcean.HeightAt(mid.x, mid.z);
            float depth = surf - mid.y;
            float h = Mathf.Max(0.5f, g._body.Height);
            if (depth < -h || depth > 2f * h) return false;
            at = new Vector3(mid.x, surf, mid.z);
            vel = g._rb.linearVelocity;
            k = Mathf.Clamp01(new Vector2(vel.x, vel.z).magnitude / Mathf.Max(1f, MegSwimSpeed)) * (1f - Mathf.Clamp01(depth / (2f * h)));
            return true;
        }

        /// <summary>True when the form of that name is built and ready for him to take.</summary>
        public static bool FormReady(string form)
        {
            var g = _it;
            if (g == null || _forms == null) return false;
            for (int i = 0; i < _forms.Count; i++) if (_forms[i].name == form) return _forms[i].ready;
            return false;
        }

        // A rough length and height of each form's body, from its size setting.
        static void FormBox(string form, out float len, out float high)
        {
            switch (form)
            {
                case "CAT": len = 2.2f * CatScale; high = 1.1f * CatScale; break;
                case "CROCODILE": len = 3.8f * CrocScale; high = 0.55f * CrocScale; break;
                case "ELEPHANT": len = 6f * ElephantScale; high = 3.5f * ElephantScale; break;
                case "EAGLE": len = 1f * EagleScale; high = 0.8f * EagleScale; break;
                case "APE": len = 1.2f * ApeScale; high = 1.8f * ApeScale; break;
                case "BEAR": len = 2.2f * BearScale; high = 1.2f * BearScale; break;
                case "WOLF": len = 1.6f * WolfScale; high = 0.9f * WolfScale; break;
                case "SNAKE": len = 0.3f * SnakeLength; high = 0.5f; break;
                case "MEGALODON": len = 16f * SharkScale; high = 3f * SharkScale; break;
                default: len = 4f; high = 2f; break;
            }
        }

        public static bool Fits(string form, Vector3 at, out string why) => Fits(form, at, FitYaw, out why);

        /// <summary>Room for the form at that spot: no low ceiling, and a heading (the asked one
        /// first, then the others by 45 degrees) where both ends clear. Sets FitYaw to that heading.</summary>
        public static bool Fits(string form, Vector3 at, float yaw, out string why)
        {
            FormBox(form, out float len, out float high);
            int mask = _it != null && _it._motor != null ? (int)_it._motor.environmentMask : Physics.DefaultRaycastLayers;
            Vector3 mid = at + Vector3.up * Mathf.Clamp(0.5f * high, 0.3f, 6f);
            if (Physics.Raycast(at + Vector3.up * 0.2f, Vector3.up, Mathf.Max(0.5f, high), mask, QueryTriggerInteraction.Ignore))
            { why = "A LOW CEILING"; return false; }
            if (float.IsNaN(yaw)) yaw = 0f;
            for (int i = 0; i < 8; i++)
            {
                float y = yaw + (i % 2 == 0 ? 1f : -1f) * 45f * ((i + 1) / 2);
                Vector3 f = Quaternion.Euler(0f, y, 0f) * Vector3.forward;
                if (Physics.Raycast(mid, f, 0.5f * len, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Raycast(mid, -f, 0.5f * len, mask, QueryTriggerInteraction.Ignore)) continue;
                FitYaw = y;
                why = null;
                return true;
            }
            why = "WALLS TOO CLOSE";
            return false;
        }

        /// <summary>The nearest spot within radius of at (rings 4 m apart) where the form fits.</summary>
        public static bool RoomNear(string form, Vector3 at, float radius, out Vector3 got)
        {
            got = at;
            if (Fits(form, at, out _)) return true;
            for (float r = 4f; r <= radius; r += 4f)
            {
                int n = Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * r / 4f));
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = at + Quaternion.Euler(0f, 360f * i / n, 0f) * Vector3.forward * r;
                    if (Fits(form, p, out _)) { got = p; return true; }
                }
            }
            return false;
        }

        /// <summary>An area blast: pushes every body in radius away from at (plus push), harder
        /// near the middle. why names the blast for the log.</summary>
        public static void Blow(Vector3 at, Vector3 push, float radius, float fall, float force, float up, float harm,
            bool world, string why, bool hitsHim = true)
        {
            var hits = Physics.OverlapSphere(at, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var done = new HashSet<Rigidbody>();
            for (int i = 0; i < hits.Length; i++)
            {
                var rb = hits[i].attachedRigidbody;
                if (rb == null || !done.Add(rb)) continue;
                if (!hitsHim && _it != null && rb == _it._rb) continue;
                Vector3 d = rb.position - at;
                float k = fall < 0f ? 1f - Mathf.Clamp01(d.magnitude / Mathf.Max(0.01f, radius)) : fall;
                Vector3 way = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
                rb.AddForce((way * force + Vector3.up * up) * k + push, ForceMode.Impulse);
            }
        }

        // ---- The forms' own measures, read from the body he is in ----
        /// <summary>The ape's arm, shoulder to hand: its primate's ArmLen (the tower ape's climb and
        /// top-out read p.ArmLen where his read this: 0.92 of it for a climb's reach, 0.97 over a top).</summary>
        private float ApeArm => Ape != null && Ape.Primate != null ? Ape.Primate.ArmLen : 0f;
        /// <summary>A grab or a spring at a wall may cut what he is doing: no smash, and no fist out
        /// or one a fifth into its recovery (where ApeFists lets a queued swing cut in).</summary>
        private bool ApeCancellable => _apeSmashT < 0f && (_apeKind < 0 || _apeT - (_apeTw + _apeTs + _apeTf) > 0.2f * _apeTr);
        /// <summary>How far the low point of his swing keeps over the street. chosen: a tenth of his size.</summary>
        private float ApeClear => 0.1f * ApeS;
        /// <summary>His hang from a hold, hand to feet: its primate's HangLen (the lab's street-hold
        /// row: "its arm's hangs, about 16 m each" at ×17.5).</summary>
        private float ApeHangLen => Ape != null && Ape.Primate != null ? Ape.Primate.HangLen : 0f;
        /// <summary>How far a hand searches for a hold: ApeReachK over his arm (the lab's "hold search reach").</summary>
        private float ApeReach => ApeReachK * ApeArm;
        /// <summary>How far ahead (s) the hold search takes his body: a hand's reach for a hold, as his climb's reachFor.</summary>
        private float ApeReachFor => 0.2f * ApeT / ApeClimbQuick;
        /// <summary>His web system: the hold search aims by its crosshair's height.</summary>
        private SwingWebSystem ApeWeb => _apeWeb != null || _motor == null ? _apeWeb
            : (_apeWeb = _motor.webs != null ? _motor.webs : _motor.GetComponent<SwingWebSystem>());
        /// <summary>What in the street is small to the form (it goes through it, and steps up a kerb
        /// a fifth of it): ApeSmallK of the ×17.5 ape's height on all fours (ApeSmallH), scaled by the
        /// cube root of its weight over that ape's (ApeSmallKg, 17.2 kg × 17.5³): 1.75 m for that ape at 0.2.</summary>
        private float BwSmallS => _body == null || ApeSmallK <= 0f ? 0f : ApeSmallK * ApeSmallH * Mathf.Pow(BwKg / ApeSmallKg, 1f / 3f);
        /// <summary>The giant cat's weight: its breed's kg times its size cubed, as SwingBigCat weighs its own.</summary>
        private float CatKg
        {
            get
            {
                float s = Mathf.Clamp(CatScale, RoomHeadroom, 12f);
                return SwingBigCatRig.Anatomy.Of(CatKind == 1 ? SwingBigCat.Kind.Tiger : SwingBigCat.Kind.Lion).kg * s * s * s;
            }
        }
        /// <summary>The length of the body he is in (the cat's own, nose to rump, while it is up).</summary>
        private float CatLen => _body != null ? _body.Length : 0f;
        /// <summary>The cat holds a face: climbing it, or clung on.</summary>
        private bool CatOnFace => CatUp && _motor != null && (_motor.Climbing || _cling);
        /// <summary>He is the giant cat (as MegaUp is the megalodon).</summary>
        private bool CatUp => _body is CatBody && _form != null && _form.name == "CAT";
        /// <summary>The croc's lunge, burst and jump over their own (0.22 and 0.36 lengths, CrocJump
        /// heights). chosen: 1, nothing names a weight that scales them.</summary>
        private float CrocWeightK = 1f;
        /// <summary>How long the form holds a face it leaps onto: its WallLeapers cling, else the cat's
        /// (CatClingFor, "giant cat clings").</summary>
        private float HangFor => LeaperNow != null ? LeaperNow.cling : CatClingFor;
        /// <summary>Its leaps off faces: the "wall leaps" dial (WallLeapK) times its WallLeapers
        /// strength over the cat's.</summary>
        private float LeaperK => Mathf.Clamp(WallLeapK, 0.3f, 3f) * (LeaperNow != null ? LeaperNow.strength : 1f);
        /// <summary>The leaper's weight, as the body world weighs it.</summary>
        private float LeaperKg => BwKg;
        private float _aStroke;
        private float[] _abDropUntil = new float[4];
        private float _abPinUntil;
        private SwingPrimate.BlowPose _abPose = new SwingPrimate.BlowPose();
        private float[] _abTo = new float[BN];
        private float[] _abV = new float[BN];
        private float _abW;
        private float[] _abX = new float[BN];
        private float _abZeta;
        private float _absorbT;
        private float _aimUntil;
        private float _airSwipeAt;
        private float _apeAcrossAt;
        private float _apeBAt;
        private float _apeC;
        private float _apeClimbPulse;
        private float _apeCoilAt;
        private float _apeCornerAt;
        private float _apeFlightCap;
        private int _apeGrabKind;
        private float _apeGroundAt;
        private Vector3[] _apeHold = new Vector3[2];
        private bool[] _apeHomeOk = new bool[2];
        private Vector3[] _apeHomeW = new Vector3[2];
        private float _apeHurtSeen;
        private int _apeJumpSeen;
        private int _apeKind;
        private int _apeKindSide;
        private float _apeLandedAt;
        private float _apeLastHit;
        private Vector3 _apeLastWallN;
        private float _apeLensK;
        private float _apeLungeAt;
        private int _apeMain;
        private bool[] _apeNear = new bool[2];
        private float _apeNearAt;
        private float _apeOntoAt;
        private float _apePerchRoar;
        private int _apePlough;
        private float _apePloughSx;
        private float _apeReachT;
        private Vector3[] _apeRoots = new Vector3[4];
        private int _apeSearchFrame;
        private float _apeSmashT;
        private float _apeTalkAt;
        private string _apeTalkFace;
        private float _apeTopAt;
        private float _apeTopFor;
        private float _apeTrkUntil;
        private float _apeWallSeen;
        private Dictionary<Transform, Vector3> _arCarAt = new Dictionary<Transform, Vector3>();
        private float _arCarHitAt;
        private float _arEndAt;
        private float _arLandSeen;
        private float _bhLipAt;
        private float _bhLipEnd;
        private float _blowStopAt;
        private SwingBeastRig.Move _bm;
        private float _bmAt;
        private float _bmComboUntil;
        private float _bmFlinchSide;
        private float _bmHurt;
        private float _bmLaunchAt;
        private float _bmOffAt;
        private float _bmPressAt;
        private float _bufA;
        private float _bufB;
        private float _bufRT;
        private float _bufX;
        private int _bwDrawnN;
        private float _bwKickAt;
        private List<Collider> _bwPolesOff = new List<Collider>();
        private float _bwSayAt;
        private float _bwScrapeSeen;
        private float _bwStagUntil;
        private float _cAt;
        private float _cBufAt;
        private float _cLaunchAt;
        private float _cSide;
        private float _camK;
        private float _catFlinchAt;
        private float _catHurtSeen;
        private float _charging;
        private float _clear;
        private float _clingAt;
        private float _clingHold;
        private float _clutchAt;
        private float _cmvAt;
        private Vector3 _cmvFwd;
        private int _combo;
        private float _comboAt;
        private float _crashAt;
        private float _criedAt;
        private float _diveSaid;
        private float _drSlowUntil;
        private float _dropAt;
        private float _eHurtSeen;
        private float _eLeapAt;
        private float _eN;
        private float _elA;
        private float _elB;
        private float _elCall;
        private float _elComboTo;
        private float _elFaceYaw;
        private float _elHurtSeen;
        private float _elLastStrike;
        private float _elLegsAt;
        private float _elLiftAt;
        private float _elRt;
        private float _elSetAt;
        private float _elSide;
        private int _elStompLeg;
        private float _elStrikeAt;
        private float _elX;
        private float _faceSince;
        private float _feBurst;
        private float _feGroundAt;
        private int _feJump;
        private int _feLook;
        private float _fsAt;
        private float _fsDown;
        private float _fsUp;
        private float _grabAt;
        private float _heldSide;
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private int _highlight;
        private float _hurtSeen;
        private float _landAt;
        private Vector3 _leapLastN;
        private float _lensSayAt;
        private float _ltDownReal;
        private float _mAirAt;
        private float _mDeepUntil;
        private float _mInAt;
        private float _mPlAt;
        private float _mPlBedAt;
        private float _mPlHoldAt;
        private float _mPlHoldT;
        private float _mRiseUntil;
        private Quaternion _mRot;
        private Quaternion _mgAnimRot;
        private float _mgB;
        private float[] _mgGill = new float[5];
        private float[] _mgGillV = new float[5];
        private float _mgHurtSeen;
        private float _mgInAt;
        private float _mgLandAt;
        private float[] _mgPecA = new float[2];
        private float[] _mgPecAV = new float[2];
        private float[] _mgPecD = new float[2];
        private float[] _mgPecDV = new float[2];
        private float[] _mgPecS = new float[2];
        private float[] _mgPecSV = new float[2];
        private float _mgReactSide;
        private float _mgReactT0;
        private float _mgThrust;
        private float _mgWave;
        private float _mgWet;
        private float _mgX;
        private float _missAt;
        private float _noRoomAt;
        private Plume[] _plumes = new Plume[64];
        private int _poseFrame;
        private float _pounceAt;
        private float _pvAt;
        private float _rakeNext;
        private float _reactAt;
        private float _reactSide;
        private float _rmAt;
        private Vector3 _rmDir;
        private float _rmLockUntil;
        private SwingAsk[] _row = new SwingAsk[16];
        private readonly Dictionary<int, float> _smBrokeAt = new Dictionary<int, float>();
        private float _smKerbSaid;
        private readonly Dictionary<int, float> _smKnockAt = new Dictionary<int, float>();
        private float _smPostAt;
        private float _smSaidAt;
        private Vector3 _snAim;
        private float _snRootAt;
        private float _spinAt;
        private Vector3 _spinAxis;
        private float _spinDur;
        private float _strikeAt;
        private Dictionary<object, float> _struck = new Dictionary<object, float>();
        private float _stumbleUntil;
        private float _swallowT;
        private float _swoopEnd;
        private float _tailAt;
        private float _tailSide;
        private float _tnAt;
        private float _tnPvAt;
        private float _tnPvEnd;
        private float _toAt;
        private float _wallLandedAt;
        private float _wallLetGoAt;
        private int _wheelUpFrame;
        private int _wildLateFrame;
        private float _wpAt;
        private float _wpFor;

        public sealed partial class SeaMega
        {
            /// How deep its back is under the surface.
            public float BackDepth => Top(_p) - (_p.y + Back * _S);
            /// How much of its bar is filled (0 to 1), as the tower ape's.
            public float Harm01 => HarmMost > 0f ? Mathf.Clamp01(_harm / HarmMost) : 0f;
            // The fins' attack is held to -10..RiseMost degrees, the same either way.
            private const float RiseMost = 10f;
            /// The sea's surface over its middle.
            public Vector3 TopPoint => new Vector3(_p.x, Top(_p), _p.z);
            /// Up where he can hit it: in the air, or its back so near the surface that it leaves
            /// the surface wake (Wake's depth under BwFat).
            public bool Up => !_dead && (mode == Mode.Air || BackDepth < BwFat);
            // Its back over its middle, in sizes: the swim keeps the middle at least 0.62 sizes
            // under the surface (SwimTo), so the back stays in the water.
            private const float Back = 0.62f;
            public float _H;
            public float _L;
            public float _S;
            public float _arch;
            public float _archV;
            public bool _atHim;
            public bool _beaten;
            public float _bend;
            public float _bendV;
            public float _biteT = -1f;
            public Vector3 _bloodAt;
            public bool _bloodOn;
            public Vector4 _bloodSet;
            public float _bloodT;
            public Material _bodyMat;
            public float _breachAt;
            public float _dRoll;
            public float _dRollV;
            public float _deadRoll;
            public float _deadT;
            public Vector3 _dp;
            public float _flinchSide;
            public float _flinchT = -1f;
            public float[] _gill = new float[5];
            public SwingGoreBody _gore;
            public float _harm;
            public float _harmAny;
            public float _harmHis;
            public float _head;
            public float _headV;
            public float _jaw;
            public Material _jawMat;
            public Mesh _jawMesh;
            public float _jawOut;
            public float _jawV;
            public SwingContact.Part[] _jaws;
            public MaterialPropertyBlock _jmpb = new MaterialPropertyBlock();
            public float _modeT;
            public float _now;
            public bool _outYet;
            public Vector3 _p;
            public float[] _pa = new float[2];
            public float[] _pd = new float[2];
            public float _ph;
            public float _pitchRate;
            public float _pourFor = -1f;
            public float _pourRoarAt;
            public float[] _ps = new float[2];
            public bool _ridden;
            public float _rideAt;
            public float _rollAmp;
            public float _rollSide;
            public float _rollT = -1f;
            public Quaternion _rot;
            public float _s;
            public Vector4 _shadowSet;
            public float _shakeK;
            public float _speed;
            public float _swim;
            public float _swimV;
            public float _thrashAt;
            public float _upper;
            public float _upperV;
            public Vector3 _v;
            public float _vis;
            public float _vy;
            public float _wave;
            public float _yaw;
            public float _yawRate;
            public SwingApexGiant.SeaMega.Mode mode;
        }

        private sealed partial class BeastBody
        {
            public WallLeapInfo WallLeapNow;
            public SwingBeast _b;
            public bool _bear;
            public Vector3 _faceAt;
            public float _faceCyc;
            public int _faceFrame;
            public Vector3 _faceN;
            public float _faceOut;
            public float _faceOutV;
            public float _faceYV;
            public float _fsBase;
            public Vector3 _fsC;
            public float _fsHi;
            public float _fsLo;
            public Vector3 _fsN;
            public float _fsTop;
            public float _h;
            public float _haul;
            public float _len;
            public bool _onFace;
            public float _onFaceAt;
            public bool _over;
            public float _overAir;
            public float _overAt;
            public bool _rearSaid;
            public float _rfAt;
            public Collider _rfC;
            public bool _rfOk;
            public SkinnedMeshRenderer _smr;
        }

        private sealed partial class HoldSearch
        {
            public Vector3 ahead;
            public Ray aim;
            public bool any;
            public bool anyFar;
            public ApeHoldAt b0;
            public ApeHoldAt bFar;
            public Vector3 bodyAt;
            public SwingApexGiant giant;
            public Vector3 from;
            public bool fromGround;
            public float gSw;
            public float hang;
            public int mask;
            public float minY;
            public float reach;
            public Vector3 right;
            public Vector3 vel;
            public float vm;
        }

        // ---- Strike windows ----

        /// <summary>The parts of his current body that strike as s.</summary>
        private SwingContact.Part[] Parts(SwingContact.Strikes s) => SwingContact.Of(AirGoreIfMade(), s);

        /// <summary>Both sets of parts as one (either may be null).</summary>
        private static SwingContact.Part[] Both(SwingContact.Part[] a, SwingContact.Part[] b)
        {
            if (a == null || a.Length == 0) return b;
            if (b == null || b.Length == 0) return a;
            var all = new SwingContact.Part[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        private SwingContact.Window Contact(float hit, float lead, float tail, SwingContact.Strikes s, float force, float up,
            float damage, bool lethal, string by, Func<SwingContact.Touch, bool> landed = null, bool his = true)
            => Contact(hit, lead, tail, Parts(s), force, up, damage, lethal, by, landed, his);

        /// <summary>Opens a strike window on parts from lead seconds before hit until tail seconds after it.</summary>
        private SwingContact.Window Contact(float hit, float lead, float tail, SwingContact.Part[] parts, float force, float up,
            float damage, bool lethal, string by, Func<SwingContact.Touch, bool> landed = null, bool his = true)
        {
            Transform root = _rig != null ? _rig.transform : transform;
            var w = SwingContact.Animal(root, parts, Mathf.Max(0f, hit - lead), hit + tail, force, up, damage, by, his,
                landed != null ? t => landed(t) : null);
            if (w != null) w.lethal = lethal;
            return w;
        }

        /// <summary>The flat forward of a heading in degrees.</summary>
        private static Vector3 FwdOf(float yaw) => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        // ---- Members the pieces read off a giant instance ----
        private float _bwThinSaid = -9f;
        private readonly List<Renderer> _takeHide = new List<Renderer>();
        private int _eyeFrame = -9;
        private float _mgPush = 1f;                 // chosen: full strength of the swim-thrust sway
        private float ApeSwingCap => 14f * Mathf.Sqrt(Mathf.Max(1f, ApeScale));   // chosen: swing speed cap, m/s

        /// <summary>A point in the megalodon's own frame (unscaled) placed in the world.</summary>
        private Vector3 MegaAt(Vector3 local) => _mPos + _mRot * (local * MegaScale);

        /// <summary>Scales a skinned body about its feet while he grows or shrinks, and puts it
        /// back as it was on Drop.</summary>
        private sealed class Baker
        {
            private Transform _t;
            private Vector3 _scale, _pos;

            public void Grow(SkinnedMeshRenderer smr, Vector3 feet, float size, bool real)
            {
                if (smr == null) return;
                if (_t != smr.transform) { Drop(); _t = smr.transform; _scale = _t.localScale; _pos = _t.position; }
                float k = Mathf.Max(0.01f, size);
                _t.localScale = _scale * k;
                _t.position = feet + (_pos - feet) * k;
                if (real) { _scale = _t.localScale; _pos = _t.position; }
            }

            public void Drop()
            {
                if (_t == null) return;
                _t.localScale = _scale;
                _t.position = _pos;
                _t = null;
            }
        }

        private sealed partial class BeastBody
        {
            private readonly Baker _bake = new Baker();

            public BeastBody(SwingBeast.Kind kind, Vector3 feet, float yaw)
            {
                _bear = kind == SwingBeast.Kind.Bear;
                float s = Mathf.Clamp(_bear ? BearScale : WolfScale, 1f, 12f);
                // chosen: a bear about 2.2 m long and 1.2 m high, a wolf 1.6 m by 0.9 m, at scale 1
                _len = (_bear ? 2.2f : 1.6f) * s;
                _h = (_bear ? 1.2f : 0.9f) * s;
                _b = SwingBeast.Make(kind, Root, feet, yaw, 9200, s);
                _smr = _b != null && _b.Body != null ? _b.Body.Renderer : null;
            }

            public SwingBeast Beast => _b;
            public bool Bear => _bear;
            private float _fsAt = -9f;
            public override float Height => _h;
            public override float Length => _len;
            public override Vector3 Middle => _b != null ? _b.Middle : Vector3.zero;
        }

        public sealed partial class SeaMega
        {
            private bool _dead;
            private Transform _root;
            private Mesh _body;
            private float _dYaw, _dPitch, _dYawV, _dPitchV;   // drawn heading and pitch, smoothed
            private float _eye, _eyeV;
        }

        // ---- Aiming at marks ----

        /// <summary>His flat facing.</summary>
        private Vector3 OwnWay()
        {
            Vector3 f = _body != null ? _body.Forward : Quaternion.Euler(0f, _motor != null ? _motor.FacingYaw : 0f, 0f) * Vector3.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
        }

        /// <summary>Where a mark is now (a civilian's chest, a car's root, any component's body).</summary>
        private bool MarkAt(Mark kind, object who, out Vector3 at)
        {
            at = Vector3.zero;
            switch (who)
            {
                case SwingBystanders.Civ c: at = c.chest; return c.root != null;
                case SwingTraffic.Car car: if (car.root == null) return false; at = car.root.position + Vector3.up; return true;
                case Component k: if (k == null) return false; at = k.transform.position + Vector3.up; return true;
            }
            return false;
        }

        /// <summary>The best mark in a cone of cone degrees either side of his facing and within
        /// reach: the flat way to it comes out, and it is kept as the strike's mark. lead is how
        /// long the strike takes to land; a mark so near it would be passed by then scores lower.</summary>
        private bool AimAtBest(float cone, float reach, out Vector3 way, float lead)
        {
            Vector3 own = OwnWay();
            way = own;
            if (_rig == null) return false;
            Vector3 bestWay = own;
            Vector3 from = _rig.transform.position;
            float best = float.MaxValue; bool any = false;
            void See(Mark kind, object who)
            {
                if (!MarkAt(kind, who, out Vector3 at)) return;
                Vector3 d = at - from; d.y = 0f;
                float dist = d.magnitude;
                if (dist > reach || dist < 1e-3f) return;
                float ang = Vector3.Angle(own, d);
                if (ang > cone) return;
                float score = dist / Mathf.Max(0.01f, reach) + ang / Mathf.Max(1f, cone) + (dist < lead ? 0.5f : 0f);
                if (score >= best) return;
                best = score; any = true; bestWay = d / dist;
                _stkKind = kind; _stkWho = who; _stkAt = at;
            }
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            for (int i = 0; civs != null && i < civs.Count; i++) if (civs[i] != null) See(Mark.Civ, civs[i]);
            if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
            var opps = _dir != null ? _dir.Opponents : null;
            for (int i = 0; opps != null && i < opps.Count; i++) if (opps[i] != null) See(Mark.Man, opps[i]);
            for (int i = 0; i < SwingActor.All.Count; i++) if (SwingActor.All[i] != null) See(Mark.Actor, SwingActor.All[i]);
            var cars = SwingTraffic.Instance != null ? SwingTraffic.Instance.Cars : null;
            for (int i = 0; cars != null && i < cars.Count; i++) if (cars[i] != null) See(Mark.Car, cars[i]);
            if (SwingRival.Live != null) See(Mark.Rival, SwingRival.Live);
            way = bestWay;
            return any;
        }

        /// <summary>Keeps the mark AimAtBest found (true) or lets it go (false).</summary>
        private void StrikeLatch(bool on)
        {
            _stkHas = on;
            if (!on) { _stkKind = Mark.None; _stkWho = null; }
        }

        /// <summary>Where the kept mark is now; false with none.</summary>
        private bool StrikeTarget(out Vector3 at)
        {
            at = _stkAt;
            if (!_stkHas || _stkWho == null) return false;
            if (!MarkAt(_stkKind, _stkWho, out at)) { at = _stkAt; return false; }
            _stkAt = at;
            return true;
        }

        /// <summary>How a form moves on the stick (the lab tunes each field).</summary>
        public sealed class Pace
        {
            public float cruise;    // m/s at its reference size
            public float burst;     // RT top speed over cruise
            public float accel;     // g
            public float brake;     // g
            public float grip;      // g in a turn
            public float spin;      // degrees a second on the spot
            public float jump;      // apex in body heights
            public float pivot;     // 0..1
            public float burstFor;  // seconds (0: as long as RT is held)
            public float turnR;     // tightest turn radius in lengths
            public float at;        // its reference size, the size its cruise and spin are set at
            public bool holdAir;    // it keeps its air speed off a fall it did not jump into

            public Pace(float cruise, float burst, float accel, float brake, float grip, float spin, float jump,
                float pivot, float burstFor, float turnR, float at, bool holdAir)
            {
                this.cruise = cruise; this.burst = burst; this.accel = accel; this.brake = brake; this.grip = grip;
                this.spin = spin; this.jump = jump; this.pivot = pivot; this.burstFor = burstFor; this.turnR = turnR;
                this.at = at; this.holdAir = holdAir;
            }
        }

        static SwingApexGiant()
        {
            // chosen: every value below, inside the lab's slider ranges; the reference sizes are the menu's default sizes
            Paces = new Dictionary<string, Pace>
            {
                { "CAT",       new Pace(22f, 1.8f, 1.2f, 1.4f, 2.2f, 220f, 1.2f, 0.3f, 3f,  0.35f, 5f, true) },
                { "WOLF",      new Pace(18f, 1.6f, 1.0f, 1.2f, 1.8f, 200f, 0.9f, 0.3f, 4f,  0.4f, 5f, true) },
                { "BEAR",      new Pace(14f, 1.5f, 0.8f, 1.0f, 1.2f, 140f, 0.6f, 0.4f, 3f,  0.5f, 5f, false) },
                { "ELEPHANT",  new Pace(10f, 1.4f, 0.4f, 0.5f, 0.6f, 60f,  0.2f, 0.6f, 4f,  0.8f, 2.6f, false) },
                { "APE",       new Pace(12f, 1.6f, 0.9f, 1.1f, 1.4f, 160f, 1.0f, 0.3f, 3f,  0.4f, 17.5f, false) },
                { "CROCODILE", new Pace(8f,  2.0f, 1.0f, 1.0f, 0.8f, 90f,  0.5f, 0.5f, 1.5f, 0.7f, 5f, false) },
                { "EAGLE",     new Pace(16f, 2.0f, 1.0f, 0.8f, 1.5f, 180f, 0.8f, 0.2f, 2f,  0.5f, 8f, true) },
                { "SNAKE",     new Pace(6f,  1.8f, 0.6f, 0.8f, 1.0f, 90f,  0f,   0.4f, 2f,  0.3f, 24f, false) },
                { "MEGALODON", new Pace(20f, 2.0f, 0.6f, 0.6f, 0.8f, 60f,  0f,   0.5f, 3f,  1f, 2.5f, false) },
            };
            CrocDiveRate = 1.6f;   // the menu's reset value
            // The lab's dials that own a character row start at that row's default (GiantRows' Def).
            CatScale = 5f; SnakeLength = 24f; SharkScale = 2.6f; EagleScale = 8f; CrocScale = 5f;
            MegaCruise = 24f; MegaTop = 46f; MegaTurn = 1f; CatClingFor = 1.4f; WallLeapK = 1f; LeapK = 1f;
            CrocJump = 0.5f; CrocSwim = 6.5f; SnakeClimbK = 1f; ApeClimbK = 1f; Toughness = 4f;
            // "× over the code's / its own": 1 is the code's own (the croc's blows test != 1)
            TurnK = 1f; PivotGrip = 1f; CatClimbK = 1f; ApeReachK = 1f; ApeWindK = 1f; ApeRecoverK = 1f; ApeSwingRate = 1f;
            CrocWindK = CrocRecoverK = SnakeWindK = SnakeRecoverK = EagleWindK = EagleRecoverK = MegaWindK = MegaRecoverK = 1f;
            // the lab's and the code's own worked numbers
            StickRunAt = 0.8f; ApeTopK = 1.05f; ApeArcMost = 85f; ApePowerK = 0.6f; ApeSmallK = 0.2f;
            // the floor the code already holds them to
            TurnAt = 10f; TurnGoFrom = 15f; PivotBrake = 1f; WingQuick = 1f;
            // chosen: inside the lab's ranges, nothing names them
            PivotAt = 135f; TreadSwing = 2f; ApeClimbRate = 6f; ApeSwingTop = 20f; ApeCatchSoft = 0.15f; ApeGripG = 3f;
            ApeThrowSpeed = 25f; StrokePush = 1.5f; StrokeHeave = 3f; TopSpeed = 80f; PullG = 4f;
            // chosen: the chase lens's framing every form falls back to (FrameOf)
            Frames["CAT"] = new Frame { back = 2.2f, upH = 0.9f, upL = 0.1f, ahead = 0.3f, aimH = 0.6f, aimL = 0f, wider = 0f, side = 0f };

            // The shark plan's nine joints in its order (middle, front, head, back, tail, fluke,
            // fin L, fin R, dorsal), in body lengths from his root: +z nose, +x starboard, +y up,
            // so front - back runs along the spine and fin R - fin L across it (AirRagMega).
            // chosen: the spacing along the body
            MegaJointAt = new Vector3[]
            {
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0.01f, 0.18f),
                new Vector3(0f, 0f, 0.38f),
                new Vector3(0f, 0f, -0.18f),
                new Vector3(0f, 0f, -0.34f),
                new Vector3(0f, 0.02f, -0.48f),
                new Vector3(-0.09f, -0.04f, 0.12f),
                new Vector3(0.09f, -0.04f, 0.12f),
                new Vector3(0f, 0.12f, 0.02f),
            };
            // The ape's three blows (0 and 1 one fist each, 2 the hammer), in seconds at ApeT 1.
            // chosen: the hammer winds and recovers longer
            FistWind = new float[] { 0.22f, 0.24f, 0.38f };
            FistStrike = new float[] { 0.12f, 0.12f, 0.16f };
            FistFollow = new float[] { 0.14f, 0.14f, 0.2f };
            FistRecover = new float[] { 0.3f, 0.3f, 0.45f };
            _bwLead = new Dictionary<string, float>();
            _bwLensHits = new RaycastHit[16];   // chosen
            // The three gore beats: tusk hook, the toss (beat 1 throws cars), the head shove.
            ElGores = new SwingElephantRig.Move[] { SwingElephantRig.Move.Hook, SwingElephantRig.Move.Toss, SwingElephantRig.Move.Shove };
            _wallSaid = new HashSet<Wall>();
            // Every beast the settings give camera rows; back, up and wider are the menu's reset
            // values. chosen: at, the reference body length the wide view is scaled by
            Lenses = new Dictionary<string, Lens>
            {
                { "CAT",       new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 8f } },
                { "SNAKE",     new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 24f } },
                { "MEGALODON", new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 18f } },
                { "BEAR",      new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 8f } },
                { "WOLF",      new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 8f } },
                { "ELEPHANT",  new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 10f } },
                { "APE",       new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 18f } },
                { "CROCODILE", new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 10f } },
                { "EAGLE",     new Lens { back = DefCamBack, up = DefCamUp, wider = 0.3f, at = 8f } },
            };
            _forms = new List<Form>();
            // The ragdoll's 15 joints in their own order, as SwingCarry and SwingRigRagdoll map them.
            KMap = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
            // The APEX glow, the same colour the villain's and the rival's palms use.
            Apex = new Color(0.95f, 0.78f, 0.38f);
        }

        /// <summary>One of the ape's two hands on the city: 0 free, 1 reaching, 2 holding.</summary>
        private sealed class ApeHandState
        {
            public int state;
            public Vector3 at, n;          // the hold and its face's normal
            public Vector3 handAt;         // where the hand is while it reaches
            public float open;             // how open the hand is, 0..1
            public bool latched, found;
            public int side;               // 0 left hand, 1 right
            public ApeHoldKind kind;
            public Vector3 gAt, gN1, gN2, gTip;   // the grip: point, surface and over normals, fingertip
            public Vector3 gAvoid, gAvoidAt;     // a spot for the fingers to keep off
        }

        private readonly ApeHandState[] _apeH = { new ApeHandState { side = 0 }, new ApeHandState { side = 1 } };

        /// <summary>The hand he hangs by.</summary>
        private ApeHandState _apeMainHand => _apeH[Mathf.Clamp(_apeMain, 0, 1)];

        /// <summary>A bite window's landing: seizes the civilian or man it touched (true when it took one).</summary>
        private bool GripTake(SwingContact.Touch t)
        {
            if (t == null || (t.Civ == null && t.Man == null)) return false;
            Vector3 way = t.vel.sqrMagnitude > 1e-4f ? t.vel.normalized : OwnWay();
            Vector3 flat = way; flat.y = 0f;
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : OwnWay();
            return Take(t.Civ, t.Man, t.at, way, flat);
        }

        /// <summary>A kick to the lens's field of view in degrees (less than 0 narrows it), kept
        /// within 12 degrees either way.</summary>
        private void Kick(float deg) { _kick = Mathf.Clamp(_kick + deg, -12f, 12f); }

        private void FovKick(float deg) => Kick(deg);

        // ---- Body-world bookkeeping ----
        private const float BodyLens = 0.25f;       // chosen: how far the forward sweep's low end rides up, clearing kerbs
        private float _bwImpactAt = -9f;
        private float _bwJoltAt = -9f;
        private readonly Dictionary<SwingGoreBody, float> _bwBodyAt = new Dictionary<SwingGoreBody, float>();

        private sealed partial class ApeBody
        {
            /// <summary>True while he beats his chest.</summary>
            public bool Beating => Time.time < _beatUntil;

            /// <summary>A jolt of pain: full flinch, to the other side from the last.</summary>
            public void Flinch() { _flinch = 1f; _flinchSide = -_flinchSide; }

            /// <summary>Where hand i (0 left, 1 right) is.</summary>
            public Vector3 Hand(int i) => _p != null ? _p.HandPos(i) : Vector3.zero;
        }

        private sealed partial class HoldSearch
        {
            public int side;    // which hand searches: 0 left, 1 right
        }

        // ---- The body against the world (SwingBodyWorld) ----
        private readonly SwingBodyWorld.Pose _bwPose = new SwingBodyWorld.Pose();
        private readonly List<SwingBodyWorld.Cap> _bwCaps = new List<SwingBodyWorld.Cap>();
        private readonly SwingBodyWorld.Near _bwNear = new SwingBodyWorld.Near();
        private readonly SwingBodyWorld.Near _bwNearStep = new SwingBodyWorld.Near();
        private readonly List<Collider> _smSeen = new List<Collider>();
        private readonly List<Collider> _smOff = new List<Collider>();

        /// A thing small next to his body: he goes through it (breaking or knocking it) instead of
        /// being stopped.
        private bool PassesSmall(Collider c)
        {
            if (c == null || BwSmallS <= 0f || _body == null) return false;
            var size = c.bounds.size;
            return size.magnitude < 0.6f * Mathf.Max(1f, _body.Length) && size.y < Mathf.Max(0.5f, BwStep) * 2f;
        }

        /// SwingBodyWorld's small test: a small thing is kept for BwSmallFixed to break and his own
        /// capsule stops colliding with it.
        private bool SmallToBody(Collider c)
        {
            if (!PassesSmall(c)) return false;
            if (!_smSeen.Contains(c)) _smSeen.Add(c);
            if (_bwHisCap != null && !_smOff.Contains(c))
            {
                Physics.IgnoreCollision(_bwHisCap, c, true);
                _smOff.Add(c);
            }
            return true;
        }

        /// Out of the giant phase his capsule collides with the small things again.
        private void BwSmallOff(bool giant)
        {
            for (int i = _smOff.Count - 1; i >= 0; i--)
            {
                var c = _smOff[i];
                if (giant && c != null && c.enabled && PassesSmall(c)) continue;
                if (c != null && _bwHisCap != null) Physics.IgnoreCollision(_bwHisCap, c, false);
                _smOff.RemoveAt(i);
            }
        }

        // ---- The sea's megalodon: what the story reads and drives ----
        public sealed partial class SeaMega
        {
            public Func<Vector3?> him;
            public Func<Vector3> himVel;
            public Action<float, bool> onHurt;   // (how hard, whether by him)
            private string _beatenBy;
            private MegaSkin _skin;
            private float _showUntil = -1f;
            private Vector3[] _route;
            private float _routeStep, _depth;

            public Transform Root => _root;
            public float Length => _L;
            public Vector3 Middle => _p;
            public Vector3 Head => _p + FwdOf(_yaw) * (0.5f * _L);
            public bool Ridden => _ridden;
            public bool Dead => _dead;
            public bool Beaten => _beaten;
            public string BeatenBy => _beatenBy ?? "";
            /// How far its mouth is under the sea's surface.
            public float MouthUnder => Mathf.Max(0f, SwingOpenSea.SeaLevel - Head.y);
            /// Dead and long enough down that it has gone to the bottom.
            public bool Sunk => _dead && _deadT > 6f;   // chosen: six seconds of sinking

            /// A megalodon on the route (points step metres apart), along metres in, depth under
            /// the surface; at entry if given, heading fwd.
            public static SeaMega Make(Transform set, Vector3[] route, float step, float along, float depth, Vector3? entry, Vector3 fwd)
            {
                if (route == null || route.Length == 0 || step <= 0f) return null;
                var m = new SeaMega();
                m._route = route;
                m._routeStep = step;
                m._s = along;
                m._depth = depth;
                m._S = Size;
                m._L = 7.15f * Size;       // the megalodon's mesh is 7.15 long (his megalodon form's length)
                m._H = BwFat * Size;       // and as high as his form's (Height)
                m._root = new GameObject("The man's megalodon (THE SEA)").transform;
                if (set != null) m._root.SetParent(set, true);
                // Its look is the megalodons' own, built once from the shark's; its skin a copy of
                // that mesh (as the take's drawer keeps).
                if (SwingApexMegalodons.Look(out m._body, out m._jawMesh, out m._bodyMat, out m._jawMat))
                    m._skin = new MegaSkin(m._body);
                m.MakeGore();
                Vector3 at = entry ?? m.PathAt(along);
                at.y = SwingOpenSea.SeaLevel - depth;
                m._p = at;
                fwd.y = 0f;
                m._yaw = fwd.sqrMagnitude > 1e-6f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : 0f;
                m._dYaw = m._yaw;
                m._root.position = at;
                m._root.rotation = Quaternion.Euler(0f, m._yaw, 0f);
                m._now = Time.time;
                m.Go(Mode.Cruise);
                return m;
            }

            /// The point along metres along its route (a loop).
            private Vector3 PathAt(float along)
            {
                int n = _route.Length;
                float u = Mathf.Repeat(along / _routeStep, n);
                int i = Mathf.FloorToInt(u) % n;
                return Vector3.Lerp(_route[i], _route[(i + 1) % n], u - Mathf.Floor(u));
            }

            /// The route point ahead metres in front of how far it has come; it moves on along the
            /// route as it closes on that point.
            private Vector3 Carrot(float ahead)
            {
                Vector3 at = PathAt(_s);
                at.y = _p.y;
                if ((at - _p).sqrMagnitude < ahead * ahead) _s += Mathf.Max(0f, _speed) * Time.deltaTime + 0.5f;
                return PathAt(_s + ahead);
            }

            private static int SeaMask => _it != null ? _it.EnvMask : -5;

            /// The sea's surface over p.
            private static float Top(Vector3 p) => SwingOpenSea.SeaLevel;

            /// The sea floor under p: the first thing down from the surface, or 40 m down.
            private static float Bed(Vector3 p)
            {
                var from = new Vector3(p.x, SwingOpenSea.SeaLevel, p.z);
                if (Physics.Raycast(from, Vector3.down, out RaycastHit h, 40f, SeaMask, QueryTriggerInteraction.Ignore)) return h.point.y;
                return SwingOpenSea.SeaLevel - 40f;   // chosen: open water deep enough for any breach
            }

            /// Whether the ground at p stands above the surface (a shore, a pier, the rocks).
            private static bool Land(Vector3 p)
            {
                var from = new Vector3(p.x, SwingOpenSea.SeaLevel + 60f, p.z);
                return Physics.Raycast(from, Vector3.down, out RaycastHit h, 60f, SeaMask, QueryTriggerInteraction.Ignore);
            }

            /// Smoothstep of x clamped to 0..1.
            private static float Rush = 30f;   // chosen: the speed it gives its all at, near three times its cruise

            private static float S01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

            private void Go(Mode m)
            {
                mode = m;
                _modeT = 0f;
            }

            /// Shows itself near the surface for secs seconds, then cruises on.
            public void Show(float secs)
            {
                Go(Mode.Show);
                _showUntil = Time.time + secs;
            }

            /// Breaches at him now, or ahead if he is nowhere.
            public void Bring()
            {
                if (_dead) return;
                Vector3? h = him != null ? him() : null;
                Launch(h ?? _p + FwdOf(_yaw) * 30f, 0.35f * _L, h.HasValue);
            }

            /// Fills its bar, so the next step beats it.
            public void FillHarm()
            {
                _harm = HarmMost;
            }

            public void Die()
            {
                if (_dead) return;
                _dead = true;
                _deadT = 0f;
                _ridden = false;
                Go(Mode.Dead);
            }

            public void Dispose()
            {
                ShadowOff();
                BloodOff();
                if (_gore != null) _gore.Dispose();
                _gore = null;
                if (_skin != null && _skin.mesh != null) UnityEngine.Object.Destroy(_skin.mesh);
                _skin = null;
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                _root = null;
                _dead = true;
            }

            /// One step of its life: the mode's motion, the bar, the pose, the wake and the draw.
            /// Along its route it takes him running across the water within BaitRange as bait: it
            /// comes up at him and breaches at him (Rise), then turns back to him at the surface,
            /// up, as long as it shows itself at first (Glide), and dives back to its depth (Dive).
            /// With him on it, it swims its way with him (Ridden); when he is off it, it dives.
            public void Step(float dt)
            {
                if (_root == null || dt <= 0f) return;
                _now = Time.time;
                _modeT += dt;
                RideWho();
                switch (mode)
                {
                    case Mode.Dead: StepDead(dt); break;
                    case Mode.Ridden: StepRidden(dt); break;
                    case Mode.Air: StepAir(dt); break;
                    case Mode.Plunge: StepPlunge(dt); break;
                    case Mode.Rise:
                        if (_ridden) { Go(Mode.Ridden); break; }
                        // It keeps on at him while he is over the sea.
                        Vector3? on = him != null ? him() : null;
                        if (!on.HasValue || SwingOcean.IsLand(on.Value.x * U, on.Value.z * U)) { Go(Mode.Dive); break; }
                        Vector3 at = on.Value;
                        SwimTo(at, Rush, UpDepth, 1f, 4f, dt);
                        // Within its own length of him it leaps at him, its jaws open.
                        if (new Vector2(at.x - _p.x, at.z - _p.z).magnitude < _L) Launch(at, 0.35f * _L, true);
                        break;
                    case Mode.Glide:
                        // Out of the plunge it turns back to him at the plunge's own least speed, its
                        // back at the surface.
                        Vector3? back = him != null ? him() : null;
                        SwimTo(back ?? Carrot(2f * _L), 4f, UpDepth, 1f, 2f, dt);
                        if (_modeT > GlideFor) Go(Mode.Dive);
                        break;
                    case Mode.Dive:
                        SwimTo(Carrot(2f * _L), Cruise, _depth, 1f, 2f, dt);
                        if (Top(_p) - _p.y >= _depth - 1f) Go(Mode.Cruise);
                        break;
                    default:
                        if (mode == Mode.Show && _now >= _showUntil) Go(Mode.Cruise);
                        // It keeps along the route; shown, it swims just under the surface.
                        SwimTo(Carrot(2f * _L), Cruise, mode == Mode.Show ? UpDepth : _depth, 1f, 2f, dt);
                        if (Baited(out Vector3 bait))
                        {
                            Go(Mode.Rise);
                            Say("the man's megalodon: he runs across the water " + new Vector2(bait.x - _p.x, bait.z - _p.z).magnitude.ToString("0") + " m off: it comes up at him");
                        }
                        break;
                }
                if (!_dead) StepHarm(dt);
                Pose(dt);
                Wake(dt);
                _root.position = _p;
                _root.rotation = Quaternion.Euler(0f, _yaw, 0f);
                Draw();
            }

            // Shown or up, its middle this far under the surface (its back then leaves the wake).
            private float UpDepth => 0.3f * _H + 1f;
            // Up after a breach for as long as the story first shows it (Show(10)).
            private const float GlideFor = 10f;

            /// He runs across the water (SwingWaterRun) within range of it: the bait that brings it
            /// up at him.
            private bool Baited(out Vector3 at)
            {
                Vector3? h = him != null ? him() : null;
                at = h ?? _p;
                return h.HasValue && !_dead && SwingWaterRun.Running && new Vector2(at.x - _p.x, at.z - _p.z).magnitude < BaitRange;
            }

            /// Whether he rides it: on, it swims its way with him; off, it dives.
            private void RideWho()
            {
                bool on = !_dead && SwingGiantRide.Rides(_root);
                if (on == _ridden) return;
                _ridden = on;
                if (on)
                {
                    _rideAt = _now;
                    _thrashAt = _now + 2.4f;
                    if (mode != Mode.Air && mode != Mode.Plunge) Go(Mode.Ridden);
                    Say("the man's megalodon: he's on it");
                }
                else
                {
                    if (mode == Mode.Ridden) Go(Mode.Dive);
                    Say("the man's megalodon: he's off it");
                }
            }
        }

        public sealed partial class TowerApe
        {
            public float eagleBornAt = 2.5f;   // chosen: seconds into the fall off the crown when the eagle is born

            /// Sets it on the roof's edge at perch, facing along the edge, for the shot of the eagles.
            public void HostToRoof(Vector3 perch, Vector3 along)
            {
                mode = Mode.Roof;
                if (_root == null) return;
                _root.position = perch;
                along.y = 0f;
                if (along.sqrMagnitude > 1e-6f) _root.rotation = Quaternion.LookRotation(along.normalized, Vector3.up);
            }
        }

        // ---- The giant gorilla's body: the Body calls and his holds on a face ----
        private sealed partial class ApeBody
        {
            private SkinnedMeshRenderer Skin => _p != null && _p.Body != null ? _p.Body.Skin : null;

            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            {
                if (_p == null) return;
                _airFor = air ? _airFor + dt : 0f;
                if (Time.time >= _faceUntil)
                {
                    // With no face set, he turns to where he is going once he is moving.
                    var flat = new Vector3(vel.x, 0f, vel.z);
                    if (flat.sqrMagnitude > 1f) _faceYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                    else _faceYaw = _p.Yaw;
                }
                // Off a face: no hold, so its Drive lets go (back to the ground); in the air its limbs
                // reach for the ground instead of standing on it.
                _p.grip[0] = _p.grip[1] = null;
                _p.heldWall = null;
                _p.airborne = air;
                _p.Drive(at, _faceYaw);
                Pose(dt);
            }

            /// Its asked rear, crouch, pitch and twist eased onto its primate (over 0.14 s, as the
            /// zoo's ape), its fists, hands and look handed on, and the primate stepped: a driven
            /// primate moves only when its driver steps it, as the zoo's ape is (Drive, then Step).
            private void Pose(float dt)
            {
                if (_p == null || !(dt > 0f)) return;
                _rear = Mathf.SmoothDamp(_rear, _rearTo, ref _rearV, 0.14f, float.PositiveInfinity, dt);
                _crouch = Mathf.SmoothDamp(_crouch, Mathf.Max(_crouchTo, _squash), ref _crouchV, 0.14f, float.PositiveInfinity, dt);
                _squash = Mathf.MoveTowards(_squash, 0f, dt / 0.14f);
                _pitchA = Mathf.SmoothDamp(_pitchA, _pitchTo, ref _pitchAV, 0.14f, float.PositiveInfinity, dt);
                _twist = Mathf.SmoothDamp(_twist, _twistTo, ref _twistV, 0.14f, float.PositiveInfinity, dt);
                _p.rear = _rear; _p.crouch = _crouch; _p.pitch = _pitchA; _p.twist = _twist;
                _p.fist[0] = _fl; _p.fist[1] = _fr;
                _p.open[0] = _openL; _p.open[1] = _openR;
                _p.LookAt(_look);
                _p.Step(dt, false);
            }

            public override void Face(float yaw)
            {
                _faceYaw = yaw;
                _faceUntil = Time.time + 0.1f;
            }

            public override void Grow(float size, bool real) { if (_p != null) _bake.Grow(Skin, _p.Feet, size, real); }

            /// Move 3 beats his chest; any other move is a fist thrown forward.
            public override void Act(int move)
            {
                if (move == 3)
                {
                    _beatUntil = Time.time + 2f;   // chosen: a two-second chest beat
                    return;
                }
                Squash(0.3f);
            }

            public override void Die(Vector3 from)
            {
                _bake.Drop();
                if (_p == null) return;
                var sm = Skin;
                if (sm != null) sm.forceRenderingOff = false;
                // Killed on a face: its hand keeps the hold it hung by as it falls limp (a dead
                // grip lasts 0.5 to 1.6 s, as SwingPrimate's own), the body let go of the face.
                int m = Mathf.Clamp(_p.heldMain, 0, 1);
                if (!_p.grip[m].HasValue) m = 1 - m;
                if (_p.grip[m].HasValue)
                {
                    _p.deathHold = _p.grip[m]; _p.deathHand = m; _p.deathHoldFor = UnityEngine.Random.Range(0.5f, 1.6f);
                    Debug.Log(string.Format("[SWING] giant · the ape dies on the face: its {0} hand keeps its hold {1:0.0} s", m == 0 ? "left" : "right", _p.deathHoldFor));
                    _p.grip[0] = _p.grip[1] = null; _p.heldWall = null;
                    _p.Drive(_p.Feet);
                }
                _p.Undrive();
                Vector3 o = Away(_p.Feet, from);
                if (_p.Body != null) _p.Body.Die(o * 3f + Vector3.up, false, o);
            }

            public override void Gone(bool now)
            {
                _bake.Drop();
                if (_p == null) return;
                if (now) UnityEngine.Object.Destroy(_p.root.gameObject);
                else SwingUnseen.PutAway(_p.root.gameObject, null);
            }

            /// On a face: feet where they stand, hands on holds a and b (null = off it) with their
            /// faces' normals, lead the hand it hangs by, share the weight the other hand takes, face
            /// the wall it braces on (null: hung free), tuck how far its legs draw up (the street near,
            /// a haul over a top). Its primate holds on by them: a hold in either hand is its Drive's
            /// hang (Act.Hang), the wall its on-wall pose and climb wave.
            public void Held(Vector3 feet, Vector3? a, Vector3? b, Vector3 na, Vector3 nb, int lead, float share,
                Vector3 vel, Vector3? face, float tuck, float dt)
            {
                if (_p == null) return;
                Vector3 n = face ?? na;
                Fists(a, b);
                _p.grip[0] = a; _p.grip[1] = b;
                if (_p.gripN == null) _p.gripN = new Vector3[2];
                _p.gripN[0] = na; _p.gripN[1] = nb;
                _p.heldMain = lead;
                _p.heldShare = share;
                _p.heldWall = face;
                _p.heldTuck = tuck;
                // The gravity its legs hang in: his motor's for his own giant (as his swing's), else the world's.
                _p.heldGravity = _it != null && ReferenceEquals(_it._body, this) && _it._motor != null ? Mathf.Max(5f, _it._motor.gravity) : G;
                Vector3 into = -(lead == 0 ? na : lead == 1 ? nb : n);
                into.y = 0f;
                if (into.sqrMagnitude < 1e-6f) { into = -n; into.y = 0f; }
                if (into.sqrMagnitude > 1e-6f) Face(Mathf.Atan2(into.x, into.z) * Mathf.Rad2Deg);
                // Hands that carry his weight pull him in.
                Crouch(0.3f * Mathf.Clamp01(share));
                _p.Drive(feet, _faceYaw);
                Pose(dt);
                _airFor = 0f;
            }

            /// Beats his chest for secs seconds.
            public void Beat(float secs)
            {
                _beatUntil = Time.time + Mathf.Max(0f, secs);
                _beatPh = 0f;
            }

            /// Hanging by both hands from at, his chest to the face with normal n.
            public void Hang(Vector3 at, Vector3 n)
            {
                Held(at + Vector3.down * Height, at, at, n, n, 0, 1f, Vector3.zero, n, 0f, 0f);
            }

            /// Kicks off the face with normal n: hands off, turning away from it.
            public void Kick(Vector3 n)
            {
                if (_p == null) return;
                Fists(null, null);
                _p.act = SwingPrimate.Act.Leap;
                n.y = 0f;
                if (n.sqrMagnitude > 1e-6f) Face(Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg);
                Squash(0.5f);
            }
        }

        /// How a form leaps off faces: the leap's strength over the cat's, how long it clings (s)
        /// and how many faces in a chain (0: no limit). Tuned from the animal lab.
        public sealed class WallLeaper
        {
            public float strength = 1f;
            public float cling = 0.25f;
            public int chain;
        }

        /// A hand's path from the shoulder: knots at times t through points p (shoulder-relative),
        /// each with the velocity in and out (auto when not given), walked by Step.
        private sealed class ApeArmPath
        {
            private const int Most = 8;
            public readonly float[] t = new float[Most];
            public readonly Vector3[] p = new Vector3[Most];
            private readonly Vector3[] _vi = new Vector3[Most], _vo = new Vector3[Most];
            private readonly bool[] _auto = new bool[Most];
            public int n;
            public float time;
            public Vector3 at, vel;
            public bool on, hold, drawn, lifted, setDown;
            public float open, set, biasLeft;
            public Vector3 bias;

            public float End => n > 0 ? t[n - 1] : 0f;
            public bool Done => time >= End;

            /// A fresh path from at, moving at vel.
            public void Start(Vector3 from, Vector3 v)
            {
                n = 0;
                time = 0f;
                on = true;
                hold = false;
                setDown = false;
                set = 0f;
                Knot(0f, from, v, v);
                at = from;
                vel = v;
            }

            public void Knot(float when, Vector3 point)
            {
                if (n >= Most) return;
                t[n] = when;
                n++;
                Move(n - 1, point);
            }

            public void Knot(float when, Vector3 point, Vector3 vIn, Vector3 vOut)
            {
                if (n >= Most) return;
                t[n] = when;
                n++;
                Move(n - 1, point, vIn, vOut);
            }

            /// Moves knot k to point, its velocities worked out from its neighbours.
            public void Move(int k, Vector3 point)
            {
                if (k < 0 || k >= n) return;
                p[k] = point;
                _auto[k] = true;
            }

            public void Move(int k, Vector3 point, Vector3 vIn, Vector3 vOut)
            {
                if (k < 0 || k >= n) return;
                p[k] = point;
                _vi[k] = vIn;
                _vo[k] = vOut;
                _auto[k] = false;
            }

            private Vector3 VelAt(int k, bool outgoing)
            {
                if (!_auto[k]) return outgoing ? _vo[k] : _vi[k];
                // The first and last knots of an auto path rest; inner ones take the chord.
                if (k == 0 || k == n - 1) return Vector3.zero;
                float span = t[k + 1] - t[k - 1];
                return span > 1e-5f ? (p[k + 1] - p[k - 1]) / span : Vector3.zero;
            }

            /// Walks the path by dt: at and vel from the cubic between the knots either side.
            public void Step(float dt)
            {
                time += dt;
                if (n == 0) return;
                if (n == 1 || time <= t[0]) { at = p[0]; vel = VelAt(0, true); return; }
                if (time >= End) { at = p[n - 1]; vel = Vector3.zero; return; }
                int k = 0;
                while (k < n - 2 && time > t[k + 1]) k++;
                float h = Mathf.Max(1e-5f, t[k + 1] - t[k]);
                float u = Mathf.Clamp01((time - t[k]) / h);
                Vector3 p0 = p[k], p1 = p[k + 1], m0 = VelAt(k, true) * h, m1 = VelAt(k + 1, false) * h;
                float u2 = u * u, u3 = u2 * u;
                at = (2f * u3 - 3f * u2 + 1f) * p0 + (u3 - 2f * u2 + u) * m0 + (-2f * u3 + 3f * u2) * p1 + (u3 - u2) * m1;
                vel = ((6f * u2 - 6f * u) * p0 + (3f * u2 - 4f * u + 1f) * m0 + (-6f * u2 + 6f * u) * p1 + (3f * u2 - 2f * u) * m1) / h;
            }
        }

        private readonly ApeArmPath[] _apeArm = { new ApeArmPath(), new ApeArmPath() };

        /// The megalodon's own copy of its mesh, posed each frame: head turn, jaw, eyes, gills
        /// and fins. The pose is kept; nothing is deformed on screen.
        public sealed class MegaSkin
        {
            public readonly Mesh mesh;
            public float head, jaw, eye;
            public readonly float[] gill = new float[5], pd = new float[2], pa = new float[2], ps = new float[2];

            public MegaSkin(Mesh src)
            {
                mesh = src != null ? UnityEngine.Object.Instantiate(src) : null;
            }

            public bool Ok => mesh != null;

            public void Pose(float headK, float jawK, float eyeK, float[] gills, float[] finDown, float[] finAcross, float[] finSpread)
            {
                head = headK;
                jaw = jawK;
                eye = eyeK;
                Copy(gills, gill);
                Copy(finDown, pd);
                Copy(finAcross, pa);
                Copy(finSpread, ps);
            }

            private static void Copy(float[] from, float[] to)
            {
                if (from == null) return;
                Array.Copy(from, to, Mathf.Min(from.Length, to.Length));
            }
        }

        /// A second skinned renderer on the same bones as a source, with some parts left out (the
        /// first-person body without its head).
        public sealed class SkinTwin
        {
            private static readonly int IdMarkAbout = Shader.PropertyToID("_MarkAbout");   // chosen names
            private static readonly int IdMarkScale = Shader.PropertyToID("_MarkScale");
            private GameObject _go;
            private SkinnedMeshRenderer _src;

            public SkinnedMeshRenderer Of { get; private set; }
            public bool Up => Of != null;
            private Func<string, bool> _without;   // the parts the twin leaves out

            public void Make(SkinnedMeshRenderer src, Transform parent, string name, ShadowCastingMode shadows, Func<string, bool> without)
            {
                if (src == null) { Drop(); return; }
                if (Up && ReferenceEquals(_src, src)) return;
                Drop();
                _src = src;
                _without = without;
                _go = new GameObject(name);
                _go.transform.SetParent(parent, false);
                var r = _go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = src.sharedMesh;
                r.sharedMaterials = src.sharedMaterials;
                r.bones = src.bones;
                r.rootBone = src.rootBone;
                r.shadowCastingMode = shadows;
                Of = r;
            }

            /// Follows the source: offset from it, scaled, shown when on.
            public void Pose(Vector3 offset, float scale, bool on)
            {
                if (!Up) return;
                if (_src != null)
                {
                    _go.transform.position = _src.transform.position + offset;
                    _go.transform.rotation = _src.transform.rotation;
                }
                _go.transform.localScale = Vector3.one * scale;
                Of.enabled = on;
            }

            public void Drop()
            {
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null;
                _src = null;
                Of = null;
            }

            /// Wound marks drawn on a body being scaled by s about a point stay where they were cut.
            public static void ScaleMarks(MaterialPropertyBlock b, Vector3 about, float s)
            {
                if (b == null) return;
                b.SetVector(IdMarkAbout, about);
                b.SetFloat(IdMarkScale, s);
            }
        }

        /// The megalodon form's body. The giant draws it itself (MegaAt, the drawer); this keeps
        /// where it is, its heading, its size and what it last did.
        private sealed class SharkBody : Body
        {
            private Vector3 _at;
            private float _yaw;
            private float _grow = 1f;
            public int lastMove = -1;
            public float actAt = -9f;
            public bool dead, gone;

            public SharkBody(Vector3 at, float yaw)
            {
                _at = at;
                _yaw = yaw;
            }

            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            {
                _at = at;
                var flat = new Vector3(vel.x, 0f, vel.z);
                if (flat.sqrMagnitude > 1f) _yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            }

            public override void Face(float yaw) { _yaw = yaw; }
            public override void Grow(float size, bool real) { _grow = Mathf.Max(0.01f, size); }
            public override void Act(int move) { lastMove = move; actAt = Time.time; }
            public override void Die(Vector3 from) { dead = true; }
            public override void Gone(bool now) { gone = true; }
            // chosen: the drawn parts run from 2.9 behind to 3.2 ahead of the middle, about 1.2 high
            public override float Height => 1.2f * MegaScale * _grow;
            public override float Length => 6.1f * MegaScale * _grow;
            public override Vector3 Middle => _at;
            public override Vector3 Forward => FwdOf(_yaw);
            public override Vector3 Jaws => _at + Forward * (3f * MegaScale * _grow) + Vector3.down * (0.3f * MegaScale * _grow);
        }

        private readonly List<Dropped> _falls = new List<Dropped>();            // people he let fall, until they land
        private readonly Vector3?[] _apF = new Vector3?[2];                        // where each hand's fist path has it (null: at rest)
        private readonly float[] _apO = new float[2];                              // how open each hand is on its path
        private readonly List<Renderer> _feHeadParts = new List<Renderer>();      // the head's pieces, hidden in first person

        /// How the current form leaps off faces, if it is one that does.
        private WallLeaper LeaperNow => _form != null && WallLeapers.TryGetValue(_form.name, out WallLeaper wl) ? wl : null;

        /// One striking part of the megalodon form: a capsule from a to b (body-local, unscaled) of
        /// radius r, read live from where the shark is; the jaws widen as they gape.
        private SwingContact.Part MegaPart(string name, SwingContact.Edge edge, SharkBody shark, Vector3 a, Vector3 b, float r, bool jaw = false)
        {
            var q = new MegaCapsule { jaw = jaw, giant = this, a = a, b = b, r = r, sb = shark };
            return SwingContact.Custom(name, edge, q.Capsule);
        }

        /// Every blow he has in the air stops counting: the contact windows of his body close.
        private void DropStrikes()
        {
            if (_root != null) SwingContact.CloseAll(_root);
        }

        /// He stumbles: how hard (0..1) and the way he goes.
        public static event Action<float, Vector3> Stumbled;

        /// The plant with no glide to carry (as the callers that pass Vector3.zero).
        private void ApeBlowPlant(float dt, int pins) => ApeBlowPlant(dt, pins, Vector3.zero);
    
        // ---- Members the pieces call ----

        /// <summary>The first-person eye of a form, as a share of the body's length ahead of and above the head.</summary>
        public struct EyeAt { public float fwd, up; public EyeAt(float fwd, float up) { this.fwd = fwd; this.up = up; } }

        /// <summary>How the chase lens frames a form, in body heights (H) and lens lengths (L).</summary>
        public struct Frame
        {
            public bool fromHim;                 // measured from the man, not the body's middle
            public float back, upH, upL, ahead, aimH, aimL, wider, side;
        }

        private readonly System.Collections.Generic.List<HeldBlow> _held = new System.Collections.Generic.List<HeldBlow>();
        private readonly List<int> _apeNearBoxes = new List<int>();
        private readonly HashSet<int> _apeLampsDown = new HashSet<int>();
        private readonly List<Vector4> _apeRects = new List<Vector4>();
        private readonly List<float> _apeTops = new List<float>();

        private sealed partial class HoldSearch
        {
            public SwingApexGiant owner { get => giant; set => giant = value; }
            public long t0;
            public void Consider(Vector3 at, Vector3 n, ApeHoldKind kind, int id) => Weigh(at, n, kind, id);
            public bool FaceAt(float t, out RaycastHit hit, ref FaceLine line) => ProbeFace(t, out hit, ref line);
            /// <summary>The search has spent its 4 ms.</summary>
            public bool Over() => giant.ApeSearchOver(t0);
        }

        /// <summary>The gore body built for body b (null when none is made for it).</summary>
        private SwingGoreBody GoreOf(Body b)
        {
            if (b == null) return null;
            if (ReferenceEquals(b, _body)) return AirGoreIfMade();
            switch (b)
            {
                case EagleBody eb: return eb.Rig != null ? eb.Rig.gore : null;
                case CrocBody cb: return cb.Rig != null ? cb.Rig.body : null;
                default: return null;
            }
        }

        /// <summary>Sends him off a face with velocity v, away from n, from the point 'from'.</summary>
        private void LeapLaunch(Vector3 v, Vector3 n, Vector3 from, float spin)
        {
            if (_rb == null) return;
            _rb.linearVelocity = v;
            _leaping = true;
            _leapAt = Time.time;
            _cling = false;
            _clingN = n; _clingP = from;
            _wrYawOff += spin;
        }

        /// <summary>A leap off the face at p (normal n): speed &lt; 0 takes the form's own leap speed.
        /// True when he went.</summary>
        private bool WallLeap(Vector3 p, Vector3 n, bool prey, bool fromHang, float speed)
        {
            if (_rb == null || _motor == null || n.sqrMagnitude < 1e-6f) return false;
            float g = Mathf.Max(5f, _motor.gravity);
            float sp = speed > 0f ? speed : 14f * LeaperK;
            Vector3 away = FlatV(n).sqrMagnitude > 1e-4f ? FlatV(n).normalized : -OwnWay();
            if (fromHang) { _apeHanging = false; ApeLetGoAll(false, false); }
            LeapLaunch(away * sp + Vector3.up * (0.35f * g), n, p, 0f);
            _leapPounce = prey;
            return true;
        }

        /// <summary>Ends a leap once he is back on the ground.</summary>
        private void WallLeapFixed(float dt)
        {
            if (_leaping && _motor != null && _motor.Grounded && Time.time - _leapAt > 0.1f)
            { _leaping = false; _leapPounce = false; _pouncing = false; WallLanded(false); }
        }

        /// <summary>The cat's turn on the spot: eased 0..1 with a quick start and a soft stop.</summary>
        private static float CatSpinCurve(float u)
        {
            u = Mathf.Clamp01(u);
            return 1f - (1f - u) * (1f - u) * (1f - u);
        }

        /// <summary>Feels ahead of the snout this physics step: _noseHit is how hard it ran into something (0..1).</summary>
        private void NoseFixed()
        {
            if (_body == null || _rb == null) return;
            Vector3 v = FlatV(_rb.linearVelocity);
            float sp = v.magnitude;
            if (sp < 1f) return;
            float reach = 0.1f * _body.Length + sp * Time.fixedDeltaTime;
            if (Physics.Raycast(_body.Jaws, v / sp, out RaycastHit hit, reach, EnvMask, QueryTriggerInteraction.Ignore)
                && !PassesSmall(hit.collider))
                _noseHit = Mathf.Clamp01(sp / 12f * -Vector3.Dot(hit.normal, v / sp));
        }

        /// <summary>A hard nose hit stumbles a four-footed form.</summary>
        private void QuadStumbleStep(float hit)
        {
            if (hit < 0.5f || Time.time < _stumbleUntil) return;
            _stumbleUntil = Time.time + 0.4f + 0.6f * hit;   // chosen: up to a second on the heels
            Shake(0.3f * hit);
        }

        /// <summary>The step's leftovers for a four-footed form: the nose hit is spent.</summary>
        private void QuadLeft() { _noseHit = 0f; }

        /// <summary>Where the strike's mark (AimAtBest) stands now (false when it has none or it is gone).</summary>
        private bool AimedAt(out Vector3 at) => MarkAt(_stkKind, _stkWho, out at);

        /// <summary>The croc at rest turns to face the lens's way.</summary>
        private void PivotFace()
        {
            if (_rb == null || _body == null || !TurnCan()) return;
            Camera cm = UnityEngine.Camera.main;
            if (cm == null) return;
            Vector3 want = FlatV(cm.transform.forward);
            if (want.sqrMagnitude < 1e-4f) return;
            float d = Mathf.DeltaAngle(YawOf(_body.Forward), YawOf(want));
            if (Mathf.Abs(d) > 25f) _rb.MoveRotation(Quaternion.Euler(0f, _rb.rotation.eulerAngles.y + Mathf.Sign(d) * Mathf.Min(Mathf.Abs(d), 90f * Time.deltaTime), 0f));
        }

        /// <summary>The croc drops into the water at speed fall: a splash and a shake to match.</summary>
        private void CrocInWater(float fall, Vector3 at)
        {
            float k = Mathf.Clamp01(fall / 12f);
            SwingSfx.Scene("splash_big", at, 0.4f + k, 30f);
            Shake(0.2f + 0.6f * k);
        }

        /// <summary>The croc up a low ledge: a face ahead lower than a third of his length lifts him onto it.</summary>
        private void CrocClamber()
        {
            if (_rb == null || _body == null || _motor == null || !_motor.Grounded) return;
            Vector3 f = FlatV(_body.Forward).normalized;
            float L = _body.Length;
            if (!Physics.Raycast(_body.Middle, f, out RaycastHit face, 0.6f * L, EnvMask, QueryTriggerInteraction.Ignore)) return;
            Vector3 over = face.point + f * 0.2f * L + Vector3.up * (0.35f * L);
            if (Physics.Raycast(over, Vector3.down, out RaycastHit top, 0.35f * L, EnvMask, QueryTriggerInteraction.Ignore)
                && top.normal.y > 0.7f && top.point.y > _rb.position.y + 0.05f)
            {
                Vector3 v = _rb.linearVelocity;
                v.y = Mathf.Max(v.y, Mathf.Sqrt(2f * Mathf.Max(5f, _motor.gravity) * (top.point.y - _rb.position.y + 0.1f)));
                _rb.linearVelocity = v;
            }
        }

        /// <summary>The snake on a wall: gravity along the face is held off in proportion to the climb setting.</summary>
        private void SnakeClimbFixed(float dt)
        {
            if (!OnWall || _rb == null || _motor == null) return;
            Vector3 v = _rb.linearVelocity;
            v.y += Mathf.Max(5f, _motor.gravity) * Mathf.Clamp01(GiantSnakeClimb) * dt;
            _rb.linearVelocity = v;
        }

        /// <summary>A wrap's landing: the coils crush a civilian or man they touched.</summary>
        private bool GripCrush(SwingContact.Touch t) => t != null && (t.Civ != null || t.Man != null);

        /// <summary>The snake's crawl: the sound of its coils while it moves.</summary>
        private void SnakeCrawl()
        {
            if (!(_body is SnakeBody) || _rb == null || _phase != Phase.Giant) return;
            float sp = FlatV(_rb.linearVelocity).magnitude;
            if (sp > 1f && Time.time >= _treadAt) { _treadAt = Time.time + 0.5f; SwingSfx.Scene("snake_slither", _body.Middle, Mathf.Clamp01(sp / 10f), 24f); }
        }

        /// <summary>The held blows (Strike) whose time has come land now; those whose body or form changed are dropped.</summary>
        private void StepBlows(float dt)
        {
            float now = Time.time;
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                HeldBlow h = _held[i];
                if (!ReferenceEquals(h.body, _body) || !ReferenceEquals(h.form, _form) || _phase != Phase.Giant) { _held.RemoveAt(i); continue; }
                if (now < h.at) continue;
                _held.RemoveAt(i);
                h.blow();
            }
        }

        private float _quadLensK;
        /// <summary>Before the late pass: nothing carries over but the lens's stumble kick, eased back.</summary>
        private void QuadLateIn() { _quadLensK = Mathf.MoveTowards(_quadLensK, Time.time < _stumbleUntil ? 1f : 0f, Time.unscaledDeltaTime * 3f); }
        /// <summary>After the late pass: the stumble's kick is spent once he stands again.</summary>
        private void QuadLateOut() { if (Time.time >= _stumbleUntil && _quadLensK <= 0f) _noseHit = 0f; }
        /// <summary>The lens widens a little while a four-footed form stumbles (degrees).</summary>
        private float QuadLensFov(float real) => 6f * _quadLensK;   // chosen: six degrees at a full stumble
        /// <summary>The lens kick (Kick) in degrees, easing back to nothing.</summary>
        private float LensKick(float real) { _kick = Mathf.MoveTowards(_kick, 0f, 24f * real); return _kick; }

        /// <summary>The cat's own drive: only while it pounces (true when it drove).</summary>
        private bool CatDrive(float dt) => _form != null && _form.name == "CAT" && _pouncing && _motor != null && !_motor.Grounded;

        /// <summary>The cat climbs too: its slot on the wheel shows the climb.</summary>
        private void CatClimbs(SwingAbilityWheel.Slot[] ss)
        {
            bool cat = _body != null && _form != null && _form.name == "CAT" && _phase == Phase.Giant;
            for (int i = 0; i < ss.Length; i++) if (cat && ss[i].name == SetName) ss[i].climb = true;
        }

        /// <summary>The cat's move ends once its window is over.</summary>
        private void CatStep(float dt)
        {
            if (_form == null || _form.name != "CAT") return;
            if (_pouncing && _motor != null && _motor.Grounded && Time.time - _leapAt > 0.2f) _pouncing = false;
        }

        /// <summary>Under his tread: cars under the feet take a blow in proportion to speed.</summary>
        private void Tread(float speed)
        {
            if (_body == null) return;
            Collider[] under = Physics.OverlapSphere(_body.Middle - Vector3.up * (0.4f * _body.Height), 0.3f * _body.Length);
            for (int i = 0; i < under.Length; i++)
            {
                Rigidbody rb = under[i].attachedRigidbody;
                if (rb == null || rb == _rb) continue;
                rb.AddForce(Vector3.down * (rb.mass * speed), ForceMode.Impulse);
            }
        }

        /// <summary>The push of cars his body is shoving, along their way from him, in newtons.</summary>
        private Vector3 BodyOnCars()
        {
            Vector3 push = Vector3.zero;
            if (_body == null || _rb == null) return push;
            Collider[] near = Physics.OverlapSphere(_body.Middle, 0.4f * _body.Length);
            for (int i = 0; i < near.Length; i++)
            {
                Rigidbody rb = near[i].attachedRigidbody;
                if (rb == null || rb == _rb || rb.isKinematic) continue;
                Vector3 to = FlatV(rb.position - _rb.position);
                if (to.sqrMagnitude < 1e-4f) continue;
                push += to.normalized * (rb.mass * G * 0.8f);   // chosen: a shoved car's tyres grip at 0.8
            }
            return push;
        }

        /// <summary>Keeps the lens out of walls: from the focus to where it wants to stand.</summary>
        private Vector3 BwLens(Vector3 lens, Vector3 focus, Vector3 wanted, float radius, int mask, float realDt)
        {
            Vector3 d = wanted - focus;
            float len = d.magnitude;
            if (len < 1e-4f) return wanted;
            if (Physics.SphereCast(focus, radius, d / len, out RaycastHit hit, len, mask, QueryTriggerInteraction.Ignore))
                return focus + d / len * Mathf.Max(0f, hit.distance);
            return Vector3.Lerp(lens, wanted, 1f - Mathf.Exp(-12f * Mathf.Max(0f, realDt)));
        }

        /// <summary>The shark's jaw against its body: hung from the hinge, swung with the body's wag, opened by jaw degrees.</summary>
        private static Matrix4x4 JawFor(float ph, float swim, float bend, float arch, float wave, float jawDeg, float jawOut, float head, float upper)
        {
            Vector3 hinge = SwingShark.JawHinge;
            float z = hinge.z + 0.28f;
            hinge.x += bend * z * z + Mathf.Sin(ph) * wave * 0.06f;
            hinge.z += 0.3f * Mathf.Clamp01(jawOut);
            return Matrix4x4.TRS(hinge, Quaternion.Euler(jawDeg - upper + arch, head, 0f), Vector3.one);
        }

        public sealed partial class SeaMega
        {
            private Transform[] _pieces;   // the rig's pieces when it is built from SwingSharkBody (none: drawn whole)
            private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

            /// Its body for blows, as his megalodon form's (MegaGore): the shark plan at its
            /// length and weight, its joints on the drawn pose. It takes blows only while it is up
            /// or ridden and alive; a blow fills its bar as the tower ape's do (TowerApe.Gore).
            private void MakeGore()
            {
                float kg = 1100f * _S * _S * _S;
                var g = new SwingGoreBody(SwingBodyPlan.Shark("the man's megalodon", _L, kg), _root, "the man's megalodon", -1f)
                {
                    corpseStays = true,
                    cheap = false
                };
                g.Takes = () => !_dead && (Up || _ridden);
                g.ReadNodes = n =>
                {
                    for (int i = 0; i < n.Length && i < MegaJointAt.Length; i++) n[i] = _dp + _rot * (MegaJointAt[i] * _L);
                };
                g.GroundAt = q => Bed(q);
                g.WaterAt = q => new Vector2(Top(q), float.NaN);
                g.RoundBy = (at, dir, force, his, part, normal) =>
                {
                    Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                    g.MarkRound(at - d * 1.5f, at + d * 1.5f, d, force);
                    Hurt(0.35f * Mathf.Max(0.3f, force), his, d);
                };
                g.StruckBy = (nx, nz, force, up, lethal, at, by, his) =>
                {
                    Hurt(Mathf.Clamp(force / 120f, 0.2f, 3f) + (lethal ? 1f : 0f), his, new Vector3(nx, 0f, nz));
                    return true;
                };
                _gore = g;
            }
        }

        // ---- The ape's hands on holds ----
        private readonly bool[] _apeTrigWas = new bool[2];

        /// <summary>A hand with nothing in it (state 0), the one he does not hang by first; -1 when both are busy.</summary>
        private int ApeFreeHand()
        {
            int other = 1 - Mathf.Clamp(_apeMain, 0, 1);
            if (_apeH[other].state == 0) return other;
            return _apeH[1 - other].state == 0 ? 1 - other : -1;
        }

        /// <summary>Both hands open: holds dropped, no hang.</summary>
        private void ApeLetGoAll(bool kick, bool say)
        {
            for (int i = 0; i < 2; i++) { ApeHandState h = _apeH[i]; h.state = 0; h.found = false; h.latched = false; h.open = 0.6f; }
            bool was = _apeHanging;
            _apeHanging = false;
            if (kick && was && _rb != null) _rb.linearVelocity += _apeLastWallN * (2f * ApeS);   // chosen: a push off the face
            if (say && was) Say("the ape lets go");
        }

        /// <summary>A hold out of reach (past 1.6 hangs from its shoulder) slips from the hand.</summary>
        private void ApeHandsLetGoOf()
        {
            ApeBody ap = Ape;
            if (ap == null || ap.Primate == null) return;
            for (int i = 0; i < 2; i++)
            {
                ApeHandState h = _apeH[i];
                if (h.state == 0 || Vector3.Distance(ap.Primate.SearchShoulder(i), h.at) <= 1.6f * ApeHangLen) continue;
                h.state = 0; h.found = false; h.latched = false;
                if (_apeMain == i && _apeHanging) { int o = 1 - i; if (_apeH[o].state == 2) _apeMain = o; else _apeHanging = false; }
            }
        }

        /// <summary>The giant's triggers are the hands (LT left, RT right, the rows' LEFT HAND and RIGHT
        /// HAND): a press reaches for the best hold, a release lets it go. RT on the ground with no hold
        /// in reach is the row's CHARGE.</summary>
        private void ApeTriggers(float now, bool grounded, bool climbing, Vector3 fwd)
        {
            ApeBody ap = Ape;
            if (ap == null || ap.Primate == null || _input == null) return;
            for (int i = 0; i < 2; i++)
            {
                bool held = i == 0 ? _input.GiantRoarHeld : _input.GiantPounceHeld;
                bool pressed = held && !_apeTrigWas[i], released = !held && _apeTrigWas[i];
                _apeTrigWas[i] = held;
                ApeHandState h = _apeH[i];
                if (released && h.state != 0) { h.state = 0; h.found = false; h.latched = false; if (_apeMain == i) _apeHanging = false; }
                if (!pressed || h.state != 0 || climbing) continue;
                if (ApeFindHold(i, ap.Primate.SearchShoulder(i), ApeAhead(fwd), ApeReach + 0.30f * ApeS, grounded, out ApeHoldAt best))
                {
                    h.state = 1; h.found = true; h.latched = false;
                    h.at = best.at; h.n = best.n; h.kind = best.kind;
                    h.handAt = ap.Primate.HandPos(i); h.open = 1f;
                    Say(string.Format("ape · the {0} hand reaches for a {1} {2:0.0} m from its shoulder", i == 0 ? "left" : "right",
                        best.kind.ToString().ToLowerInvariant(), Vector3.Distance(ap.Primate.SearchShoulder(i), h.at)));
                }
                else if (i == 1 && grounded) ApeChargeStart(now);
            }
        }

        /// <summary>The roar on the ground, with the beat row shown, beats his chest.</summary>
        private void ApeBeatAsked(float now, bool grounded, bool climbing)
        {
            ApeBody ap = Ape;
            if (ap == null || _input == null || !_input.GiantRoarPressed || !grounded || climbing || !_apeBeatRow || ap.Beating) return;
            ap.Beat(1.6f);   // chosen: about two beats
        }

        /// <summary>Reaching hands travel to their holds and open; holding hands close on them.</summary>
        private void ApeHands(float now, float dt, bool grounded)
        {
            float speed = Mathf.Max(1f, 8f * ApeS);   // chosen: a reach crosses the arm in about an eighth of a second
            for (int i = 0; i < 2; i++)
            {
                ApeHandState h = _apeH[i];
                if (h.state == 0) { h.open = Mathf.MoveTowards(h.open, grounded ? 0f : 0.6f, 4f * dt); continue; }
                if (h.state == 1) h.handAt = Vector3.MoveTowards(h.handAt, h.at, speed * dt);
                h.open = Mathf.MoveTowards(h.open, h.state == 2 ? 0f : 1f, 6f * dt);
            }
        }

        /// <summary>A hand that has reached its hold takes it (state 2, holding): he hangs by it.</summary>
        private void ApeAdoptCatch(float now)
        {
            for (int i = 0; i < 2; i++)
            {
                ApeHandState h = _apeH[i];
                if (h.state != 1 || !h.found || ApeCatchEta(h, false) > 0.05f) continue;
                h.state = 2; h.latched = true;
                if (!_apeHanging || _apeMainHand.state != 2 || _apeMain == i)
                {
                    _apeMain = i; _apeHanging = true; _apeHangAt = h.at; _apeLastWallN = h.n; _apeHangSince = now;
                    Say(string.Format("ape · hangs by its {0} hand from a {1} {2:0.0} m up, on a hang of {3:0.0} m", i == 0 ? "left" : "right",
                        h.kind.ToString().ToLowerInvariant(), h.at.y, ApeHangLen));
                }
            }
        }

        /// <summary>Seconds until the hand reaches its hold (0 when it is there).</summary>
        private float ApeCatchEta(ApeHandState h, bool grounded)
        {
            if (h == null || !h.found) return float.PositiveInfinity;
            float speed = Mathf.Max(1f, 8f * ApeS) * (grounded ? 0.7f : 1f);
            return Vector3.Distance(h.handAt, h.at) / speed;
        }

        /// <summary>The grip's frame for a held hand: the point, the face's normal, the top's normal, the fingertips.</summary>
        private void ApeGripFrame(ApeHandState h)
        {
            float s = ApeS;
            h.gAt = h.at;
            h.gN1 = h.n.sqrMagnitude > 1e-6f ? h.n.normalized : Vector3.up;
            h.gN2 = h.kind == ApeHoldKind.Face ? h.gN1 : Vector3.up;   // a ledge or corner is gripped over its top
            h.gTip = h.at + h.gN2 * (0.04f * s) - h.gN1 * (0.06f * s);
            h.gAvoid = h.kind == ApeHoldKind.Corner ? Vector3.Cross(Vector3.up, h.gN1) : Vector3.zero;
            h.gAvoidAt = h.kind == ApeHoldKind.Corner ? h.at : Vector3.zero;
        }

        /// <summary>The grip of hand fi brought up to date while it holds.</summary>
        private void ApeGripOf(int fi)
        {
            ApeHandState h = _apeH[fi];
            if (h.state != 0 && h.found) ApeGripFrame(h);
        }

        /// <summary>The heaviest load in kg a hold of this kind bears; chosen values.</summary>
        private static float ApeHoldTakes(ApeHoldKind kind)
        {
            switch (kind)
            {
                case ApeHoldKind.Lamp: return 3000f;
                case ApeHoldKind.Sign: return 1500f;
                case ApeHoldKind.Tree: return 6000f;
                case ApeHoldKind.Mast: return 20000f;
                case ApeHoldKind.Pole: return 8000f;
                case ApeHoldKind.Clew: return 2000f;
                case ApeHoldKind.Smooth: return 0f;
                default: return 1e7f;   // faces, ledges, corners, a forearm: the building takes anything
            }
        }

        /// <summary>The way he searches ahead: his flat travel when he moves, his facing otherwise.</summary>
        private Vector3 ApeAhead(Vector3 fwd)
        {
            Vector3 v = _rb != null ? FlatV(_rb.linearVelocity) : Vector3.zero;
            return v.sqrMagnitude > 4f ? v.normalized : (FlatV(fwd).sqrMagnitude > 1e-6f ? FlatV(fwd).normalized : OwnWay());
        }

        /// <summary>Hanging: his body swings on the arm, never farther than a hang from the hold.</summary>
        private void ApeHandsFixed(float dt)
        {
            if (!_apeHanging || _rb == null) return;
            ApeHandState h = _apeMainHand;
            if (h.state != 2) { _apeHanging = false; return; }
            _apeHangAt = h.at;
            Vector3 d = _rb.position - h.at;
            float len = d.magnitude, hang = Mathf.Max(0.1f, ApeHangLen);
            if (len <= hang || len < 1e-4f) return;
            Vector3 dir = d / len;
            _rb.position = h.at + dir * hang;
            Vector3 v = _rb.linearVelocity;
            float outV = Vector3.Dot(v, dir);
            if (outV > 0f) _rb.linearVelocity = v - dir * outV;
        }

        // ---- The megalodon's lens ----
        private static Quaternion _megaLensQ = Quaternion.identity;

        /// <summary>The megalodon's eye: behind and above its middle along its heading.</summary>
        private static bool MegaEye(out Vector3 eye)
        {
            eye = Vector3.zero;
            if (_it == null || _it._body == null) return false;
            Body b = _it._body;
            float L = Mathf.Max(1f, b.Length);
            eye = b.Middle - b.Forward * (1.2f * L) + Vector3.up * (0.35f * L);   // chosen: a chase lens a length behind
            return true;
        }

        /// <summary>The megalodon's lens turns after the wanted one, softly.</summary>
        private static Quaternion MegaLens(Quaternion want, float realDt)
        {
            _megaLensQ = Quaternion.Slerp(_megaLensQ, want, 1f - Mathf.Exp(-6f * Mathf.Max(0f, realDt)));
            return _megaLensQ;
        }

        /// <summary>The megalodon's lens widens as it speeds up (up to 8 degrees at its swim speed).</summary>
        private void MegaCamera(float real)
        {
            if (!MegaUp || _rb == null) return;
            CameraFov += 8f * Mathf.Clamp01(_rb.linearVelocity.magnitude / Mathf.Max(1f, MegSwimSpeed));
        }

        /// <summary>For the animal lab: how deep his body sits in a solid (-1 with no giant).</summary>
        internal static float LabDeepest => _it != null && _it._body != null ? _it._bwPose.deepestIn : -1f;
        /// <summary>For the animal lab: the gore body his rag doll runs on.</summary>
        internal static SwingGoreBody LabRag => _it != null ? _it._ar : null;
}
}
