/*
 * Drives the player camera each frame: Update turns look input into world yaw and pitch targets
 * (_yaw, _pitch), and LateUpdate builds the lens pose and field of view from them after the
 * character has moved. LateUpdate picks a shot in a fixed priority. A parachute release or wall
 * exit captures a pose to ease out of. A wall-space orbit is computed and then written over the
 * final pose. The driver or ride camera, gunner first person, the menu photo orbit and plain first
 * person each return early when they take the lens. Otherwise the third-person follow shot eases a
 * smoothed _camYaw/_camPitch toward the targets, places the lens behind a focus point, resolves
 * collisions, then rolls and widens it. Public look methods keep _yaw, _camYaw and _previousCamYaw
 * shifted together so outside turns do not register as camera turn rate.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// An execution order above the default 0 runs this component's Update and LateUpdate after
    /// default-ordered scripts, so whatever those moved this frame is already in place when the
    /// lens reads it.
    /// </summary>
    [DefaultExecutionOrder(62)]
    [RequireComponent(typeof(Camera))]
    /// Follow camera that runs after the player motor has run. It writes its
    /// Transform directly instead of adding itself to a parent.
    public sealed class SwingCameraRig : MonoBehaviour
    {
        /// <summary>
        /// Scale divisor shared by the whole rig: source-unit lengths are divided by U (for example
        /// 9f / U is the chest lift above his root used for the follow focus), and velocities are
        /// multiplied by U before being compared with source-unit thresholds such as
        /// speedReferenceSource or airShakeStartSource.
        /// </summary>
        private const float U = 6.76f;
        public Transform target;
        public SwingPlayerMotor motor;
        public SwingInput input;
        public SwingAirTricks tricks;
        public bool invertY;

        /// <summary>
        /// Pitch limits in degrees while in first person, replacing pitchMin/pitchMax, and the most
        /// the first-person yaw may stray from his facing while seated or under the parachute.
        /// </summary>
        public const float FpLookDown = 60f, FpLookUp = 70f, FpSeatTurn = 110f;
        /// <summary>
        /// _pitch is the target pitch the smoothed _camPitch chases; _wYaw and _wPitch are the
        /// wall-space orbit angles, measured in the wall's own plane rather than against world up.
        /// </summary>
        private float _pitch = 5.73f, _wYaw, _wPitch;
        /// <summary>
        /// True while the wall-space framing is live; its falling edge is what starts the exit ease
        /// back to the ground shot.
        /// </summary>
        private bool _wOn;

        // Wall-run framing: the camera is built from the wall's axes rather than
        // orbiting world up and being clamped afterwards.
        private Vector3 _wallOrbitPos;
        /// <summary>
        /// The finished wall-space pose; it is written over the ground shot near the end of
        /// LateUpdate only while _wallOrbitReady is set.
        /// </summary>
        private Quaternion _wallOrbitRot;
        private bool _wallOrbitReady;
        /// <summary>
        /// Wall angles and pose read at the catch, so the entry blend starts from where the lens
        /// actually was.
        /// </summary>
        private float _wYawFrom, _wPitchFrom;
        private Vector3 _wEntryPosFrom;
        private Quaternion _wEntryRotFrom;
        /// <summary>
        /// Last frame's parachute state and his follow point while it held him, used to detect the
        /// release and measure how far he moved across it.
        /// </summary>
        private bool _chuteWas;
        private Vector3 _chuteHim;
        /// <summary>
        /// Compared squared against the follow point's move across the release: 30 or more is
        /// treated as a teleport and the lens cuts instead of easing.
        /// </summary>
        private const float ChuteCutJump = 30f;   // m: a fast travel, not a drop
        /// <summary>
        /// Pose captured when the lens leaves the wall or the chute; LateUpdate blends from it into
        /// each freshly computed ground shot until _wExitBlend reaches 1.
        /// </summary>
        private Vector3 _wExitPosFrom;
        private Quaternion _wExitRotFrom;
        [Tooltip("Flip the compensation direction. The handedness of a roll about the view axis is a coin toss that only play settles.")]
        public bool invertRollCompensation;
        private SwingCombat _combat;
        private SwingPlayerCombatState _combatState;
        private SwingGunner _gunner;
        private SwingElectricArc _arc;
        private SwingFirePower _firePow;
        [Tooltip("FOV pull while GUNNER is aiming (LT held), degrees at full AimBlend. The third-person \"ADS\" effect; also reused as the base aim pull inside first person, on top of which Scoped adds its own further zoom.")] public float aimFovPull = 8f;
        public const float FirstPersonBaseFov = 76f;
        public const float FpNear = 0.01f;
        private SwingProceduralRig _fpRig;
        /// <summary>
        /// First-person recoil offsets in degrees, kicked when the gunner's ShotCount changes and
        /// decayed toward zero every frame.
        /// </summary>
        private float _fpRecoilPitch;
        private float _fpRecoilYaw;
        /// <summary>
        /// Last ShotCount seen; any difference from the gunner's current count adds one recoil
        /// kick.
        /// </summary>
        private int _fpLastShotCount = -1;
        /// <summary>
        /// _otherFpActive is the non-gunner first-person toggle; _otherFpRsPrev holds last frame's
        /// view-button state so a held button cycles the view only once.
        /// </summary>
        private bool _otherFpActive, _otherFpRsPrev;
        /// <summary>
        /// Static view choice shared across instances: ViewMedium asks for the pulled-back shot,
        /// and MediumK scales the follow distance at full _mediumBlend (1.6 gives 60% more
        /// distance).
        /// </summary>
        public static bool ViewMedium;
        public static float MediumK = 1.6f;
        private float _mediumBlend;
        /// <summary>
        /// Head renderers under the rig's head bone and their enabled state at the moment they were
        /// first cached; hiding the head changes only shadow mode and restores enabled from this
        /// copy.
        /// </summary>
        private Renderer[] _otherFpHeadRenderers;
        private bool[] _otherFpHeadStates;
        private float _flightCamBlend;                      // 0 .. 1 flying, eased

        /// <summary>
        /// Moves linearly toward 1 while afterburning in flight and back to 0 otherwise; it is
        /// smoothstepped before pulling the lens in, and also adds up to BoostShotFov degrees of
        /// field of view.
        /// </summary>
        private float _boostShot;
        private const float BoostShotFov = 7f;   // degrees, through smoothstep()

        /// <summary>
        /// Eased 0..1 weights: _courseBlend while a course run is on, _swimBlend while swimming
        /// wants its camera.
        /// </summary>
        private float _courseBlend;
        private float _swimBlend;
        /// <summary>
        /// Authored feel amounts read by the follow shot: FOV widening with speed, how far the
        /// orbit leads a turn, roll limit in radians, swing dip, and the hand-held bob, sway and
        /// jitter on the ground and shake in the air.
        /// </summary>
        public float speedWiden;
        private float _speedSetBlend;
        public float turnLead;
        public float cameraRollRadians;
        public float swingDip;
        public float handBob;
        public float handSway;
        public float handJitter;
        public float airShake;
        /// <summary>
        /// Eased 0..1 weight for being inside a tower or lift car; it shortens the distance, halves
        /// the collision radius and slows the lens backing out.
        /// </summary>
        private float _indoorBlend;

        /// <summary>
        /// Climb camera weight eases toward 1 at 4 per second and back toward 0 at 2.5 per second,
        /// through an exponential step in StepClimbFeel.
        /// </summary>
        private const float ClimbCamIn = 4f;       // /s, into the shot while he climbs
        private const float ClimbCamOut = 2.5f;    // /s, out again as he lets go
        /// <summary>
        /// The climb lean raises the aim by 35% of the angle between the focus and his climb
        /// anchor, capped at 8 degrees.
        /// </summary>
        private const float ClimbLeanShare = 0.35f;
        private const float ClimbLeanMax = 8f;
        private const float ClimbFovWiden = 4f;
        private const float ClimbNudge = 0.04f;    // m of his own, per unit heave
        private const float ClimbPopFov = 10f;      // FOV kick after topping out, degrees
        /// <summary>
        /// The top-out FOV pop ramps linearly to ClimbPopFov over 0.06 s, then decays with a 0.14 s
        /// time constant.
        /// </summary>
        private const float ClimbPopIn = 0.06f, ClimbPopFade = 0.14f;   // seconds
        private SwingProceduralRig _climbRig;
        private float _climbCam, _climbLeanW, _climbSpeedK;
        private float _climbHeave;               // his, eased
        /// <summary>
        /// Height added to the lens at the end of a LateUpdate and taken back off at the start of
        /// the next, so it shakes the shot without feeding into the follow lerp.
        /// </summary>
        private float _climbNudge;

        /// <summary>
        /// The ape last framed and the follow point's lagged offset from it, used to soften the
        /// ape's motion in the ride camera.
        /// </summary>
        private Transform _cameraApe;
        private Vector3 _apeFollowOffset;
        /// <summary>
        /// Seconds since the last look input; auto-centre, the course guide and the giant-ride lens
        /// wait on it.
        /// </summary>
        private float _idle;
        /// <summary>
        /// _roll is in radians and comes from turn rate; _wallRoll is in degrees and comes from
        /// WallRunRollTarget; both go into one roll about the view axis.
        /// </summary>
        private float _roll;
        private float _wallRoll, _wallFrame;
        /// <summary>
        /// Rotation that carries the lens onto the wall's frame in the older, non-wall-space path;
        /// it chases its target at wallChaseRate.
        /// </summary>
        private Quaternion _wallChase = Quaternion.identity;
        [Tooltip("How tightly the camera follows his roll onto a wall. Lower is a looser, more cinematic lag; higher is locked to him.")][Range(2f, 30f)] public float wallChaseRate = 9f;
        [Tooltip("How fast the camera flips onto the wall's frame, in units per second of blend. Higher snaps harder.")][Range(1f, 20f)] public float wallFrameSpeed = 7f;
        [Tooltip("FOV degrees added while the SPEED set's RT boost is active, eased through motor.BoostBlend. Separate from speedWiden, which stays authored at 0 for ordinary running — this only fires for the boost ability itself.")][Range(0f, 20f)] public float boostFovKick = 8f;
        private SwingSpinAttack _spin;
        [Tooltip("On a wall run, never let the lens come closer to the face than this. Collision avoidance pulls the camera toward the PLAYER, and on a facade the player is flush against the wall — so the pull puts the lens inside the building.")][Range(0.5f,6f)] public float wallMinCameraStandoff = 2.2f;
        [Tooltip("Build the wall camera from the wall's axes, as src does, instead of orbiting the ground camera and clamping it. Off restores the previous orbit-plus-clamps behaviour exactly.")] public bool wallCameraInWallSpace = true;
        private float _wEntryBlend = 1f;           // no catch, no blend
        private float _wExitBlend = 1f;            // no wall left yet
        private float _wExitEase = 0.18f;          // the ease being played
        [Tooltip("src WALLRUN.camOut 22 — out from the face along its normal.")][Range(0.5f, 12f)] public float wallCamOut = 3.2544377f;
        [Tooltip("src WALLRUN.camBack 30 — behind him along his travel.")][Range(0.5f, 16f)] public float wallCamBack = 4.4378695f;
        [Tooltip("src WALLRUN.aim 10 — how far ahead of him it looks.")][Range(0f, 8f)] public float wallCamAim = 1.4792899f;
        [Tooltip("How far the wall-space orbit camera rolls onto the face. 90 treats the wall as the floor (world up maps fully onto the wall normal); 0 keeps world up as up and reads as running sideways through the air; 45 splits the difference.")][Range(0f, 90f)] public float wallCameraTiltDegrees = 45f;
        [Tooltip("Seconds to ease the wall camera from wherever it was into the new wall-locked framing at the catch, so the transition swings into place instead of cutting to it.")][Range(0.05f, 0.6f)] public float wallCamEntryEase = 0.18f;
        [Tooltip("Seconds to ease the camera OUT of the wall-locked framing and into the ground rig's shot when he lets go, so landing swings back to the follow cam instead of cutting to it.")][Range(0.05f, 0.6f)] public float wallCamExitEase = 0.18f;
        [Tooltip("Seconds to ease the camera from the parachute's own shot (SwingParachute draws the lens 12.5 m back while it has him) into this rig's when the chute lets him go: down on his feet, cut away, wrecked on a wall, let go. Not for a fast travel: that is a cut. 2026-10-23.")][Range(0.05f, 1.5f)] public float chuteExitEase = 0.5f;
        [Tooltip("Turn mouse input by the camera's roll so mouse-X is always screen-X. Needed because the wall camera rolls 90 degrees onto the face while _yaw/_pitch stay WORLD angles.")] public bool rollCompensateLook = true;

        /// <summary>
        /// Orbit input and clamp settings: the pitch limits bound _pitch outside first person, and
        /// autoCenterDelay is the idle time before the view drifts back behind his facing.
        /// </summary>
        [Header("Orbit")]
        [Tooltip("Compatibility multiplier. 75 preserves the HTML's exact per-frame angle deltas.")]
        public float lookSpeed = 75f;
        public float pitchMin = -83.07888f;
        public float pitchMax = 74.48451f;
        public float idlePitch = 5.729578f;
        public float autoCenterDelay = 0.6f;

        /// <summary>
        /// Follow distances and heights are blended between the floor and air values by _airBlend,
        /// so a jump eases from about 3.55 back to about 7.40 over a few tenths of a second.
        /// </summary>
        [Header("Browser source camera")]
        public float floorDistance = 3.5502958f;
        public float floorHeight = 1.5384614f;
        public float airDistance = 7.3964496f;
        public float airHeight = 2.9585798f;
        [Tooltip("Camera height while FLYING — the ONLY flight-specific camera value, added back 2026-09-04 on the note \"he's too high above the tail point, I can fly easier watching the tail\". Everything else about the flight camera stayed deleted.\n\nMEASURED FROM HIS ORIGIN (his feet), not from the chest-height follow point — look at desired.y below: follow.y adds 9/U and it subtracts 9/U again, so this value is what survives. Getting that backwards is how an earlier pass ended up filming his knees.\n\n9/U is exactly the follow point's own height, so the shot sits LEVEL with what it is aiming at and looks straight up his trailing line at the tail, instead of the ordinary air camera's 20/U, which rides ~1.6m over him and looks down on his back. Lower it further to sit under the tail.")]
        public float flightHeight = 1.3313609f;
        [Tooltip("How fast the shot eases into/out of the flight height when RT is pressed or released, so it does not snap.")]
        [Range(1f, 15f)]
        public float flightCamBlendRate = 5f;
        public float floorFov = 90f;
        public float airFov = 72f;

        [Header("Course camera")]
        [Tooltip("USER-REQUESTED, 2026-09-16, after Eltator played the free-run course and got bored at the big wall: 'make the course have a closer camera and wide lens'. While a course run is on (SwingCourseMission.Running) these replace the floor/air distance, height and FOV above, eased in over about a second. The big change is in the AIR values: the motor calls every vault, mantle, ledge climb, bar, rope, wall run and jump not-grounded, so on the scaffold the street rig spent most of its time pulled out to 7.4 m at 72° — him small and far on exactly the part that needs judging. Metres and vertical degrees.")]
        public float courseFloorDistance = 2.15f;
        public float courseAirDistance = 2.6f;
        public float courseFloorHeight = 1.6f;
        public float courseAirHeight = 2f;
        public float courseFloorFov = 94f;
        public float courseAirFov = 92f;
        [Tooltip("Share of speedPullIn kept on the course: the orbit is already short, and the full pull-in at a sprint would put the lens in his collar.")]
        [Range(0f, 1f)]
        public float courseSpeedPullIn = 0.35f;
        [Tooltip("COURSE GUIDE (see the note at its use): seconds of no look input before the view goes back to work.")]
        public float courseGuideDelay = 0.5f;
        [Tooltip("COURSE GUIDE: the turn rate toward the way on while he stands, hangs or vaults, per second.")]
        public float courseGuideYawRate = 1.6f;
        [Tooltip("THE CHASE: how firmly the view comes round behind his run, per second; speed adds up to 1 more.")]
        public float courseChaseRate = 2.5f;
        [Tooltip("THE CHASE: the most, in degrees, the view leans off his run toward where the line goes next.")]
        public float courseCornerLead = 30f;
        [Tooltip("THE CHASE: the fastest the course ever turns the view by itself, degrees a second.")]
        public float courseTurnCap = 160f;
        [Tooltip("THE CHASE: bank into a corner on the course, degrees at most (cameraRollRadians, the street's, is authored 0).")]
        public float courseRollDegrees = 3f;
        [Tooltip("COURSE GUIDE: how far, in degrees either way of the idle pitch, the view tips up at a deck overhead or down a drop.")]
        public float courseGuidePitch = 15f;
        [Tooltip("On the course: after something pulled the lens in toward him, how fast it goes back out, metres a second (it still comes in at once).")]
        public float courseCollisionOut = 5f;
        /// <summary>
        /// Collision distance the lens is allowed this frame; it starts large so the first frame
        /// simply takes whatever room the casts find.
        /// </summary>
        private float _collideDist = 100f;
        /// <summary>
        /// camLag is the fraction of the gap the position keeps each 60 Hz frame, camRot the
        /// fraction of the angle closed each 60 Hz frame.
        /// </summary>
        public float camLag = 0.055f;
        public float camRot = 0.26f;
        public float speedReferenceSource = 260f;
        public float speedPullIn = 2.3668637f;
        [Tooltip("Share of the speed pull-in given back while the SPEED set is in hand (0 none, 1 all of it).")]
        [Range(0f, 1f)]
        public float speedSetPullBack = 0.4f;
        [Tooltip("FOV degrees added while the SPEED set is in hand.")]
        [Range(0f, 12f)]
        public float speedSetWiden = 4f;
        [Tooltip("USER-REQUESTED, 2026-09-14: 'fancier parkour' — degrees of field-of-view kick on every beat of free-run FLOW (SwingPlayerMotor.FlowKick): a vault, a leap, a roll, a bar, a wall run, a tic-tac. A spike gone in half a second, so a chain reads as one pulse per move.")]
        [Range(0f, 15f)]
        public float flowFovKick = 5f;
        public float rollSmooth = 6.5f;
        [Tooltip("Degrees the horizon tips toward the wall at full wall-run speed.")]
        [Range(0f, 40f)]
        public float wallRunRollDegrees = 16f;
        [Tooltip("Roll used for a ROPELESS (super-speed) wall run. The web run rolls a little to sell the lean; a parkour run rolls most of the way over so the facade reads as the floor he is on.")]
        [Range(0f, 90f)]
        public float parkourRollDegrees = 90f;
        [Tooltip("Wall-run plane speed, in SOURCE units, at which the tip is full.")]
        [Range(20f, 300f)]
        public float wallRunRollFullSpeed = 110f;
        [Tooltip("Degrees the horizon tips AWAY from the face during the NONE set's human wall run - the camera leans out with his shoulders. Small: he is on that wall for three steps, not standing on it.")]
        [Range(0f, 20f)]
        public float freeWallRunRollDegrees = 5f;
        public float handBobRate = 9f;
        public float airShakeStartSource = 180f;
        public float fovSnap = 8f;
        public float collisionRadius = 0.35502958f;
        [Tooltip("How fast the camera backs out to its full distance once a wall is no longer in the way, m/s (a third of it indoors). It always comes IN at once.")]
        public float collisionOutRate = 14f;
        /// <summary>
        /// Every layer except layer 2, Unity's built-in Ignore Raycast layer.
        /// </summary>
        public LayerMask collisionMask = ~(1 << 2);

        /// <summary>
        /// Running phase of the ground bob and the low-pass jitter offsets for ground and air.
        /// </summary>
        private float _bobPhase;
        private float _jitterX, _jitterY;
        private float _airJitterX, _airJitterY;
        private float _yaw;
        /// <summary>
        /// Smoothed angles that actually place the lens; _previousCamYaw is last frame's _camYaw
        /// and turns into the turn rate that drives lead and roll.
        /// </summary>
        private float _camYaw, _camPitch;
        private float _previousCamYaw;
        private float _airBlend, _climbBlend;
        private Camera _cam;
        /// <summary>
        /// The first frame on an aloft seat only records its yaw; later frames carry the change in
        /// that yaw onto the orbit.
        /// </summary>
        private SwingSeat _turnSeat;   // the seat he is sitting in, only while it is aloft
        private float _turnSeatYaw;    // that seat's heading the last frame it was turned with
        public float CameraYawDegrees { get { return _camYaw; } }
        public float CameraPitchDegrees { get { return _camPitch; } }

        /// <summary>
        /// Moves the look targets part-way toward a direction: yaw closes fraction k of the
        /// shortest angle and pitch closes 0.7k of the gap to the clamped target. With k 0.5, yaw 0
        /// toward 90 becomes 45, and pitch 0 toward 20 becomes 7. It writes only the targets, so
        /// the lens then follows at its normal smoothing.
        /// </summary>
        public void NudgeTowards(float targetYawDegrees, float targetPitchDegrees, float k)
        {
            if (k <= 0f) return;
            _yaw += Mathf.DeltaAngle(_yaw, targetYawDegrees) * k;
            _pitch += (Mathf.Clamp(targetPitchDegrees, pitchMin, pitchMax) - _pitch) * k * 0.7f;
        }

        // Rigid yaw of the whole rig, the aim with it, so the camera carries a
        // turn instead of whipping back to it over the following frames.
        public void AddYawDegrees(float deltaDegrees)
        {
            // Shifting all three yaws by the same amount keeps the smoothing gap and the turn-rate
            // reading unchanged.
            _yaw += deltaDegrees;
            _camYaw += deltaDegrees;
            _previousCamYaw += deltaDegrees;   // the damper must not read the carry as a turn
        }

        /// <summary>
        /// Pairs the smoothed yaw the lens is using with the target pitch rather than the smoothed
        /// pitch.
        /// </summary>
        public Vector2 LookNow { get { return new Vector2(_camYaw, _pitch); } }

        // His own trick roll expressed in WORLD space: trickRoot's local rotation
        // taken through its parent's frame.
        public Quaternion TrickTurn()
        {
            // With no trick root the result is no rotation, so callers can premultiply it
            // unconditionally.
            if (tricks == null || tricks.trickRoot == null) return Quaternion.identity;
            Transform localRoot = tricks.trickRoot;
            Quaternion parentRotation = localRoot.parent ? localRoot.parent.rotation : Quaternion.identity;
            // Conjugating by the parent's rotation re-expresses the root's local rotation about
            // world axes, so it can be premultiplied onto a world-space eye rotation as the
            // first-person branches do.
            return parentRotation * localRoot.localRotation * Quaternion.Inverse(parentRotation);
        }
        /// <summary>
        /// Ignored while the gunner set is enabled, since that set runs its own first person and
        /// LateUpdate clears this flag every frame then.
        /// </summary>
        public void SetFirstPerson(bool on) { if (!SwingAbilityWheel.GunnerEnabled) _otherFpActive = on; }

        /// <summary>
        /// Turns plain first person off at once and restores the head's shadow mode; the rig is
        /// looked up first so the head renderers can be cached if this runs before any other
        /// first-person frame.
        /// </summary>
        public void LeaveFirstPersonNow()
        {
            _otherFpActive = false;
            if (_fpRig == null && motor) _fpRig = motor.GetComponentInChildren<SwingProceduralRig>();
            SetOtherFpHeadHidden(false);
        }

        public bool FirstPerson { get { return _otherFpActive || (_gunner != null && _gunner.FirstPersonActive); } }
        /// <summary>
        /// Cleared at the start of each LateUpdate that is not skipped for pause, and set only in
        /// the plain first-person branch.
        /// </summary>
        public static bool PlainFirstPerson { get; private set; }

        /// <summary>
        /// Jumps the look to a direction. Yaw goes through AddYawDegrees so the smoothed and
        /// previous yaws move with it and no turn rate or smoothing swing results. Pitch is clamped
        /// and written to both target and smoothed values, so the next frame starts exactly there.
        /// </summary>
        public void SnapLook(float yawDegrees, float pitchDegrees)
        {
            AddYawDegrees(Mathf.DeltaAngle(_camYaw, yawDegrees));
            float pitch = Mathf.Clamp(pitchDegrees, pitchMin, pitchMax);
            _pitch = pitch;
            _camPitch = pitch;
        }

        /// <summary>
        /// Adds to the look with the same rigid yaw carry as AddYawDegrees; pitch is clamped
        /// separately on the target and the smoothed copy, so the two can still differ afterwards.
        /// </summary>
        public void AddLookDegrees(float yawDegrees, float pitchDegrees)
        {
            AddYawDegrees(yawDegrees);
            _pitch = Mathf.Clamp(_pitch + pitchDegrees, pitchMin, pitchMax);
            _camPitch = Mathf.Clamp(_camPitch + pitchDegrees, pitchMin, pitchMax);
        }

        /// <summary>
        /// Photo orbit state: pivot and radius are captured once per menu opening by
        /// EngagePhotoCamera.
        /// </summary>
        private bool _photoEngaged;
        private Vector3 _photoPivot;
        private float _photoRadius = 1f;
        /// <summary>
        /// This frame's look vector after lock-on zeroing and roll compensation, handed from Update
        /// to the wall-space branch of LateUpdate.
        /// </summary>
        private Vector2 _frameLook;
        private float _frameLookMagnitude;

        /// <summary>
        /// Direction in the wall plane from the orbit position toward him; WallLookValid is cleared
        /// every LateUpdate and set only on frames the wall-space shot is built.
        /// </summary>
        public Vector3 WallLookInFace { get; private set; }
        public bool WallLookValid { get; private set; }

        /// His yaw, read this frame.
        public float LookYaw { get { return _yaw; } }
        /// His pitch, the other half of the same read (see LookYaw).
        public float LookPitch { get { return _pitch; } }

        /// <summary>
        /// Roll target in degrees for wall runs. Its sign comes from the camera's right against the
        /// into-wall normal. For the free run, a face on the camera's right gives a dot of 1 and +5
        /// degrees. For the web or spin run the roll also scales with plane speed: plane speed
        /// times U of 55 against a full speed of 110 gives tip 0.5, and a wall fully to the side
        /// gives -8 degrees. With webs disabled the web path returns zero.
        /// </summary>
        private float WallRunRollTarget()
        {
            if (motor == null) return 0f;
            if (motor.FreeWallRunning)
            {
                if (freeWallRunRollDegrees <= 0f) return 0f;
                Vector3 normal = -motor.FreeWallRunNormal;
                normal.y = 0f;
                if (normal.sqrMagnitude < 0.0001f) return 0f;
                return Vector3.Dot(transform.right, normal.normalized) * freeWallRunRollDegrees;
            }

            if (wallRunRollDegrees <= 0f) return 0f;
            // Looked up on first use here as well, since this can run before LateUpdate has cached
            // it.
            if (_spin == null) _spin = motor.GetComponent<SwingSpinAttack>();
            bool webWallRun = motor.WebWallRunning;
            if (!webWallRun && (_spin == null || !_spin.WallSliding)) return 0f;

            Vector3 webNormal = -(webWallRun ? motor.WebRunNormal : _spin.WallRunNormal);
            webNormal.y = 0f;
            if (webNormal.sqrMagnitude < 0.0001f) return 0f;

            float planeSpeed = webWallRun ? motor.WebRunPlaneSpeed : _spin.WallRunPlaneSpeed;
            float amount = Vector3.Dot(transform.right, webNormal.normalized);
            float tip = Mathf.Clamp01(planeSpeed * U / Mathf.Max(1f, wallRunRollFullSpeed));
            float degrees = SwingAbilityWheel.WebsEnabled ? wallRunRollDegrees : parkourRollDegrees;
            if (!SwingAbilityWheel.WebsEnabled)
                return 0f;
            return -amount * degrees * tip;
        }

        /// <summary>
        /// Sets the look targets from the camera's placed heading so the first frame does not
        /// swing, and adds SwingPostFX when the object lacks one. The clip planes are scaled by U,
        /// and the starting FOV is replaced by the ease in the first LateUpdate.
        /// </summary>
        private void Awake()
        {
            if (!GetComponent<SwingPostFX>()) gameObject.AddComponent<SwingPostFX>();
            _cam = GetComponent<Camera>();
            _yaw = transform.eulerAngles.y;
            _pitch = idlePitch;
            _camYaw = _yaw;
            _camPitch = _pitch;
            _previousCamYaw = _camYaw;
            if (!tricks && target) tricks = target.GetComponent<SwingAirTricks>();
            _cam.nearClipPlane = 0.4f / U;
            _cam.farClipPlane = 5900f / U;
            _cam.fieldOfView = FpLookUp;
        }

        /// <summary>
        /// Runs once per menu opening and inverts the placement formula of UpdatePhotoCamera. Yaw
        /// and pitch are read from the lens's current offset from the pivot 9/U above his root, so
        /// the first photo frame lands exactly where the lens already was. The radius is kept at
        /// least 8/U.
        /// </summary>
        private void EngagePhotoCamera()
        {
            if (_photoEngaged) return;
            _photoEngaged = true;
            _photoPivot = target.position + Vector3.up * (9f / U);
            Vector3 off = transform.position - _photoPivot;
            _photoRadius = Mathf.Max(8f / U, off.magnitude);
            _yaw = Mathf.Atan2(-off.x, -off.z) * Mathf.Rad2Deg;
            _pitch = Mathf.Asin(Mathf.Clamp(-off.y / _photoRadius, -1f, 1f)) * Mathf.Rad2Deg;
            _camYaw = _yaw; _camPitch = _pitch;
        }

        /// <summary>
        /// The blend is camRot per 60 Hz frame, e.g. 0.26 at 60 fps, capped at 1 for long frames.
        /// The lens sits on a sphere of fixed radius around the pivot and always looks at it.
        /// </summary>
        private void UpdatePhotoCamera(float dt)
        {
            float amount = Mathf.Min(1f, dt * 60f * camRot);
            _camYaw = Mathf.LerpAngle(_camYaw, _yaw, amount);
            _camPitch = Mathf.Lerp(_camPitch, _pitch, amount);
            float yaw = _camYaw * Mathf.Deg2Rad;
            float pitch = _camPitch * Mathf.Deg2Rad;
            float cosPitch = Mathf.Cos(pitch);
            transform.position = new Vector3(
                _photoPivot.x - Mathf.Sin(yaw) * cosPitch * _photoRadius,
                _photoPivot.y - Mathf.Sin(pitch) * _photoRadius,
                _photoPivot.z - Mathf.Cos(yaw) * cosPitch * _photoRadius);
            transform.LookAt(_photoPivot);
        }

        // While he sits on a seat that is aloft, the seat's own turns carry the
        // orbit yaw so the seat does not spin under the camera.
        private void TurnWithHisSeat()
        {
            // Lying on a seat counts as not seated here; leaving an aloft seat clears the record,
            // so the next seat starts fresh without a carry.
            SwingSeat seat = motor.Seated && !motor.Lying ? motor.SeatedOn : null;
            if (seat == null || !seat.Aloft)
            {
                _turnSeat = null;
                return;
            }
            Vector3 seatForward = seat.SitterRotation * Vector3.forward;
            seatForward.y = 0f;
            // A seat facing straight up or down has no heading, so the frame is skipped and the
            // last recorded yaw is kept.
            if (seatForward.sqrMagnitude < 1e-06f) return;
            float seatYaw = Mathf.Atan2(seatForward.x, seatForward.z) * Mathf.Rad2Deg;
            if (seat == _turnSeat) AddYawDegrees(Mathf.DeltaAngle(_turnSeatYaw, seatYaw));
            _turnSeat = seat;
            _turnSeatYaw = seatYaw;
        }

        /// <summary>
        /// Look input is read here and only stored; LateUpdate does the placement. The unscaled
        /// time keeps idle timing running during slow motion, clamped to 0.0001..0.05 s.
        /// </summary>
        private void Update()
        {
            if (!target || !motor) return;
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);
            TurnWithHisSeat();
            // Any yaw the giant ride hands over is carried rigidly so the view turns with it.
            float giantCarry = SwingGiantRide.TakeYawCarry();
            if (giantCarry != 0f) AddYawDegrees(giantCarry);
            if (input && input.InvertPressed) invertY = !invertY;

            // Mouse-look and the right stick both feed the SAME yaw/pitch, so
            // they compose for free.
            Vector2 frameLook = input ? input.Look : Vector2.zero;
            // While lock-on holds the view, look input is dropped here, so it also counts as idle.
            if (SwingLockOn.ViewHeld) frameLook = Vector2.zero;
            float look = frameLook.magnitude;
            if (look > 0.001f)
            {
                _idle = 0f;
                // At the default lookSpeed of 75 the factor is 1, so one unit of look input turns
                // one degree.
                float rotFactor = Mathf.Max(0f, lookSpeed) / 75f;
                bool onWall = _spin != null && _spin.WallSliding && wallCameraInWallSpace;
                if (rollCompensateLook)
                {
                    // Rotate the input by the camera's roll so screen axes map
                    // back onto the WORLD-space _yaw/_pitch.
                    // _roll is in radians and _wallRoll is in degrees, so only the wall roll is
                    // converted. In wall space the wall roll is left out, because that camera
                    // builds its own roll from the wall axes.
                    float comp = (_roll + (onWall ? 0f : _wallRoll * Mathf.Deg2Rad)) * (invertRollCompensation ? -1f : 1f);
                    float cosAng = Mathf.Cos(comp);
                    float sinAng = Mathf.Sin(comp);
                    frameLook = new Vector2(frameLook.x * cosAng - frameLook.y * sinAng,
                                            frameLook.x * sinAng + frameLook.y * cosAng);
                }
                _yaw += frameLook.x * rotFactor;
                // Positive look-y lowers the pitch unless invertY is set; the wall-space orbit
                // uses the opposite sign for the same input.
                _pitch += (invertY ? frameLook.y : -frameLook.y) * rotFactor;
            }
            else _idle += dt;

            // A scoped gunner is left out, so scoped aim keeps the ordinary pitch limits.
            bool firstPersonLook = _otherFpActive || (_gunner != null && _gunner.FirstPersonActive && !_gunner.Scoped);
            // In first person the limits become -60..70 degrees; otherwise pitchMin..pitchMax.
            _pitch = Mathf.Clamp(_pitch, firstPersonLook ? -FpLookDown : pitchMin, firstPersonLook ? FpLookUp : pitchMax);
            if (firstPersonLook && motor != null)
            {
                // Seated or under the chute, first-person yaw stays within 110 degrees of his
                // facing: facing 0 with yaw 150 becomes 110.
                if (motor.Seated || SwingParachute.Holding)
                    _yaw = motor.FacingYaw
                        + Mathf.Clamp(Mathf.DeltaAngle(motor.FacingYaw, _yaw), -FpSeatTurn, FpSeatTurn);
            }
            _frameLook = frameLook;
            _frameLookMagnitude = look;
        }

        /// <summary>
        /// The first call caches the head renderers and their enabled flags. Hiding switches the
        /// head to shadows only, so his shadow still falls while the eye sits inside the head.
        /// Enabled is put back from the cache either way. During driving, entering a car, a
        /// cutscene that hides him or piloting, nothing is touched.
        /// </summary>
        private void SetOtherFpHeadHidden(bool hidden)
        {
            if (_otherFpHeadRenderers == null && _fpRig != null && _fpRig.BoneHead != null)
            {
                _otherFpHeadRenderers = _fpRig.BoneHead.GetComponentsInChildren<Renderer>(true);
                _otherFpHeadStates = new bool[_otherFpHeadRenderers.Length];
                for (int i = 0; i < _otherFpHeadRenderers.Length; i++)
                    _otherFpHeadStates[i] = _otherFpHeadRenderers[i] && _otherFpHeadRenderers[i].enabled;
            }
            if (_otherFpHeadRenderers == null) return;
            if (SwingDriver.Active || SwingDriver.Entering || SwingCutscene.HidesHim) return;
            if (SwingAircraft.Piloting) return;
            for (int i = 0; i < _otherFpHeadRenderers.Length; i++)
            {
                var headRenderer = _otherFpHeadRenderers[i];
                if (!headRenderer) continue;
                headRenderer.enabled = _otherFpHeadStates[i];
                headRenderer.shadowCastingMode = hidden
                    ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// When time is paused and no menu is open, the lens stays where it was. With the menu open
        /// it carries on so the photo orbit still runs, and it uses unscaled time for easing
        /// because scaled dt is clamped to a tiny step.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.timeScale <= 0f && (!input || !input.MenuOpen) && target && motor) return;
            PlainFirstPerson = false;
            if (!target || !motor) return;
            // Takes back last frame's climb nudge before anything reads the position, so the
            // follow lerp never builds on it.
            if (_climbNudge != 0f)
            {
                transform.position -= Vector3.up * _climbNudge;
                _climbNudge = 0f;
            }
            // dt is game time and drives follow lag, bob and roll; realDt is unscaled and drives
            // the eases that should keep pace during slow motion.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            float realDt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);
            if (!tricks) tricks = target.GetComponent<SwingAirTricks>();

            UpdateNearPlane();
            bool chuteHeld = SwingParachute.Holding;

            if (_combatState == null && motor) _combatState = motor.GetComponent<SwingPlayerCombatState>();
            // The chute has its own lens: when it lets him go nearby, ease from
            // its shot into this one. A far jump is a fast travel, and a cut.
            if (_chuteWas && !chuteHeld && !FirstPerson)
            {
                Vector3 near = FollowPoint();
                if ((near - _chuteHim).sqrMagnitude < ChuteCutJump * ChuteCutJump)
                {
                    _wExitPosFrom = transform.position;
                    _wExitRotFrom = transform.rotation;
                    _wExitBlend = 0f;
                    _wExitEase = chuteExitEase;
                    Vector3 to = near - transform.position;
                    if (to.x * to.x + to.z * to.z > 0.0001f)
                        _yaw = _camYaw = _previousCamYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                }
            }
            // Keeps his held position current so the release test compares against the last frame
            // the chute had him.
            if (chuteHeld) _chuteHim = FollowPoint();
            _chuteWas = chuteHeld;
            Vector2 frameLook = _frameLook;
            float lookMagnitude = _frameLookMagnitude;

            if ((_spin == null) &&
                motor != null) _spin = motor.GetComponent<SwingSpinAttack>();
            // The wall-space shot needs a spin wall slide with a usable normal; the roll
            // compensation in Update uses the same spin test.
            bool wallSpace = wallCameraInWallSpace && _spin != null && _spin.WallSliding && _spin.WallNormal.sqrMagnitude > 0.0001f && target != null;
            WallLookValid = false;
            if (wallSpace)
            {
                Vector3 wallNormal = _spin.WallNormal.normalized;
                // Wall-plane basis: up off the normal, side along it.
                Vector3 wallSide = Vector3.Cross(wallNormal, Vector3.Cross(Vector3.up, wallNormal));
                if (wallSide.sqrMagnitude < 0.0001f) wallSide = Vector3.Cross(wallNormal, Vector3.forward);
                wallSide.Normalize();
                Vector3 wallUp = Vector3.Cross(wallNormal, wallSide);
                Vector3 track = target.position + Vector3.up * (9f / U);
                // On the catch frame the target wall yaw is set to the angle of "behind his run"
                // in the wall basis, and the starting wall yaw is read from where the lens was
                // looking. Target pitch resets to level.
                if (!_wOn)
                {
                    Vector3 runDir = Vector3.ProjectOnPlane(_spin.WallDir, wallNormal);
                    if (runDir.sqrMagnitude < 0.0001f) runDir = wallSide;
                    runDir.Normalize();
                    Vector3 behind = -runDir;
                    _wYaw = Mathf.Atan2(Vector3.Dot(behind, wallUp), Vector3.Dot(behind, wallSide)) * Mathf.Rad2Deg;
                    _wPitch = 0f;
                    Vector3 fromLook = Vector3.ProjectOnPlane(-transform.forward, wallNormal);
                    // The entry pose is read off the camera as he caught the wall,
                    // so the lens eases onto the wall-locked framing instead of cutting.
                    _wYawFrom = fromLook.sqrMagnitude > 0.0001f
                        ? Mathf.Atan2(Vector3.Dot(fromLook.normalized, wallUp), Vector3.Dot(fromLook.normalized, wallSide)) * Mathf.Rad2Deg
                        : _wYaw;
                    _wPitchFrom = 0f;
                    _wEntryPosFrom = transform.position;
                    _wEntryRotFrom = transform.rotation;
                    _wEntryBlend = 0f;
                    _wOn = true;
                }
                // Look input still moves the lens while he is on a wall — it orbits
                // the wall-locked shot instead of the ground's.
                if (lookMagnitude > 0.001f)
                {
                    float rotFactor = Mathf.Max(0f, lookSpeed) / 75f;
                    _wYaw += frameLook.x * rotFactor;
                    // Wall orbit pitch adds look-y as it comes when invertY is off, and is held to
                    // ±80 degrees.
                    _wPitch += (invertY ? -frameLook.y : frameLook.y) * rotFactor;
                }
                _wPitch = Mathf.Clamp(_wPitch, -80f, 80f);

                // Entry progress rises linearly over wallCamEntryEase seconds and is
                // smoothstepped: with 0.18 s and 0.03 s frames, three frames give 0.5, which
                // smoothsteps to 0.5.
                if (_wEntryBlend < 1f)
                    _wEntryBlend = Mathf.Min(1f, _wEntryBlend + realDt / Mathf.Max(0.01f, wallCamEntryEase));
                float tin = _wEntryBlend * _wEntryBlend * (3f - 2f * _wEntryBlend);
                float wy = Mathf.LerpAngle(_wYawFrom, _wYaw, tin) * Mathf.Deg2Rad;
                float wp = Mathf.Lerp(_wPitchFrom, _wPitch, tin) * Mathf.Deg2Rad;

                // The orbit direction turns in the wall plane by the wall yaw, then the wall pitch
                // tips it out of the plane toward the normal.
                Vector3 orbit = (wallSide * Mathf.Cos(wy) + wallUp * Mathf.Sin(wy)).normalized;
                Vector3 view = orbit * Mathf.Cos(wp) + wallNormal * Mathf.Sin(wp);
                WallLookInFace = -orbit;
                WallLookValid = true;

                // Position: back along the orbit and pulled off the face along the normal.
                float back = Mathf.Max(0.8f, wallCamBack);
                Vector3 wallPosition = track + view.normalized * back + wallNormal * wallCamOut;

                Vector3 aim = track + WallLookInFace * wallCamAim - wallPosition;
                if (aim.sqrMagnitude > 1e-06f)
                {
                    // The up vector swings from world up toward the wall normal by
                    // wallCameraTiltDegrees over 90, so the default 45 sits halfway.
                    Vector3 fieldUp = Vector3.Slerp(Vector3.up, wallNormal,
                        Mathf.Clamp01(wallCameraTiltDegrees / 90f));
                    Quaternion aimed = Quaternion.LookRotation(aim.normalized, fieldUp);
                    // Eased into from the previous shot over the entry blend; exact once
                    // it has fully settled.
                    _wallOrbitPos = Vector3.Lerp(_wEntryPosFrom, wallPosition, tin);
                    _wallOrbitRot = Quaternion.Slerp(_wEntryRotFrom, aimed, tin);
                    // The ground shot below still runs every frame; this flag makes the wall pose
                    // overwrite it near the end.
                    _wallOrbitReady = true;
                }
            }
            else if (_wOn)
            {
                // Leaving a wall: face the player from where the lens is and ease
                // back into the ground rig's shot.
                Vector3 chasePlayer = transform.position - (target != null ? target.position : Vector3.zero);
                Vector3 horizontal = new Vector3(-chasePlayer.x, 0f, -chasePlayer.z);
                if (horizontal.sqrMagnitude > 0.0001f)
                    _yaw = Mathf.Atan2(horizontal.x, horizontal.z) * Mathf.Rad2Deg;
                _camYaw = _yaw;
                _wExitPosFrom = transform.position;
                _wExitRotFrom = transform.rotation;
                _wExitBlend = 0f;
                _wExitEase = wallCamExitEase;
                _wOn = false;
                _wallOrbitReady = false;
            }

            // When the driver camera's step reports it placed the lens, the smoothed angles are
            // synced to its yaw and pitch so leaving the car does not swing.
            if ((SwingDriver.Active && !SwingDriver.Exiting) || SwingRide.On)
            {
                if (_cam && SwingDriverCamera.Step(
                    transform, _cam, ref _yaw, ref _pitch, realDt, input && input.MenuOpen,
                    collisionRadius, collisionMask))
                {
                    _camYaw = _yaw; _camPitch = _pitch;
                    return;
                }
            }

            // Gunner first person: the eye sits at his head, with recoil, lean and
            // the scope's zoom.
            if (_gunner != null && _gunner.FirstPersonActive && _cam)
            {
                // The eye source is chosen in order: the two-hand hold eye, the scope eye, a point
                // computed from the head bone, 1.65 above his root, or the lens's own position.
                if (_fpRig == null && motor) _fpRig = motor.GetComponentInChildren<SwingProceduralRig>();
                Transform head = _fpRig != null ? _fpRig.BoneHead : null;
                bool holdTwo = _gunner.HoldTwo && head;
                Vector3 flatAim = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                Vector3 eye = holdTwo ? _gunner.HoldEye(flatAim)
                    : _gunner.Scoped ? _gunner.ScopeEyeWorld
                    : head ? SwingGunner.FpEye(head.position, flatAim)
                    : motor ? motor.transform.position + Vector3.up * 1.65f
                    : transform.position;
                // Each new shot adds a pitch kick and a yaw kick of random sign.
                if (_gunner.ShotCount != _fpLastShotCount)
                {
                    _fpLastShotCount = _gunner.ShotCount;
                    _fpRecoilPitch += _gunner.recoilKickPitch;
                    _fpRecoilYaw += (Random.value < 0.5f ? -1f : 1f) * _gunner.recoilKickYaw;
                }
                // Recoil decays exponentially with time constants of 1/10 s for pitch and 1/8 s
                // for yaw, e.g. about 15% of pitch recoil gone per 60 Hz frame.
                _fpRecoilPitch = Mathf.Lerp(_fpRecoilPitch, 0f, 1f - Mathf.Exp(-realDt * 10f));
                _fpRecoilYaw = Mathf.Lerp(_fpRecoilYaw, 0f, 1f - Mathf.Exp(-realDt * 8f));
                // Euler x is negated because positive _pitch means looking up, which is a negative
                // rotation about Unity's x axis.
                Quaternion eyeRot = Quaternion.Euler(-_pitch - _fpRecoilPitch, _yaw + _fpRecoilYaw, 0f);
                if (tricks) eyeRot = TrickTurn() * eyeRot;
                if (_gunner != null)
                {
                    float lean = _gunner.LeanAmount * _gunner.leanDistance;
                    if (!holdTwo) eye += eyeRot * Vector3.right * lean;
                    // Lean slides the eye sideways, except with the two-hand hold, and rolls the
                    // view about its forward axis.
                    eyeRot *= Quaternion.AngleAxis(-_gunner.LeanAmount * _gunner.leanRollDegrees, Vector3.forward);
                }
                if (motor)
                {
                    // Keep the eye out of walls he is pressed against.
                    Vector3 root = new Vector3(motor.transform.position.x, eye.y, motor.transform.position.z);
                    Vector3 reach = eye - root;
                    float reachLength = reach.magnitude;
                    RaycastHit eyeHit;
                    if (reachLength > 0.0001f && Physics.SphereCast(root + SwingPlatformCarry.QueryLead, 0.16f, reach / reachLength,
                            out eyeHit, reachLength, collisionMask, QueryTriggerInteraction.Ignore))
                        eye = root + reach / reachLength * Mathf.Max(0f, eyeHit.distance);
                }
                transform.position = eye;
                transform.rotation = eyeRot;
                _camYaw = _yaw;
                _camPitch = _pitch;
                // First-person FOV is 76 minus the scope's pull when scoped, or the aim pull
                // scaled by AimBlend otherwise, never below 3.
                float fpFov = Mathf.Max(3f, FirstPersonBaseFov - (_gunner.Scoped ? _gunner.CurrentScopeFovPull : _gunner.AimBlend * aimFovPull));
                // Exponential ease toward the target FOV at rate fovSnap, independent of frame
                // rate.
                _cam.fieldOfView += (fpFov - _cam.fieldOfView) * (1f - Mathf.Exp(-realDt * fovSnap));
                return;
            }

            if (input && input.MenuOpen)
            {
                // While the menu is open the lens orbits a fixed pivot; leaving the menu clears
                // the engage flag so the next opening re-reads the pose.
                EngagePhotoCamera();
                UpdatePhotoCamera(realDt);
                return;
            }
            _photoEngaged = false;

            // With the gunner set enabled, plain first person and the medium toggle's first-person
            // step are forced off and the head restored every frame.
            if (SwingAbilityWheel.GunnerEnabled)
            {
                _otherFpActive = false;
                _otherFpRsPrev = false;
                SetOtherFpHeadHidden(false);
                PlainFirstPerson = false;
            }
            else if (_cam)
            {
                // The view button cycles: near -> medium -> first person -> near.
                bool viewButton = false;
                Gamepad pad = Gamepad.current;
                // The gamepad's stick click is read directly only when no input component is
                // assigned; middle mouse is read either way.
                if (pad != null && !input) viewButton |= pad.rightStickButton.isPressed;
                viewButton |= Input.GetMouseButton(2);
                // The view changes on the press edge or the input's tap event, but not at a boat
                // helm, while piloting or while holding the shark.
                if (((viewButton && !_otherFpRsPrev) || (input && input.ViewTapPressed))
                    && !SwingBoats.AtHelm && !SwingAircraft.Piloting && !SwingShark.Holding)
                {
                    // Without the apex giant the cycle is near, then medium, then first person,
                    // then near; the giant runs its own cycle and reports whether it is first
                    // person.
                    if (SwingApexGiant.Has) _otherFpActive = SwingApexGiant.CycleView();
                    else if (_otherFpActive) { _otherFpActive = false; ViewMedium = false; }
                    else if (!ViewMedium) ViewMedium = true;
                    else { ViewMedium = false; _otherFpActive = true; }
                }
                _otherFpRsPrev = viewButton;
                if (_fpRig == null && motor) _fpRig = motor.GetComponentInChildren<SwingProceduralRig>();
                // At the helm or holding the shark the head stays visible; under the parachute the
                // chute alone decides whether the eye is at his head.
                bool hideHead = _otherFpActive && !SwingBoats.AtHelm && !SwingShark.Holding;
                if (SwingParachute.Holding) hideHead = SwingParachute.AtHisEyes;
                SetOtherFpHeadHidden(hideHead && !SwingCutscene.OutOfHisHead);
                PlainFirstPerson = hideHead && !SwingDriver.Active;
                if (_otherFpActive)
                {
                    Transform head = _fpRig != null ? _fpRig.BoneHead : null;
                    // Plain first person uses the head eye, or the giant's eye when it provides
                    // one; the giant may also reshape the rotation.
                    Vector3 eye = head ? SwingGunner.FpEye(head.position, Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward)
                        : motor ? motor.transform.position + Vector3.up * 1.65f
                        : transform.position;
                    Vector3 giantEye;
                    bool giant = SwingApexGiant.GiantEye(out giantEye);
                    if (giant) eye = giantEye;
                    transform.position = eye;
                    Quaternion eyeRot = Quaternion.Euler(-_pitch, _yaw, 0f);
                    if (tricks) eyeRot = TrickTurn() * eyeRot;
                    transform.rotation = giant ? SwingApexGiant.GiantLens(eyeRot, realDt) : eyeRot;
                    _camYaw = _yaw;
                    _camPitch = _pitch;
                    _cam.fieldOfView += (FirstPersonBaseFov - _cam.fieldOfView) * (1f - Mathf.Exp(-realDt * fovSnap));
                    return;
                }
            }

            // Speed is scaled by U for the source-unit thresholds below, and is zero on a riding
            // seat, so being carried does not pull the lens in or shake it.
            float speed = motor.Seated && motor.SeatedOn != null && motor.SeatedOn.Rides ? 0f : motor.Velocity.magnitude * U;
            if (_combat == null && motor) _combat = motor.GetComponent<SwingCombat>();
            if (_gunner == null && motor) _gunner = motor.GetComponent<SwingGunner>();
            if (_combatState == null && motor) _combatState = motor.GetComponent<SwingPlayerCombatState>();
            // While a kick combo or a trick is moving him, the view is not turned by the guide or
            // auto-centre.
            bool comboMoving = (_combat != null && _combat.Active && _combat.ComboKind == SwingCombat.Kind.Kick)
                || (tricks != null && tricks.TrickMoving);
            if (_spin == null && motor != null) _spin = motor.GetComponent<SwingSpinAttack>();
            bool wallSliding = _spin != null && _spin.WallSliding;
            bool flying = motor != null && motor.Flying;
            // Near-zero gravity off the ground is treated as flight for the camera.
            if (motor != null && SwingSpace.GravityScale < 0.05f && !motor.Grounded) flying = true;
            if (_arc == null && motor != null) _arc = motor.GetComponent<SwingElectricArc>();
            if (_firePow == null && motor != null) _firePow = motor.GetComponent<SwingFirePower>();
            bool holdingPower = (_arc != null && _arc.Holding) || (_firePow != null && _firePow.Holding);

            // Course guide. When running freely, "behind" is 1 while the view is within 35 degrees
            // of his run and 0 past 95. At 1 the view chases his run plus a corner lead; at 0 it
            // turns toward the guide point instead. The lead is the run-to-guide angle clamped to
            // ±30 and faded out as that angle grows from 60 to 120. Standing or hanging, it turns
            // straight toward the guide point; climbing, vaulting or running up a wall, it does
            // not turn.
            if (SwingCourseMission.GuideActive && motor != null && !SwingLockOn.LookTaken
                && !comboMoving && !wallSliding && !flying && !holdingPower && _idle > courseGuideDelay)
            {
                // COURSE GUIDE: with no look input the view chases his run and
                // leans toward where the course goes next.
                Vector3 toGuide = SwingCourseMission.GuidePoint - motor.transform.position;
                float guideFlat = new Vector2(toGuide.x, toGuide.z).magnitude;
                float guideYaw = guideFlat > 0.5f ? Mathf.Atan2(toGuide.x, toGuide.z) * Mathf.Rad2Deg : _yaw;
                Vector3 velocity = motor.Velocity;
                float runSpeed = new Vector2(velocity.x, velocity.z).magnitude;
                float turn = 0f;
                bool busy = motor.RunningUpWall || motor.Vaulting || motor.Climbing;
                if (!busy && runSpeed > 1.5f && !motor.BarHanging)
                {
                    float runYaw = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
                    float off = Mathf.DeltaAngle(runYaw, guideYaw);
                    float corner = Mathf.Clamp(off, -courseCornerLead, courseCornerLead) * (1f - Mathf.InverseLerp(60f, 120f, Mathf.Abs(off)));
                    float behind = 1f - Mathf.InverseLerp(35f, 95f, Mathf.Abs(Mathf.DeltaAngle(_yaw, runYaw)));
                    // Chase rate rises with run speed by at most 1 per second extra, e.g. 2.5 + 1
                    // at 10 or faster.
                    float chase = 1f - Mathf.Exp(-realDt * (courseChaseRate + Mathf.Min(1f, runSpeed * 0.1f)) * behind);
                    float guide = 1f - Mathf.Exp(-realDt * courseGuideYawRate * (1f - behind));
                    turn = Mathf.DeltaAngle(_yaw, runYaw + corner) * chase;
                    // The guide pull is measured from the yaw after the chase step, so the two do
                    // not both close the same gap.
                    turn += Mathf.DeltaAngle(_yaw + turn, guideYaw) * guide;
                }
                else if (!busy)
                {
                    turn = Mathf.DeltaAngle(_yaw, guideYaw) * (1f - Mathf.Exp(-realDt * courseGuideYawRate));
                }
                // The total turn is capped at courseTurnCap times realDt, about 2.7 degrees a
                // frame at 60 Hz with the default 160.
                float cap = courseTurnCap * realDt;
                _yaw += Mathf.Clamp(turn, -cap, cap);
                if (guideFlat > 0.5f)
                {
                    // Pitch aims 1 below the guide point over at least 4 of flat distance, clamped
                    // to ±courseGuidePitch around idlePitch: 5 up and 4 away gives 45, clamped to
                    // 15.
                    float guidePitch = Mathf.Atan2(toGuide.y - 1f, Mathf.Max(4f, guideFlat)) * Mathf.Rad2Deg;
                    float pitchK = 1f - Mathf.Exp(-realDt * courseGuideYawRate);
                    _pitch = Mathf.Lerp(_pitch, idlePitch + Mathf.Clamp(guidePitch, -courseGuidePitch, courseGuidePitch), pitchK);
                }
            }
            else if (SwingGiantRide.Holding || SwingGiantRide.ApeCamera)
            {
                // On the giant ride the lens eases toward the ride's chosen yaw and pitch once
                // look input has been idle long enough, with pitch at 60% of the yaw rate.
                if (SwingGiantRide.LensSteers && _idle > SwingGiantRide.LensSettleSecs && !SwingLockOn.LookTaken)
                {
                    float settle = 1f - Mathf.Exp(-realDt * 1.2f);
                    _yaw = Mathf.LerpAngle(_yaw, SwingGiantRide.LensYaw, settle);
                    _pitch = Mathf.Lerp(_pitch, Mathf.Clamp(idlePitch + SwingGiantRide.LensPitchAdd, pitchMin, pitchMax), settle * 0.6f);
                }
            }
            else if (!comboMoving && !wallSliding && !flying && !holdingPower && _idle > autoCenterDelay)
            {
                // Auto-centre only acts at speed over 8 or off the ground. The rate is 1.4 plus
                // 0.018 per unit of speed, capped at 3.8 per second, with pitch at 40% of it: at
                // speed 100 the yaw closes 3.2·realDt of the gap each frame.
                if (speed > 8f || !motor.Grounded)
                {
                    if (!SwingCover.Active && !SwingLockOn.LookTaken && !SwingReticle.FormationHoldsLook)
                    {
                        float center = Mathf.Min(1f, realDt * (1.4f + Mathf.Min(2.4f, speed * 0.018f)));
                        _yaw = Mathf.LerpAngle(_yaw, motor.FacingYaw, center);
                        _pitch = Mathf.Lerp(_pitch, idlePitch, center * 0.4f);
                    }
                }
            }

            // Exponential eases toward 1 or 0; _airBlend closes about 5.7% of the gap per 60 Hz
            // frame at rate 3.5.
            _airBlend += ((motor.OffTheGround ? 1f : 0f) - _airBlend) * (1f - Mathf.Exp(-realDt * 3.5f));
            _climbBlend += ((motor.Climbing ? 1f : 0f) - _climbBlend) * (1f - Mathf.Exp(-realDt * 4f));
            // During a spin wall slide that does not follow his facing, the target yaw is locked
            // along the wall's axis every frame.
            if (_spin != null && _spin.WallSliding && !_spin.wallFollowFacing)
            {
                Vector3 wallAxis = _spin.WallAxis;
                wallAxis.y = 0f;
                if (wallAxis.sqrMagnitude > 0.0001f)
                    _yaw = Mathf.Atan2(wallAxis.x, wallAxis.z) * Mathf.Rad2Deg;
            }

            // camRot is the fraction closed per 60 Hz frame, converted for any frame rate: 0.26 at
            // 60 fps, 1 - 0.74² ≈ 0.45 at 30 fps.
            float rotLerp = 1f - Mathf.Pow(1f - camRot, realDt * 60f);
            _camYaw = Mathf.LerpAngle(_camYaw, _yaw, rotLerp);
            _camPitch = Mathf.Lerp(_camPitch, _pitch, rotLerp);
            // Turn rate in radians per second from the smoothed yaw's change; outside yaw carries
            // shift _previousCamYaw too, so they add nothing here.
            float yawStep = Mathf.DeltaAngle(_previousCamYaw, _camYaw) * Mathf.Deg2Rad;
            _previousCamYaw = _camYaw;
            float turnRate = yawStep / dt;
            float lead = Mathf.Lerp(turnLead * 0.4f, turnLead, _airBlend);
            bool apeCamera = SwingGiantRide.ApeCamera;
            // The lens swings ahead of a turn by turn rate times lead, 40% of turnLead on the
            // ground and all of it in the air, and not at all in the ape camera.
            float leadYaw = apeCamera ? _camYaw : _camYaw + turnRate * lead * Mathf.Rad2Deg;
            // Speed as a share of speedReferenceSource, 0..1; it drives the pull-in and the speed
            // widening.
            float speedK = Mathf.Clamp01(speed / Mathf.Max(1f, speedReferenceSource));
            float trickK = tricks ? Mathf.Clamp01(tricks.TrickBlend) : 0f;
            float distance = Mathf.Lerp(floorDistance, airDistance, _airBlend);
            Vector3 follow = FollowPoint();
            // On an ape, the follow point keeps a lagged offset from the ape that is reset when
            // the ape changes; the difference is limited to 1.5, so the ape's jolts reach the lens
            // softened.
            if (apeCamera && SwingGiantRide.Holding)
            {
                Transform ape = SwingGiantRide.Riding;
                Vector3 apeOffset = follow - ape.position;
                if (_cameraApe != ape) _apeFollowOffset = apeOffset;
                _cameraApe = ape;
                _apeFollowOffset = Vector3.Lerp(_apeFollowOffset, apeOffset, 1f - Mathf.Exp(-realDt * 5f));
                follow += Vector3.ClampMagnitude(_apeFollowOffset - apeOffset, 1.5f);
            }
            else _cameraApe = null;

            // The tower test takes source units, so the follow point is scaled by U first.
            Vector3 followSource = follow * U;
            float indoor = SwingApartment.IsInsideTower(followSource.x, followSource.y, followSource.z) || SwingApartmentLift.InACar(follow) ? 1f : 0f;
            _indoorBlend += (indoor - _indoorBlend) * (1f - Mathf.Exp(-realDt * 5f));
            // Indoors the distance eases toward 60% of the floor distance, before the course and
            // swim values may replace it.
            distance = Mathf.Lerp(distance, floorDistance * 0.6f, _indoorBlend);
            float height = Mathf.Lerp(floorHeight, airHeight, _airBlend);
            _courseBlend += ((SwingCourseMission.Running ? 1f : 0f) - _courseBlend) * (1f - Mathf.Exp(-realDt * 2.5f));
            if (_courseBlend > 0.0001f)
            {
                distance = Mathf.Lerp(distance, Mathf.Lerp(courseFloorDistance, courseAirDistance, _airBlend), _courseBlend);
                height = Mathf.Lerp(height, Mathf.Lerp(courseFloorHeight, courseAirHeight, _airBlend), _courseBlend);
            }
            _swimBlend += ((SwingSwim.CameraWant ? 1f : 0f) - _swimBlend) * (1f - Mathf.Exp(-realDt * 2.4f));
            if (_swimBlend > 0.0001f)
            {
                distance = Mathf.Lerp(distance, SwingSwim.CamUnderDistanceAt(_camPitch), _swimBlend);
                height = Mathf.Lerp(height, 1.681361f, _swimBlend);
            }
            float flightWant = motor != null && motor.Flying ? 1f : 0f;
            _flightCamBlend += (flightWant - _flightCamBlend) * Mathf.Min(1f, realDt * flightCamBlendRate);
            if (_flightCamBlend > 0.0001f)
                height = Mathf.Lerp(height, flightHeight, _flightCamBlend);
            // Uses the medium weight from the previous frame, since it is updated further down; at
            // full blend with MediumK 1.6 this lifts the lens 0.35.
            if (_mediumBlend > 0.0001f)
                height += 0.35f * _mediumBlend * (MediumK - 1f) / 0.6f;

            // Falling speed adds distance only while a web is attached: 120 of fall gives one full
            // swingDip.
            float fallSpeed = Mathf.Max(0f, -motor.Velocity.y * U);
            float dip = (motor.webs && motor.webs.HasAttachedWeb ? fallSpeed / 120f : 0f) * swingDip;
            _speedSetBlend += ((SwingAbilityWheel.SuperSpeedActive ? 1f : 0f) - _speedSetBlend) * Mathf.Min(1f, realDt * 3f);
            // Speed pulls the lens in, scaled down on the course, in tricks, while swimming and
            // with the speed set; tricks and dip push it out, and the result is at least 0.8. At
            // full speed with defaults, 3.55 - 2.37 = 1.18.
            float dist = Mathf.Max(0.8f, distance
                - speedK * speedPullIn * Mathf.Lerp(1f, courseSpeedPullIn, _courseBlend) * (1f - trickK)
                    * (1f - 0.7f * _swimBlend) * (1f - speedSetPullBack * _speedSetBlend)
                + dip + trickK * (7f / U));
            float editorScale = SwingCharacterEditor.Active ? SwingCharacterEditor.CameraDistanceScale : 1f;
            dist *= editorScale;
            _mediumBlend += ((ViewMedium && !_otherFpActive && !SwingApexGiant.Has && !SwingCharacterEditor.Active ? 1f : 0f) - _mediumBlend)
                * (1f - Mathf.Exp(-realDt * 6f));
            if (_mediumBlend > 0.0001f)
                dist *= Mathf.Lerp(1f, MediumK, _mediumBlend);
            // With the giant's camera scale above 1 the distance is rebuilt from the scaled floor
            // distance plus this frame's adjustments over the blended distance; otherwise the
            // scale multiplies the distance as it stands.
            if (SwingApexGiant.Has && SwingApexGiant.CameraK > 1.001f)
                dist = Mathf.Max(0.8f, floorDistance * editorScale * SwingApexGiant.CameraK + (dist - distance * editorScale));
            else
                dist *= SwingApexGiant.CameraK;
            dist = SwingGiantRide.LensDistance(dist);

            float pitchRad = _camPitch * Mathf.Deg2Rad;
            float yawRad = leadYaw * Mathf.Deg2Rad;
            // Pitching up drops the lens below the orbit height by a share of the distance, 0.45
            // normally and up to 0.95 while climbing.
            float pitchDrop = Mathf.Sin(pitchRad) * dist * (0.45f + 0.5f * _climbBlend);
            // The focus sits 9/U above the follow point plus step smoothing and giant lifts; the
            // lens height subtracts that 9/U again, so height is measured from his feet.
            float focusY = follow.y + motor.StepEase + 9f / U + SwingApexGiant.CameraLift + SwingGiantRide.CameraLift;
            Vector3 focus = new Vector3(follow.x, focusY, follow.z);
            Vector3 desired = new Vector3(
                focus.x - Mathf.Sin(yawRad) * Mathf.Cos(pitchRad) * dist,
                focus.y + (height - 9f / U) - pitchDrop - dip * 0.4f,
                focus.z - Mathf.Cos(yawRad) * Mathf.Cos(pitchRad) * dist);
            desired.y += SwingGiantRide.CameraRise;
            // The camera's horizontal right for the lead yaw; the giant, carry, gunner lean and
            // cover offsets all slide both lens and focus along it, so the framing shifts sideways
            // without turning.
            Vector3 side = new Vector3(Mathf.Cos(yawRad), 0f, -Mathf.Sin(yawRad));
            if (Mathf.Abs(SwingApexGiant.CameraSide) > 0.001f)
            {
                Vector3 shift = side * SwingApexGiant.CameraSide;
                desired += shift;
                focus += shift;
            }
            if (Mathf.Abs(SwingCarry.CameraSide) > 0.001f)
            {
                Vector3 shift = side * SwingCarry.CameraSide;
                desired += shift;
                focus += shift;
            }
            if (_gunner != null && Mathf.Abs(_gunner.LeanAmount) > 0.001f)
            {
                Vector3 shift = side * (_gunner.LeanAmount * 0.9f);
                desired += shift;
                focus += shift;
            }
            // COVER: shoulder offset, lift and pull-in, blended by SwingCover.
            if (SwingCover.CameraBlend > 0.001f)
            {
                float shoulder = SwingCover.CameraShoulder.magnitude;
                // The cover shoulder's sideways part is tripled and then held to the shoulder
                // vector's own length.
                shoulder = Mathf.Clamp(Vector3.Dot(side, SwingCover.CameraShoulder) * 3f, -shoulder, shoulder);
                Vector3 shift = side * shoulder + Vector3.up * SwingCover.CameraLift;
                desired += shift;
                focus += shift;
                desired = Vector3.Lerp(desired, focus, SwingCover.CameraPull);
            }

            // Boosting in flight pulls the lens in a little.
            bool boosting = motor != null && motor.Flying && motor.Afterburning;
            // The boost weight rises at 3 per second and falls at 2; at full weight the lens moves
            // 20% of the way to the focus.
            _boostShot = Mathf.MoveTowards(_boostShot, boosting ? 1f : 0f, dt * (boosting ? 3f : 2f));
            if (_boostShot > 0.001f)
            {
                float boostEase = _boostShot * _boostShot * (3f - 2f * _boostShot);
                desired = Vector3.Lerp(desired, focus, 0.2f * boostEase);
            }

            float lag = Mathf.Lerp(camLag * 0.8f, camLag, _airBlend);
            if (holdingPower) lag *= 0.55f;
            // camLag is the share of the gap kept per 60 Hz frame: 0.055 keeps 5.5% at 60 fps, so
            // the lens nearly locks on, and holding a power keeps even less.
            float followLerp = 1f - Mathf.Pow(Mathf.Clamp(lag, 0.001f, 0.999f), dt * 60f);
            Vector3 from = transform.position;
            // The start point is advanced by motion he and the lens share this frame, platform
            // carry, space jumps and, in space or with the giant, his velocity, so the lag does
            // not read it as distance to catch up.
            if (SwingSpace.InSpace && motor != null) from += motor.Velocity * dt;
            else if (SwingApexGiant.Has && motor != null) from += motor.Velocity * dt;
            from += SwingPlatformCarry.FrameCarry;
            from += SwingSpace.FrameJump;
            Vector3 pos = Vector3.Lerp(from, desired, followLerp);

            float groundK = 1f - _airBlend;
            if (groundK > 0.001f)
            {
                // Bob grows with ground speed up to 72 and fades in the air; the vertical term
                // runs at twice the sideways frequency, tracing a figure-eight.
                float bobK = Mathf.Min(1f, speed / 72f) * groundK;
                _bobPhase += dt * handBobRate * (0.4f + bobK);
                Vector3 camRight = Quaternion.Euler(0f, _camYaw, 0f) * Vector3.right;
                pos += Vector3.up * (Mathf.Sin(_bobPhase * 2f) * handBob * bobK);
                pos += camRight * (Mathf.Sin(_bobPhase) * handSway * bobK);
                // The jitter is random noise low-passed with a per-second retention of 0.008, so
                // it wanders rather than snapping.
                float jitterLerp = 1f - Mathf.Pow(0.008f, dt);
                _jitterX += ((Random.value - 0.5f) * handJitter * groundK - _jitterX) * jitterLerp;
                _jitterY += ((Random.value - 0.5f) * handJitter * groundK - _jitterY) * jitterLerp;
                pos.x += _jitterX;
                pos.y += _jitterY;
            }
            // Air shake starts above airShakeStartSource and grows with the excess: 200 over gives
            // one full airShake.
            if (_airBlend > 0.001f && speed > airShakeStartSource)
            {
                float shakeAmount = (speed - airShakeStartSource) / 200f * airShake * _airBlend;
                float shakeLerp = 1f - Mathf.Pow(0.012f, dt);
                _airJitterX += ((Random.value - 0.5f) * shakeAmount - _airJitterX) * shakeLerp;
                _airJitterY += ((Random.value - 0.5f) * shakeAmount - _airJitterY) * shakeLerp;
                pos.x += _airJitterX;
                pos.y += _airJitterY;
            }
            if (_gunner != null && _gunner.FireAnim > 0.0001f)
            {
                // Gun kick pushes the lens back along the focus-to-lens line and up by 40% as
                // much, scaled per weapon type.
                Vector3 kickDir = desired - focus;
                if (kickDir.sqrMagnitude > 0.0001f)
                {
                    kickDir.Normalize();
                    float kickScale = _gunner.IsSniper ? 0.5f
                        : _gunner.Current == SwingGunner.Weapon.Shotgun ? 0.55f
                        : _gunner.IsRifle ? 0.32f : 0.22f;
                    float kick = _gunner.FireAnim * kickScale;
                    pos += kickDir * kick + Vector3.up * (kick * 0.4f);
                }
            }

            // Looking up raises the aim point by 0.8 of distance per radian of pitch, cut by up to
            // 55% while climbing, so the sky view keeps him in frame.
            float lookLift = Mathf.Max(0f, pitchRad) * dist * 0.8f * (1f - 0.55f * _climbBlend);
            Vector3 lookAt = focus + Vector3.up * lookLift;
            if (SwingCharacterEditor.Active)
            {
                // The character editor shifts the aim sideways, proportionally to its distance
                // scale.
                float editorSide = 0.7692307f * (editorScale / 0.7f);
                lookAt += new Vector3(-Mathf.Cos(_camYaw * Mathf.Deg2Rad), 0f, Mathf.Sin(_camYaw * Mathf.Deg2Rad)) * editorSide;
            }
            SwingSnakeBore bore = SwingGiantRide.RideBore;
            if (bore != null)
            {
                lookAt = bore.KeepInside(lookAt, 0.5f, 0.5f, 0.5f);
                pos = bore.KeepInside(pos, 0.5f, 0.5f, 0.5f);
            }

            // Collision: pull the lens in toward him at once, let it back out slowly.
            Vector3 ray = pos - lookAt;
            float rayLength = ray.magnitude;
            float radius = Mathf.Lerp(collisionRadius, collisionRadius * 0.5f, _indoorBlend);
            float room = rayLength;
            Vector3 queryLead = SwingPlatformCarry.QueryLead;
            RaycastHit hit;
            if (rayLength > 0.001f && Physics.SphereCast(lookAt + queryLead, radius, ray / rayLength, out hit, rayLength, collisionMask, QueryTriggerInteraction.Ignore))
                room = Mathf.Max(0.25f, hit.distance - radius);
            if (rayLength > 0.001f && Physics.Raycast(lookAt + queryLead, ray / rayLength, out hit, rayLength, collisionMask, QueryTriggerInteraction.Ignore))
                room = Mathf.Min(room, Mathf.Max(0.25f, hit.distance - radius));
            if (SwingSubwayTrain.Riding && rayLength > 0.001f)
                room = Mathf.Min(room, Mathf.Max(0.25f, SwingSubwayTrain.LensRoom(lookAt, ray / rayLength, rayLength, radius)));
            float outRate = _courseBlend >= 0.5f ? courseCollisionOut : Mathf.Lerp(collisionOutRate, collisionOutRate * 0.3f, _indoorBlend);
            // The allowed distance drops at once to any smaller room but grows by at most outRate
            // per second: with 1 of room now and 1 last frame, 14/s and 0.016 s gives up to 1.22.
            _collideDist = room <= _collideDist ? room : Mathf.Min(room, _collideDist + outRate * realDt);
            if (_collideDist < rayLength - 0.001f)
                pos = lookAt + ray / rayLength * _collideDist;
            // The lens is kept at least 3/U above any ground found below it within 160/U.
            if (Physics.Raycast(pos + Vector3.up * (2f / U) + queryLead, Vector3.down, out hit, 160f / U, collisionMask, QueryTriggerInteraction.Ignore))
                pos.y = Mathf.Max(pos.y, hit.point.y - queryLead.y + 3f / U);
            if (_spin != null && _spin.WallSliding)
            {
                Vector3 wallNormal = _spin.WallNormal;
                if (wallNormal.sqrMagnitude > 0.0001f)
                {
                    wallNormal.Normalize();
                    // During a spin wall slide, the lens is pushed out along the wall normal until
                    // it sits wallMinCameraStandoff off the face from the aim point: a standoff of
                    // 1 with the default 2.2 moves it 1.2.
                    float standoff = Vector3.Dot(pos - lookAt, wallNormal);
                    if (standoff < wallMinCameraStandoff)
                        pos += wallNormal * (wallMinCameraStandoff - standoff);
                }
            }
            if (SwingApexGiant.Has)
                pos = SwingApexGiant.LensKeep(pos, lookAt + queryLead, lookAt + ray, radius, collisionMask, realDt);
            pos = SwingGiantRide.LensKeep(pos, realDt, collisionMask);
            transform.position = pos;

            // The climb feel is stepped after the position is final because the lean measures from
            // the lens's new position.
            StepClimbFeel(realDt);
            Vector3 aimPoint = ClimbLean(lookAt);
            if (SwingApexGiant.CameraAhead > 0.001f || SwingApexGiant.CameraDrop > 0.001f)
                aimPoint += SwingApexGiant.CameraAim(leadYaw);
            aimPoint += SwingGiantRide.CameraAim;
            Quaternion lookRotation = Quaternion.LookRotation((aimPoint - transform.position).normalized, Vector3.up);

            float rollMax = Mathf.Lerp(cameraRollRadians * 0.6f, cameraRollRadians, _airBlend);
            rollMax = Mathf.Lerp(rollMax, courseRollDegrees * Mathf.Deg2Rad, _courseBlend);
            // Roll opposes turn rate and scales with speed from 25 to 145 on the ground, fully in
            // the air. On the course the limit becomes courseRollDegrees and the gain 0.12 instead
            // of 0.7: a turn rate of 1 rad/s on the street asks -0.7 rad, clamped to the limit.
            float rollK = Mathf.Lerp(Mathf.Clamp01((speed - 25f) / 120f), 1f, _airBlend);
            float rollGain = Mathf.Lerp(0.7f, 0.12f, _courseBlend);
            float rollTarget = apeCamera ? 0f : Mathf.Clamp(-turnRate * rollGain * rollK, -rollMax, rollMax);
            _roll += (rollTarget - _roll) * Mathf.Min(1f, dt * rollSmooth);
            float wallRollTarget = WallRunRollTarget();
            _wallRoll += (wallRollTarget - _wallRoll) * Mathf.Min(1f, dt * rollSmooth);
            // _roll is converted to degrees and added to the wall roll, already in degrees, for
            // one rotation about the view axis.
            transform.rotation = lookRotation * Quaternion.AngleAxis(_roll * Mathf.Rad2Deg + _wallRoll, Vector3.forward);

            // The exit ease blends from the captured pose into this frame's ground shot, so the
            // target keeps moving with him while the ease plays out.
            if (_wExitBlend < 1f)
            {
                _wExitBlend = Mathf.Min(1f, _wExitBlend + realDt / Mathf.Max(0.01f, _wExitEase));
                float tout = _wExitBlend * _wExitBlend * (3f - 2f * _wExitBlend);
                transform.position = Vector3.Lerp(_wExitPosFrom, transform.position, tout);
                transform.rotation = Quaternion.Slerp(_wExitRotFrom, transform.rotation, tout);
            }
            // While wall space is active, its pose replaces everything computed above.
            if (_wallOrbitReady)
            {
                transform.position = _wallOrbitPos;
                transform.rotation = _wallOrbitRot;
            }

            _wallFrame = motor != null ? motor.WallOrientAmount : 0f;
            // Only when wall space is off: the lens and its rotation turn about his position by
            // the motor's ground-to-face rotation, weighted by WallOrientAmount and chased at
            // wallChaseRate.
            if (!wallCameraInWallSpace && _wallFrame > 0.0005f && motor != null)
            {
                Quaternion toFace = motor.WallFaceRot * Quaternion.Inverse(motor.WallGroundRot);
                Quaternion want = Quaternion.Slerp(Quaternion.identity, toFace, _wallFrame);
                _wallChase = Quaternion.Slerp(_wallChase, want, 1f - Mathf.Exp(-wallChaseRate * dt));
                Quaternion chase = _wallChase;
                Vector3 pivot = motor.transform.position;
                transform.position = pivot + chase * (transform.position - pivot);
                transform.rotation = chase * transform.rotation;
            }

            // Base FOV blends floor to air and then toward the course values; widening comes from
            // speed, the speed set, tricks, jump, boost and flow. Shake, fight stance, aiming and
            // the editor narrow it: fight stance alone takes 9 off, so 90 becomes 81.
            float baseFov = Mathf.Lerp(Mathf.Lerp(floorFov, airFov, _airBlend), Mathf.Lerp(courseFloorFov, courseAirFov, _airBlend), _courseBlend);
            float jumpFov = motor.JumpTakeoffBlend * 6f;
            float boostFov = motor.BoostBlend * boostFovKick;
            float flowFov = motor.FlowKick * flowFovKick;
            float shake = _combat != null ? _combat.PunchShake : 0f;
            if (_combatState != null) shake = Mathf.Max(shake, _combatState.Shake);
            float fov = baseFov + speedK * speedWiden + speedSetWiden * _speedSetBlend + trickK * 10f
                + jumpFov + boostFov + flowFov + _boostShot * BoostShotFov - shake * 7f
                - (_combat != null ? _combat.FightStance * 9f : (input && input.FightHeld) ? 9f : 0f)
                - (_gunner != null ? _gunner.AimBlend * aimFovPull : 0f)
                - SwingCarry.AimBlend * aimFovPull
                - (SwingCharacterEditor.Active ? 12f : 0f);
            fov += ClimbFov();
            fov += SwingDive.LensFov;
            fov += SwingApexGiant.CameraFov;
            fov += SwingGiantRide.CameraFov;
            _cam.fieldOfView += (fov - _cam.fieldOfView) * (1f - Mathf.Exp(-realDt * fovSnap));

            // A climbing heave lifts the lens after the FOV is set; the start of the next
            // LateUpdate removes it again.
            if (_climbCam > 0.001f && _climbHeave > 0.0001f)
            {
                _climbNudge = ClimbNudge * _climbHeave * _climbCam;
                transform.position += Vector3.up * _climbNudge;
            }
        }

        /// <summary>
        /// Runs only while climbing or while the climb weight is still easing out. The weight snaps
        /// to 0 under 0.002 so the early return is reached. Lean weight, speed share and heave each
        /// ease separately, the heave fastest at rate 25.
        /// </summary>
        private void StepClimbFeel(float realDt)
        {
            if (_climbRig == null && motor) _climbRig = motor.GetComponentInChildren<SwingProceduralRig>();
            SwingWebSystem webs = motor ? motor.webs : null;
            bool climbing = SwingProceduralRig.Feel5 && SwingProceduralRig.FeelCamera && webs != null
                && _climbRig != null && !motor.Grounded && webs.ClimbPace > 0.5f;
            if (!climbing && _climbCam <= 0f) return;
            float want = climbing ? 1f : 0f;
            _climbCam += (want - _climbCam) * (1f - Mathf.Exp(-realDt * (want > _climbCam ? ClimbCamIn : ClimbCamOut)));
            if (!climbing && _climbCam < 0.002f) _climbCam = 0f;
            float lean = climbing ? _climbRig.ClimbPoseWeight : 0f;
            float climbSpeedK = climbing && webs.jumpReelSpeed > 0f ? Mathf.Clamp01(webs.ClimbSpeed / webs.jumpReelSpeed) : 0f;
            _climbLeanW += (lean - _climbLeanW) * (1f - Mathf.Exp(-realDt * 4f));
            _climbSpeedK += (climbSpeedK - _climbSpeedK) * (1f - Mathf.Exp(-realDt * 3f));
            float heave = climbing ? _climbRig.ClimbEffort : 0f;
            _climbHeave += (heave - _climbHeave) * (1f - Mathf.Exp(-realDt * 25f));
        }

        // Tilts the aim up toward his climb anchor while he climbs.
        private Vector3 ClimbLean(Vector3 focus)
        {
            // Raises only the pitch of the aim, keeping its yaw and distance from the lens. With
            // focus at 5 degrees and anchor at 35, 35% of the 30-degree gap is 10.5, capped to 8,
            // giving 13 at full weights. An anchor no higher than the focus changes nothing.
            Vector3 anchor;
            if (_climbCam <= 0.001f || _climbLeanW <= 0.001f || _climbRig == null || !_climbRig.ClimbAnchor(out anchor))
                return focus;
            Vector3 eye = transform.position;
            Vector3 toFocus = focus - eye;
            Vector3 toAnchor = anchor - eye;
            float focusDistance = toFocus.magnitude;
            float anchorDistance = toAnchor.magnitude;
            if (focusDistance < 0.01f || anchorDistance < 0.01f) return focus;
            Vector3 focusDir = toFocus / focusDistance;
            float focusPitch = Mathf.Asin(Mathf.Clamp(focusDir.y, -1f, 1f)) * Mathf.Rad2Deg;
            float anchorPitch = Mathf.Asin(Mathf.Clamp(toAnchor.y / anchorDistance, -1f, 1f)) * Mathf.Rad2Deg;
            if (anchorPitch <= focusPitch) return focus;
            float pitch = Mathf.Clamp(focusPitch + Mathf.Min((anchorPitch - focusPitch) * ClimbLeanShare, ClimbLeanMax) * _climbCam * _climbLeanW,
                -85f, 85f) * Mathf.Deg2Rad;
            Vector3 flat = new Vector3(focusDir.x, 0f, focusDir.z);
            if (flat.sqrMagnitude < 1e-06f) return focus;
            flat.Normalize();
            return eye + (flat * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)) * focusDistance;
        }

        /// <summary>
        /// Adds up to 4 degrees with climb speed, plus the top-out pop. The pop ramps linearly to
        /// 10 over 0.06 s, then decays: at 0.2 s since the top it is 10·e^-1 ≈ 3.7. After 0.06 +
        /// 6·0.14 = 0.9 s it is dropped.
        /// </summary>
        private float ClimbFov()
        {
            if (!SwingProceduralRig.Feel5 || !SwingProceduralRig.FeelCamera) return 0f;
            float widen = _climbCam * _climbSpeedK * ClimbFovWiden;
            SwingWebSystem webs = motor ? motor.webs : null;
            if (webs != null)
            {
                float sinceTop = Time.unscaledTime - webs.TopOutTime;
                if (sinceTop >= 0f && sinceTop < ClimbPopIn + ClimbPopFade * 6f)
                    widen += ClimbPopFov * (sinceTop < ClimbPopIn
                        ? sinceTop / ClimbPopIn
                        : Mathf.Exp(-(sinceTop - ClimbPopIn) / ClimbPopFade));
            }
            return widen;
        }

        // Where the camera follows: his root, or his ragdoll while it has him.
        private Vector3 FollowPoint()
        {
            // While the ragdoll has him, the lens follows the root node's lowest point, its centre
            // minus its radius scaled by 1/U. During getup the result blends between those ragdoll
            // feet and his root by smoothstep, with the root's weight at 1 when getupT is 0 and at
            // 0 once getupT reaches 0.45.
            Vector3 pos = target.position;
            SwingPlayerCombatState state = _combatState;
            if (state == null || state.Rag == null || (!state.RagActive && !state.RagGetup)) return pos;
            SwingRigRagdoll.Node root = state.Rag.N[0];
            Vector3 ragFeet = new Vector3(root.pos.x, root.pos.y - root.r, root.pos.z) / U;
            if (state.RagActive) return ragFeet;
            float k = Mathf.Clamp01(1f - state.getupT / 0.45000002f);
            return Vector3.Lerp(ragFeet, pos, k * k * (3f - 2f * k));
        }

        /// <summary>
        /// First person uses a 0.01 near plane so the head and hands close to the eye are not
        /// clipped; otherwise 0.4/U. It writes only on a change.
        /// </summary>
        private void UpdateNearPlane()
        {
            if (!_cam) return;
            if (_gunner == null && motor) _gunner = motor.GetComponent<SwingGunner>();
            float near = (_gunner != null && _gunner.FirstPersonActive) || _otherFpActive ? FpNear : 0.4f / U;
            if (!Mathf.Approximately(_cam.nearClipPlane, near)) _cam.nearClipPlane = near;
        }
    }
}
