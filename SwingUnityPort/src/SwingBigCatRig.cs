/*
 * Procedurally animates a four-legged cat skeleton of 43 bones and writes world-space positions,
 * rotations and scales into pos, rot and scl. Anatomy turns a kind into body-relative landmarks
 * and bone lengths. Each instance draws its own small variations from a seeded xorshift generator.
 * Callers run Reset once, then set the public inputs (heading, speed, doing, air, cling, strike
 * timers and so on) and call Step each frame. Step smooths the front and rear headings and blends
 * pose weights, then runs the gait clock, trunk placement, foot planning and finally Solve, which
 * drives the spine, two-bone leg IK, neck, head, ears, eyes and a spring-driven tail.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    internal sealed class SwingBigCatRig
    {
        /// <summary>
        /// Per-kind proportions plus landmarks in unscaled body space: x is positive to the right
        /// side (left features use negated x), y is up, z is forward. The rig multiplies every
        /// value by its size.
        /// </summary>
        public sealed class Anatomy
        {
            public SwingBigCat.Kind kind;
            /// <summary>
            /// len, hgt and wid scale the z, y and x axes through B. head scales the head offsets
            /// and tail scales the tail length.
            /// </summary>
            public float len, hgt, wid, dep, head, tail, kg;

            /// <summary>
            /// S0 is where the Chest bone rests and H0 where the Pelvis rests. GHc and STc are
            /// offsets from S0 for the shoulder joint and scapula top, and HJp is an offset from H0
            /// for the hip joint. PawF and PawH are neutral footfalls at y = 0.
            /// </summary>
            public Vector3 S0, H0, GHc, STc, HJp, PawF, PawH;
            /// <summary>
            /// Segment lengths are fractions of hgt only. The foreleg chain is Hum+Rad+Mc and the
            /// hind chain is Fem+Tib+Mt. Pad, Back and Toe shape the paw, and HipH is the leg
            /// length used for the Froude ratio in Step.
            /// </summary>
            public float Hum, Rad, Mc, Fem, Tib, Mt, Pad, Back, Toe, HipH;
            public Vector3 NBc;
            public float NeckLen, HeadLen;
            public Vector3 Hinge, Eye, Ear, TailP;
            public float TailLen, HalfWide;

            /// <summary>
            /// Scales unit fractions per axis. For a Tiger (wid 0.98, hgt 0.90, len 1.05), B(0,
            /// 0.8, 0.42) gives (0, 0.72, 0.441).
            /// </summary>
            public Vector3 B(float x, float y, float z)
            {
                return new Vector3(x * wid, y * hgt, z * len);
            }

            /// <summary>
            /// Any kind not listed gets factors of 1 and kg 190. All landmarks are then derived
            /// from these factors, so a new kind only needs its own case line.
            /// </summary>
            public static Anatomy Of(SwingBigCat.Kind k)
            {
                Anatomy a = new Anatomy();
                a.kind = k;
                switch (k)
                {
                    case SwingBigCat.Kind.Lioness: a.len = 0.88f; a.hgt = 0.90f; a.wid = 0.84f; a.dep = 0.86f; a.head = 0.82f; a.tail = 0.92f; a.kg = 126f; break;
                    case SwingBigCat.Kind.Tiger: a.len = 1.05f; a.hgt = 0.90f; a.wid = 0.98f; a.dep = 0.95f; a.head = 0.96f; a.tail = 1.00f; a.kg = 220f; break;
                    case SwingBigCat.Kind.House: a.len = 1.00f; a.hgt = 0.97f; a.wid = 0.84f; a.dep = 0.88f; a.head = 1.18f; a.tail = 1.20f; a.kg = 4f; break;
                    default: a.len = 1.00f; a.hgt = 1.00f; a.wid = 1.00f; a.dep = 1.00f; a.head = 1.00f; a.tail = 1.00f; a.kg = 190f; break;
                }

                a.S0 = a.B(0f, 0.80f, 0.42f);
                a.H0 = a.B(0f, 0.80f, -0.45f);
                a.GHc = a.B(0.13f, -0.14f, 0.16f);
                a.STc = a.B(0.085f, 0.18f, -0.02f);
                a.HJp = a.B(0.12f, -0.03f, -0.05f);
                a.PawF = a.B(0.11f, 0f, 0.50f);
                a.PawH = a.B(0.11f, 0f, -0.52f);

                float h = a.hgt;
                // For a Lioness (hgt 0.90), Hum = 0.279 and Fem = 0.333. Leg proportions do not
                // change with len or wid.
                a.Hum = h * 0.31f;
                a.Rad = h * 0.30f;
                a.Mc = h * 0.11f;
                a.Fem = h * 0.37f;
                a.Tib = h * 0.34f;
                a.Mt = h * 0.155f;
                a.Pad = h * 0.035f;
                a.Back = h * 0.025f;
                a.Toe = h * 0.06f;
                a.HipH = h * 0.77f;
                a.NBc = a.B(0f, 0.05f, 0.20f);
                // The neck uses the mean of len and hgt. For a Tiger, (1.05 + 0.90) / 2 = 0.975,
                // and 0.975 × 0.36 gives about 0.351.
                a.NeckLen = 0.36f * Mathf.Lerp(a.len, a.hgt, 0.5f);
                float hd = a.head;
                // Head-relative offsets (Hinge, Eye, Ear) scale uniformly by head rather than
                // through B. They are added to the Head bone position, not to the body origin.
                a.HeadLen = 0.385f * hd;
                a.Hinge = new Vector3(0f, -0.06f, 0.10f) * hd;
                a.Eye = new Vector3(0.057f, 0.046f, 0.238f) * hd;
                a.Ear = new Vector3(0.092f, 0.062f, 0.095f) * hd;
                a.TailP = a.B(0f, 0.08f, -0.31f);
                a.TailLen = 0.95f * a.tail;
                a.HalfWide = 0.18f * a.wid;
                return a;
            }

            /// <summary>
            /// Writes the rest pose in body space into p and q, which must each hold at least Count
            /// entries. Every slot is cleared to zero and identity first, so bones not set below
            /// (such as paws) get defined values.
            /// </summary>
            public void Bind(Vector3[] p, Quaternion[] q)
            {
                Quaternion idn = Quaternion.identity;
                Quaternion zdn = Quaternion.LookRotation(Vector3.down, Vector3.forward);

                for (int i = 0; i < Count; i++) { p[i] = Vector3.zero; q[i] = idn; }
                // Root sits directly under the origin at chest height, not at the chest itself.
                p[0] = new Vector3(0f, S0.y, 0f);
                p[Pelvis] = H0;
                p[Chest] = S0;
                // Interior spine slots 1 to 5 of SpineBones are spaced evenly from hip to chest at
                // k/6. Slot 3 (Loin) lands exactly halfway.
                for (int k = 1; k < 6; k++)
                {
                    p[SwingBigCatRig.SpineBones[k]] = Vector3.Lerp(H0, S0, k / 6f);
                }

                // The neck base is offset from the chest. The three neck joints and the Head step
                // forward in thirds of NeckLen.
                Vector3 nb = S0 + NBc;
                p[Neck1] = nb;
                p[NeckM] = nb + Vector3.forward * (NeckLen / 3f);
                p[Neck2] = nb + Vector3.forward * (NeckLen * 2f / 3f);
                p[Head] = nb + Vector3.forward * NeckLen;
                p[Jaw] = p[Head] + Hinge;
                p[EarL] = p[Head] + Mirror(Ear, -1);
                p[EarR] = p[Head] + Ear;
                p[EyeL] = p[Head] + Mirror(Eye, -1);
                p[EyeR] = p[Head] + Eye;

                // Runs once for the left side (s = -1) and once for the right (s = +1). Fore
                // chains are contiguous indices Scap, Hum, Rad, Mc, paw, and hind chains are Fem,
                // Tib, Mt, paw, so fi+k and hi+k address them.
                for (int s = -1; s <= 1; s += 2)
                {
                    int fi = s < 0 ? ScapL : ScapR;
                    Vector3 st = S0 + Mirror(STc, s);
                    Vector3 g = S0 + Mirror(GHc, s);
                    p[fi] = st;
                    // The scapula bone is aimed from its top toward the shoulder joint.
                    q[fi] = Quaternion.LookRotation((g - st).normalized, Vector3.forward);
                    p[fi + 1] = g;
                    p[fi + 2] = g + Vector3.down * Hum;
                    p[fi + 3] = g + Vector3.down * (Hum + Rad);
                    p[fi + 4] = g + Vector3.down * (Hum + Rad + Mc);
                    // Limb segments hang straight down: zdn looks along -y with forward as its up
                    // vector. Paw bones keep identity.
                    q[fi + 1] = q[fi + 2] = q[fi + 3] = zdn;
                    int hi = s < 0 ? FemL : FemR;
                    Vector3 hj = H0 + Mirror(HJp, s);
                    p[hi] = hj;
                    p[hi + 1] = hj + Vector3.down * Fem;
                    p[hi + 2] = hj + Vector3.down * (Fem + Tib);
                    p[hi + 3] = hj + Vector3.down * (Fem + Tib + Mt);
                    q[hi] = q[hi + 1] = q[hi + 2] = zdn;
                }

                // The tail is laid straight back in TailN equal steps of TailLen / TailN, starting
                // at the tail root offset from the hip.
                Vector3 tp = H0 + TailP;
                Quaternion tq = Quaternion.LookRotation(Vector3.back, Vector3.up);
                for (int t = 0; t < TailN; t++)
                {
                    p[Tail0 + t] = tp + Vector3.back * (TailLen * t / TailN);
                    q[Tail0 + t] = tq;
                }
            }
        }

        /// <summary>
        /// Mutable gait state for one leg. plant, start and target are world points. ph is the
        /// fractional phase in the cycle and lpu the unwrapped phase. sw is swing progress from 0
        /// to 1, and landAt is the unwrapped phase at which the swing should end. reach is the IK
        /// stretch ratio from the last solve. pp through pStep hold the PoseLeg override output for
        /// this frame.
        /// </summary>
        private sealed class Leg
        {
            public int i;
            public int side;
            public bool fore;
            public bool idle;
            public bool posedLast;
            public Vector3 plant, start, target;
            public float sw, landAt, ph, lpu, reach;
            public float heelNow, heelLift, pitchNow, pitchLift, heelLand;
            public float tgtY, tgtYV;
            public bool tgtSet;
            public Vector3 sideP, sideV;
            public bool sideSet;
            public Vector3 pp, pm;
            public float pPitch, pOut, pw, pStep;
            public bool stance = true;
            public float stT = 1f;
        }

        /// <summary>
        /// Maps a leg index to the first bone of its chain (scapula for forelegs, femur for hind
        /// legs).
        /// </summary>
        public static int LegBone(int leg)
        {
            return leg == LF ? ScapL : leg == RF ? ScapR : leg == LH ? FemL : FemR;
        }

        /// <summary>
        /// Flips x for side -1 and leaves the vector unchanged for side +1, giving left/right
        /// symmetry from one right-side offset.
        /// </summary>
        public static Vector3 Mirror(Vector3 v, int side)
        {
            return new Vector3(v.x * side, v.y, v.z);
        }

        public readonly Anatomy A;
        /// <summary>
        /// Size multiplier that converts unscaled body units into world units everywhere in the
        /// rig.
        /// </summary>
        private readonly float _s;
        /// <summary>
        /// Per-instance multipliers drawn near 1 in the constructor. They vary rates, amplitudes
        /// and time constants so that several rigs do not move in lockstep.
        /// </summary>
        private readonly float _kBreath, _kBreathAmp, _kSway, _kSwayAmp, _kPant, _kChew, _kStrain, _kTwitch,
            _kStride, _kPose, _kLook, _kEar, _kTail, _kDeath, _kSpine;
        private readonly float _neckOff, _headOff, _sitLean;
        private readonly float _lieSide, _lieFlop, _curlSide, _sleepSide;
        private readonly bool _prefMirror;

        /// <summary>
        /// Free-running phase accumulators, advanced in Step at rates set by the matching _k
        /// multipliers.
        /// </summary>
        private float _pantPh, _chewPh, _strainPh, _twitchPh, _twitchFast;
        private bool _started;
        private bool _mirror;

        /// <summary>
        /// Bone indices. The tail takes 30 to 37 (Tail0 plus TailN), the four extra spine bones and
        /// NeckM are numbered after it at 38 to 42, and Count is 43.
        /// </summary>
        public const int Root = 0;
        public const int Pelvis = 1;
        public const int Loin = 2;
        public const int Chest = 3;
        public const int Neck1 = 4;
        public const int Neck2 = 5;
        public const int Head = 6;
        public const int Jaw = 7;
        public const int EarL = 8;
        public const int EarR = 9;
        public const int EyeL = 10;
        public const int EyeR = 11;
        public const int ScapL = 12;
        public const int HumL = 13;
        public const int RadL = 14;
        public const int McL = 15;
        public const int PawFL = 16;
        public const int ScapR = 17;
        public const int HumR = 18;
        public const int RadR = 19;
        public const int McR = 20;
        public const int PawFR = 21;
        public const int FemL = 22;
        public const int TibL = 23;
        public const int MtL = 24;
        public const int PawHL = 25;
        public const int FemR = 26;
        public const int TibR = 27;
        public const int MtR = 28;
        public const int PawHR = 29;
        public const int Tail0 = 30;
        public const int TailN = 8;
        public const int Spine1 = 38;
        public const int Spine2 = 39;
        public const int Spine4 = 40;
        public const int Spine5 = 41;
        public const int NeckM = 42;
        public const int Count = 43;

        /// <summary>
        /// Spine chain ordered from hip to chest. Trunk places the endpoints Pelvis and Chest, and
        /// Solve copies entries 1 to 5 from the spine solver.
        /// </summary>
        public static readonly int[] SpineBones = { Pelvis, Spine1, Spine2, Loin, Spine4, Spine5, Chest };
        public const int SpineN = 7;

        /// <summary>
        /// Legs are ordered LF, RF, LH, RH. Even indices are left (side -1) and indices below 2 are
        /// forelegs, so leg ^ 1 is the partner on the same girdle.
        /// </summary>
        public const int LF = 0, RF = 1, LH = 2, RH = 3;
        public const int DoStand = 0, DoSit = 1, DoLie = 2, DoSleep = 3, DoCrouch = 4, DoEat = 5;

        /// <summary>
        /// Number of touchdowns recorded during the current Step, at most 4. PlantedAt, PlantedLeg
        /// and PlantedIdle hold one entry per touchdown and are only valid up to this count.
        /// </summary>
        public int PlantedNow { get; private set; }
        /// <summary>
        /// Sign of this value picks the side the body falls toward when death or a knockdown starts
        /// from an upright pose.
        /// </summary>
        public int fallSide = 1;
        /// <summary>
        /// Per-leg value from 0 to 1. It shortens the leg's stance share, reduces its load in the
        /// bob and nod, and adds a limp when standing.
        /// </summary>
        public readonly float[] hurt = new float[4];
        /// <summary>
        /// Per-foreleg swipe time. Negative means no swipe; a non-negative value is the elapsed
        /// time fed to the beat envelope. biteT, pinT and coilT follow the same rule.
        /// </summary>
        public readonly float[] swipeT = { -1f, -1f };
        public float biteT = -1f;
        public float pinT = -1f;
        public float coilT = -1f;
        public float coilFor = 0.30f;
        /// <summary>
        /// Climbing state per leg: the world-space hold, where the current swing began, whether a
        /// hold has been captured, whether the leg is swinging, and a smoothed fold amount with its
        /// velocity.
        /// </summary>
        private readonly Vector3[] _clHold = new Vector3[4];
        private readonly Vector3[] _clFrom = new Vector3[4];
        private readonly bool[] _clHas = new bool[4];
        private readonly bool[] _clSw = new bool[4];
        private readonly float[] _clFold = new float[4];
        private readonly float[] _clFoldV = new float[4];
        /// <summary>
        /// True only while climbing is at least half blended in, this leg has captured a hold, and
        /// it is not mid-swing.
        /// </summary>
        public bool ClingHeld(int leg) { return _wCling > 0.5f && _clHas[leg] && !_clSw[leg]; }
        /// <summary>
        /// Projects a world point onto the plane through clingAt with normal clingN. A normal with
        /// squared length at most 0.5 counts as no surface, and the point is returned unchanged.
        /// With clingN = (0,0,1) and clingAt.z = 2, a point at z 2.3 moves to z 2.
        /// </summary>
        private Vector3 ClingOnFace(Vector3 w)
        {
            if (clingN.sqrMagnitude <= 0.5f) return w;
            return w - clingN * Vector3.Dot(w - clingAt, clingN);
        }
        /// <summary>
        /// Returns an unscaled body-space paw target for climbing over one cycle u in [0,1). For u
        /// below 0.6 the paw holds a fixed world point while the body moves past it. From 0.6 it
        /// swings in an arc to the front of the stride (stride1), where the next hold is set.
        /// </summary>
        private Vector3 ClingPaw(int leg, Vector3 mid, float stride, float u, float lift)
        {
            // Limit on drift from mid before the hold is re-anchored. With len 1 this is 0.34
            // along z and 0.17 along x.
            float lim = 0.34f * A.len;
            // Floor on size so that dividing by it when converting world holds back to body space
            // never divides by zero.
            float s = Mathf.Max(0.001f, _s);
            Vector3 stride1 = mid + new Vector3(0f, 0f, 0.5f * stride);
            bool foldUp = u >= 0.6f;
            // Until climbing is half blended in, or before a hold exists, the paw follows the
            // scripted sweep and records its world point. A hold only counts as captured once the
            // weight reaches 0.5.
            if (!_clHas[leg] || _wCling < 0.5f)
            {
                float along = foldUp ? Mathf.Lerp(-0.5f, 0.5f, Smooth((u - 0.6f) / 0.4f)) : Mathf.Lerp(0.5f, -0.5f, u / 0.6f);
                Vector3 p0 = mid + new Vector3(0f, foldUp ? lift * Mathf.Sin(Mathf.PI * (u - 0.6f) / 0.4f) : 0f, along * stride);
                _clHold[leg] = ClingOnFace(Xf(p0 * s));
                _clHas[leg] = _wCling >= 0.5f;
                _clSw[leg] = foldUp;
                _clFrom[leg] = _clHold[leg];
                return p0;
            }
            if (foldUp)
            {
                // On the first swing frame, the current hold becomes the start of the arc, so the
                // paw leaves from where it actually was.
                if (!_clSw[leg]) { _clSw[leg] = true; _clFrom[leg] = _clHold[leg]; }
                float lt = (u - 0.6f) / 0.4f;
                // Delays the move by 10% of the swing and finishes it at 90%. For example, lt =
                // 0.5 gives Smooth(0.5) = 0.5.
                float lk = Smooth((lt - 0.1f) / 0.8f);
                Vector3 lf0 = InvXf(_clFrom[leg]) / s;
                Vector3 pf = Vector3.Lerp(lf0, stride1, lk);
                pf.y = Mathf.Lerp(lf0.y, stride1.y, lk) + lift * Mathf.Sin(Mathf.PI * lt);
                // The hold is preset to the stride front during the swing, so stance resumes fixed
                // at the landing point.
                _clHold[leg] = ClingOnFace(Xf(stride1 * s));
                return pf;
            }
            _clSw[leg] = false;
            // In stance, the stored world hold is converted back to body space each frame. This
            // keeps the paw pinned in the world while the body advances.
            Vector3 p = InvXf(_clHold[leg]) / s;
            float dz = p.z - mid.z, dx = p.x - mid.x;
            // If the hold drifts past the limit, it is clamped back within range, set to the face
            // (y = 0), and stored again as a new world hold.
            if (Mathf.Abs(dz) > lim || Mathf.Abs(dx) > 0.5f * lim)
            {
                p.z = mid.z + Mathf.Clamp(dz, -lim, lim);
                p.x = mid.x + Mathf.Clamp(dx, -0.5f * lim, 0.5f * lim);
                p.y = 0f;
                _clHold[leg] = ClingOnFace(Xf(p * s));
            }
            return p;
        }
        /// <summary>
        /// Event times start at -9 so every "time since" window reads as already elapsed on the
        /// first frames.
        /// </summary>
        private float _earFlickL = -9f, _earFlickR = -9f;
        private float _blinkT = -9f, _blinkLen = 0.15f;
        private float _lid = 1f;
        private float _flickT = -9f, _flickDir = 1f;
        private float _twitchT = -9f;
        private float _swayAmp = 7f, _swayRate = 1.3f;
        private float _breathRate = 0.35f;
        public const float FlinchFor = 0.55f;

        public float flinchT = -1f;
        public Vector3 flinchDir;
        public readonly Vector3[] PlantedAt = new Vector3[4];
        public readonly int[] PlantedLeg = new int[4];
        public readonly bool[] PlantedIdle = new bool[4];

        /// <summary>
        /// Optional callback that returns ground height at a world point. When it is null, GroundY
        /// uses the root height C.y.
        /// </summary>
        public Func<Vector3, float> ground;
        /// <summary>
        /// _beta is the duty factor (fraction of a cycle in stance), _fwdFrac is the share of
        /// stance travel placed ahead of the neutral foot, and _tStance is the stance duration in
        /// seconds.
        /// </summary>
        private float _beta = 0.66f, _fwdFrac = 0.5f, _tStance = 0.66f;

        /// <summary>
        /// Yaws in degrees of the front girdle, rear girdle and their midpoint. The rear trails the
        /// front, which bends the body through turns.
        /// </summary>
        private float _front, _rear, _frontV, _rearV, _mid;
        private float _bandT, _bandG;
        /// <summary>
        /// _phi is the gait phase in cycles and _g the gait level from 0 to 2, blending the walk,
        /// trot and gallop tables in OffsetOf. _gw is how much gait motion is applied, _f is stride
        /// frequency and _lam is stride length.
        /// </summary>
        private float _phi, _g, _gV, _gw, _gwV, _f, _lam;
        private float _stalkW, _stalkWV;
        private bool _clock;

        /// <summary>
        /// Pose weights, each damped within 0 to 1, with SmoothDamp velocities on the next line.
        /// The standing share is whatever their sum leaves of 1.
        /// </summary>
        private float _wSit, _wLie, _wSide, _wCrouch, _wEat, _wAir, _wDeadCrumple;
        private float _wSitV, _wLieV, _wSideV, _wCrouchV, _wEatV, _wAirV, _wCrumpleV;
        private float _side0, _deadW, _deadWV;
        private bool _crumpled;
        /// <summary>
        /// _deadT and _knockT stay negative while the body is not in those states. _speedWas is
        /// negative until the first Step, which seeds it.
        /// </summary>
        private float _deadT = -1f, _knockT = -1f, _sideSign = 1f, _speedWas = -1f;
        private float _airTPose;
        private float _pitchX, _pitchV;
        private float _wCling, _wClingV;
        private float _wCoil, _wCoilV, _wPounce, _wPounceV, _pinIn, _pinInV;
        /// <summary>
        /// _lon is the smoothed forward acceleration in units of g (positive means speeding up).
        /// _lead blends from 0 to 1 between the two lead-leg orders and _leadTo is its goal.
        /// </summary>
        private float _lon, _lonV, _acc, _accV, _lead, _leadTo, _turnFor;
        public float rearLag, lookLead, roarWind, pitchEase;
        public bool stalkLow;
        private Vector3 _jS, _jSV, _jH, _jHV;
        private float _toss, _tossV;
        private float _gS, _gSV, _gH, _gHV, _bobS;
        /// <summary>
        /// Chest and pelvis positions and rotations in body space, written by Trunk and read by the
        /// spine, legs, neck and tail.
        /// </summary>
        private Vector3 _S, _H;
        private Quaternion _qc, _qp;
        /// <summary>
        /// _yawQ is the yaw about _mid. _bodyQ adds the flight pitch and the sideways lay, and both
        /// feed Xf and InvXf.
        /// </summary>
        private Quaternion _bodyQ = Quaternion.identity;
        private Quaternion _yawQ = Quaternion.identity;

        /// <summary>
        /// Pivot height in body space (_pivY) and the world-relative height it maps to (_pivTo).
        /// They differ while lying on the side, so the body drops onto its flank.
        /// </summary>
        private float _pivY;
        private float _pivTo;
        private float _breath;
        private float _lookYaw, _lookPitch, _lookPitchV, _lookW, _lookWV;
        private float _lookIdleYaw, _lookIdlePitch, _lookNext;
        private float _earL, _earR, _earLV, _earRV, _earWantL, _earWantR, _earNextL, _earNextR;
        private float _flat, _flatV;
        private float _blinkAt, _lidV;
        private float _flickAt;
        private float _twitchAt;
        private float _swayPh, _swayAmpV, _swayRateV;
        private bool _tailSet;
        private float _neckP, _neckPV, _headP, _headPV, _jaw, _jawV;
        private float _clYaw;

        /// <summary>
        /// Per-segment tail yaw and pitch in degrees with spring velocities. _tp holds TailN+1
        /// joint points, the last being the tip.
        /// </summary>
        private readonly float[] _tYaw = new float[TailN];
        private readonly float[] _tPitch = new float[TailN];
        private readonly float[] _tYawV = new float[TailN];
        private readonly float[] _tPitchV = new float[TailN];
        private readonly Vector3[] _tp = new Vector3[TailN + 1];

        private readonly SwingSpine _spine;
        /// <summary>
        /// Xorshift state; it must never be zero, since a zero state would only ever produce zeros.
        /// </summary>
        private uint _rs;
        private float _t;

        /// <summary>
        /// C is the world root point that the body stands over, and heading is the desired yaw in
        /// degrees. speed is compared with 9.81 in the Froude ratio, so it is in position units per
        /// second.
        /// </summary>
        public Vector3 C;
        public float heading;
        public float speed;
        public bool stalk;
        public int doing;
        public bool dead;
        public bool knocked;
        public bool air;
        public int bound;
        public float airT;
        public float arcPitch;
        public float open, snarl, pant;
        public bool lookOn;
        public Vector3 lookAt;
        public float roarYaw;
        public float gather;
        public bool strikeOn;
        public Vector3 strikeAt;
        public float coilDeep;
        public float pounceAir;
        /// <summary>
        /// Climbing inputs: cling above 0.5 turns climbing on, clingPh is the climbing cycle phase,
        /// and clingGo (clamped to 0 to 1) scales stride length.
        /// </summary>
        public float cling, clingPh, clingGo;
        public Vector3 clingAt;
        public Vector3 clingN;
        private float _clDip = 0f, _clDipV = 0f;
        private float _clB = 0f, _clBV = 0f;
        private float _clO = 0f, _clOV = 0f;
        private readonly SwingBigCatRig.Leg[] _legs;

        /// <summary>
        /// Per-bone world output arrays, all sized Count. scl stays one except for the chest
        /// breathing and the eye lids.
        /// </summary>
        public readonly Vector3[] pos = new Vector3[Count];
        public readonly Quaternion[] rot = new Quaternion[Count];
        public readonly Vector3[] scl = new Vector3[Count];

        /// <summary>
        /// The seed is mixed by a multiply and xor and the first four outputs are thrown away.
        /// Every variation is then drawn in a fixed order, so a given seed always gives the same
        /// look. Inserting or reordering a draw changes every instance.
        /// </summary>
        public SwingBigCatRig(Anatomy a, float size, int seed)
        {
            A = a;
            _s = size;
            _rs = (uint)(seed * unchecked((int)0x9E3779B1) ^ unchecked((int)0x9E3779B9));
            // A zero state would lock the generator at zero, so it is replaced by 1.
            if (_rs == 0u) _rs = 1u;
            for (int w = 0; w < 4; w++) Rand();

            _legs = new Leg[4];
            for (int i = 0; i < 4; i++)
            {
                // Even legs are left (side -1) and legs 0 and 1 are forelegs, matching the LF, RF,
                // LH, RH constants.
                _legs[i] = new Leg { i = i, fore = i < 2, side = (i % 2 == 0) ? -1 : 1 };
            }

            for (int i = 0; i < Count; i++)
            {
                scl[i] = Vector3.one;
                rot[i] = Quaternion.identity;
            }

            _kBreath = Rand(0.86f, 1.14f);
            _kBreathAmp = Rand(0.85f, 1.15f);
            _breath = Rand(0f, Mathf.PI * 2f);
            _kSway = Rand(0.86f, 1.14f);
            _kSwayAmp = Rand(0.85f, 1.15f);
            _swayPh = Rand(0f, Mathf.PI * 2f);
            _kPant = Rand(0.87f, 1.13f);
            _pantPh = Rand(0f, Mathf.PI * 2f);
            _kChew = Rand(0.87f, 1.13f);
            _chewPh = Rand(0f, Mathf.PI * 2f);
            _kStrain = Rand(0.87f, 1.13f);
            _strainPh = Rand(0f, 1f);
            _kTwitch = Rand(0.87f, 1.13f);
            _twitchPh = Rand(0f, 5f);
            _twitchFast = Rand(0f, Mathf.PI * 2f);
            _kStride = Rand(0.93f, 1.07f);
            _kPose = Rand(0.86f, 1.16f);
            _kLook = Rand(0.8f, 1.25f);
            _kEar = Rand(0.8f, 1.25f);
            _kTail = Rand(0.9f, 1.1f);
            _kDeath = Rand(0.87f, 1.13f);
            _kSpine = Rand(0.88f, 1.12f);
            _neckOff = Rand(-3f, 3f);
            _headOff = Rand(-4f, 4f);
            _sitLean = Rand(-4f, 4f);
            _lieSide = Rand() < 0.5f ? -1f : 1f;
            _lieFlop = Rand(0.2f, 1f);
            _curlSide = Rand() < 0.5f ? -1f : 1f;
            _sleepSide = Rand() < 0.5f ? -1f : 1f;
            _prefMirror = Rand() < 0.5f;
            _mirror = _prefMirror;
            _phi = Rand();
            // The initial lead matches the preferred mirror, so the first gait starts without a
            // lead transition.
            _lead = _leadTo = _mirror ? 1f : 0f;

            _spine = new SwingSpine(SpineN, null);
        }

        /// <summary>
        /// 32-bit xorshift with shifts 13, 17 and 5. The top 24 bits are scaled by 1/2^24, giving a
        /// float in [0, 1) with no rounding up to 1.
        /// </summary>
        private float Rand()
        {
            uint x = _rs;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _rs = x;
            return (x >> 8) * (1f / 16777216f);
        }

        private float Rand(float a, float b)
        {
            return a + (b - a) * Rand();
        }

        /// <summary>
        /// Places the rig at c facing yaw with all motion at rest; call it before Step. Each foot
        /// starts at its neutral spot plus small random jitter and is snapped to ground height.
        /// </summary>
        public void Reset(Vector3 c, float yaw)
        {
            C = c;
            heading = yaw;
            _front = _rear = _mid = yaw;
            _frontV = _rearV = 0f;
            speed = 0f;
            _clock = false;
            _gw = _gwV = 0f;
            // The look direction keeps its current offset from the new heading, so a look in
            // progress is not lost.
            _lookW = yaw + _lookYaw;
            _lookWV = 0f;
            _yawQ = Quaternion.Euler(0f, _mid, 0f);
            _bodyQ = _yawQ;
            // No lay has been applied, so the pivot maps to itself and Xf reduces to C plus the
            // yaw rotation.
            _pivY = _pivTo = A.S0.y * _s;

            foreach (Leg l in _legs)
            {
                l.stance = true;
                l.idle = false;
                l.sw = 0f;
                l.stT = 1f;
                l.tgtSet = false;
                l.heelNow = l.heelLift = l.pitchNow = l.pitchLift = 0f;
                l.plant = Neutral(l, 0f) + Quaternion.Euler(0f, yaw, 0f) *
                    new Vector3(Rand(-0.025f, 0.025f), 0f, Rand(-0.04f, 0.04f)) * _s;
                l.plant.y = GroundY(l.plant);
                l.start = l.target = l.plant;
            }

            _gS = _gH = _gSV = _gHV = 0f;
            _jS = _jSV = _jH = _jHV = Vector3.zero;
            _toss = _tossV = 0f;
            _give.Reset();
            _pitchX = _pitchV = 0f;
            _spine.Reset();
            _tailSet = false;
        }

        /// <summary>
        /// Re-expresses all world-space state after the reference frame moves by rotation q and
        /// translation t. Only the yaw part of q is added to the stored angles, and the leg points
        /// are transformed in full.
        /// </summary>
        public void Rebase(Quaternion q, Vector3 t)
        {
            float dY = q.eulerAngles.y;
            C = t + q * C;
            heading += dY;
            _front += dY;
            _rear += dY;
            _mid += dY;
            _lookW += dY;

            foreach (Leg l in _legs)
            {
                // tgtY is carried by transforming a point at that height above the target, so the
                // smoothed ground height stays in step with the moved target.
                l.tgtY = (t + q * new Vector3(l.target.x, l.tgtY, l.target.z)).y;
                l.plant = t + q * l.plant;
                l.start = t + q * l.start;
                l.target = t + q * l.target;
            }

            for (int i = 0; i < TailN; i++) _tYaw[i] += dY;
        }

        public float Front { get { return _front; } }
        public float PivotHeight { get { return _pivY; } }
        public float DeathPace { get { return _kDeath; } }
        /// <summary>
        /// Sum of the resting pose weights, capped at 1. Crouch, air and climbing weights are not
        /// included.
        /// </summary>
        public float Lying { get { return Mathf.Clamp01(_wSit + _wLie + _wEat + _wSide); } }
        /// <summary>
        /// Adds an impulse to the chest (girdle not 1) or hip (girdle 1) offset spring. The
        /// direction is taken into the yaw frame and any upward part is dropped; a zero direction
        /// defaults to backward. With strength 1 at size 1 it adds 1.3 to the velocity, capped at
        /// 2.6 times size, and also kicks the head toss, capped at 45.
        /// </summary>
        public void Jolt(Vector3 dir, int girdle, float strength)
        {
            Vector3 l = Quaternion.Inverse(_yawQ) * dir;
            l.y = Mathf.Min(l.y, 0f);
            l = l.sqrMagnitude > 1e-6f ? l.normalized : Vector3.back;
            l *= 1.3f * strength * _s;
            if (girdle == 1) _jHV = Vector3.ClampMagnitude(_jHV + l, 2.6f * _s);
            else _jSV = Vector3.ClampMagnitude(_jSV + l, 2.6f * _s);
            _tossV = Mathf.Min(_tossV + 28f * strength, 45f);
        }
        private readonly SwingHeave.Give _give = new SwingHeave.Give();
        /// <summary>
        /// Passes the landing speed and size to the shared give spring, whose fore and hind drops
        /// lower the girdles in Trunk.
        /// </summary>
        public void Land(float downSpeed) { _give.Land(downSpeed, _s); }

        /// <summary>
        /// Smoothstep with its input clamped to 0 to 1. For example, 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Paw travel along the stride over one climbing cycle: a linear slide from +0.5 to -0.5
        /// for u below 0.6, then an eased return to +0.5. At u = 0.3 it is 0.
        /// </summary>
        private static float ClingAlong(float u)
        {
            return u < 0.6f ? Mathf.Lerp(0.5f, -0.5f, u / 0.6f) : Mathf.Lerp(-0.5f, 0.5f, Smooth((u - 0.6f) / 0.4f));
        }

        /// <summary>
        /// Lift bump for the swing part of the climbing cycle. It is 0 for u below 0.6 and peaks at
        /// 1 when u = 0.8.
        /// </summary>
        private static float ClingOff(float u)
        {
            return u < 0.6f ? 0f : Mathf.Sin(Mathf.PI * (u - 0.6f) / 0.4f);
        }

        /// <summary>
        /// Exponential approach with time constant tau. When dt equals tau, x covers about 63% of
        /// the gap.
        /// </summary>
        private static float Ease(float x, float to, float dt, float tau)
        {
            return x + (to - x) * (1f - Mathf.Exp(-dt / Mathf.Max(0.001f, tau)));
        }

        /// <summary>
        /// SmoothDamp with no speed cap. A zero, negative or NaN dt returns x unchanged, because
        /// the test is written as !(dt &gt; 0).
        /// </summary>
        private static float Damp(float x, float to, ref float v, float T, float dt)
        {
            if (!(dt > 0f)) return x;
            return Mathf.SmoothDamp(x, to, ref v, Mathf.Max(0.001f, T), float.PositiveInfinity, dt);
        }

        /// <summary>
        /// Clamps the result to 0 to 1 and zeroes any velocity still pushing outward, so the weight
        /// does not stay pinned at a bound and lag when the target reverses.
        /// </summary>
        private static float Damp01(float x, float to, ref float v, float T, float dt)
        {
            x = Damp(x, to, ref v, T, dt);
            if (x < 0f)
            {
                x = 0f;
                if (v < 0f) v = 0f;
            }
            else if (x > 1f)
            {
                x = 1f;
                if (v > 0f) v = 0f;
            }
            return x;
        }

        /// <summary>
        /// Closed-form step of an underdamped spring toward the target. z must stay below 1 and w
        /// above 0, since wd divides b. Near rest it snaps exactly to the target so tiny residues
        /// do not persist.
        /// </summary>
        private static void Spring(ref float x, ref float v, float to, float w, float z, float dt)
        {
            if (dt <= 0f) return;
            float x0 = x - to;
            if (x0 * x0 < 1e-12f && v * v < 1e-10f)
            {
                x = to;
                v = 0f;
                return;
            }
            float wd = w * Mathf.Sqrt(1f - z * z);
            float zw = z * w;
            float decay = Mathf.Exp(-zw * dt);
            float cos = Mathf.Cos(wd * dt);
            float sin = Mathf.Sin(wd * dt);
            float b = (v + zw * x0) / wd;
            x = to + decay * (x0 * cos + b * sin);
            v = decay * ((b * wd - zw * x0) * cos - (x0 * wd + zw * b) * sin);
        }

        /// <summary>
        /// The same closed-form spring in three dimensions, pulling toward zero. It is used for the
        /// jolt offsets of the chest and hip.
        /// </summary>
        private static void Spring3(ref Vector3 x, ref Vector3 v, float w, float z, float dt)
        {
            if (dt <= 0f) return;
            if (x.sqrMagnitude < 1e-12f && v.sqrMagnitude < 1e-10f)
            {
                x = v = Vector3.zero;
                return;
            }
            float wd = w * Mathf.Sqrt(1f - z * z);
            float zw = z * w;
            float decay = Mathf.Exp(-zw * dt);
            float cos = Mathf.Cos(wd * dt);
            float sin = Mathf.Sin(wd * dt);
            Vector3 b = (v + zw * x) / wd;
            Vector3 nx = decay * (x * cos + b * sin);
            v = decay * ((b * wd - zw * x) * cos - (x * wd + zw * b) * sin);
            x = nx;
        }

        /// <summary>
        /// Uses the root height when no ground callback is set.
        /// </summary>
        private float GroundY(Vector3 r)
        {
            return ground == null ? C.y : ground(r);
        }

        /// <summary>
        /// Extra time added to a wind-up when BlowWindK is not 1, with K clamped to 0.3 to 3. With
        /// BlowWindK 2, a 0.08 s wind-up gains 0.08, so SwipeWind becomes 0.16 and SwipeHit 0.23.
        /// </summary>
        private static float BlowSh(float wind) { return wind * (Mathf.Clamp(BlowWindK, 0.3f, 3f) - 1f); }
        /// <summary>
        /// Extra recovery time from the hold end to the finish, scaled the same way by
        /// BlowRecoverK.
        /// </summary>
        private static float BlowRest(float hold, float end) { return (end - hold) * (Mathf.Clamp(BlowRecoverK, 0.3f, 3f) - 1f); }
        /// <summary>
        /// Strike timings are in unscaled seconds. The *Beats helpers multiply them by MoveTime of
        /// the size, so the same move takes a different time at a different size.
        /// </summary>
        public static float SwipeWind { get { return 0.08f + BlowSh(0.08f); } }
        public static float SwipeHit { get { return 0.15f + BlowSh(0.08f); } }
        public static float SwipeHold { get { return 0.27f + BlowSh(0.08f); } }
        public static float SwipeFor { get { return 0.5f + BlowSh(0.08f) + BlowRest(0.27f, 0.5f); } }
        public static float PinWind { get { return 0.2f + BlowSh(0.2f); } }
        public static float PinHit { get { return 0.32f + BlowSh(0.2f); } }
        public static float PinHold { get { return 0.56f + BlowSh(0.2f); } }
        public static float PinFor { get { return 0.88f + BlowSh(0.2f) + BlowRest(0.56f, 0.88f); } }
        public static float BiteWind { get { return 0.08f + BlowSh(0.08f); } }
        public static float BiteHit { get { return 0.17f + BlowSh(0.08f); } }
        public static float BiteShake { get { return 0.62f + BlowSh(0.08f); } }
        public static float BiteFor { get { return 0.85f + BlowSh(0.08f) + BlowRest(0.62f, 0.85f); } }
        /// <summary>
        /// Only a bound body strains. The pull is a sin² pulse filling the first 22% of each strain
        /// cycle, and the rest of the cycle is 0.
        /// </summary>
        private float Strain()
        {
            if (bound != 1) return 0f;
            float p = Mathf.Repeat(_strainPh, 1f);
            if (p >= 0.22f) return 0f;
            float sn = Mathf.Sin(p / 0.22f * 3.1415927f);
            return sn * sn;
        }
        /// <summary>
        /// Each leg's twitch window is offset by its index in a 5-unit cycle and lasts 1 unit. A
        /// fast sine of amplitude 0.015 is shaped by a sin² envelope.
        /// </summary>
        private float Twitch(int leg)
        {
            float p = Mathf.Repeat(_twitchPh + leg, 5f);
            if (p >= 1f) return 0f;
            float beat = Mathf.Sin(p * 3.1415927f);
            return Mathf.Sin(_twitchFast + leg) * 0.015f * beat * beat;
        }
        /// <summary>
        /// Weight carried by a leg during the gait: 0 in swing and a half sine over the stance
        /// portion ph/beta. At ph = beta/2 it is 1.
        /// </summary>
        private float GaitLoad(Leg l)
        {
            if (!l.stance) return 0f;
            float x = l.ph < _beta ? l.ph / _beta : 1f;
            return Mathf.Sin(Mathf.PI * Mathf.Clamp01(x));
        }

        /// <summary>
        /// Without gait the load is a flat 0.5, blending to the phase-driven load as _gw rises.
        /// </summary>
        private float Load(Leg l)
        {
            return Mathf.Lerp(0.5f, GaitLoad(l), _gw);
        }

        /// <summary>
        /// Advances the whole rig by dt. The order matters: Poses refreshes the weights used by the
        /// gait maths, and Trunk sets _bodyQ and the pivot that Xf uses. Feet then reads and writes
        /// leg state through Xf, and Solve turns it all into bones.
        /// </summary>
        public void Step(float dt, float now)
        {
            _t = now;
            PlantedNow = 0;

            // On the first Step, idle timers are scheduled at random offsets from now rather than
            // from zero, so they do not all fire at once.
            if (!_started)
            {
                _started = true;
                _blinkAt = now + Rand(0.3f, 4f);
                _earNextL = now + Rand(0.1f, 2.5f);
                _earNextR = now + Rand(0.1f, 2.5f);
                _flickAt = now + Rand(0.5f, 5f);
                _lookNext = now + Rand(0.2f, 3f);
                _twitchAt = now + Rand(0f, 1.2f);
            }

            _pantPh += dt * 9f * _kPant;
            _chewPh += dt * 5f * _kChew;
            _strainPh += dt * 0.45f * _kStrain;
            _twitchPh += dt * 0.7f * _kTwitch;
            _twitchFast += dt * 23f * _kTwitch;

            // A dead, knocked or bound body does not steer its girdles.
            bool still = dead || knocked || bound > 0;

            if (!still)
            {
                // Above speed 3 the girdles turn faster, and in the air faster still. tauA, maxA
                // and tauB, maxB set the front and rear smoothing.
                bool stalkTau = speed > 3f;
                float tauA = air ? 0.05f : stalkTau ? 0.08f : 0.16f;
                float tauB = air ? 0.05f : stalkTau ? 0.07f : 0.14f;
                float maxA = air ? 900f : stalkTau ? 520f : 300f;
                float maxB = air ? 900f : stalkTau ? 600f : 340f;
                // rearLag blends toward a quick front and a slow, rate-limited rear, both timed by
                // MoveTime, so the hips trail further behind in turns.
                float rw = Mathf.Clamp01(rearLag);
                float mT = SwingHeave.MoveTime(_s);
                tauA = Mathf.Lerp(tauA, 0.06f * mT, rw);
                maxA = Mathf.Lerp(maxA, 760f, rw);
                tauB = Mathf.Lerp(tauB, 0.4f * mT, rw);
                maxB = Mathf.Lerp(maxB, 90f, rw);
                _front = Mathf.SmoothDampAngle(_front, heading, ref _frontV, tauA, maxA, dt);
                _rear = Mathf.SmoothDampAngle(_rear, _front, ref _rearV, tauB, maxB, dt);
                float gap = Mathf.DeltaAngle(_rear, _front);
                // Limits the front-to-rear twist to 80 degrees; a 100-degree gap pulls the rear to
                // 80 behind the front.
                if (Mathf.Abs(gap) > 80f) _rear = _front - Mathf.Sign(gap) * 80f;
            }
            else
            {
                // While still, the angular velocities decay by exp(-20 dt), about 0.73 per frame
                // at 60 Hz, and the angles coast to a stop.
                float d = Mathf.Exp(-dt * 20f);
                _frontV *= d;
                _rearV *= d;
                _front += _frontV * dt;
                _rear += _rearV * dt;
            }

            // Midpoint taken along the shorter arc, so wrapping past 360 does not flip it.
            _mid = _rear + Mathf.DeltaAngle(_rear, _front) * 0.5f;
            float bend = Mathf.DeltaAngle(_rear, _front);

            Poses(dt);

            float posed = Mathf.Clamp01(_wSit + _wLie + _wSide + _wEat + _wAir + _wCling);

            // Froude ratio f = v² / (9.81 × leg length). With HipH 0.77, size 1 and speed 3 it is
            // about 1.19.
            float legKg = A.HipH * _s;
            float fr = (still || air) ? 0f : speed;
            float f = fr * fr / (9.81f * legKg);
            // The target gait level is the sum of two Band terms, each keeping its own state in
            // _bandT and _bandG. The sum is damped and clamped to 0 to 2.
            float gTgt = SwingHeave.Band(f, 0.45f, 0.70f, 0.35f, 0.55f, ref _bandT)
                       + SwingHeave.Band(f, 1.5f, 2.2f, 1.15f, 1.85f, ref _bandG);
            _g = Mathf.Clamp(Damp(_g, gTgt, ref _gV, 0.15f, dt), 0f, 2f);
            // Share of running above the trot: 0 up to g = 1, rising to 1 at g = 2.
            float run = Mathf.Max(0f, _g - 1f);
            // Stride length from leg length, a factor falling from 2.6 to 2.25 toward the trot,
            // and f^0.3, shortened by up to 12% when running, with a floor of 0.55 times size. At
            // f = 1.19 and g = 1 this gives about 0.77 × 2.25 × 1.054 ≈ 1.83.
            _lam = Mathf.Max(legKg * Mathf.Lerp(2.6f, 2.25f, Mathf.Min(_g, 1f)) * Mathf.Pow(Mathf.Max(f, 0.02f), 0.30f) * (1f - 0.12f * run),
                             0.55f * _s);
            _stalkW = Damp01(_stalkW, stalk ? 1f : 0f, ref _stalkWV, 0.2f, dt);
            _lam *= (1f - 0.2f * _stalkW) * _kStride;
            // Strides per second. At speed 3 with a stride of 1.83 that is about 1.64 cycles per
            // second.
            _f = fr / _lam;

            bool wasClock = _clock;
            // The clock runs only while moving and less than half posed. The other legs then hold
            // or re-step in Feet.
            _clock = fr > 0.05f && posed < 0.5f;
            // When the clock starts from near rest, phase and lead are re-rolled, with a 75%
            // chance of keeping the preferred lead.
            if (_clock && !wasClock && _gw < 0.05f)
            {
                _phi = Rand();
                _mirror = Rand() < 0.75f ? _prefMirror : !_prefMirror;
                _lead = _leadTo = _mirror ? 1f : 0f;
                _turnFor = 0f;
            }
            if (_clock) _phi += _f * dt;
            _gw = Damp01(_gw, _clock ? 1f : 0f, ref _gwV, 0.1f, dt);
            // Duty factor falls from 0.66 at a walk to 0.48 at a trot, then toward lo as running
            // grows. For example, g = 0.5 gives 0.57. Braking adds up to 0.14, capped at 0.8.
            float lo = Mathf.Clamp(0.38f - 0.009f * f, 0.27f, 0.36f);
            _beta = _g <= 1f ? Mathf.Lerp(0.66f, 0.48f, _g) : Mathf.Lerp(0.48f, lo, run);
            _beta = Mathf.Min(0.8f, _beta + 0.14f * Mathf.Clamp01(-_lon));
            // Stance duration in seconds. The 1e-3 floor keeps it finite at a standstill.
            _tStance = _beta / Mathf.Max(_f, 1e-3f);
            _fwdFrac = Mathf.Lerp(0.5f, 0.42f, run);

            // During a fast run, a sustained yaw rate above 22 degrees per second held for more
            // than 0.25 s picks the lead: a positive turn sets lead 0 and a negative turn sets
            // lead 1.
            if (run > 0.4f && _gw > 0.5f && !air)
            {
                float ytv = _frontV;
                // Accumulates time spent turning one way, restarts at a single frame when the
                // direction flips, and decays while the turn rate is below the threshold.
                _turnFor = Mathf.Abs(ytv) > 22f
                    ? (Mathf.Sign(ytv) == Mathf.Sign(_turnFor) || _turnFor == 0f ? _turnFor + Mathf.Sign(ytv) * dt : Mathf.Sign(ytv) * dt)
                    : Mathf.MoveTowards(_turnFor, 0f, dt);
                if (Mathf.Abs(_turnFor) > 0.25f) _leadTo = _turnFor > 0f ? 0f : 1f;
            }
            else
            {
                _turnFor = 0f;
                if (run < 0.1f) _leadTo = _lead;
            }
            // The lead changes gradually at a rate tied to stride frequency (at least 0.5), and
            // _mirror follows the side of the midpoint.
            _lead = Mathf.MoveTowards(_lead, _leadTo, dt * Mathf.Max(_f, 0.5f) * 2.2f);
            _mirror = _lead > 0.5f;
            // The first call seeds the previous speed, so the first acceleration reads as zero.
            if (_speedWas < 0f) _speedWas = speed;
            float sd = dt > 0f ? (speed - _speedWas) / dt : 0f;
            _speedWas = speed;
            _acc = Damp(_acc, (still || air) ? 0f : Mathf.Clamp(sd, -40f, 40f), ref _accV, 0.07f, dt);
            // _lon springs toward acceleration in g, clamped to -1.6 to 1.1. Its frequency falls
            // with the square root of size, so larger bodies pitch more slowly.
            Spring(ref _lon, ref _lonV, Mathf.Clamp(_acc / 9.81f, -1.6f, 1.1f), 11f / Mathf.Sqrt(Mathf.Max(0.3f, _s)), 0.5f, dt);

            Springs(dt);
            Trunk(dt, bend, run);
            Feet(dt, posed);
            Solve(dt, run);
        }

        /// <summary>
        /// Advances the body-pitch, landing-give, jolt and head-toss springs before Trunk reads
        /// them.
        /// </summary>
        private void Springs(float dt)
        {
            if (air)
            {
                _airTPose = airT;
                // In the air, pitch follows arcPitch scaled by the air or climbing weight. With
                // pitchEase set it is damped; otherwise it is copied directly and its rate is
                // stored (clamped to ±400) so the ground spring continues smoothly after landing.
                float fd = arcPitch * Mathf.Max(_wAir, _wCling);
                if (pitchEase > 0.001f) _pitchX = Damp(_pitchX, fd, ref _pitchV, pitchEase, dt);
                else
                {
                    if (dt > 0f) _pitchV = Mathf.Clamp((fd - _pitchX) / dt, -400f, 400f);
                    _pitchX = fd;
                }
            }
            else
            {
                Spring(ref _pitchX, ref _pitchV, 0f, 13f, 0.62f, dt);
            }

            _give.Step(dt, 0.16f * _s * A.hgt);
            Spring3(ref _jS, ref _jSV, 14f, 0.45f, dt);
            Spring3(ref _jH, ref _jHV, 14f, 0.45f, dt);
            Spring(ref _toss, ref _tossV, 0f, 16f, 0.5f, dt);
        }

        /// <summary>
        /// Turns state flags into pose weights. Death is scripted and returns early, a knockdown or
        /// binding forces the side pose, and rest poses apply only when free, on the ground and not
        /// walking.
        /// </summary>
        private void Poses(float dt)
        {
            float wantSit = 0f, wantLie = 0f, side = 0f, crouch = 0f, eat = 0f;
            bool walking = speed > 0.05f;

            _deadW = Damp01(_deadW, dead ? 1f : 0f, ref _deadWV, 0.25f, dt);

            if (dead)
            {
                // On the first dead frame, the current side weight is captured and, if nearly
                // upright, the fall side is taken from fallSide.
                if (_deadT < 0f)
                {
                    _deadT = 0f;
                    _crumpled = false;
                    _side0 = Mathf.Clamp01(_wSide);
                    if (_side0 < 0.05f) _sideSign = fallSide >= 0 ? 1f : -1f;
                }
                _deadT += dt * _kDeath;

                float rest = 1f - _side0;
                // The crumple rises as k² over 0.28 s of death time and fades from 0.35 s over 0.6
                // s, scaled by how upright the body was. At 0.14 s, k = 0.5 gives a quarter of
                // rest.
                float k = Mathf.Clamp01(_deadT / 0.28f);
                _wDeadCrumple = k * k * rest * (1f - Smooth((_deadT - 0.35f) / 0.6f));

                // A single landing impact when the crumple completes, weaker if the body was
                // already sitting, lying or eating.
                if (!_crumpled && _deadT >= 0.28f)
                {
                    _crumpled = true;
                    Land(2.4f * rest * (1f - Mathf.Clamp01(_wSit + _wLie + _wEat)));
                }
                float sideK = Smooth((_deadT - 0.12f) / 0.8f);
                // The side weight is scripted directly and its velocity zeroed, so the damped pose
                // resumes without a jump if death clears.
                _wSide = _side0 + rest * sideK * sideK;
                _wSideV = 0f;
                float o = _kPose;
                _wSit = Damp01(_wSit, 0f, ref _wSitV, 0.18f * o, dt);
                _wLie = Damp01(_wLie, 0f, ref _wLieV, 0.34f * o, dt);
                _wEat = Damp01(_wEat, 0f, ref _wEatV, 0.26f * o, dt);
                _wCrouch = Damp01(_wCrouch, 0f, ref _wCrouchV, 0.18f * o, dt);
                _wAir = Damp01(_wAir, 0f, ref _wAirV, 0.13f * o, dt);
                _wCling = Damp01(_wCling, 0f, ref _wClingV, 0.13f * o, dt);
                _wCoil = Damp01(_wCoil, 0f, ref _wCoilV, 0.10f, dt);
                _wPounce = Damp01(_wPounce, 0f, ref _wPounceV, 0.10f, dt);
                return;
            }

            _deadT = -1f;
            _wDeadCrumple = Damp01(_wDeadCrumple, 0f, ref _wCrumpleV, 0.18f, dt);

            if (knocked || bound > 0)
            {
                if (_knockT < 0f)
                {
                    _knockT = 0f;
                    if (_wSide < 0.05f) _sideSign = fallSide >= 0 ? 1f : -1f;
                }
                _knockT += dt;
                side = 1f;
            }
            else if (_knockT >= 0f) _knockT = -1f;

            // Climbing needs the cling input and a free, unbound body.
            bool lick = cling > 0.5f && !knocked && bound == 0;
            float mT = SwingHeave.MoveTime(_s);
            _wAir = Damp01(_wAir, air && !lick ? 1f : 0f, ref _wAirV, air ? 0.05f : 0.06f, dt);
            _wCling = Damp01(_wCling, lick ? 1f : 0f, ref _wClingV, (lick ? 0.07f : 0.06f) * mT, dt);
            // Once climbing has almost faded, every captured hold is dropped, so the next climb
            // captures fresh ones.
            if (_wCling < 0.02f) for (int k = 0; k < 4; k++) _clHas[k] = false;
            // The coil builds with coilT over 70% of coilFor (at least 0.04 s), scaled by
            // coilDeep.
            float coilUp = coilT >= 0f && !knocked && bound == 0
                ? Mathf.Clamp01(coilDeep) * Smooth(coilT / Mathf.Max(0.04f, 0.7f * coilFor)) : 0f;
            _wCoil = Damp01(_wCoil, coilUp, ref _wCoilV, coilT >= 0f ? 0.04f : 0.06f * mT, dt);
            _wPounce = Damp01(_wPounce, air && !lick ? Mathf.Clamp01(pounceAir) : 0f, ref _wPounceV, 0.07f, dt);
            _pinIn = Damp01(_pinIn, pinT >= 0f ? 1f : 0f, ref _pinInV, pinT >= 0f ? 0.035f * mT : 0.01f, dt);

            if (!knocked && bound == 0 && !air && !walking)
            {
                // Only the first matching rest action applies, and sleeping uses the side pose
                // with a per-instance preferred side.
                if (doing == DoSit) wantSit = 1f;
                else if (doing == DoLie) wantLie = 1f;
                else if (doing == DoSleep)
                {
                    side = 1f;
                    if (_wSide < 0.02f) _sideSign = _sleepSide;
                }
                else if (doing == DoCrouch) crouch = 1f;
                else if (doing == DoEat) eat = 1f;
            }

            // Crouch takes the largest of its sources: stalking, snarling, or gathering for a
            // leap.
            if (stalk && walking) crouch = Mathf.Max(crouch, 0.8f);
            if (stalk && stalkLow && !air) crouch = Mathf.Max(crouch, walking ? 0.85f : 0.95f);
            crouch = Mathf.Max(crouch, 0.65f * snarl);
            crouch = Mathf.Max(crouch, gather);

            // Time constants for the side weight: falling when knocked 0.14 s and when bound 0.26
            // s, rising back 0.30 s. A voluntary lie-down takes 0.76 s and getting up 0.42 s.
            float speedTime = (knocked || bound > 0) ? ((side > _wSide) ? (knocked ? 0.14f : 0.26f) : 0.30f)
                           : side > _wSide ? 0.76f : 0.42f;
            float kp = _kPose;
            _wSide = Damp01(_wSide, side, ref _wSideV, speedTime * kp, dt);
            _wSit = Damp01(_wSit, wantSit, ref _wSitV, 0.36f * kp, dt);
            _wLie = Damp01(_wLie, wantLie, ref _wLieV, 0.42f * kp, dt);
            _wEat = Damp01(_wEat, eat, ref _wEatV, 0.38f * kp, dt);
            _wCrouch = Damp01(_wCrouch, crouch, ref _wCrouchV, 0.24f * kp, dt);
        }

        /// <summary>
        /// Blends every override pose for one leg into weighted averages. Outputs are the paw
        /// (scaled by size), metacarpal direction, paw pitch, outward splay, total weight clamped
        /// to 1, and step, the share coming from the sit, lie and coil poses whose paws are
        /// grounded and hopped into place.
        /// </summary>
        private void PoseLeg(int leg, float dt, out Vector3 paw, out Vector3 mDir, out float pitch, out float outward, out float w, out float step)
        {
            bool fore = leg < 2;
            int side = (leg % 2 == 0) ? -1 : 1;

            paw = Vector3.zero;
            mDir = Vector3.zero;
            pitch = 0f;
            outward = 0f;
            w = 0f;
            step = 0f;

            if (!fore) AddPose(_wSit, A.B(0.15f * side, 0f, 0.10f), new Vector3(0f, 0.06f, -1f), 0f, 0.6f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            float floor = _wLie + _wEat;
            if (fore) AddPose(floor, A.B(0.12f * side, 0f, 0.8f), new Vector3(0f, 0.12f, -1f), 0f, 0.35f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            else AddPose(floor, A.B(0.20f * side + 0.07f * _lieSide * _lieFlop, 0f, -0.30f), new Vector3(0f, 0.08f, -1f), 0f, 0.7f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            if (!fore && _wCoil > 1e-4f) AddPose(_wCoil * (1f - _gw), A.B(0.13f * side, 0f, -0.34f), new Vector3(0f, 0.45f, 1f), 28f, 0.25f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            // Only the poses added above this line count toward step; the side, air, cling and
            // strike poses that follow place the paw directly.
            step = w;

            Leg l = _legs[leg];
            // Lying on the side: trunk is the side the body rolls toward. Legs on that side are
            // "high" and held further out, and the others lie closer to the midline.
            if (_wSide > 1e-4f)
            {
                float trunk = -_sideSign;
                bool high = side == (int)trunk;
                float wy = high ? 0.12f * trunk : 0.01f * trunk;
                Vector3 p = fore
                    ? A.B(wy, high ? 0.18f : 0.23f, high ? 0.72f : 0.80f)
                    : A.B(wy, high ? 0.16f : 0.21f, high ? -0.72f : -0.64f);
                if (bound == 1)
                {
                    p = fore
                        ? A.B(0.07f * trunk + (high ? 0f : 0.03f * -trunk), 0.30f, 0.62f)
                        : A.B(0.07f * trunk + (high ? 0f : 0.03f * -trunk), 0.28f, -0.58f);
                }
                // The first frame snaps to the target (raised 0.06 when dead). Later frames smooth
                // toward it, more slowly for the lower legs of a dead body.
                if (!l.sideSet) { l.sideP = p + (dead ? Vector3.up * 0.06f : Vector3.zero); l.sideV = Vector3.zero; l.sideSet = true; }
                else if (dt > 0f) l.sideP = Vector3.SmoothDamp(l.sideP, p, ref l.sideV, dead ? (high ? 0.12f : 0.30f) : 0.14f, float.PositiveInfinity, dt);
                p = l.sideP;
                if (bound == 1) p.y += Strain() * 0.05f * (fore ? 1f : -1f);
                else if (bound == 2) p.z += Twitch(leg);
                // Between 1.3 s and 2.9 s after death, the upper hind leg paddles through two
                // cycles (sin of 4πk) with a fading amplitude.
                if (dead && !fore && high && _deadT > 1.30f && _deadT < 2.90f)
                {
                    float k = (_deadT - 1.30f) / 1.6f;
                    p.z += Mathf.Sin(k * Mathf.PI * 4f) * 0.07f * _s * (1f - k) * Smooth(k / 0.1f);
                }
                AddPose(_wSide, p, new Vector3(0f, 1f, -0.35f), 20f, 0f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            }
            else l.sideSet = false;

            if (_wAir > 1e-4f)
            {
                // The air pose runs in three stages by time: rising over 0.42 s, then a tuck, then
                // reaching for landing from 0.56 s over 0.3 s.
                float u = _airTPose;
                float ris = Smooth(u / 0.42f);
                float fall = Smooth((u - 0.56f) / 0.3f);
                Vector3 p, m;
                float q;
                if (fore)
                {
                    p = Vector3.Lerp(Vector3.Lerp(A.B(0.11f * side, 0.42f, 0.98f), A.B(0.10f * side, 0.42f, 0.64f), ris), A.B(0.11f * side, -0.02f, 0.90f), fall);
                    m = Vector3.Lerp(Vector3.Lerp(new Vector3(0f, 0.45f, -1f), new Vector3(0f, -0.25f, -1f), ris), new Vector3(0f, 0.60f, -1f), fall);
                    q = Mathf.Lerp(Mathf.Lerp(-10f, 55f, ris), -8f, fall);
                    // A pounce pushes the forepaws further forward and wider, blending in from
                    // 0.22 s.
                    float pn = _wPounce * Smooth((u - 0.22f) / 0.26f);
                    if (pn > 1e-4f)
                    {
                        p = Vector3.Lerp(p, A.B(0.21f * side, 0.30f, 1.12f), pn);
                        m = Vector3.Lerp(m, new Vector3(0.1f * side, 0.15f, -1f), pn);
                        q = Mathf.Lerp(q, -38f, pn);
                    }
                }
                else
                {
                    p = Vector3.Lerp(Vector3.Lerp(A.B(0.11f * side, 0.16f, -1.08f), A.B(0.12f * side, 0.34f, -0.36f), ris), A.B(0.12f * side, 0.16f, -0.60f), fall);
                    m = new Vector3(0f, 0.55f, 1f);
                    q = Mathf.Lerp(Mathf.Lerp(40f, 22f, ris), 12f, fall);
                }
                // Keeps the paws at the same height relative to the chest when the chest rises
                // above its bind height.
                p.y += (_S.y - A.S0.y * _s) / _s;
                AddPose(_wAir, p, m, q, 0f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            }

            if (_wCling > 1e-4f)
            {
                // The diagonal pairs LF/RH and RF/LH climb half a cycle apart.
                float o = leg == LF || leg == RH ? 0f : 0.5f;
                float ka = clingPh + o;
                float s = ka - Mathf.Floor(ka);
                float go = Mathf.Clamp01(clingGo);
                float along = s < 0.6f ? Mathf.Lerp(0.5f, -0.5f, s / 0.6f)
                                       : Mathf.Lerp(-0.5f, 0.5f, Smooth((s - 0.6f) / 0.4f));
                float off = s < 0.6f ? 0f : Mathf.Sin(Mathf.PI * (s - 0.6f) / 0.4f);
                Vector3 lim = fore
                    ? A.B(0.19f * side, 0f, 0.66f)
                    : A.B(0.17f * side, 0f, -0.44f);
                // Against a known surface, paws hold world points through ClingPaw; otherwise they
                // only sweep along z and lift.
                if (clingN.sqrMagnitude > 0.5f)
                {
                    lim = ClingPaw(leg, lim, (fore ? ClingReach : 0.18f * (ClingReach / 0.22f)) * A.len * go, s, 0.10f * A.hgt * Mathf.Max(go, 0.35f));
                }
                else
                {
                    lim.z += along * (fore ? ClingReach : 0.18f * (ClingReach / 0.22f)) * A.len * go;
                    lim.y += off * 0.10f * A.hgt * go;
                }
                Vector3 m = fore ? new Vector3(0.15f * side, 1f, -0.25f) : new Vector3(0.10f * side, 0.80f, 0.70f);
                float fold = s >= 0.6f ? Mathf.Sin(Mathf.PI * (s - 0.6f) / 0.4f) * Mathf.Max(go, 0.35f) : 0f;
                // The fold is smoothed with a lag that grows with the square root of size, then
                // used for paw pitch.
                _clFold[leg] = dt > 0f ? Mathf.SmoothDamp(_clFold[leg], fold, ref _clFoldV[leg], 0.05f * Mathf.Sqrt(Mathf.Max(1f, _s)), float.PositiveInfinity, dt) : fold; fold = _clFold[leg];
                AddPose(_wCling, lim, m, (fore ? 8f : 25f) + (fore ? 46f : 24f) * fold, 0.35f, ref paw, ref mDir, ref pitch, ref outward, ref w);
            }

            // The pin pose lifts both forepaws from a raised start and brings them down ahead as
            // the hit stage advances.
            if (fore && pinT >= 0f && !dead && bound == 0 && PinBeats(out float a, out float up, out float pk, out float fb))
            {
                float k = a * fb * _pinIn;
                if (k > 1e-4f)
                {
                    Vector3 fromP = A.B(0.13f * side, 0.62f, 0.80f);
                    fromP.y += (_S.y - A.S0.y * _s) / _s;
                    Vector3 p = Vector3.Lerp(fromP, A.B(0.09f * side, 0f, 1.06f), up);
                    Vector3 m = Vector3.Lerp(new Vector3(0f, 0.25f, -1f), new Vector3(0f, 1f, 0.15f), up);
                    AddPose(k, p, m, Mathf.Lerp(-30f, Mathf.Lerp(-12f, 0f, pk), up), 0.2f, ref paw, ref mDir, ref pitch, ref outward, ref w);
                }
            }

            if (fore && swipeT[leg] >= 0f && !dead && bound == 0 && SwipeBeats(leg, out float wk, out float hk, out float fk, out float on))
            {
                float k = wk * on;
                if (k > 1e-4f)
                {
                    Vector3 m = Vector3.Lerp(A.B(0.15f * side, 0.40f, 0.60f), A.B(0.03f * side, 0.50f, 1.22f), hk);
                    m.y += (_S.y - A.S0.y * _s) / _s;
                    if (strikeOn)
                    {
                        // The strike point is taken into body space and clamped to 92% of foreleg
                        // reach from the shoulder. It is kept at least 0.12 len ahead of the
                        // shoulder and no lower than pad height.
                        Vector3 v = InvXf(strikeAt) / Mathf.Max(0.01f, _s);
                        Vector3 sh = A.S0 + Mirror(A.GHc, side);
                        Vector3 d = v - sh;
                        float lim = 0.92f * (A.Hum + A.Rad + A.Mc);
                        if (d.magnitude > lim) d = d.normalized * lim;
                        v = sh + d;
                        v.z = Mathf.Max(v.z, sh.z + 0.12f * A.len);
                        v.y = Mathf.Max(v.y, A.Pad);
                        m = Vector3.Lerp(m, new Vector3(Mathf.Lerp(m.x, v.x, 0.6f), v.y, v.z), 0.85f * hk);
                    }
                    Vector3 p = Vector3.Lerp(m, A.B(0.08f * side, 0f, 1.02f), fk);
                    Vector3 d0 = new Vector3(0f, 1f, 0.35f);
                    Vector3 d1 = new Vector3(0f, 0.35f, -1f);
                    Vector3 d2 = new Vector3(0f, 1f, -0.25f);
                    Vector3 q = Vector3.Lerp(Vector3.Lerp(d0, d1, hk), d2, fk);
                    AddPose(k, p, q, Mathf.Lerp(Mathf.Lerp(70f, -25f, hk), 0f, fk), 0.10f,
                        ref paw, ref mDir, ref pitch, ref outward, ref w);
                }
            }

            // Divides the sums by total weight to get averages. Above a total of 1 this averages
            // the poses; below 1 the leg blends toward its own gait pose in SolveLeg.
            if (w > 1e-4f)
            {
                step = step / w;
                paw = paw / w;
                mDir = mDir.sqrMagnitude > 1e-6f ? mDir.normalized : Vector3.up;
                pitch = pitch / w;
                outward = outward / w;
            }

            w = Mathf.Clamp01(w);
            paw = paw * _s;
        }

        /// <summary>
        /// Accumulates one weighted pose; the direction is normalised first so each pose counts
        /// equally. Weights at or below 1e-4 are skipped.
        /// </summary>
        internal static void AddPose(float wt, Vector3 p, Vector3 m, float pt, float o, ref Vector3 pa, ref Vector3 ma, ref float pi, ref float ou, ref float ww)
        {
            if (wt <= 1e-4f) return;
            pa += p * wt;
            ma += m.normalized * wt;
            pi += pt * wt;
            ou += o * wt;
            ww += wt;
        }

        /// <summary>
        /// Computes chest and hip positions and rotations in body space. It layers climbing bend,
        /// gait bob, surge and roll, then a weighted average of pose positions, strike offsets,
        /// ground following, landing give, jolts, and finally the yaw bend and the pitch from the
        /// hip-to-chest axis.
        /// </summary>
        private void Trunk(float dt, float bend, float gal)
        {
            float s = _s;
            Vector3 S = A.S0 * s;
            Vector3 H = A.H0 * s;
            float chestPitch = 0f;
            float pelvPitch = 0f;
            float chestRoll = 0f;
            float pelvRoll = 0f;
            float bobS = 0f;
            _clYaw = 0f;
            float clRollS = 0f;
            float clRollH = 0f;

            if (_wCling > 1e-4f)
            {
                float u0 = clingPh - Mathf.Floor(clingPh);
                float u1 = u0 + 0.5f;
                u1 -= Mathf.Floor(u1);
                float go = Mathf.Clamp01(clingGo) * _wCling;
                // Climbing bend follows the difference between the diagonal pairs' stride
                // positions. At u0 = 0, ClingAlong(0) - ClingAlong(0.5) = 0.5 + 0.333, so with 22
                // degrees the bend is about 18.3 times go.
                float bendTo = go * ClingBendDeg * (ClingAlong(u0) - ClingAlong(u1)) * CatBackK;
                float tau = 0.06f * Mathf.Sqrt(Mathf.Max(1f, _s));
                _clB = dt > 0f ? Mathf.SmoothDamp(_clB, bendTo, ref _clBV, tau, float.PositiveInfinity, dt) : bendTo;
                bendTo = _clB;
                bend += bendTo;
                _clYaw = 0.5f * bendTo;
                float offTo = ClingOff(u0) - ClingOff(u1);
                _clO = dt > 0f ? Mathf.SmoothDamp(_clO, offTo, ref _clOV, tau, float.PositiveInfinity, dt) : offTo;
                offTo = _clO;
                clRollS = -go * ClingRollDeg * offTo * CatBackK;
                clRollH = go * ClingRollDeg * offTo * CatBackK;
            }

            if (_gw > 1e-4f)
            {
                float gw = _gw;
                // In a walk the bob has a positive amplitude, so the body rises on loaded legs. It
                // turns negative toward the trot and fades as running takes over.
                float bob = _g <= 1f ? Mathf.Lerp(0.022f, -0.03f, _g) : -0.03f * (1f - gal);
                float lf = GaitLoad(_legs[LF]);
                float rf = GaitLoad(_legs[RF]);
                float lh = GaitLoad(_legs[LH]);
                float rh = GaitLoad(_legs[RH]);
                // Mean summed load of a leg pair over a cycle (each leg averages 2β/π).
                // Subtracting it keeps the bob centred on zero.
                float mean = 4f * _beta / Mathf.PI;
                lf *= 1f - 0.5f * hurt[LF];
                rf *= 1f - 0.5f * hurt[RF];
                lh *= 1f - 0.5f * hurt[LH];
                rh *= 1f - 0.5f * hurt[RH];
                bobS = gw * bob * (lf + rf - mean) * 0.5f * s * A.hgt;
                float bobH = gw * bob * (lh + rh - mean) * 0.5f * s * A.hgt;
                // While running, each girdle adds the SwingHeave.Girdle term, fed by the phase,
                // both legs' touchdown offsets, duty factor, period and leg length.
                if (gal > 1e-4f)
                {
                    float legLen = A.HipH * s;
                    float period = 1f / Mathf.Max(_f, 1e-3f);
                    float k = gw * gal;
                    bobS += k * SwingHeave.Girdle(_phi, TouchDown(LF), TouchDown(RF), _beta, period, legLen, 0.065f, 0.09f, 0.008f, 0.055f);
                    bobH += k * SwingHeave.Girdle(_phi, TouchDown(LH), TouchDown(RH), _beta, period, legLen, 0.065f, 0.09f, 0.008f, 0.055f);
                }
                S.y += bobS;
                H.y += bobH;
                // Chest and hip surge in opposite directions once per cycle, only while galloping.
                float surge = gw * Mathf.Cos(Mathf.PI * 2f * (_phi - 0.32f)) * 0.045f * gal * s * A.len * CatBackK;
                S.z += surge;
                H.z -= surge;
                float walk = 1f - Mathf.Min(_g, 1f);
                chestRoll = -(lf - rf) * 3.5f * walk * gw * CatBackK;
                pelvRoll = (-(lh - rh) * 3f * walk * CatBackK - (hurt[LH] - hurt[RH]) * 4f) * gw;
                S.x += (rf - lf) * 0.012f * s * walk * gw * CatBackK;
                H.x += (rh - lh) * 0.012f * s * walk * gw * CatBackK;
                // Turn lean from yaw rate times speed over g, clamped to ±0.5 rad, then 60% of it
                // in degrees.
                float lean = Mathf.Clamp(-_frontV * Mathf.Deg2Rad * speed / 9.81f, -0.5f, 0.5f) * Mathf.Rad2Deg * 0.6f * gw;
                chestRoll += lean;
                pelvRoll += lean;
            }

            // The standing share is what remains after every pose weight, and it scales the
            // standing positions below.
            float stand = Mathf.Max(0f, 1f - _wSit - _wLie - _wSide - _wEat - _wAir - _wCrouch - _wDeadCrumple - _wCling);
            Vector3 sumS = S * stand;
            Vector3 sumH = H * stand;
            float wSum = stand;
            // Adds one pose's unscaled chest and hip positions, weighted and scaled by size, to
            // the running average.
            void Pose(float wt, Vector3 sp, Vector3 hp)
            {
                if (wt <= 1e-4f) return;
                sumS += sp * (wt * s);
                sumH += hp * (wt * s);
                wSum += wt;
            }
            Pose(_wSit, A.B(0f, 0.66f, 0.36f), A.B(0f, 0.33f, -0.22f));
            Pose(_wLie + _wEat, A.B(0f, 0.42f, 0.40f), A.B(0f, 0.38f, -0.42f));
            Pose(_wSide, A.B(0f, 0.72f, 0.40f), A.B(0f, 0.72f, -0.44f));
            Pose(_wCrouch, A.S0 + A.B(0f, -0.20f, -0.02f), A.H0 + A.B(0f, -0.15f, 0.02f));
            Pose(_wDeadCrumple, A.S0 + A.B(0f, -0.30f, -0.04f), A.H0 + A.B(0f, -0.26f, 0.02f));
            float arc = Smooth(_airTPose / 0.42f) * (1f - Smooth((_airTPose - 0.56f) / 0.3f));
            Pose(_wAir, A.S0 + A.B(0f, 0.02f, Mathf.Lerp(0.05f, -0.02f, arc)), A.H0 + A.B(0f, 0.02f, Mathf.Lerp(-0.05f, 0.04f, arc)));
            Pose(_wCling, A.S0 + new Vector3(0f, ClingChestOff * A.hgt - A.S0.y, 0f), A.H0 + new Vector3(0f, (ClingChestOff + 0.02f) * A.hgt - A.H0.y, 0.02f * A.len));
            if (wSum > 1e-4f)
            {
                S = sumS / wSum;
                H = sumH / wSum;
            }
            // The gait bob's share after averaging, kept so NeckHead can counter it on the head.
            _bobS = wSum > 1e-4f ? bobS * stand / wSum : 0f;

            pelvPitch += _wSit * (10f + _sitLean);
            pelvRoll += (_wLie + _wEat) * 10f * _lieSide * _lieFlop;
            // Gait rolls only apply in proportion to standing. Climbing roll is added afterwards
            // at full strength.
            chestRoll *= stand;
            pelvRoll *= stand;
            chestRoll += clRollS;
            pelvRoll += clRollH;

            // Strike and posture offsets only apply to a living, unbound body.
            if (!dead && bound == 0)
            {
                StrikeTrunk(out Vector3 dS, out float dHz, out float dHy, out float strikeRoll);
                S += dS * s;
                H.z += dHz * s;
                H.y += dHy * s;
                chestRoll += strikeRoll;
                pelvRoll += 0.35f * strikeRoll;
                SetTrunk(ref S, ref H, ref pelvRoll, s);
            }

            // Ground height is sampled under the chest along _front and under the hip along _rear,
            // clamped to ±0.9. It is skipped when lying on the side, airborne or climbing.
            float onGround = 1f - Mathf.Clamp01(_wSide + _wAir + _wCling);
            float gS = 0f;
            float gH = 0f;
            if (ground != null && onGround > 1e-3f)
            {
                gS = Mathf.Clamp(ground(C + Quaternion.Euler(0f, _front, 0f) * new Vector3(0f, 0f, A.S0.z * s)) - C.y, -0.9f, 0.9f) * onGround;
                gH = Mathf.Clamp(ground(C + Quaternion.Euler(0f, _rear, 0f) * new Vector3(0f, 0f, A.H0.z * s)) - C.y, -0.9f, 0.9f) * onGround;
            }
            _gS = Damp(_gS, gS, ref _gSV, 0.07f, dt);
            _gH = Damp(_gH, gH, ref _gHV, 0.07f, dt);
            S.y += _gS;
            H.y += _gH;
            float upright = 1f - Mathf.Clamp01(_wSide);
            // Landing give lowers the girdles only in proportion to being upright.
            S.y -= _give.fore * upright;
            H.y -= _give.hind * upright;
            S += _jS;
            H += _jH;

            // The bend is split evenly: the chest and hip rotate by opposite halves about their
            // midpoint.
            float half = bend * 0.5f;
            Quaternion qS = Quaternion.Euler(0f, half, 0f);
            Quaternion qH = Quaternion.Euler(0f, -half, 0f);
            Vector3 mid = (S + H) * 0.5f;
            S = mid + qS * (S - mid);
            H = mid + qH * (H - mid);
            Vector3 axis = S - H;
            float pitch = Mathf.Atan2(axis.y, new Vector2(axis.x, axis.z).magnitude) * Mathf.Rad2Deg;
            _qc = Quaternion.Euler(-(pitch + chestPitch), half, chestRoll);
            _qp = Quaternion.Euler(-(pitch + pelvPitch), -half, pelvRoll);
            _S = S;
            _H = H;

            // Full side weight rolls the body 90 degrees toward _sideSign.
            float lay = 90f * _sideSign * _wSide;
            _yawQ = Quaternion.Euler(0f, _mid, 0f);
            _bodyQ = _yawQ * Quaternion.Euler(-_pitchX, 0f, 0f) * Quaternion.Euler(0f, 0f, lay);
            float piv = (S.y + H.y) * 0.5f - 0.05f * s * A.hgt;
            _pivY = piv;
            // As the lay grows, the pivot maps toward HalfWide above the ground, so a body lying
            // on its side rests on its flank.
            _pivTo = Mathf.Lerp(piv, A.HalfWide * s, Mathf.Clamp01(Mathf.Abs(lay) / 90f));
        }

        private float TouchDown(int leg)
        {
            return LegOff(leg);
        }

        /// <summary>
        /// Own phase offset, blended toward the partner's by _lead, with the gap wrapped to ±0.5.
        /// At g = 2, LF is 0.3 and RF is 1.42: the gap 1.12 wraps to 0.12, so lead 1 gives LF 0.42
        /// and RF 1.30, swapping their timing.
        /// </summary>
        private float LegOff(int leg)
        {
            float own = OffsetOf(leg, _g);
            float d = OffsetOf(leg ^ 1, _g) - own;
            d -= Mathf.Round(d);
            return own + d * _lead;
        }

        /// <summary>
        /// Posture offsets on the girdles. Speeding up dips and pushes the chest forward, braking
        /// raises the chest and drops the hips, and a coil sinks the body and shivers the hips. It
        /// also applies roar and mouth-open posture and a quick flinch drop.
        /// </summary>
        private void SetTrunk(ref Vector3 S, ref Vector3 H, ref float pelvR, float s)
        {
            float h = A.hgt * s;
            float l = A.len * s;
            float mT = SwingHeave.MoveTime(_s);
            float free = 1f - Mathf.Clamp01(_wSide + _wAir + _wCling + _wSit + _wLie + _wEat);
            float accel = Mathf.Max(0f, _lon) * free;
            float brake = Mathf.Max(0f, -_lon) * free;
            S.y += (-0.03f * accel + 0.045f * brake) * h;
            S.z += (0.02f * accel - 0.015f * brake) * l;
            H.y += (0.012f * accel - 0.065f * brake) * h;
            H.z += (0.01f * accel - 0.025f * brake) * l;
            float coil = _wCoil;
            if (coil > 1e-4f)
            {
                S.y -= 0.15f * h * coil;
                S.z -= 0.015f * l * coil;
                H.y -= 0.21f * h * coil;
                H.z += 0.06f * l * coil;
                if (coilT >= 0f)
                {
                    float u = coilT / Mathf.Max(0.05f, coilFor);
                    // The hip shiver runs from 30% to 95% of the coil time, at a rate scaled by
                    // MoveTime.
                    pelvR += Mathf.Sin(coilT * 24f / mT) * 6f * coil * Smooth((u - 0.3f) / 0.25f) * (1f - Smooth((u - 0.75f) / 0.2f));
                }
            }
            S.y += (-0.045f * roarWind + 0.025f * open) * h;
            S.z += (-0.01f * roarWind + 0.02f * open) * l;
            float flinch = FlinchK();
            if (flinch > 1e-4f)
            {
                S.y -= 0.07f * h * flinch;
                H.y -= 0.035f * h * flinch;
            }
        }

        /// <summary>
        /// Fills the wind, hit, follow and on envelopes for a swipe, timed by MoveTime, and returns
        /// whether the move is active.
        /// </summary>
        private bool SwipeBeats(int leg, out float wk, out float hk, out float fk, out float on)
        {
            float mT = SwingHeave.MoveTime(_s);
            SwingHeave.Beats(swipeT[leg], SwipeWind * mT, SwipeHit * mT, SwipeHold * mT, SwipeFor * mT, out wk, out hk, out fk, out on);
            return on > 1e-4f;
        }

        private bool BiteBeats(out float wk, out float hk, out float fk, out float on)
        {
            float mT = SwingHeave.MoveTime(_s);
            SwingHeave.Beats(biteT, BiteWind * mT, BiteHit * mT, BiteShake * mT, BiteFor * mT, out wk, out hk, out fk, out on);
            return on > 1e-4f;
        }

        private bool PinBeats(out float wk, out float hk, out float fk, out float on)
        {
            float mT = SwingHeave.MoveTime(_s);
            SwingHeave.Beats(pinT, PinWind * mT, PinHit * mT, PinHold * mT, PinFor * mT, out wk, out hk, out fk, out on);
            return on > 1e-4f;
        }

        /// <summary>
        /// Shake window for a bite: it eases in just after the hit and out 0.1 before BiteShake, in
        /// MoveTime units.
        /// </summary>
        private float BiteShakeK()
        {
            if (biteT < 0f) return 0f;
            float mT = SwingHeave.MoveTime(_s);
            float from = (BiteHit + 0.03f) * mT;
            float to = BiteShake * mT;
            return Smooth((biteT - from) / (0.06f * mT)) * (1f - Smooth((biteT - (to - 0.1f * mT)) / (0.1f * mT)));
        }

        /// <summary>
        /// Rises over 0.05 and falls from 0.1 until FlinchFor, in MoveTime units.
        /// </summary>
        private float FlinchK()
        {
            if (flinchT < 0f) return 0f;
            float mT = SwingHeave.MoveTime(_s);
            return Smooth(flinchT / (0.05f * mT)) * (1f - Smooth((flinchT - 0.1f * mT) / ((FlinchFor - 0.1f) * mT)));
        }

        /// <summary>
        /// Sums trunk offsets from swipes, bite and pin, each blended through its wind, hit and
        /// follow stages. A pin is further scaled by _pinIn.
        /// </summary>
        private void StrikeTrunk(out Vector3 dS, out float dHz, out float dHy, out float roll)
        {
            dS = Vector3.zero;
            dHz = 0f;
            dHy = 0f;
            roll = 0f;
            for (int i = 0; i < 2; i++)
            {
                if (swipeT[i] >= 0f && SwipeBeats(i, out float wk, out float hk, out float fk, out float on))
                {
                    float side = i == 0 ? -1f : 1f;
                    dS += on * Vector3.Lerp(Vector3.Lerp(A.B(0f, 0.035f, -0.035f) * wk, A.B(0f, -0.03f, 0.07f), hk), A.B(0f, -0.02f, 0.05f), fk);
                    dHz += on * A.len * Mathf.Lerp(Mathf.Lerp(-0.015f * wk, 0.03f, hk), 0.02f, fk);
                    roll += on * side * Mathf.Lerp(Mathf.Lerp(7f * wk, 2.5f, hk), 0f, fk);
                }
            }
            if (biteT >= 0f && BiteBeats(out float bw, out float bh, out float bf, out float bon))
            {
                dS += bon * Vector3.Lerp(Vector3.Lerp(A.B(0f, 0.015f, -0.04f) * bw, A.B(0f, -0.05f, 0.11f), bh), A.B(0f, -0.035f, 0.07f), bf);
                dHz += bon * A.len * Mathf.Lerp(Mathf.Lerp(-0.02f * bw, 0.05f, bh), 0.035f, bf);
                float shake = BiteShakeK();
                if (shake > 1e-4f)
                {
                    float mT = SwingHeave.MoveTime(_s);
                    float t = (biteT - BiteHit * mT) / mT;
                    dS += shake * A.B(0f, 0.01f, -0.05f);
                    roll += shake * 6f * Mathf.Sin(t * 2f * Mathf.PI * 4.2f - 0.6f);
                }
            }
            if (pinT >= 0f && PinBeats(out float pw, out float ph, out float pf, out float pon))
            {
                pon *= _pinIn;
                dS += pon * Vector3.Lerp(Vector3.Lerp(A.B(0f, 0.24f, -0.07f) * pw, A.B(0f, -0.06f, 0.09f), ph), A.B(0f, -0.09f, 0.07f), pf);
                dHz += pon * A.len * Mathf.Lerp(Mathf.Lerp(0.02f * pw, 0.06f, ph), 0.04f, pf);
                dHy -= pon * A.hgt * Mathf.Lerp(0.05f * pw, 0.01f, ph);
            }
        }

        /// <summary>
        /// Head pitch toward the strike point from the neck base, with the horizontal distance
        /// floored at 0.3 len. It is offset by 18 and clamped to -32 to 12 degrees.
        /// </summary>
        private float ReachP()
        {
            if (!strikeOn) return 0f;
            Vector3 at = InvXf(strikeAt) / Mathf.Max(0.01f, _s);
            Vector3 neck = A.S0 + A.NBc;
            Vector3 d = at - neck;
            float flat = Mathf.Max(0.3f * A.len, new Vector2(d.x, d.z).magnitude);
            return Mathf.Clamp(Mathf.Atan2(d.y, flat) * Mathf.Rad2Deg + 18f, -32f, 12f);
        }

        /// <summary>
        /// Sums neck, head and yaw angles, the largest jaw opening, ear flattening and quickness
        /// from the active strikes. quick shortens the head and jaw smoothing in NeckHead.
        /// </summary>
        private void StrikeHead(out float neck, out float head, out float jaw, out float flat, out float quick, out float yaw)
        {
            neck = head = jaw = flat = quick = yaw = 0f;
            if (dead) return;
            for (int i = 0; i < 2; i++)
            {
                if (swipeT[i] >= 0f && SwipeBeats(i, out float wk, out float hk, out float fk, out float on))
                {
                    neck += on * (Mathf.Lerp(-3f * wk, -7f, hk) + hk * 0.4f * ReachP());
                    jaw = Mathf.Max(jaw, on * Mathf.Lerp(0.25f * wk, 0.45f, hk));
                    flat = Mathf.Max(flat, 0.8f * on);
                    quick = Mathf.Max(quick, 0.5f * on);
                    yaw += on * (i == 0 ? -1f : 1f) * Mathf.Lerp(6f * wk, -4f, hk);
                }
            }
            if (biteT >= 0f && BiteBeats(out float bw, out float bh, out float bf, out float bon))
            {
                float mT = SwingHeave.MoveTime(_s);
                neck += bon * (Mathf.Lerp(Mathf.Lerp(8f * bw, -22f, bh), -14f, bf) + Mathf.Max(bh, bf) * ReachP());
                head += bon * Mathf.Lerp(Mathf.Lerp(-10f * bw, 8f, bh), 5f, bf);
                float shut = Smooth((biteT - (BiteHit - 0.015f) * mT) / (0.03f * mT));
                float shake = BiteShakeK();
                // A brief second jaw opening just after the shake ends.
                float regrip = Smooth((biteT - BiteShake * mT) / (0.05f * mT)) * (1f - Smooth((biteT - (BiteShake + 0.1f) * mT) / (0.08f * mT)));
                jaw = Mathf.Max(jaw, bon * (Mathf.Lerp(Mathf.Lerp(0.45f * bw, 1f, bh), 0.12f, shut) + 0.4f * regrip));
                flat = Mathf.Max(flat, 0.9f * bon);
                quick = Mathf.Max(quick, bon);
                if (shake > 1e-4f)
                {
                    float t = (biteT - BiteHit * mT) / mT;
                    yaw += shake * 24f * Mathf.Sin(t * 2f * Mathf.PI * 4.2f) * (1f - 0.35f * Mathf.Clamp01(t / BiteShake));
                    neck -= shake * 4f;
                    head += shake * 3f * Mathf.Sin(t * 2f * Mathf.PI * 8.4f);
                }
            }
            if (pinT >= 0f && PinBeats(out float pw, out float ph, out float pf, out float pon))
            {
                pon *= _pinIn;
                neck += pon * (Mathf.Lerp(Mathf.Lerp(12f * pw, -16f, ph), -24f, pf) + pf * 0.6f * ReachP());
                head += pon * Mathf.Lerp(Mathf.Lerp(-8f * pw, 10f, ph), 14f, pf);
                jaw = Mathf.Max(jaw, pon * Mathf.Lerp(Mathf.Lerp(0.35f * pw, 0.55f, ph), 0.85f, pf));
                flat = Mathf.Max(flat, 0.9f * pon);
                quick = Mathf.Max(quick, 0.6f * pon);
            }
        }

        /// <summary>
        /// Body space to world: the body rotates about the pivot at _pivY, and the pivot is placed
        /// at _pivTo in the yaw frame. InvXf is the exact inverse, so a point converted there and
        /// back is unchanged.
        /// </summary>
        private Vector3 Xf(Vector3 b)
        {
            return C + _yawQ * (new Vector3(0f, _pivTo, 0f) + Quaternion.Inverse(_yawQ) * _bodyQ * (b - new Vector3(0f, _pivY, 0f)));
        }

        private Vector3 InvXf(Vector3 r)
        {
            return new Vector3(0f, _pivY, 0f) + Quaternion.Inverse(_bodyQ) * _yawQ * (Quaternion.Inverse(_yawQ) * (r - C) - new Vector3(0f, _pivTo, 0f));
        }

        /// <summary>
        /// World spot under a leg's neutral footfall. The paw is swung around its own girdle by
        /// that girdle's yaw relative to _mid, then pushed ahead along that rotated forward. y is
        /// set to the root height and callers ground it.
        /// </summary>
        private Vector3 Neutral(Leg l, float ahead)
        {
            Vector3 p = Mirror(l.fore ? A.PawF : A.PawH, l.side) * _s;
            float yaw = l.fore ? Mathf.DeltaAngle(_mid, _front) : Mathf.DeltaAngle(_mid, _rear);
            float girdleZ = (l.fore ? A.S0.z : A.H0.z) * _s;
            Quaternion q = Quaternion.Euler(0f, yaw, 0f);
            Vector3 pivot = new Vector3(0f, 0f, girdleZ);
            p = pivot + q * (p - pivot) + q * new Vector3(0f, 0f, ahead);
            Vector3 w = C + Quaternion.Euler(0f, _mid, 0f) * p;
            w.y = C.y;
            return w;
        }

        /// <summary>
        /// Plans every foot for this frame: phases, pose overrides, lift-off, swing timing and
        /// landing, then idle re-steps when standing.
        /// </summary>
        private void Feet(float dt, float posed)
        {
            for (int i = 0; i < 4; i++)
            {
                Leg l = _legs[i];
                // Per-leg unwrapped phase (the clock minus the leg's offset) and its fraction in
                // the cycle.
                l.lpu = _phi - LegOff(i);
                l.ph = l.lpu - Mathf.Floor(l.lpu);
            }
            float maxSwing = 0.45f * Mathf.Sqrt(Mathf.Max(1f, _s));
            // Clocked swings last the swing share of a cycle, capped at 93% of maxSwing, which
            // grows with the square root of size. Unclocked swings take 0.3 s.
            float swingT = _clock ? Mathf.Min((1f - _beta) / Mathf.Max(_f, 1e-3f), 0.93f * maxSwing) : 0.3f;

            for (int i = 0; i < 4; i++)
            {
                Leg l = _legs[i];
                PoseLeg(i, dt, out l.pp, out l.pm, out l.pPitch, out l.pOut, out l.pw, out l.pStep);
                // Grounded poses are lifted by the ground height under the posed paw, in
                // proportion to the step share.
                if (l.pStep > 1e-3f && l.pw > 1e-4f && ground != null)
                {
                    l.pp.y += (ground(Xf(l.pp)) - C.y) * l.pStep;
                }
                // A nearly full override plants the leg at the posed paw and resets its gait
                // state, so it restarts from there when the pose fades.
                if (l.pw > 0.98f)
                {
                    Vector3 w = Xf(l.pp);
                    w.y = l.pStep > 0.5f || _wAir > 0.5f ? GroundY(w) : C.y;
                    l.plant = w;
                    l.stance = true;
                    l.idle = false;
                    l.stT = 0f;
                    l.posedLast = true;
                    l.tgtSet = false;
                }
                else
                {
                    if (l.stance)
                    {
                        l.stT += dt;
                        bool lift = false;
                        float beta = _beta * (1f - 0.35f * hurt[i]);
                        if (_clock)
                        {
                            // Lift off once past this leg's duty factor (shortened by hurt) and
                            // after 40% of stance time, or early when the IK was nearly fully
                            // stretched.
                            if (l.ph >= beta && l.stT > 0.4f * _tStance) lift = true;
                            else if (l.reach > 0.985f && l.stT > 0.03f) lift = true;
                        }
                        if (lift)
                        {
                            l.stance = false;
                            l.idle = false;
                            l.start = l.plant;
                            l.target = l.plant;
                            l.sw = 0f;
                            // The swing should end at the next whole cycle of this leg's phase.
                            l.landAt = Mathf.Floor(l.lpu) + 1f;
                            l.heelLift = l.heelNow;
                            l.pitchLift = l.pitchNow;
                            l.tgtSet = false;
                        }
                    }
                    if (!l.stance)
                    {
                        float rate;
                        if (l.idle || !_clock) rate = 3.125f;
                        else
                        {
                            float untilLand = (l.landAt - l.lpu) / Mathf.Max(_f, 1e-3f);
                            // Rate fills the remaining swing by the time the phase reaches landAt,
                            // clamped to between 1/maxSwing and 12.5 per second. At sw 0, lpu 0.7
                            // and f 1.5, the 0.2 s left gives a rate of 5.
                            rate = Mathf.Clamp((1f - l.sw) / Mathf.Max(untilLand, 1e-3f), 1f / maxSwing, 12.5f);
                        }
                        if (!_clock && !l.idle) rate = 1f / Mathf.Max(0.12f, swingT);
                        l.sw = Mathf.Min(1f, l.sw + dt * rate);
                        float remain = (1f - l.sw) / rate;
                        if (!l.idle && _gw > 1e-4f)
                        {
                            // The target leads neutral by a share of stance travel (capped at 0.36
                            // height), plus the body's travel before touchdown. Braking pushes the
                            // forepaws further forward.
                            float ahead = Mathf.Min(_fwdFrac * speed * _tStance, 0.36f * _s * A.hgt) * _gw;
                            if (l.fore) ahead += 0.12f * _s * A.hgt * Mathf.Clamp01(-_lon) * _gw;
                            l.target = Neutral(l, ahead) + Quaternion.Euler(0f, _mid, 0f) * new Vector3(0f, 0f, speed * remain * _gw);
                        }
                        else
                        {
                            l.target = Neutral(l, 0f);
                        }
                        float gy = GroundY(l.target);
                        // The first swing frame snaps the target height to the ground; later
                        // frames damp it, so terrain steps do not make the paw jump.
                        if (!l.tgtSet)
                        {
                            l.tgtY = gy;
                            l.tgtYV = 0f;
                            l.tgtSet = true;
                        }
                        else
                        {
                            l.tgtY = Damp(l.tgtY, gy, ref l.tgtYV, 0.05f, dt);
                        }
                        l.target.y = l.tgtY;
                        if (l.sw >= 1f)
                        {
                            // Records up to four touchdowns this frame for callers, such as
                            // footstep effects.
                            if (PlantedNow < 4)
                            {
                                PlantedAt[PlantedNow] = l.target;
                                PlantedLeg[PlantedNow] = i;
                                PlantedIdle[PlantedNow] = l.idle;
                                PlantedNow++;
                            }
                            l.stance = true;
                            l.plant = l.target;
                            l.stT = 0f;
                            l.idle = false;
                            l.heelLand = 0f;
                        }
                    }
                    l.posedLast = false;
                }
            }

            // Idle re-stepping while stopped: on each girdle, if both feet are planted, the more
            // displaced one steps back to neutral. It steps once it is off by more than 0.1 size
            // and has been planted for 0.12 s; an overstretched foot counts as displacement 9.
            if (!_clock && posed < 0.5f && !dead && !knocked && !air)
            {
                for (int pair = 0; pair < 2; pair++)
                {
                    Leg left = _legs[pair * 2];
                    Leg right = _legs[pair * 2 + 1];
                    if (left.stance && right.stance)
                    {
                        float offL = Flat(left.plant - Neutral(left, 0f));
                        float offR = Flat(right.plant - Neutral(right, 0f));
                        if (left.reach > 0.985f) offL = 9f;
                        if (right.reach > 0.985f) offR = 9f;
                        Leg l = offL >= offR ? left : right;
                        if (Mathf.Max(offL, offR) > 0.1f * _s && l.stT > 0.12f)
                        {
                            l.stance = false;
                            l.idle = true;
                            l.start = l.plant;
                            l.target = Neutral(l, 0f);
                            l.sw = 0f;
                            l.heelLift = l.heelNow;
                            l.pitchLift = l.pitchNow;
                            l.tgtSet = false;
                        }
                    }
                }
            }
        }

        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Phase offsets per leg for walk (g = 0), trot (g = 1) and gallop (g = 2), blended
        /// linearly between them. The walk order is LH 0, LF 0.25, RH 0.5, RF 0.75, and the trot
        /// pairs LF with RH.
        /// </summary>
        private static float OffsetOf(int leg, float g)
        {
            float walk, trot, gallop;
            switch (leg)
            {
                case LF: walk = 0.25f; trot = 0.5f; gallop = 0.3f; break;
                case RF: walk = 0.75f; trot = 1f; gallop = 1.42f; break;
                case LH: walk = 0f; trot = 0f; gallop = 0f; break;
                default: walk = 0.5f; trot = 0.5f; gallop = 0.9f; break;
            }
            return g <= 1f ? Mathf.Lerp(walk, trot, g) : Mathf.Lerp(trot, gallop, g - 1f);
        }

        /// <summary>
        /// Two-bone IK by the law of cosines. It returns the middle joint, bent toward the part of
        /// pole across the line. reach is distance over total length and can exceed 1. With l1 = l2
        /// = 1 and a distance of 1.2, along is 0.6 and the bend height 0.8.
        /// </summary>
        private static Vector3 Reach(Vector3 root, Vector3 tip, float l1, float l2, Vector3 pole, out float reach)
        {
            Vector3 d = tip - root;
            float dist = d.magnitude;
            reach = dist / (l1 + l2);
            if (dist < 1e-5f) return root + pole.normalized * l1;
            Vector3 dir = d / dist;
            float len = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-4f);
            float along = (l1 * l1 - l2 * l2 + len * len) / (2f * len);
            float h = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            Vector3 bendDir = pole - dir * Vector3.Dot(pole, dir);
            // If the pole is parallel to the line, a fallback bend direction is taken
            // perpendicular to it.
            if (bendDir.sqrMagnitude < 1e-8f) bendDir = Vector3.Cross(dir, Vector3.right);
            return root + dir * along + bendDir.normalized * h;
        }

        /// <summary>
        /// Writes the bones in order: root, pelvis, interior spine from the spine solver, chest
        /// with its breathing scale, the four legs, neck and head, then the tail. It finally
        /// advances the breathing phase.
        /// </summary>
        private void Solve(float dt, float gal)
        {
            float s = _s;
            Quaternion legBind = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            Back(dt, gal);
            Put(Root, new Vector3(0f, A.S0.y * s, 0f), Quaternion.identity);
            Put(Pelvis, _H, _qp);
            for (int k = 1; k < 6; k++)
            {
                Put(SpineBones[k], _spine.pos[k], _spine.rot[k]);
            }
            float chestBreath = 0.018f * _kBreathAmp * Mathf.Sin(_breath) * (1f + pant * 1.2f) * (1f - _deadW);
            Put(Chest, _S, _qc);
            scl[Chest] = new Vector3(1f + chestBreath, 1f + chestBreath * 0.7f, 1f);
            for (int i = 0; i < 4; i++) SolveLeg(_legs[i], legBind, gal);
            NeckHead(dt, gal);
            Tail(dt, gal);
            // Breathing is slower when lying on the side and not knocked, faster with panting, and
            // stops when dead.
            float rate = dead ? 0f : (_wSide > 0.5f && !knocked ? 0.2f : 0.32f) + pant * 1.4f;
            _breathRate = Ease(_breathRate, rate, dt, 0.8f);
            _breath += dt * _breathRate * _kBreath * Mathf.PI * 2f;
        }

        /// <summary>
        /// Computes the spine's vertical bow and sideways sway from gait, crouch, flight arc, coil,
        /// climbing and rest poses. It clamps them and passes them to the spine solver strung
        /// between the pelvis and the chest.
        /// </summary>
        private void Back(float dt, float gal)
        {
            float s = _s;
            float h = A.hgt * s;
            float walk = (1f - Mathf.Min(_g, 1f)) * _gw;
            float trot = Mathf.Min(_g, 1f) * (1f - Mathf.Min(gal, 1f)) * _gw;
            float cyc = Mathf.Cos(Mathf.PI * 2f * (_phi - 0.32f));
            float lf = GaitLoad(_legs[LF]);
            float rf = GaitLoad(_legs[RF]);
            float lh = GaitLoad(_legs[LH]);
            float rh = GaitLoad(_legs[RH]);
            float side = _wSide * (dead ? 0f : knocked || bound > 0 ? 0.3f : 1f);
            float arc = Smooth(_airTPose / 0.42f) * (1f - Smooth((_airTPose - 0.56f) / 0.3f));
            float bow = (0.0225f * (1f - cyc) - 0.007f * (1f + cyc)) * gal * _gw * CatBackK
                + 0.006f * trot * (lh + rh - (lf + rf)) * CatBackK
                - 0.007f * walk * Mathf.Clamp01(1.4f - speed)
                + 0.035f * _wCrouch * (1f - 0.8f * _stalkW * Mathf.Clamp01(speed / 0.3f))
                + _wAir * (0.04f * arc - 0.022f * (1f - arc)) * Mathf.Clamp01(1f - gather)
                + 0.03f * _wCoil + 0.015f * _wCling + 0.06f * side + 0.012f * _wSit;
            float sway = 0.012f * walk * (lh - rh) * CatBackK
                - 0.0005f * _lookYaw * (1f - _wSide) * (1f - _deadW)
                + 0.03f * _lieSide * _lieFlop * (_wLie + _wEat)
                + 0.025f * _curlSide * side;
            bow = Mathf.Clamp(bow, -0.04f, 0.09f) * h;
            sway = Mathf.Clamp(sway, -0.06f, 0.06f) * s;
            float breathe = 0.004f * h * Mathf.Sin(_breath) * (1f + pant) * (1f - _deadW);
            _spine.k = _kSpine;
            _spine.hz = 2.3f;
            _spine.zeta = 0.55f;
            _spine.stiffA = 0.7f;
            _spine.stiffB = 1f;
            _spine.Bow(bow, sway).Breathe(breathe).Solve(_H, _qp, _S, _qc, dt);
        }

        private void Put(int bone, Vector3 bodyPos, Quaternion bodyRot)
        {
            pos[bone] = Xf(bodyPos);
            rot[bone] = _bodyQ * bodyRot;
        }

        /// <summary>
        /// Swing height profile, 0 at both ends. It peaks near 1 at s ≈ 0.464, where 0.369 × 0.392
        /// × 6.915 ≈ 1.
        /// </summary>
        private static float SwingArc(float s)
        {
            s = Mathf.Clamp01(s);
            return Mathf.Pow(s, 1.3f) * Mathf.Pow(1f - s, 1.5f) * 6.915f;
        }

        /// <summary>
        /// Places one leg's chain. In stance the paw is planted with a heel roll; in swing it arcs
        /// and folds. Any pose override is blended in, then the scapula and shoulder are shifted,
        /// the elbow or knee is solved by IK, and the bone rotations are aimed along each segment.
        /// </summary>
        private void SolveLeg(Leg l, Quaternion legBind, float gal)
        {
            float s = _s;
            bool fore = l.fore;
            int side = l.side;
            Quaternion girdleQ = fore ? _qc : _qp;
            Vector3 girdle = fore ? _S : _H;
            Vector3 fwd = girdleQ * Vector3.forward;
            Vector3 right = girdleQ * Vector3.right;
            Vector3 up = girdleQ * Vector3.up;
            Vector3 flatFwd = fwd;
            flatFwd.y = 0f;
            flatFwd = flatFwd.sqrMagnitude > 1e-6f ? flatFwd.normalized : Vector3.forward;
            Vector3 axis = Vector3.Cross(Vector3.up, flatFwd);
            float upper = fore ? A.Hum * s : A.Fem * s;
            float lower = fore ? A.Rad * s : A.Tib * s;
            float meta = fore ? A.Mc * s : A.Mt * s;
            float pad = A.Pad * s;
            float back = A.Back * s;
            float toe = A.Toe * s;

            Vector3 joint;
            Vector3 scap = Vector3.zero;
            Vector3 scapPivot = Vector3.zero;
            if (fore)
            {
                scap = girdle + girdleQ * Mirror(A.STc * s, side);
                joint = girdle + girdleQ * Mirror(A.GHc * s, side);
                scapPivot = Vector3.Lerp(scap, joint, 0.3f);
            }
            else
            {
                joint = girdle + girdleQ * Mirror(A.HJp * s, side);
            }

            float load = Load(l);
            Vector3 contact, padAt, wrist;
            float pawPitch;

            if (l.stance)
            {
                contact = InvXf(l.plant);
                float heel = 0f;
                if (_gw > 1e-4f)
                {
                    // The heel rolls up over the last 45% of stance, to 55 degrees on forelegs and
                    // 45 on hind legs.
                    heel = Smooth(((l.ph < _beta ? l.ph / _beta : 1f) - 0.55f) / 0.45f) * (fore ? 55f : 45f) * _gw;
                }
                // Eases from the roll held at landing into the gait roll over 0.07 s, times the
                // square root of size.
                heel = Mathf.Lerp(l.heelLand, heel, Smooth(l.stT / (0.07f * Mathf.Sqrt(Mathf.Max(1f, _s)))));
                if (fore)
                {
                    // A badly hurt foreleg is held lifted and back with a raised heel, only while
                    // not walking.
                    float limp = (1f - _gw) * Smooth((hurt[l.i] - 0.5f) / 0.2f);
                    if (limp > 1e-4f)
                    {
                        contact += (Vector3.up * (0.05f * s) - flatFwd * (0.03f * s)) * limp;
                        heel = Mathf.Lerp(heel, 30f, limp);
                    }
                }
                l.heelNow = heel;
                Vector3 tip = contact + flatFwd * toe;
                Vector3 heelAt = contact + Vector3.up * pad - flatFwd * back;
                // The pad point is rotated about the toe tip, so a heel roll pivots the paw on its
                // toes.
                padAt = tip + Quaternion.AngleAxis(heel, axis) * (heelAt - tip);
                wrist = padAt + MetaUp(joint, padAt, flatFwd, fore) * meta;
                // A brief -6 degree pitch on touchdown settles out over 0.07 s.
                pawPitch = heel - 6f * (1f - Smooth(l.stT / 0.07f));
                l.pitchNow = pawPitch;
            }
            else
            {
                // In swing, the wrist is blended between its lift-off and landing configurations.
                // A fold peaking at u = 0.4 tucks the paw up and back.
                Vector3 from = InvXf(l.start);
                Vector3 to = InvXf(l.target);
                float u = l.sw;
                float k = Smooth(u);
                float lift = l.idle ? 0.07f * s : (_g <= 1f ? Mathf.Lerp(0.09f, 0.14f, _g) : Mathf.Lerp(0.14f, 0.2f, gal)) * s * A.hgt;
                lift *= 1f - 0.4f * _stalkW;
                float arc = SwingArc(u);
                contact = Vector3.Lerp(from, to, k);
                contact.y = Mathf.Lerp(from.y, to.y, k) + lift * arc;
                float heel = l.heelLift;
                Vector3 tip0 = from + flatFwd * toe;
                Vector3 heel0 = from + Vector3.up * pad - flatFwd * back;
                Vector3 pad0 = tip0 + Quaternion.AngleAxis(heel, axis) * (heel0 - tip0);
                Vector3 wrist0 = pad0 + MetaUp(joint, pad0, flatFwd, fore) * meta;
                Vector3 pad1 = to + Vector3.up * pad - flatFwd * back;
                Vector3 wrist1 = pad1 + MetaUp(joint, pad1, flatFwd, fore) * meta;
                float foldSin = Mathf.Sin(Mathf.PI * Mathf.Min(1f, u / 0.8f));
                float fold = foldSin * foldSin;
                float foldK = l.idle ? 0.4f : 1f;
                wrist = Vector3.Lerp(wrist0, wrist1, k);
                wrist.y = Mathf.Lerp(wrist0.y, wrist1.y, k) + lift * arc + (fore ? 0.05f : 0.03f) * s * fold;
                float a0 = Mathf.Atan2(Vector3.Dot(wrist0 - pad0, flatFwd), wrist0.y - pad0.y);
                float a1 = Mathf.Atan2(Vector3.Dot(wrist1 - pad1, flatFwd), wrist1.y - pad1.y);
                float ang = Mathf.Lerp(a0, a1, k) + (fore ? 75f : 30f) * Mathf.Deg2Rad * fold * foldK;
                Vector3 down = -Vector3.up * Mathf.Cos(ang) - flatFwd * Mathf.Sin(ang);
                padAt = wrist + down * meta;
                pawPitch = Mathf.Lerp(l.pitchLift, -6f, k) + (fore ? 60f : 20f) * fold * foldK;
            }

            // Pose override: with a step share, each leg is staggered (right side 0.3 later, hind
            // 0.08 later) and hops in an arc no higher than 0.08 height or 30% of the distance
            // moved.
            if (l.pw > 1e-4f)
            {
                float pw = l.pw;
                Vector3 poseHeel = l.pp + Vector3.up * pad - flatFwd * back;
                Vector3 poseWrist = poseHeel + l.pm * meta;
                float blend = pw;
                float hop = 0f;
                if (l.pStep > 1e-3f)
                {
                    float delay = (side < 0 ? 0f : 0.3f) + (fore ? 0f : 0.08f);
                    float t = Smooth((pw - delay) / 0.62f);
                    blend = Mathf.Lerp(pw, t, l.pStep);
                    hop = 4f * t * (1f - t) * Mathf.Min(0.08f * s * A.hgt, 0.3f * Flat(l.pp - contact)) * l.pStep;
                }
                Vector3 was = contact;
                contact = Vector3.Lerp(was, l.pp, blend) + Vector3.up * hop;
                padAt = contact + Vector3.Lerp(padAt - was, poseHeel - l.pp, pw);
                wrist = contact + Vector3.Lerp(wrist - was, poseWrist - l.pp, pw);
                pawPitch = Mathf.Lerp(pawPitch, l.pPitch, pw);
            }

            Vector3 shoulder = joint;
            if (fore)
            {
                // The scapula rotates by 35% of the leg's swing angle about a pivot 30% of the way
                // from its top to the shoulder. Load lifts the shoulder a little.
                float swingDeg = Mathf.Atan2(Vector3.Dot(contact - joint, fwd), Vector3.Dot(joint - contact, up)) * Mathf.Rad2Deg;
                Quaternion scapRot = Quaternion.AngleAxis(-0.35f * swingDeg, right);
                shoulder = scapPivot + scapRot * (joint - scapPivot);
                scap = scapPivot + scapRot * (scap - scapPivot);
                shoulder += up * (0.015f * s * load);
                scap += up * (0.03f * s * load);
            }

            float splay = Mathf.Max(l.pOut * l.pw, fore ? 0.12f * _wCrouch + 0.25f * _wDeadCrumple : 0.15f * _wCrouch);
            // Forelegs bend their elbows backward and hind legs their knees forward. Splay tilts
            // the bend outward by side.
            Vector3 pole = fore ? -fwd - up * 0.1f + right * side * splay : fwd - up * 0.1f + right * side * splay;
            Vector3 elbow = Reach(shoulder, wrist, upper, lower, pole, out l.reach);
            // An out-of-reach wrist is pulled back onto the fully stretched chain.
            if (l.reach > 1f) wrist = shoulder + (wrist - shoulder).normalized * (upper + lower);
            Vector3 wristAt = elbow + (wrist - elbow).normalized * lower;

            int bone = LegBone(l.i);
            Quaternion bind = girdleQ * legBind;
            Vector3 boneDown = girdleQ * Vector3.down;
            Quaternion pawRot = Quaternion.LookRotation(flatFwd, Vector3.up) * Quaternion.Euler(pawPitch, 0f, 0f);
            if (fore)
            {
                // The scapula is rotated from its rest direction onto the current blade direction.
                Vector3 rest = Mirror(A.GHc - A.STc, side).normalized;
                Quaternion restQ = Quaternion.LookRotation(rest, Vector3.forward);
                Vector3 blade = (shoulder - scap).normalized;
                Put(bone, scap, Quaternion.FromToRotation(girdleQ * rest, blade) * girdleQ * restQ);
                Put(bone + 1, shoulder, Quaternion.FromToRotation(boneDown, (elbow - shoulder).normalized) * bind);
                Put(bone + 2, elbow, Quaternion.FromToRotation(boneDown, (wristAt - elbow).normalized) * bind);
                Put(bone + 3, wristAt, Quaternion.FromToRotation(boneDown, (padAt - wristAt).normalized) * bind);
                Put(bone + 4, padAt, pawRot);
                return;
            }
            Put(bone, shoulder, Quaternion.FromToRotation(boneDown, (elbow - shoulder).normalized) * bind);
            Put(bone + 1, elbow, Quaternion.FromToRotation(boneDown, (wristAt - elbow).normalized) * bind);
            Put(bone + 2, wristAt, Quaternion.FromToRotation(boneDown, (padAt - wristAt).normalized) * bind);
            Put(bone + 3, padAt, pawRot);
        }

        /// <summary>
        /// Direction from pad to wrist. It leans with the leg's angle from the paw to the hip or
        /// shoulder, offset back by about 18 degrees on forelegs and 14 on hind legs, and clamped
        /// to -50 to 45 degrees.
        /// </summary>
        private static Vector3 MetaUp(Vector3 joint, Vector3 m, Vector3 f, bool fore)
        {
            float lean = Mathf.Atan2(Vector3.Dot(joint - m, f), Mathf.Max(0.05f, joint.y - m.y));
            float ang = fore ? 0.8f * lean - 0.31415927f : 0.9f * lean - 0.2443461f;
            ang = Mathf.Clamp(ang, -0.87266463f, 0.7853982f);
            return Vector3.up * Mathf.Cos(ang) + f * Mathf.Sin(ang);
        }

        /// <summary>
        /// Poses the neck, head, jaw, ears and eyes. Pitch targets come from the pose weights, gait
        /// nod, per-instance offsets, mouth, strikes, climbing dip and body posture, and both are
        /// smoothed. Look sets the yaw, then the neck chain is built, lifted to keep the chin off
        /// the ground, and written with the jaw, ears and eyelids.
        /// </summary>
        private void NeckHead(float dt, float gal)
        {
            float s = _s;
            float now = _t;
            float moving = _gw * Mathf.Clamp01(speed / 0.6f);
            float neckTo = Mathf.Lerp(18f, Mathf.Lerp(2f, -4f, gal), moving);
            float headTo = Mathf.Lerp(12f, 16f, moving);
            float stand = Mathf.Max(0f, 1f - _wSit - _wLie - _wSide - _wEat - _wAir - _wCrouch - _wDeadCrumple - _wCling);
            neckTo *= stand;
            headTo *= stand;
            neckTo += _wSit * 30f + _wLie * 22f + _wEat * -30f + _wSide * (dead || bound == 2 ? 0f : 4f) + _wCrouch * -8f + _wAir * 6f + _wDeadCrumple * -20f + _wCling * 14f;
            if (bound == 1) neckTo += 18f * Strain();
            headTo += _wSit * 8f + _wLie * 6f + _wEat * 48f + _wSide * 8f + _wCrouch * -2f + _wAir * 0f + _wDeadCrumple * 20f;

            if (_gw > 1e-4f)
            {
                // Forelegs nod the head on the first half of their stance; a hurt foreleg nods it
                // the other way.
                float nod = 0f;
                float limp = 0f;
                for (int i = 0; i < 2; i++)
                {
                    Leg l = _legs[i];
                    if (!l.stance) continue;
                    float x = l.ph < _beta ? l.ph / _beta : 1f;
                    float k = Mathf.Sin(Mathf.PI * Mathf.Clamp01(x * 2f));
                    nod += k;
                    limp += k * hurt[i];
                }
                headTo += (nod * Mathf.Lerp(4f, 2f, Mathf.Min(_g, 1f)) * CatHeadK - limp * 10f) * _gw;
                neckTo -= (nod * 1.5f * CatHeadK - limp * 6f) * _gw;
            }

            neckTo += _neckOff * (1f - _deadW);
            headTo += _headOff * (1f - _deadW);
            neckTo += -6f * open - 6f * snarl;
            headTo += -8f * open - 10f * _toss;
            headTo += 4f * Smooth(pant / 0.1f) * (1f - _gw);
            StrikeHead(out float sNeck, out float sHead, out float sJaw, out float sFlat, out float quick, out float sYaw);
            neckTo += sNeck;
            headTo += sHead;

            if (_wCling > 1e-4f)
            {
                float go = Mathf.Clamp01(clingGo) * _wCling;
                float dip = 0f;
                for (int i = 0; i < 2; i++)
                {
                    float u = clingPh + (i == 0 ? 0f : 0.5f);
                    u -= Mathf.Floor(u);
                    dip += Mathf.Sin(Mathf.PI * Mathf.Clamp01(u / 0.3f));
                }
                // Forepaw reaches while climbing dip the neck and raise the head; the dip is
                // smoothed with a lag that grows with size.
                _clDip = dt > 0f ? Mathf.SmoothDamp(_clDip, dip, ref _clDipV, 0.05f * Mathf.Sqrt(Mathf.Max(1f, _s)), float.PositiveInfinity, dt) : dip;
                dip = _clDip;
                neckTo -= 5f * go * dip * CatHeadK;
                headTo += 7f * go * dip * CatHeadK;
            }

            if (!dead)
            {
                float free = 1f - Mathf.Clamp01(_wSide + _wAir + _wCling + _wSit + _wLie + _wEat);
                // The landing give drops the neck by up to 14 degrees at its full range.
                neckTo -= _give.fore / Mathf.Max(0.001f, 0.16f * _s * A.hgt) * 14f;
                neckTo += (8f * Mathf.Max(0f, -_lon) - 5f * Mathf.Max(0f, _lon)) * free;
                neckTo -= 8f * _wCoil + 16f * roarWind + 10f * FlinchK();
                headTo += 10f * roarWind;
            }

            if (dt > 0f)
            {
                _neckP = Mathf.SmoothDamp(_neckP, neckTo, ref _neckPV, dead ? 0.25f : Mathf.Lerp(0.16f, 0.035f, quick), float.PositiveInfinity, dt);
                _headP = Mathf.SmoothDamp(_headP, headTo, ref _headPV, Mathf.Lerp(0.12f, 0.035f, quick), float.PositiveInfinity, dt);
            }

            Look(dt, now);
            // Head yaw fades out when lying on the side or dead, and is split 45% to the neck and
            // 55% to the head.
            float yaw = (_lookYaw + roarYaw * open + sYaw) * (1f - _wSide) * (1f - _deadW);
            float lookP = _lookPitch * (1f - _wSide);
            float neckYaw = yaw * 0.45f;
            float headYaw = yaw * 0.55f;
            Vector3 nb = _S + _qc * A.NBc * s;
            float seg = A.NeckLen * s;
            Quaternion yawOnly = Quaternion.Euler(0f, _qc.eulerAngles.y, 0f);
            Quaternion q1 = yawOnly * Quaternion.Euler(-(_neckP * 0.6f + lookP * 0.15f), neckYaw * 0.3f - 0.35f * _clYaw, 0f);
            Quaternion q2 = yawOnly * Quaternion.Euler(-(_neckP * 1f + lookP * 0.2f), neckYaw * 0.65f - 0.65f * _clYaw, 0f);
            Quaternion q3 = yawOnly * Quaternion.Euler(-(_neckP * 1.4f + lookP * 0.25f), neckYaw - 0.9f * _clYaw, 0f);
            Vector3 d1 = q1 * Vector3.forward;
            Vector3 d2 = q2 * Vector3.forward;
            Vector3 d3 = q3 * Vector3.forward;
            Vector3 n1 = nb + d1 * (seg / 3f);
            Vector3 n2 = n1 + d2 * (seg / 3f);
            Vector3 hp = n2 + d3 * (seg / 3f);
            // The head is shifted against the chest bob at 60%, with the neck joints interpolated,
            // so the head stays steadier than the chest.
            if (_bobS != 0f)
            {
                Vector3 bob = Vector3.up * (-0.6f * _bobS);
                hp += bob;
                n2 += bob * 0.66f;
                n1 += bob * 0.33f;
                d1 = (n1 - nb).normalized;
                d2 = (n2 - n1).normalized;
                d3 = (hp - n2).normalized;
            }
            Quaternion hq = yawOnly * Quaternion.Euler(_headP + lookP * 0.6f, neckYaw + headYaw - _clYaw, 0f);

            // The chin is kept above the floor unless the body is mostly on its side. The ground
            // is only queried when the chin is within 0.3 of the estimated floor.
            float guard = Smooth((0.65f - _wSide) / 0.3f);
            if (guard > 1e-4f)
            {
                Vector3 chin = Xf(hp + hq * (new Vector3(0f, -0.11f, 0.26f) * A.head * s));
                float floorY = C.y + _gS + 0.02f * s;
                if (chin.y < floorY + 0.3f) floorY = GroundY(chin) + 0.02f * s;
                if (chin.y < floorY)
                {
                    float lift = (floorY - chin.y) * guard;
                    hp += Vector3.up * lift;
                    n2 += Vector3.up * lift * 0.66f;
                    n1 += Vector3.up * lift * 0.33f;
                    d1 = (n1 - nb).normalized;
                    d2 = (n2 - n1).normalized;
                    d3 = (hp - n2).normalized;
                }
            }

            Quaternion chestQ = _qc;
            Put(Neck1, nb, Quaternion.FromToRotation(chestQ * Vector3.forward, d1) * chestQ);
            Put(NeckM, n1, Quaternion.FromToRotation(chestQ * Vector3.forward, d2) * chestQ);
            Put(Neck2, n2, Quaternion.FromToRotation(chestQ * Vector3.forward, d3) * chestQ);
            Put(Head, hp, hq);

            // Jaw angle: up to 34 degrees from open, snarl, flight, death and strikes, plus
            // panting and chewing.
            float jawTo = Mathf.Clamp01(open * (1f - quick) + 0.45f * snarl + _wAir * 0.5f + 0.12f * _deadW + sJaw) * 34f;
            jawTo += pant * (5f + 3f * Mathf.Sin(_pantPh)) * (1f - quick) + _wEat * Mathf.Max(0f, Mathf.Sin(_chewPh)) * 10f;
            _jaw = Damp(_jaw, jawTo, ref _jawV, dead ? 0.12f : Mathf.Lerp(0.045f, 0.012f, quick), dt);
            Put(Jaw, hp + hq * A.Hinge * s, hq * Quaternion.Euler(_jaw, 0f, 0f));

            bool napping = _wSide > 0.5f && !dead && !knocked && bound == 0;
            if (!dead)
            {
                // Each ear picks a new swivel every 1.2 to 5 s, with a narrower range while
                // napping, and a 30% chance of a quick flick.
                if (now > _earNextL)
                {
                    _earNextL = now + Rand(1.2f, 5f);
                    _earWantL = napping ? Rand(-5f, 10f) : Rand(-20f, 40f);
                    if (Rand() < 0.3f) _earFlickL = now;
                }
                if (now > _earNextR)
                {
                    _earNextR = now + Rand(1.2f, 5f);
                    _earWantR = napping ? Rand(-5f, 10f) : Rand(-20f, 40f);
                    if (Rand() < 0.3f) _earFlickR = now;
                }
            }
            if (dt > 0f)
            {
                _earL = Mathf.SmoothDamp(_earL, _earWantL, ref _earLV, 0.07f * _kEar, float.PositiveInfinity, dt);
                _earR = Mathf.SmoothDamp(_earR, _earWantR, ref _earRV, 0.07f * _kEar, float.PositiveInfinity, dt);
            }
            float flickL = now - _earFlickL < 0.16f ? Mathf.Sin((now - _earFlickL) / 0.16f * Mathf.PI) * 28f : 0f;
            float flickR = now - _earFlickR < 0.16f ? Mathf.Sin((now - _earFlickR) / 0.16f * Mathf.PI) * 28f : 0f;
            float flatTo = Mathf.Clamp01(open * 0.8f + 0.6f * roarWind + snarl + Mathf.Clamp01(_toss) + _wAir * 0.4f + _wCrouch * 0.25f + 0.35f * _deadW + (bound == 1 ? 0.7f : 0f) + sFlat);
            // Ears flatten quickly (0.04 s) and relax slowly (0.12 s).
            _flat = Damp01(_flat, flatTo, ref _flatV, flatTo > _flat ? 0.04f : 0.12f, dt);
            Ear(EarL, hp, hq, -1, _earL + flickL, _flat);
            Ear(EarR, hp, hq, 1, _earR + flickR, _flat);

            // Blinks every 2.5 to 7 s; one in five is a slow 0.7 s blink.
            if (!dead && !napping && now > _blinkAt)
            {
                _blinkAt = now + Rand(2.5f, 7f);
                _blinkT = now;
                _blinkLen = Rand() < 0.2f ? 0.7f : 0.15f;
            }
            float blink = 1f;
            float since = now - _blinkT;
            if (since < _blinkLen) blink = 1f - Mathf.Sin(since / _blinkLen * Mathf.PI) * 0.95f;
            // Resting lid openness: bound 0.35, napping 0.06, dead 0.5, otherwise narrowing with
            // snarl.
            float lidTo = bound == 2 ? 0.35f : napping ? 0.06f : dead ? 0.5f : Mathf.Lerp(1f, 0.75f, Smooth((snarl - 0.15f) / 0.3f));
            _lid = Damp(_lid, lidTo, ref _lidV, lidTo < _lid ? 0.22f : 0.14f, dt);
            float lid = _lid * blink;
            Eye(EyeL, hp, hq, -1, lid);
            Eye(EyeR, hp, hq, 1, lid);
        }

        /// <summary>
        /// Flattening pulls the ear back, turns it outward by side and rolls it down, reducing the
        /// swivel by up to 60%.
        /// </summary>
        private void Ear(int bone, Vector3 hp, Quaternion hq, int side, float swivel, float flat)
        {
            Quaternion q = Quaternion.Euler(-50f * flat, side * (swivel * (1f - flat * 0.6f) + flat * 20f), -side * 22f * flat);
            Put(bone, hp + hq * Mirror(A.Ear * _s, side), hq * q);
        }

        /// <summary>
        /// The lid is shown by squashing the eye's y scale, never below 0.05.
        /// </summary>
        private void Eye(int bone, Vector3 hp, Quaternion hq, int side, float lid)
        {
            Put(bone, hp + hq * Mirror(A.Eye * _s, side), hq);
            scl[bone] = new Vector3(1f, Mathf.Max(0.05f, lid), 1f);
        }

        /// <summary>
        /// Chooses a look yaw and pitch relative to the front girdle: straight when dead or
        /// knocked, toward the heading when walking, toward lookAt when set, otherwise random
        /// glances. It smooths the world look angle and keeps it within 100 degrees of the front.
        /// </summary>
        private void Look(float dt, float now)
        {
            bool walking = _clock;
            float yaw = 0f;
            float pitch = 0f;
            if (dead || knocked)
            {
                _lookIdleYaw = 0f;
                _lookIdlePitch = 0f;
            }
            else if (walking && !lookOn)
            {
                yaw = Mathf.Clamp(Mathf.DeltaAngle(_front, heading) * 0.9f, -60f, 60f);
                _lookIdleYaw = yaw;
                _lookIdlePitch = 0f;
            }
            else if (lookOn)
            {
                Vector3 eye = Xf(_S + _qc * A.NBc * _s) + Vector3.up * 0.1f * _s;
                Vector3 d = lookAt - eye;
                float toYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                yaw = Mathf.Clamp(Mathf.DeltaAngle(_front, toYaw), -95f, 95f);
                pitch = -Mathf.Clamp(Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
                _lookIdleYaw = yaw;
                _lookIdlePitch = pitch;
            }
            else
            {
                if (now > _lookNext)
                {
                    _lookNext = now + Rand(1.8f, 5f);
                    _lookIdleYaw = Rand(-55f, 55f);
                    _lookIdlePitch = Rand(-8f, 8f);
                }
                yaw = _lookIdleYaw;
                pitch = _lookIdlePitch;
            }
            if (dt <= 0f) return;
            if (!dead && !knocked && Mathf.Abs(lookLead) > 0.01f)
            {
                // lookLead overrides the look in proportion to its size (fully at 60) and is
                // added, clamped to ±100.
                yaw = Mathf.Clamp(yaw * (1f - Mathf.Clamp01(Mathf.Abs(lookLead) / 60f)) + lookLead, -100f, 100f);
            }
            _lookW = Mathf.SmoothDampAngle(_lookW, _front + yaw, ref _lookWV, (walking || Mathf.Abs(lookLead) > 1f ? 0.08f : 0.22f) * _kLook, float.PositiveInfinity, dt);
            float rel = Mathf.DeltaAngle(_front, _lookW);
            // Past 100 degrees the look is clamped and takes the front's velocity. It keeps its
            // earlier side when it was already beyond 50 the other way, so a look behind does not
            // flip sides.
            if (Mathf.Abs(rel) > 100f)
            {
                float sign = Mathf.Abs(_lookYaw) > 50f && Mathf.Sign(_lookYaw) != Mathf.Sign(rel) ? Mathf.Sign(_lookYaw) : Mathf.Sign(rel);
                rel = 100f * sign;
                _lookW = _front + rel;
                _lookWV = _frontV;
            }
            _lookYaw = rel;
            _lookPitch = Mathf.SmoothDamp(_lookPitch, pitch, ref _lookPitchV, 0.2f * _kLook, float.PositiveInfinity, dt);
        }

        /// <summary>
        /// Builds the tail as a chain of equal segments. Each segment's pitch comes from the
        /// blended pose tables and its yaw points behind the pelvis, with curl, a sway wave, flicks
        /// and twitches. Per-segment springs lag more toward the tip, points are kept above the
        /// floor, and rotations are carried down the chain.
        /// </summary>
        private void Tail(float dt, float gal)
        {
            float s = _s;
            float now = _t;
            float seg = A.TailLen * s / TailN;
            float moving = _gw * Mathf.Clamp01(speed / 0.6f);
            float running = _gw * Mathf.Clamp01((_g - 0.6f) / 1f);
            float stand = Mathf.Max(0f, 1f - _wSit - _wLie - _wSide - _wEat - _wAir - _wCrouch - _wDeadCrumple - _wCling);
            float sit = _wSit;
            float lie = _wLie + _wEat;
            float flat = _wSide + _wDeadCrumple;
            float low = _wCrouch + _wCoil;
            float up = _wAir + _wCling;
            Vector3 root = Xf(_H + _qp * A.TailP * s);
            Quaternion pelvQ = _bodyQ * _qp;
            Vector3 pf = pelvQ * Vector3.forward;
            float flatLen2 = pf.x * pf.x + pf.z * pf.z;
            float pelvYaw = flatLen2 < 1e-6f ? _rear : Mathf.Atan2(pf.x, pf.z) * Mathf.Rad2Deg;
            // Pelvis yaw is used only when its forward vector is mostly level; otherwise it falls
            // back to _rear.
            pelvYaw = Mathf.LerpAngle(_rear, pelvYaw, Smooth((Mathf.Sqrt(flatLen2) - 0.25f) / 0.35f));
            float curl = _curlSide;
            bool napping = _wSide > 0.5f;
            float swayTo = dead ? 0f : napping ? 3f : stalk || snarl > 0.2f ? 16f : 7f;
            float rateTo = napping ? 0.6f : snarl > 0.2f ? 3.2f : 1.3f;
            _swayAmp = Damp(_swayAmp, swayTo, ref _swayAmpV, 0.5f, dt);
            _swayRate = Damp(_swayRate, rateTo, ref _swayRateV, 0.5f, dt);
            _swayPh += dt * _swayRate * _kSway;
            if (!dead && now > _flickAt)
            {
                _flickAt = now + Rand(napping ? 6f : 2.5f, napping ? 14f : 7f);
                _flickT = now;
                _flickDir = Rand() < 0.5f ? -1f : 1f;
            }
            float sinceFlick = now - _flickT;
            // Flick: a 0.4 s swing of 34 degrees, or 14 while napping, to a random side, applied
            // to the last two segments.
            float flick = sinceFlick < 0.4f ? Mathf.Sin(sinceFlick / 0.4f * Mathf.PI) * (napping ? 14f : 34f) * _flickDir : 0f;
            if (!dead && (stalk || snarl > 0.3f || _wCoil > 0.3f) && now > _twitchAt)
            {
                _twitchAt = now + Rand(0.6f, 1.6f);
                _twitchT = now;
            }
            float twitch = now - _twitchT < 0.3f ? Mathf.Sin((now - _twitchT) / 0.3f * Mathf.PI * 2f) * 20f : 0f;

            _tp[0] = root;
            float floorY = C.y + _gH + 0.035f * s;
            for (int i = 0; i < TailN; i++)
            {
                // Pitch is a weighted average of the tables, with walk and run blended by motion.
                // Flight pitch is added; climbing cancels it and hangs the tail 35 lower.
                float pitch = Mathf.Lerp(TStand[i], Mathf.Lerp(TWalk[i], TRun[i], running), moving) * stand
                    + TSit[i] * sit + TLie[i] * lie + TFlat[i] * flat + TLow[i] * low + TRun[i] * up;
                float wSum = stand + sit + lie + flat + low + up;
                if (wSum > 1e-4f) pitch /= wSum;
                pitch += _pitchX;
                pitch -= (_pitchX + 35f) * _wCling;
                float curlYaw = TCurl[i] * curl * (sit * 2.2f + lie * 1.4f);
                // Sway grows toward the tip and lags 0.7 rad per segment, so a wave runs down the
                // tail.
                float sway = _swayAmp * _kSwayAmp * (0.3f + 0.12f * i) * Mathf.Sin(_swayPh - i * 0.7f) * CatTailK;
                if (i >= 6) sway += flick * (i == 7 ? 1f : 0.6f) + twitch * (i == 7 ? 1f : 0.5f);
                float yaw = pelvYaw + 180f + curlYaw + sway;
                // The first call snaps every segment to its target so the tail does not spring in
                // from zero.
                if (!_tailSet)
                {
                    _tYaw[i] = yaw;
                    _tPitch[i] = pitch;
                    _tYawV[i] = _tPitchV[i] = 0f;
                }
                else if (dt > 0f)
                {
                    // Lag grows toward the tip: the root has tau 0.03 (w ≈ 66.7) and the tip 0.184
                    // (w ≈ 10.9). The tip is also less damped (zeta 0.45).
                    float tau = 0.03f + 0.022f * i;
                    float w = 2f / tau * _kTail;
                    float zeta = Mathf.Lerp(0.8f, 0.45f, i / 7f);
                    // Offsets are clamped to ±170 degrees so a segment never swings the long way
                    // round.
                    float dy = Mathf.Clamp(Mathf.DeltaAngle(yaw, _tYaw[i]), -170f, 170f);
                    Spring(ref dy, ref _tYawV[i], 0f, w, zeta, dt);
                    _tYaw[i] = yaw + dy;
                    float dp = Mathf.DeltaAngle(pitch, _tPitch[i]);
                    Spring(ref dp, ref _tPitchV[i], 0f, w, zeta, dt);
                    _tPitch[i] = pitch + dp;
                }
                float ry = _tYaw[i] * Mathf.Deg2Rad;
                float rp = Mathf.Clamp(_tPitch[i], -88f, 88f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(ry) * Mathf.Cos(rp), Mathf.Sin(rp), Mathf.Cos(ry) * Mathf.Cos(rp));
                Vector3 next = _tp[i] + dir * seg;
                if (next.y < floorY) next.y = floorY;
                _tp[i + 1] = next;
            }
            _tailSet = true;

            // Each segment's rotation is the previous one turned from the previous direction onto
            // its own, keeping the twist continuous along the tail.
            Quaternion q = pelvQ * Quaternion.LookRotation(Vector3.back, Vector3.up);
            Vector3 prev = pelvQ * Vector3.back;
            for (int i = 0; i < TailN; i++)
            {
                Vector3 d = _tp[i + 1] - _tp[i];
                Vector3 dir = d.sqrMagnitude > 1e-8f ? d.normalized : prev;
                q = Quaternion.FromToRotation(prev, dir) * q;
                prev = dir;
                pos[Tail0 + i] = _tp[i];
                rot[Tail0 + i] = q;
            }
        }

        /// <summary>
        /// Static tuning shared by every instance: strike timing scale, climbing bend and roll,
        /// gait motion scales for back, tail and head, climbing chest height and reach.
        /// </summary>
        public static float BlowWindK = 1f, BlowRecoverK = 1f;
        public static float ClingBendDeg = 22f, ClingRollDeg = 7f, CatBackK = 1f, CatTailK = 1f, CatHeadK = 1f;
        public static float ClingChestOff = 0.69f;
        public static float ClingReach = 0.22f;

        /// <summary>
        /// Per-segment tail pitch in degrees from root to tip for each pose; negative values point
        /// the segment downward.
        /// </summary>
        private static readonly float[] TStand = { -60f, -66f, -70f, -72f, -66f, -48f, -20f, 12f };
        private static readonly float[] TWalk = { -48f, -54f, -58f, -58f, -50f, -34f, -12f, 12f };
        private static readonly float[] TRun = { -12f, -8f, -4f, -2f, 0f, 2f, 4f, 6f };
        private static readonly float[] TLow = { -28f, -24f, -18f, -12f, -8f, -4f, 6f, 22f };
        private static readonly float[] TSit = { -78f, -55f, -12f, 0f, 0f, 0f, 0f, 0f };
        private static readonly float[] TLie = { -50f, -25f, -5f, 0f, 0f, 0f, 0f, 5f };
        private static readonly float[] TFlat = { -10f, -5f, 0f, 0f, 0f, 0f, 0f, 0f };
        private static readonly float[] TCurl = { 0f, 10f, 25f, 25f, 20f, 15f, 10f, 10f };
    }

}
