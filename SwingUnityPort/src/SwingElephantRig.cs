/*
 * Poses a 46-bone elephant skeleton once per frame. Callers set the body centre C, the heading and
 * the drive fields, call Step, then read the world-space pos, rot and scl arrays and this frame's
 * event outputs. Step turns paw-home travel into gait speed, duty and stride, and hands paw
 * targets to a SwingPaws stepper. It then finds the chest and pelvis heights the planted legs can
 * reach, and writes the back, head, legs, trunk, ears, tail and lids in an order where later parts
 * read bones written earlier. Play, Stomp, Stumble, Fall and the other actions only set timers or
 * kick spring velocities that the next Step plays out.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The elephant skeleton and the moves it knows: a quadruped propped on
    /// four jointed legs, with a segmented back, neck, trunk, ears, lids and
    /// tail, driven each frame from the body's position and heading.
    /// </summary>
    public sealed class SwingElephantRig
    {
        /// <summary>
        /// Scripted body moves. Play takes the beat times from Times and three key poses from
        /// Poses; MoveStep blends them each frame, and TrunkNow picks the trunk mode they force.
        /// None means no move. Grab and Hold end by themselves only after 60 seconds (times _mk),
        /// so in practice they run until Stop or another Play.
        /// </summary>
        public enum Move
        {
            None,
            Hook,
            Toss,
            Shove,
            Whip,
            Grab,
            Hold,
            Fling,
            Heave,
            Trumpet,
            Build,
            Stagger,
        }

        /// <summary>
        /// Trunk modes. The public trunk field picks one while idle; TrunkNow overrides it during
        /// moves and while a stomp is rising. Trunk then sets the wanted per-segment pitch and yaw,
        /// any reach target and the stretch for the chosen mode.
        /// </summary>
        public enum TrunkDo
        {
            Hang,
            Reach,
            Mouth,
            Over,
            Up,
            Sniff,
            Suckle,
            Tuck,
            Whip,
            Lift,
        }

        /// <summary>
        /// One key pose of a move, as MoveStep uses it. p, y and r are head pitch, yaw and roll in
        /// degrees. s and pv shift chest and pelvis height, and f and lat shift the body forward
        /// and sideways, all four as fractions of withers height A.H times size. ear and mouth feed
        /// ear spread and jaw opening. y, r and lat are mirrored by the move's side.
        /// </summary>
        private struct Pose
        {
            public float p, y, r, s, pv, f, lat, ear, mouth;
        }

        /// <summary>
        /// Builds a Pose in field order; mouth is optional and stays zero for poses that leave the
        /// jaw shut.
        /// </summary>
        private static Pose Pz(float p, float y, float r, float s, float pv,
            float f, float lat, float ear, float mouth = 0f)
        { return new Pose { p = p, y = y, r = r, s = s, pv = pv, f = f, lat = lat, ear = ear, mouth = mouth }; }

        // Bone indices.
        public const int Root = 0, Pelvis = 1, Spine = 2, Chest = 3, Neck = 4,
            Head = 5, Jaw = 6;
        public const int EarL = 7, EarL2 = 8, EarR = 9, EarR2 = 10;
        /// <summary>
        /// Trunk bones run from Trunk0 for TrunkN (8) consecutive indices, 11 to 18, and the tusks
        /// follow at 19 and 20; Trunk writes pos[Trunk0 + i] for i from 0 to 7.
        /// </summary>
        public const int Trunk0 = 11, TrunkN = 8, TuskL = 19, TuskR = 20;
        /// <summary>
        /// Each leg's three bones are consecutive (upper, lower, foot), because Leg writes bone,
        /// bone + 1 and bone + 2 starting from LegBone. Each fore run follows its shoulder blade
        /// ScapL or ScapR.
        /// </summary>
        public const int ScapL = 21, HumL = 22, RadL = 23, FootFL = 24;
        public const int ScapR = 25, HumR = 26, RadR = 27, FootFR = 28;
        public const int FemL = 29, TibL = 30, FootHL = 31;
        public const int FemR = 32, TibR = 33, FootHR = 34;
        /// <summary>
        /// Tail bones are Tail0 to Tail0 + 3 (35 to 38); Tail and Bind both loop over four of them.
        /// </summary>
        public const int Tail0 = 35, TailN = 4;
        public const int LidL = 39, LidR = 40;
        /// <summary>
        /// Extra back stations and the mid-neck bone. SpineBones orders Pelvis, Spine1, Spine2,
        /// Spine, Spine4, Spine5, Chest from rump to chest, so Spine (index 2) is the middle
        /// station.
        /// </summary>
        public const int Spine1 = 41, Spine2 = 42, Spine4 = 43, Spine5 = 44, NeckM = 45;
        /// <summary>
        /// Count sizes pos, rot and scl and covers the highest index, NeckM = 45. SpineN is the
        /// seven-station count given to the back SwingSpine.
        /// </summary>
        public const int Count = 46, SpineN = 7;
        /// <summary>
        /// Leg indices used throughout: even indices are left legs and the first two are fore legs,
        /// so the code tests i &lt; 2 for fore and i % 2 == 0 for left.
        /// </summary>
        public const int FL = 0, FR = 1, HL = 2, HR = 3;

        /// <summary>
        /// Static, so every rig shares them. BlowWindK stretches blow windups in Times and the
        /// stomp windup StompW; BlowRecoverK stretches their recovery. Both are clamped to 0.3..3
        /// where they are read, and at 1 the authored timings apply unchanged.
        /// </summary>
        public static float BlowWindK = 1f;
        public static float BlowRecoverK = 1f;

        /// <summary>
        /// C is the body centre in world space and heading is the wanted facing in degrees about
        /// the up axis. _front chases heading at a limited turn rate, and _rear chases _front.
        /// </summary>
        public Vector3 C; public float heading;
        public Vector3 vel;
        /// <summary>
        /// Ground height at a world point. When null, G treats the ground as flat at height zero,
        /// and the paw stepper's groundAt keeps the paw's own height.
        /// </summary>
        public Func<Vector3, float> ground;
        /// <summary>
        /// Drive inputs read by each Step. lieTo runs from 0 to 2: 0 stands, 1 folds the legs
        /// under, 2 rolls onto the side. alarm, curious, doze and charge are clamped to 0..1 and
        /// then damped, so a write takes effect gradually.
        /// </summary>
        public float lieTo, alarm, curious, doze;
        public float heat, charge, headPitch;
        /// <summary>
        /// Optional world point for the head to turn toward, within ±28 degrees of yaw and -22..25
        /// degrees of pitch from the chest; when null, the head makes random glances.
        /// </summary>
        public Vector3? look;
        public TrunkDo trunk;
        /// <summary>
        /// World point used by the Reach, Over and Sniff trunk modes.
        /// </summary>
        public Vector3 trunkAt;
        /// <summary>
        /// chew, from 0 to 1, opens and closes the jaw rhythmically. mouth holds it open by up to
        /// 14 degrees, and the larger of mouth and the move's mouth value is used.
        /// </summary>
        public float chew, mouth;
        /// <summary>
        /// rubWay is a world offset the body sways along, and rub is its weight. A rub above .05
        /// also widens the paw settle distance and stops the idle resting leg.
        /// </summary>
        public Vector3 rubWay;
        public float rub;
        /// <summary>
        /// air counts as airborne only while the body is not lying and C sits far enough above the
        /// ground. sprawl (0..1) spreads the legs in the air. airPitch, clamped to ±60 degrees,
        /// tips the body: positive values lower the chest and raise the pelvis.
        /// </summary>
        public bool air;
        public float sprawl, airPitch;
        /// <summary>
        /// accel is the body's forward acceleration and is negative when braking; Weight leans on
        /// it, and Step reads braking from it after clamping to ±12. spin, in degrees per second,
        /// can raise the turn-rate limit above the gait's own.
        /// </summary>
        public float accel;
        public float spin;
        /// <summary>
        /// The point blows aim at. The stomping paw reaches toward it, StrikeAim tips the head so
        /// the tusks meet it during Hook, Toss and Shove, and the Whip trunk reaches for it.
        /// </summary>
        public Vector3? strikeAt;
        /// <summary>
        /// Damped pitch, yaw and sink offsets that StrikeAim adds, with their damp velocities, so
        /// the aim eases in and out with the move.
        /// </summary>
        float _aimP, _aimPV, _aimY, _aimYV, _aimS, _aimSV;
        /// <summary>
        /// Set anew by each Step: landedHard is the strongest footfall or body landing this frame,
        /// in 0..1; landed marks the legs that touched down; Breathed marks the frame an exhale
        /// begins.
        /// </summary>
        public float landedHard;
        public bool Breathed { get; private set; }
        public readonly Anatomy A;
        /// <summary>
        /// Sound cue for this frame: -1 for none, a fore leg index when a stomp strikes, or 4 for a
        /// whole-body landing or fall impact.
        /// </summary>
        public int Thud { get; private set; } = -1;
        /// <summary>
        /// Strength, from 0 to 1, of an ear snapping shut against the head this frame; zero
        /// otherwise.
        /// </summary>
        public float EarSlap { get; private set; }
        /// <summary>
        /// World position and forward direction of the trunk's end after this frame's solve.
        /// TrunkMiss is its distance from the current reach target in the Lift, Reach, Over and
        /// Sniff modes, and zero in the others.
        /// </summary>
        public Vector3 TrunkTip { get; private set; }
        public Vector3 TrunkTipDir { get; private set; }
        public float TrunkMiss { get; private set; }

        public float Front { get { return _front; } }
        public float Speed { get { return _speed; } }
        public float Gait { get { return _gw; } }
        public float Lie { get { return _lie; } }
        public float Size { get { return _s; } }

        /// <summary>
        /// Output pose in world space, indexed by the bone constants. The constructor sets every
        /// scale to one and every rotation to identity, and Step overwrites the moving bones each
        /// frame.
        /// </summary>
        public readonly Vector3[] pos = new Vector3[Count];
        public readonly Quaternion[] rot = new Quaternion[Count];
        public readonly Vector3[] scl = new Vector3[Count];
        /// <summary>
        /// Per-leg touchdown flags for this frame; Step clears them before anything else.
        /// </summary>
        public readonly bool[] landed = new bool[4];

        readonly float _s;
        /// <summary>
        /// _front and _rear are the chest and pelvis headings in degrees. _speed is the horizontal
        /// body speed taken from the drift of C. _gw, from 0 to 1, is how much of the walk cycle
        /// shows.
        /// </summary>
        float _front, _frontV, _rear, _rearV, _speed, _gw, _gwV;
        /// <summary>
        /// Stride cycle position in 0..1; it advances by paw-home travel over stride length and
        /// wraps.
        /// </summary>
        float _phase;
        float _hS, _hSV, _hP, _hPV, _roll, _rollV, _sway, _swayV;
        /// <summary>
        /// _lie runs from 0 to 2: the part up to 1 folds the legs, and the part above 1 rolls the
        /// body onto its side.
        /// </summary>
        float _lie, _lieV;
        float _alarm, _alarmV, _curious, _curiousV, _doze, _dozeV;
        float _charge, _chargeV, _headP, _headPV;
        float _hPitch, _hPitchV, _hYaw, _hYawV, _hRoll, _hRollV;
        float _jaw, _jawV;
        float _chewPh, _kChew, _breathPh, _kBreath, _breathAmp, _shiftPh, _kShift;
        float _rest, _restV, _restAt, _rubT, _rubW, _rubWV;
        float _t;
        uint _rs;
        /// <summary>
        /// Trunk segment length before stretch, and the damped stretch factor applied to it.
        /// </summary>
        float _tSeg, _stretch = 1f, _stretchV;
        /// <summary>
        /// Head rotation from the previous frame. Trunk uses it to turn head swings into trunk lag.
        /// </summary>
        Quaternion _headWas; bool _headSet;
        /// <summary>
        /// Tail swish: the next start time, the rate factor, the start time of the current swish
        /// (-9 means long past) and its side.
        /// </summary>
        float _swishAt, _kTail, _swishT = -9f, _swishDir = 1f;
        float _lid = 1f, _lidV, _blinkAt, _blinkT = -9f;
        float _glanceAt, _glanceYaw, _glancePitch;
        bool _set;

        // _ks is the real scale; _mk scales every authored time by the
        // square root of it.
        readonly float _ks, _mk;
        /// <summary>
        /// Spring-driven chains: seven stations for the back and three for the neck.
        /// </summary>
        readonly SwingSpine _spine, _neck;
        readonly float _kSpine, _kNeck;
        float _vS, _vSV, _vP, _vPV;
        float _hdY, _hdYV;
        /// <summary>
        /// Longest stance sweep at walk depth and at amble depth, from SweepMax with a withers sink
        /// of .04 and .12, scaled by size.
        /// </summary>
        readonly float _sweepMax, _sweepAmble;
        bool _airWas;
        float _cyPrev, _cyV, _airT;
        /// <summary>
        /// Start paw position of a stomp and whether it has struck yet; _stompAt holds where it
        /// struck.
        /// </summary>
        Vector3 _stompFrom; bool _stompDown;
        /// <summary>
        /// Chest and pelvis height dips with their spring velocities. Impacts kick the velocities,
        /// and a spring pulls both dips back to zero.
        /// </summary>
        float _dipS, _dipSV, _dipP, _dipPV;
        /// <summary>
        /// Head pitch, yaw and roll offsets gathered each frame from the stomp, weight shift,
        /// moves, reactions and aim. Step zeroes them before StompBody, Weight and MoveStep add to
        /// them, and HeadAndNeck reads the totals.
        /// </summary>
        float _addP, _addY, _addR;

        /// <summary>
        /// _surge and _lat are spring-held forward and sideways body offsets that stumbles kick and
        /// Hand adds to. The Now fields are the totals after the move and lean terms, which Step
        /// uses to place the body; _earAdd goes to Ears.
        /// </summary>
        float _surge, _surgeV, _lat, _latV, _surgeNow, _latNow, _earAdd;
        float _leanK, _leanKV, _rock, _rockV, _leanSurge, _trunkLean, _earLean;
        float _cent;
        bool _homeSet; Vector3 _cWas;
        /// <summary>
        /// _gs is ground speed from paw-home travel, with its previous value and its smoothed rate
        /// of change _gsA. _tv is the smoothed horizontal drift velocity of C.
        /// </summary>
        float _gs, _gsV, _gsWas, _gsA, _gsAV;
        Vector3 _tv, _tvV;
        /// <summary>
        /// _band is the amble target SwingHeave.Band leaves. _amble eases toward _ambleTo, which
        /// takes _band at each footfall.
        /// </summary>
        float _band, _amble, _ambleTo, _dutyNow, _dutyHNow;
        float _brakeK, _brakeKV;
        /// <summary>
        /// Stumble catch state: strength, push direction, the paw's start position and the 0..1
        /// envelope that lowers the chest and pitches the head.
        /// </summary>
        float _stK; Vector3 _stDir, _stFrom; float _stumble;
        Vector3 _fallDir;
        Vector3 _stompAt;
        bool _restWant;
        Vector3 _earHeadP, _earHeadV; bool _earHas;

        /// <summary>
        /// Paw stepper. Step fills its per-leg home, ahead, ground and free entries and the stride
        /// settings, then reads back paw positions (at), lift amounts (up) and which legs are
        /// stepping.
        /// </summary>
        readonly SwingPaws _paws = new SwingPaws();
        float _lieSide = 1f;
        int _restLeg = HL;
        readonly float[] _fan = new float[2], _fanV = new float[2];
        readonly float[] _bend = new float[2], _bendV = new float[2];
        readonly float[] _flapAt = new float[2];
        readonly float[] _flapT = { -9f, -9f };
        readonly float[] _kFlap = new float[2];
        /// <summary>
        /// Trunk segment pitch and yaw in degrees, with their spring velocities. _wantP and _wantY
        /// are the targets written by Trunk, Hang and Reach, and _tRest receives TrunkRest's rest
        /// directions.
        /// </summary>
        readonly float[] _tp = new float[8], _tpV = new float[8];
        readonly float[] _ty = new float[8], _tyV = new float[8];
        readonly float[] _wantP = new float[8], _wantY = new float[8];
        readonly Vector3[] _tRest = new Vector3[8];
        readonly float[] _tlY = new float[4], _tlYV = new float[4];
        readonly float[] _tlP = new float[4], _tlPV = new float[4];
        readonly bool[] _wasStep = new bool[4];
        /// <summary>
        /// Damped heel-lift angle per leg, which Leg adds to the foot curl.
        /// </summary>
        readonly float[] _heel = new float[4], _heelV = new float[4];
        /// <summary>
        /// _stompLeg is the stomping fore leg, or -1. When no leg is named, Stomp alternates,
        /// starting with FR.
        /// </summary>
        int _stompLeg = -1, _stompNext = FR;
        float _stompT = -1f, _stompK = 1f;
        /// <summary>
        /// Where each fore paw was planted by its last stomp, and how long it stays pinned there.
        /// </summary>
        readonly Vector3[] _stompHeld = new Vector3[2];
        readonly float[] _stompHeldT = new float[2];
        readonly Vector3[] _homeWas = new Vector3[4];
        /// <summary>
        /// Ground normal under each paw from Support, used to tilt planted soles.
        /// </summary>
        readonly Vector3[] _soleN = { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        /// <summary>
        /// Per-leg foot yaw, the curl at lift-off, the time since lift-off, and whether these have
        /// been set.
        /// </summary>
        readonly float[] _fYaw = new float[4];
        readonly float[] _liftCurl = new float[4];
        readonly float[] _liftT = new float[4];
        readonly bool[] _fSet = new bool[4];
        int _stLeg = -1;
        float _stT = -1f;
        /// <summary>
        /// Fall state. _fallT is the time since the fall began (-1 when not fallen), _rise is the
        /// time since rising began (-1 when not rising), and _fallLie is how many seconds to lie
        /// before rising unprompted.
        /// </summary>
        float _fallT = -1f, _fallSide = 1f, _rise = -1f, _fallLie = 1.4f;

        /// <summary>
        /// First bone of a leg's three-bone chain. Any value other than FL, FR or HL maps to the
        /// right hind femur.
        /// </summary>
        public static int LegBone(int leg)
        {
            switch (leg)
            {
                case FL: return HumL;
                case FR: return HumR;
                case HL: return FemL;
            }
            return FemR;
        }

        /// <summary>
        /// Foot bone of a leg, with the same fallback to the right hind leg.
        /// </summary>
        public static int FootBone(int leg)
        {
            switch (leg)
            {
                case FL: return FootFL;
                case FR: return FootFR;
                case HL: return FootHL;
            }
            return FootHR;
        }

        /// <summary>
        /// Rotation whose forward axis points along 'along' and whose up axis is 'front' with its
        /// along-component removed. A near-zero along becomes straight down, and a front parallel
        /// to along falls back to along crossed with world right.
        /// </summary>
        public static Quaternion Frame(Vector3 along, Vector3 front)
        {
            if (along.sqrMagnitude < 1e-10f) along = Vector3.down;
            along.Normalize();
            Vector3 up = front - along * Vector3.Dot(front, along);
            if (up.sqrMagnitude < 1e-8f) up = Vector3.Cross(along, Vector3.right);
            return Quaternion.LookRotation(along, up.normalized);
        }

        /// <summary>
        /// Seeds the random stream, draws per-individual rates and phases, scales the spine rest
        /// shape and trunk segment length by size, and sets the starting paw phase offsets.
        /// Example: the adult Anatomy has s = 1, so size 1 gives _ks = 1 and _mk = sqrt(1/1.35) ≈
        /// .86. A calf has s ≈ .46, giving sqrt(.34) ≈ .59, which is clamped up to .75.
        /// </summary>
        public SwingElephantRig(Anatomy a, float size, int seed)
        {
            A = a;
            _s = size;
            _ks = a.s * size;
            _mk = Mathf.Clamp(Mathf.Sqrt(_ks / 1.35f), .75f, 1.35f);
            _sweepMax = SweepMax(a, .04f) * size;
            _sweepAmble = SweepMax(a, .12f) * size;
            // Mixes the seed into the xorshift state. A zero state would stay zero forever, so it
            // is forced to one, and the first five draws are dropped.
            _rs = (uint)seed * 2654435761u ^ 2769414579u;
            if (_rs == 0u) _rs = 1u;
            for (int i = 0; i < 5; i++) Rand();
            for (int i = 0; i < Count; i++) { scl[i] = Vector3.one; rot[i] = Quaternion.identity; }
            _kBreath = Rand(.85f, 1.15f);
            _breathPh = Rand(0f, 6.2831855f);
            _breathAmp = Rand(.8f, 1.2f);
            _kChew = Rand(.88f, 1.12f);
            _chewPh = Rand(0f, 6.2831855f);
            _kShift = Rand(.85f, 1.15f);
            _shiftPh = Rand(0f, 6.2831855f);
            _kTail = Rand(.88f, 1.12f);
            _kFlap[0] = Rand(.8f, 1.25f);
            _kFlap[1] = _kFlap[0] * Rand(.92f, 1.08f);
            _flapAt[0] = Rand(.5f, 4f);
            _flapAt[1] = _flapAt[0] + Rand(.15f, .6f);
            _blinkAt = Rand(.5f, 4f);
            _swishAt = Rand(1f, 5f);
            _glanceAt = Rand(1f, 4f);
            _restAt = Rand(8f, 25f);
            _lieSide = Rand() < .5f ? -1f : 1f;
            _paws.seed = Rand();
            _kSpine = Rand(.88f, 1.12f);
            _kNeck = Rand(.88f, 1.12f);
            _spine = new SwingSpine(SpineN, a.SpineAt);
            for (int i = 0; i < SpineN; i++) _spine.rest[i] = a.SpineRest[i] * size;
            _neck = new SwingSpine(3, a.NeckAt);
            // Starting phase offsets. The hind pair keeps 0 and .5, while Step rewrites the fore
            // pair every frame from the lag between fore and hind footfalls.
            _paws.offs[0] = .75f;
            _paws.offs[1] = .25f;
            _paws.offs[2] = 0f;
            _paws.offs[3] = .5f;
            // With ground set, paws rest at Support's tilt-aware height; without it, the given
            // height is kept.
            _paws.groundAt = p => ground != null ? SupportY(p) : p.y;
            // Rest bend and segment length of the trunk; the pitch springs and their targets start
            // at the same bend.
            a.TrunkRest(_tRest, out _tSeg);
            _tSeg *= size;
            for (int i = 0; i < 8; i++) { _tp[i] = RestPitch(i); _wantP[i] = _tp[i]; }
        }

        static float RestPitch(int i) { return _restPitch[i]; }

        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5. The top 24 bits are scaled to a value in [0, 1),
        /// so Rand(a, b) spans [a, b).
        /// </summary>
        float Rand()
        {
            uint x = _rs;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            _rs = x;
            return (x >> 8) * 5.9604645e-08f;
        }
        float Rand(float a, float b) { return a + (b - a) * Rand(); }

        /// <summary>
        /// Startle. Kicks head pitch the same way alarm moves it, kicks head yaw to a random side,
        /// fans both ears and raises the damped alarm to at least half of k. It only adds
        /// velocities and a floor, so repeated calls stack and Step's springs settle them.
        /// </summary>
        public void Flinch(float k)
        {
            _hPitchV -= 38f * k;
            _hYawV += (Rand() - .5f) * 40f * k;
            for (int i = 0; i < 2; i++) _fanV[i] += 2.2f * k;
            _alarm = Mathf.Max(_alarm, .5f * k);
        }

        /// <summary>
        /// Which side the body rolls onto when lying. Any negative value becomes -1; everything
        /// else, zero included, becomes +1.
        /// </summary>
        public float LieSide
        {
            get { return _lieSide; }
            set { _lieSide = value < 0f ? -1f : 1f; }
        }

        /// <summary>
        /// Places the rig at c facing yaw with both body halves aligned, zeroes the springs and
        /// body motion, sets standing heights from Anatomy, and cancels moves, reactions, stomps,
        /// stumbles and falls. Clearing _homeSet and _set makes the next Step count no paw travel
        /// and snap heights instead of damping toward them.
        /// </summary>
        public void Reset(Vector3 c, float yaw)
        {
            C = c; heading = yaw;
            _front = _rear = yaw;
            _frontV = _rearV = 0f;
            _speed = 0f;
            _gw = _gwV = 0f;
            vel = Vector3.zero;
            _hS = A.C.y * _s; _hP = A.P.y * _s;
            _hSV = _hPV = 0f;
            _roll = _rollV = _sway = _swayV = 0f;
            _hPitch = _hPitchV = _hYaw = _hYawV = _hRoll = _hRollV = 0f;
            for (int i = 0; i < 8; i++)
            {
                _tp[i] = _wantP[i] = RestPitch(i);
                _ty[i] = _wantY[i] = 0f;
                _tpV[i] = _tyV[i] = 0f;
            }
            for (int i = 0; i < 4; i++) _tlY[i] = _tlP[i] = _tlYV[i] = _tlPV[i] = 0f;
            for (int i = 0; i < 2; i++) _fan[i] = _fanV[i] = _bend[i] = _bendV[i] = 0f;
            _spine.Reset();
            _neck.Reset();
            _vS = _hdY = _hS;
            _vP = _hP;
            _vSV = _vPV = _hdYV = 0f;
            _paws.Reset();
            _headSet = false;
            _set = false;
            _mv = Move.None; _mvT = -1f;
            _rcT = -1f;
            _surge = _surgeV = _lat = _latV = 0f;
            _leanK = _leanKV = _rock = _rockV = 0f;
            _stompLeg = -1; _stompT = -1f;
            _stompHeldT[0] = _stompHeldT[1] = 0f;
            _homeSet = false;
            _cWas = c;
            _gs = _gsV = _gsWas = _gsA = _gsAV = 0f;
            _tv = _tvV = Vector3.zero;
            _band = _amble = _ambleTo = 0f;
            _brakeK = _brakeKV = 0f;
            _stLeg = -1; _stT = -1f;
            _stumble = 0f;
            _fallT = -1f; _rise = -1f;
            for (int i = 0; i < 4; i++) { _fSet[i] = false; _soleN[i] = Vector3.up; }
        }

        /// <summary>
        /// Smoothstep of t after clamping it to 0..1.
        /// </summary>
        static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        static float Damp(float x, float to, ref float v, float T, float dt)
        {
            // A zero, negative or NaN dt leaves x and v untouched. The smoothing time is floored
            // at 1 ms and the speed is unbounded.
            if (!(dt > 0f)) return x;
            return Mathf.SmoothDamp(x, to, ref v, Mathf.Max(.001f, T), float.PositiveInfinity, dt);
        }

        // Exact damped spring step: w is the natural frequency, z the damping ratio.
        static void Spring(ref float x, ref float v, float to, float w, float z, float dt)
        {
            // Closed-form step of an underdamped spring, so a large dt stays stable. Clamping z
            // below .98 keeps wd above zero for the division by wd, and near rest the value snaps
            // exactly to the target. Example: w = 6 and z = .7 give wd = 6·sqrt(.51) ≈ 4.28 rad/s,
            // with an envelope decaying as exp(-4.2 t).
            if (dt <= 0f) return;
            float d0 = x - to;
            if (d0 * d0 < 1e-12f && v * v < 1e-10f) { x = to; v = 0f; return; }
            z = Mathf.Clamp(z, .05f, .98f);
            float wd = w * Mathf.Sqrt(1f - z * z);
            float zw = z * w;
            float decay = Mathf.Exp(-zw * dt);
            float cs = Mathf.Cos(wd * dt), sn = Mathf.Sin(wd * dt);
            float b = (v + zw * d0) / wd;
            x = to + decay * (d0 * cs + b * sn);
            v = decay * (v * cs - (d0 * wd + zw * b) * sn);
        }

        static Quaternion Yaw(float deg) { return Quaternion.Euler(0f, deg, 0f); }

        float G(Vector3 p) { return ground == null ? 0f : ground(p); }

        /// <summary>
        /// h0 is the ground height at the centre sample. climb is the largest rise Tilt still
        /// treats as slope rather than as a step.
        /// </summary>
        struct Probe { public float h0, climb; }

        // The ground height a sole of the given radii rests at, and its normal.
        float Support(Vector3 p, Vector3 fwd, float rf, float rr, out Vector3 n)
        {
            // Samples the ground at the centre, at rf ahead and behind, and at rr to each side in
            // the flattened heading frame. Tilt turns each pair into a clamped slope, and the
            // normal leans against both slopes. The height is the highest sample corrected back to
            // the centre by its slope, sunk by .012·_ks, but never below the centre sample.
            Probe g;
            var f = new Vector3(fwd.x, 0f, fwd.z);
            f = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            var r = new Vector3(f.z, 0f, -f.x);
            g.h0 = G(p);
            float hf = G(p + f * rf), hb = G(p - f * rf);
            float hr = G(p + r * rr), hl = G(p - r * rr);
            // Rises of more than 45 percent of the front radius count as a ledge, not as slope.
            g.climb = .45f * rf;
            float tf = Mathf.Clamp(Tilt(hf, hb, rf, out hf, out hb, ref g), -.364f, .364f);
            float tr = Mathf.Clamp(Tilt(hr, hl, rr, out hr, out hl, ref g), -.249f, .249f);
            n = (Vector3.up - f * tf - r * tr).normalized;
            float top = Mathf.Max(Mathf.Max(g.h0, hf - tf * rf),
                Mathf.Max(hb + tf * rf, Mathf.Max(hr - tr * rr, hl + tr * rr)));
            return Mathf.Max(g.h0, top - .012f * _ks);
        }

        float SupportY(Vector3 p)
        {
            return Support(p, Yaw(_front) * Vector3.forward, A.footRF * _s * .85f, A.footRF * _s * .85f, out _);
        }

        /// <summary>
        /// Slope across one axis from samples at +r0 (hp) and -r0 (hn). Samples rising too far
        /// above the centre are replaced by it. A consistent slope, where the smaller of rise and
        /// fall is at least 35 percent of the larger, gives their mean over 2·r0. A rise on one
        /// side only gives half the rise slope and flattens the low sample. Example: h0 0, hp .1,
        /// hn -.1, r0 .2 gives .2/.4 = .5; hp .1, hn 0 gives .1/.4 = .25.
        /// </summary>
        static float Tilt(float hp, float hn, float r0, out float up, out float un, ref Probe g)
        {
            float rise = hp - g.h0, fall = g.h0 - hn;
            up = hp; un = hn;
            if (rise > g.climb) up = g.h0;
            if (-fall > g.climb) un = g.h0;
            rise = up - g.h0;
            fall = g.h0 - un;
            if (rise * fall > 0f && Mathf.Min(Mathf.Abs(rise), Mathf.Abs(fall)) > .35f * Mathf.Max(Mathf.Abs(rise), Mathf.Abs(fall)))
                return (rise + fall) / (2f * r0);
            if (rise > .01f && fall <= .01f) { un = g.h0; return rise / (2f * r0); }
            if (fall < -.01f && rise <= .01f) return fall / (2f * r0);
            if (rise < 0f) up = g.h0;
            if (fall > 0f) un = g.h0;
            return 0f;
        }

        /// <summary>
        /// How far a girdle must sink for a leg with full reach 1.035 × limb to touch a paw 'half'
        /// a sweep from home, plus the sole-to-girdle offset. The distance is shortened by the same
        /// girdle shift Leg applies (.16 fore or .07 hind, times _ks). Returns zero when the
        /// standing height is already within reach.
        /// </summary>
        float Crouch(bool fore, float half)
        {
            float limb = (fore ? A.Hum + A.Rad : A.Fem + A.Tib) * _s;
            float reach = limb * 1.035f;
            float back = Mathf.Abs(fore ? A.SoleF.z - A.G.z : A.SoleH.z - A.Hp.z) * _s;
            float d = half + back;
            d -= Mathf.Min(.6f, d / Mathf.Max(.1f, limb)) * (fore ? .16f : .07f) * _ks;
            float stand = (fore ? A.G.y - A.FootF : A.Hp.y - A.FootH) * _s;
            return Mathf.Max(0f, stand - Mathf.Sqrt(Mathf.Max(0f, reach * reach - d * d)));
        }

        /// <summary>
        /// Speed cap from the fore girdle height (floored at .3) through a fixed factor. Example:
        /// the adult A.G.y is about 1.86, so sqrt(25.506 × 1.86) ≈ 6.9.
        /// </summary>
        public float TopSpeed { get { return Mathf.Sqrt(25.506f * Mathf.Max(.3f, A.G.y * _s)); } }

        /// <summary>
        /// Stride length from speed via the Froude number v / sqrt(9.81·h), where h is the fore
        /// girdle height floored at .3 and v is floored at .04; the result is never below .35·h.
        /// Example: adult h ≈ 1.86 and v = 1 give Froude ≈ .23, .23^.55 ≈ .45, and stride ≈ 1.86 ×
        /// 2.15 × .45 ≈ 1.8.
        /// </summary>
        public float StrideAt(float v)
        {
            float h = Mathf.Max(.3f, A.G.y * _s);
            float fr = Mathf.Max(.04f, v) / Mathf.Sqrt(9.81f * h);
            return Mathf.Max(.35f * h, h * 2.15f * Mathf.Pow(fr, .55f));
        }

        /// <summary>
        /// Fraction of the cycle a foot spends planted: .72 at Froude .15 or less, falling linearly
        /// to .46 at .85 or more. Example: Froude .23 gives .72 − .26 × .12 ≈ .69.
        /// </summary>
        public float DutyAt(float v)
        {
            float h = Mathf.Max(.3f, A.G.y * _s);
            float fr = Mathf.Max(0f, v) / Mathf.Sqrt(9.81f * h);
            return Mathf.Lerp(.72f, .46f, Mathf.InverseLerp(.15f, .85f, fr));
        }

        public void Step(float dt, float simT)
        {
            // Clears this frame's event outputs first, so landed, Thud, EarSlap, Breathed and
            // landedHard report only what this Step produces.
            _t = simT;
            EarSlap = 0f;
            Breathed = false;
            landedHard = 0f;
            Thud = -1;
            for (int i = 0; i < 4; i++) landed[i] = false;
            // Long hitches are capped at a quarter second. With dt zero, Damp and Spring return
            // early and the pose is rewritten without motion.
            dt = Mathf.Clamp(dt, 0f, .25f);
            // Alarm rises in about .18 s but fades over .9 s. Doze deepens slowly (2.5 s) and
            // wakes fast (.5 s).
            _alarm = Damp(_alarm, Mathf.Clamp01(alarm), ref _alarmV, alarm > _alarm ? .18f : .9f, dt);
            _curious = Damp(_curious, Mathf.Clamp01(curious), ref _curiousV, .5f, dt);
            _doze = Damp(_doze, Mathf.Clamp01(doze), ref _dozeV, doze > _doze ? 2.5f : .5f, dt);
            _charge = Damp(_charge, Mathf.Clamp01(charge), ref _chargeV, .3f, dt);
            _headP = Damp(_headP, headPitch, ref _headPV, .55f, dt);

            float lie1, lieS, lieP, lie2;
            // During a fall or rise, FallStep supplies separate chest, pelvis and roll amounts.
            // Otherwise lieTo is damped and split into lie1 (the first unit, folding) and lie2
            // (the second unit, rolling), both smoothstepped.
            if (FallStep(dt, out lieS, out lieP, out lie2)) lie1 = Mathf.Max(lieS, lieP);
            else
            {
                _lie = Damp(_lie, Mathf.Clamp(lieTo, 0f, 2f), ref _lieV, lieTo > _lie ? 1.25f : 1f, dt);
                lie1 = Smooth(Mathf.Clamp01(_lie));
                lie2 = Smooth(Mathf.Clamp01(_lie - 1f));
                lieS = lieP = lie1;
            }
            float down = Mathf.Max(lie1, 0f);
            // Turn-rate limit in degrees per second: 22 standing to 48 walking, half as much again
            // for a calf, raised by spin, and zero when fully lying. It is then floored at 1, so
            // SmoothDampAngle still moves.
            float turnMax = Mathf.Max(Mathf.Lerp(22f, 48f, _gw) * (A.calf ? 1.5f : 1f), Mathf.Max(0f, spin)) * (1f - down);
            _front = Mathf.SmoothDampAngle(_front, heading, ref _frontV, .45f, Mathf.Max(1f, turnMax), dt);
            // The rear follows the front with a longer smoothing time but a 1.2× rate limit, which
            // bends the body through turns. mid, halfway between the two, orients Root and the
            // sideways axis.
            _rear = Mathf.SmoothDampAngle(_rear, _front, ref _rearV, .55f, Mathf.Max(1f, turnMax * 1.2f), dt);
            float mid = Mathf.LerpAngle(_rear, _front, .5f);
            Quaternion yF = Yaw(_front), yR = Yaw(_rear);
            // Points below the chest and pelvis, each offset along its own half's heading and
            // dropped to the ground unless airborne.
            Vector3 cf = C + yF * new Vector3(0f, 0f, A.C.z * _s);
            Vector3 cr = C + yR * new Vector3(0f, 0f, A.P.z * _s);
            // Hysteresis: taking off needs C to be .25·_ks above the ground, but staying airborne
            // needs only .04·_ks, so small bumps don't toggle it.
            bool inAir = air && down < .05f && C.y - G(C) > (_airWas ? .04f : .25f) * _ks;
            if (inAir) { cf.y = C.y; cr.y = C.y; }
            else { cf.y = G(cf); cr.y = G(cr); }
            if (!_set) _cyPrev = C.y;
            // Vertical speed of C, used for landing impact. On the first frame _cyPrev is set to
            // C.y, so the speed starts at zero.
            _cyV = dt > 0f ? (C.y - _cyPrev) / dt : _cyV;
            _cyPrev = C.y;

            // how far the four paw homes travelled this frame
            float moved = 0f;
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                float side = i % 2 == 0 ? -1f : 1f;
                Vector3 sole = fore ? A.SoleF : A.SoleH;
                Quaternion q = fore ? yF : yR;
                // Paw home: the sole's rest offset from the chest or pelvis point, rotated by that
                // half's heading, and on the ground unless airborne.
                Vector3 home = (fore ? cf : cr) + q * new Vector3(side * sole.x * _s, 0f, (sole.z - (fore ? A.C.z : A.P.z)) * _s);
                home.y = inAir ? C.y : G(home);
                _paws.home[i] = home;
                if (_homeSet)
                    moved += .25f * new Vector2(home.x - _homeWas[i].x, home.z - _homeWas[i].z).magnitude;
                _homeWas[i] = home;
            }
            Vector3 drift = C - _cWas;
            drift.y = 0f;
            // Discards this frame's motion on the first counted frame, when the mean jump is at
            // least the larger of 2 and .35 of scaled withers height, when lying, or in the air.
            // None of these cases can start a walk.
            if (!(_homeSet && moved < Mathf.Max(2f, .35f * A.H * _s)) || down > .05f || inAir)
            {
                moved = 0f;
                drift = Vector3.zero;
            }
            _homeSet = true;
            _cWas = C;
            float inv = dt > 1e-5f ? 1f / dt : 0f;
            if (dt > 0f)
            {
                // _gs is the ground speed from home travel and _tv the drift velocity of C, both
                // eased over .05 s; _speed is the horizontal length of _tv.
                _gs = Damp(_gs, moved * inv, ref _gsV, .05f, dt);
                _tv = Vector3.SmoothDamp(_tv, drift * inv, ref _tvV, .05f, float.PositiveInfinity, dt);
            }
            _speed = new Vector2(_tv.x, _tv.z).magnitude;
            // The walk weight reaches full at a ground speed of .25 and is forced to zero while
            // lying. It builds over .35 s and fades over .5 s.
            float gaitTo = down > .05f ? 0f : Mathf.Clamp01(_gs / .25f);
            _gw = Damp(_gw, gaitTo, ref _gwV, gaitTo > _gw ? .35f : .5f, dt);
            float hip = Mathf.Max(.3f, A.G.y * _s);
            float froude = _gs / Mathf.Sqrt(9.81f * hip);
            // SwingHeave.Band reads the Froude number with the given thresholds and updates _band.
            // Below a ground speed of .15, the amble target drops to zero at once.
            SwingHeave.Band(froude, .42f, .62f, .32f, .52f, ref _band);
            if (_gs < .15f) _ambleTo = 0f;
            // Planted fractions. The walk goes from .74 to .64 as Froude rises from .1 to .5, with
            // hind feet .03 shorter. The amble fractions are lower and shrink further with speed,
            // and _amble blends between the two.
            float walkDuty = Mathf.Lerp(.74f, .64f, Mathf.InverseLerp(.1f, .5f, froude));
            float walkDutyH = walkDuty - .03f;
            float ambleDuty = Mathf.Lerp(.62f, .4f, Mathf.InverseLerp(.5f, 1.6f, froude));
            float ambleDutyH = Mathf.Lerp(.58f, .33f, Mathf.InverseLerp(.6f, 1.6f, froude));
            float duty = Mathf.Lerp(walkDuty, ambleDuty, _amble);
            float dutyH = Mathf.Lerp(walkDutyH, ambleDutyH, _amble);
            // Fore feet fall behind their hind partners by 'lag' of the cycle: .18 at a slow walk,
            // up to .25. The fore offsets follow it while the hind ones stay at 0 and .5. Example:
            // lag .18 gives FL .82 and FR .32.
            float lag = Mathf.Lerp(.18f, .25f, Mathf.Max(_amble, Mathf.InverseLerp(.1f, .5f, froude)));
            _paws.offs[0] = 1f - lag;
            _paws.offs[1] = .5f - lag;
            float stride = StrideAt(_gs);
            float sweepMax = Mathf.Lerp(_sweepMax, _sweepAmble, _amble);
            // The planted sweep is capped by the leg-reach limit, and stride is recomputed as
            // sweep / duty so the cycle still matches the distance covered.
            float sweep = Mathf.Min(stride * duty, sweepMax);
            stride = Mathf.Max(.05f, sweep / duty);
            if (dt > 0f)
            {
                // Rate of change of ground speed, eased over .1 s; only positive values up to the
                // cap feed the swing timing.
                _gsA = Damp(_gsA, (_gs - _gsWas) / dt, ref _gsAV, .1f, dt);
                _gsWas = _gs;
            }
            float acc = Mathf.Clamp(_gsA, 0f, 5.8860006f);
            float swingDist = (1f - duty) * stride;
            // Swing time solves swingDist = gs·t + acc·t² for t when accelerating, and is
            // swingDist / gs otherwise. At standstill, 9 stands for no swing, and swingV then
            // falls back to ground speed. Example: gs 1, acc 0, duty .7 and stride 1.8 give
            // swingDist .54 and t = .54 s.
            float swingT = _gs > .05f
                ? acc > .05f ? (-_gs + Mathf.Sqrt(_gs * _gs + 4f * acc * swingDist)) / (2f * acc) : swingDist / _gs
                : 9f;
            float swingV = swingT < 8f ? swingDist / Mathf.Max(.05f, swingT) : _gs;
            // The lower swing-time bound tracks .92 of the swing time within .1 to .3·sqrt(_ks).
            // The upper bound tracks 1.08 of it, up to 1.35·sqrt(_ks), and never below the lower
            // bound.
            float minSwing = Mathf.Max(.1f * Mathf.Sqrt(_ks), Mathf.Min(.3f * Mathf.Sqrt(_ks), .92f * swingT));
            float maxSwing = Mathf.Max(minSwing, Mathf.Min(1.35f * Mathf.Sqrt(_ks), 1.08f * swingT));
            // The cycle advances by distance over stride and wraps, so it runs only while the
            // homes actually move.
            float dPhase = moved / stride;
            if (dPhase > 0f)
            {
                _phase += dPhase;
                _phase -= Mathf.Floor(_phase);
            }
            // The amble blend moves at four times this frame's phase advance, or at 1.2 per second
            // when nearly stopped, so gait changes happen over steps rather than over time.
            _amble = Mathf.MoveTowards(_amble, _ambleTo, Mathf.Max(4f * dPhase, _gs < .15f ? 1.2f * dt : 0f));
            _dutyNow = duty;
            _dutyHNow = dutyH;
            float brake = Mathf.Clamp(accel, -12f, 12f);
            // Braking weight from negative accel: full at 4.4145, and faded out below a ground
            // speed of 1.5.
            _brakeK = Damp(_brakeK, Mathf.Clamp01(-brake / 4.4145f) * Mathf.Clamp01(_gs / 1.5f), ref _brakeKV, .12f, dt);
            // Tangential speed the fore soles get from the front turning. pivotK is its share
            // against travel speed, so turning on the spot gives nearly 1 and fast straight
            // walking nearly 0.
            float pivotV = Mathf.Abs(_frontV) * Mathf.Deg2Rad * Mathf.Abs(A.SoleF.z) * _s * 1.1f * (1f - down);
            float pivotK = pivotV > .02f ? Mathf.Clamp01(pivotV / (pivotV + _speed)) : 0f;
            Vector3 travel = _speed > .3f ? new Vector3(_tv.x, 0f, _tv.z) / _speed : Vector3.zero;
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                float side = i % 2 == 0 ? -1f : 1f;
                Quaternion q = fore ? yF : yR;
                Vector3 home = _paws.home[i];
                Vector3 fwd = q * Vector3.forward;
                // Above a speed of .3, the step direction bends toward the actual travel, more
                // when the two disagree, so sideways drift is stepped into.
                if (travel != Vector3.zero)
                    fwd = Vector3.Slerp(fwd, travel, Mathf.Clamp01((_speed - .3f) / .6f)
                        * Mathf.Clamp01(1f - Vector3.Dot(fwd, travel)) * 2f).normalized;
                // Fore reach grows with braking and shrinks with forward lean, capped at 1.15 ×
                // the sweep limit over the sweep. Hind reach shrinks with braking and is scaled by
                // hind duty over fore duty.
                float reachK = fore
                    ? Mathf.Min(1f + .55f * _brakeK - .15f * _leanK, 1.15f * sweepMax / Mathf.Max(.1f, sweep))
                    : (1f - .35f * _brakeK + .1f * _leanK) * dutyH / Mathf.Max(.1f, duty);
                _paws.ahead[i] = Ahead(fwd, home, fore ? _frontV : _rearV, pivotK) * reachK;
                float lieK = fore ? lieS : lieP;
                // A ground weight of 1 − lie keeps paws planted when standing and frees them as
                // the body folds; in the air all paws are free.
                _paws.ground[i] = inAir ? 0f : 1f - lieK;
                // Free-paw target: a tucked or sprawled air pose, or LieFoot's position, which
                // equals the standing home when not lying.
                _paws.free[i] = inAir ? home + q * AirFoot(i, fore, side) : LieFoot(i, side, lieK, lie2, cf, cr, yF, yR);
            }
            // Stomp and stumble run after the gait targets, so they can override the free target
            // and ground weight of their paw.
            StompFoot(dt, cf, yF);
            StumbleFoot(dt, cf, cr, yF, yR);
            bool stompHeld = _stompLeg >= 0 || _stompHeldT[0] > 0f || _stompHeldT[1] > 0f;
            // Reach for the stepper: part of the sweep (more when braking) plus .1·_ks, and never
            // below what the walking sweep limit gives.
            float reach = sweep * (.62f + .3f * _brakeK) + .1f * _ks;
            // Stride settings for this frame. Lift grows with amble and drops while braking;
            // settle widens while rubbing or while a stomped paw is held.
            var st = new SwingPaws.Stride
            {
                stance = duty,
                hindStance = dutyH,
                length = sweep,
                speed = Mathf.Max(_gs, swingV),
                vel = _tv,
                lift = Mathf.Lerp(.11f, .2f, _amble) * _ks * Mathf.Lerp(1f, .7f, _brakeK),
                gait = _gw,
                settle = (rub > .05f || stompHeld ? .35f : .13f) * _ks,
                settleTime = .85f * Mathf.Sqrt(_ks),
                minSwing = minSwing,
                maxSwing = maxSwing,
                reach = Mathf.Max(reach, .62f * _sweepMax + .1f * _ks),
                oneDown = true,
            };
            _paws.Step(dt, ref _phase, in st);
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                // Sole normals come from Support at each paw's position, except in the air or when
                // lying past halfway, where they are straight up.
                if (inAir || down > .5f) _soleN[i] = Vector3.up;
                else
                    Support(_paws.at[i], (fore ? yF : yR) * Vector3.forward,
                        (fore ? A.footRF : A.footRHz) * _s * .85f, (fore ? A.footRF : A.footRHx) * _s * .85f, out _soleN[i]);
            }
            for (int i = 0; i < 4; i++)
            {
                bool stepping = _paws.Stepping(i);
                // A leg that stops stepping this frame counts as a footfall unless lying. Fore
                // footfalls kick the head pitch, and every footfall resets the amble target. When
                // braking, fore footfalls also dip the chest and kick the ears.
                if (_wasStep[i] && !stepping && down < .2f)
                {
                    landed[i] = true;
                    landedHard = Mathf.Max(landedHard, Mathf.Clamp01(.35f + _gs / 3.5f + .3f * _brakeK));
                    if (i < 2) _hPitchV += (9f + 14f * _brakeK) * Mathf.Clamp01(.4f + _gs / 2f);
                    _ambleTo = _gs < .15f ? 0f : _band;
                    if (i < 2 && _brakeK > .2f)
                    {
                        _dipSV -= .05f * _brakeK * A.H * _s;
                        for (int e = 0; e < 2; e++) _fanV[e] += .9f * _brakeK;
                    }
                }
                _wasStep[i] = stepping;
            }
            float fallV = Mathf.Max(0f, -_cyV);
            // A body landing happens after more than .15 s in the air or a fall faster than 1. The
            // dip is .45 of the fall speed, capped at 4·sqrt(_ks). Every leg is marked landed, and
            // a fall faster than 1.5 sets Thud to 4.
            if (_airWas && !inAir && _set && (_airT > .15f || fallV > 1f))
            {
                float hit = Mathf.Min(fallV * .45f, 4f * Mathf.Sqrt(_ks));
                _dipSV -= hit;
                _dipPV -= hit * .9f;
                _hPitchV += 30f * Mathf.Clamp01(fallV / 6f);
                for (int e = 0; e < 2; e++) _fanV[e] += 1.6f * Mathf.Clamp01(fallV / 6f);
                for (int i = 0; i < 4; i++) landed[i] = true;
                landedHard = Mathf.Max(landedHard, Mathf.Clamp01(.4f + fallV / 8f));
                if (fallV > 1.5f) Thud = 4;
            }
            _airWas = inAir;
            _airT = inAir ? _airT + dt : 0f;

            // Counts planted legs per side; a lifted stomping leg counts as off.
            float suppL = 0f, suppR = 0f;
            for (int i = 0; i < 4; i++)
            {
                float on = _paws.Stepping(i) || (i == _stompLeg && !_stompDown) ? 0f : 1f;
                if (i % 2 == 0) suppL += on; else suppR += on;
            }
            // Centripetal acceleration: speed times the front's turn rate in radians per second.
            _cent = _speed * _frontV * Mathf.Deg2Rad;
            // Roll leans by the difference in planted feet while walking or stomping, and into
            // turns up to ±.6 g scaled to 9 degrees; all of it fades when lying. Example: one more
            // right foot down than left at full gait gives 1.6 degrees.
            float rollTo = (suppR - suppL) * 1.6f * Mathf.Max(_gw, _stompLeg >= 0 ? 1f : 0f) * (1f - down)
                + Mathf.Clamp(_cent / 9.81f, -.6f, .6f) * 9f * (1f - down);
            Spring(ref _roll, ref _rollV, rollTo, 6f, .7f, dt);
            // Slow idle weight shift at about .31 rad/s (times _kShift), fading with walking,
            // lying and doze.
            float shift = Mathf.Sin(_t * .31f * _kShift + _shiftPh) * (1f - _gw) * (1f - down) * (1f - _doze * .5f);
            _sway = Damp(_sway, (suppR - suppL) * .012f * _ks * _gw + shift * .018f * _ks, ref _swayV, .25f, dt);

            // body heights the planted legs can still reach
            float hS = A.C.y * _s, hP = A.P.y * _s;
            // Full leg reaches sit slightly beyond the bone lengths. The crouch amounts are how
            // far each girdle must sink at the sweep ends while ambling. The floors stop the body
            // from dropping lower than a small margin plus that crouch.
            float legF = (A.Hum + A.Rad) * _s * 1.035f;
            float legH = (A.Fem + A.Tib) * _s * 1.035f;
            float crouchF = Crouch(true, .5f * sweep);
            float crouchH = Crouch(false, .5f * sweep * dutyH / Mathf.Max(.1f, duty));
            float floorS = hS - (.055f + .035f * _brakeK) * A.G.y * _s - crouchF * _amble;
            float floorP = hP - .055f * A.Hp.y * _s - crouchH * _amble;
            float reachS = float.MaxValue, reachP = float.MaxValue;
            if (!inAir)
                for (int i = 0; i < 4; i++)
                {
                    if (_paws.Stepping(i) || (i == _stompLeg && !_stompDown)) continue;
                    bool fore = i < 2;
                    float side = i % 2 == 0 ? -1f : 1f;
                    Quaternion q = fore ? yF : yR;
                    Vector3 girdle = (fore ? cf : cr) + q * new Vector3(side * (fore ? A.G.x : A.Hp.x) * _s, 0f,
                        (fore ? A.G.z - A.C.z : A.Hp.z - A.P.z) * _s);
                    Vector3 paw = _paws.at[i];
                    Vector3 fwd = q * Vector3.forward;
                    float along = (paw.x - girdle.x) * fwd.x + (paw.z - girdle.z) * fwd.z;
                    float ox = paw.x - girdle.x - fwd.x * along;
                    float oz = paw.z - girdle.z - fwd.z * along;
                    float leg = fore ? legF : legH;
                    // The girdle shift that Leg applies is taken off here too, so the two agree.
                    along -= Mathf.Clamp(along / Mathf.Max(.1f, leg / 1.035f), -.6f, .6f) * (fore ? .16f : .07f) * _ks;
                    float flat = along * along + ox * ox + oz * oz;
                    float foot = (fore ? A.FootF : A.FootH) * _s;
                    float top = Mathf.Sqrt(Mathf.Max(0f, leg * leg - flat)) + foot + (paw.y - (fore ? cf.y : cr.y));
                    float girdleY = (fore ? A.G.y : A.Hp.y) * _s;
                    float bodyY = (fore ? A.C.y : A.P.y) * _s;
                    float most = top + (bodyY - girdleY);
                    if (fore)
                    {
                        hS = Mathf.Min(hS, Mathf.Max(most, floorS));
                        reachS = Mathf.Min(reachS, most);
                    }
                    else
                    {
                        hP = Mathf.Min(hP, Mathf.Max(most, floorP));
                        reachP = Mathf.Min(reachP, most);
                    }
                }
            // While ambling, the chest sinks by the crouch, and the pelvis rides
            // SwingHeave.Girdle's heave over the cycle.
            if (_amble > .005f && !inAir && down < .05f)
            {
                float period = _gs > .05f ? stride / _gs : 2f;
                float heave = SwingHeave.Girdle(_phase, 1f - _paws.offs[2], 1f - _paws.offs[3], dutyH, period,
                    A.Hp.y * _s, .001f, .004f, .002f, .007f);
                hS = Mathf.Min(hS, A.C.y * _s - _amble * crouchF);
                hP = Mathf.Min(hP, A.P.y * _s + _amble * (heave - crouchH));
            }
            RestLeg(dt);
            // A cocked resting leg drops the pelvis and a stumble drops the chest. Lying then
            // blends both heights toward their folded and side-lying values.
            hP -= _rest * .035f * _ks;
            hS -= _stumble * (.035f + .03f * _stK) * A.H * _s;
            hS = Mathf.Lerp(hS, A.lieC1 * A.s * _s, lieS);
            hP = Mathf.Lerp(hP, A.lieP1 * A.s * _s, lieP);
            hS = Mathf.Lerp(hS, .74f * A.s * _s, lie2);
            hP = Mathf.Lerp(hP, .72f * A.s * _s, lie2);
            _hS = Damp(_hS, hS, ref _hSV, .07f, dt);
            _hP = Damp(_hP, hP, ref _hPV, .07f, dt);
            // On the first frame the heights snap to their targets instead of easing in from the
            // Reset values.
            if (!_set) { _hS = hS; _hP = hP; }

            float hk = A.H * _s;
            float wS = 0f, wP = 0f;
            // The head offsets are rebuilt each frame. StompBody, Weight and MoveStep, in that
            // order, add to them and to the chest and pelvis height offsets wS and wP.
            _addP = _addY = _addR = 0f;
            StompBody(hk, ref wS, ref wP);
            Weight(dt, hk, down, ref wS, ref wP);
            MoveStep(dt, hk, ref wS, ref wP);
            // Impact dip spring frequency: 1.5 Hz (2.2 for a calf), slowed by the square root of
            // scale; the pelvis springs at .9 of it. The dips are then clamped to −12 to +6
            // percent of withers height.
            float w = 6.2831855f * (A.calf ? 2.2f : 1.5f) / Mathf.Sqrt(Mathf.Max(.5f, _ks));
            Spring(ref _dipS, ref _dipSV, 0f, w, .42f, dt);
            Spring(ref _dipP, ref _dipPV, 0f, w * .9f, .45f, dt);
            _dipS = Mathf.Clamp(_dipS, -.12f * hk, .06f * hk);
            _dipP = Mathf.Clamp(_dipP, -.12f * hk, .06f * hk);
            Vector3 right = Yaw(mid) * Vector3.right;
            // Body roll adds the cocked leg's lean, and up to 86 degrees toward the lying side as
            // lie2 reaches 1.
            float roll = _roll + _rest * 1.2f * (_restLeg == HL ? -1f : 1f) + lie2 * 86f * _lieSide;
            _rubW = Damp(_rubW, Mathf.Clamp01(rub), ref _rubWV, .6f, dt);
            _rubT += dt * .38f * _kShift * Mathf.Clamp01(_rubW * 3f);
            // Rubbing sways along rubWay with a sine of the rub clock, between zero and the full
            // rubWay offset, scaled by the eased rub weight.
            Vector3 rubOff = rubWay * (_rubW * (.5f + .5f * Mathf.Sin(_rubT * 6.2831855f)));
            Vector3 lateral = right * (_sway + _latNow) + rubOff;
            Vector3 surge = Yaw(mid) * Vector3.forward * _surgeNow;
            float yS = _hS + _dipS + wS;
            float yP = _hP + _dipP + wP;
            // While standing, the weight offsets may not lift the body above what the planted legs
            // can reach, unless the base height plus dip is already higher.
            if (down < .05f)
            {
                yS = Mathf.Min(yS, Mathf.Max(reachS, _hS + _dipS));
                yP = Mathf.Min(yP, Mathf.Max(reachP, _hP + _dipP));
            }
            if (inAir)
            {
                // In the air the body tips about its middle by airPitch.
                float dy = AirPitchDy();
                yS -= dy;
                yP += dy;
            }
            Vector3 chestP = cf + Vector3.up * yS + lateral + surge;
            Vector3 pelvisP = cr + Vector3.up * yP + lateral * .8f + surge * .35f;
            Vector3 span = chestP - pelvisP;
            // Body pitch comes from how far the chest-to-pelvis rise departs from its rest rise,
            // over the horizontal span.
            float rise = span.y - (A.C.y - A.P.y) * _s;
            float pitch = Mathf.Atan2(rise, new Vector2(span.x, span.z).magnitude) * Mathf.Rad2Deg;
            Quaternion qChest = yF * Quaternion.Euler(-pitch, 0f, 0f) * Quaternion.Euler(0f, 0f, -roll);
            Quaternion qPelvis = yR * Quaternion.Euler(-pitch, 0f, 0f) * Quaternion.Euler(0f, 0f, -roll * .9f);

            // Breath rate in cycles per second: slower while dozing, faster with alarm and
            // walking, and faster for a calf.
            float rate = Mathf.Lerp(.085f, .06f, _doze) * (1f + .8f * _alarm + .6f * _gw) * _kBreath * (A.calf ? 1.5f : 1f);
            float was = Mathf.Sin(_breathPh);
            _breathPh += dt * rate * 6.2831855f;
            float now = Mathf.Sin(_breathPh);
            // Breathed fires once per cycle, when the sine drops through .85 on its way down.
            if (was > .85f && now <= .85f && Mathf.Cos(_breathPh) < 0f) Breathed = true;
            float br = now * _breathAmp;

            pos[Root] = C;
            rot[Root] = Yaw(mid);
            pos[Chest] = chestP;
            rot[Chest] = qChest;
            scl[Chest] = new Vector3(1f + .011f * br, 1f + .008f * br, 1f);
            pos[Pelvis] = pelvisP;
            rot[Pelvis] = qPelvis;
            scl[Pelvis] = Vector3.one;
            // The order matters. The back comes first, then the head and neck from the chest, then
            // the legs. Trunk, Ears and Eyes read the rot[Head] and pos[Head] that HeadAndNeck
            // writes, and Trunk also reads pos[Jaw].
            Back(dt, pelvisP, qPelvis, chestP, qChest, right, rubOff, suppR - suppL, lie1, lie2, down, br);
            HeadAndNeck(dt, qChest, chestP, lie1, lie2);
            for (int i = 0; i < 4; i++)
                Leg(i, dt, i < 2 ? qChest : qPelvis, i < 2 ? chestP : pelvisP, i < 2 ? lieS : lieP, lie2);
            Trunk(dt, lie2);
            Ears(dt, lie2);
            Tail(dt, qPelvis, pelvisP);
            Eyes(dt);
            _set = true;
        }

        // ---- the moves -------------------------------------------------

        Move _mv; float _mvT = -1f, _mvAim; Vector3 _mvAt;
        /// <summary>
        /// Side sign of the current move, ±1; the yaw, roll and lateral offsets are multiplied by
        /// it.
        /// </summary>
        float _mvSide = 1f;
        /// <summary>
        /// This frame's move offsets: head pitch, yaw and roll, chest and pelvis height, surge,
        /// lateral, ear, mouth and trunk whip. MoveStep recomputes them each frame, and Hand
        /// carries the body ones over when a move is cut short.
        /// </summary>
        float _mP, _mY, _mR, _mS, _mPv, _mF, _mLat, _mEar, _mMouth, _mWhip;
        Vector3 _mTrunkAt;

        public Move Playing { get { return _mv; } }
        public float PlayingT { get { return _mvT; } }

        /// <summary>
        /// Time in seconds of a move's beat: 0 or less is the windup, 1 the strike, 2 the hold end,
        /// 3 or more the end, all after Blow scaling and times _mk. Example: the adult Hook strikes
        /// at .27 × .86 ≈ .23 s.
        /// </summary>
        public float BeatOf(Move m, int beat)
        { float a, b, c, d; Times(m, out a, out b, out c, out d); return (beat <= 0 ? a : beat == 1 ? b : beat == 2 ? c : d) * _mk; }
        public Vector3 MoveAt { set { _mvAt = value; } }

        /// <summary>
        /// Starts a move; refused while lying past .2, unless m is None. Without keep, a running
        /// move's offsets are handed over and the aim is reset. With keep, the previous target
        /// stays when at is zero. A nonzero at sets an aim yaw clamped to ±26 degrees off the front
        /// heading. Heavier moves kick the ears harder, and Stagger rolls the body toward side.
        /// </summary>
        public void Play(Move m, float side = 1f, Vector3 at = default, bool keep = false)
        {
            if (m != Move.None && _lie > .2f) return;
            if (_mv != Move.None && !keep) Hand();
            _mv = m; _mvT = m == Move.None ? -1f : 0f;
            _mvSide = side < 0 ? -1f : 1f;
            if (at != Vector3.zero || !keep) _mvAt = at;
            if (!keep) _mvAim = 0f;
            if (at != Vector3.zero)
            {
                var d = at - C; d.y = 0f;
                if (d.sqrMagnitude > .001f)
                    _mvAim = Mathf.Clamp(Vector3.SignedAngle(Yaw(_front) * Vector3.forward, d,
                        Vector3.up), -26f, 26f);
            }
            float kick = m == Move.Trumpet || m == Move.Build ? 2.6f
                : m == Move.Toss || m == Move.Hook || m == Move.Fling || m == Move.Heave ? 2.2f
                : m == Move.Stagger ? 2f : m == Move.None ? 0f : 1f;
            for (int i = 0; i < 2; i++) _fanV[i] += kick;
            if (m == Move.Stagger) _rollV += _mvSide * 70f;
        }

        /// <summary>
        /// Ends the current move, handing its last offsets to the springs so the body settles from
        /// where it was.
        /// </summary>
        public void Stop()
        {
            if (_mv != Move.None) Hand();
            _mv = Move.None; _mvT = -1f;
        }

        // Cancel hands the last frame's pose offsets to the persistent state so
        // the body settles where it was rather than snapping home.
        void Hand()
        {
            // Only the body offsets carry over; ear, mouth and whip drop to zero at the next
            // MoveStep.
            _hPitch += _mP; _hYaw += _mY; _hRoll += _mR;
            _dipS += _mS; _dipP += _mPv; _surge += _mF; _lat += _mLat;
            _mP = _mY = _mR = _mS = _mPv = _mF = _mLat = 0f;
        }

        /// <summary>
        /// Hit-reaction timer (-1 when idle), strength and side; it runs alongside any move.
        /// </summary>
        float _rcT = -1f, _rcK, _rcSide = 1f;
        /// <summary>
        /// Short recoil lasting .55·_mk seconds. k is clamped to .2..1.5, the ears fan and the body
        /// rolls toward side at once, and MoveStep then blends in head, chest and lateral offsets.
        /// </summary>
        public void React(float k, float side)
        {
            _rcT = 0f; _rcK = Mathf.Clamp(k, .2f, 1.5f);
            _rcSide = side < 0 ? -1f : 1f;
            for (int i = 0; i < 2; i++) _fanV[i] += 1.4f * _rcK;
            _rollV += _rcSide * 14f * _rcK;
        }

        /// <summary>
        /// Toss(side) plays Move.Hook; Tossing reports either Hook or Toss.
        /// </summary>
        public void Toss(float side) { Play(Move.Hook, side); }
        public bool Tossing { get { return _mv == Move.Hook || _mv == Move.Toss; } }

        static float Sq(float x) { return x * x; }

        // The longest sweep one stance can cover with the legs still
        // reaching the ground, for fore and hind legs alike.
        static float SweepMax(Anatomy a, float sink = .04f)
        {
            // Per girdle: the flat reach of a leg standing with the body sunk by 'sink' of its
            // girdle height, widened by the girdle shift Leg applies, then doubled into a full
            // sweep minus the sole's offset from the girdle. Example for the adult: fore ≈ 1.33
            // and hind ≈ 1.17, so the result is about .95 × 1.17 ≈ 1.11 before size.
            float One(bool fore)
            {
                float raw = fore ? a.Hum + a.Rad : a.Fem + a.Tib;
                float limb = raw * 1.035f;
                float gy = fore ? a.G.y : a.Hp.y, fy = fore ? a.FootF : a.FootH;
                float up = gy - fy - sink * gy;
                float reach = Mathf.Sqrt(Mathf.Max(0f, limb * limb - up * up)) / Mathf.Max(.5f,
                    1f - (fore ? .16f : .07f) * a.s / Mathf.Max(.1f, raw));
                float half = Mathf.Abs(fore ? a.SoleF.z - a.G.z : a.SoleH.z - a.Hp.z);
                return Mathf.Max(0.2f * gy, 2f * (reach - half));
            }
            return Mathf.Min(One(true), One(false)) * .95f;
        }
        /// <summary>
        /// Starts a stomp with a fore leg. It is refused while lying past .2, when airborne last
        /// frame, or while a stomp is still rising. A leg other than FL or FR takes the alternate
        /// one, and the next default flips. Returns whether the stomp started.
        /// </summary>
        public bool Stomp(int leg = -1)
        {
            if (_lie > .2f || _airWas || (_stompLeg >= 0 && !_stompDown)) return false;
            int d = (leg == FL || leg == FR) ? leg : _stompNext;
            _stompNext = d == FL ? FR : FL;
            _stompLeg = d; _stompT = 0f; _stompDown = false;
            _stompFrom = _paws.at[d];
            _stompK = Mathf.Clamp(Mathf.Sqrt(_ks / 1.35f), .75f, 1.35f);
            for (int i = 0; i < 2; i++) _fanV[i] += 1.8f;
            return true;
        }
        public bool Stomping { get { return _stompLeg >= 0; } }
        public int StompUp { get { return (_stompLeg >= 0 && !_stompDown) ? _stompLeg : -1; } }
        /// <summary>
        /// Stomp phases in seconds: windup .24, strike .09 and recovery .80, all times the size
        /// factor _stompK; windup and recovery are also scaled by the Blow factors. Example: the
        /// adult _stompK ≈ .86 gives .21, .08 and .69.
        /// </summary>
        float StompW { get { return .24f * _stompK * Mathf.Clamp(BlowWindK, .3f, 3f); } }
        float StompS { get { return .09f * _stompK; } }
        float StompR { get { return .80f * _stompK * Mathf.Clamp(BlowRecoverK, .3f, 3f); } }
        public float StompStrikeIn { get { return StompW + StompS; } }

        /// <summary>
        /// Stomp curve at time t. lift eases to 1 over the windup, then falls as the square of
        /// strike progress, and reach follows the windup ease. The chest and pelvis offsets and the
        /// head pitch go from the raised pose toward the drop by that square. Example: halfway
        /// through the strike d = .25, so lift = .75.
        /// </summary>
        void StompAt(float t, float hk,
            out float lift, out float reachK, out float wS, out float wP, out float headP)
        {
            float W = StompW, S = StompS;
            float u = Smooth(t / W);
            float d = t < W ? 0f : Sq(Mathf.Clamp01((t - W) / S));
            lift = t < W ? u : 1f - d;
            reachK = u;
            wS = Mathf.Lerp(.022f * hk * u, -.045f * hk, d);
            wP = Mathf.Lerp(-.014f * hk * u, -.012f * hk, d);
            headP = Mathf.Lerp(-10f * u, 8f, d);
        }

        // Runs after the gait has set the paws; sets the stomping paw's target.
        void StompFoot(float dt, Vector3 cf, Quaternion yF)
        {
            // Paws pinned by an earlier stomp stay put until their hold runs out, except the one
            // now rising. A struck stomp keeps its paw fixed until windup, strike and recovery
            // have all passed. While rising, the paw slides from its start toward home over the
            // first 60 percent of the windup, reaches forward (or toward strikeAt if within 1.6 ×
            // .62·_ks), and lifts by up to .42 of girdle height.
            for (int i = 0; i < 2; i++)
                if (_stompHeldT[i] > 0f)
                {
                    _stompHeldT[i] -= dt;
                    if (i != _stompLeg || _stompDown) _paws.free[i] = _stompHeld[i];
                }
            if (_stompLeg < 0) return;
            _stompT += dt; int L = _stompLeg;
            if (_stompDown) { _paws.free[L] = _stompAt; if (_stompT > StompW + StompS + StompR) { _stompLeg = -1; _stompT = -1f; } return; }
            float hk = A.H * _s; float lift, reachK, wS, wP, headP;
            StompAt(_stompT, hk, out lift, out reachK, out wS, out wP, out headP);
            var home = _paws.home[L];
            var flat = Vector3.Lerp(_stompFrom, home, Smooth(_stompT / (StompW * .6f)));
            flat.y = home.y;
            var fwd = yF * Vector3.forward * (.22f * _ks);
            if (strikeAt != null)
            {
                var w = strikeAt.Value - home; w.y = 0f;
                float max = .62f * _ks;
                if (w.magnitude < max * 1.6f) fwd = Vector3.ClampMagnitude(w, max);
            }
            var target = flat + fwd * reachK + Vector3.up * (0.42f * A.G.y * _s * lift);
            _paws.ground[L] = 0f;
            // At the strike, the paw is set on the ground via Support (or at home height right
            // after air) and pinned for .5·_stompK. The frame reports landed, landedHard 1 and
            // Thud for this leg, and the dips, head pitch and ears get their kick.
            if (_stompT >= StompW + StompS)
            {
                target.y = _airWas ? home.y : Support(target, yF * Vector3.forward,
                    A.footRF * _s * .85f, A.footRF * _s * .85f, out _);
                _stompDown = true; _stompAt = target;
                _stompHeld[L] = target; _stompHeldT[L] = .5f * _stompK;
                _paws.ground[L] = 1f;
                landed[L] = true; landedHard = 1f; Thud = L;
                _dipS += wS; _dipSV -= .012f * hk / StompS;
                _dipP += wP; _hPitch += headP; _hPitchV += 55f;
                for (int i = 0; i < 2; i++) _fanV[i] += 2.2f;
            }
            _paws.free[L] = target;
        }

        /// <summary>
        /// Adds the rising stomp's body offsets and head pitch. After the strike, the dip springs
        /// carry the drop instead.
        /// </summary>
        void StompBody(float hk, ref float wS, ref float wP)
        {
            if (_stompLeg < 0 || _stompDown) return;
            float lift, reachK, s, p, headP;
            StompAt(_stompT, hk, out lift, out reachK, out s, out p, out headP);
            wS += s;
            wP += p;
            _addP += headP;
        }

        /// <summary>
        /// Current stomp lift (0..1) for Leg's foot curl; zero when no stomp is rising.
        /// </summary>
        float StompLift()
        {
            if (_stompLeg < 0 || _stompDown) return 0f;
            float lift, reachK, s, p, headP;
            StompAt(_stompT, A.H * _s, out lift, out reachK, out s, out p, out headP);
            return lift;
        }

        /// <summary>
        /// Authored beat times in seconds: windup, strike, hold end and end. Callers scale them by
        /// _mk.
        /// </summary>
        static void Times(Move m, out float wind, out float hit, out float hold, out float end)
        {
            switch (m)
            {
                case Move.Hook: wind = .16f; hit = .27f; hold = .42f; end = .78f; break;
                case Move.Toss: wind = .2f; hit = .33f; hold = .52f; end = .98f; break;
                case Move.Shove: wind = .18f; hit = .32f; hold = .5f; end = .92f; break;
                case Move.Whip: wind = .22f; hit = .36f; hold = .52f; end = .95f; break;
                case Move.Grab: wind = .26f; hit = .4f; hold = .72f; end = 60f; break;
                case Move.Hold: wind = .001f; hit = .002f; hold = 59f; end = 60f; break;
                case Move.Fling: wind = .2f; hit = .32f; hold = .46f; end = .86f; break;
                case Move.Heave: wind = .26f; hit = .4f; hold = .64f; end = 1.06f; break;
                case Move.Trumpet: wind = .3f; hit = .44f; hold = 1.5f; end = 2.1f; break;
                case Move.Build: wind = .28f; hit = .5f; hold = .62f; end = .95f; break;
                case Move.Stagger: wind = .001f; hit = .16f; hold = .65f; end = 1.3f; break;
                default: wind = hit = hold = end = 0f; break;
            }
            // Blow scaling applies to every move except Hold, Stagger, Trumpet and None. The
            // windup stretch shifts all three early beats by the same amount, and the recovery is
            // stretched unless the end is a 60-second one. Example: Hook with BlowWindK 2 shifts
            // by .16 to .32, .43 and .58, and keeps its .36 recovery, ending at .94.
            if ((BlowWindK != 1f || BlowRecoverK != 1f) && m != Move.Hold && m != Move.Stagger
                && m != Move.Trumpet && end > 0f)
            {
                float shift = wind * (Mathf.Clamp(BlowWindK, .3f, 3f) - 1f);
                float recover = end - hold;
                wind += shift;
                hit += shift;
                hold += shift;
                if (end < 59f) end = hold + recover * Mathf.Clamp(BlowRecoverK, .3f, 3f);
            }
        }

        /// <summary>
        /// Three key poses per move: windup, strike and follow-through. Hold uses one pose for all
        /// three, and Stagger starts from no offset.
        /// </summary>
        static void Poses(Move m, out Pose w, out Pose s, out Pose f)
        {
            switch (m)
            {
                case Move.Hook:
                    w = Pz(18f, -14f, -6f, -.02f, 0f, -.02f, -.01f, .6f);
                    s = Pz(-22f, 24f, 14f, .012f, -.004f, .03f, .015f, .8f);
                    f = Pz(-12f, 28f, 9f, .006f, 0f, .02f, .008f, .5f);
                    return;
                case Move.Toss:
                    w = Pz(30f, -5f, 0f, -.035f, .006f, .015f, 0f, .7f);
                    s = Pz(-42f, 8f, 6f, .03f, -.012f, -.01f, 0f, 1f, .3f);
                    f = Pz(-34f, 10f, 4f, .02f, -.008f, 0f, 0f, .9f, .2f);
                    return;
                case Move.Shove:
                    w = Pz(12f, 0f, 0f, -.012f, -.018f, -.04f, 0f, .3f);
                    s = Pz(18f, 2f, 0f, -.016f, .01f, .05f, 0f, -.5f);
                    f = Pz(14f, 0f, 0f, -.01f, .006f, .035f, 0f, -.2f);
                    return;
                case Move.Whip:
                    w = Pz(-6f, -22f, -8f, 0f, 0f, -.01f, -.015f, .4f);
                    s = Pz(4f, 20f, 10f, -.006f, 0f, .01f, .02f, .6f);
                    f = Pz(2f, 24f, 6f, 0f, 0f, 0f, .012f, .4f);
                    return;
                case Move.Grab:
                    w = Pz(16f, 0f, 0f, -.016f, .004f, .03f, 0f, .5f);
                    s = Pz(12f, 0f, 0f, -.012f, 0f, .02f, 0f, .6f);
                    f = Pz(-10f, 6f, 4f, .006f, -.004f, 0f, 0f, .5f);
                    return;
                case Move.Hold:
                    f = Pz(-10f, 6f, 4f, .006f, -.004f, 0f, 0f, .5f);
                    s = f;
                    w = f;
                    return;
                case Move.Fling:
                    w = Pz(-24f, -14f, -6f, .012f, -.008f, -.02f, -.01f, .8f);
                    s = Pz(14f, 18f, 8f, -.015f, .004f, .035f, .012f, 1f, .3f);
                    f = Pz(8f, 14f, 4f, -.008f, 0f, .02f, .006f, .6f);
                    return;
                case Move.Heave:
                    w = Pz(16f, 0f, 0f, -.016f, .004f, .03f, 0f, .5f);
                    s = Pz(14f, 0f, 0f, -.018f, 0f, .025f, 0f, .7f);
                    f = Pz(-30f, 20f, 10f, .02f, -.01f, -.015f, .01f, 1f, .3f);
                    return;
                case Move.Trumpet:
                    w = Pz(-18f, 0f, 0f, .018f, -.008f, -.01f, 0f, 1f, .3f);
                    s = Pz(-28f, 0f, 0f, .028f, -.012f, -.012f, 0f, 1.1f, .9f);
                    f = Pz(-24f, 0f, 0f, .022f, -.01f, -.01f, 0f, 1.05f, .7f);
                    return;
                case Move.Build:
                    w = Pz(-16f, 0f, 0f, .015f, -.008f, -.015f, 0f, 1f, .5f);
                    s = Pz(20f, 0f, 0f, -.02f, .004f, .025f, 0f, .9f);
                    f = Pz(22f, 0f, 0f, -.022f, .002f, .03f, 0f, .6f);
                    return;
                case Move.Stagger:
                    w = default(Pose);
                    s = Pz(12f, -18f, 12f, -.04f, -.01f, -.02f, .07f, .9f, .2f);
                    f = Pz(4f, 8f, -5f, -.01f, 0f, 0f, -.02f, .5f);
                    return;
                default:
                    w = s = f = default(Pose);
                    return;
            }
        }

        /// <summary>
        /// Chains the beats: eases from 0 to a by wk, toward b by hk, toward c by fk, then scales
        /// the result by on. Example: wk 1, hk .5 and fk 0 give the midpoint of a and b.
        /// </summary>
        static float Mix(float a, float b, float c, float wk, float hk, float fk, float on)
        {
            return Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(0f, a, wk), b, hk), c, fk) * on;
        }

        // ---- weight and the force that carries it ------------------------
        void Weight(float dt, float hk, float down, ref float wS, ref float wP)
        {
            // accel over a fixed scale, clamped to −1.4..1.2 and zero when lying. Positive values
            // lean the body forward through a damp. The rock spring aims at the negative, so
            // braking pitches the body forward with overshoot. Lean and rock shift chest and
            // pelvis heights, head pitch, surge, trunk angle and ears, and _stumble adds to the
            // trunk, ears and head pitch.
            float g = Mathf.Clamp(accel / 2.9430003f, -1.4f, 1.2f) * (1f - down);
            _leanK = Damp(_leanK, Mathf.Max(0f, g), ref _leanKV, .25f, dt);
            Spring(ref _rock, ref _rockV, Mathf.Clamp(-g, -.25f, 1.4f),
                5.6548667f / Mathf.Sqrt(Mathf.Max(.5f, _ks)), .35f, dt);
            float lean = _leanK;
            float rockFwd = Mathf.Max(0f, _rock);
            float rockBack = Mathf.Max(0f, -_rock);
            wS += (-.026f * lean - .018f * rockFwd + .008f * rockBack) * hk;
            wP += (.006f * lean + .004f * rockFwd - .008f * rockBack) * hk;
            _addP += 9f * lean + 9f * _rock;
            _leanSurge = (.04f * lean + .028f * _rock) * hk;
            _trunkLean = 12f * lean - 16f * _rock - 22f * _stumble;
            _earLean = -.08f * lean + .18f * rockFwd + .35f * _stumble;
            _addP += 16f * _stumble;
        }

        /// <summary>
        /// Starts a stumble catch; refused while lying past .3, while falling, or when airborne
        /// last frame. k is clamped to .15..1.2. A push more than .35 sideways picks the fore paw
        /// on that side; otherwise the catch uses the paw that is not lifted, or else the one
        /// further forward. A rising stomp on that leg is cancelled, and the dip, roll, head,
        /// surge, lateral and ear velocities get kicks scaled by k.
        /// </summary>
        public bool Stumble(Vector3 dir, float k)
        {
            if (_lie > .3f || _fallT >= 0f || _airWas) return false;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Yaw(_front) * Vector3.forward;
            k = Mathf.Clamp(k, .15f, 1.2f);
            Vector3 fwd = Yaw(_front) * Vector3.forward;
            Vector3 right = Yaw(_front) * Vector3.right;
            float across = Vector3.Dot(dir, right);
            float along = Vector3.Dot(dir, fwd);
            int leg;
            if (Mathf.Abs(across) > .35f) leg = across > 0f ? FR : FL;
            else
            {
                bool upL = _paws.Stepping(FL), upR = _paws.Stepping(FR);
                float zl = Vector3.Dot(_paws.at[FL] - C, fwd);
                float zr = Vector3.Dot(_paws.at[FR] - C, fwd);
                leg = upL && !upR ? FR : upR && !upL ? FL : zl >= zr ? FL : FR;
            }
            if (_stompLeg == leg && !_stompDown) { _stompLeg = -1; _stompT = -1f; }
            _stLeg = leg;
            _stT = 0f;
            _stK = k;
            _stDir = dir;
            _stFrom = _paws.at[leg];
            float sk = Mathf.Sqrt(Mathf.Max(.5f, _ks));
            float sign = leg == FR ? 1f : -1f;
            _dipSV -= (.3f + .5f * k) * sk;
            _dipPV -= .12f * k * sk;
            _rollV += sign * (30f + 50f * k);
            _hPitchV += 50f + 80f * k;
            _hYawV += sign * 28f * k;
            _surgeV += Mathf.Max(0f, along) * (.45f + .8f * k) * sk;
            _latV += across * (.35f + .6f * k) * sk;
            for (int i = 0; i < 2; i++) _fanV[i] += 1.5f + 1.3f * k;
            return true;
        }

        public bool Stumbling { get { return _stT >= 0f; } }
        public bool Down { get { return _fallT >= 0f; } }
        public bool Rising { get { return _rise >= 0f; } }
        /// <summary>
        /// Time from Fall to the body hitting the ground, .92·_mk; about .79 s for an adult.
        /// </summary>
        public float FallHitsIn { get { return FallFold + FallOver; } }
        float FallFold { get { return .42f * _mk; } }
        float FallOver { get { return .5f * _mk; } }
        float RiseRoll { get { return .75f * _mk; } }
        float RiseFore { get { return .85f * _mk; } }
        float RiseHind { get { return .8f * _mk; } }

        /// <summary>
        /// Begins a fall along dir (flattened; a zero dir means forward). A push more than .2
        /// sideways picks the lying side; otherwise the current LieSide is kept. It cancels any
        /// stumble, move and stomp. lieFor, at least .3 s, is how long the body lies after hitting
        /// before it rises. Refused while already down or lying past .5.
        /// </summary>
        public bool Fall(Vector3 dir, float lieFor = 1.4f)
        {
            if (_fallT >= 0f || _lie > .5f) return false;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Yaw(_front) * Vector3.forward;
            Vector3 right = Yaw(_front) * Vector3.right;
            float across = Vector3.Dot(dir, right);
            _fallSide = Mathf.Abs(across) > .2f ? across > 0f ? 1f : -1f : _lieSide;
            _lieSide = _fallSide;
            _fallDir = dir;
            _fallT = 0f;
            _rise = -1f;
            _fallLie = Mathf.Max(.3f, lieFor);
            _stLeg = -1;
            _stT = -1f;
            if (_mv != Move.None) Stop();
            _stompLeg = -1;
            _stompT = -1f;
            _hPitchV += 70f;
            _hYawV += _fallSide * 30f;
            for (int i = 0; i < 2; i++) _fanV[i] += 2.4f;
            return true;
        }

        /// <summary>
        /// Starts rising early, but only once the body has hit the ground and is not already
        /// rising; otherwise FallStep rises after _fallLie.
        /// </summary>
        public void GetUp()
        {
            if (_fallT >= 0f && _rise < 0f && _fallT >= FallFold + FallOver) _rise = 0f;
        }

        /// <summary>
        /// Puts the rig straight into the side-lying state. The fall clock starts past the hit, so
        /// no fold or impact events fire, and the heights and lie amount jump to their side-lying
        /// values.
        /// </summary>
        public void DownNow(float side, float lieFor)
        {
            _fallSide = _lieSide = side < 0f ? -1f : 1f;
            _fallDir = Yaw(_front) * Vector3.right * _fallSide;
            _fallLie = Mathf.Max(.05f, lieFor);
            _fallT = FallFold + FallOver;
            _rise = -1f;
            _stLeg = -1;
            _stT = -1f;
            _stompLeg = -1;
            _stompT = -1f;
            if (_mv != Move.None) Stop();
            _lie = 2f;
            _lieV = 0f;
            _hS = .74f * A.s * _s;
            _hP = .72f * A.s * _s;
            _hSV = _hPV = 0f;
        }

        /// <summary>
        /// Half the chest-to-pelvis length times the sine of airPitch; the chest drops and the
        /// pelvis rises by this much.
        /// </summary>
        float AirPitchDy()
        {
            return Mathf.Sin(Mathf.Clamp(airPitch, -60f, 60f) * Mathf.Deg2Rad) * .5f * (A.C.z - A.P.z) * _s;
        }

        /// <summary>
        /// Paw offset in the air: a tight tuck by default, blended by sprawl toward a spread pose.
        /// The spread's reach swings with a slow wave where FL and HR move opposite FR and HL, and
        /// the hind legs trail slightly.
        /// </summary>
        Vector3 AirFoot(int i, bool fore, float side)
        {
            var tuck = new Vector3(0f, .02f * _ks, (fore ? .06f : -.03f) * _ks);
            float k = Mathf.Clamp01(sprawl);
            float dy = AirPitchDy();
            tuck.y += fore ? -dy : dy;
            if (k <= 0f) return tuck;
            float h = Mathf.Max(.2f, (fore ? A.G.y : A.Hp.y) * _s);
            float ph = _t * 2.4f / Mathf.Sqrt(Mathf.Max(.5f, _ks));
            float off = i == FL || i == HR ? 0f : Mathf.PI;
            float wave = Mathf.Sin(ph + off + (fore ? 0f : .7f));
            var spread = fore
                ? new Vector3(side * .26f * h, (.26f + .09f * wave) * h - dy, (.46f + .13f * wave) * h)
                : new Vector3(side * .24f * h, (.22f - .09f * wave) * h + dy, -(.4f + .13f * wave) * h);
            return Vector3.Lerp(tuck, spread, k);
        }

        /// <summary>
        /// Fold phase: chest lie rises as fs²(1.6 − .6 fs), reaching 1 when fs does, and the pelvis
        /// starts .12·_mk later; lie2 then rises as the square of the roll phase. The fore knees
        /// landing and the body hitting each fire once, on the frame their time is crossed.
        /// Example: fs .5 gives .25 × 1.3 = .325.
        /// </summary>
        bool FallStep(float dt, out float lieS, out float lieP, out float lie2)
        {
            lieS = lieP = lie2 = 0f;
            if (_fallT < 0f) return false;
            if (_rise < 0f)
            {
                float was = _fallT;
                _fallT += dt;
                float fs = Mathf.Clamp01(_fallT / FallFold);
                float fp = Mathf.Clamp01((_fallT - .12f * _mk) / FallFold);
                lieS = fs * fs * (1.6f - .6f * fs);
                lieP = fp * fp * (1.6f - .6f * fp);
                float over = Mathf.Clamp01((_fallT - FallFold) / FallOver);
                lie2 = over * over;
                float hitAt = FallFold + FallOver;
                if (was < FallFold && _fallT >= FallFold)
                {
                    _dipSV -= .25f * Mathf.Sqrt(_ks);
                    landedHard = Mathf.Max(landedHard, .7f);
                    landed[FL] = landed[FR] = true;
                }
                if (was < hitAt && _fallT >= hitAt)
                {
                    Thud = 4;
                    landedHard = 1f;
                    for (int i = 0; i < 4; i++) landed[i] = true;
                    _dipSV -= .4f * Mathf.Sqrt(_ks);
                    _dipPV -= .35f * Mathf.Sqrt(_ks);
                    _hPitchV -= 60f;
                    _rollV += _fallSide * 25f;
                    for (int i = 0; i < 2; i++) _fanV[i] -= 2.5f;
                }
                if (_fallT >= hitAt + _fallLie) _rise = 0f;
                _lie = Mathf.Max(lieS, lieP) + lie2;
                return true;
            }
            // Rising runs in reverse and staggered: the roll unwinds, the fore half stands from .6
            // of the roll, and the hind half starts .55 into the fore, with the head dipped
            // meanwhile. When all have finished, the fall state clears and _homeSet is cleared, so
            // the jump in paw homes is not read as walking. Adult total ≈ .39 + .40 + .69 ≈ 1.48
            // s.
            _rise += dt;
            float t = _rise;
            lie2 = 1f - Smooth(t / RiseRoll);
            lieS = 1f - Smooth((t - .6f * RiseRoll) / RiseFore);
            lieP = 1f - Smooth((t - .6f * RiseRoll - .55f * RiseFore) / RiseHind);
            _addP -= 18f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - .4f * RiseRoll) / (RiseFore + .3f * RiseRoll)));
            if (t >= .6f * RiseRoll + .55f * RiseFore + RiseHind)
            {
                _fallT = -1f;
                _rise = -1f;
                _lie = 0f;
                _lieV = 0f;
                _homeSet = false;
                return false;
            }
            _lie = Mathf.Max(lieS, lieP) + lie2;
            return true;
        }

        void StumbleFoot(float dt, Vector3 cf, Vector3 cr, Quaternion yF, Quaternion yR)
        {
            // With no stumble running, the envelope fades at 3 per second.
            if (_stT < 0f)
            {
                _stumble = Mathf.MoveTowards(_stumble, 0f, dt * 3f);
                return;
            }
            // The catch paw moves from its start along the push by (.16 + .2k)·_ks over .2·_mk,
            // arcing a little above the ground. It is free during the catch and then held planted
            // for another .2·_mk. The envelope rises in .07·_mk and fades from the catch until
            // .75·_mk.
            _stT += dt;
            float catchT = .2f * _mk;
            float end = .75f * _mk;
            int leg = _stLeg;
            float u = Mathf.Clamp01(_stT / catchT);
            Vector3 foot = _stFrom + _stDir * ((.16f + .2f * _stK) * _ks * Smooth(u));
            foot.y = G(foot) + .05f * _ks * Mathf.Sin(Mathf.PI * u) * (1f - u);
            if (_stT < catchT + .2f * _mk)
            {
                _paws.free[leg] = foot;
                _paws.ground[leg] = _stT < catchT ? 0f : 1f;
            }
            _stumble = Smooth(_stT / (.07f * _mk)) * (1f - Smooth((_stT - catchT) / (end - catchT)));
            if (_stT >= end) { _stT = -1f; _stLeg = -1; }
        }

        void MoveStep(float dt, float hk, ref float wS, ref float wP)
        {
            // Stumble surge and lateral offsets spring back at rates slowed by the square root of
            // scale.
            float k = Mathf.Sqrt(Mathf.Max(.5f, _ks));
            Spring(ref _surge, ref _surgeV, 0f, 7f / k, .7f, dt);
            Spring(ref _lat, ref _latV, 0f, 6f / k, .6f, dt);
            _mP = _mY = _mR = _mS = _mPv = _mF = _mLat = _mEar = _mMouth = _mWhip = 0f;
            // The move clock runs in real seconds against beats scaled by _mk. At the end the move
            // clears itself without handing its offsets over.
            if (_mv != Move.None)
            {
                _mvT += dt;
                float wind, hit, hold, end;
                Times(_mv, out wind, out hit, out hold, out end);
                wind *= _mk; hit *= _mk; hold *= _mk; end *= _mk;
                if (_mvT >= end)
                {
                    _mv = Move.None;
                    _mvT = -1f;
                }
                else
                {
                    float wk, sk, fk, on;
                    SwingHeave.Beats(_mvT, wind, hit, hold, end, out wk, out sk, out fk, out on);
                    Pose pw, ps, pf;
                    Poses(_mv, out pw, out ps, out pf);
                    float sd = _mvSide;
                    _mP = Mix(pw.p, ps.p, pf.p, wk, sk, fk, on);
                    _mY = Mix(pw.y, ps.y, pf.y, wk, sk, fk, on) * sd;
                    _mR = Mix(pw.r, ps.r, pf.r, wk, sk, fk, on) * sd;
                    _mS = Mix(pw.s, ps.s, pf.s, wk, sk, fk, on) * hk;
                    _mPv = Mix(pw.pv, ps.pv, pf.pv, wk, sk, fk, on) * hk;
                    _mF = Mix(pw.f, ps.f, pf.f, wk, sk, fk, on) * hk;
                    _mLat = Mix(pw.lat, ps.lat, pf.lat, wk, sk, fk, on) * sd * hk;
                    _mEar = Mix(pw.ear, ps.ear, pf.ear, wk, sk, fk, on);
                    _mMouth = Mix(pw.mouth, ps.mouth, pf.mouth, wk, sk, fk, on);
                    // Grab and Heave turn the head toward the target during the windup, keeping
                    // half of it through the follow-through; Hold keeps half the aim throughout.
                    if (_mv == Move.Grab || _mv == Move.Heave) _mY += _mvAim * on * wk * (1f - .5f * fk);
                    else if (_mv == Move.Hold) _mY += _mvAim * .5f * on;
                    // Whip's trunk sweep runs to −1 at the windup, 1 at the strike and .6 after,
                    // mirrored by side.
                    if (_mv == Move.Whip)
                        _mWhip = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(0f, -1f, wk), 1f, sk), .6f, fk) * on * sd;
                    if (_mv == Move.Trumpet && _mvT > hit && _mvT < hold)
                        _mEar += .06f * Mathf.Sin(_mvT * 38f);
                    // Hold adds a fading wobble at 17 rad/s to head yaw and roll.
                    if (_mv == Move.Hold)
                    {
                        float fade = Mathf.Exp(-_mvT * 1.1f);
                        _mY += Mathf.Sin(_mvT * 17f) * 6f * fade;
                        _mR += Mathf.Sin(_mvT * 17f + 1f) * 3f * fade;
                    }
                    TrunkTarget(wk, sk, fk);
                }
            }
            float rP = 0f, rY = 0f, rR = 0f, rS = 0f, rLat = 0f, rEar = 0f;
            // The reaction has its own beats (strike at .07·_mk, hold until .18·_mk, end at
            // .55·_mk) and adds to whatever move is running.
            if (_rcT >= 0f)
            {
                _rcT += dt;
                float len = .55f * _mk;
                if (_rcT >= len) _rcT = -1f;
                else
                {
                    float wk, sk, fk, on;
                    SwingHeave.Beats(_rcT, .001f, .07f * _mk, .18f * _mk, len, out wk, out sk, out fk, out on);
                    rP = Mix(0f, -14f, -6f, wk, sk, fk, on) * _rcK;
                    rY = Mix(0f, 10f, 6f, wk, sk, fk, on) * _rcK * _rcSide;
                    rR = Mix(0f, 7f, 3f, wk, sk, fk, on) * _rcK * _rcSide;
                    rS = Mix(0f, -.016f, -.006f, wk, sk, fk, on) * _rcK * hk;
                    rLat = Mix(0f, .016f, .008f, wk, sk, fk, on) * _rcK * _rcSide * hk;
                    rEar = Mix(0f, .6f, .3f, wk, sk, fk, on) * _rcK;
                }
            }
            // Totals for this frame: the head offsets go to HeadAndNeck through _addP, _addY and
            // _addR, the heights to the body, the surge and lateral sums to Step, and the ear sum
            // to Ears.
            StrikeAim(dt, hk, ref wS);
            _addP += _mP + rP;
            _addY += _mY + rY;
            _addR += _mR + rR;
            wS += _mS + rS;
            wP += _mPv;
            _surgeNow = _surge + _mF + _leanSurge;
            _latNow = _lat + _mLat + rLat;
            _earAdd = _mEar + rEar + _earLean;
        }

        // Tips the head so the tusks meet the strike point during a tusk move.
        void StrikeAim(float dt, float hk, ref float wS)
        {
            // The neck-to-tusk-tip vector gives a rest pitch. The pitch needed to bring the tip to
            // the target's height, less the strike pose's own downward pitch, is the drop. Up to
            // 40 degrees of it becomes head pitch, and the rest a chest sink capped at .06 of
            // withers height. Yaw turns the face toward the target within ±20 degrees. pos[Neck]
            // and rot[Head] here are from the previous frame.
            float pitch = 0f, yaw = 0f, sink = 0f, on = 0f;
            if ((_mv == Move.Hook || _mv == Move.Toss || _mv == Move.Shove) && strikeAt.HasValue && A.tuskLen > 0f)
            {
                float wind, hit, hold, end;
                Times(_mv, out wind, out hit, out hold, out end);
                float wk, sk, fk;
                SwingHeave.Beats(_mvT, wind * _mk, hit * _mk, hold * _mk, end * _mk, out wk, out sk, out fk, out on);
                Pose pw, ps, pf;
                Poses(_mv, out pw, out ps, out pf);
                Vector3 target = strikeAt.Value;
                Vector3 neck = pos[Neck];
                Vector3 tip = (A.Hd - A.N) * _s + ((A.Tusk - A.Hd) * _s + new Vector3(0f, -.16f, .9f) * (A.hk * _s));
                float len = tip.magnitude;
                float restP = Mathf.Atan2(tip.y, tip.z) * Mathf.Rad2Deg;
                float needP = Mathf.Asin(Mathf.Clamp((target.y - neck.y) / Mathf.Max(.1f, len), -1f, 1f)) * Mathf.Rad2Deg;
                float drop = restP - needP - Mathf.Max(0f, ps.p);
                pitch = Mathf.Clamp(drop, 0f, 40f);
                float beyond = Mathf.Max(0f, drop - 40f);
                sink = Mathf.Min(.06f * hk, Mathf.Sin(beyond * Mathf.Deg2Rad) * len);
                Vector3 face = rot[Head] * Vector3.forward;
                face.y = 0f;
                Vector3 to = target - neck;
                to.y = 0f;
                if (face.sqrMagnitude > 1e-4f && to.sqrMagnitude > .01f)
                    yaw = Mathf.Clamp(Vector3.SignedAngle(face, to, Vector3.up), -20f, 20f);
            }
            _aimP = Damp(_aimP, pitch * on, ref _aimPV, .1f * _mk, dt);
            _aimY = Damp(_aimY, yaw * on, ref _aimYV, .12f * _mk, dt);
            _aimS = Damp(_aimS, sink * on, ref _aimSV, .12f * _mk, dt);
            _addP += _aimP;
            _addY += _aimY;
            wS -= _aimS;
        }

        /// <summary>
        /// Trunk target for the carrying moves. Grab reaches to the target point raised .15·_ks and
        /// brings it to a carry point near the mouth during follow-through. Hold sways at the carry
        /// point, Fling swings from carry up and out ahead, and Heave lifts from the target to a
        /// raised side point. Points are in head space, scaled by head size and mirrored by side;
        /// other moves leave _mTrunkAt as it was.
        /// </summary>
        void TrunkTarget(float wk, float sk, float fk)
        {
            Quaternion q = rot[Head];
            Vector3 hp = pos[Head];
            float k = A.hk * _s;
            float sd = _mvSide;
            Vector3 At(float x, float y, float z) { return hp + q * (new Vector3(x * sd, y, z) * k); }
            Vector3 target = _mvAt + Vector3.up * (.15f * _ks);
            Vector3 carry = At(.45f, -.75f, 1.55f);
            switch (_mv)
            {
                case Move.Grab:
                    _mTrunkAt = fk > 0f ? Vector3.Lerp(target, carry, fk) : target;
                    return;
                case Move.Hold:
                    _mTrunkAt = carry + q * (Vector3.right * (Mathf.Sin(_mvT * 17f) * .08f * k * Mathf.Exp(-_mvT * 1.1f)));
                    return;
                case Move.Fling:
                    _mTrunkAt = Vector3.Lerp(Vector3.Lerp(carry, At(.35f, .55f, .7f), wk), At(-.15f, .1f, 2.1f), sk);
                    return;
                case Move.Heave:
                    _mTrunkAt = fk > 0f ? Vector3.Lerp(target, At(.8f, .5f, 1.6f), fk) : target;
                    return;
            }
        }

        /// <summary>
        /// When the body pivots, the step direction turns by pivotK toward the tangent of the paw's
        /// circle about C, in the direction of the turn; otherwise the given forward is kept.
        /// </summary>
        Vector3 Ahead(Vector3 fwd, Vector3 home, float turnV, float pivotK)
        {
            if (pivotK < .01f || Mathf.Abs(turnV) < .5f) return fwd;
            Vector3 arm = home - C;
            arm.y = 0f;
            Vector3 tangent = Vector3.Cross(Vector3.up, arm);
            if (tangent.sqrMagnitude < 1e-4f) return fwd;
            return Vector3.Slerp(fwd, tangent.normalized * Mathf.Sign(turnV), pivotK).normalized;
        }

        /// <summary>
        /// Move time is divided by _mk to compare with Times' unscaled beats. After a move's trunk
        /// phase, the idle trunk field applies; with no move running, a rising stomp tucks the
        /// trunk.
        /// </summary>
        TrunkDo TrunkNow()
        {
            if (_mv != Move.None)
            {
                float wind, hit, hold, end;
                Times(_mv, out wind, out hit, out hold, out end);
                float t = _mvT / _mk;
                switch (_mv)
                {
                    case Move.Hook:
                    case Move.Toss:
                        return t < wind ? TrunkDo.Tuck : t < hold + .25f ? TrunkDo.Up : trunk;
                    case Move.Shove:
                        return t < hold ? TrunkDo.Tuck : trunk;
                    case Move.Whip:
                        return TrunkDo.Whip;
                    case Move.Fling:
                        return t < hold ? TrunkDo.Lift : trunk;
                    case Move.Grab:
                    case Move.Hold:
                    case Move.Heave:
                        return TrunkDo.Lift;
                    case Move.Trumpet:
                        return t < hold + .2f ? TrunkDo.Up : trunk;
                    case Move.Build:
                        return t < wind ? TrunkDo.Up : TrunkDo.Tuck;
                    case Move.Stagger:
                        return TrunkDo.Hang;
                }
            }
            if (_stompLeg >= 0 && !_stompDown) return TrunkDo.Tuck;
            return trunk;
        }

        void Back(float dt, Vector3 pelvisP, Quaternion qPelvis, Vector3 chestP, Quaternion qChest,
            Vector3 right, Vector3 rubOff, float supp, float lie1, float lie2, float down, float br)
        {
            // sag and bend gather the back's bow from walking speed, charge, doze, resting, lying,
            // uneven support, turning, head yaw, rubbing and a cocked leg. Both are clamped as
            // fractions of scale, and a calf's are scaled up first. Each middle station then adds
            // a hump-shaped wave, from how far chest and pelvis heights lead their slower copies,
            // plus an alert arch toward the front.
            float sc = A.s * _s;
            float calfK = A.calf ? 1.25f : 1f;
            float walk = _gw * (1f - down);
            if (!_set)
            {
                _vS = _hS;
                _vP = _hP;
                _vSV = _vPV = 0f;
            }
            _vS = Damp(_vS, _hS, ref _vSV, .35f, dt);
            _vP = Damp(_vP, _hP, ref _vPV, .35f, dt);
            float lagS = _hS - _vS;
            float lagP = _hP - _vP;
            float fast = Mathf.Max(_amble, Mathf.InverseLerp(1.8f, 3.6f, _speed / Mathf.Sqrt(Mathf.Max(.2f, _ks)))) * _gw;
            float sag = -.005f * _gw * (1f - fast) + .009f * fast + .018f * _charge - .004f * _doze * (1f - down)
                - .005f * _rest + .012f * lie1 * (1f - lie2) + .022f * lie2;
            Vector3 rubDir = rubWay.sqrMagnitude > 1e-8f ? rubWay.normalized : Vector3.zero;
            float bend = .006f * supp * walk
                - .012f * Mathf.Clamp(_frontV / 40f, -1f, 1f) * Mathf.Clamp01(_speed / 1.5f) * _gw
                + .00025f * _hYaw * (1f - lie2)
                + .012f * Vector3.Dot(rubDir, right) * _rubW
                + .008f * (_restLeg == HL ? -1f : 1f) * _rest;
            sag = Mathf.Clamp(sag * calfK, -.03f, .04f) * sc;
            bend = Mathf.Clamp(bend * calfK, -.04f, .04f) * sc
                + Mathf.Clamp(Vector3.Dot(rubOff, right) * .12f, -.04f * sc, .04f * sc);
            _spine.k = _kSpine;
            _spine.hz = A.calf ? 1.9f : 1.3f;
            _spine.zeta = A.calf ? .5f : .55f;
            _spine.stiffA = .75f;
            _spine.stiffB = 1f;
            _spine.Bow(sag, bend);
            // Only stations 1 to 5 get extra shape, since the ends are pinned to the pelvis and
            // chest. hump is 4t(1−t): 1 at mid-back and 0 at the ends.
            for (int i = 1; i < 6; i++)
            {
                float t = _spine.at[i];
                float hump = 4f * t * (1f - t);
                float wave = Mathf.Clamp(-.5f * calfK * Mathf.Lerp(lagP, lagS, t) * walk, -.035f * sc, .035f * sc) * hump;
                float alert = .016f * sc * _alarm * (1f - down) * Smooth((t - .45f) / .5f);
                _spine.Add(i, new Vector2(0f, wave + alert));
            }
            // The breath is handed to the spine solve. Each station bone then copies its position
            // and rotation, and takes its _breathShare of the breath as scale.
            _spine.Breathe(.006f * sc * br).Solve(pelvisP, qPelvis, chestP, qChest, dt);
            for (int i = 1; i < 6; i++)
            {
                int bone = SpineBones[i];
                float b = _breathShare[i] * br;
                pos[bone] = _spine.pos[i];
                rot[bone] = _spine.rot[i];
                scl[bone] = new Vector3(1f + .014f * b, 1f + .01f * b, 1f);
            }
        }

        /// <summary>
        /// Paw target while lying: from the standing home toward a folded pose under the body by
        /// lie1, then toward a flat side pose by lie2. Legs on the down side lie closer in and
        /// lower than the upper ones. The result stays .05 of scale above the ground.
        /// </summary>
        Vector3 LieFoot(int i, float side, float lie1, float lie2, Vector3 cf, Vector3 cr, Quaternion yF, Quaternion yR)
        {
            bool fore = i < 2;
            Quaternion q = fore ? yF : yR;
            Vector3 girdle = fore ? cf : cr;
            Vector3 sole = fore ? A.SoleF : A.SoleH;
            Vector3 stand = girdle + q * new Vector3(side * sole.x * _s, 0f, (sole.z - (fore ? A.C.z : A.P.z)) * _s);
            float sc = A.s * _s;
            Vector3 fold = girdle + q * new Vector3(side * (sole.x / A.s + .06f) * sc, .12f * sc, (fore ? 1.05f : -1.35f) * sc);
            float under = side * _lieSide;
            Vector3 flat = girdle + q * new Vector3(-_lieSide * (under > 0f ? 1.85f : 1.7f) * sc,
                (under > 0f ? .15f : .62f) * sc,
                ((fore ? .3f : -.35f) + (under > 0f ? 0f : fore ? .12f : -.12f)) * sc);
            Vector3 at = Vector3.Lerp(stand, fold, lie1);
            at = Vector3.Lerp(at, flat, lie2);
            at.y = Mathf.Max(at.y, G(at) + .05f * sc);
            return at;
        }

        // Idly cocks one hind leg while standing quiet.
        void RestLeg(float dt)
        {
            // While still, the cocked leg toggles at random intervals, longer when dozing, and a
            // hind leg is picked when it starts. Any walking, lying, rubbing or alarm drops it and
            // pushes the next toggle at least 4 s away.
            bool still = _gw < .05f && _lie < .05f && rub < .05f && _alarm < .3f;
            if (!still)
            {
                _restWant = false;
                _restAt = Mathf.Max(_restAt, _t + 4f);
            }
            else if (_t >= _restAt)
            {
                _restWant = !_restWant;
                if (_restWant && _rest < .01f) _restLeg = Rand() < .5f ? HL : HR;
                _restAt = _t + (_restWant ? Rand(8f, 25f) * (1f + _doze) : Rand(10f, 30f));
            }
            _rest = Mathf.Clamp01(Damp(_rest, _restWant ? 1f : 0f, ref _restV, .6f, dt));
        }

        void HeadAndNeck(float dt, Quaternion qChest, Vector3 chestP, float lie1, float lie2)
        {
            // A look target becomes chest-local yaw and pitch, clamped. Without one, the head
            // glances at random every 3–9 s, with the yaw damped while walking. Turn rate and the
            // gap to heading add yaw, moods add pitch, and the gait adds a bob at twice the stride
            // rate.
            float yaw = 0f, pitch = 0f;
            Vector3 neckP = chestP + qChest * ((A.N - A.C) * _s);
            if (look.HasValue)
            {
                Vector3 local = Quaternion.Inverse(qChest) * (look.Value - neckP);
                yaw = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(.2f, local.z)) * Mathf.Rad2Deg, -28f, 28f);
                pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -22f, 25f);
            }
            if (_t >= _glanceAt)
            {
                _glanceAt = _t + Rand(3f, 9f);
                _glanceYaw = Rand() < .6f ? Rand(-14f, 14f) : 0f;
                _glancePitch = Rand(-4f, 5f);
            }
            if (!look.HasValue)
            {
                yaw = _glanceYaw * (1f - _gw * .6f);
                pitch = _glancePitch;
            }
            yaw += Mathf.Clamp(_frontV * .15f, -10f, 10f) * _gw * (1f - lie2);
            yaw += Mathf.Clamp(Mathf.DeltaAngle(_front, heading) * .45f, -20f, 20f) * (1f - lie2) * (_fallT >= 0f ? 0f : 1f);
            float mood = -16f * _alarm - 6f * _curious + 14f * _charge + 9f * _doze + _headP;
            float bob = Mathf.Sin(_phase * 12.566371f + .6f) * (1.4f + 2.4f * _amble) * _gw;
            Spring(ref _hPitch, ref _hPitchV, pitch + mood + bob, 4.6f, .72f, dt);
            Spring(ref _hYaw, ref _hYawV, yaw * (1f - lie2) + lie2 * 14f * _lieSide, 3.6f, .8f, dt);
            Spring(ref _hRoll, ref _hRollV, -_roll * .6f, 4f, .7f, dt);
            // Move, stomp, weight and aim offsets add to the sprung angles. The mid-neck takes
            // about half, the head all of it, and the neck base about a fifth.
            float p = _hPitch + _addP;
            float y = _hYaw + _addY;
            float r = _hRoll + _addR;
            Quaternion qMid = qChest * Quaternion.Euler(p * .45f, y * .5f, r * .5f);
            Quaternion qHead = qChest * Quaternion.Euler(p, y, r);
            Vector3 headP = neckP + qMid * ((A.Hd - A.N) * _s);
            if (!_set)
            {
                _hdY = _hS;
                _hdYV = 0f;
            }
            // _hdY trails _hS through SwingSpine.Spring, and .6 of the lag moves the head, so
            // changes in height bob it; the effect fades as the legs fold.
            SwingSpine.Spring(ref _hdY, ref _hdYV, _hS, 6.2831855f * (A.calf ? 2.8f : 2f) * _kNeck, A.calf ? .5f : .55f, dt);
            headP += Vector3.up * ((_hdY - _hS) * .6f * (1f - lie1));
            Quaternion qNeck = qChest * Quaternion.Euler(p * .2f, y * .22f, r * .22f);
            float sc = A.s * _s;
            _neck.k = _kNeck;
            _neck.hz = A.calf ? 3f : 2.2f;
            _neck.zeta = .6f;
            _neck.stiffA = 1f;
            _neck.stiffB = 1f;
            _neck.Bow((.014f * _charge - .01f * _alarm) * sc * (1f - lie2), 0f).Solve(neckP, qNeck, headP, qHead, dt);
            pos[Neck] = neckP;
            rot[Neck] = qNeck;
            pos[NeckM] = _neck.pos[1];
            rot[NeckM] = _neck.rot[1];
            scl[NeckM] = Vector3.one;
            pos[Head] = headP;
            rot[Head] = qHead;
            // Chewing advances at 1.15 cycles per second and opens the jaw by up to 7 degrees;
            // mouth adds up to 14, and the jaw eases to the total.
            _chewPh += dt * 1.15f * _kChew * 6.2831855f * Mathf.Clamp01(chew * 2f);
            float open = Mathf.Clamp01(chew) * (.5f + .5f * Mathf.Sin(_chewPh)) * 7f
                + Mathf.Clamp01(Mathf.Max(mouth, _mMouth)) * 14f;
            _jaw = Damp(_jaw, open, ref _jawV, .06f, dt);
            // The jaw, the tusks and the mirrored left-side points from A.L ride on the head
            // frame.
            pos[Jaw] = headP + qHead * ((A.J - A.Hd) * _s);
            rot[Jaw] = qHead * Quaternion.Euler(_jaw, 0f, 0f);
            pos[TuskR] = headP + qHead * ((A.Tusk - A.Hd) * _s);
            rot[TuskR] = qHead;
            pos[TuskL] = headP + qHead * ((A.L(A.Tusk) - A.Hd) * _s);
            rot[TuskL] = qHead;
            if (!_headSet)
            {
                _headWas = qHead;
                _headSet = true;
            }
        }

        void Leg(int i, float dt, Quaternion qG, Vector3 girdleP, float lie1, float lie2)
        {
            // Places one leg: the girdle top, the paw from the stepper or stomp, then foot curl,
            // foot yaw and sole tilt, and finally the knee through TwoBone.
            bool fore = i < 2;
            bool left = i % 2 == 0;
            Vector3 M(Vector3 at) { return left ? A.L(at) : at; }
            int bone = LegBone(i);
            Vector3 body = fore ? A.C : A.P;
            Vector3 joint = M(fore ? A.G : A.Hp);
            Vector3 fwd = qG * Vector3.forward;
            Vector3 up = qG * Vector3.up;
            Vector3 top = girdleP + qG * ((joint - body) * _s);
            Vector3 paw = _paws.at[i];
            bool stomping = i == _stompLeg && !_stompDown;
            float lift = stomping ? StompLift() : _paws.up[i];
            bool swinging = _paws.Stepping(i) || stomping;
            float upper = (fore ? A.Hum : A.Fem) * _s;
            float lower = (fore ? A.Rad : A.Tib) * _s;
            float foot = (fore ? A.FootF : A.FootH) * _s;
            Vector3 off = paw - top;
            off -= up * Vector3.Dot(off, up);
            // swingK is the paw's lead along the body over the leg length. The girdle top moves
            // toward the paw by up to .6 × .16 (fore) or .07 (hind) × _ks, less when lying.
            float swingK = Vector3.Dot(off, fwd) / Mathf.Max(.1f, upper + lower);
            top += fwd * Mathf.Clamp(swingK, -.6f, .6f) * (fore ? .16f : .07f) * _ks * (1f - lie1);
            // A planted paw trailing more than .18 leg lengths behind lifts the heel, up to 14
            // degrees fore or 22 hind at full gait; the resting hind leg cocks to 32 degrees.
            float behind = -Vector3.Dot(paw - top, fwd) / Mathf.Max(.1f, upper + lower);
            float heel = swinging ? 0f : Mathf.Clamp01((behind - .18f) / .25f) * (fore ? 14f : 22f) * _gw;
            if (!fore && _rest > 0f && i == _restLeg) heel = Mathf.Max(heel, 32f * _rest);
            _heel[i] = Damp(_heel[i], heel, ref _heelV[i], .08f, dt);
            float curl = lift * (stomping ? 58f : fore ? 52f : 36f) + _heel[i];
            bool planted = !swinging && lie1 < .5f;
            Vector3 flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            float yaw = flatFwd.sqrMagnitude > 1e-6f ? Mathf.Atan2(flatFwd.x, flatFwd.z) * Mathf.Rad2Deg : _front;
            if (!_fSet[i] || !_set)
            {
                _fYaw[i] = yaw;
                _liftCurl[i] = 0f;
                _liftT[i] = 9f;
            }
            // A planted foot keeps its yaw within ±25 degrees of the leg's, while a lifted one
            // turns toward it quickly. After lift-off, the curl it had when planted decays over
            // .07·_mk.
            if (planted) _fYaw[i] = yaw + Mathf.Clamp(Mathf.DeltaAngle(yaw, _fYaw[i]), -25f, 25f);
            else
                _fYaw[i] = Mathf.MoveTowardsAngle(_fYaw[i], yaw,
                    Mathf.Abs(Mathf.DeltaAngle(_fYaw[i], yaw)) * (1f - Mathf.Exp(-dt / .08f)) + 60f * dt);
            if (!planted)
            {
                _liftT[i] += dt;
                curl = Mathf.Max(curl, _liftCurl[i] * Mathf.Exp(-_liftT[i] / (.07f * _mk)));
            }
            curl = Mathf.Lerp(curl, fore ? 8f : -15f, lie1);
            Quaternion qYaw = Quaternion.Euler(0f, _fYaw[i], 0f);
            Vector3 axis = qYaw * Vector3.right;
            float tilt = (swinging ? (1f - lift) * (1f - lift) : 1f) * (1f - lie1);
            Quaternion qSole = tilt > .001f
                ? Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, _soleN[i]), tilt)
                : Quaternion.identity;
            // The foot pivots about a toe point ahead of the paw. Curl rotates it about the foot's
            // sideways axis, and the sole tilt follows the ground normal, less as the paw lifts.
            Quaternion qFoot = qSole * Quaternion.AngleAxis(curl, axis);
            Vector3 toe = qYaw * Vector3.forward * ((fore ? A.footRF : A.footRHz) * _s * .8f);
            Vector3 pivot = paw + qSole * toe;
            Vector3 wrist = pivot + qFoot * (Vector3.up * foot - toe);
            // If a trailing planted leg can't reach the wrist, the toe curl grows by the shortfall
            // over the foot's arm, in degrees, for up to three passes and at most 70 degrees.
            for (int k = 0; k < 3 && planted && behind > 0f; k++)
            {
                float over = Vector3.Distance(top, wrist) - (upper + lower) * 1.02f;
                if (over <= 0f || curl >= 70f) break;
                curl = Mathf.Min(70f, curl + over / Mathf.Max(.05f, foot + toe.magnitude) * Mathf.Rad2Deg);
                qFoot = qSole * Quaternion.AngleAxis(curl, axis);
                wrist = pivot + qFoot * (Vector3.up * foot - toe);
            }
            if (planted)
            {
                _liftCurl[i] = curl;
                _liftT[i] = 0f;
            }
            _fSet[i] = true;
            // When lying, the wrist slides toward a point one foot length from the paw, in the
            // direction of the girdle.
            if (lie1 > 0f) wrist = Vector3.Lerp(wrist, paw + (top - paw).normalized * foot, lie1);
            Vector3 knee;
            TwoBone(top, wrist, upper, lower, fore ? -fwd : fwd, 1.04f, out knee);
            pos[bone] = top;
            // SwingFrame keeps each leg bone's frame tied to the girdle, turning its down axis
            // onto the bone.
            rot[bone] = SwingFrame(knee - top, qG);
            pos[bone + 1] = knee;
            rot[bone + 1] = SwingFrame(wrist - knee, qG);
            pos[bone + 2] = wrist;
            Vector3 sole = qFoot * Vector3.down;
            if (lie1 > 0f && (paw - wrist).sqrMagnitude > 1e-6f)
                sole = Vector3.Slerp(sole, (paw - wrist).normalized, lie1);
            rot[bone + 2] = Frame(sole, qFoot * (qYaw * Vector3.forward));
            if (fore)
            {
                int scap = left ? ScapL : ScapR;
                pos[scap] = girdleP + qG * ((M(A.ScT) - body) * _s);
                // The shoulder blade rocks by up to ±8.4 degrees with the paw's lead.
                rot[scap] = qG * Quaternion.AngleAxis(Mathf.Clamp(swingK, -.6f, .6f) * 14f, Vector3.right);
            }
        }

        /// <summary>
        /// Rotation that maps the body's down axis onto the bone direction, applied on top of a
        /// frame that looks down with the body's forward as up; a zero-length bone keeps that
        /// frame.
        /// </summary>
        static Quaternion SwingFrame(Vector3 along, Quaternion body)
        {
            Vector3 down = body * Vector3.down;
            if (along.sqrMagnitude < 1e-10f) along = down;
            return Quaternion.FromToRotation(down, along.normalized) * Quaternion.LookRotation(down, body * Vector3.forward);
        }

        /// <summary>
        /// Two-bone solve. The reach is softened beyond 98 percent of full length and clamped
        /// between the difference and the sum of the bone lengths. The joint then lies 'along' from
        /// a on the axis, offset by h toward the pole. Example: l1 = l2 = .5 and d = 1 soften to
        /// about .993, so the joint bends slightly instead of locking straight. Coincident ends put
        /// the joint l1 along the pole.
        /// </summary>
        static void TwoBone(Vector3 a, Vector3 c, float l1, float l2, Vector3 pole, float most, out Vector3 joint)
        {
            Vector3 ac = c - a;
            float d = ac.magnitude;
            if (d < 1e-5f)
            {
                joint = a + pole.normalized * l1;
                return;
            }
            Vector3 dir = ac / d;
            float full = l1 + l2;
            float soft = .02f * full;
            float hard = full - soft;
            if (d > hard) d = hard + soft * (1f - Mathf.Exp(-(d - hard) / soft));
            d = Mathf.Clamp(d, Mathf.Abs(l1 - l2) + 1e-4f, l1 + l2 - 1e-5f);
            float along = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            Vector3 bend = pole - dir * Vector3.Dot(pole, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(dir, Vector3.right);
            bend.Normalize();
            joint = a + dir * along + bend * h;
        }

        /// <summary>
        /// Trunk base frame: the head rotation times the anatomy's rest trunk direction, with up
        /// taken from that direction crossed with right.
        /// </summary>
        Quaternion TrunkRootFrame(Quaternion qHead)
        {
            return qHead * Quaternion.LookRotation(A.TrunkDir0, Vector3.Cross(A.TrunkDir0, Vector3.right));
        }

        void Trunk(float dt, float lie2)
        {
            // Trunk pose: the mode sets the wanted angles, springs carry the segments toward them
            // with gait sway and lean, and the chain is built from the root and kept off the
            // ground.
            Quaternion qHead = rot[Head];
            Vector3 root = pos[Head] + qHead * ((A.TrunkR - A.Hd) * _s);
            Quaternion f0 = TrunkRootFrame(qHead);
            float stretch = 1f;
            TrunkDo doing = TrunkNow();
            switch (doing)
            {
                case TrunkDo.Hang:
                    Hang(f0, root, 0f);
                    break;
                case TrunkDo.Reach:
                    Hang(f0, root, 0f);
                    Reach(f0, root, trunkAt, 6, false);
                    // Stretch follows the target distance over 92 percent of the rest length,
                    // clamped to .88..1.1.
                    stretch = Mathf.Clamp(Vector3.Distance(root, trunkAt) / (_tSeg * 8f * .92f), .88f, 1.1f);
                    break;
                case TrunkDo.Mouth:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 2 ? 18f : i < 5 ? 34f : 42f; _wantY[i] = 0f; }
                    Reach(f0, root, pos[Jaw] + rot[Head] * new Vector3(0f, -.1f, .16f) * (A.hk * _s), 3, true);
                    stretch = .9f;
                    break;
                case TrunkDo.Over:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 2 ? -40f : -22f; _wantY[i] = 0f; }
                    Reach(f0, root, trunkAt, 4, true);
                    stretch = 1.05f;
                    break;
                case TrunkDo.Up:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 3 ? -24f : i < 6 ? -8f : 14f; _wantY[i] = 0f; }
                    stretch = 1.06f;
                    break;
                case TrunkDo.Sniff:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 3 ? -30f : i < 6 ? 10f : -16f; _wantY[i] = 0f; }
                    Reach(f0, root, trunkAt, 3, true);
                    stretch = 1.08f;
                    break;
                case TrunkDo.Suckle:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 2 ? -38f : -30f; _wantY[i] = i > 3 ? 8f * _lieSide : 0f; }
                    stretch = .95f;
                    break;
                case TrunkDo.Tuck:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 2 ? 22f : 30f; _wantY[i] = 0f; }
                    stretch = .9f;
                    break;
                case TrunkDo.Whip:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 3 ? -16f : -4f; _wantY[i] = 0f; }
                    if (strikeAt.HasValue) Reach(f0, root, strikeAt.Value, 2, true);
                    for (int i = 0; i < 8; i++) _wantY[i] += _mWhip * Mathf.Lerp(6f, 30f, i / 7f);
                    stretch = 1.05f;
                    break;
                case TrunkDo.Lift:
                    for (int i = 0; i < 8; i++) { _wantP[i] = i < 2 ? -20f : -4f; _wantY[i] = 0f; }
                    Reach(f0, root, _mTrunkAt, 6, true);
                    stretch = Mathf.Clamp(Vector3.Distance(root, _mTrunkAt) / (_tSeg * 8f * .92f), .88f, 1.1f);
                    break;
            }
            float sway = Mathf.Sin(_phase * 6.2831855f) * _gw * (1f - lie2);
            // Head rotation since the last frame, expressed in the trunk base frame, is subtracted
            // from the segment angles (more at the base) so the trunk lags the head. Turns of 30
            // degrees or more skip this.
            Quaternion turn = qHead * Quaternion.Inverse(_headWas);
            _headWas = qHead;
            float ang;
            Vector3 ax;
            turn.ToAngleAxis(out ang, out ax);
            if (ang > 180f) ang -= 360f;
            Vector3 turnV = float.IsNaN(ax.x) || float.IsNaN(ax.y) || float.IsNaN(ax.z) || float.IsNaN(ang)
                ? Vector3.zero
                : Quaternion.Inverse(f0) * ax * ang;
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                if (dt > 0f && Mathf.Abs(ang) < 30f)
                {
                    _tp[i] -= turnV.x * (.55f - .3f * t) * (i == 0 ? .6f : .25f);
                    _ty[i] -= turnV.y * (i == 0 ? .6f : .2f);
                }
                // Spring frequency falls from 9.5 at the base to 6 at the tip; it is looser when
                // hanging and quicker during moves, and whipping is less damped.
                float w = Mathf.Lerp(9.5f, 6f, t) * (doing == TrunkDo.Hang ? .85f : 1.1f) * (_mv != Move.None ? 1.35f : 1f);
                float z = doing == TrunkDo.Whip ? .5f : doing == TrunkDo.Hang ? .45f : .62f;
                // Pitch targets add gait sway and weight lean, both growing toward the tip; yaw
                // targets add a travelling wave and lean out of turns.
                Spring(ref _tp[i], ref _tpV[i], _wantP[i] + sway * Mathf.Sin(t * 2.5f) * 2.5f + _trunkLean * t * (1f - lie2), w, z, dt);
                Spring(ref _ty[i], ref _tyV[i], _wantY[i]
                    + Mathf.Sin(_phase * 6.2831855f - t * 1.6f) * (1f + 4f * t) * _gw * (1f - lie2)
                    - Mathf.Clamp(_cent, -6f, 6f) * 2f * t, w, z, dt);
            }
            _stretch = Damp(_stretch, stretch, ref _stretchV, .25f, dt);
            Quaternion q = f0;
            Vector3 at = root;
            float seg = _tSeg * _stretch;
            // The chain is built by composing each segment's pitch and yaw onto the previous
            // frame, starting from the root.
            for (int i = 0; i < 8; i++)
            {
                Quaternion qWas = q;
                q = q * Quaternion.AngleAxis(_tp[i], Vector3.right) * Quaternion.AngleAxis(_ty[i], Vector3.up);
                Vector3 dir = q * Vector3.forward;
                Vector3 next = at + dir * seg;
                float rad = Mathf.Lerp(A.trunkRad * .75f, A.trunkRad * .38f, (i + 1f) / 8f) * _s;
                float floor = G(next) + rad;
                // a segment that would dig into the ground slides along it instead
                if (next.y < floor && dir.y < 0f && floor - at.y < .6f * seg)
                {
                    Vector3 ahead = f0 * Vector3.forward;
                    ahead.y = 0f;
                    ahead = ahead.sqrMagnitude > 1e-6f ? ahead.normalized : Vector3.forward;
                    Vector3 slide = new Vector3(dir.x, 0f, dir.z) + ahead * .35f;
                    if (slide.sqrMagnitude < 1e-6f) slide = ahead;
                    slide.y = 0f;
                    slide.Normalize();
                    // The new direction climbs just enough to clear the floor at this segment's
                    // radius, by at most .6 of a segment, along the flattened direction nudged
                    // forward.
                    float sn = Mathf.Clamp((floor - at.y) / seg, -1f, .6f);
                    Vector3 to = (slide * Mathf.Sqrt(1f - sn * sn) + Vector3.up * sn).normalized;
                    Vector3 axis = Vector3.Cross(dir, to);
                    q = (axis.sqrMagnitude > 1e-8f ? Quaternion.AngleAxis(Vector3.Angle(dir, to), axis.normalized) : Quaternion.identity) * q;
                    dir = to;
                    next = at + dir * seg;
                    if (dt > 0f)
                    {
                        // The slide is written back into the spring angles, and a downward pitch
                        // velocity is cleared when the slide lifts the segment.
                        Vector3 local = Quaternion.Inverse(qWas) * to;
                        float p = Mathf.Atan2(-local.y, local.z) * Mathf.Rad2Deg;
                        float y = Mathf.Asin(Mathf.Clamp(local.x, -1f, 1f)) * Mathf.Rad2Deg;
                        if (!float.IsNaN(p) && !float.IsNaN(y))
                        {
                            if (p < _tp[i] && _tpV[i] > 0f) _tpV[i] = 0f;
                            _tp[i] = p;
                            _ty[i] = y;
                            q = qWas * Quaternion.AngleAxis(_tp[i], Vector3.right) * Quaternion.AngleAxis(_ty[i], Vector3.up);
                            dir = q * Vector3.forward;
                            next = at + dir * seg;
                        }
                    }
                }
                pos[Trunk0 + i] = at;
                rot[Trunk0 + i] = q;
                // The scales preserve volume: the length stretch times the inverse square root on
                // both cross axes multiplies to one.
                scl[Trunk0 + i] = new Vector3(1f / Mathf.Sqrt(_stretch), 1f / Mathf.Sqrt(_stretch), _stretch);
                at = next;
            }
            TrunkTip = at;
            TrunkTipDir = q * Vector3.forward;
            TrunkMiss = doing == TrunkDo.Lift ? Vector3.Distance(at, _mTrunkAt)
                : doing == TrunkDo.Reach || doing == TrunkDo.Over || doing == TrunkDo.Sniff ? Vector3.Distance(at, trunkAt)
                : 0f;
        }

        /// <summary>
        /// Hanging targets: each segment after the first aims down and slightly ahead (more near
        /// the tip), clamped, then mixed 80 percent with the rest bend. The last two curl upward by
        /// 10 degrees plus up to 8 more when awake, and dozing adds droop from segment 5 on.
        /// </summary>
        void Hang(Quaternion f0, Vector3 root, float extra)
        {
            Quaternion q = f0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = q * Vector3.forward;
                float t = i / 7f;
                Vector3 ahead = f0 * Vector3.forward;
                ahead.y = 0f;
                if (ahead.sqrMagnitude < 1e-6f) ahead = Vector3.forward;
                ahead.Normalize();
                Vector3 want = i < 1 ? dir : (Vector3.down + ahead * Mathf.Lerp(.05f, .25f, t)).normalized;
                Vector3 local = Quaternion.Inverse(q) * want;
                float p = Mathf.Clamp(-Mathf.Atan2(local.y, local.z) * Mathf.Rad2Deg, -25f, 30f);
                float y = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -20f, 20f);
                p = Mathf.Lerp(RestPitch(i), p, i < 1 ? 0f : .8f);
                if (i >= 6) p += -10f - 8f * (1f - _doze);
                _wantP[i] = p + (_doze > .3f && i >= 5 ? 10f * _doze : 0f);
                _wantY[i] = y * .5f;
                q = q * Quaternion.AngleAxis(_wantP[i], Vector3.right) * Quaternion.AngleAxis(_wantY[i], Vector3.up);
            }
        }

        // Cyclic coordinate descent on the wanted trunk angles toward a point.
        void Reach(Quaternion f0, Vector3 root, Vector3 to, int it, bool keep)
        {
            // The segment length estimate matches Trunk's stretch for this target. Each pass
            // sweeps from the tip segment back to the base, rebuilding the chain from the current
            // wanted angles and turning one joint so the tip line points at the target. The turn
            // is weighted more near the tip, damped by .6 and clamped. A smoothing pass then pulls
            // the inner segments 25 percent toward their neighbours' average.
            float seg = _tSeg * Mathf.Clamp(Vector3.Distance(root, to) / (_tSeg * 8f * .92f), .88f, 1.1f);
            var frames = new Quaternion[9];
            var joints = new Vector3[9];
            for (int n = 0; n < it; n++)
            {
                for (int e = 7; e >= 0; e--)
                {
                    Quaternion q = f0;
                    Vector3 p = root;
                    for (int i = 0; i < 8; i++)
                    {
                        frames[i] = q;
                        joints[i] = p;
                        q = q * Quaternion.AngleAxis(_wantP[i], Vector3.right) * Quaternion.AngleAxis(_wantY[i], Vector3.up);
                        p += q * Vector3.forward * seg;
                    }
                    joints[8] = p;
                    Vector3 j = joints[e];
                    Vector3 tip = joints[8] - j;
                    Vector3 want = to - j;
                    if (tip.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) continue;
                    Quaternion inv = Quaternion.Inverse(frames[e]);
                    Vector3 a = inv * tip;
                    Vector3 b = inv * want;
                    float dp = -(Mathf.Atan2(b.y, b.z) - Mathf.Atan2(a.y, a.z)) * Mathf.Rad2Deg;
                    float dy = (Mathf.Atan2(b.x, b.z) - Mathf.Atan2(a.x, a.z)) * Mathf.Rad2Deg;
                    float w = .5f + .5f * (e / 7f);
                    _wantP[e] = Mathf.Clamp(_wantP[e] + Mathf.DeltaAngle(0f, dp) * w * .6f, -42f, 58f);
                    _wantY[e] = Mathf.Clamp(_wantY[e] + Mathf.DeltaAngle(0f, dy) * w * .6f, -32f, 32f);
                }
                for (int i = 1; i < 7; i++)
                {
                    _wantP[i] = Mathf.Lerp(_wantP[i], (_wantP[i - 1] + _wantP[i + 1]) * .5f, .25f);
                    _wantY[i] = Mathf.Lerp(_wantY[i], (_wantY[i - 1] + _wantY[i + 1]) * .5f, .25f);
                }
            }
        }

        void Ears(float dt, float lie2)
        {
            // Head acceleration in head space pushes the fan and bend springs. It is skipped when
            // the head moved faster than 30 per second and is capped at 12.
            Quaternion qHead = rot[Head];
            Vector3 headP = pos[Head];
            Vector3 jolt = Vector3.zero;
            if (_earHas && dt > 0f)
            {
                Vector3 v = (headP - _earHeadP) / dt;
                if (v.sqrMagnitude < 900f)
                {
                    jolt = Quaternion.Inverse(qHead) * ((v - _earHeadV) / dt);
                    _earHeadV = v;
                }
                else _earHeadV = Vector3.zero;
                jolt = Vector3.ClampMagnitude(jolt, 12f);
            }
            _earHeadP = headP;
            _earHas = true;
            for (int e = 0; e < 2; e++)
            {
                bool isLeft = e == 0;
                float sign = e == 0 ? 1f : -1f;
                // In heat, each ear flaps every 5.5 s down to 2.2 s, randomised, unless alarm is
                // .3 or more or the body has rolled past halfway; a flap is a half sine over .95
                // s.
                float every = Mathf.Lerp(5.5f, 2.2f, heat) / _kFlap[e];
                if (_t >= _flapAt[e] && heat > .05f && _alarm < .3f && lie2 < .5f)
                {
                    _flapT[e] = _t;
                    _flapAt[e] = _t + every * Rand(.8f, 1.3f);
                }
                float u = (_t - _flapT[e]) / (.95f / _kFlap[e]);
                float flap = u >= 0f && u < 1f ? Mathf.Sin(u * Mathf.PI) : 0f;
                // Target spread: alarm and curiosity open the ears, while doze and charge close
                // them. The Up trunk opens them to at least .85, and lying on the side flattens
                // them. A positive move or lean value sets a floor, and a negative one pulls the
                // ears toward −.06.
                float open = .06f + .5f * flap * heat + .92f * _alarm + .55f * _curious - .06f * _doze
                    + .08f * _gw - .12f * _charge * (1f - _alarm);
                open = Mathf.Clamp01(Mathf.Max(open, .85f * (TrunkNow() == TrunkDo.Up ? 1f : 0f))) * (1f - lie2 * .7f);
                if (_earAdd > 0f) open = Mathf.Max(open, Mathf.Min(1.15f, _earAdd));
                else if (_earAdd < 0f) open = Mathf.Lerp(open, -.06f, Mathf.Clamp01(-_earAdd));
                float vWas = _fanV[e];
                _fanV[e] += sign * 2f * jolt.x * dt * (1f - lie2);
                Spring(ref _fan[e], ref _fanV[e], open, 5.5f, .55f, dt);
                // A fast closing swing that stops near the closed position reports EarSlap in
                // proportion to the closing speed, reaching 1 at 4.
                if (vWas < -1.6f && _fanV[e] > vWas && _fan[e] < .18f && _fan[e] > -.05f)
                    EarSlap = Mathf.Max(EarSlap, Mathf.Clamp01(-vWas / 4f));
                float bend = -_fanV[e] * .11f + Mathf.Sin(_phase * 12.566371f + e) * .05f * _gw;
                _bendV[e] -= 3f * jolt.y * dt * (1f - lie2);
                Spring(ref _bend[e], ref _bendV[e], Mathf.Clamp(bend, -.6f, .6f), 7f, .4f, dt);
                var hinge = new Vector3(0f, .966f, -.259f);
                Vector3 root = isLeft ? A.L(A.Ear) : A.Ear;
                // Ears hinge about an axis tilted back from vertical, opening by 5 degrees plus 82
                // times the spread, and the outer bone bends by the bend spring.
                Quaternion q = qHead * Quaternion.AngleAxis(sign * (5f + _fan[e] * 82f), hinge)
                    * Quaternion.AngleAxis(-sign * _fan[e] * 10f, Vector3.forward);
                int b0 = isLeft ? EarL : EarR;
                int b1 = isLeft ? EarL2 : EarR2;
                pos[b0] = headP + qHead * ((root - A.Hd) * _s);
                rot[b0] = q;
                var d = new Vector3(sign * -.02f * A.hk, 0f, -A.earBack * .46f);
                pos[b1] = pos[b0] + q * (d * _s);
                rot[b1] = q * Quaternion.AngleAxis(sign * _bend[e] * 40f, hinge);
            }
        }

        void Tail(float dt, Quaternion qPelvis, Vector3 pelvisP)
        {
            // Random swishes every 2.5–9 s, sooner in heat. A swish is one full sine over .7 s
            // decaying to zero, swinging more toward the tip. Walking adds a small wave, charge
            // and alarm bend the base by up to 43 degrees, and the tip is pulled up to 25 percent
            // toward straight down.
            if (_t >= _swishAt)
            {
                _swishT = _t;
                _swishDir = Rand() < .5f ? -1f : 1f;
                _swishAt = _t + Rand(2.5f, 9f) / _kTail * (1f - .5f * heat);
            }
            float u = (_t - _swishT) / .7f;
            float swish = u >= 0f && u < 1f ? Mathf.Sin(u * Mathf.PI * 2f) * (1f - u) : 0f;
            Vector3 at = pelvisP + qPelvis * ((A.TailR - A.P) * _s);
            float seg = A.tailLen * _s / 4f;
            for (int i = 0; i < 4; i++)
            {
                float t = i / 3f;
                float yaw = swish * _swishDir * Mathf.Lerp(18f, 36f, t) + Mathf.Sin(_phase * 6.2831855f + 1.2f + t) * 7f * _gw;
                float w = Mathf.Lerp(9f, 6f, t);
                Spring(ref _tlY[i], ref _tlYV[i], yaw, w, .35f, dt);
                Spring(ref _tlP[i], ref _tlPV[i], (_charge * 25f + _alarm * 18f) * (1f - t), w, .45f, dt);
                Vector3 rest = A.TailRest(i);
                Quaternion bend = Quaternion.AngleAxis(_tlY[i], Vector3.up) * Quaternion.AngleAxis(_tlP[i], Vector3.right);
                Vector3 dir = qPelvis * (bend * rest);
                dir = Vector3.Slerp(dir, Vector3.down, .25f * t);
                pos[Tail0 + i] = at;
                rot[Tail0 + i] = Frame(dir, qPelvis * Vector3.back);
                at += dir * seg;
            }
        }

        void Eyes(float dt)
        {
            // Blinks every 2.5–7 s, sooner when alarmed, each a half sine over .22 s. Dozing
            // half-closes the lids, and lying on the side while deeply dozing shuts them. The lids
            // rotate by up to 68 degrees, mirrored.
            if (_t >= _blinkAt)
            {
                _blinkT = _t;
                _blinkAt = _t + Rand(2.5f, 7f) * (1f - .4f * _alarm);
            }
            float u = (_t - _blinkT) / .22f;
            float blink = u >= 0f && u < 1f ? Mathf.Sin(u * Mathf.PI) : 0f;
            float open = Mathf.Clamp01(1f - blink - .55f * _doze + .2f * _alarm);
            if (_lie > 1.6f && _doze > .6f) open = 0f;
            _lid = Damp(_lid, open, ref _lidV, .035f, dt);
            Quaternion q = rot[Head];
            pos[LidR] = pos[Head] + q * ((A.Eye - A.Hd) * _s);
            rot[LidR] = q * Quaternion.AngleAxis(_lid * 68f, Vector3.forward);
            pos[LidL] = pos[Head] + q * ((A.L(A.Eye) - A.Hd) * _s);
            rot[LidL] = q * Quaternion.AngleAxis(-_lid * 68f, Vector3.forward);
        }

        // ---- anatomy -----------------------------------------------------

        public sealed class Anatomy
        {
            /// <summary>
            /// Proportions of an adult or calf, in a frame where the adult withers stand at 2.6
            /// times s. Points lie on the positive-x side and L mirrors them. Of builds a set, and
            /// the rig scales it again by size.
            /// </summary>
            public bool calf;
            public float H;
            public float kg;
            /// <summary>
            /// s scales the body to height H, hk scales the head, legK stretches leg heights, and
            /// dy raises a calf's torso by its longer legs.
            /// </summary>
            public float s, hk, legK, dy;
            public Vector3 P, Sp, C, N, Hd, J, ScT, G, El, Wr, SoleF, Hp, Kn, Ak;
            public Vector3 SoleH;
            public float footRF, footRHx, footRHz;
            public Vector3 Ear, Eye, Tusk, TailR, TrunkR;
            public float earBack, earUp, earDown, trunkLen, trunkRad, tuskLen, tailLen;
            public Vector3 TrunkDir0;
            public float Hum, Rad, Fem, Tib, FootF, FootH;
            public float[] SpineAt, NeckAt;
            public Vector2[] SpineRest;
            public float rumpDrop;
            public float kz = 1f, tuskK = 1f, earK = 1f;
            /// <summary>
            /// Chest and pelvis heights, in units of s, when the legs are folded (lie1 = 1).
            /// </summary>
            public float lieC1 = .8f, lieP1 = .74f;

            const float WithersY = 2.6f;

            public Vector3 L(Vector3 p) { return new Vector3(-p.x, p.y, p.z); }

            static float Smooth01(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }
            /// <summary>
            /// Torso heights are squeezed toward the withers by kz, then the rump sinks by rumpDrop
            /// behind and below the withers. Example: the adult hip at (.40, 1.72, −.95) gives 2.6
            /// − .88 × .88 ≈ 1.83, minus about .04 of drop, ≈ 1.78.
            /// </summary>
            public Vector3 Torso(float x, float y, float z)
            {
                float wy = WithersY - (WithersY - y) * kz;
                // the rump falls behind the withers
                wy -= rumpDrop * Smooth01((.55f - z) / 1.55f) * Smooth01((y - 1.2f) / 1.3f);
                return new Vector3(x * s, wy * s + dy, z * s);
            }
            public Vector3 TorsoR(float x, float y, float z)
            { return new Vector3(x * s, y * s * kz, z * s); }
            /// <summary>
            /// Undoes Torso's height squeeze, without the rump drop, taking a world height back to
            /// the authored one.
            /// </summary>
            public float CowY(float y) { return WithersY - (WithersY - (y - dy) / s) / Mathf.Max(.3f, kz); }
            /// <summary>
            /// A small saddle curve along the back: a rise near the pelvis and a dip toward the
            /// chest, zero at both ends.
            /// </summary>
            static float Saddle(float t) { return .12f * t * (1 - t) * (1 - t) * (1 - t) - .13f * t * t * (1 - t); }

            public static Anatomy Of(bool calf)
            {
                // Joint positions come from three helpers: OnTorso through Torso, OnLeg stretched
                // by legK, and OnHead relative to the head point scaled by hk. Bone lengths are
                // the distances between joints, so moving a joint changes the limb length and the
                // rig's reach.
                var a = new Anatomy { calf = calf };
                a.H = calf ? 1.2f : WithersY;
                a.kg = calf ? 380f : 3000f;
                float s = a.s = a.H / WithersY;
                a.hk = s * (calf ? 1.32f : .9f);
                a.legK = calf ? 1.06f : 1.11f;
                a.kz = calf ? 1f : .88f;
                a.rumpDrop = calf ? 0f : .12f;
                a.tuskK = calf ? 1f : 1.5f;
                a.earK = calf ? 1f : 1.18f;
                a.lieC1 = .8f - (1 - a.kz) * .67f; a.lieP1 = .74f - (1 - a.kz) * .35f;
                a.dy = calf ? (a.legK - 1f) * 1.1f * s : 0f;
                a.P = OnTorso(0f, 1.86f, -.95f);
                a.Sp = OnTorso(0f, 1.92f, -.05f);
                a.C = OnTorso(0f, 1.95f, .72f);
                a.N = OnTorso(0f, 2.00f, 1.10f);
                a.Hd = OnTorso(0f, calf ? 1.98f : 2.06f, calf ? 1.30f : 1.38f);
                a.J = OnHead(0f, 1.78f, 1.46f);
                a.ScT = OnTorso(.36f, 2.40f, .62f);
                a.G = OnTorso(.42f, 1.76f, .86f);
                a.El = OnLeg(.42f, 1.08f, .72f);
                a.Wr = OnLeg(.42f, .44f, .80f);
                a.SoleF = new Vector3(.42f * s, 0f, .82f * s);
                a.Hp = OnTorso(.40f, 1.72f, -.95f);
                a.Kn = OnLeg(.42f, .98f, -.80f);
                a.Ak = OnLeg(.42f, .36f, -.92f);
                a.SoleH = new Vector3(.42f * s, 0f, -.86f * s);
                a.footRF = .258f * s;
                a.footRHx = .222f * s;
                a.footRHz = .285f * s;
                a.Ear = OnHead(.43f, 2.08f, 1.42f);
                a.earBack = 1.0f * a.hk * a.earK;
                a.earUp = 0.36f * a.hk * a.earK;
                a.earDown = .86f * a.hk * a.earK;
                a.Eye = OnHead(.395f, 1.985f, 1.8f);
                a.TrunkR = OnHead(0f, 1.74f, 1.97f);
                // A calf's trunk is scaled with its relatively larger head.
                a.trunkLen = (calf ? .66f * a.hk / s : 1f) * 1.95f * s;
                a.trunkRad = .20f * a.hk;
                a.TrunkDir0 = new Vector3(0f, -.62f, .785f).normalized;
                a.Tusk = OnHead(.15f, 1.53f, 1.86f);
                a.tuskLen = calf ? 0f : .62f * a.tuskK;
                a.TailR = OnTorso(0f, 2.00f, -1.40f);
                a.tailLen = 1.05f * s * (calf ? .95f : 1f);
                a.Hum = Vector3.Distance(a.G, a.El);
                a.Rad = Vector3.Distance(a.El, a.Wr);
                a.FootF = a.Wr.y;
                a.Fem = Vector3.Distance(a.Hp, a.Kn);
                a.Tib = Vector3.Distance(a.Kn, a.Ak);
                a.FootH = a.Ak.y;
                // seven spine stations, three on each side of the mid-back
                float t0 = Mathf.InverseLerp(a.P.z, a.C.z, a.Sp.z);
                // The stations split the span into thirds on each side of Sp, measured along z
                // between the pelvis and the chest.
                a.SpineAt = new[] { 0f, t0 / 3f, 2f * t0 / 3f, t0, t0 + (1f - t0) / 3f,
                    t0 + (1f - t0) * 2f / 3f, 1f };
                a.SpineRest = new Vector2[7];
                for (int i = 1; i < 6; i++)
                    a.SpineRest[i] = new Vector2(0f,
                        Saddle(a.SpineAt[i]) * a.s * (calf ? .6f : 2.2f));
                a.NeckAt = new[] { 0f, .5f, 1f };
                return a;

                Vector3 OnTorso(float x, float y, float z) { return a.Torso(x, y, z); }
                Vector3 OnLeg(float x, float y, float z) { return new Vector3(x * s, y * s * a.legK, z * s); }
                Vector3 OnHead(float x, float y, float z) { return a.Hd + new Vector3(x, y - 2.06f, z - 1.38f) * a.hk; }
            }

            public void TrunkRest(Vector3[] dirs, out float seg)
            {
                // The rest pitch table is accumulated from the base direction, each segment
                // turning further than the last; seg is an eighth of trunkLen.
                seg = trunkLen / 8f;
                float[] r = { 0f, 15f, 16f, 14f, 6f, 2f, -10f, -18f };
                var q = Quaternion.LookRotation(TrunkDir0, Vector3.Cross(TrunkDir0, Vector3.right));
                for (int i = 0; i < 8; i++)
                    { q = q * Quaternion.AngleAxis(r[i], Vector3.right); dirs[i] = q * Vector3.forward; }
            }

            public void Bind(Vector3[] pos, Quaternion[] rot)
            {
                // Bind pose in anatomy space at size 1. All rotations start as identity; then the
                // spine, neck, ears, tusks, lids, trunk, legs and tail are laid out along their
                // rest shapes, with left parts mirroring the right.
                Quaternion Ident = Quaternion.identity;
                for (int i = 0; i < SwingElephantRig.Count; i++) rot[i] = Ident;
                pos[Root] = Vector3.zero;
                pos[Pelvis] = P; pos[Chest] = C; pos[Neck] = N; pos[Head] = Hd; pos[Jaw] = J;
                var sp = new Vector3[SpineN]; var nk = new Vector3[3];
                SwingSpine.Lay(P, Ident, C, Ident, SpineAt, Vector3.forward, Vector3.up, sp, SpineRest, 1f);
                for (int i = 1; i < 6; i++) pos[SwingElephantRig.SpineBones[i]] = sp[i];
                for (int i = 1; i < 6; i++)
                    rot[SwingElephantRig.SpineBones[i]] =
                        Quaternion.LookRotation(sp[i + 1] - sp[i - 1], Vector3.up);
                SwingSpine.Lay(N, Ident, Hd, Ident, NeckAt, Vector3.forward, Vector3.up, nk, null, 1f);
                pos[NeckM] = nk[1]; rot[NeckM] = Quaternion.LookRotation(Hd - N, Vector3.up);
                pos[EarR] = Ear; pos[EarL] = L(Ear);
                var d = new Vector3(.02f * hk, 0f, -earBack * .46f);
                pos[EarR2] = Ear + d; pos[EarL2] = L(Ear + d);
                pos[TuskR] = Tusk; pos[TuskL] = L(Tusk);
                pos[LidR] = Eye; pos[LidL] = L(Eye);
                var tr = new Vector3[8]; float seg; TrunkRest(tr, out seg);
                var tp = TrunkR;
                var q = Quaternion.LookRotation(TrunkDir0, Vector3.Cross(TrunkDir0, Vector3.right));
                float[] pit = { 0f, 15f, 16f, 14f, 6f, 2f, -10f, -18f }; // the same bend the frame applies
                for (int i = 0; i < 8; i++)
                { q = q * Quaternion.AngleAxis(pit[i], Vector3.right);
                  pos[Trunk0 + i] = tp; rot[Trunk0 + i] = q; tp += q * Vector3.forward * seg; }
                for (int o = 0; o < 2; o++)
                {
                    Func<Vector3, Vector3> M = o == 0 ? (Func<Vector3, Vector3>)L : p => p;
                    int scap = o == 0 ? SwingElephantRig.ScapL : SwingElephantRig.ScapR;
                    int hum = o == 0 ? SwingElephantRig.HumL : SwingElephantRig.HumR;
                    int fem = o == 0 ? SwingElephantRig.FemL : SwingElephantRig.FemR;
                    pos[scap] = M(ScT);
                    Chain(pos, rot, hum, M(G), M(El), M(Wr), M(SoleF));
                    Chain(pos, rot, fem, M(Hp), M(Kn), M(Ak), M(SoleH));
                }
                var tl = TailR;
                for (int i = 0; i < 4; i++)
                { var v = TailRest(i);
                  pos[Tail0 + i] = tl; rot[Tail0 + i] = Frame(v, Vector3.back);
                  tl += v * (tailLen / 4f); }
            }

            public Vector3 TailRest(int i) // straight rest, 38 degrees off down at the root to 6 at the tip
            {
                float a = Mathf.Lerp(38f, 6f, i / 3f);
                return new Vector3(0f,
                    -Mathf.Cos(a * Mathf.Deg2Rad),
                    -Mathf.Sin(a * Mathf.Deg2Rad));
            }

            static void Chain(Vector3[] pos, Quaternion[] rot, int b,
                Vector3 a, Vector3 c, Vector3 d, Vector3 e)
            {
                // Three-bone leg chain from girdle to sole, each bone facing the next joint.
                pos[b] = a; rot[b] = Frame(c - a, Vector3.forward);
                pos[b + 1] = c; rot[b + 1] = Frame(d - c, Vector3.forward);
                pos[b + 2] = d; rot[b + 2] = Frame(e - d, Vector3.forward);
            }
        }

        /// <summary>
        /// Order of the back stations from pelvis to chest, matching SpineAt.
        /// </summary>
        public static readonly int[] SpineBones = { Pelvis, Spine1, Spine2, Spine, Spine4, Spine5, Chest };
        // How much of the breath each spine station carries.
        static readonly float[] _breathShare = { 0f, .35f, .75f, 1f, 1f, .85f, 0f };
        /// <summary>
        /// Rest trunk pitch per segment in degrees; TrunkRest applies the same values.
        /// </summary>
        static readonly float[] _restPitch = { 0f, 15f, 16f, 14f, 6f, 2f, -10f, -18f };

        /// <summary>
        /// Display names in bone-index order, one entry for each of the Count indices.
        /// </summary>
        public static readonly string[] Names =
        {
            "root", "pelvis", "spine", "chest", "neck", "head", "jaw",
            "ear L", "ear L 2", "ear R", "ear R 2",
            "trunk 1", "trunk 2", "trunk 3", "trunk 4", "trunk 5", "trunk 6", "trunk 7", "trunk 8",
            "tusk L", "tusk R",
            "blade L", "humerus L", "forearm L", "forefoot L",
            "blade R", "humerus R", "forearm R", "forefoot R",
            "femur L", "tibia L", "hind foot L",
            "femur R", "tibia R", "hind foot R",
            "tail 1", "tail 2", "tail 3", "tail 4",
            "lid L", "lid R",
            "spine 1", "spine 2", "spine 4", "spine 5", "neck mid",
        };
    }
}
