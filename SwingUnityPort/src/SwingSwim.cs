/*
 * Drives the player's time in the water from one persistent component that is built after the
 * scene loads. FixedUpdate looks up the water surface under the rigidbody and decides entry and
 * exit with a hysteresis band. Swim then sets the velocity from the stick, the camera's aim,
 * buoyancy, the powered torpedo or thrust steered through Nose, and climb-outs onto land or a
 * ladder. Update measures the head and chest against the surface, runs the breath clock and
 * drowning, and advances the stroke, kick, tread and bank blends that the static SwimHand,
 * SwimFoot, SwimElbow and SwimKnee functions hand to the body rig. The two loops share state
 * through the instance fields, and static properties expose it to other systems through the single
 * instance _it. Bubbles, shock arcs, the heartbeat, the vignette and the tips are all built lazily
 * on the same object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    // Swimming: entering and leaving the water, breath and drowning, the powers' swim, and the
    // swim pose the body rig reads. Attached once at boot (Boot). The pose is driven from Update.

    /// <summary>Swimming, breath and the swim pose.</summary>
    [DefaultExecutionOrder(-60)]
    public sealed class SwingSwim : MonoBehaviour
    {
        /// <summary>Scene units to metres.</summary>
        private const float U = 6.76f;
        /// <summary>Seconds of breath without a suit.</summary>
        public const float NoSuitBreath = 15f;
        /// <summary>Seconds of breath with a suit.</summary>
        public const float SuitBreath = 30f;
        /// <summary>How long he lasts treading water with no suit before the shark comes.</summary>
        public const float NoSuitPaddle = 4f;
        /// <summary>How far a shot reaches past him under the water.</summary>
        public const float WebUnderReach = 9f;
        /// <summary>
        /// RoundSpent only counts a shot once it has travelled this far under the water past the
        /// point where it entered. CamUnderDistanceAt also uses it as the most extra distance the
        /// underwater camera pulls back at a steep pitch.
        /// </summary>
        public const float RoundWetReach = 1.8f;

        /// <summary>How much of the body sits under the surface.</summary>
        private const float Float = 1.25f;
        /// <summary>
        /// Swim lerps the riding depth from Float toward this value as PitchDeg falls from
        /// AimPitchMax to zero, so a level body rides higher than an upright one. Stroke also parks
        /// the stroke counter at this value whenever the stroke blend is off.
        /// </summary>
        private const float FloatProne = 0.8f;
        /// <summary>Water this deep takes the hero in.</summary>
        private const float EnterDepth = 0.35f;
        /// <summary>Once swimming, he keeps swimming down to this depth.</summary>
        private const float LeaveDepth = -0.15f;
        private const float MaxDepth = 15f;

        /// <summary>Seconds to refill the breath from empty.</summary>
        private const float RefillSeconds = 2f;
        /// <summary>Under this many seconds the breath reads as danger.</summary>
        private const float WarnAt = 6f;
        /// <summary>Seconds between the hurts that follow running dry.</summary>
        private const float DrownStep = 1f;
        /// <summary>The hurts before he drowns.</summary>
        private const int DrownHurts = 3;

        /// <summary>Forward speed on the surface with no power held.</summary>
        private const float PaceSurface = 2.4f;
        /// <summary>Forward speed with the suit worn.</summary>
        private const float PaceSuit = 3.4f;
        /// <summary>SPEED's swim.</summary>
        private const float PaceSpeed = 5f;
        /// <summary>SPEED holding its power: the torpedo.</summary>
        private const float PaceTorpedo = 16f;
        /// <summary>FLIGHT's swim.</summary>
        private const float PaceFlight = 5f;
        /// <summary>FLIGHT's thrust under the water.</summary>
        private const float PaceThrust = 11f;

        /// <summary>
        /// Drag is the base settling rate toward the wanted velocity. DragQuad adds to it per unit
        /// of gap, so a gap of 4 settles at 2.6 + 3.6 = 6.2 per second.
        /// </summary>
        private const float Drag = 2.6f;
        private const float DragQuad = 0.9f;
        /// <summary>Seconds between shock casts.</summary>
        private const float ShockEvery = 0.32f;
        /// <summary>
        /// The longest shock arc, and the radius within which opponents are struck. Arcs are drawn
        /// at random lengths from 2.5 up to this value.
        /// </summary>
        private const float ShockReach = 7f;
        /// <summary>
        /// The rate at which a moving, unpowered swimmer closes on the wanted velocity. Swim adds
        /// 0.15 to it per unit of gap.
        /// </summary>
        private const float Accel = 2.1f;
        /// <summary>
        /// The settling rate for an idle swimmer is Glide plus GlideQuad times the current speed,
        /// so a fast coast dies quicker than a slow one. At speed 5 the rate is 0.75 + 0.6 = 1.35
        /// per second.
        /// </summary>
        private const float Glide = 0.75f;
        private const float GlideQuad = 0.12f;
        /// <summary>
        /// The plunge's quadratic braking factor when SwingDive supplies none. It also scales the
        /// exponential Drag term during the plunge.
        /// </summary>
        private const float PlungeC = 0.3f;
        /// <summary>A stroke's length.</summary>
        private const float StrokeSeconds = 1.3f;
        /// <summary>FLIGHT's thrust with the boost.</summary>
        private const float PaceSuperThrust = 24f;
        /// <summary>SPEED's torpedo with the boost.</summary>
        private const float PaceHardTorpedo = 27f;
        /// <summary>The steering bank, degrees.</summary>
        private const float SteerBank = 62f;
        /// <summary>
        /// The easing rates of the stick bank in Nose. BankIn applies while the bank grows in the
        /// same direction, and BankOut applies when it shrinks or reverses.
        /// </summary>
        private const float BankIn = 12f;
        private const float BankOut = 15f;
        /// <summary>
        /// The powered turn rate is WaterGrip × tan(bank) divided by speed raised to GripPow, with
        /// the speed floored at SteerRef (see TurnDiv).
        /// </summary>
        private const float WaterGrip = 5.06f;
        private const float GripPow = 0.57f;
        private const float SteerRef = 8f;
        /// <summary>
        /// The cap on the powered turn rate, in degrees per second.
        /// </summary>
        private const float SteerMaxTurn = 150f;
        /// <summary>
        /// The rate at which the powered velocity rotates toward the nose. The speed is kept while
        /// it turns.
        /// </summary>
        private const float PathGrip = 10f;
        /// <summary>
        /// Swim never lets the sea bed fall lower than this many units below the fixed base height,
        /// unless DeepHere supplies a deeper value.
        /// </summary>
        private const float DeepLine = 18.8f;
        /// <summary>
        /// The speed while backing, that is, swimming backwards without turning around.
        /// </summary>
        private const float BackPace = 1.3f;
        private const float NoseMaxPitch = 89f;
        /// <summary>
        /// The gain with which the powered nose's yaw chases the camera's yaw when the stick is
        /// centred, in degrees per second per degree of difference.
        /// </summary>
        private const float AimYawK = 5f;
        /// <summary>
        /// The fastest the powered nose's pitch follows the camera, in degrees per second. It is
        /// also the top of the pitch range that sets the riding depth.
        /// </summary>
        private const float AimPitchMax = 90f;
        /// <summary>The stick's dead band for the bank.</summary>
        private const float SteerDead = 0.12f;
        /// <summary>
        /// The rate and cap, in degrees per second, for turning an unpowered swimmer's horizontal
        /// velocity toward the wanted direction.
        /// </summary>
        private const float SwimGrip = 4.5f;
        private const float SwimTurnMax = 220f;

        /// <summary>
        /// The base distance of the underwater camera; CamUnderDistanceAt widens it with pitch.
        /// </summary>
        public const float CamUnderDistance = 3.4f;
        public const float CamUnderHeight = 0.35f;

        /// <summary>
        /// PlayerPrefs keys that count how many times the suit tip and the set tip have been shown.
        /// </summary>
        private const string TipSuitKey = "swing.swim.tipPower";
        private const string TipSetKey = "swing.swim.tipSet";
        // Until he has been taught, the tips show; once known, they stay silent.
        private const string SuitKnownKey = "swing.swim.powerKnown";
        /// <summary>
        /// Set to 1 once the player has shown that a breathing set works: head under water right
        /// after the clock was running.
        /// </summary>
        private const string SetKnownKey = "swing.swim.setKnown";
        // How many times each tip shows.
        private const int TipTimes = 2;
        /// <summary>
        /// Seconds a suit tip or set tip stays on screen unless its condition lapses first.
        /// </summary>
        private const float TipFor = 4.5f;
        /// <summary>
        /// The PlayerPrefs count and known-flag keys for the powered steering tip, which is shown
        /// up to SteerTipTimes entries for SteerTipFor seconds each.
        /// </summary>
        private const string TipSteerKey = "swing.swim.tipSteer";
        private const string SteerKnownKey = "swing.swim.steerKnown";
        private const int SteerTipTimes = 3;
        private const float SteerTipFor = 6f;

        /// <summary>
        /// The single live instance, set in Awake and cleared in OnDestroy. Every static accessor
        /// that reaches instance state checks it for null first.
        /// </summary>
        private static SwingSwim _it;

        /// <summary>The water depth under a point, supplied by the feature that owns the sea bed. Null elsewhere.</summary>
        public static Func<Vector3, float> DeepHere;

        /// <summary>The direction the swim is led along. Zero when nothing leads him.</summary>
        public static Vector3 Led;

        /// <summary>
        /// Cached from the player's motor by Resolve. They are dropped together when the motor is
        /// lost, so they are looked up again on the new player.
        /// </summary>
        private SwingPlayerMotor _motor;
        private Rigidbody _rb;
        private SwingInput _input;
        private SwingProceduralRig _body;
        /// <summary>
        /// True while swimming. FixedUpdate sets it, and ClimbOut and OutOfTheWell clear it.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Set each frame in Update: _wet when the chest is below the surface, _headUnder when the
        /// head is 0.15 below it.
        /// </summary>
        private bool _wet;
        private bool _headUnder;
        /// <summary>
        /// True while breath is draining: head under, alive and not breathing.
        /// </summary>
        private bool _clock;
        private bool _drowning;
        /// <summary>
        /// The FreeNow result from the last physics step. Keeps reads it for a swimmer with no suit
        /// who is not yet paddling.
        /// </summary>
        private bool _free;
        /// <summary>
        /// Seconds the head has spent under water while the clock ran. It is reset only once the
        /// head is out.
        /// </summary>
        private float _underFor;
        private float _drownT;
        private int _hurts;
        /// <summary>
        /// The body's facing yaw in degrees, smoothed toward a target and pushed to the motor each
        /// step.
        /// </summary>
        private float _yaw;
        private float _enteredAt;
        /// <summary>
        /// _paddle arms once per dry spell without a suit. _paddleUntil is when Keeps stops holding
        /// him up.
        /// </summary>
        private bool _paddle;
        private float _paddleUntil;
        /// <summary>
        /// Seconds spent away from the water. After one second the paddle re-arms.
        /// </summary>
        private float _dryFor;
        private bool _torpedo;
        private bool _thrust;
        private bool _torpedoWas;
        /// <summary>
        /// Set when a suit enters the sea faster than 9. _plungeFrom is the entry speed, kept for
        /// the log.
        /// </summary>
        private bool _plunge;
        private float _plungeFrom;
        /// <summary>
        /// A running counter whose fractional part is the stroke phase.
        /// </summary>
        private float _stroke;
        private float _strokeK;
        private float _wishK;
        /// <summary>
        /// Reserved blend fields that no method in this class reads or writes.
        /// </summary>
        private float _streamK;
        private float _treadK;
        private float _exhaleAt;
        private float _groanAt;
        /// <summary>
        /// Time stamps that rate-limit the shock, the fire bubbles and the hiss, the heartbeat, and
        /// the gasping bubbles.
        /// </summary>
        private float _shockReady;
        private float _fizzleAt;
        private float _hissAt;
        private float _beatAt;
        /// <summary>
        /// The vignette's opacity, 0 to 1, drawn in OnGUI. _beatPulse jumps to 1 on each heartbeat
        /// and decays over 0.3 s.
        /// </summary>
        private float _vignette;
        private float _beatPulse;
        private float _mouthAt;
        private SwingAsk _tipAsk;
        /// <summary>
        /// Each tip is tried once per spell. These flags re-arm when their condition lapses.
        /// </summary>
        private bool _tipSuitTried;
        private bool _tipSetTried;
        /// <summary>
        /// The clock state from the previous frame, used to notice the moment a set starts
        /// breathing.
        /// </summary>
        private bool _clockWas;
        /// <summary>
        /// The powered nose's heading in degrees. Nose steers it, and the unpowered path keeps it
        /// on the velocity so the power starts along the current heading.
        /// </summary>
        private float _noseYaw;
        private float _nosePitch;
        /// <summary>
        /// The stick-driven bank in degrees, eased toward the stick. _bankWant is the bank the pose
        /// should reach, and _bankVel is the SmoothDamp velocity.
        /// </summary>
        private float _bankStick;
        private float _bankWant;
        private float _bankVel;
        /// <summary>
        /// The yaw rate in degrees per second that CarryLens adds to the camera. It is non-zero
        /// only while the stick steers the powered swim.
        /// </summary>
        private float _lensRate;
        private float _yawVel;
        private bool _boost;
        private bool _boostWas;
        private bool _backing;
        /// <summary>
        /// The float toggle. _floatPress holds the last seen press count, so a change in the count
        /// flips the toggle.
        /// </summary>
        private bool _floating;
        private int _floatPress;
        private SwingCameraRig _lens;
        /// <summary>
        /// The ocean cached for every instance. _oceanAt starts far in the past, so the first Sea
        /// call searches at once.
        /// </summary>
        private static SwingOcean _ocean;
        private static float _oceanAt = -99f;
        /// <summary>
        /// The kick cycle counter, which wraps at 3; one unit is one full kick.
        /// </summary>
        private float _flutter;
        private SwingProceduralRig _kickRig;
        private AudioSource _far;
        private bool _soundsOn;
        /// <summary>
        /// The shock visuals, built together by BuildArcs. Each arc has its own random direction
        /// and length.
        /// </summary>
        private LineRenderer[] _arcs;
        private Vector3[] _arcDir;
        private float[] _arcLen;
        private Light _flash;
        private Material _arcMat;
        private AudioSource _heart;
        private static AudioClip _beatClip;
        private static Texture2D _vig;
        /// <summary>
        /// Set during a powered swim once the player has banked past 30° and has boosted. Both must
        /// be true before the steering tip is marked known.
        /// </summary>
        private bool _steerUsed;
        private bool _boostUsed;
        private ParticleSystem _bubbles;
        private static Mesh _bubbleMesh;

        /// <summary>
        /// Breath in seconds, starting full for a swimmer with no suit.
        /// </summary>
        private float _breath = NoSuitBreath;
        /// <summary>
        /// Time until which entering the water is blocked after a hop or a climb-out.
        /// </summary>
        private float _hopUntil = -1f;
        /// <summary>
        /// The last whole second shown on the meter, so the label string is rebuilt only when the
        /// second changes.
        /// </summary>
        private int _shownSecs = -1;
        private string _breathS = "";
        private float _tipUntil = -1f;
        /// <summary>
        /// When the last shock lit. Starting well in the past keeps the arcs dark until the first
        /// shock.
        /// </summary>
        private float _shockLit = -9f;
        /// <summary>
        /// _steerTipFrom is when the steering tip started. _steerTipVisit is the entry time it was
        /// last considered for, so it is tried once per entry.
        /// </summary>
        private float _steerTipFrom = -1f;
        private float _steerTipVisit = -1f;
        /// <summary>
        /// The cached steering-known preference; -1 means it has not been read yet.
        /// </summary>
        private int _steerKnown = -1;

        /// <summary>
        /// A scratch buffer of nine points reused for every arc, so the vertex count of each line
        /// matches its length.
        /// </summary>
        private static readonly Vector3[] _pts = new Vector3[9];
        /// <summary>
        /// The prompts the tips show. The steer set pairs turning, aiming and boost, and the float
        /// set lists sink, rise and resume.
        /// </summary>
        private static readonly SwingAsk SuitAsk = SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK A POWER TO SWIM", -1f);
        private static readonly SwingAsk SetAsk = SwingAsk.Hold(SwingBtn.LB, "TAB", "ANY POWER KEEPS YOU DOWN HERE", -1f);
        private static readonly SwingAsk[] SteerAsks = { SteerTurn(), SteerPitch(), SwingAsk.Hold(SwingBtn.A, "SPACE", "BOOST", -1f) };
        private static readonly SwingAsk[] FloatAsks =
        {
            SwingAsk.Hold(SwingBtn.B, "C", "SINK", -1f),
            SwingAsk.Hold(SwingBtn.X, "X", "RISE", -1f),
            SwingAsk.Press(SwingBtn.LS, "SHIFT", "RESUME SWIMMING")
        };

        /// <summary>The kick's rate scale.</summary>
        public static float KickRate = 1f;

        /// <summary>The kick's size scale.</summary>
        public static float KickSize = 1f;

        // The fast kick's rate and leg lengths.
        private const float KickHz = 5.4f;
        /// <summary>
        /// Thigh and shin lengths for the two-segment fast-kick leg in FastFoot.
        /// </summary>
        private const float KickThigh = 3.84f;
        private const float KickShin = 3.3f;

        /// <summary>The camera's distance under the water for a given pitch.</summary>
        public static float CamUnderDistanceAt(float pitchDeg)
        {
            // Up to 25° of pitch the distance stays at CamUnderDistance, and it widens linearly to
            // the full extra reach at 65°. At 45° it is 3.4 + 1.8 × 0.5 = 4.3.
            return CamUnderDistance + RoundWetReach * Mathf.Clamp01((Mathf.Abs(pitchDeg) - 25f) / 40f);
        }

        /// <summary>Whether the float toggle is available.</summary>
        public static bool FloatControl =>
            Holding && Suit && !SwingPlayerDamage.Dead && !SwingApexGiant.SwimsLevel && Led.sqrMagnitude < 0.0001f;

        /// <summary>True while he floats in place.</summary>
        public static bool Floating => FloatControl && _it._floating;

        /// <summary>True while swimming.</summary>
        public static bool Holding => _it != null && _it._holding;

        /// <summary>True while the chest is under the water.</summary>
        public static bool Wet => _it != null && _it._wet;

        /// <summary>True while the head is under the water.</summary>
        public static bool HeadUnder => _it != null && _it._headUnder;

        /// <summary>The turn the towed-flight engine sets: he faces the given yaw at once.</summary>
        public static void Face(float yaw)
        {
            // The yaw velocity is zeroed so the SmoothDampAngle in Swim does not carry the old
            // spin past the new heading. The nose is set too, so a powered swim starts facing the
            // new yaw.
            if (_it == null) return;
            _it._yaw = yaw;
            _it._yawVel = 0f;
            _it._noseYaw = yaw;
            if (_it._motor != null) _it._motor.FaceYaw(yaw);
        }

        /// <summary>The fast kick's blend.</summary>
        public static float FastKick { get; private set; }

        /// <summary>The kick the body's toes draw from.</summary>
        public static float KickHold => StrokeBlend * Streamline * FastKick;

        /// <summary>The kick's angle for one foot: the feet work in opposite phase.</summary>
        private static float KickAngle(float side)
        {
            float flutter = _it != null ? _it._flutter : 0f;
            // One flutter unit is a full cycle. The left foot is offset by half a cycle so the
            // feet alternate.
            return flutter * 6.2832f + (side > 0f ? 0f : Mathf.PI);
        }

        /// <summary>The fast kick's foot position.</summary>
        private static Vector3 FastFoot(float side)
        {
            // The foot is placed by a two-segment leg: the thigh hangs at the pitch angle and the
            // shin at the knee angle, and the two vectors are summed into the down and forward
            // offsets.
            float beat = KickAngle(side);
            float size = Mathf.Clamp(KickSize, 0f, 2f);
            // lift peaks an eighth of a cycle before the beat's top. Squaring it sharpens the
            // peak, so the knee bends hardest on a short part of the beat.
            float lift = 0.5f + 0.5f * Mathf.Cos(beat + 0.7854f);
            lift *= lift;
            // The thigh swings around 4°, with up to 11° times the size each way. The size is
            // clamped to 0..2, so the swing never exceeds 22° each way.
            float pitch = (4f + 11f * size * Mathf.Sin(beat)) * Mathf.Deg2Rad;
            float knee = pitch - (16f + 24f * size * lift) * Mathf.Deg2Rad; // the bend counters the thrust
            float dz = -KickThigh * Mathf.Cos(pitch) - KickShin * Mathf.Cos(knee);
            float fwd = KickThigh * Mathf.Sin(pitch) + KickShin * Mathf.Sin(knee);
            // A sideways wobble with a period of 3 flutter units. That matches the counter's wrap
            // at 3, so the wobble never jumps.
            float flutter = _it != null ? 0.15f * Mathf.Sin(_it._flutter * 2.0944f) : 0f;
            // The foot is drawn toward the middle by 0.25, plus up to 0.1 more at the top of the
            // lift.
            return new Vector3(side * (-0.25f - 0.1f * lift) + flutter, dz, fwd);
        }

        /// <summary>The toes' roll, blended in by the kick's hold.</summary>
        public static float Toes(float side, float pitch)
        {
            float hold = KickHold;
            // With no kick hold the toes keep the pitch they were given, so the body rig's own
            // pose passes through untouched.
            if (hold <= 0.001f) return pitch;
            float rolled = 1.1f + 0.34f * Mathf.Clamp(KickSize, 0f, 2f) * Mathf.Cos(KickAngle(side) - 0.6f);
            return Mathf.Lerp(pitch, rolled, hold);
        }

        /// <summary>Bubbles at each foot's kick crest.</summary>
        private void KickBubbles(float before, float speed)
        {
            // Crest bubbles need a strong fast kick and the head under water.
            if (FastKick < 0.3f || !_headUnder || _rb == null) return;
            float beatB = Mathf.Repeat(before, 1f);
            float beatA = Mathf.Repeat(_flutter, 1f);
            // A crest is a frame in which the beat's fraction crossed 0.25 or 0.75. The ankle is
            // chosen by which of the two was crossed.
            bool crestB = beatB < 0.25f && beatA >= 0.25f;
            bool crestA = beatB < 0.75f && beatA >= 0.75f;
            if (!crestB && !crestA) return;
            if (_kickRig == null) _kickRig = _rb.GetComponentInChildren<SwingProceduralRig>();
            if (_kickRig == null) return;
            // Two to five bubbles per crest, depending on the fast kick's strength, with a life
            // that shortens with speed.
            Bubbles(_kickRig.GetAnkleWorld(crestA), Mathf.RoundToInt(2f + 3f * FastKick), 0.14f, BoostLife(speed));
        }

        /// <summary>Treading water's blend.</summary>
        public static float Tread { get; private set; }

        /// <summary>
        /// Advances the stroke and the flutter and their blends. Run once a frame, before the limbs read them.
        /// </summary>
        private void Stroke(float dt)
        {
            // The stroke runs only with the suit, while swimming, alive, and with the chest or
            // head under water.
            bool on = _holding && Suit && !SwingPlayerDamage.Dead && (_headUnder || _wet);
            // StrokeBlend reaches full in 0.35 s and WaterLimbs in 0.4 s. Both fall back at the
            // same rates.
            StrokeBlend = Mathf.MoveTowards(StrokeBlend, on ? 1f : 0f, dt / 0.35f);
            WaterLimbs = Mathf.MoveTowards(WaterLimbs, on ? 1f : 0f, dt / 0.4f);
            // With the blend off, the stroke counter is parked so the next stroke resumes from a
            // fixed phase.
            if (StrokeBlend <= 0f) { _stroke = FloatProne; return; }

            float sp = _rb != null ? _rb.linearVelocity.magnitude : 0f;
            bool flutter = _torpedo || _thrust || _plunge;
            Streamline = Mathf.MoveTowards(Streamline, flutter ? 1f : 0f, dt / 0.25f);
            // Treading needs no power and almost no stick input, with the head under water and
            // either slow (below 0.7) or backing.
            Tread = Mathf.MoveTowards(Tread, !flutter && _wishK < 0.05f && (sp < 0.7f || _backing) && _headUnder ? 1f : 0f, dt / 0.7f);
            // The fast kick fades in between speeds 12.1 and 19.2 under power. At 15.65 it aims
            // for Smooth01(0.5) = 0.5.
            float fastTo = flutter && _headUnder ? Smooth01((sp - 12.1f) / (19.2f - 12.1f)) : 0f;
            FastKick = Mathf.MoveTowards(FastKick, fastTo, dt / 0.25f);
            float beatPrev = _flutter;
            // Kick cycles per second are 2.2 plain, 3.2 with the torpedo and 4.2 with the boost.
            // They blend toward KickHz scaled by the clamped KickRate as FastKick rises. The
            // counter wraps at 3.
            _flutter = Mathf.Repeat(_flutter + dt * Mathf.Lerp(_boost ? 4.2f : _torpedo ? 3.2f : 2.2f, KickHz * Mathf.Clamp(KickRate, 0.25f, 2f), FastKick), 3f);
            KickBubbles(beatPrev, sp);

            // The stroke only advances while the player wants to move; otherwise it is carried to the next catch.
            float before = Mathf.Repeat(_stroke, 1f);
            // At full stick a stroke takes StrokeSeconds (1.3 s), and at a light touch it runs at
            // 0.6 of that rate, taking about 2.2 s. Without input the stroke runs 1.2 times
            // faster, but only up to phase 0.72.
            if (_wishK > 0.05f && !flutter) _stroke += dt / StrokeSeconds * Mathf.Lerp(0.6f, 1f, _wishK);
            else if (before < 0.72f) _stroke += dt / StrokeSeconds * 1.2f;
            float phase = before;
            StrokePhase = Mathf.Repeat(_stroke, 1f);

            // LimbLoose goes from 0.72 when idle toward 0.55 at full wish, tightening by up to
            // 0.38 at the push and recovery peaks. It goes fully loose at 1 when treading and
            // nearly rigid at 0.04 in streamline. Finally it hands over to the dive's own
            // looseness by its under-water blend.
            float pushBump = Bump(StrokePhase, 0.27f, 0.10f);
            float recovBump = Bump(StrokePhase, 0.56f, 0.07f);
            LimbLoose = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(0.72f, 0.55f - 0.38f * Mathf.Max(pushBump, recovBump), _wishK), 1f, Tread), 0.04f, Streamline), SwingDive.LimbLoose, SwingDive.UnderBlend);
            // The phase wrapping below last frame's value marks the start of a new stroke, which
            // gets a rush sound.
            if (StrokePhase < phase && _wishK > 0.05f && _headUnder && _rb != null)
                SwingSfx.Sea("fish_rush", _rb.position + Vector3.up, 0.14f, 6.0f);
        }

        /// <summary>How long a burst's bubbles last at a speed.</summary>
        private static float BoostLife(float speed)
        {
            // Bubble life falls as speed rises: 2.2 / 20 = 0.11 s at speed 20. It is capped at
            // 0.25 s below about 8.8.
            return Mathf.Min(0.25f, 2.2f / Mathf.Max(1f, speed));
        }

        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // The standard smoothstep: zero slope at 0 and 1, and 0.5 at 0.5.
            return x * x * (3f - 2f * x);
        }

        private static float Bump(float x, float c, float w)
        {
            float d = (x - c) / w;
            // A Gaussian centred at c. It is 1 at the centre and about 0.37 one width away.
            return Mathf.Exp(-d * d);
        }
        private static float StrokeSurge(float ph)
        {
            // A speed multiplier of 0.82 between peaks, rising to about 1.12 at phase 0.18, as the
            // hands sweep out, and about 1.14 at phase 0.64, as the feet snap back from their
            // down-and-out sweep.
            return 0.82f + 0.3f * Bump(ph, 0.18f, 0.13f) + 0.32f * Bump(ph, 0.64f, 0.08f);
        }

        /// <summary>
        /// One hand's position through the stroke (side = +1 for the right). <paramref name="shoulder"/> is
        /// the shoulder's socket; <paramref name="flight"/> is the hand's pose when not swimming.
        /// </summary>
        public static Vector3 SwimHand(float side, Vector3 shoulder, Vector3 flight)
        {
            // Without a stroke blend the body rig's pose is returned unchanged, so nothing here
            // moves the arms out of the water.
            if (StrokeBlend <= 0.001f) return flight;
            float x = StrokePhase;
            // Four shoulder-relative keyframes: braced overhead, swept out, finished low and
            // forward, and drawn back. The hand holds the brace from phase 0.66 until the next
            // stroke starts.
            Vector3 brace = new Vector3(side * 0.5f, 5f, 0.5f);
            Vector3 out_ = new Vector3(side * 2.9f, 3f, 1.3f);
            Vector3 finish = new Vector3(side * 1.5f, 0.7f, 2.6f);
            Vector3 back = new Vector3(side * 0.45f, 1.5f, 2f);

            Vector3 ideal;
            // Each segment is smoothstepped. For example, at phase 0.27 the hand is exactly
            // halfway from out to finish.
            if (x < 0.18f) ideal = Vector3.Lerp(brace, out_, Smooth01(x / 0.18f));
            else if (x < 0.36f) ideal = Vector3.Lerp(out_, finish, Smooth01((x - 0.18f) / 0.18f));
            else if (x < 0.48f) ideal = Vector3.Lerp(finish, back, Smooth01((x - 0.36f) / 0.12f));
            else if (x < 0.66f) ideal = Vector3.Lerp(back, brace, Smooth01((x - 0.48f) / 0.18f));
            else ideal = brace;

            // The streamline pose holds the hands overhead. Treading then overrides both with
            // small opposite circles at 3.1 radians per second.
            ideal = Vector3.Lerp(ideal, new Vector3(side * 0.4f, 5.1f, 0.45f), Streamline);
            float kFa = Time.time * 3.1f + (side > 0 ? 0f : Mathf.PI);
            ideal = Vector3.Lerp(ideal, new Vector3(side * (1.6f + 0.45f * Mathf.Sin(kFa)), -1.3f, 2.6f + 0.25f * Mathf.Cos(kFa)), Tread);
            // The result is the shoulder plus the offset, blended from the rig's own hand pose by
            // the stroke blend.
            return Vector3.Lerp(flight, shoulder + ideal, StrokeBlend);
        }

        /// <summary>The elbow's direction through the stroke.</summary>
        public static Vector3 SwimElbow(float side, Vector3 flight)
        {
            if (StrokeBlend <= 0.001f) return flight;
            // The elbow points out and back around the push at phase 0.3. The streamline
            // suppresses this, since the arms stay overhead.
            float push = Bump(StrokePhase, 0.3f, 0.14f) * (1f - Streamline);
            Vector3 ideal = Vector3.Slerp(flight, new Vector3(side * 0.85f, 0.1f, -0.5f).normalized, push);
            ideal = Vector3.Slerp(ideal, new Vector3(side * 0.7f, -0.3f, -0.6f).normalized, Tread);
            // All three Slerps work on unit directions, and the result is renormalised for the
            // rig.
            return Vector3.Slerp(flight, ideal, StrokeBlend).normalized;
        }

        /// <summary>One foot's position through the stroke.</summary>
        public static Vector3 SwimFoot(float side, Vector3 hip, Vector3 flight)
        {
            // The foot pose needs the instance's flutter counter, so it passes the rig's pose
            // through when no instance exists.
            if (StrokeBlend <= 0.001f || _it == null) return flight;
            float phase = StrokePhase;
            Vector3 tucked = new Vector3(side * 0.25f, -6.45f, -0.3f);
            Vector3 forwardM = new Vector3(side * 1.5f, -3.7f, -2.3f);
            Vector3 downM = new Vector3(side * 2.4f, -5.6f, -0.9f);

            Vector3 ideal;
            // The feet stay tucked through the arm pull. They draw forward from 0.36 to 0.52,
            // sweep down and out until 0.60, and snap back to tucked by 0.72.
            if (phase < 0.36f) ideal = tucked;
            else if (phase < 0.52f) ideal = Vector3.Lerp(tucked, forwardM, Smooth01((phase - 0.36f) / 0.16f));
            else if (phase < 0.60f) ideal = Vector3.Lerp(forwardM, downM, Smooth01((phase - 0.52f) / 0.08f));
            else if (phase < 0.72f) ideal = Vector3.Lerp(downM, tucked, Smooth01((phase - 0.60f) / 0.12f));
            else ideal = tucked;
            // The streamline flutter moves each foot forward and back by 1.1, with the feet in
            // opposite phase.
            float fs = Mathf.Sin(_it._flutter * 6.2832f + (side > 0 ? 0f : Mathf.PI));
            ideal = Vector3.Lerp(ideal, new Vector3(side * 0.25f, -6.3f, -0.3f + 1.1f * fs), Streamline);
            // The fast kick is laid over the streamline flutter by the product of the two blends,
            // so it shows only when both are up.
            if (Streamline * FastKick > 0.001f) ideal = Vector3.Lerp(ideal, FastFoot(side), Streamline * FastKick);
            // Treading circles the feet at PaceSurface radians per second, offset between the feet
            // by half a turn.
            float kF = Time.time * PaceSurface + (side > 0 ? 0f : Mathf.PI);
            ideal = Vector3.Lerp(ideal, new Vector3(side * (0.55f + 0.25f * Mathf.Cos(kF)), -5.5f, 0.5f + 0.7f * Mathf.Sin(kF)), Tread);
            return Vector3.Lerp(flight, hip + ideal, StrokeBlend);
        }

        /// <summary>The knee's direction through the stroke.</summary>
        public static Vector3 SwimKnee(float side, Vector3 flight)
        {
            if (StrokeBlend <= 0.001f) return flight;
            // The knees turn out around phase 0.52, the start of the leg recovery. In streamline
            // they stay straight.
            float recov = Bump(StrokePhase, 0.52f, 0.10f) * (1f - Streamline);
            Vector3 ideal = Vector3.Slerp(flight, new Vector3(side * 0.75f, 0f, 0.65f).normalized, recov);
            ideal = Vector3.Slerp(ideal, new Vector3(side * 0.5f, 0f, 0.85f).normalized, Tread);
            return Vector3.Slerp(flight, ideal, StrokeBlend).normalized;
        }

        /// <summary>Breath left, seconds.</summary>
        public static float BreathLeft => _it ? _it._breath : NoSuitBreath;

        /// <summary>Whether he wears the suit: a power is picked.</summary>
        public static bool Suit => SwingAbilityWheel.SuperSpeedActive ||
                                   (SwingAbilityWheel.HasSelection && SwingAbilityWheel.Current.name != "GUNNER");
        /// <summary>
        /// While the story has not locked the powers, this is true. Once it has, at least one of
        /// the named powers must be owned.
        /// </summary>
        private static bool HasAnyPower
        {
            get
            {
                if (!SwingAbilityWheel.StoryLocked) return true;
                string[] names = { "SWING", "SPEED", "FLIGHT", "ELECTRIC", "FIRE" };
                foreach (string n in names) if (SwingAbilityWheel.StoryHas(n)) return true;
                return false;
            }
        }

        /// <summary>Any set but NONE breathes under the water.</summary>
        public static bool SetBreathes =>
            SwingAbilityWheel.SuperSpeedActive || SwingAbilityWheel.Current.name != "NONE";

        /// <summary>The suit and a set keep him down forever.</summary>
        public static bool Breathes => Suit && SetBreathes;

        /// <summary>The breath the meter fills against. Infinite when he breathes.</summary>
        public static float BreathMax => Breathes ? float.PositiveInfinity : (Suit ? SuitBreath : NoSuitBreath);

        /// <summary>True while the breath clock is running.</summary>
        public static bool ClockRunning => _it != null && _it._clock;

        /// <summary>True while he's out of breath.</summary>
        public static bool Drowning => _it != null && _it._drowning;

        /// <summary>0 out of the water, 1 swimming: the blend toward the swim pose.</summary>
        public static float PoseBlend { get; private set; }

        /// <summary>The body's swim pitch, degrees.</summary>
        public static float PitchDeg { get; private set; }

        /// <summary>The tip being shown, or null.</summary>
        public static string Tip => _it != null && _it._tipUntil > Time.unscaledTime ? _it._tipAsk.verb : null;

        /// <summary>Shock casts this run.</summary>
        public static int Shocks { get; private set; }

        /// <summary>True while the camera's underwater follow should run.</summary>
        public static bool CameraWant => _it != null && _it._holding && _it._headUnder && !SwingPlayerDamage.Dead;

        /// <summary>
        /// The stroke's 0..1 weight on the limbs, moved by Stroke.
        /// </summary>
        public static float StrokeBlend { get; private set; }

        /// <summary>The stroke's phase, <c>0..1</c>.</summary>
        public static float StrokePhase { get; private set; }

        /// <summary>The streamline blend, <c>0..1</c>, while a power drives him.</summary>
        public static float Streamline { get; private set; }

        /// <summary>True while a fast entry's plunge is being braked.</summary>
        public static bool Plunging => _it != null && _it._plunge;

        /// <summary>Fire fizzles this run.</summary>
        public static int Fizzles { get; private set; }

        /// <summary>Shots spent into the water this run.</summary>
        public static int RoundsSpent { get; private set; }

        /// <summary>The ragdoll of the drowned body.</summary>
        public static SwingRigRagdoll DrownedRag { get; private set; }
        /// <summary>
        /// The height under the drowned body, in U-scaled units. It is set once when drowning ends,
        /// at 0.4 below the rigidbody times U.
        /// </summary>
        public static float DrownFloor { get; private set; }

        /// <summary>How far the limb chains read the swim pose.</summary>
        public static float WaterLimbs { get; private set; }

        /// <summary>How loose the limbs hang.</summary>
        public static float LimbLoose { get; private set; }

        /// <summary>The bank's lean, degrees into his turn.</summary>
        public static float BankDeg { get; private set; }

        /// <summary>Whether the boost is held.</summary>
        public static bool Boosting => _it != null && _it._holding && _it._boost;

        /// <summary>Whether a point is in deep water that keeps him.</summary>
        public static bool KeepsDeep(Vector3 p)
        {
            // The hall's water keeps him whether or not he is swimming. Elsewhere it keeps him
            // only while swimming and while a depth supplier exists.
            if (SwingCrocHall.WaterFace(p, out _)) return true;
            if (_it == null || !_it._holding || DeepHere == null) return false;
            float d;
            // A failing supplier is logged and read as shallow, and is left in place. DeepAt, by
            // contrast, removes it.
            try { d = DeepHere(p); } catch (Exception e) { Debug.LogException(e); return false; }
            if (d <= 0f) return false;
            // The point counts as deep while it is above the bed minus a margin of 2. That bed is
            // the open sea's own bed when it is ready, or otherwise the fixed base height minus
            // the supplied depth.
            if (SwingOpenSea.Ready)
                return p.y > SwingOpenSea.BedY(p.x, p.z) - 2f;
            return p.y > -2.0710058f - d - 2f;
        }

        /// <summary>The supplied depth under a point.</summary>
        private static float DeepAt(Vector3 p)
        {
            if (DeepHere == null) return 0f;
            float d;
            // The supplier is dropped after its first exception, so a broken one logs once and the
            // depth reads as zero after that.
            try { d = DeepHere(p); } catch (Exception e) { Debug.LogException(e); DeepHere = null; return 0f; }
            return d;
        }

        /// <summary>
        /// Runs before the first scene loads, so static blends and counters from an earlier play
        /// session start clean.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            PoseBlend = 0f;
            PitchDeg = 0f;
            Shocks = 0;
            Fizzles = 0;
            RoundsSpent = 0;
            DrownedRag = null;
            StrokeBlend = 0f;
            StrokePhase = 0f;
            Streamline = 0f;
            Tread = 0f;
            WaterLimbs = 0f;
            LimbLoose = 0f;
            BankDeg = 0f;
            Led = Vector3.zero;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Makes sure at most one swim component exists per load. The one it creates survives
            // scene changes.
            if (FindFirstObjectByType<SwingSwim>() != null) return;
            var go = new GameObject("~SwingSwim");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingSwim>();
        }

        private void Awake()
        {
            // The newest instance takes over the singleton.
            _it = this;
            // No GUILayout in here.
            useGUILayout = false;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the singleton. The pose and bank are zeroed so the
            // body rig stops leaning into the swim.
            if (_it != this) return;
            _it = null;
            PoseBlend = 0f;
            BankDeg = 0f;
        }

        /// <summary>Finds the player's motor, body and input.</summary>
        private bool Resolve()
        {
            // When the motor is gone, the parts cached from it are dropped too, so a new player's
            // parts are found rather than stale ones kept.
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _rb = null; _input = null; _body = null;
            }
            if (_motor == null) return false;
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            if (_input == null) _input = _motor.input != null ? _motor.input : _motor.GetComponent<SwingInput>();
            if (_body == null) _body = _motor.GetComponentInChildren<SwingProceduralRig>();
            // Only the rigidbody is required. The input and body may stay null, and callers check
            // them where used.
            return _rb != null;
        }

        /// <summary>Whether the sea is there, looked up at most every three seconds.</summary>
        private static bool Sea()
        {
            // While no ocean is found, the scene is searched at most once every three seconds of
            // unscaled time. Once found, the reference is kept until the object is destroyed.
            if (_ocean == null && Time.unscaledTime - _oceanAt > 3f)
            {
                _oceanAt = Time.unscaledTime;
                _ocean = FindFirstObjectByType<SwingOcean>();
            }
            return _ocean != null && _ocean.isActiveAndEnabled;
        }

        /// <summary>
        /// The water surface under a point and whether it's a pond's: the hall's water first, then the park's pond,
        /// the intake, and then the sea.
        /// </summary>
        private static bool WaterAt(Vector3 p, out float y, out bool pond)
        {
            // The pond flag is true for the hall, the park pond and the intake, and false for the
            // sea. Plunges, boat splashes, sea beds, currents and climb-outs all branch on it.
            if (SwingCrocHall.WaterFace(p, out y)) { pond = true; return true; }
            // The park and ocean queries work in coordinates scaled by U, and the pond height
            // comes back divided by U.
            float bx = p.x * U, bz = p.z * U;
            pond = SwingCentralPark.IsInPond(bx, bz);
            if (pond) { y = SwingCentralPark.PondWaterY / U; return true; }
            if (SwingJobPowerSet.IntakeFace(p, out y)) { pond = true; return true; }
            y = 0f;
            // There is no sea in space, when the ocean is missing or disabled, over land, or at
            // dry spots in the story lair.
            if (SwingSpace.InSpace || !Sea() || SwingOcean.IsLand(bx, bz)) return false;
            if (SwingStoryLair.DryAt(p)) return false;
            // The moon pool and the lair lock have their own surfaces, which take over from the
            // sea height but are still reported as sea.
            if (SwingSubMoonPool.Face(p, out y)) return true;
            if (SwingLairLock.Face(p, out y)) return true;
            // The open sea's surface is a fixed base height plus the ocean's wave height at that
            // point.
            y = -2.0710058f + SwingOcean.HeightAt(p.x, p.z);
            return true;
        }

        /// <summary>The water surface under a point, for other systems.</summary>
        public static bool SurfaceAt(Vector3 p, out float top, out bool own) { return WaterAt(p, out top, out own); }

        /// <summary>No vehicle, editor or hold owns his body this frame.</summary>
        private bool FreeNow()
        {
            // Assumes the rigidbody has already been resolved. A kinematic body means some other
            // system is placing him this frame.
            return !SwingShark.Holding && !SwingDriver.Active && !SwingBoats.AtHelm &&
                   !SwingBoats.Aboard && !SwingAircraft.Piloting &&
                   !SwingParachute.Holding && !SwingWaterRun.Holding &&
                   !SwingSpace.InSpace && !SwingCharacterEditor.Active &&
                   !_rb.isKinematic;
        }

        /// <summary>Whether the water keeps him up at a point.</summary>
        public static bool Keeps(Vector3 p)
        {
            // The rules apply in order: a dry lair spot, being dead, or wearing the suit always
            // keeps him. Without a suit and before paddling starts, he is kept only while free.
            // Once paddling, he is kept only until the paddle runs out.
            if (SwingStoryLair.DryAt(p)) return true;
            if (_it == null) return false;
            if (SwingPlayerDamage.Dead) return true;
            if (Suit) return true;
            if (!_it._paddle) return _it._free;
            return Time.time < _it._paddleUntil;
        }

        /// <summary>A bite: a burst of bubbles, and a suit that doesn't breathe loses breath.</summary>
        public static void Bitten(float seconds)
        {
            // Bubbles come from the head bone, or 1.6 above the body without one.
            if (_it == null || _it._rb == null) return;
            Vector3 at = _it._body != null && _it._body.BoneHead != null
                ? _it._body.BoneHead.position : _it._rb.position + Vector3.up * 1.6f;
            _it.Bubbles(at, 50, 1.2f, 2.4f);
            // Only a suit that does not breathe loses breath, and at least 0.5 s is left after the
            // bite, so a bite alone never starts the drowning.
            if (!Breathes && Suit) _it._breath = Mathf.Max(0.5f, _it._breath - seconds);
        }

        /// <summary>A shot through the water reaches only so far past him.</summary>
        public static float WebReach(Vector3 from, float reach)
        {
            if (!Wet || _it._rb == null) return reach;
            // The reach is cut to the distance from the origin to a point 1.2 above him, plus
            // WebUnderReach. For a reach of 30 fired from 5 away, the shot reaches 5 + 9 = 14.
            return Mathf.Min(reach, Vector3.Distance(from, _it._rb.position + Vector3.up * 1.2f) + WebUnderReach);
        }

        /// <summary>
        /// A shot that ends under the water away from him: a burst of bubbles where it ends. True when spent.
        /// </summary>
        public static bool RoundSpent(Vector3 origin, Vector3 at)
        {
            // Ends higher than a fixed height and more than 1 above the pond's surface are
            // rejected before any water lookup.
            if (_it == null || at.y > 1.9289942f && at.y > SwingCentralPark.PondWaterY / U + 1f) return false;
            float top; Vector3 below; float originTop; bool pond;
            if (!WaterAt(at, out top, out pond) || at.y >= top) return false;
            below = origin;
            // If the origin is out of the water, the entry point is where the straight path
            // crosses the end's surface height. From origin y 5 to end y -1 with the surface at 0,
            // that is 5/6 of the way along.
            if (!WaterAt(origin, out originTop, out pond) || !(origin.y < originTop))
            {
                float fall = origin.y - at.y; // where the straight path enters the water
                below = fall > 1e-4f ? Vector3.Lerp(origin, at, Mathf.Clamp01((origin.y - top) / fall)) : at;
            }
            // Ends within RoundWetReach of the entry splash nothing and do not count.
            if ((at - below).sqrMagnitude < RoundWetReach * RoundWetReach) return false;
            _it.Bubbles(at, 14, 0.6f, 2f);
            RoundsSpent++;
            return true;
        }

        private void FixedUpdate()
        {
            if (!Resolve()) { _holding = false; return; }
            float dt = Time.fixedDeltaTime;

            Vector3 p = _rb.position;
            float surface; bool pond;
            bool inWater = WaterAt(p, out surface, out pond);
            // Depth is positive below the surface and -99 where there is no water, which fails
            // every depth test below.
            float depth = inWater ? surface - p.y : -99f;
            bool dead = SwingPlayerDamage.Dead;
            _free = FreeNow();
            // Deep enough takes him in; once in, he stays until shallower than LeaveDepth. A dead man keeps floating.
            bool want = inWater && _free && Time.time >= _hopUntil && !SwingDive.Skimming &&
                        (depth > EnterDepth || (_holding && depth > LeaveDepth) || (dead && _holding));
            // Enter and Leave run before the flag changes, so each sees the state it is leaving.
            if (want && !_holding) Enter(p, surface, pond);
            else if (!want && _holding) Leave(inWater ? "out of the water" : "on dry land");
            _holding = want;

            if (!_holding && !SwingShark.Holding)
            {
                // Time counts as dry once out of the water or 0.6 above it. After one second dry
                // the paddle re-arms, so the next entry without a suit gets a fresh treading time
                // and a fresh shark.
                _dryFor = !inWater || depth < -0.6f ? _dryFor + dt : 0f;
                if (_dryFor > 1f) _paddle = false;
            }
            else _dryFor = 0f;
            // Out of the water, every held power, the camera turn and the bank are cleared, so
            // none of them carries onto land.
            if (!_holding) { _torpedo = _thrust = _boost = _backing = false; _lensRate = 0f; _bankWant = _bankStick = 0f; return; }

            Paddle(pond);
            // While a giant ride pulls him through the sea this class leaves his velocity alone,
            // but Paddle still arms.
            if (!SwingGiantRide.SeaPull) Swim(dt, p, surface, pond, dead);
        }

        /// <summary>Enters the water: splash, bubbles, and the plunge when a suit hits it fast.</summary>
        private void Enter(Vector3 p, float s, bool pond)
        {
            _enteredAt = Time.time;
            _floating = false;
            _floatPress = SwingInput.SwimFloatPresses; // a button held through the landing is no press
            // The facing starts from the motor's, so the swim does not snap to an old yaw.
            _yaw = _motor.FacingYaw;

            Vector3 vel = _rb.linearVelocity;
            float drop = Mathf.Max(0f, -vel.y);
            Vector3 waters = new Vector3(p.x, s, p.z);
            // SwingDive.Entry reports a cliff dive, which brings its own splash, so the splash and
            // bubbles here are skipped for it.
            bool cliff = SwingDive.Entry(p, vel, s, pond);
            if (!cliff)
            {
                SwingSfx.Sea("splash", waters, Mathf.Clamp01(0.35f + drop / 18f), 16f);
                // The boat splash grows with the fall: 0.12 per unit of drop, clamped to 0.6..2.5,
                // so a drop of 10 gives 1.2.
                if (!pond) SwingBoats.Splash(waters, vel, Mathf.Clamp(drop * 0.12f, 0.6f, 2.5f));
                // 30 bubbles plus 4 per unit of drop speed, with at most 60 extra.
                Bubbles(p + Vector3.up * 1.2f, 30 + (int)Mathf.Min(60, drop * 4f), 1f, 2f);
            }

            float speed = vel.magnitude;
            // A plunge needs the suit, the sea, a live body, and speed above 9.
            _plunge = Suit && !pond && !SwingPlayerDamage.Dead && speed > 9f;
            if (_plunge) _plungeFrom = speed;
            if (_plunge && !cliff)
            {
                // Above speed 40 the heavier sound plays, and the volume rises with speed.
                SwingSfx.Sea(speed > 40f ? "boom_sub" : "impact_water", waters,
                    Mathf.Clamp01(0.3f + speed / 120f), 30f);
                SwingRumble.Pulse(Mathf.Clamp01(0.3f + speed / 200f), 0.6f, 0.20f, 0f, 0f);
                Bubbles(p + Vector3.up * 0.8f, 60 + (int)Mathf.Min(120, speed), 2.2f, 2.6f);
            }

            // Paddle runs at entry as well as each step, so a swimmer with no suit is timed from
            // the moment he lands.
            Paddle(pond);

            Debug.Log($"[SWING] swim · into the {(pond ? "pond" : "sea")} at {drop:0.0} m/s · suit {(Suit ? "on" : "off")} · set {SwingAbilityWheel.Current.name}" +
                (Suit ? (SetBreathes ? " · breathes down here" : $" · {SuitBreath:0} s of breath") : $" · kept up, {NoSuitPaddle:0} s before the shark"));
        }

        /// <summary>Without a suit he treads water a while; at sea the shark comes.</summary>
        private void Paddle(bool pond)
        {
            // The paddle arms once per dry spell. _paddle stays set until FixedUpdate sees a
            // second out of the water.
            if (Suit || SwingPlayerDamage.Dead || _paddle) return;
            _paddle = true;
            _paddleUntil = Time.time + NoSuitPaddle;
            if (!pond) SwingShark.Stalk(NoSuitPaddle);
        }

        /// <summary>Leaves the swim: clears every held power.</summary>
        private void Leave(string why)
        {
            // Leave only clears the held powers and the camera turn. Callers own the _holding
            // flag.
            _torpedo = _thrust = _boost = false;
            _lensRate = 0f;
            Debug.Log($"[SWING] swim · {why} after {Time.time - _enteredAt:0.0} s");
        }

        /// <summary>The in-water movement: drive the powers, buoy him, steer and carry him.</summary>
        private void Swim(float dt, Vector3 p, float surface, bool pond, bool dead)
        {
            Vector3 v = _rb.linearVelocity;
            bool spark = Suit;
            // Without a suit or when dead, the unpowered buoyancy path below runs instead of the
            // swim.
            bool live = spark && !dead; // a dead man floats but never swims
            // A dead body gets no input, so every stick and button read below is zero.
            SwingInput input = dead ? null : _input;
            Vector2 mv = input != null ? input.Move : Vector2.zero;

            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : _motor.transform.forward;
            Vector3 camFwd = new Vector3(fwd.x, 0f, fwd.z);
            camFwd = camFwd.sqrMagnitude > 1e-4f ? camFwd.normalized : _motor.transform.forward;
            Vector3 camRight = Vector3.Cross(Vector3.up, camFwd);
            // The riding line sits Float below the surface at PitchDeg 90 and FloatProne below it
            // at PitchDeg 0. At 45° it is 1.025 below.
            float surf = surface - Mathf.Lerp(Float, FloatProne, Mathf.Clamp01((AimPitchMax - PitchDeg) / AimPitchMax));
            // Anything within 0.35 under the riding line, or above it, counts as the surface.
            bool atSurface = p.y > surf - 0.35f;
            bool powerHeld = input != null && (input.WallRunRightHeld || input.WallRunLeftHeld);
            bool kickHeld = input != null && input.KickHeld;
            // The sea bed is the open sea's bed plus 0.4 where it is ready, or a fixed floor
            // otherwise. It is then raised to no lower than the base height minus the larger of
            // DeepLine and the supplied depth.
            float bedY = !pond && SwingOpenSea.Ready ? SwingOpenSea.BedY(p.x, p.z) + 0.4f : -17.071007f;
            float sea = pond ? 0f : DeepAt(p);
            if (!pond) bedY = Mathf.Max(bedY, -2.0710058f - Mathf.Max(DeepLine, sea));

            // Under the water the swim follows the camera's full aim; at the surface it stays level.
            Vector3 wish = Vector3.ClampMagnitude(
                (live && (!atSurface || fwd.y <= -0.42f) && !SwingApexGiant.SwimsLevel ? fwd : camFwd) * mv.y + camRight * mv.x, 1f);
            float pace = spark ? PaceSuit : PaceSurface;
            // The torpedo needs the speed set with either trigger held. The thrust needs a flying
            // set with the right trigger held.
            _torpedo = spark && SwingAbilityWheel.SuperSpeedActive && powerHeld && !dead;
            _thrust = spark && SwingAbilityWheel.Current.fly && input != null && input.WallRunRightHeld && !dead;
            if (!FloatControl) _floating = false;
            else if (_floatPress != SwingInput.SwimFloatPresses) _floating = !_floating;
            _floatPress = SwingInput.SwimFloatPresses;
            // Floating drops every power and the plunge, and moves on the flat camera plane only.
            if (_floating) { _torpedo = _thrust = _plunge = false; wish = camFwd * mv.y + camRight * mv.x; }
            bool power = _torpedo || _thrust;
            // Backing means an unpowered stick pulled back past 0.25 and more back than sideways.
            // It keeps the flat camera plane so he moves backwards without turning.
            _backing = live && !power && mv.y < -0.25f && Mathf.Abs(mv.x) <= -mv.y;
            if (_backing) wish = Vector3.ClampMagnitude(camFwd * mv.y + camRight * mv.x, 1f);
            _boost = power && input.JumpHeld;
            // Effects play only on the frame the boost starts.
            if (_boost && !_boostWas)
            {
                SwingSfx.Sea("speed_burst", p + Vector3.up, 0.9f, 12f);
                SwingRumble.Pulse(0.35f, 0.5f, 0.15f, 0f, 0f);
                Bubbles(p + Vector3.up * 0.6f, 30, 1.4f, BoostLife(v.magnitude + 8f));
                Debug.Log($"[SWING] swim · boost ({(_torpedo ? "SPEED's harder torpedo" : "FLIGHT's super thrust")}) at {v.magnitude:0.0} m/s");
            }
            _boostWas = _boost;
            // The pace is chosen in order: the suit's base pace, then the speed set, then a flying
            // set, with a giant's swim pace over them all.
            if (spark && SwingAbilityWheel.SuperSpeedActive) pace = PaceSpeed;
            if (spark && SwingAbilityWheel.Current.fly) pace = PaceFlight;
            float giantPace = SwingApexGiant.SwimPace;
            if (giantPace > 0f) pace = giantPace;

            Vector3 want;
            float powerPace = _torpedo ? (_boost ? PaceHardTorpedo : PaceTorpedo) : (_boost ? PaceSuperThrust : PaceThrust);
            if (power && live && !_plunge)
            {
                // In a pond the distance over the bed is infinite, so Nose never levels out there.
                want = Nose(dt, v, mv, pond ? float.PositiveInfinity : p.y - bedY, cam) * powerPace;
            }
            else
            {
                float sp = v.magnitude;
                // When unpowered, the nose tracks the velocity, or the facing below speed 1.5, so
                // a power starts along the present heading.
                _noseYaw = sp > 1.5f && new Vector2(v.x, v.z).sqrMagnitude > 0.5f ? Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg : _yaw;
                _nosePitch = sp > 1.5f ? Mathf.Clamp(Mathf.Asin(Mathf.Clamp(v.y / sp, -1f, 1f)) * Mathf.Rad2Deg, -NoseMaxPitch, NoseMaxPitch) : 0f;
                _bankStick = 0f;
                _lensRate = 0f;
                // A powered swim that is dead or still plunging keeps its present direction at the
                // power's pace, or the motor's forward when nearly still.
                want = power && live ? (sp > 0.5f ? v / sp : _motor.transform.forward) * powerPace : wish * (_backing ? BackPace : pace);
            }
            bool led = live && !power && Led.sqrMagnitude > 0.0001f;
            // When something leads the unpowered swim, its vector replaces the wish entirely, pace
            // included.
            if (led) want = Led;
            bool moving = mv.sqrMagnitude > 0.01f || led;
            // _wishK is the stick's strength, 0..1, and 1 when led. Stroke reads it to decide
            // whether the arms pull.
            _wishK = live && !power && !_backing ? Mathf.Clamp01(led ? 1f : mv.magnitude) : 0f;
            // The stroke's surge pulses the speed only below the surface, and only when no giant
            // sets the pace.
            if (live && moving && !power && !atSurface && !_backing && giantPace <= 0f) want *= StrokeSurge(StrokePhase);

            float climb = 0f;
            if (_floating)
            {
                want = Vector3.ClampMagnitude(wish, 1f) * 1.3f;
                // While floating, punch rises and kick sinks at 1.3 units per second.
                climb = (input.PunchHeld ? 1f : 0f) - (kickHeld ? 1f : 0f);
            }
            else if (input != null && !power)
            {
                // Jump rises and kick dives, but kicking down needs a live swimmer in the suit.
                if (input.JumpHeld) climb++;
                if (live && kickHeld) climb--;
            }
            float under = surf - p.y;
            if (live)
            {
                // Each unit of climb adds 2.6 to the wanted rise. With no climb or stick, he
                // drifts up to the line: 0.5 under gives +0.75.
                if (climb != 0f) want.y += climb * 2.6f;
                else if (under > 0f && under < 0.9f && mv.sqrMagnitude < 0.01f && !power && !_floating) want.y += under * 1.5f;
                // Near the line the rise is capped so he does not pop out: 0.02 under allows at
                // most 0.06 up.
                if (under < 0.05f && want.y > 0f && v.y < 4f && want.y < 4f) want.y = Mathf.Min(want.y, under * 3f);
            }
            else if (dead) want = Vector3.zero;
            else want.y = Mathf.Clamp(under * 2.2f, -2f, 3f) + Mathf.Sin(Time.time * 2.1f) * 0.08f;
            if (pond && !_floating) want += SwingCrocHall.DischargeCurrent(p);
            // Within 0.5 of the bed a sinking want is turned upward. At 0.2 over the bed it
            // becomes at least (0.5 - 0.2) × 3 = 0.9.
            if (!pond && p.y < bedY + 0.5f && want.y < 0f) want.y = Mathf.Max(want.y, (bedY + 0.5f - p.y) * 3f);
            // More than 0.2 below a supplied sea bed, he is lifted at up to 2.5.
            if (!pond && sea > 0f && live && p.y < bedY - 0.2f) want.y = Mathf.Max(want.y, Mathf.Min(2.5f, (bedY - p.y) * 1.2f));

            // The plunge: a fast entry is braked by the water for up to 1.5 s.
            bool braking = false;
            if (_plunge && live)
            {
                float sp = v.magnitude;
                // Braking lasts while the speed still exceeds both 6 and the wanted speed plus
                // 1.5, for at most 1.5 s after entry.
                if (sp > Mathf.Max(6f, want.magnitude + 1.5f) && Time.time - _enteredAt < 1.5f)
                {
                    braking = true;
                    float k = SwingDive.PlungeDrag > 0f ? SwingDive.PlungeDrag : PlungeC;
                    // Quadratic braking with a slight exponential term. At speed 30, k 0.3 and dt
                    // 0.02, the speed becomes 30 / 1.18 = 25.4, then about 25.0.
                    float after = sp / (1f + k * sp * dt) * Mathf.Exp(-Drag * PlungeC * dt);
                    Vector3 dir = v / sp;
                    v = dir * after;
                    // Close to the bed, a plunge's sinking is cut to a fifth.
                    if (p.y < bedY + 0.3f && v.y < 0f) v.y *= 0.2f;
                    // Brake bubbles are skipped while the dive's own under-water effect is
                    // showing.
                    if (SwingDive.UnderBlend <= 0f)
                        Bubbles(p + Vector3.up * 0.9f - dir * 0.6f, 8 + (int)Mathf.Min(20f, (sp - after) * 0.8f), 1.1f, 1.6f);
                }
                else
                {
                    // The plunge ends once, on the first step that no longer brakes, and is not
                    // re-armed until the next entry.
                    _plunge = false;
                    Debug.Log($"[SWING] swim · the plunge: {_plungeFrom:0} m/s taken off in {Time.time - _enteredAt:0.00} s, {surface - p.y:0.0} m down");
                }
            }
            if (!braking)
            {
                if (power && live)
                {
                    float sp = v.magnitude;
                    Vector3 to = want.sqrMagnitude > 0.0001f ? want.normalized : Vector3.zero;
                    if (sp > 0.5f && to != Vector3.zero)
                    {
                        Vector3 dir = v / sp;
                        float angle = Vector3.Angle(dir, to) * Mathf.Deg2Rad;
                        // The direction turns by 1 - exp(-PathGrip·dt) of the remaining angle each
                        // step, and the speed is kept. At dt 0.02 that is about 18% a step.
                        if (angle > 0.0001f) v = Vector3.RotateTowards(dir, to, angle * (1f - Mathf.Exp(-PathGrip * dt)), 0f) * sp;
                    }
                }
                else if (live && moving && !_backing)
                {
                    Vector2 hv = new Vector2(v.x, v.z);
                    Vector2 hw = new Vector2(want.x, want.z);
                    if (hv.sqrMagnitude > 0.36f && hw.sqrMagnitude > 0.04f)
                    {
                        // The horizontal velocity turns toward the wish by the same kind of
                        // fraction, limited to SwimTurnMax degrees per second. Turning first lets
                        // the settle below keep the speed instead of braking through the turn.
                        float turnBy = Mathf.DeltaAngle(Mathf.Atan2(hv.x, hv.y) * Mathf.Rad2Deg, Mathf.Atan2(hw.x, hw.y) * Mathf.Rad2Deg) * (1f - Mathf.Exp(-SwimGrip * dt));
                        v = Quaternion.AngleAxis(Mathf.Clamp(turnBy, -SwimTurnMax * dt, SwimTurnMax * dt), Vector3.up) * v;
                    }
                }
                // The gap to the wanted velocity decays exponentially. A wanted 3.4 from rest with
                // k = 2.1 + 0.51 reaches about 0.17 after one 0.02 step.
                Vector3 off = v - want;
                float drag = Drag + DragQuad * off.magnitude;
                if (!live) v = want + off * Mathf.Exp(-drag * dt);
                else
                {
                    // The rate depends on the mode: 9 when floating, drag plus 0.3 per unit of gap
                    // when powered, Accel when moving or climbing, and Glide when coasting.
                    float k = _floating ? 9f
                        : power ? Drag + 0.3f * off.magnitude
                        : moving || climb != 0f ? Accel + 0.15f * off.magnitude
                        : Glide + GlideQuad * v.magnitude;
                    Vector3 toward = want + off * Mathf.Exp(-k * dt);
                    Vector3 settle = want + off * Mathf.Exp(-drag * dt);
                    // Deeper than 1.2 and not climbing, the vertical follows the same rate as the
                    // horizontal. Nearer the surface it uses the full drag, which holds him steady
                    // at the line.
                    v = new Vector3(toward.x, under > 1.2f && climb == 0f ? toward.y : settle.y, toward.z);
                }
            }

            // Land ahead: climb out if he can, otherwise stop against it.
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            if (!pond && flat.sqrMagnitude > 0.01f)
            {
                // The probe looks 0.6 ahead, in U-scaled coordinates. Pond and intake water ahead
                // do not count as land.
                Vector3 ahead = p + flat.normalized * 0.6f;
                if (SwingOcean.IsLand(ahead.x * U, ahead.z * U) && !SwingCentralPark.IsInPond(ahead.x * U, ahead.z * U) && !SwingJobPowerSet.IntakeWet(ahead))
                {
                    // At the surface, alive, he tries to climb out. Otherwise his horizontal
                    // motion stops against the land.
                    if (atSurface && !dead && ClimbOut(p, surface, flat.normalized)) return;
                    v.x = 0f;
                    v.z = 0f;
                }
            }
            else if (pond && atSurface && !dead && flat.sqrMagnitude > 0.01f)
            {
                // A pond has no land check. At its edge he only climbs out, and nothing stops him.
                Vector3 ahead = p + flat.normalized * 0.6f;
                if (!SwingCentralPark.IsInPond(ahead.x * U, ahead.z * U) && ClimbOut(p, surface, flat.normalized)) return;
            }
            // Jump at the surface tries, in order, the moon pool's ladder (sea only), then an edge
            // ahead, then a small hop. The hop blocks re-entry for 0.45 s.
            if (!_floating && input != null && input.JumpPressed && atSurface && !dead)
            {
                Vector3 dir = flat.sqrMagnitude > 0.04f ? flat.normalized : camFwd;
                if (!pond && OutOfTheWell(p)) return;
                if (ClimbOut(p, surface, dir)) return;
                if (!power && under < 0.6f)
                {
                    v.y = spark && SwingAbilityWheel.SuperSpeedActive ? 8f : 5.5f;
                    _hopUntil = Time.time + 0.45f;
                }
            }
            // A live swimmer below the sea bed cannot sink any further.
            if (live && !pond && p.y < bedY && v.y < 0f) v.y = 0f;
            // The velocity is written once, after every adjustment above.
            _rb.linearVelocity = v;

            float yawWas = _yaw;
            if (power && live)
            {
                // A powered swim turns the body almost at once to the nose, with a 0.05 s
                // smoothing.
                _yaw = Mathf.SmoothDampAngle(_yaw, _noseYaw, ref _yawVel, 0.05f, 600f, dt);
            }
            else if (live)
            {
                // The yaw target, in order: backing keeps the facing, then the horizontal velocity
                // above speed 0.4, then the stick's wish, and otherwise the present yaw.
                float to = _backing ? _yaw
                    : flat.sqrMagnitude > 0.16f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg
                    : mv.sqrMagnitude > 0.01f ? Mathf.Atan2(wish.x, wish.z) * Mathf.Rad2Deg
                    : _yaw;
                _yaw = Mathf.SmoothDampAngle(_yaw, to, ref _yawVel, 0.07f, 300f, dt);
            }
            else
            {
                // The unpowered or dead branch turns at fixed rates with no smoothing, so any
                // SmoothDamp velocity is cleared.
                _yawVel = 0f;
                if (flat.sqrMagnitude > 0.16f) _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 300f * dt);
                else if (mv.sqrMagnitude > 0.01f) _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(wish.x, wish.z) * Mathf.Rad2Deg, 210f * dt);
            }
            // A dead body's facing is not pushed to the motor.
            if (!dead) _motor.FaceYaw(_yaw);
            float turn = Mathf.DeltaAngle(yawWas, _yaw) / Mathf.Max(0.0001f, dt);
            if (power && live)
            {
                // A held stick bank is used directly. Otherwise the bank matches the turn rate:
                // atan(turn × TurnDiv / WaterGrip), clamped to ±62°.
                _bankWant = Mathf.Abs(_bankStick) > 0.5f
                    ? _bankStick
                    : Mathf.Clamp(Mathf.Atan(turn * Mathf.Deg2Rad * TurnDiv(v.magnitude) / WaterGrip) * Mathf.Rad2Deg, -SteerBank, SteerBank);
                return;
            }
            // An unpowered bank is 0.12° per degree per second of turn. A 100°/s turn leans 12°,
            // capped at 28°.
            _bankWant = live ? Mathf.Clamp(turn * 0.12f, -28f, 28f) : 0f;
        }

        /// <summary>The turn's divisor at a speed.</summary>
        private static float TurnDiv(float sp)
        {
            // Below SteerRef the divisor is fixed at 8^0.57 ≈ 3.27. At speed 16 it is about 4.86,
            // so faster swims turn slower for the same bank.
            return Mathf.Pow(Mathf.Max(SteerRef, sp), GripPow);
        }

        /// <summary>
        /// The powered swim's nose: the stick banks and turns it, otherwise it follows the camera's aim.
        /// Near the bed the nose is lifted level.
        /// </summary>
        private Vector3 Nose(float dt, Vector3 v, Vector2 mv, float overBed, Camera cam)
        {
            float sp = v.magnitude;
            float aimYaw = _noseYaw, aimPitch = _nosePitch;
            if (cam != null)
            {
                Vector3 view = cam.transform.forward;
                Vector2 hz = new Vector2(view.x, view.z);
                // The camera's yaw is used only when it is not looking straight up or down. Its
                // pitch is always used.
                if (hz.sqrMagnitude > 1e-4f) aimYaw = Mathf.Atan2(view.x, view.z) * Mathf.Rad2Deg;
                aimPitch = Mathf.Asin(Mathf.Clamp(view.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            // Inside the dead band the stick gives no turn.
            float rate = Mathf.Abs(mv.x) > SteerDead ? Mathf.Clamp(mv.x, -1f, 1f) : 0f;
            float d = rate * SteerBank;
            float ease = Mathf.Abs(d) > Mathf.Abs(_bankStick) && d * _bankStick >= 0f ? BankIn : BankOut;
            _bankStick += (d - _bankStick) * (1f - Mathf.Exp(-ease * dt));
            float div = TurnDiv(sp);
            // At speed 16 the most turn is 5.06 × tan 62° / 4.86 ≈ 112° per second. At speed 8 or
            // below it would reach about 167, so the 150 cap applies.
            float maxTurn = Mathf.Min(SteerMaxTurn, WaterGrip * Mathf.Tan(SteerBank * Mathf.Deg2Rad) / div * Mathf.Rad2Deg);
            float turn;
            if (rate != 0f || Mathf.Abs(_bankStick) > 0.5f)
            {
                turn = Mathf.Clamp(WaterGrip * Mathf.Tan(_bankStick * Mathf.Deg2Rad) / div * Mathf.Rad2Deg, -maxTurn, maxTurn);
                // The same rate turns the camera through CarryLens, so the view stays behind the
                // nose.
                _lensRate = turn;
            }
            else
            {
                _bankStick = 0f; // letting go is centring the stick
                // With the stick centred, the nose yaws toward the camera at five times the
                // difference. 20° off turns at 100° per second.
                turn = Mathf.Clamp(Mathf.DeltaAngle(_noseYaw, aimYaw) * AimYawK, -maxTurn, maxTurn);
                _lensRate = 0f;
            }
            // The heading is wrapped into -180..180.
            _noseYaw = Mathf.Repeat(_noseYaw + turn * dt + 180f, 360f) - 180f;
            _nosePitch = Mathf.MoveTowards(_nosePitch, aimPitch, AimPitchMax * dt);

            // Near the bed a downward nose is levelled. At speed 16 the band is 5.5 deep, and at
            // 2.75 over the bed the pitch lifts at 80° per second.
            float lim = 1.5f + 0.25f * sp;
            if (overBed < lim && _nosePitch < 0f)
                _nosePitch = Mathf.MoveTowards(_nosePitch, 0f, 160f * dt * (1f - Mathf.Max(0f, overBed) / lim));
            _nosePitch = Mathf.Clamp(_nosePitch, -NoseMaxPitch, NoseMaxPitch);
            float yaw = _noseYaw * Mathf.Deg2Rad;
            float pitch = _nosePitch * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);
            // A unit vector from the nose's yaw and pitch.
            return new Vector3(Mathf.Sin(yaw) * cp, Mathf.Sin(pitch), Mathf.Cos(yaw) * cp);
        }

        /// <summary>Climbs out of the moon pool's well at its ladder.</summary>
        private bool OutOfTheWell(Vector3 p)
        {
            // The well's ladder gives the top and the direction to step off. The body is placed
            // just above it and the motor forgets its safe position.
            if (!SwingSubMoonPool.ClimbOutAt(p, out Vector3 top, out Vector3 dir)) return false;
            _rb.position = top + Vector3.up * 0.08f;
            _rb.linearVelocity = dir * 1.2f;
            _motor.ForgetSafePosition();
            _motor.FaceYaw(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
            _hopUntil = Time.time + 0.6f;
            _holding = false;
            SwingSfx.Sea("resurface", top, 0.7f, 8f);
            Leave("climbed out of the moon pool's well at its ladder");
            return true;
        }

        /// <summary>Climbs out onto a walkable edge just ahead, if there is one.</summary>
        private bool ClimbOut(Vector3 p, float s, Vector3 dir)
        {
            Vector3 ahead = p + dir * 1f;
            // Casts from 6 above the surface straight down, 1 ahead, against the motor's
            // environment mask, ignoring triggers.
            if (!Physics.Raycast(new Vector3(ahead.x, s + 6f, ahead.z), Vector3.down, out RaycastHit hit, 9f, _motor.environmentMask, QueryTriggerInteraction.Ignore))
                return false;
            // The hit must be walkable (normal up at least 0.6) and lie between 0.3 below the
            // water and 3.2 above it.
            if (hit.normal.y < 0.6f || hit.point.y < s - 0.3f || hit.point.y - s > 3.2f) return false;
            _rb.position = hit.point + Vector3.up * 0.08f;
            _rb.linearVelocity = dir * 2f;
            // The short hop lock stops the water taking him straight back in.
            _hopUntil = Time.time + 0.6f;
            _holding = false;
            SwingSfx.Sea("resurface", hit.point, 0.7f, 8f);
            Leave($"climbed out onto {(hit.collider != null ? hit.collider.name : "the edge")} {hit.point.y - s:0.0} m over the water");
            return true;
        }

        private void Update()
        {
            if (!Resolve()) return;
            float dt = Time.deltaTime;
            float now = Time.time;
            // Without the rig's bones, the head and chest fall back to 1.6 and 1.2 above the body.
            Vector3 head = _body != null && _body.BoneHead != null ? _body.BoneHead.position : _rb.position + Vector3.up * 1.6f;
            Vector3 chest = _body != null && _body.BoneUpperBody != null ? _body.BoneUpperBody.position : _rb.position + Vector3.up * 1.2f;
            // In a vehicle, an aircraft, space, the shark's hold, the editor or at a boat's helm,
            // the head and chest are never counted as under water.
            bool away = SwingDriver.Active || SwingAircraft.Piloting || SwingSpace.InSpace || SwingShark.Holding || SwingCharacterEditor.Active || SwingBoats.AtHelm;
            _headUnder = !away && WaterAt(head, out float headTop, out _) && head.y < headTop - 0.15f;
            _wet = !away && WaterAt(chest, out float chestTop, out _) && chest.y < chestTop;
            bool dead = SwingPlayerDamage.Dead;
            // A drowned ragdoll is forgotten once the player is alive again.
            if (!dead && DrownedRag != null) DrownedRag = null;
            Breath(dt, head, dead);
            // The climb prompt shows within 1.7 of the moon pool's surface.
            if (_holding && !dead && SwingSubMoonPool.Face(_rb.position, out float pool) && _rb.position.y > pool - 1.7f)
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.A, "SPACE", "CLIMB OUT"), SwingHud.Pri.Interact);
            // Pose runs Stroke, so the blends are fresh before the rig reads them in LateUpdate.
            // Teach runs after Breath so it sees this frame's clock.
            Pose(dt);
            CarryLens(dt, dead);
            Powers(now, head, chest);
            Teach();
            Beats(dt, head);
            Sounds(head);
        }

        /// <summary>The breath clock, drowning, and the breath meter.</summary>
        private void Breath(float dt, Vector3 head, bool dead)
        {
            bool breathes = Breathes;
            // The meter's limit here is always the suit or no-suit seconds, even for a set that
            // breathes.
            float max = Suit ? SuitBreath : NoSuitBreath;
            // Taking the suit off trims the breath to the lower limit, 30 to 15.
            if (_breath > max) _breath = max;
            // While the HUD is suppressed the clock does not run, so a hidden screen does not
            // drown him.
            bool under = _headUnder && !dead && !SwingHomeScreen.HudSuppressed;
            _clock = under && !breathes;
            if (_clock)
            {
                _breath = Mathf.Max(0f, _breath - dt);
                _underFor += dt;
            }
            else
            {
                if (under && breathes && _drowning)
                    Debug.Log($"[SWING] swim · breathes again ({SwingAbilityWheel.Current.name}) with {_breath:0.0} s left");
                // Refills at max / RefillSeconds per second, so any limit fills from empty in 2 s:
                // 7.5 per second without a suit.
                _breath = Mathf.MoveTowards(_breath, max, dt * max / RefillSeconds);
                if (!_headUnder) _underFor = 0f;
            }
            if (_clock && _breath <= 0f)
            {
                if (!_drowning)
                {
                    _drowning = true;
                    _drownT = 0f;
                    _hurts = 0;
                    Debug.Log("[SWING] swim · out of breath (" + (Suit ? "suit, " : "") + SwingAbilityWheel.Current.name + "): drowning");
                }
                _drownT += dt;
                // Hurts land at 0, 1 and 2 s into drowning, so the first comes on the frame the
                // breath runs out.
                if (_hurts < DrownHurts && _drownT >= _hurts * DrownStep)
                {
                    _hurts++;
                    SwingPlayerDamage.Hurt(this, 0.75f, "drowning");
                    Bubbles(head, 40, 1.4f, 2f);
                }
                // Three seconds in, the body is declared drowned and its ragdoll and floor are
                // recorded for others to read.
                if (_drownT >= DrownHurts * DrownStep)
                {
                    _drowning = false;
                    SwingPlayerCombatState combat = _motor.GetComponent<SwingPlayerCombatState>();
                    DrownedRag = combat != null ? combat.Rag : null;
                    DrownFloor = (_rb.position.y - 0.4f) * U;
                    SwingPlayerDamage.Drowned("drowned");
                }
            }
            else if (_drowning)
            {
                _drowning = false;
                Debug.Log("[SWING] swim · saved: " + (_headUnder ? "a set that breathes down here" : "his head out"));
            }
            // The meter shows after 0.8 s under with the clock running, and always while drowning.
            if (_clock && _underFor > 0.8f || _drowning)
            {
                // The label rounds up, so 14.2 s reads as 15 S. The string is rebuilt only when
                // the second changes.
                int secs = Mathf.CeilToInt(_breath);
                if (secs != _shownSecs)
                {
                    _shownSecs = secs;
                    _breathS = secs + " S";
                }
                bool low = _breath < WarnAt;
                // The fill fraction is breath over the limit, drawn in the danger colour under
                // WarnAt.
                SwingHud.Status("swim.breath", "BREATH", _drowning ? "DROWNING" : _breathS, _breath / max, low ? SwingUI.DangerC : SwingUI.Ink, 9);
            }
        }

        /// <summary>Turns the camera along with the steered swim.</summary>
        private void CarryLens(float dt, bool dead)
        {
            // Only a stick-steered powered swim turns the camera.
            if (!_holding || dead || _lensRate == 0f || dt <= 0f) return;
            // The rig is looked up on the main camera first and then anywhere. While none is found
            // the search repeats each frame.
            if (_lens == null)
            {
                Camera cam = Camera.main;
                if (cam != null) _lens = cam.GetComponent<SwingCameraRig>();
            }
            if (_lens == null) _lens = FindFirstObjectByType<SwingCameraRig>();
            if (_lens != null) _lens.AddYawDegrees(_lensRate * dt);
        }

        /// <summary>The pose blend, the bank and the body's swim pitch.</summary>
        private void Pose(float dt)
        {
            // The pose blend moves fully in 0.3 s, and drops out for a dead body.
            PoseBlend = Mathf.MoveTowards(PoseBlend, _holding && !SwingPlayerDamage.Dead ? 1f : 0f, dt / 0.3f);
            Stroke(dt);
            if (dt > 0f)
            {
                float speed = _rb != null ? _rb.linearVelocity.magnitude : 0f;
                // The bank fades in between speeds 0.6 and 2.2 and fades out as treading takes
                // over.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 2.2f, speed)) * (1f - Tread);
                float bank = _holding && !SwingPlayerDamage.Dead ? _bankWant * k : 0f;
                BankDeg = Mathf.SmoothDamp(BankDeg, bank, ref _bankVel, 0.08f, float.PositiveInfinity, dt);
                // A vanishing bank snaps to exactly zero so the rig is not left with a tiny lean.
                if (Mathf.Abs(BankDeg) < 0.01f && bank == 0f)
                {
                    BankDeg = 0f;
                    _bankVel = 0f;
                }
            }
            if (PoseBlend <= 0f) return;
            Vector3 v = _rb.linearVelocity;
            float sp = v.magnitude;
            // along is the velocity's climb angle. Above speed 1.8 the body's pitch follows it.
            float along = sp > 0.05f ? Mathf.Asin(Mathf.Clamp(v.y / sp, -1f, 1f)) * Mathf.Rad2Deg : 0f;
            // At rest the body pitches 15°, or 25° with the head under. Treading in the suit
            // raises that toward 68°.
            float rest = _headUnder ? 25f : 15f;
            if (_headUnder && Suit) rest = Mathf.Lerp(rest, 68f, Tread);
            // The velocity's pitch blends in between speeds 0.3 and 1.8. Backing while treading
            // keeps the rest pitch.
            PitchDeg = Mathf.Lerp(rest, along, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1.8f, sp)) * (_backing ? 1f - Tread : 1f));
        }

        /// <summary>The underwater ambience, exhaled bubbles and distant groans.</summary>
        private void Sounds(Vector3 head)
        {
            // On leaving the water the loops fade out once; the flag stops the fade being asked
            // for every frame.
            if (!(_holding && _headUnder && Suit && !SwingPlayerDamage.Dead && SwingUnderwater.Under))
            {
                if (_soundsOn)
                {
                    _soundsOn = false;
                    SwingSfx.LoopAt("sea_room", 0f, null, 14f, 1f, 3f);
                    SwingSfx.LoopAt("reef_crackle", 0f, null, 14f, 1f, 3f);
                }
                return;
            }
            _soundsOn = true;
            float now = Time.time;
            // Depth is measured below the fixed base height. The room loop grows from 0.3 to 0.55
            // by 20 deep.
            float depth = -2.0710058f - head.y;
            // The reef is full within 2 of the sea bed and fades out by 10 above it. It sounds
            // only where the sea is drawn.
            float reef = SwingOpenSea.Ready ? 1f - Mathf.Clamp01((head.y - SwingOpenSea.BedY(head.x, head.z) - 2f) / 8f) : 0f;
            SwingSfx.LoopAt("sea_room", 0.3f + 0.25f * Mathf.Clamp01(depth / 20f), null, 14f, 0.95f, 3f);
            SwingSfx.LoopAt("reef_crackle", 0.35f * reef * (SwingOpenSea.Drawn ? 1f : 0f), null, 14f, 1f, 3f);
            // A set that breathes exhales every 3.5 to 5.5 s.
            if (Breathes && now >= _exhaleAt)
            {
                _exhaleAt = now + Random.Range(3.5f, 5.5f);
                Bubbles(head + Vector3.up * 0.1f, 10, 0.35f, 2.2f);
                SwingSfx.Sea("sink_bubbles", head, 0.18f, 5f);
            }
            // The first groan comes 8 to 16 s in, and later ones every 18 to 34 s.
            if (_groanAt <= 0f) _groanAt = now + Random.Range(8f, 16f);
            if (now >= _groanAt)
            {
                _groanAt = now + Random.Range(18f, 34f);
                AudioClip clip = SwingSfx.Clip(Random.value < 0.5f ? "hull_groan" : "sea_giant_pass");
                if (clip != null && SwingSfx.Enabled)
                {
                    if (_far == null)
                    {
                        // A 2D one-shot source, created on first use and reused.
                        _far = gameObject.AddComponent<AudioSource>();
                        _far.playOnAwake = false;
                        _far.spatialBlend = 0f;
                        _far.loop = false;
                    }
                    _far.pitch = Random.Range(0.5f, 0.68f);
                    _far.PlayOneShot(clip, 0.22f * SwingSfx.Volume);
                }
            }
        }

        /// <summary>The powers under the water: the torpedo's trail, fire fizzling, electricity shocking.</summary>
        private void Powers(float now, Vector3 head, Vector3 chest)
        {
            // A trigger counts only with the menus and settings closed and while alive.
            bool held = _input != null && !_input.MenuOpen && !_input.SettingsOpen && !SwingPlayerDamage.Dead &&
                        (_input.WallRunLeftHeld || _input.WallRunRightHeld);
            if (_holding && (_torpedo || _thrust))
            {
                if (_torpedo && !_torpedoWas)
                {
                    SwingSfx.Sea("speed_burst", chest, 0.8f, 10f);
                    Debug.Log("[SWING] swim · torpedo");
                }
                // The trail sits behind the velocity. With the boost, the ankles and wrists trail
                // short-lived bubbles too.
                Vector3 back = -_rb.linearVelocity.normalized;
                float life = _boost ? BoostLife(_rb.linearVelocity.magnitude) : 0.25f;
                if (Random.value < 0.85f)
                    Bubbles(_rb.position + Vector3.up * 0.5f + back * (_boost ? 0.3f : 0.9f), _boost ? 8 : _torpedo ? 5 : 3, 0.6f, life);
                if (_boost && _body != null && Random.value < 0.7f)
                {
                    if (_body.BoneWristL != null) Bubbles(_body.BoneWristL.position, 2, 0.25f, life);
                    if (_body.BoneWristR != null) Bubbles(_body.BoneWristR.position, 2, 0.25f, life);
                    if (_body.BoneAnkleL != null) Bubbles(_body.BoneAnkleL.position, 2, 0.3f, life);
                    if (_body.BoneAnkleR != null) Bubbles(_body.BoneAnkleR.position, 2, 0.3f, life);
                }
            }
            // Remembers the torpedo state so its burst sound plays only on the frame it starts.
            _torpedoWas = _torpedo && _holding;
            // Fire and electricity need the chest under water and a trigger held.
            if (!_wet || !held) return;
            if (SwingAbilityWheel.FireEnabled)
            {
                // Fire takes precedence over electricity. Each held trigger's wrist bubbles every
                // 0.07 s, and a hiss every 0.45 s counts a fizzle.
                if (now >= _fizzleAt)
                {
                    _fizzleAt = now + 0.07f;
                    if (_body != null)
                    {
                        if (_input.WallRunLeftHeld && _body.BoneWristL != null) Bubbles(_body.BoneWristL.position, 5, 0.7f, 2f);
                        if (_input.WallRunRightHeld && _body.BoneWristR != null) Bubbles(_body.BoneWristR.position, 5, 0.7f, 2f);
                    }
                }
                if (now >= _hissAt)
                {
                    _hissAt = now + 0.45f;
                    Fizzles++;
                    SwingSfx.Sea("fire_hiss", chest, 0.55f, 6f);
                    // The log reports the first fizzle and every tenth after it.
                    if (Fizzles == 1 || Fizzles % 10 == 0)
                        Debug.Log($"[SWING] swim · FIRE won't light down here: a fizzle ({Fizzles})");
                }
            }
            else if (SwingAbilityWheel.ElectricEnabled && now >= _shockReady)
            {
                // Shocks repeat at most every ShockEvery while the trigger is held.
                Shock(chest);
            }
        }

        /// <summary>An electric shock through the water: arcs, a flash, and hits on whatever swims nearby.</summary>
        private void Shock(Vector3 at)
        {
            // _shockLit is in unscaled time because LateUpdate fades the arcs on that clock.
            _shockReady = Time.time + ShockEvery;
            _shockLit = Time.unscaledTime;
            Shocks++;
            if (_arcs == null) BuildArcs();
            for (int i = 0; i < _arcs.Length; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                // The arcs spread flatter than a sphere, with the vertical cut to 60%.
                dir.y *= 0.6f;
                _arcDir[i] = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
                _arcLen[i] = Random.Range(2.5f, ShockReach);
            }
            DrawArcs(at, 1f);
            if (_flash != null)
            {
                _flash.transform.position = at;
                _flash.enabled = true;
                _flash.intensity = 5f;
            }
            SwingSfx.Sea(Shocks % 3 == 1 ? "electric_slam" : "zap_hit", at, 0.9f, 14f);
            SwingRumble.Pulse(0.45f, 0.7f, 0.12f, 0f, 0f);
            Bubbles(at, 26, 1.6f, 2f);
            // Sharks within 11.2 are handled by their own system, which reports how many it
            // stunned.
            int sharks = SwingSeaSharks.Shocked(at, 11.2f);
            int struck = 0;
            SwingOpponentDirector director = SwingOpponentDirector.Live;
            if (director != null)
            {
                IReadOnlyList<SwingOpponent> opponents = director.Opponents;
                for (int i = 0; i < opponents.Count; i++)
                {
                    SwingOpponent o = opponents[i];
                    // Missing, switched-off or van-passenger opponents are skipped, as are any
                    // with cd above zero.
                    if (o == null || SwingOpponentDirector.Off(o) || o.vanPassenger || o.cd > 0f) continue;
                    // The opponent's position is divided by U to bring it into this class's units.
                    Vector3 pos = o.N[1].pos / U;
                    if ((pos - at).sqrMagnitude > ShockReach * ShockReach) continue;
                    // Only opponents in the water, no more than 0.3 above its surface, are struck.
                    if (!WaterAt(pos, out float top, out _) || pos.y > top + 0.3f) continue;
                    // The push is flat and away from the shock. An opponent exactly at the centre
                    // is pushed forward.
                    Vector3 push = pos - at;
                    push.y = 0f;
                    float len = push.magnitude;
                    if (len < 0.001f)
                    {
                        push = Vector3.forward;
                        len = 1f;
                    }
                    SwingOpponentDamage.Hit(o, push.x / len, push.z / len, 40f, 12f, null, 34f, false, -1, false, false);
                    struck++;
                }
            }
            // Logs the first shock, every tenth, and any shock that struck something.
            if (Shocks == 1 || Shocks % 10 == 0 || struck > 0 || sharks > 0)
            {
                string struckS = struck > 0 ? string.Format(": {0} struck", struck) : "";
                string sharksS = sharks > 0 ? string.Format(" · {0} shark{1} stunned", sharks, sharks > 1 ? "s" : "") : "";
                Debug.Log(string.Format("[SWING] swim · ELECTRIC through the water ({0}){1}{2}", Shocks, struckS, sharksS));
            }
        }

        /// <summary>Builds the shock's arc lines and its flash light.</summary>
        private void BuildArcs()
        {
            // Fourteen arcs and one flash, parented to this object and left hidden until a shock
            // draws them.
            _arcs = new LineRenderer[14];
            _arcDir = new Vector3[14];
            _arcLen = new float[14];
            if (_arcMat == null)
                _arcMat = Solid("SwingSwimShock", new Color(0.02f, 0.03f, 0.05f), new Color(0.35f, 0.65f, 1f) * 4f, 0.6f);
            for (int i = 0; i < 14; i++)
            {
                var go = new GameObject("ShockArc" + i);
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.positionCount = _pts.Length;
                line.useWorldSpace = true;
                line.widthMultiplier = 0.055f;
                line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.2f);
                line.generateLightingData = true;
                if (_arcMat != null) line.sharedMaterial = _arcMat;
                line.startColor = new Color(0.85f, 0.95f, 1f, 1f);
                line.endColor = new Color(0.4f, 0.7f, 1f, 0.6f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                _arcs[i] = line;
            }
            var flash = new GameObject("ShockFlash");
            flash.transform.SetParent(transform, false);
            // A point light with range 14 and no shadows, moved to each shock.
            _flash = flash.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.range = 14f;
            _flash.color = new Color(0.55f, 0.8f, 1f);
            _flash.shadows = LightShadows.None;
            _flash.enabled = false;
        }

        /// <summary>Draws the arcs out from a point, jittered; <paramref name="k"/> fades them.</summary>
        private void DrawArcs(Vector3 at, float k)
        {
            for (int i = 0; i < _arcs.Length; i++)
            {
                LineRenderer line = _arcs[i];
                if (line == null) continue;
                Vector3 dir = _arcDir[i];
                // A frame across each arc for the jitter. A vertical arc falls back to the world
                // right axis.
                Vector3 side = Vector3.Cross(dir, Vector3.up);
                if (side.sqrMagnitude < 0.001f) side = Vector3.right;
                side.Normalize();
                Vector3 up = Vector3.Cross(dir, side);
                // Arcs shrink to 70% of their length as they fade.
                float len = _arcLen[i] * Mathf.Lerp(0.7f, 1f, k);
                for (int j = 0; j < _pts.Length; j++)
                {
                    float t = (float)j / (_pts.Length - 1);
                    // The first point stays fixed. The others wander by up to 0.28 per 7 units of
                    // length, so a 7-long arc jitters ±0.28.
                    float jitter = (j == 0 ? 0f : 0.28f) * len / 7f;
                    // Each arc starts 0.3 out from the centre.
                    _pts[j] = at + dir * (0.3f + len * t) + side * Random.Range(-jitter, jitter) + up * Random.Range(-jitter, jitter);
                }
                line.SetPositions(_pts);
                line.widthMultiplier = 0.055f * (0.4f + 0.6f * k);
                // Nearly faded arcs are hidden.
                line.enabled = k > 0.02f;
            }
        }

        private void LateUpdate()
        {
            if (_arcs == null) return;
            float age = Time.unscaledTime - _shockLit;
            // The arcs fade over 0.16 s of unscaled time. They are redrawn every frame with new
            // jitter and follow the chest.
            float k = Mathf.Clamp01(1f - age / 0.16f);
            if (k > 0f && _rb != null)
            {
                Vector3 at = _body != null && _body.BoneUpperBody != null ? _body.BoneUpperBody.position : _rb.position + Vector3.up * 1.2f;
                DrawArcs(at, k);
                if (_flash != null)
                {
                    _flash.transform.position = at;
                    _flash.intensity = 5f * k;
                }
            }
            else
            {
                // The first arc serves as the flag for whether all of them are still on, so they
                // are turned off only once.
                if (_arcs[0] != null && _arcs[0].enabled)
                {
                    foreach (LineRenderer line in _arcs)
                        if (line != null) line.enabled = false;
                }
                if (_flash != null && _flash.enabled) _flash.enabled = false;
            }
        }

        /// <summary>Low on breath: the heartbeat, the rumble, the gasping bubbles and the dimming edge.</summary>
        private void Beats(float dt, Vector3 head)
        {
            // Fear runs 0 to 1 as the breath falls from 6 to 0 with the clock running, and is 1
            // while drowning. At 3 s left it is 0.5.
            float fear = _drowning ? 1f : _clock && _breath < WarnAt ? 1f - _breath / WarnAt : 0f;
            if (fear > 0f)
            {
                // The heartbeat gap shortens from 0.95 to 0.42 s. At fear 0.5 it is 0.685.
                float gap = Mathf.Lerp(0.95f, 0.42f, fear);
                if (Time.unscaledTime - _beatAt >= gap)
                {
                    _beatAt = Time.unscaledTime;
                    _beatPulse = 1f;
                    Heartbeat(0.45f + 0.5f * fear);
                    SwingRumble.Pulse(0.2f + 0.3f * fear, 0.05f, 0.1f, 0f, 0f);
                }
                // Gasping bubbles come every 0.7 s down to every 0.25 s, counted in game time.
                if (Time.time - _mouthAt > Mathf.Lerp(0.7f, 0.25f, fear))
                {
                    _mouthAt = Time.time;
                    Bubbles(head + Vector3.up * 0.05f, 3 + (int)(6f * fear), 0.5f, 2f);
                }
            }
            _beatPulse = Mathf.MoveTowards(_beatPulse, 0f, Time.unscaledDeltaTime / 0.3f);
            // The dimming grows with fear, and each beat adds a 0.1 pulse.
            float dim = fear > 0f ? Mathf.Clamp01(0.25f + 0.65f * fear + 0.1f * _beatPulse) : 0f;
            // The vignette darkens at 1.5 per second and clears at 2.5 per second, in unscaled
            // time.
            _vignette = Mathf.MoveTowards(_vignette, dim, Time.unscaledDeltaTime * (dim > _vignette ? 1.5f : 2.5f));
        }

        private void Heartbeat(float vol)
        {
            // The source and the clip are built on the first beat. The clip is shared for all
            // instances.
            if (_heart == null)
            {
                _heart = gameObject.AddComponent<AudioSource>();
                _heart.playOnAwake = false;
                _heart.spatialBlend = 0f;
                _heart.loop = false;
            }
            if (_beatClip == null) _beatClip = BeatClip();
            _heart.PlayOneShot(_beatClip, vol);
        }

        /// <summary>A synthesized two-thump heartbeat.</summary>
        private static AudioClip BeatClip()
        {
            // 12127 samples at 22050 Hz last about 0.55 s.
            const int samples = 12127;
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / 22050f;
                float s = 0f;
                // Each thump is a decaying sine with a 5 ms fade-in (t × 200 reaches 1 at 0.005
                // s). The second thump starts 0.2 s later at 0.75 of the level.
                s += Mathf.Sin(345.5752f * t) * Mathf.Exp(-t * 20f) * Mathf.Clamp01(t * 200f);
                float t2 = t - 0.2f;
                if (t2 > 0f)
                    s += 0.75f * Mathf.Sin(289.02652f * t2) * Mathf.Exp(-t2 * 17f) * Mathf.Clamp01(t2 * 200f);
                data[i] = s * 0.9f;
            }
            AudioClip clip = AudioClip.Create("swim_heartbeat", samples, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void OnGUI()
        {
            // Drawn only on repaint events and only while the vignette shows.
            GUI.depth = 50;
            if (_vignette <= 0.003f || Event.current.type != EventType.Repaint) return;
            // A 64×64 radial mask, built once. Its alpha is clear inside radius 0.38 and opaque at
            // 1, with distances scaled down by 1.2.
            if (_vig == null)
            {
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "SwingSwimVignette";
                _vig = tex;
                Color32[] px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64f * 2f - 1f;
                        float v = (y + 0.5f) / 64f * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v) / 1.2f;
                        float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, r));
                        px[y * 64 + x] = new Color32(0, 3, 8, (byte)(a * 255f));
                    }
                }
                _vig.SetPixels32(px);
                _vig.Apply();
            }
            Color was = GUI.color;
            // The mask is tinted by the vignette's opacity, and the previous GUI colour is
            // restored after drawing.
            GUI.color = new Color(1f, 1f, 1f, _vignette);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _vig, ScaleMode.StretchToFill, true);
            GUI.color = was;
        }

        private static SwingAsk SteerTurn()
        {
            // The turn prompt shows both directions of the stick.
            SwingAsk ask = SwingAsk.Tilt(SwingBtn.LS, Vector2.right, "A / D", "TURN");
            ask.dir2 = Vector2.left;
            return ask;
        }

        private static SwingAsk SteerPitch()
        {
            return SwingAsk.Tilt(SwingBtn.RS, Vector2.down, "MOUSE", "AIM YOUR SWIM");
        }

        /// <summary>The swim's tips: floating, steering, picking a power, and a set that breathes.</summary>
        private void Teach()
        {
            float now = Time.unscaledTime;
            // While floating, the float controls are the only tip shown.
            if (_holding && _floating && SwingHud.Tips)
            {
                SwingHud.Prompt(FloatAsks, FloatAsks.Length, SwingHud.Pri.Teach, false);
                return;
            }
            // Swimming in the suit marks the suit tip as learned. The head staying under with a
            // breathing set, right after the clock ran, marks the set tip as learned.
            if (_holding && Suit && PlayerPrefs.GetInt(SuitKnownKey, 0) == 0) PlayerPrefs.SetInt(SuitKnownKey, 1);
            if (_clockWas && _headUnder && Breathes && PlayerPrefs.GetInt(SetKnownKey, 0) == 0) PlayerPrefs.SetInt(SetKnownKey, 1);
            _clockWas = _clock;

            if (_holding && (_torpedo || _thrust) && !SwingPlayerDamage.Dead)
            {
                // Steering counts as used once the bank passes 30°. The steering tip stays until
                // both steering and boost have been used.
                if (Mathf.Abs(_bankStick) > 30f) _steerUsed = true;
                if (_boost) _boostUsed = true;
                if (_steerKnown < 0) _steerKnown = PlayerPrefs.GetInt(SteerKnownKey, 0);
                if (_steerUsed && _boostUsed && _steerKnown == 0)
                {
                    _steerKnown = 1;
                    PlayerPrefs.SetInt(SteerKnownKey, 1);
                }
                // The steering tip is considered once per entry, keyed by that entry's time.
                if (_steerTipVisit != _enteredAt)
                {
                    _steerTipVisit = _enteredAt;
                    if (SwingHud.Tips && !SwingHomeScreen.HudSuppressed && _steerKnown == 0)
                    {
                        int shown = PlayerPrefs.GetInt(TipSteerKey, 0);
                        if (shown < SteerTipTimes)
                        {
                            PlayerPrefs.SetInt(TipSteerKey, shown + 1);
                            _steerTipFrom = now;
                            Debug.Log($"[SWING] swim · tip {shown + 1} of {SteerTipTimes}: the triggers' steering ({(SwingPrompt.Pad ? "pad" : "keys")})");
                        }
                    }
                }
                // The steering tip shows for SteerTipFor seconds and hides any other tip
                // meanwhile.
                if (_steerTipFrom >= 0f && now - _steerTipFrom < SteerTipFor && _steerKnown == 0)
                {
                    SwingHud.Prompt(SteerAsks, SteerAsks.Length, SwingHud.Pri.Teach, false);
                    return;
                }
            }

            if (_tipUntil > now)
            {
                // An active tip is dropped early once its condition stops holding. The verbs are
                // compared by reference to tell the two tips apart.
                bool stillTrue = ReferenceEquals(_tipAsk.verb, SuitAsk.verb) ? !Suit : Suit && !Breathes;
                if (!stillTrue)
                {
                    _tipUntil = -1f;
                    return;
                }
                SwingHud.Prompt(_tipAsk, SwingHud.Pri.Teach);
                return;
            }
            if (!SwingHud.Tips || SwingHomeScreen.HudSuppressed || SwingPlayerDamage.Dead) return;

            // The suit tip re-arms whenever the suit is on, no power is owned, or he is not
            // swimming or in the shark's hold. It is tried once per spell.
            if (Suit || !HasAnyPower || !(_holding || SwingShark.Holding)) _tipSuitTried = false;
            else if (!_tipSuitTried)
            {
                _tipSuitTried = true;
                Show(SuitAsk, TipSuitKey, SuitKnownKey);
                return;
            }

            // The set tip waits for 1.5 s under water in a suit that does not breathe.
            if (!Suit || !_headUnder || Breathes || !(_underFor > 1.5f))
            {
                _tipSetTried = false;
                return;
            }
            if (!_tipSetTried)
            {
                _tipSetTried = true;
                Show(SetAsk, TipSetKey, SetKnownKey);
            }
        }

        /// <summary>Shows a tip unless it is known or has been shown enough times.</summary>
        private void Show(SwingAsk ask, string countKey, string knownKey)
        {
            // A tip that is learned or already shown TipTimes times stays silent.
            if (PlayerPrefs.GetInt(knownKey, 0) != 0) return;
            int shown = PlayerPrefs.GetInt(countKey, 0);
            if (shown >= TipTimes) return;
            PlayerPrefs.SetInt(countKey, shown + 1);
            _tipAsk = ask;
            _tipUntil = Time.unscaledTime + TipFor;
            SwingHud.Prompt(ask, SwingHud.Pri.Teach);
            Debug.Log($"[SWING] swim · tip {shown + 1} of {TipTimes}: {ask.verb} ({(SwingPrompt.Pad ? "pad" : "keys")})");
        }

        /// <summary>A Standard-shader material with emission, or null without the shader.</summary>
        private static Material Solid(string name, Color albedo, Color emission, float gloss = 0.6f)
        {
            // Without the Standard shader this returns null, and callers skip setting the
            // material.
            Shader shader = Shader.Find("Standard");
            if (shader == null) return null;
            var mat = new Material(shader) { name = name, color = albedo };
            mat.SetFloat("_Glossiness", gloss);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
            return mat;
        }

        /// <summary>A once-subdivided icosphere of diameter 1, shared by the bubbles.</summary>
        internal static Mesh BubbleMesh()
        {
            if (_bubbleMesh != null) return _bubbleMesh;
            // The golden ratio places the twelve corners of an icosahedron, which are then pushed
            // out to radius 0.5.
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] corners =
            {
                new Vector3(-1f, t, 0f), new Vector3(1f, t, 0f), new Vector3(-1f, -t, 0f), new Vector3(1f, -t, 0f),
                new Vector3(0f, -1f, t), new Vector3(0f, 1f, t), new Vector3(0f, -1f, -t), new Vector3(0f, 1f, -t),
                new Vector3(t, 0f, -1f), new Vector3(t, 0f, 1f), new Vector3(-t, 0f, -1f), new Vector3(-t, 0f, 1f)
            };
            for (int i = 0; i < corners.Length; i++) corners[i] = corners[i].normalized * 0.5f;
            int[] faces =
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            // Wind every face outward.
            for (int i = 0; i < faces.Length; i += 3)
            {
                Vector3 a = corners[faces[i]];
                Vector3 b = corners[faces[i + 1]];
                Vector3 c = corners[faces[i + 2]];
                // A face whose normal points toward the centre has its winding swapped.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0f)
                {
                    int swap = faces[i + 1];
                    faces[i + 1] = faces[i + 2];
                    faces[i + 2] = swap;
                }
            }
            var verts = new List<Vector3>(corners);
            var mids = new Dictionary<long, int>();
            int Mid(int i0, int i1)
            {
                // The edge key orders the pair, so the two faces sharing an edge reuse one
                // midpoint. That gives 12 + 30 = 42 vertices and 80 triangles.
                long key = i0 < i1 ? (long)i0 << 32 | (uint)i1 : (long)i1 << 32 | (uint)i0;
                if (mids.TryGetValue(key, out int found)) return found;
                verts.Add(((verts[i0] + verts[i1]) * 0.5f).normalized * 0.5f);
                mids[key] = verts.Count - 1;
                return verts.Count - 1;
            }
            var tris = new List<int>(faces.Length * 4);
            for (int i = 0; i < faces.Length; i += 3)
            {
                int a = faces[i];
                int b = faces[i + 1];
                int c = faces[i + 2];
                int ab = Mid(a, b);
                int bc = Mid(b, c);
                int ca = Mid(c, a);
                // Each face splits into three corner triangles and one middle triangle.
                tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            var normals = new Vector3[verts.Count];
            // Normals point straight out from the centre, giving smooth shading.
            for (int i = 0; i < verts.Count; i++) normals[i] = verts[i].normalized;
            _bubbleMesh = new Mesh { name = "SwingSwimBubble", vertices = verts.ToArray(), normals = normals, triangles = tris.ToArray() };
            _bubbleMesh.RecalculateBounds();
            return _bubbleMesh;
        }

        /// <summary>Emits bubbles around a point under the water; each lives until it would reach the surface.</summary>
        private void Bubbles(Vector3 at, int n, float spread, float life = 2f)
        {
            if (n <= 0) return;
            // The particle system is built on first use. Its emission is off, so bubbles appear
            // only through the Emit calls below.
            if (_bubbles == null)
            {
                var go = new GameObject("SwimBubbles");
                go.transform.SetParent(transform, false);
                _bubbles = go.AddComponent<ParticleSystem>();
                _bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = _bubbles.main;
                main.playOnAwake = false;
                main.startSpeed = 0f;
                main.startLifetime = 1.6f;
                main.startSize = 0.05f;
                // Negative gravity makes the bubbles rise, and the drag limit slows the initial
                // scatter.
                main.gravityModifier = -0.15f;
                main.maxParticles = 1200;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule emission = _bubbles.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = _bubbles.shape;
                shape.enabled = false;
                ParticleSystem.LimitVelocityOverLifetimeModule limit = _bubbles.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = 1.4f;
                limit.multiplyDragByParticleSize = false;
                ParticleSystem.ColorOverLifetimeModule fade = _bubbles.colorOverLifetime;
                fade.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.85f, 0.75f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                renderer.mesh = BubbleMesh();
                renderer.sharedMaterial = Solid("SwingSwimBubble", new Color(0.78f, 0.88f, 0.95f), new Color(0.35f, 0.5f, 0.6f), 0.95f);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _bubbles.Play();
            }
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = at + Random.insideUnitSphere * 0.35f * spread;
                // Points within 0.05 of the surface, or above it, are skipped. Points with no
                // water found are still emitted.
                if (WaterAt(pos, out float top, out _) && pos.y > top - 0.05f) continue; // no bubbles in the air
                float rise = Random.Range(0.5f, 1.6f);
                emit.position = pos;
                emit.velocity = Vector3.up * rise + Random.insideUnitSphere * 0.5f * spread;
                emit.startSize = Random.Range(0.02f, 0.07f);
                // Lifetime is cut to roughly the time to reach the surface. From 1 below at a rise
                // of 1.1 that is 1 / 2.0 = 0.5 s.
                float toSurface = WaterAt(pos, out float surface, out _) ? (surface - pos.y) / (rise + 0.9f) : 2f;
                // The shorter of a random share of life and the time to the surface, never below
                // 0.05 s.
                emit.startLifetime = Mathf.Min(Random.Range(0.4f, 1f) * life, Mathf.Max(0.05f, toSurface));
                emit.startColor = new Color(0.85f, 0.95f, 1f, Random.Range(0.45f, 0.85f));
                _bubbles.Emit(emit, 1);
            }
        }
    }
}
