using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBeastRig
    {
        // ---- bone indices, in the order of SwingBeastBody's 39 joint names ---------------------------
        // (declared here, not by a using static, because a namespace Swing.Core exists)
        public const int Core = 0, Haunch = 1, Loin = 2, Chest = 3, Nk0 = 4, Nk2 = 5, Head = 6, Jaw = 7, ErL = 8, ErR = 9;
        /// <summary>Fore legs: blade, humerus, forearm, metacarpus, forepaw, five in a row from ScapL / ScapR.</summary>
        public const int ScapL = 10, HumL = 11, PawFL = 14, ScapR = 15;
        /// <summary>Hind legs: femur, tibia, metatarsus, hind paw, four in a row from FemL / FemR.</summary>
        public const int FemL = 20, FemR = 24;
        /// <summary>Six tail bones from Tail0.</summary>
        public const int Tail0 = 28;
        public const int Spine1 = 34, Spine2 = 35, Spine4 = 36, Spine5 = 37, NeckM = 38;
        /// <summary>The rig's joint count.</summary>
        public const int Count = 39;
        /// <summary>The spine from haunch to chest; the loin stands as its third bone.</summary>
        public static readonly int[] SpineBones = { Haunch, Spine1, Spine2, Loin, Spine4, Spine5, Chest };
            // ---- bones by the names the solver writes them under --------------------------------------
        public enum B
        {
            PelvisTop = Core, HipC = Haunch, Spine2 = SwingBeastRig.Spine2, ChestC = Chest, NeckB = Nk0, NeckM = SwingBeastRig.NeckM,
            NeckJ2 = Nk2, HeadJ = SwingBeastRig.Head, HeadB = SwingBeastRig.Head, JawB = Jaw, EarL = ErL, EarR = ErR,
            Spine4 = SwingBeastRig.Spine4, Spine5 = SwingBeastRig.Spine5, Tail0 = SwingBeastRig.Tail0
        }

        // ---- tuning constants (values chosen: the code does not fix them) -----------------------------
        public const float FaceSwing = .35f;          // chosen
        public const float BladeSwing = .4f;          // chosen
        public const float BearLipIn = .12f;          // chosen
        public const float BearFaceChest = .2f;       // chosen
        public const float BearFaceHead = -16f;       // chosen
        public const float BearFaceHip = .25f;        // chosen
        public const float BearFaceHipTucked = .42f;  // chosen: .05 + .37 in BearFace's tuck curve
        public const float BearFaceReach = .3f;       // chosen
        public const float BearFaceTuckDeg = 18f;     // chosen
        public const float BearHeadK = .6f, WolfHeadK = 1f;   // chosen
        public const float BearTailK = .5f, WolfTailK = 1f;   // chosen
        public const float BearBackK = 1.3f, WolfBackK = 1f;  // chosen
        public const float HoldShake0 = .12f, HoldShake1 = .6f;   // chosen
        public const float MaulShake0 = .25f, MaulShake1 = .5f;   // chosen
        /// <summary>Phase offsets per leg (fore L, fore R, hind L, hind R) for each gait; chosen values.</summary>
        public static readonly float[] WalkOff = { .25f, .75f, 0f, .5f };
        public static readonly float[] TrotOff = { 0f, .5f, .5f, 0f };
        public static readonly float[] RotaryOff = { .6f, .7f, .1f, 0f };
        public static readonly float[] GallopOff = { .6f, .7f, 0f, .1f };
        public static readonly float[] FaceOffBear = { 0f, .5f, .5f, 0f };   // chosen
        public static readonly float[] FaceOffWolf = { 0f, .5f, .25f, .75f }; // chosen
        public static readonly float[] BearBeat = { 0f, .5f, .25f, .75f };    // chosen

        /// <summary>Timing of each move in move ticks (index = Move); values chosen.</summary>
        public static readonly Spec[] Specs =
        {
            new Spec { wind = .18f, hit = .3f, hold = .4f, end = .7f, cancel = .5f, contacts = new[] { .3f }, ground = true },          // Hook
            new Spec { wind = .18f, hit = .3f, hold = .4f, end = .7f, cancel = .5f, contacts = new[] { .3f }, ground = true },          // Cross
            new Spec { wind = .22f, hit = .36f, hold = .5f, end = .85f, cancel = .6f, contacts = new[] { .36f }, ground = true },       // Rake
            new Spec { wind = .25f, hit = .4f, hold = .9f, end = 1.3f, cancel = 1f, contacts = new[] { .4f, .6f, .8f }, ground = true }, // Maul
            new Spec { wind = .3f, hit = .5f, hold = 1.2f, end = 1.6f, cancel = .8f, contacts = new[] { .5f } },                        // Rear
            new Spec { wind = .15f, hit = .3f, hold = .4f, end = .8f, cancel = .6f, contacts = new[] { .3f }, ground = true },          // Drop
            new Spec { wind = .35f, hit = .55f, hold = .65f, end = 1.1f, cancel = .9f, contacts = new[] { .55f }, ground = true },      // Slam
            new Spec { wind = .12f, hit = .22f, hold = .3f, end = .55f, cancel = .4f, contacts = new[] { .22f } },                      // Snap
            new Spec { wind = .12f, hit = .22f, hold = .3f, end = .55f, cancel = .4f, contacts = new[] { .22f } },                      // Snap2
            new Spec { wind = .2f, hit = .32f, hold = 1f, end = 1.4f, cancel = 1.2f, contacts = new[] { .32f, .5f, .7f, .85f, .95f }, held = true }, // Hold
            new Spec { wind = .25f, hit = .45f, hold = .6f, end = 1f, cancel = .8f, contacts = new[] { .45f } },                        // Lunge
            new Spec { wind = .2f, hit = .5f, hold = .8f, end = 1.3f, cancel = 1.1f, contacts = new[] { .5f }, ground = true },         // Roll
            new Spec { wind = .4f, hit = .6f, hold = 2f, end = 2.6f, cancel = 1.5f, contacts = new[] { .6f } },                         // Howl
        };

        // ---- what the owner sets each frame ---------------------------------------------------------
        public readonly Anatomy a;
        public readonly float size;
        public Do doing;
        public Vector3? look;
        public float mood, wag, nose, sniff, pant, mouth, shake, gather, lead, stalk;
        public bool strikeOn;
        public Vector3 strikeAt;
        public bool turnSteps;
        public Vector3 feet;
        public float yaw, speed;
        public Vector3 vel;
        public bool air;
        public float airT, arcPitch;
        public System.Func<Vector3, float> ground, water;

        // The climbing face (set by a climber each frame).
        public bool face, faceHitch, faceOver;
        public float faceCap = 1f;
        public Vector3 faceAt, faceN = Vector3.forward;
        public float faceCyc, faceGo, faceGather, faceSlide, faceHaul, faceHug, faceHugSide, faceOut, faceY, faceReach;
        public float faceTop, faceBase, faceLeft = -1f, faceRight = 1f;

        // ---- what the rig gives back --------------------------------------------------------------
        public readonly Vector3[] pos = new Vector3[Count];
        public readonly Quaternion[] rot = new Quaternion[Count];
        public readonly Vector3[] scl = new Vector3[Count];
        public readonly bool[] landed = new bool[4];
        public readonly Vector3[] pawAt = new Vector3[4];

        // ---- state ------------------------------------------------------------------------------------
        readonly SwingPaws _paws = new SwingPaws();
        readonly SwingSpine _spine = new SwingSpine(SpineBones.Length, null);
        readonly SwingHeave.Give _give = new SwingHeave.Give();
        System.Random _rng;
        bool _set, _airWas, _tqSet;
        float _t, _phase, _kSpine = 1f, _blendK = 1f;
        readonly float[] _w = new float[12], _wv = new float[12], _we = new float[12];
        float _wAir, _wAirV, _airT, _pitchX, _pitchV, _stretch, _stretchV, _gatherW, _gatherV, _faceW, _faceWV, _pushT = -1f;
        readonly Vector3[] _pushAt = new Vector3[4];
        Vector3 _pushN;
        float _bandT, _bandG, _trotW, _trotV, _gallopW, _gallopV, _going, _goingV, _fatigue, _bend, _bendV;
        float _strBend, _strBendV, _strH, _strHV, _strHY, _strHYV, _strRoll, _strRollV;
        Vector3 _strC, _strCV;
        float _gFore, _gFV, _gHind, _gHV, _breath, _breathRate = 1f;
        float _yawWas, _hipYawWas;
        Vector3 _hipWas;
        readonly float[] _offs = new float[4], _offSq = new float[4], _centre = new float[2], _load = new float[4];
        readonly Vector3[] _homeW = new Vector3[4];
        readonly float[] _swingT = new float[4], _swingDur = new float[4];
        readonly bool[] _wasStepping = new bool[4], _facePlant = new bool[4], _putHas = new bool[4], _landHas = new bool[4], _lbHas = new bool[4];
        readonly Vector3[] _putW = new Vector3[4], _landW = new Vector3[4], _lbDir = new Vector3[4];
        readonly float[] _phiS = new float[4], _phiSV = new float[4], _curlS = new float[4], _curlSV = new float[4], _pawYaw = new float[4];
        float _neckYaw, _neckYawV, _neckPitch, _neckPitchV, _habitNeck, _habitHead, _habitSlump;
        Quaternion _headRot = Quaternion.identity;
        float _jaw, _jawV, _ears, _earsV, _earT, _earFlick, _earSide = 1f, _sniffPh, _sniffRate = 1f, _tailPh, _tailRate = 1f;
        readonly float[] _tp = new float[6], _ty = new float[6], _tpv = new float[6], _tyv = new float[6];
        readonly Quaternion[] _tqW = new Quaternion[6];
        // Move clocks: two slots per move, -1 = not running; cut time -1 = not cut.
        readonly float[] _mt = new float[26], _mcut = new float[26];
        float _rearFrom, _howlFrom, _reachP, _strikeK, _rakeSide = 1f, _rollSide = 1f;
        int _strikeLeg = -1;
        float _dig, _digRate = 1f, _paddle, _paddleRate = 1f, _chew, _chewRate = 1f, _lap, _lapRate = 1f, _sway, _swayRate = 1f;
        float _lieSide = 1f, _sleepSide = 1f, _tailCurlSide = 1f;
        float _acc, _accV, _speedWas, _lean, _leanV, _yawRateS, _yawRateV, _lead, _leadV, _brk, _brkV, _gwWas, _twWas;
        float _stalkW, _stalkV, _fl, _flV, _flSide;
        // Face climbing (wolf) per paw.
        readonly bool[] _faceHas = new bool[4];
        readonly Vector3[] _faceHeld = new Vector3[4], _faceFrom = new Vector3[4], _faceLast = new Vector3[4];
        readonly float[] _facePh = new float[4];
        // Bear on a face.
        bool _bfOn;
        float _bfK, _bfKV, _bfYP, _bfYPV, _bfDc, _bfRate, _bfYTop, _bfSquash, _bfCyc;
        float _bfTuck, _bfTuckV, _bfRollC, _bfRollCV, _bfRollH, _bfRollHV, _bfRollHWas, _bfPitchC, _bfPitchCV;
        Vector3 _bfN = Vector3.forward, _bfR = Vector3.right, _bfTanH = Vector3.up, _bfTanC = Vector3.up;
        readonly Vector3[] _bfAt = new Vector3[4], _bfNn = new Vector3[4], _bfFf = new Vector3[4], _bfHold = new Vector3[4], _bfHN = new Vector3[4], _bfHF = new Vector3[4];
        readonly Vector3[] _bfFrom = new Vector3[4], _bfFromN = new Vector3[4], _bfFromF = new Vector3[4], _bfTo = new Vector3[4], _bfToN = new Vector3[4], _bfToF = new Vector3[4];
        readonly float[] _bfCY = new float[4], _bfHX = new float[4], _bfHY = new float[4], _bfFX = new float[4], _bfFY = new float[4], _bfTX = new float[4], _bfTY = new float[4];
        readonly float[] _bfU = new float[4], _bfDur = new float[4], _bfEase = new float[4], _bfLip = new float[4], _bfPhi = new float[4], _bfPhi0 = new float[4], _bfCurl = new float[4], _bfCurl0 = new float[4];
        readonly bool[] _bfSw = new bool[4];
        readonly int[] _bfGo = new int[4], _bfSide = new int[4];
        readonly Vector3[] _lrUp = new Vector3[Count];
        readonly bool[] _lrHas = new bool[Count];

        public SwingBeastRig(Anatomy anatomy, float size, int seed)
        {
            a = anatomy;
            this.size = Mathf.Max(0.01f, size);
            _rng = new System.Random(seed);
            // Small per-animal habits and clock rates, so two animals never move in lockstep.
            _habitNeck = R(-4f, 4f); _habitHead = R(-3f, 3f); _habitSlump = R(0f, 1f);
            _digRate = R(.9f, 1.1f); _paddleRate = R(.9f, 1.1f); _chewRate = R(.9f, 1.1f); _lapRate = R(.9f, 1.1f);
            _swayRate = R(.9f, 1.1f); _breathRate = R(.9f, 1.1f); _sniffRate = R(.9f, 1.1f); _tailRate = R(.9f, 1.1f);
            _lieSide = Rand() < .5f ? -1f : 1f; _sleepSide = Rand() < .5f ? -1f : 1f; _tailCurlSide = Rand() < .5f ? -1f : 1f;
            _blendK = R(.9f, 1.1f);
            _earT = R(1.5f, 6f);
            for (int i = 0; i < 4; i++) _offSq[i] = R(-.02f, .02f) * this.size;   // chosen: a slightly uneven square stance
            for (int i = 0; i < 6; i++) _tqW[i] = Quaternion.identity;
            StopMoves();
            a.Bind(pos, rot);
            for (int i = 0; i < Count; i++) scl[i] = Vector3.one;
        }

        // ---- small maths ---------------------------------------------------------------------------
        /// <summary>Smoothstep of x from lo to hi.</summary>
        private static float Sm(float lo, float hi, float x)
        {
            float t = Mathf.Clamp01((x - lo) / Mathf.Max(1e-5f, hi - lo));
            return t * t * (3f - 2f * t);
        }
        /// <summary>Smoothstep of x clamped to 0..1.</summary>
        private static float Smooth(float x)
        {
            float t = Mathf.Clamp01(x);
            return t * t * (3f - 2f * t);
        }
        private static float Frac(float x) => x - Mathf.Floor(x);
        /// <summary>Mirrors a right-side offset to side sd (-1 left, +1 right).</summary>
        public static Vector3 Mirror(Vector3 v, float sd) => new Vector3(v.x * sd, v.y, v.z);
        /// <summary>A limb rotation: forward along the bone, right as the hinge axis.</summary>
        public static Quaternion LegRot(Vector3 dir, Vector3 right)
        {
            Vector3 up = Vector3.Cross(dir, right);
            if (up.sqrMagnitude < 1e-8f) up = Vector3.Cross(dir, Vector3.forward);
            if (up.sqrMagnitude < 1e-8f) up = Vector3.up;
            return Quaternion.LookRotation(dir, up);
        }
        /// <summary>First limb bone of leg 0..3 (fore L, fore R, hind L, hind R); fore legs skip the blade.</summary>
        public static int LegBone(int leg) => leg == 0 ? HumL : leg == 1 ? ScapR + 1 : leg == 2 ? FemL : FemR;
        /// <summary>Move ticks: every move's timing is scaled by this.</summary>
        public float Tk => SwingHeave.MoveTime(size);
        public float FaceStride => (a.Girdle + .5f * (a.Hum + a.Rad)) * size;
        private float Rand() => (float)_rng.NextDouble();
        private float R(float lo, float hi) => lo + (hi - lo) * Rand();

        private ref Leg L(ref Pose p, int i)
        {
            switch (i)
            {
                case 0: return ref p.l0;
                case 1: return ref p.l1;
                case 2: return ref p.l2;
                default: return ref p.l3;
            }
        }
        private static void AccLeg(ref Leg p, ref Leg o, float w)
        {
            p.ground += o.ground * w; p.home += o.home * w; p.free += o.free * w; p.phi += o.phi * w;
            p.phiK += o.phiK * w; p.curl += o.curl * w; p.floor += o.floor * w;
        }
        /// <summary>Adds pose o at weight w into the running sum p.</summary>
        private void Acc(ref Pose p, ref Pose o, float w)
        {
            p.hipY += o.hipY * w; p.hipZ += o.hipZ * w; p.chestY += o.chestY * w; p.chestZ += o.chestZ * w;
            p.roll += o.roll * w; p.bend += o.bend * w; p.arch += o.arch * w; p.neckPitch += o.neckPitch * w;
            p.neckYaw += o.neckYaw * w; p.headPitch += o.headPitch * w; p.headRoll += o.headRoll * w; p.jaw += o.jaw * w;
            p.ears += o.ears * w; p.tailUp += o.tailUp * w; p.tailSide += o.tailSide * w; p.tailCurl += o.tailCurl * w;
            p.gait += o.gait * w; p.ride += o.ride * w;
            AccLeg(ref p.l0, ref o.l0, w); AccLeg(ref p.l1, ref o.l1, w); AccLeg(ref p.l2, ref o.l2, w); AccLeg(ref p.l3, ref o.l3, w);
        }
        /// <summary>Scales the summed pose by k (one over the total weight).</summary>
        private void Norm(ref Pose p, float k)
        {
            Pose z = default;
            Pose s = p;
            p = z;
            Acc(ref p, ref s, k);
        }
        /// <summary>How far a paw can sweep under the body while grounded, in body sizes, for a given lift.</summary>
        private float Sweep(float lift)
        {
            float f = a.Hum + a.Rad + a.Mc, h = a.Fem + a.Tib + a.Mt;
            float reachF = Mathf.Sqrt(Mathf.Max(0f, f * f - Mathf.Pow(f - .12f * f - lift, 2f)));
            float reachH = Mathf.Sqrt(Mathf.Max(0f, h * h - Mathf.Pow(h - .12f * h - lift, 2f)));
            return 2f * Mathf.Min(reachF, reachH);
        }

        // ---- moves ----------------------------------------------------------------------------------
        /// <summary>Whether move m runs in either slot and is not yet cut out.</summary>
        public bool Playing(Move m)
        {
            if (m == Move.None) return false;
            for (int k = 0; k < 2; k++)
            {
                int i = (int)m * 2 + k;
                if (_mt[i] >= 0f && _mcut[i] < 0f) return true;
            }
            return false;
        }
        /// <summary>Starts move m in a free slot (the older slot is reused when both run).</summary>
        public void Play(Move m)
        {
            if (m == Move.None) return;
            int i0 = (int)m * 2, i = _mt[i0] < 0f ? i0 : _mt[i0 + 1] < 0f ? i0 + 1 : (_mt[i0] > _mt[i0 + 1] ? i0 : i0 + 1);
            if (m == Move.Rear || m == Move.Drop || m == Move.Slam) _rearFrom = RearOverride();
            if (m == Move.Howl) _howlFrom = HowlOverride();
            if (m == Move.Rake) _rakeSide = -_rakeSide;
            if (m == Move.Roll) _rollSide = Rand() < .5f ? -1f : 1f;
            _mt[i] = 0f;
            _mcut[i] = -1f;
        }
        /// <summary>Cuts every running slot of move m; it fades out over 0.14 ticks.</summary>
        public void Cut(Move m)
        {
            if (m == Move.None) return;
            for (int k = 0; k < 2; k++)
            {
                int i = (int)m * 2 + k;
                if (_mt[i] >= 0f && _mcut[i] < 0f) _mcut[i] = _mt[i];
            }
        }
        /// <summary>How far into move m it is, in move ticks; -1 when it does not run.</summary>
        public float Into(Move m)
        {
            if (m == Move.None) return -1f;
            float best = -1f;
            for (int k = 0; k < 2; k++)
            {
                int i = (int)m * 2 + k;
                if (_mt[i] >= 0f && _mcut[i] < 0f) best = Mathf.Max(best, _mt[i] / Tk);
            }
            return best;
        }
        /// <summary>Ends every move at once.</summary>
        public void StopMoves()
        {
            for (int i = 0; i < _mt.Length; i++) { _mt[i] = -1f; _mcut[i] = -1f; }
        }
        /// <summary>A hit from one side (-1 left, +1 right) throws the body off for a moment.</summary>
        public void Flinch(float side)
        {
            _flSide = Mathf.Sign(side == 0f ? 1f : side);
            // Kicks the flinch spring the way Break kicks the brake spring (stiffness 20 / sqrt(size)).
            _flV += 20f / Mathf.Sqrt(size) / .573f;
        }
        /// <summary>A sudden charge start: kicks the brake spring backwards, a push-off lean.</summary>
        public void Burst() => Break(-1f);
        /// <summary>Pushes the paws off the face they hold, along the face normal.</summary>
        public void PushOff()
        {
            for (int i = 0; i < 4; i++) _pushAt[i] = pawAt[i];
            Vector3 n = faceN; n.y = 0f;
            _pushN = n.sqrMagnitude > 1e-6f ? -n.normalized : Vector3.back;
            _pushT = 0f;
        }
        /// <summary>A landing at downward speed down.</summary>
        public void Land(float down) => _give.Land(Mathf.Abs(down), size);
        /// <summary>Puts the rig down at feet facing yaw; the next Step snaps every smoothed value.</summary>
        public void Reset(Vector3 feet, float yaw)
        {
            this.feet = feet;
            this.yaw = yaw;
            _set = false;
            _give.Reset();
            _spine.Reset();
            StopMoves();
            _pushT = -1f;
            _fatigue = 0f;
            _bfOn = false; _bfK = 0f;
            for (int i = 0; i < 4; i++)
            {
                _wasStepping[i] = _facePlant[i] = _putHas[i] = _landHas[i] = _lbHas[i] = _faceHas[i] = false;
                landed[i] = false;
            }
            for (int i = 0; i < Count; i++) _lrHas[i] = false;
        }
        public float Fatigue => _fatigue;
        public float Trot => Mathf.Clamp01(_trotW);
        public float Gallop => Mathf.Clamp01(_gallopW);
        /// <summary>The effective blend weight of behaviour d.</summary>
        public float Weight(Do d) => _we[(int)d];
    }
}
