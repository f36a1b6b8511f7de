using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Members of SwingPrimate that the other pieces and callers use.
    public sealed partial class SwingPrimate
    {
        // Gravity used by the leap arcs (m/s²).
        const float Gy = 9.81f;
        // World-unit scale for ragdoll grip plans; chosen 1.
        const float U = 1f;
        // chosen: share of full stance the bound gait and climb wave floor at.
        const float BoundStance = 0.35f;
        // chosen: leg reach factor of the chain (times trunk radius), also a walk-speed factor.
        const float ChainLegK = 0.9f;
        // chosen: stiffness of the trunk chain's first end and the lunge ramp start.
        const float ChainTrunkZ = 0.45f;
        // chosen: gibbon trunk chain length factor.
        const float ChainTrunkK = 1.1f;
        // chosen: degrees the girdle is carried forward (also gaze pitch range).
        const float GirdleFwd = 25f;
        // chosen: most degrees of jaw/gaze extra and most leg acceleration in tricks.
        const float TrickAccMost = 22f;
        // chosen: arm swing degrees per m/s of vertical speed in tricks.
        const float TrickArmK = 4f;
        // chosen: cap on physics substeps per frame.
        const int MaxSubsteps = 8;
        // chosen: base weight of the gorilla back wave, and the stuck-time limit.
        const float GorillaBackBase = 1f;
        // chosen: travel delay of the back wave per stride (s).
        const float BackWaveS = 0.12f;
        // chosen: how far back (degrees) the knuckle roll may go.
        const float KnuckleRollBack = -30f;
        // chosen: local point of the trick pivot, in the body frame.
        static readonly Vector3 TrickMid = new Vector3(0f, 0.1f, 0f);

        public float size = 1f;
        public float PlanSize { get; private set; }
        public bool Gibbon => kind == SwingPrimateBody.Kind.Gibbon;
        public bool Gorilla => kind == SwingPrimateBody.Kind.Gorilla;
        /// <summary>Set while a rider is on this body; a ridden body takes no hits.</summary>
        public bool Ridden;
        /// <summary>Optional leg-capsule query (hip, knee, radius) to world contact; null when unset.</summary>
        public Func<Vector3, Vector3, float, Vector4> LegWorld;

        public SwingPrimateBody.Anatomy a;
        Limb[] _L;
        public Act act;
        SwingGoreBody _gore;
        public SwingMonkeyGym gym;
        Vector3 _P;
        float _yaw;
        Vector3 _anchor;
        public Busy busy;
        bool _driven;
        Quaternion _chestQ = Quaternion.identity;
        Vector3[] _Hp = new Vector3[2];
        SwingSpine _spine;
        public int surf;
        float _iw;
        float _t;
        Vector3[] _S = new Vector3[2];
        Vector3[] _tailP;
        float _runK;
        Quaternion _hipsQ = Quaternion.identity;
        float _th;
        float _sitK;
        SwingPaws _paws;
        Transform[] _b;
        float _lieK;
        float _flex;
        float _clock;
        float _clK;
        int _routeAt;
        float _om;
        Vector3 _C;
        float _phase;
        bool _held;
        int _grip;
        public float[] legCapR = new float[2];
        bool _walking;
        float _len;
        float _h;
        Vector3 _G;
        public Vector3?[] grip = new Vector3?[2];
        float _speed;
        Vector3[] _offL = new Vector3[4];
        float _leapT;
        SwingMonkeyGym.Surf _bar;
        Quaternion _Q = Quaternion.identity;
        public Transform root;
        float _twist;
        float _haulPhi;
        float _climbPh;
        public float fear;
        float _sitWant;
        List<SwingMonkeyGym.Edge> _route = new List<SwingMonkeyGym.Edge>();
        Busy? _pendSit;
        bool _pawsOn;
        float _lieWant;
        Quaternion _headQ = Quaternion.identity;
        Vector3 _P0;
        Vector3 _trkPiv;
        bool _travel;
        float _pace;
        bool _legOn;
        float _clPh;
        float _clAmp;
        float _bob;
        bool _inertPending;
        float _hvK;
        bool _far;
        float _bellyAng;
        AudioSource _voiceSrc;
        int _trk;
        bool[] _pinOn = new bool[4];
        float _ph;
        Vector3[] _nDrawn = new Vector3[4];
        Vector3[] _lgHpV = new Vector3[2];
        Vector3 _leapV;
        Vector3 _lagWant;
        float _hipYawW;
        Vector3[] _dirDrawn = new Vector3[4];
        Vector3 _Pv;
        Vector3 _P1;
        public bool airborne;
        Action _walkThen;
        float _travelTo;
        Action _then;
        float _swingT;
        float _stuckT;
        float _strideHz;
        float _solveDt;
        bool _reaching;
        Vector3[] _lgK = new Vector3[2];
        Vector3[] _lgHpDrawn = new Vector3[2];
        Vector3[] _lgF = new Vector3[2];
        Vector3 _lagR;
        Vector3[] _inertL = new Vector3[4];
        Vector3 _headJ;
        float _h1;
        float _grabAt;
        float _goalYaw;
        float _flexV;
        float _fearWant;
        Vector3 _driveAt;
        float _blinkT;
        public SwingPrimate mother;
        public Vector3? heldWall;
        float _trkW;
        Quaternion _trkR = Quaternion.identity;
        SkinnedMeshRenderer _smr;
        SwingMonkeyGym.Pole _pole;
        float _phV;
        bool _pend;
        Vector3[] _offDir = new Vector3[4];
        Vector3 _neckP;
        float[] _lgTuck = new float[2];
        float _lgOutT;
        Vector3[] _lgHDrawn = new Vector3[2];
        Vector3[] _lgAnDrawn = new Vector3[2];
        float _landB;
        float _jawWant;
        float _inertT;
        Quaternion _inertQ = Quaternion.identity;
        Vector3 _inertP;
        Vector3 _headC;
        Vector3 _hangFwd;
        float _goalPace;
        float _gGo;
        bool _flying;
        Vector3 _face0S;
        float[] _easeT = new float[4];
        Vector3 _drawUp;
        float _clTouchR;
        float _clMidR;
        float _clHz;
        Vector3 _Ph;
        Vector3[] _Kn = new Vector3[2];
        public Vector3[] heldLegWallN = new Vector3[2];
        public float[] heldLegFloor = new float[2];
        float _yawRate;
        float _walkPace;
        float _turnLead;
        Vector3[] _tailV;
        float _stuckBest;
        bool[] _reachOn = new bool[4];
        bool _pendLie;
        float _offHoldFor;
        SwingSpine _neck;
        Vector3[] _lgToe = new Vector3[2];
        Vector3[] _lgSl = new Vector3[2];
        Vector3[] _lgKl = new Vector3[2];
        int[] _lastCyc;
        Vector3 _lagV;
        float _jaw;
        float _hvH;
        float _hvF;
        Vector3 _goal;
        float _gWalk;
        float _dur;
        float _dtWas;
        float _driveYaw;
        float _crouch;
        int _climbTo;
        Quaternion _chestSteadyQ = Quaternion.identity;
        Vector3[] _bendWas = new Vector3[4];   // arms 0 and 1, legs 2 and 3 (IKKept, Leg)
        float _bellyFrom;
        Quaternion _Q1 = Quaternion.identity;
        Quaternion _Q0 = Quaternion.identity;
        public SwingPrimateBody.Kind kind;
        public int heldMain;
        public float headK;
        public Vector3[] gripN;
        public Vector3?[] fist = new Vector3?[2];
        public Vector3? deathHold;
        public float climbLunge;
        float _yawV;
        Vector3 _walkTo;
        string _voiceName;
        float _twistV;
        Vector3[] _trkHu = new Vector3[2];
        Action _travelThen;
        float _tailUp;
        Vector3 _reachTo;
        float _phaseWas;
        float _pendYaw;
        bool _offTurn;
        Quaternion _offQ = Quaternion.identity;
        Vector3 _offP;
        Vector3[] _offN = new Vector3[4];
        Vector3? _look;
        float _lid;
        Vector3[] _lgTl = new Vector3[2];
        Quaternion _lgQWas = Quaternion.identity;
        Vector3[] _lgNl = new Vector3[2];
        Vector3[] _lgKv = new Vector3[2];
        Vector3[] _lgHpSim = new Vector3[2];
        Vector3[] _lgHl = new Vector3[2];
        Vector3[] _lgFv = new Vector3[2];
        Vector3[] _lgAcc = new Vector3[2];
        bool _legAir;
        float _lean;
        float _hYaw;
        float _hPitch;
        bool[] _gripLost = new bool[2];
        float _glanceAt;
        Vector3 _glance;
        float _gaitSound;
        float _gTilt;
        float _gRun;
        float _gMd;
        float _gHipYaw;
        float _gHipRoll;
        float _gChYaw;
        float _gChRoll;
        bool[] _firstStep;
        Vector3 _clHip;
        Vector3 _clCh;
        float _breathAt;
        float _blinkAt;
        public int seed;
        public Vector3[] reachN = new Vector3[2];
        public Transform ragFrame;
        public float heldTuck;
        public float heldPump;
        public Vector3[] heldLegWallP = new Vector3[2];
        public float heldFloor;
        public Vector3[] elbowTo = new Vector3[2];
        public float[] elbowK = new float[2];
        public float deathHoldFor;
        public float climbPhase;
        public float alert;
        bool[] _wasStepping = new bool[4];
        bool[] _wallFootOn = new bool[2];
        Vector3 _velWas;
        bool _two;
        Vector3[] _trkSu = new Vector3[2];
        Quaternion _trkRd = Quaternion.identity;
        float _tailWant;
        float _stepAt;
        bool[] _pinHas = new bool[4];
        bool _lgWall;
        Vector3[] _lgOut = new Vector3[2];
        Vector3[] _lgH = new Vector3[2];
        Vector3[] _lgAirAt = new Vector3[2];
        bool _legSoft;
        int _leapTo;
        float _lastLen;
        float _kSpine;
        Quaternion _inertTrkR = Quaternion.identity;
        float _inertDur;
        Vector3[] _inN = new Vector3[4];
        Vector3[] _inDir = new Vector3[4];
        float _hipYawWV;
        float _haulPhiV;
        float _hangSide;
        int _goalSurf;
        bool _goalLeaps;
        float _gMWas;
        float _gHipFlex;
        float _gD;
        float _gChFlex;
        bool[] _freeTipOn = new bool[4];
        Vector3 _drawUpV;
        float[] _curlDrawn = new float[4];
        float[] _curl2Drawn = new float[4];
        float _creakAt;
        Vector3 _climbOff;
        float _clTw;
        float _clMidFL;
        float _clL;
        float _clF;
        float _calledAt;
        float _ampWant;
        int _airWasF;
        bool _airWas;
        bool _airNow;
        Vector3[] _Ssearch = new Vector3[2];
        Vector3[] _Spre = new Vector3[2];
        Vector4 _Qv;
        Quaternion _Qd = Quaternion.identity;
        Vector3 _Pmid;
        Vector3 _Pd;
        Vector3[] _E = new Vector3[2];
        public bool young;
        public string what;
        public float twist;
        public float rear;
        public Action<SwingPrimate> onDied;
        public bool male;
        public bool knuckles;
        public bool infant;
        public float heldShare;
        public float heldGravity;
        public Vector3?[] footAt = new Vector3?[2];
        public float fearV;
        public int deathHand;
        public float crouch;
        public int coat;
        public bool climbOn;
        public int climbLunge2;
        public float climbLimbPhase;
        public float climbHz;
        public float climbDuty;
        public BlowPose blow = new BlowPose();
        float _turnLeadV;
        float _trkTone;
        float _trkHeadY;
        float _trkHeadP;
        float _trkFlex;
        float _trkCurl;
        float _tailUpV;
        float _tailRate;
        float _swayPh;
        float _sprawlSide;
        float _sitV;
        float _runV;
        Vector3 _rideV;
        Vector3 _rideP;
        float _react;
        float _pullT;
        Vector3[] _pinF = new Vector3[4];
        float _noiseOff;
        float _lieV;
        float _lidV;
        Vector3 _lgWallP;
        Vector3 _lgWallN;
        float _lgRise;
        bool _landed;
        float _jawV;
        float _hvKV;
        Vector3 _heldVs;
        bool _heldRoot;
        bool _heldOnHim;
        int _heldMWas;
        bool _heldFresh;
        Vector3 _heldFace;
        float _hYawV;
        float _hPitchV;
        float _h0;
        float _gGoV;
        float[] _freeTip = new float[4];
        bool[] _easeWorld = new bool[4];
        Vector3[] _easeN = new Vector3[4];
        Vector3[] _easeDir = new Vector3[4];
        Vector3[] _easeAt = new Vector3[4];
        float _clKV;
        bool _chOn;
        float _breathRate;
        float _bobV;
        float _bellyTo;
        public Vector3[] LegWallUsedP = new Vector3[2];
        public Vector3[] LegWallUsedN = new Vector3[2];

        /// <summary>Upper limit (degrees) of the scapula's lift.</summary>
        public const float GirdleUp = 40f; // chosen
        public Action<SwingPrimate> onHurt, onGone;
        System.Random _rnd;

        float Rnd(float lo, float hi)
        {
            if (_rnd == null)
                _rnd = new System.Random(seed);
            return lo + (float)_rnd.NextDouble() * (hi - lo);
        }

        /// <summary>Height the paws stand on at p: the gym's floor under p, else the ground plane.</summary>
        float StandY(Vector3 p)
        {
            return gym != null ? gym.Under(p) : 0f;
        }

        /// <summary>Driven poses take their horizontal place from _driveAt and their yaw from _driveYaw.</summary>
        void Keeper(ref Vector3 o, ref Quaternion q, Vector3 face, float dt)
        {
            o.x = _driveAt.x;
            o.z = _driveAt.z;
            if (!float.IsNaN(_driveYaw))
                q = Quaternion.Euler(0f, _driveYaw, 0f);
        }

        void TrickClear()
        {
            _trk = 0;
            _trkW = 0f;
            _trkR = Quaternion.identity;
            _trkHeadY = _trkHeadP = _trkFlex = _trkCurl = 0f;
        }

        /// <summary>Eases the trick weight in while a trick runs and out after it.</summary>
        void TrickStep(float dt)
        {
            _trkW = Mathf.MoveTowards(_trkW, _trk != 0 ? 1f : 0f, dt / 0.15f);
            if (_trk == 0)
            {
                if (_trkW <= 0f)
                    _trkR = Quaternion.identity;
                return;
            }
            _trkT += dt;
            _trkTurn = 360f * Smooth(_trkT / Mathf.Max(0.1f, _trkDur));
            Vector3 axis = _trk <= 2 ? Up : _Q * Vector3.right;
            _trkR = Quaternion.AngleAxis(_trkDir * _trkTurn, axis);
            if (_trkT >= _trkDur)
                TrickClear();
        }

        /// <summary>A point carried by the trick's turn about its pivot.</summary>
        Vector3 TrickW(Vector3 p)
        {
            if (_trk == 0)
                return p;
            return _trkPiv + _trkR * (p - _trkPiv);
        }

        /// <summary>An arm's air target during a trick, blended in by the trick weight.</summary>
        Vector3 TrickArm(int side, Vector3 airAt, float dt)
        {
            Vector3 tucked = Vector3.Lerp(airAt, _trkSu[Mathf.Clamp(side, 0, 1)], 0.3f);
            return Vector3.Lerp(airAt, tucked, _trkW);
        }

        /// <summary>A blow's pinned paws keep their place and facing.</summary>
        void BlowPin(int k)
        {
            bool pin = blow != null && (blow.pin & (1 << k)) != 0;
            if (!pin)
            {
                _pinHas[k] = false;
                return;
            }
            if (!_pinHas[k])
            {
                _pinHas[k] = true;
                Vector3 f = Flat(_Q * Vector3.forward);
                _pinF[k] = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            }
            _paws.home[k] = _paws.at[k];
        }

        /// <summary>Where a paw hangs in the air: arms below and ahead of the shoulder, legs under the hip.</summary>
        Vector3 AirFor(int k, Vector3 face, Vector3 side)
        {
            var limb = _L[k];
            Vector3 lat = limb.side == 0 ? -side : side;
            if (limb.arm)
                return _S[limb.side] + face * (ArmReach * 0.35f) - Up * (ArmReach * 0.6f) + lat * 0.03f * size;
            return _Hp[limb.side] + face * 0.08f * size - Up * ((a.thigh + a.shin) * 0.8f * size) + lat * 0.02f * size;
        }

        /// <summary>Where a paw that bears no weight rests: off the ground by its home, drawn up to the lap when sitting.</summary>
        Vector3 FreeFor(int k, Vector3 face, Vector3 side, float sit)
        {
            var limb = _L[k];
            Vector3 home = _paws.home[k];
            if (!limb.arm)
                return home;
            Vector3 lap = Flat(_anchor) + face * 0.12f * size + (limb.side == 0 ? -side : side) * 0.06f * size;
            lap.y = StandY(lap) + HipH * 0.6f;
            return Vector3.Lerp(home + Up * 0.04f * size, lap, sit);
        }

        /// <summary>A blow that sets a hand's curl exactly.</summary>
        void BlowFree(int k, Limb limb, float dt)
        {
            if (blow == null)
                return;
            int s = Mathf.Clamp(limb.side, 0, 1);
            if (blow.exact[s])
                limb.curl = Mathf.MoveTowards(limb.curl, blow.@set[s], dt / 0.1f);
        }

        /// <summary>A hand let go of in world space eases from where it was over 0.2 s.</summary>
        void HandOff(Limb limb, float dt)
        {
            int i = limb.i;
            if (_easeT[i] <= 0f)
                return;
            _easeT[i] = Mathf.Max(0f, _easeT[i] - dt / 0.2f); // chosen 0.2 s
            float k = Smooth(_easeT[i]);
            limb.at = Vector3.Lerp(limb.at, _easeAt[i], k);
            limb.dir = Vector3.Slerp(limb.dir, _easeDir[i], k).normalized;
            limb.n = Vector3.Slerp(limb.n, _easeN[i], k).normalized;
            if (_easeT[i] <= 0f)
                _easeWorld[i] = false;
        }

        void BeginStep(Limb l, Vector3 w, Vector3 d, Vector3 n, float curl, int kind, float dur, float lift)
        {
            l.pAt = l.at; l.pDir = l.dir; l.pN = l.n; l.pCurl = l.curl; l.pKind = kind;
            l.fAt = w; l.fDir = d; l.fN = n; l.fCurl = curl;
            l.swing = true; l.s = 0f; l.dur = dur; l.lift = lift; l.down = false;
        }

        /// <summary>A blow's shift and turn of the trunk.</summary>
        void BlowTrunk(ref Vector3 P, ref Quaternion Q)
        {
            if (blow == null || !blow.Trunk)
                return;
            P += Q * blow.shift * size;
            Q = Q * Quaternion.Euler(blow.pitch, blow.yaw, blow.roll);
        }

        /// <summary>A blow's arch lifts both shoulders and its sway moves them sideways.</summary>
        void BlowGirdles()
        {
            if (blow == null || (blow.arch == 0f && blow.sway == 0f))
                return;
            Vector3 shift = (_chestQ * Vector3.up * (blow.arch * 0.01f) + _chestQ * Vector3.right * (blow.sway * 0.01f)) * size;
            _S[0] += shift;
            _S[1] += shift;
        }

        /// <summary>A blow's bend, curl and twist on the back.</summary>
        void BlowBack()
        {
            if (blow == null || _spine == null)
                return;
            _spine.Bow(blow.bend * 0.001f * size, blow.curl * 0.001f * size);
            _twist += blow.twist;
        }

        /// <summary>A blow's curl pushes the knee forward, off the hip-ankle line.</summary>
        Vector3 BlowKnee(Vector3 hip, Vector3 an, Vector3 kn)
        {
            if (blow == null || blow.curl == 0f)
                return kn;
            Vector3 mid = (hip + an) * 0.5f;
            Vector3 outK = kn - mid;
            if (outK.sqrMagnitude < 1e-8f)
                outK = _hipsQ * Vector3.forward;
            return kn + outK.normalized * (blow.curl * 0.002f * size);
        }

        /// <summary>Keeps a held body's main shoulder within arm's reach of its grip; moves P when it must.</summary>
        bool Close(ref Vector3 P)
        {
            if (act != Act.Hang || !_held)
                return false;
            int m = Mathf.Clamp(heldMain, 0, 1);
            if (!grip[m].HasValue)
                return false;
            Vector3 d = grip[m].Value - _S[m];
            float over = d.magnitude - ArmReach;
            if (over <= 0f)
                return false;
            Vector3 shift = d.normalized * over;
            P += shift; _C += shift; _Ph += shift; _neckP += shift;
            _S[0] += shift; _S[1] += shift;
            return true;
        }

        /// <summary>Keeps each shoulder within the clavicle's length of its rest place on the chest.</summary>
        void Girdle(float dt)
        {
            float lim = a.clav * size;
            for (int i = 0; i < 2; i++)
            {
                Vector3 rest = _C + _chestQ * (a.shoulder[i] - a.chest) * size;
                Vector3 d = _S[i] - rest;
                if (d.magnitude > lim)
                    _S[i] = rest + d.normalized * lim;
            }
        }

        /// <summary>The scapula's turn in the chest frame, from its rest line to where the shoulder now is.</summary>
        Quaternion GirdleBone(int i)
        {
            Vector3 clw = _C + _chestQ * (a.scap[i] - a.chest) * size;
            Vector3 rest = a.shoulder[i] - a.scap[i];
            Vector3 now = Quaternion.Inverse(_chestQ) * (_S[i] - clw);
            if (rest.sqrMagnitude < 1e-10f || now.sqrMagnitude < 1e-10f)
                return Quaternion.identity;
            return Quaternion.FromToRotation(rest, now);
        }

        /// <summary>Hung by its driver's grips (a giant on a face; no bar, so not Hang's swing): its
        /// main hand on its grip and the body under it as Hang places it, the gripping shoulder an
        /// arm's reach below the hand, its long axis from its driven feet up to the hold and its front
        /// into the wall it braces on (else its driven yaw). A hand with a grip of its own takes it;
        /// a free hand and the legs ease where Hang's own numbers put them, the legs hanging loose from
        /// the hips (LegChains).</summary>
        void Held(float dt)
        {
            int m = Mathf.Clamp(heldMain, 0, 1);
            if (!grip[m].HasValue) m = 1 - m;
            if (!grip[m].HasValue) return;
            _G = grip[m].Value;
            _grip = m;
            _anchor = _driveAt;
            _legSoft = true;
            if (_heldFresh)
            {
                _heldFresh = false;
                Debug.Log("[SWING] monkeys · " + what + " holds on by its " + (m == 0 ? "left" : "right") + " hand"
                    + (heldWall.HasValue ? ", braced on a wall" : ", hung free"));
            }
            Vector3 ax = _G - _driveAt;
            ax = ax.sqrMagnitude > 1e-6f ? ax.normalized : Up;
            float yaw = float.IsNaN(_driveYaw) ? _yaw : _driveYaw;
            Vector3 fwd = heldWall.HasValue && Flat(heldWall.Value).sqrMagnitude > 1e-6f ? -Flat(heldWall.Value).normalized
                : new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            Vector3 lvl = fwd - ax * Vector3.Dot(fwd, ax);
            if (lvl.sqrMagnitude < 1e-6f) lvl = Vector3.Cross(ax, Vector3.right);
            Quaternion rot = Quaternion.LookRotation(lvl.normalized, ax);
            Vector3 want = _G - ax * ArmReach;
            _P = want - rot * (a.shoulder[m] - a.chest) * size - rot * (a.chest - a.pelvis) * size;
            _Pv = Vector3.zero;
            _Q = rot;
            _yaw = Mathf.Atan2(lvl.x, lvl.z) * Mathf.Rad2Deg;
            for (int i = 0; i < 2; i++)
            {
                Limb L = _L[i];
                Vector3 n = gripN != null && i < gripN.Length && gripN[i].sqrMagnitude > 1e-6f ? gripN[i] : -fwd;
                if (grip[i].HasValue)
                {
                    L.at = grip[i].Value; L.dir = ax; L.n = -n; L.curl = 0.95f; L.down = true; L.freeK = 0f;
                    continue;
                }
                L.down = false;
                L.wAt = _S[i] - ax * (ArmReach * 0.6f) + fwd * (0.08f * size);
                L.wDir = -ax; L.wN = -fwd; L.wCurl = 0.45f;
                FreeEase(L, dt, 0.09f);
            }
            for (int i = 2; i < 4; i++)
            {
                Limb G = _L[i];
                G.wAt = _Hp[G.side] - ax * ((a.thigh + a.shin) * 0.78f * size) + fwd * (0.18f * size);
                G.wDir = (fwd * 0.6f - ax * 0.8f).normalized;
                G.wN = -fwd;
                G.wCurl = 0.55f;
                FreeEase(G, dt, 0.11f);
            }
        }

        /// <summary>Riding on the mother's back: the body follows her chest.</summary>
        void Ride(float dt)
        {
            SwingPrimate mt = mother;
            if (mt == null || mt.root == null)
            {
                mother = null;
                act = Act.Ground;
                return;
            }
            Vector3 back = mt._C + mt._chestQ * Vector3.up * (mt.a.trunkR * mt.size + a.trunkR * size);
            _P = Vector3.SmoothDamp(_P, back, ref _rideV, 0.05f, float.PositiveInfinity, dt);
            _Q = QDamp(_Q, mt._Q, ref _Qv, 0.1f, dt);
            _yaw = mt._yaw;
            _rideP = _P;
            for (int i = 0; i < 4; i++)
                StepLimb(_L[i], dt);
        }

        /// <summary>A ballistic leap that ends hanging from the bar at `to`.</summary>
        void StartBarLeap(SwingMonkeyGym.Surf bar, Vector3 to)
        {
            _bar = bar; _walking = false;
            _P0 = _P; _Q0 = _Q;
            _P1 = to - Up * ArmReach;
            Vector3 dv = _P1 - _P0;
            _leapT = Mathf.Clamp(0.3f + 0.13f * Flat(dv).magnitude + 0.06f * Mathf.Max(0f, dv.y), 0.35f, 1.05f);
            _leapV = dv / _leapT + Up * (Gy * 0.5f * _leapT);
            if (Flat(dv).sqrMagnitude > 1e-6f)
                _yaw = Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg;
            _t = 0f; _flying = true; _landed = false; _pawsOn = false;
            act = Act.BarLeap;
        }

        void BarLeap(float dt)
        {
            _t = Mathf.Min(_t + dt, _leapT);
            _P = _P0 + _leapV * _t - Up * (0.5f * Gy * _t * _t);
            _Q = QDamp(_Q, Quaternion.Euler(0f, _yaw, 0f), ref _Qv, 0.12f, dt);
            for (int i = 0; i < 4; i++)
                StepLimb(_L[i], dt);
            if (_t >= _leapT)
            {
                _flying = false;
                _landed = true;
                MountBar(_bar);
            }
        }

        /// <summary>A paw off the ground goes where the paws' gait carries it, hanging relaxed: an arm
        /// palm-in by the side, turning forward and down onto the lap as the body sits.</summary>
        void Free(Limb l, int k, Vector3 face, Vector3 side, float sit)
        {
            l.at = _paws.at[k];
            Vector3 lat = l.side == 0 ? -side : side;
            if (l.arm)
            {
                l.dir = Vector3.Slerp(-Up, face, 0.3f + 0.4f * sit).normalized;
                l.n = Vector3.Slerp(-lat, -Up, sit).normalized;
                l.curl = Mathf.Lerp(0.35f, 0.2f, sit);
            }
            else
            {
                l.dir = face;
                l.n = -Up;
                l.curl = 0.2f;
            }
        }

        // Set by climbing and holding drivers (arms 0..1, legs 0..1 unless noted).
        public readonly Vector3?[] gripAt = new Vector3?[2];
        public readonly Vector3[] gripSurf = new Vector3[2], gripTip = new Vector3[2], gripOver = new Vector3[2];
        public readonly float[] gripCurl = new float[2];
        public readonly bool[] gripWall = new bool[2];
        public readonly Vector3[] gripAvoid = new Vector3[2], gripAvoidAt = new Vector3[2];
        public readonly Vector3[] footSurf = new Vector3[2], footTip = new Vector3[2];
        public readonly float[] footCurl = new float[2];
        public readonly float[] climbCatch = new float[2];
        public readonly float[] climbReach = new float[4], climbLoad = new float[4];
        public readonly Vector3?[] reachAt = new Vector3?[2];
        public readonly Vector3[] reachSurf = new Vector3[2], reachOver = new Vector3[2], reachTip = new Vector3[2];
        public readonly float[] reachEta = new float[2];
        public bool heldAnchor, heldPre;
        public float heldPull = 1f, heldRoll, heldTurn;
        public Vector3 heldPelvis, heldSpine, heldWallAt;
        /// <summary>How far each hand is opened, 0..1.</summary>
        public readonly float[] open = new float[2];
        public float pitch;
        public SwingPrimate partner;
        internal Vector3 _slapAt;
        /// <summary>The velocity a driver gives the body while it is airborne.</summary>
        public Vector3 airVel;
        int _trkDir;
        float _trkT, _trkDur, _trkTurn;

        public Vector3 Pos => _P;
        public float Yaw => _yaw;
        public Vector3 ChestPos => _C;
        public Vector3 HeadPos => _headC.sqrMagnitude > 0f ? _headC : _P;
        public bool Moving => _walking || _travel || act == Act.Climb || act == Act.Shift || act == Act.Leap || act == Act.BarLeap;
        public bool Arrived => !Moving && !_pend && _routeAt < 0;
        public float ArmBones => (a.upper + a.fore) * size;
        public float PalmLen => a.palm * size;
        /// <summary>Height of the wrist over a standing hand's home.</summary>
        public float WristStand => a.palm * 0.5f * size; // chosen: half a palm
        public Vector3 HandHome(int i) => _paws.home[Mathf.Clamp(i, 0, 1)];
        public Vector3 WristPos(int i) => _L[Mathf.Clamp(i, 0, 1)].at;
        public Vector3 ElbowPos(int i) => _E[Mathf.Clamp(i, 0, 1)];
        public bool PawDown(int i) => _L[Mathf.Clamp(i, 0, 3)].down;
        public bool Tricking => _trk != 0;
        /// <summary>Degrees the running trick has turned so far.</summary>
        public float TrickTurn => _trkTurn;

        /// <summary>Starts an air trick: 1 spin left, 2 spin right, 3 front flip, 4 back flip; one full turn in `time` seconds.</summary>
        public void Trick(int kind, float time)
        {
            _trk = kind;
            _trkDir = kind == 1 || kind == 4 ? -1 : 1;
            _trkT = 0f;
            _trkDur = Mathf.Max(0.1f, time);
            _trkTurn = 0f;
            _trkPiv = _P + _Q * TrickMid;
        }

        /// <summary>Brings the running trick's end to at most `left` seconds from now.</summary>
        public void TrickHurry(float left)
        {
            if (_trk != 0)
                _trkDur = Mathf.Min(_trkDur, _trkT + Mathf.Max(0f, left));
        }

        /// <summary>A shoulder's place under a blow pose: the chest turned by the pose about its centre and shifted.</summary>
        public Vector3 BlowShoulder(int side, BlowPose pose)
        {
            Vector3 s = _S[Mathf.Clamp(side, 0, 1)];
            if (pose == null)
                return s;
            Quaternion turn = _chestQ * Quaternion.Euler(pose.pitch, pose.yaw, pose.roll) * Quaternion.Inverse(_chestQ);
            return _C + turn * (s - _C) + _chestQ * pose.shift * size;
        }

        /// <summary>How far the most stretched planted arm would reach under a pose, as a share of its full reach;
        /// chain is that arm, or -1 when no arm is down.</summary>
        public float BlowStretch(BlowPose pose, out int chain)
        {
            chain = -1;
            float most = 0f;
            for (int i = 0; i < 2; i++)
            {
                if (!_L[i].down)
                    continue;
                float k = Vector3.Distance(BlowShoulder(i, pose), _L[i].at) / Mathf.Max(1e-4f, ArmReach);
                if (k > most || chain < 0)
                {
                    most = k;
                    chain = i;
                }
            }
            return most;
        }

        /// <summary>Sets the body down standing at `at`, facing `yaw`.</summary>
        public void Place(Vector3 at, float yaw, float squash = 0f)
        {
            _route.Clear(); _routeAt = -1; _walking = false; _travel = false; _pend = false;
            _walkThen = null; _then = null; _travelThen = null;
            if (gym != null)
                surf = gym.SurfAt(at);
            LandOn(at, yaw, squash);
            Pose0(out _P, out _Q);
            _Pv = Vector3.zero;
            _Qv = Vector4.zero;
        }

        /// <summary>Builds a primate under `parent`: its bones and skinned body, its gait and spine, standing at `at`.</summary>
        public static SwingPrimate Make(Transform parent, SwingPrimateBody.Kind kind, int coat, float size, float head, int seed,
            string what, SwingMonkeyGym gym, Vector3 at, float yaw)
        {
            var p = new SwingPrimate();
            p.kind = kind; p.coat = coat; p.size = size; p.headK = head; p.seed = seed; p.what = what; p.gym = gym;
            p.a = SwingPrimateBody.Of(kind);
            // Aim turns a bone's long axis and twist reference (BoneAxes, in the unrotated bind
            // pose) onto the wanted ones: its inverse bind is the inverse of that frame.
            if (_invBind[(int)kind] == null)
            {
                var inv = new Quaternion[SwingPrimateBody.Count];
                for (int b = 0; b < inv.Length; b++)
                {
                    p.a.BoneAxes(b, out Vector3 dir, out Vector3 refAx);
                    refAx -= dir * Vector3.Dot(refAx, dir);
                    inv[b] = Quaternion.Inverse(Quaternion.LookRotation(refAx.normalized, dir));
                }
                _invBind[(int)kind] = inv;
            }
            var go = new GameObject(what ?? "a primate");
            go.transform.SetParent(parent, false);
            p.root = go.transform;
            p._b = new Transform[SwingPrimateBody.Count];
            p._smr = SwingPrimateBody.Make(p.root, p.root, kind, coat, p._b, seed);
            p._L = new Limb[4];
            for (int i = 0; i < 4; i++)
                p._L[i] = new Limb { i = i, arm = i < 2, side = i & 1 };
            p._paws = new SwingPaws();
            p._spine = new SwingSpine(SwingPrimateBody.SpineBones.Length, SwingPrimateBody.BackAt);
            p._neck = new SwingSpine(3);
            p._pace = 1f;
            p._driveYaw = float.NaN;
            p._phaseWas = float.NaN;
            p._hipYawW = float.NaN;
            p._breathRate = 0.3f; // chosen: breaths per second
            p._tailRate = 1f;
            p._kSpine = 1f;
            p._stuckBest = float.MaxValue;
            p.heldFloor = float.NaN;
            p.heldLegFloor[0] = p.heldLegFloor[1] = float.NaN;
            p.climbLunge = -1f;
            p._noiseOff = (seed % 1000) * 0.731f;
            p._swayPh = p.Rnd(0f, 6.2831855f);
            p._blinkAt = p.Rnd(1.8f, 6f);
            p._blinkT = -1f;
            p.Place(at, yaw);
            p.MakeBody();
            return p;
        }
    }
}
