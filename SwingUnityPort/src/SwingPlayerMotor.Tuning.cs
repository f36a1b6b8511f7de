/*
 * Declares the motor's tuning surface and working state as fields only, with no methods: four
 * enums, then Header-grouped dials for ground running, the RB skid, RT boost, flight, jumping,
 * wall crawl and wall runs, collision, the first-person neck and the flight smash. Private timers,
 * reusable hit buffers and caches sit among them. Unity stores public fields without
 * [NonSerialized] with the scene, so a stored value replaces the initializer written here on load.
 * The [NonSerialized] fields always start from these initializers. The static members are shared
 * by every motor instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        /// <summary>
        /// Speed is the first member, so it is the value of any VaultStyle field that is never
        /// assigned.
        /// </summary>
        public enum VaultStyle { Speed, Kong, Hurdle }

        /// <summary>
        /// None is 0, the default, so an AheadMove that is never set reads as None rather than as a
        /// move.
        /// </summary>
        public enum AheadMove
        {
            None,
            Vault,
            Climb,
            RunUp,
            BigWall,
        }

        /// <summary>
        /// Private and nested, so only SwingPlayerMotor can name it; Window is the default value.
        /// </summary>
        private enum ArcKind
        {
            Window,
            Vault,
            Mantle,
            Ledge,
        }

        /// <summary>
        /// Bar is the default value of an unassigned HangKind.
        /// </summary>
        private enum HangKind
        {
            Bar,
            Rope,
            Zip,
        }

        [Header("Ground locomotion — source values converted to metres")]
        public float walkSpeed = 2.2189348f;
        /// <summary>
        /// Range only shapes the inspector slider; a value assigned from code is not clamped by it,
        /// and the same holds for every Range below.
        /// </summary>
        [Range(0.05f, 0.95f)] public float walkZone = 0.39f;
        public float runSpeed = 10.6508875f;
        public float sprintMultiplier = 1.55f;
        public float airAcceleration = 35.502956f;
        public float groundFriction = 20f;
        public float airDrag = 0.08f;

        /// <summary>
        /// The Range floor of 0.05 keeps some steering friction even at the slider's minimum, so
        /// the wish-direction pull is weakened but never fully removed.
        /// </summary>
        [Header("SPEED — RB skid/drift")]
        [Tooltip("RB while running and turning: a car-drift carry-through. Multiplies groundFriction only (steering authority), so the wish-direction pull that normally redirects him weakens and he slides wide into the turn instead of snapping onto the new heading. Does not touch the Flash-stop case.")]
        [Range(0.05f, 1f)] public float driftSteerFriction = 0.35f;
        [Tooltip("Friction GRIP while sliding through a turn (RB + turning). Below 1 so he keeps more speed through the slide than an ordinary turn would cost him.")]
        [Range(0.1f, 1f)] public float driftSlideGrip = 0.45f;
        /// <summary>
        /// Worked example at the default run speed: from 10.65 m/s at 90 m/s^2 he stops in about
        /// 0.12 s over 10.65^2 / 180, about 0.63 m. At double the entry speed the distance
        /// quadruples to about 2.5 m.
        /// </summary>
        [Tooltip("RB held roughly straight — the classic Flash stop. A CONSTANT deceleration in m/s^2, not a friction multiplier. USER-REPORTED: routing this through StepGroundPlane's friction model (like the turn case) made it decelerate hardest at high speed and taper off near zero — the exponential-decay signature of something like air drag, which reads as slamming into a wall, not skidding. Real kinetic friction is roughly SPEED-INDEPENDENT, so a real skid decelerates at a constant rate — which is exactly why real skid distance scales with entry speed squared (d = v^2 / 2a): a fast entry gives a proportionally longer, more dramatic slide, not just a quicker stop. Applied directly in TickFreeMovement, bypassing StepGroundPlane entirely for this one case.")]
        [Range(10f, 200f)] public float driftBrakeDeceleration = 90f;
        [Tooltip("Degrees between his travel and the stick before RB reads as a TURN (the crouch/reach drift pose) rather than STRAIGHT (the Flash-stop pose). Below this angle he is running straight enough that a skid should read as a dead stop, not a carve.")]
        [Range(5f, 60f)] public float driftTurnAngle = 22f;
        [Tooltip("Degrees BELOW driftTurnAngle before a turn reverts to STRAIGHT. Deliberately lower than the entry angle — MEASURED (wallrun_095523, RB pressed mid hard-turn): a single shared threshold flickered turn/straight every frame, because the regime each side picks reshapes the very velocity the angle is measured from next frame (brake straightens his heading -> reads as straight -> brake -> loose-turn friction lets it drift wide again -> reads as a turn -> loose again -> loop). A gap between the two thresholds means a frame landing in it just keeps whatever it already was, which breaks the loop.")]
        [Range(2f, 40f)] public float driftTurnAngleExit = 10f;
        [Tooltip("How fast the heading used for the turn/straight angle test chases his actual velocity direction. Lower than instant on purpose — see driftTurnAngleExit: reading the RAW velocity direction fed the same feedback loop the hysteresis fixes, since one frame's regime-induced kink was read back as the next frame's decision input. This filters that out.")]
        [Range(2f, 30f)] public float driftHeadingSmooth = 10f;
        /// <summary>
        /// With runSpeed at 10.65 m/s the gate is about 9.05 m/s. With boost's 1.4 applied to the
        /// run speed it would be 0.85 x 14.91, about 12.7 m/s.
        /// </summary>
        [Tooltip("Minimum speed, as a fraction of the active run speed, before RB does anything at all. USER-REQUESTED: raised from 0.55 to gate the whole mechanic to a near-full sprint — a skid should read as a deliberate, dramatic move made at top speed, not something that can trigger out of a jog.")]
        [Range(0.2f, 1f)] public float driftMinSpeedFraction = 0.85f;
        [Tooltip("How fast the drift / Flash-stop pose blends ease toward their target, each way. Computed every physics step regardless of which branch below actually runs, so the blend decays cleanly even on a frame that takes him onto a wall or into a climb instead of freezing mid-pose.")]
        [Range(2f, 20f)] public float driftPoseSettle = 9f;
        /// <summary>
        /// Starts as world forward, so before it is first updated the angle test measures against
        /// +Z.
        /// </summary>
        private Vector3 _driftTravelDir = Vector3.forward;

        /// <summary>
        /// Applied to the default runSpeed, 1.4 gives about 14.91 m/s.
        /// </summary>
        [Header("SPEED — RT boost")]
        [Tooltip("Run-speed multiplier while boosting.")]
        [Range(1.05f, 2f)] public float boostSpeedMultiplier = 1.4f;
        /// <summary>
        /// A full meter lasting 1.8 s drains at about 0.56 of the meter per second.
        /// </summary>
        [Tooltip("Seconds a full meter lasts under continuous boost.")]
        [Range(0.5f, 5f)] public float boostMaxDuration = 1.8f;
        /// <summary>
        /// Refilling in 3 s is about 0.33 of the meter per second, so each second of boost costs
        /// about 1.7 s of recharge.
        /// </summary>
        [Tooltip("Seconds to fully recharge an empty meter while not boosting.")]
        [Range(0.5f, 8f)] public float boostRechargeTime = 3f;
        /// <summary>
        /// At those rates, a boost started on the 0.2 minimum lasts about 0.36 s, and an empty
        /// meter climbs back to 0.2 after 0.6 s.
        /// </summary>
        [Tooltip("Minimum meter fraction required to START a boost — stops him re-triggering off a sliver of charge for a one-frame flicker.")]
        [Range(0f, 0.6f)] public float boostMinToStart = 0.2f;
        [Tooltip("How fast BoostBlend (read by the camera for its FOV kick) eases toward on/off. The speed change itself is instant — topSpeed is just a number, nothing to glitch by snapping it — this is purely for the camera not to whip-pan its FOV.")]
        [Range(2f, 20f)] public float boostBlendSettle = 8f;
        /// <summary>
        /// Starts at 1, a full meter, so a boost can begin on the first frame.
        /// </summary>
        private float _boostMeter = 1f;

        [Header("FLIGHT — LS = elevator/aileron, RT throttle")]
        [Tooltip("Maximum pitch attitude, degrees off level. The nose can be held anywhere in +-this; 90 would allow straight up/down.")]
        [Range(30f, 90f)] public float flightMaxPitchDeg = 75f;
        [Tooltip("ON = real aircraft / yoke: PULL BACK to climb, push forward to dive. " +
                 "OFF = stick forward/up climbs.\n\n" +
                 "This has now been flipped both ways in play and is back as a checkbox on purpose — it is a taste call, " +
                 "not a bug, and it is the one setting worth deciding with the pad in your hands. TICK IT IN THE " +
                 "INSPECTOR WHILE IN PLAY MODE and you can feel both inside one flight.\n\n" +
                 "Nothing else in the flight code depends on which way it points: the rig, the pose and the camera all " +
                 "read the resulting ATTITUDE, never the stick, so it is safe to flip at any moment.\n\n" +
                 "WATCH THIS ONE. It is serialised onto the scene's motor, and Unity restores the stored value over the " +
                 "code default on every reload — this exact field once read true in the inspector while the file said " +
                 "false, and flight stayed inverted through the recompile that \"fixed\" it. That is why it is in " +
                 "ResetFlightTunables: right-click the component header to force code and scene back into agreement.")]
        public bool flightInvertPitch = true;
        /// <summary>
        /// Held at full stick from level, 120 deg/s reaches the 75-degree cap in about 0.63 s.
        /// </summary>
        [Tooltip("Elevator authority, degrees per second of pitch change while the stick is held. " +
                 "This is a RATE, not a target: the nose keeps coming up for as long as you hold back, and it STAYS where you left it when you centre the stick — which is what a plane does, and the main thing that stopped this feeling like one. " +
                 "Held to full deflection it still runs into flightMaxPitchDeg, so full-stick behaves the way the old direct mapping did.")]
        [Range(30f, 400f)] public float flightPitchRate = 120f;
        /// <summary>
        /// At 55 deg/s the nose comes back from the 75-degree cap in about 1.4 s. At 0 the return
        /// step is zero and the pitch holds.
        /// </summary>
        [Tooltip("How fast the nose returns to LEVEL once the stick is centred, degrees per second. " +
                 "A real plane holds whatever attitude you trim it to; this bleeds back so you cannot get lost pointing at the ground with no instruments. " +
                 "Set it to 0 for a true yoke that holds its pitch forever, or high for something close to the old snap-back-to-level behaviour.")]
        [Range(0f, 240f)] public float flightPitchAutoLevel = 55f;
        /// <summary>
        /// The slider tops out at 85, where tan(bank) is about 11.4 against about 2.1 at the 65
        /// default, so the turn would be roughly five times harder before flightMaxTurnRate caps
        /// it.
        /// </summary>
        [Tooltip("Maximum bank (roll) angle in degrees. This is the whole turning mechanism — see flightTurnFromBank — so it also sets how hard he can turn at all.")]
        [Range(10f, 85f)] public float flightMaxBankDeg = 65f;
        /// <summary>
        /// A stick reading of 0.1 falls inside the 0.12 deadzone and counts as centred; 0.15 counts
        /// as held.
        /// </summary>
        [Tooltip("How far off centre the stick must be before it counts as an input rather than as released. " +
                 "Only matters because the controls are RATES now: without a deadzone, a stick that rests at 0.02 would creep the nose or the wings round forever instead of levelling off.")]
        [Range(0f, 0.4f)] public float flightStickDeadzone = 0.12f;
        /// <summary>
        /// From wings level, full stick reaches the 65-degree bank cap in about 0.34 s, that is 65
        /// / 190.
        /// </summary>
        [Tooltip("Aileron authority, degrees per second of roll while the stick is held. " +
                 "Same rate-not-target reasoning as the elevator: roll in, let go, and he STAYS banked — so a turn is something you commit to and then ride, instead of something you have to keep holding the stick through.")]
        [Range(30f, 500f)] public float flightBankRate = 190f;
        [Tooltip("How fast the wings return to LEVEL once the stick is centred, degrees per second. " +
                 "Because bank IS the turn, this is really \"how long a turn keeps going after you let go\" — at the default a full 65-degree bank washes out over about a second and a half, so the turn holds long enough to feel committed but always recovers. " +
                 "0 = a true plane that stays in the bank until you roll out of it yourself.")]
        [Range(0f, 240f)] public float flightBankAutoLevel = 40f;
        /// <summary>
        /// The bank-to-turn gain multiplies the whole coordinated-turn rate, so 2 doubles the yaw
        /// at any bank and speed until flightMaxTurnRate takes over.
        /// </summary>
        [Tooltip("Gain on the COORDINATED TURN. The real relation for an aircraft in a balanced turn is " +
                 "yawRate = g*tan(bank)/v — which is why banking turns you, why a steeper bank turns harder, and why the " +
                 "SAME bank turns lazier the faster you are going. That speed dependence is most of what makes flight read as an airplane instead of a cursor, so it is modelled directly rather than approximated with a flat turn rate. " +
                 "1 = textbook; raise it for arcade-tight turns.")]
        [Range(0.2f, 4f)] public float flightTurnFromBank = 1.35f;
        /// <summary>
        /// The cap applies after the gain, so raising flightTurnFromBank stops adding turn once
        /// this rate is reached.
        /// </summary>
        [Tooltip("Hard ceiling on the coordinated turn, degrees/second, so a near-90-degree bank or a near-stall speed cannot produce an absurd or infinite yaw rate (tan() blows up, and so does dividing by a small speed).")]
        [Range(20f, 360f)] public float flightMaxTurnRate = 150f;
        /// <summary>
        /// With the 22 m/s floor, a flier at 10 m/s turns as if at 22, and at 44 m/s the same bank
        /// gives half the 22 m/s rate because the divisor doubles.
        /// </summary>
        [Tooltip("Speed used as the FLOOR of the coordinated turn's divisor. Below this, turning stops getting tighter as he slows — without it, a nearly-stopped flier pivots on a dime.")]
        [Range(5f, 60f)] public float flightTurnRefSpeed = 22f;
        /// <summary>
        /// Thrust sets the drag-limited top speed together with flightQuadraticDrag, so changing
        /// either moves it.
        /// </summary>
        [Tooltip("Throttle: acceleration along the nose, m/s^2, while RT is held.")]
        [Range(20f, 400f)] public float flightThrustAccel = 165f;
        [Tooltip("How fast VELOCITY swings around to line up with the nose — the wing's grip on the air, and his inertia. " +
                 "Low = a heavy airliner that carries wide through a turn; high = an arcade jet that goes wherever it points. " +
                 "This is what makes a bank read as carving rather than snapping.")]
        [Range(0.5f, 12f)] public float flightHeadingTrackRate = 3.2f;
        /// <summary>
        /// By the tooltip's formula, the defaults give sqrt(165 / 0.035), about 68.7 m/s. Doubling
        /// the drag lowers that by a factor of about 1.41 to about 48.6 m/s.
        /// </summary>
        [Tooltip("QUADRATIC drag (proportional to speed squared), which is what air actually does. This " +
                 "replaced a hard speed clamp, and the difference is the whole energy game: with a v^2 law he has a real " +
                 "terminal speed, a dive genuinely runs him faster than level flight and a climb genuinely bleeds him off, " +
                 "because gravity's contribution now shows up as speed instead of being erased by a clamp every frame. Terminal speed is sqrt(flightThrustAccel / this).")]
        [Range(0.002f, 0.2f)] public float flightQuadraticDrag = 0.035f;
        /// <summary>
        /// By the same formula, steady thrust alone settles near 69 m/s, about half this ceiling.
        /// </summary>
        [Tooltip("SAFETY ceiling only, m/s. Real limiting is the quadratic drag above; this exists so nothing " +
                 "(a boost, a smash, a physics spike) can hand flight an unbounded speed.")]
        [Range(20f, 300f)] public float flightMaxSpeed = 140f;
        /// <summary>
        /// With the default gravity, 0.5 gives about 11.48 m/s^2 in flight against 22.96 on foot.
        /// </summary>
        [Tooltip("Gravity is NOT switched off while flying — a wing holds him up, so gravity is scaled down and left to do its work. It is applied as a real vector, which is what lets a dive trade altitude for speed and a climb trade it back. " +
                 "Separate multiplier on the same `gravity` field so it never touches the ordinary jump/fall arc.")]
        [Range(0.1f, 1.5f)] public float flightGravityScale = 0.5f;
        /// <summary>
        /// Lift below this speed goes with the square of speed, so at 14 m/s, half of 28, the wing
        /// carries (14/28)^2 = 25% of his weight.
        /// </summary>
        [Tooltip("Speed at which the wing fully carries his weight, m/s. " +
                 "THE MISSING FORCE: thrust pushed along the nose and gravity pulled down, and nothing ever held him UP — so with the stick centred and the nose auto-levelled to horizontal he still sank, and his body sat at a visible angle to his own flight path. That reads exactly like a stuck dive input even though nothing is being pressed.\n\n" +
                 "At or above this speed, level and unbanked, lift cancels gravity exactly and level flight HOLDS ALTITUDE. Below it lift falls off with the square of speed, so a slow flier mushes and sinks the way a real wing does near a stall. Raise it to make him need more speed to stay up.")]
        [Range(5f, 80f)] public float flightLiftRefSpeed = 28f;
        /// <summary>
        /// At 75 deg/s, the nose takes about 1.2 s to follow a 90-degree camera swing.
        /// </summary>
        [Tooltip("USER-REQUESTED: \"the camera should drive it too ... from up here he should be going down.\" " +
                 "Degrees per second that the nose swings toward wherever the CAMERA is looking, while the stick is centred. Aim the shot down and he noses down and follows it; aim it round and he comes round.\n\n" +
                 "It only acts on an axis the stick is NOT touching, so it never fights you: hold the stick and the control surfaces win outright, release it and the camera takes him. That also replaces the auto-level on pitch — the camera aim IS the thing he settles to now. " +
                 "0 disables it and gives the pure aircraft, where only the stick can point him.")]
        [Range(0f, 240f)] public float flightAimFollowRate = 75f;
        [Tooltip("How much his BODY'S HEADING follows the direction he is actually travelling rather than the direction his nose is pointed, 0-1. The yaw half of the rig's flightBodyFollowsPath, which only ever controlled pitch.\n\n" +
                 "That asymmetry was measurable: telemetry put the body 170 degrees from the path — pointing nearly backwards — and the error was WORST when bank was near zero, i.e. exactly during camera-led turns. Steering with the camera swings the nose at flightAimFollowRate while velocity only comes round at flightHeadingTrackRate, so the body snapped to the new heading and left his travel behind, and he flew sideways until the two met.")]
        [Range(0f, 1f)] public float flightFacingFollowsPath = 1f;
        /// <summary>
        /// Each tap adds 360 degrees to the target, so three quick taps set a target 1080 degrees
        /// away.
        /// </summary>
        [Tooltip("D-PAD BARREL ROLL. USER-REQUESTED: \"fix d-pad spins for flight, corkscrew should be different like Superman\", then \"just one per tap and no recoil spin back fast.\"\n\n" +
                 "ONE TAP IS ONE FULL ROTATION. Each press adds 360 degrees to a running target and he travels toward it; he never travels away from it, so a roll cannot wind backwards no matter when you let go. That is the no-recoil guarantee, and it is structural rather than tuned — there is simply no code path that reverses him.\n\n" +
                 "Because the target only ever moves in whole turns, rest is always a whole turn, which is the same orientation as level. Nothing has to unwind him at the end.\n\n" +
                 "Tapping again mid-roll stacks another turn onto the target, and the spin simply keeps going and speeds up rather than restarting.\n\n" +
                 "The acrobatic corkscrew was wrong here because it rolls the trick root about ITS Y, his head-to-toe axis while UPRIGHT. The prone rotation is applied below that root, so on a flier it became a pirouette about the world vertical — he swapped end for end instead of rolling. This turns about the line he is flying, which is only his long axis once prone, so it is applied with the pose in SwingProceduralRig.")]
        [Range(0.08f, 1.2f)] public float flightSpinSettleTime = 0.22f;
        /// <summary>
        /// A start of -9 lies in the past for any non-negative clock, so a time-since test against
        /// it reads as long ago on the first frame.
        /// </summary>
        private float _rtDownAt = -9f;

        /// <summary>
        /// Same -9 start as above.
        /// </summary>
        private float _flyStartedAt = -9f;

        /// <summary>How fast the locked Superman flight pose (SwingProceduralRig) eases in/out of the
        /// ordinary running pose when RT is pressed/released. Purely cosmetic — Flying itself is never
        /// eased (see the note on Flying), only how the body commits to showing it.</summary>
        [Tooltip("How fast the locked Superman flight pose (SwingProceduralRig) eases in/out of the ordinary running pose when RT is pressed/released. Purely cosmetic — Flying itself is never eased (see the note on Flying), only how the body commits to showing it.")]
        [Range(2f, 20f)] public float flightPoseSettle = 8f;

        /// <summary>
        /// flightGravityScale multiplies this same value, so changing it also changes flight's sink
        /// and dive.
        /// </summary>
        [Header("Jump / gravity")]
        public float gravity = 22.9554f;
        public float fallMultiplier = 1.35f;
        public float jumpVelocity = 19.526627f;
        public float gunnerJumpVelocity = 3.2f;
        /// <summary>
        /// This and the base combo fields below are [NonSerialized]: the inspector neither shows
        /// nor stores them, and every run starts from the values written here.
        /// </summary>
        [System.NonSerialized] public float baseJumpVelocity = 5.7f;
        /// <summary>
        /// Holds exactly three entries, one per listed step, like baseComboJumpDrive below.
        /// </summary>
        [System.NonSerialized]
        public float[] baseComboJumpHeight =
        {
            1f,
            1.1f,
            1.2f,
        };
        [System.NonSerialized]
        public float[] baseComboJumpDrive =
        {
            1f, 1.26f, 1.38f,
        };
        [System.NonSerialized] public float baseComboDriveCeiling = 1.5f;
        /// <summary>
        /// Per its tooltip this scales combo steps too, so the third step's 1.2 height becomes 1.2
        /// x 1.35 = 1.62 of the source height.
        /// </summary>
        [Tooltip("Straight multiplier on every jump, combo steps included. 1 is the source's own height.")]
        [Range(0.5f, 2.5f)] public float jumpBoost = 1.35f;
        [Tooltip("How much of the jump full speed eats. Source is 0.58; lower keeps more height at speed.")]
        [Range(0f, 0.8f)] public float speedJumpFlatten = 0.35f;
        public float jumpTapVelocity = 6.8047333f;
        /// <summary>
        /// At Unity's default 0.02 s fixed step, the 0.09 s coyote window spans 4.5 steps and the
        /// 0.12 s buffer spans 6.
        /// </summary>
        public float coyoteTime = 0.09f;
        public float jumpBufferTime = 0.12f;
        public float terminalVelocity = 55f;

        private float _ceilingPitch = 90f;

        /// <summary>
        /// None of the wall crawl dials carry a Range, so the inspector accepts any value for them,
        /// negatives included.
        /// </summary>
        [Header("Wall crawl")]
        public float crawlSpeed = 5.029586f;
        public float crawlInertiaCarry = 0.42f;
        public float climbJump = 13.313609f;
        public float crawlResponse = 22f;
        public float crawlRelease = 11f;
        public float crawlAimResponse = 18f;
        public float wallProbeDistance = 0.72f;
        public float wallStickAcceleration = 32f;
        public float wallSlide = 0.985f;
        public float wallGraceTime = 0.06f;

        /// <summary>
        /// Like the crawl dials, these carry no Range or Tooltip and are bounded only by what is
        /// typed in.
        /// </summary>
        [Header("Three-stage wall jump — source slider defaults")]
        public float wallGatherTime = 0.25f;
        public float wallComboTime = 2.2f;
        public float wallJumpDistance = 1.7f;
        public float wallJumpUp = 1.35f;
        public float wallJumpClearance = 4f;
        public float wallJumpRegrab = 1f;
        public float wallPushInertia = 0.48f;
        public float wallHoldDetachTime = 0.34f;
        public float wallHoldDetachPush = 0.78f;

        /// <summary>
        /// webWallRunSpeed defaults to exactly runSpeed's 10.6508875, but the two are separate
        /// fields, so changing one leaves the other as it is.
        /// </summary>
        [Header("Web wall run — source webWall* dials")]
        public float webWallWalkSpeed = 2.9585798f;
        public float webWallWalkZone = 0.58f;
        public float webWallRunSpeed = 10.6508875f;
        public float webWallRunResponse = 15.5f;
        public float webWallRunRelease = 20f;
        public float webWallGravity = 0.3f;
        public float webWallGravityFast = 0.8f;
        public float webWallStickySpeed = 2.0710058f;
        public float webWallImpactKeep = 0.65f;
        public float webWallCarve = 7f;
        public float webWallCarveBleed = 0.22f;
        public float webWallSlideSpeed = 13.017751f;
        public float webWallRunSteer = 0.9f;
        public float webWallJumpDistance = 2.7f;
        public float webRunGraceTime = 0.14f;
        public float webWallInertia = 0.55f;

        /// <summary>
        /// A 10 m/s inward hit becomes 9.6 m/s along the wall at 0.96, against 6.5 m/s at the web
        /// run's 0.65.
        /// </summary>
        [Header("Super speed wall run")]
        [Tooltip("Fraction of the inward smack turned into along-wall speed. 1 loses nothing.")]
        [Range(0.3f, 1f)] public float speedWallImpactKeep = 0.96f;
        [Tooltip("Gravity on the wall at speed. The web run uses a HEAVIER number than its slow one because the rope carries it; with no rope, heavy gravity at speed is what peels you off mid-run.")]
        [Range(0f, 1f)] public float speedWallGravityFast = 0.42f;
        [Tooltip("What a turn costs, per second. The web run pays 0.22.")]
        [Range(0f, 0.6f)] public float speedWallCarveBleed = 0.05f;
        /// <summary>
        /// At the defaults the release speed is 2.2 x 2.071, about 4.56 m/s of plane speed.
        /// </summary>
        [Tooltip("Plane speed below which the ability lets go of the wall, as a multiple of webWallStickySpeed. THIS IS WHAT STOPS YOU WALKING AROUND A BUILDING: no speed, no wall.")]
        [Range(1f, 5f)] public float speedWallHoldSpeed = 2.2f;

        /// <summary>
        /// Defaults to Unity's DefaultRaycastLayers, every layer except Ignore Raycast. A mask
        /// stored in the scene replaces it.
        /// </summary>
        [Header("Collision")]
        public LayerMask environmentMask = Physics.DefaultRaycastLayers;
        /// <summary>
        /// Example: looking 110 degrees off his facing with the 80-degree limit leaves 30 degrees
        /// for the body to turn through.
        /// </summary>
        [Header("First-person neck")]
        [Tooltip("USER-REQUESTED, 2026-09-06: \"make sure first person doesnt crane his neck backwards at his back. Realist neck.\" Past this many degrees between where he is FACING and where he is LOOKING, the body turns to take up the difference instead of the neck doing it alone. ~80 is about a real neck's yaw range.")]
        [Range(30f, 150f)] public float neckYawLimitDegrees = 80f;

        [Tooltip("How quickly the body comes round once the neck limit is exceeded. Higher snaps, lower drifts.")]
        [Range(1f, 20f)] public float neckFollowRate = 7f;

        [Tooltip("Off restores the old behaviour — view and body fully independent in first person.")]
        public bool firstPersonNeckLimit = true;
        public float groundProbeDistance = 0.28f;
        /// <summary>
        /// Expressed as a ground normal's up component, 58 degrees is cos 58, about 0.53.
        /// </summary>
        public float maxGroundSlope = 58f;
        /// <summary>
        /// Same negative-start timestamp pattern as the flight timers above.
        /// </summary>
        private float _roofAt = -9f;
        /// <summary>
        /// Allocated once and readonly, so the array is reused and a query into it can return at
        /// most 16 hits.
        /// </summary>
        private readonly RaycastHit[] _markHits = new RaycastHit[16];
        private float _wallRunSide = 1f;
        private float _wallCorkDirection = 1f;
        /// <summary>
        /// Fixed at 8 slots; an overlap query into it cannot report more than 8 colliders.
        /// </summary>
        private readonly Collider[] _penetrationHits = new Collider[8];

        private float _wallGuardSaidAt = -10f;
        /// <summary>
        /// A separate 8-slot buffer, so its results do not overwrite _markHits or _penetrationHits.
        /// </summary>
        private readonly RaycastHit[] _wallGuardHits = new RaycastHit[8];
        /// <summary>
        /// Starts at -1, while _onStairAt starts at -10; both lie in the past at start.
        /// </summary>
        private float _stepEdgeAt = -1f;
        private float _onStairAt = -10f;

        [Header("FLIGHT SMASH — traffic")]
        [Tooltip("Radius the smash throws CARS, in source units. Wider than the 19 it uses on people " +
                 "(2.8m), because a car is about 30 units long on its own — at the people radius the " +
                 "shockwave could not reach the far end of the vehicle it landed beside. " +
                 "42 is ~6.2m: the cars immediately around the impact, without clearing the whole street.")]
        [Range(10f, 120f)] public float flightSmashCarRadius = 42f;

        /// <summary>
        /// With the linear falloff, a car halfway to the 42-unit rim, at 21 units, gets about 95 of
        /// the 190.
        /// </summary>
        [Tooltip("Launch speed given to a car at the centre of the smash, in source units/sec, falling off " +
                 "linearly toward the rim like the people passes. GoLoose divides by the vehicle's mass, " +
                 "so a truck shifts less than a sedan for the same hit.")]
        [Range(20f, 320f)] public float flightSmashCarShove = 190f;

        [Tooltip("Damage to a car at the centre. CAR_WRECK_HP is 6, so the default writes off a direct " +
                 "hit and leaves cars near the rim dented and still driveable.")]
        [Range(0f, 12f)] public float flightSmashCarDamage = 6f;

        /// <summary>
        /// Private, so unlike the public dials it has no inspector entry and keeps this 0.55 unless
        /// code changes it.
        /// </summary>
        private float _vaultHump = 0.55f;
        /// <summary>
        /// Identity is no rotation, so this leaves orientation unchanged until it is set.
        /// </summary>
        private Quaternion _lieRot = Quaternion.identity;

        /// <summary>
        /// On by default and [NonSerialized], so the inspector cannot turn it off; it starts true
        /// every run.
        /// </summary>
        [System.NonSerialized] public bool logFreeRun = true;
        /// <summary>
        /// The private setters let other classes read the latest trace and its time while only
        /// SwingPlayerMotor writes them.
        /// </summary>
        public string LastFreeRunTrace { get; private set; } = "";
        public float LastFreeRunTraceAt { get; private set; } = -1f;

        /// <summary>
        /// The free wall-run minimum of 9 is half the 18 run speed. Like every [NonSerialized]
        /// field here, these take effect only from code.
        /// </summary>
        [System.NonSerialized] public float freeWallRunSpeed = 18f;
        [System.NonSerialized] public float freeWallRunMinSpeed = 9f;
        [System.NonSerialized] public float freeWallRunSeconds = 1.2f;
        [System.NonSerialized] public float freeWallRunGravityStart = 0.25f;
        [System.NonSerialized] public float freeWallRunGravityEnd = 0.6f;
        [System.NonSerialized] public float freeWallRunPeelDrop = 4.5f;
        [System.NonSerialized] public float freeWallRunBleed = 2.2f;
        [System.NonSerialized] public float freeWallRunLeanDegrees = 16f;
        [System.NonSerialized] public float freeWallRunFootHeight = 0.2f;
        [System.NonSerialized] public float barLength = 2f;
        /// <summary>
        /// The three height limits rise in equal 1.2 m steps: 2.4, 3.6 and 4.8.
        /// </summary>
        [System.NonSerialized] public float mantleMaxHeight = 2.4f;
        [System.NonSerialized] public float runUpMaxHeight = 3.6f;
        [System.NonSerialized] public float runUpBigMaxHeight = 4.8f;

        /// <summary>
        /// Starts as identity, no rotation, with 0.22 held alongside as a duration.
        /// </summary>
        private Quaternion _tiltCarry = Quaternion.identity;
        private float _tiltCarryTime = 0.22f;

        /// <summary>
        /// Not serialized, so the 9.3 and 0.42 here are the values every run starts with.
        /// </summary>
        [System.NonSerialized] public float rollMinImpact = 9.3f;
        [System.NonSerialized] public float rollDuration = 0.42f;

        [Tooltip("Seconds between free-run moves that still count as one chain.")]
        [Range(1f, 5f)] public float flowWindow = 2.5f;
        /// <summary>
        /// The defaults cap the bonus at 0.03 x 5 = +15%. The slider maxima, 0.1 and 10 beats,
        /// would allow +100%.
        /// </summary>
        [Tooltip("Sprint-speed bonus per beat of flow, as a fraction: 0.03 is +3% a beat, up to flowSpeedBeats beats.")]
        [Range(0f, 0.1f)] public float flowSpeedPerBeat = 0.03f;
        [Range(1, 10)] public int flowSpeedBeats = 5;
        /// <summary>
        /// Readable from outside the class, written only inside SwingPlayerMotor.
        /// </summary>
        public string FlowLast { get; private set; } = "";
        /// <summary>
        /// The -1 start lies in the past, so a window test against it such as flowWindow finds no
        /// chain at start.
        /// </summary>
        private float _flowAt = -1f;
        private float _ticTacAt = -1f;
        private float _arcHandSide = 1f;
        private float _arcStepLead = 1f;

        /// <summary>
        /// Private string state; any comparison against these should use the same literals that
        /// assign them.
        /// </summary>
        private string _arcPhase = "";
        private string _arcObstacle = "";
        private float _leapScale = 1f;
        /// <summary>
        /// Both deadlines start at -10, already behind any non-negative clock.
        /// </summary>
        private float _runUpUntil = -10f;
        private float _aimedFlightUntil = -10f;
        /// <summary>
        /// Holds up to 24 colliders; a larger set cannot fit in it.
        /// </summary>
        private readonly Collider[] _vaultIgnored = new Collider[24];
        /// <summary>
        /// The 256 only presizes the table; it grows past that as entries are added.
        /// </summary>
        private readonly Dictionary<int, bool> _stairs = new Dictionary<int, bool>(256);

        /// <summary>
        /// Static and readonly: every motor shares one set, the reference never changes and its
        /// contents stay mutable. Entries live as long as the type stays loaded, not as long as a
        /// motor does.
        /// </summary>
        public static readonly HashSet<Collider> RampsThatHold = new HashSet<Collider>();
        /// <summary>
        /// Public, static and not shown in the inspector. Any assignment changes it for every motor
        /// at once.
        /// </summary>
        public static float IndoorPace = 5f;
        /// <summary>
        /// Static and shared by all instances. The -10 start lies before any frame count.
        /// </summary>
        private static int _loadFrame = -10;
    }
}
