/*
 * Lets the player character take cover behind upright faces. Environment colliders and stopped
 * cars and vans, modelled as boxes, are searched with a fan of rays, then checked for height,
 * width, room to stand and floor along the way. Once a face is picked, Step drives the rigidbody's
 * velocity: first in phase In, which brakes him into the face, then in phase Hold, which keeps a
 * fixed gap while the stick walks him along it, aiming leans him out, jump hunts the next face and
 * a held stick away leaves. TakesPress only stores a found face in _pending, and Update starts it
 * on the next frame, after Allowed has had the chance to end an existing cover. Update also eases
 * every blend, such as crouch, spring kick, lean, blind fire and camera shoulder, that other
 * systems read through the static properties and the aim helpers, and it persists cover and tip
 * counts in PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Take cover, RDR2's "hold into cover". The press picks a thing to hide behind,
    /// and his weight carries him in to it. He then holds there until something moves
    /// him: the stick along it walks him, and the stick held away from it leaves.
    /// Jump looks for the next cover, the aim button leans out round an end or up over
    /// low cover, and the fire button fires blind.
    ///
    /// Cover is anything standing up that the floor is not: walls read straight off
    /// the environment geometry (static or kinematic bodies only), plus the parked or
    /// stopped cars and vans, which are taken as boxes.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class SwingCover : MonoBehaviour
    {
        /// <summary>
        /// Ray range in metres for the press search and the tip's search; Find also gathers car and
        /// van boxes within this plus 8 m.
        /// </summary>
        [Header("Finding it")]
        [Tooltip("How far from his middle a face can be and still be taken, metres (his: GTA's and RDR2's few metres).")]
        [Range(1.5f, 4f)]
        public float reach = 3f;
        /// <summary>
        /// Range for the jump's search; that search also ignores any hit nearer than 1.6 m, so the
        /// face he is on is not picked again.
        /// </summary>
        [Tooltip("How far A looks for the next cover, metres.")]
        [Range(4f, 16f)]
        public float nextReach = 10f;
        /// <summary>
        /// Compared with the face's top minus his feet height in MakeFace; the resulting Face.low
        /// picks the probe height, walk speed, crouch, lean over rather than round a corner, and
        /// whether Pinning applies.
        /// </summary>
        [Tooltip("Under this, above his feet, it is low cover and he gets down behind it; over it, he stands. Metres.")]
        [Range(0.9f, 1.6f)]
        public float lowTop = 1.3f;
        /// <summary>
        /// MakeFace rejects any face whose top is less than this above his feet, with "too low" as
        /// the reason.
        /// </summary>
        [Tooltip("Lower than this is not cover at all (a kerb, a step). Metres.")]
        [Range(0.3f, 1f)]
        public float minTop = 0.6f;

        /// <summary>
        /// Top run speed in StepIn for a press entry; runNext is the cap when the entry came from a
        /// jump.
        /// </summary>
        [Header("Going in (RDR2: his weight carries him in)")]
        [Range(2f, 9f)]
        public float runIn = 6.2f;
        [Range(2f, 9f)]
        public float runNext = 7f;
        /// <summary>
        /// Rate at which StepIn moves the flat velocity toward the wanted one, so he speeds up and
        /// slows down over several steps.
        /// </summary>
        [Tooltip("How hard he gets going and slows, m/s per second: weight, not a snap.")]
        [Range(3f, 40f)]
        public float runAccel = 24f;
        /// <summary>
        /// StepIn caps speed at sqrt(2 * arriveBrake * (dist - 0.05)) + arriveSpeed: at 0.3 m out
        /// that is sqrt(7) + 1.6, about 4.2 m/s, while at 2 m out it exceeds runIn, so runIn rules.
        /// </summary>
        [Tooltip("The braking the run in plans on, m/s per second, and the speed he still has when he meets it.")]
        [Range(2f, 24f)]
        public float arriveBrake = 14f;
        [Range(0.5f, 3f)]
        public float arriveSpeed = 1.6f;
        /// <summary>
        /// Settle scales this by 0.6 to 1 with the impact speed over 3.2 m/s: met at 1.6 m/s gives
        /// 0.16 * 0.8 = 0.128 s of no stick or lean.
        /// </summary>
        [Tooltip("Seconds he is held in the settle after he meets it, before the stick moves him again.")]
        [Range(0.05f, 0.9f)]
        public float settleTime = 0.16f;
        /// <summary>
        /// SmoothDamp times for _crouch in Ease: downTime when the wanted crouch is above the
        /// current one, upTime when below.
        /// </summary>
        [Tooltip("Seconds to get down behind it, and up out of it: eased at both ends.")]
        [Range(0.03f, 0.3f)]
        public float downTime = 0.08f;
        [Range(0.03f, 0.3f)]
        public float upTime = 0.09f;

        /// <summary>
        /// Speed along low cover at full stick; sideStep is the same for high cover, both scaled by
        /// the stick's along component.
        /// </summary>
        [Header("In it (RDR2: slow and deliberate)")]
        [Range(0.6f, 3f)]
        public float crouchWalk = 1.35f;
        [Range(0.6f, 3f)]
        public float sideStep = 1.6f;
        /// <summary>
        /// Rate in m/s per second at which the along speed in StepHold approaches its wanted value.
        /// </summary>
        [Range(1f, 14f)]
        public float alongAccel = 9f;
        /// <summary>
        /// Threshold for PulledAway's timer; the stick must point away for longer than this,
        /// without a break, to leave.
        /// </summary>
        [Tooltip("Seconds of the stick held away from it before he steps out.")]
        [Range(0.05f, 1f)]
        public float leaveAway = 0.25f;
        /// <summary>
        /// The lean blend ramps linearly over these times and is then smoothstepped into _aimK.
        /// </summary>
        [Tooltip("Leaning out to aim, and back in: seconds, eased both ways.")]
        [Range(0.08f, 0.8f)]
        public float leanOutTime = 0.18f;
        [Range(0.08f, 0.8f)]
        public float leanBackTime = 0.2f;
        /// <summary>
        /// Added past the measured end of the face when choosing _out, the point he steps to when
        /// aiming round a corner.
        /// </summary>
        [Tooltip("How far past a corner his middle goes when he leans out round it, metres.")]
        [Range(0.1f, 0.8f)]
        public float stepPast = 0.38f;
        /// <summary>
        /// BlindSpreadDeg scales this by the blind blend and drops it as the lean blend rises.
        /// </summary>
        [Tooltip("Blind fire's own spread on top of the hip's, degrees.")]
        [Range(0f, 20f)]
        public float blindSpread = 7f;
        /// <summary>
        /// Upper clamp on the hip drop for low cover, and the drop used while running to the next
        /// cover.
        /// </summary>
        [Tooltip("How deep he can get down behind low cover (metres the hips drop), and how far forward he hunches (radians).")]
        [Range(0.1f, 0.7f)]
        public float crouchDeep = 0.55f;
        /// <summary>
        /// Crouch-driven forward hunch in radians, blended in HunchNow by the low-cover weight.
        /// </summary>
        [Range(0f, 0.8f)]
        public float hunch = 0.55f;

        /// <summary>
        /// Sideways shoulder offset of the camera at full blend; the view blends in Ease use
        /// unscaled time.
        /// </summary>
        [Header("The view (real seconds)")]
        [Range(0f, 1.2f)]
        public float shoulderMetres = 0.62f;
        /// <summary>
        /// Camera pull while in cover; camAimPull is added in proportion to the lean blend.
        /// </summary>
        [Range(0f, 0.5f)]
        public float camPull = 0.14f;
        [Range(0f, 0.6f)]
        public float camAimPull = 0.3f;
        /// <summary>
        /// Lift at full crouch on low cover; a negative value lowers the camera.
        /// </summary>
        [Range(-0.6f, 0.3f)]
        public float camLowLift = -0.15f;
        /// <summary>
        /// Seconds for _camK to ramp 0 to 1, floored at 0.05 to avoid dividing by zero.
        /// </summary>
        [Range(0.05f, 1.5f)]
        public float camEase = 0.25f;

        public bool logCover = true;

        // Game units per metre.
        private const float U = 6.76f;
        /// <summary>
        /// Seconds after a lock press, stamped in _lockAt, during which PulledAway ignores the
        /// stick.
        /// </summary>
        private const float LockTurn = 0.35f;
        /// <summary>
        /// Gaps he holds from car and van boxes; GatherBoxes adds 0.03 m to each.
        /// </summary>
        private const float CarPushOut = 0.6213017f;
        private const float VanPushOut = 0.47337276f;
        /// <summary>
        /// FloorAllTheWay starts each sphere cast this far above the last floor found, and samples
        /// at most FloorStride metres apart.
        /// </summary>
        private const float FloorStep = 0.45f;
        private const float FloorStride = 0.4f;
        /// <summary>
        /// Stick magnitude below which it counts as released.
        /// </summary>
        private const float StickDead = 0.15f;
        /// <summary>
        /// Degrees the stick must swing before HoldStick latches a new view yaw.
        /// </summary>
        private const float StickNew = 60f;
        /// <summary>
        /// PlayerPrefs keys for how many entry tips were shown and how many press entries he made.
        /// </summary>
        private const string TipsKey = "swing.cover.tips";
        private const string CoversKey = "swing.cover.covers";
        /// <summary>
        /// Entry tips are shown at most TipTimes times; in-cover prompts and tips stop after
        /// CoversKnown press entries.
        /// </summary>
        private const int TipTimes = 3;
        private const int CoversKnown = 3;

        /// <summary>
        /// None when out of cover, In while running to the face, Hold once against it.
        /// </summary>
        private Phase _phase;
        /// <summary>
        /// Face in use; StepHold keeps updating its point and collider from the wall probe.
        /// </summary>
        private Face _face;
        /// <summary>
        /// Face found by TakesPress, started by Update on the next frame if still out of cover.
        /// </summary>
        private Face _pending;
        /// <summary>
        /// Standing point in front of the face at his feet height, the goal of StepIn.
        /// </summary>
        private Vector3 _target;
        /// <summary>
        /// Where he stood before stepping round a corner to aim, and the point he steps out to.
        /// </summary>
        private Vector3 _home;
        private Vector3 _out;
        /// <summary>
        /// Time spent running in and its limit; past the limit StepIn gives up.
        /// </summary>
        private float _inT;
        private float _inMax;
        /// <summary>
        /// Seconds left of the settle; while above zero, the stick, the corner lean and walking are
        /// held off.
        /// </summary>
        private float _settle;
        /// <summary>
        /// Running timers: stick held away, face not found behind him, and off his feet.
        /// </summary>
        private float _awayFor;
        private float _lostFor;
        private float _airT;
        /// <summary>
        /// Metres the hips drop at full crouch, eased toward _sinkWant.
        /// </summary>
        private float _sinkDeep;
        /// <summary>
        /// True when the entry came from a jump rather than the press.
        /// </summary>
        private bool _next;
        /// <summary>
        /// Set by TakesPress, cleared by Update each frame.
        /// </summary>
        private bool _wantIn;
        /// <summary>
        /// Jump press taken in FixedUpdate, acted on in Step.
        /// </summary>
        private bool _jumpReq;
        /// <summary>
        /// Stick pushed along past the end of the face; drives the peek.
        /// </summary>
        private bool _pushingPast;
        /// <summary>
        /// True while stepped out round a corner to aim; _stepBack once heading back to _home.
        /// </summary>
        private bool _stepping;
        private bool _stepBack;
        /// <summary>
        /// Previous aim state, so the lean log runs only on the press.
        /// </summary>
        private bool _ltWas;
        /// <summary>
        /// Body yaw in degrees for FacingOverride; _yawSet above zero means it is valid.
        /// </summary>
        private float _yaw;
        private float _yawSet;
        /// <summary>
        /// Crouch blend, 0 to 1.
        /// </summary>
        private float _crouch;
        /// <summary>
        /// Position and velocity of the settle's spring kick, in metres of sink.
        /// </summary>
        private float _kick;
        private float _kickVel;
        /// <summary>
        /// Linear and smoothstepped lean-out blends; the _blind pair does the same for blind fire.
        /// </summary>
        private float _aimLin;
        private float _aimK;
        private float _blindLin;
        private float _blindK;
        /// <summary>
        /// Peek, in-cover, camera and moving blends, each 0 to 1.
        /// </summary>
        private float _peekK;
        private float _holdK;
        private float _camK;
        private float _moveK;
        /// <summary>
        /// Camera outputs, recomputed in Ease every frame.
        /// </summary>
        private float _camLift;
        private float _camPullNow;
        private float _crouchVel;
        private float _sinkWant;
        private float _lowK;
        /// <summary>
        /// Eased offset that pulls the drawn body toward the face.
        /// </summary>
        private Vector3 _rigOffset;
        private Vector3 _blindHands;
        private Vector3 _camShoulder;

        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private Rigidbody _rb;
        private CapsuleCollider _cap;
        private SwingGunner _gunner;
        private SwingCombat _combat;
        private SwingPlayerCombatState _combatState;
        private SwingLockOn _lockOn;

        /// <summary>
        /// Latched stick direction and the view yaw when it was latched; see HoldStick.
        /// </summary>
        private Vector2 _stickAt;
        private float _stickYaw;
        private bool _stickHeld;

        /// <summary>
        /// Next time Teach may run its search, and the end of the fight window that allows tips.
        /// </summary>
        private float _tipCheckAt;
        private float _fightUntil;

        /// <summary>
        /// Outward face normal, flat, pointing from the face toward him.
        /// </summary>
        private Vector3 _n = Vector3.forward;
        /// <summary>
        /// Along axis, up cross _n; _side +1 or -1 says which way along it he faces and leans.
        /// </summary>
        private Vector3 _t = Vector3.right;
        private int _side = 1;
        /// <summary>
        /// Eased copy of _side for the camera shoulder, so swapping sides slides over 0.3 s.
        /// </summary>
        private float _shoulder = 1f;
        /// <summary>
        /// 1 when striding, 0 when still in cover; StanceK uses its complement.
        /// </summary>
        private float _strideK = 1f;
        /// <summary>
        /// Starts far in the past, so no lock window is open at first.
        /// </summary>
        private float _lockAt = -9f;
        /// <summary>
        /// Reused buffers, so searches allocate nothing each step.
        /// </summary>
        private readonly List<Box> _boxes = new List<Box>(32);
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private readonly Collider[] _overlap = new Collider[8];
        /// <summary>
        /// Cache of Solid's verdict per collider, cleared once past 512 entries.
        /// </summary>
        private readonly Dictionary<Collider, bool> _solid = new Dictionary<Collider, bool>(64);
        /// <summary>
        /// Reason the last MakeFace call rejected a face, for logs and lock messages.
        /// </summary>
        private string _why = "";
        private readonly RaycastHit[] _floorHits = new RaycastHit[8];
        /// <summary>
        /// End of the entry tip now shown, or -1 for none.
        /// </summary>
        private float _tipUntil = -1f;
        /// <summary>
        /// -1 means the gunner's shot count was not read yet; -1 for _covers means it was not
        /// loaded from PlayerPrefs.
        /// </summary>
        private int _shotsSeen = -1;
        private int _covers = -1;

        /// <summary>
        /// Yaw offsets in degrees, straight ahead first and then alternating wider each way; Find
        /// adds 0.02 to the score per degree.
        /// </summary>
        private static readonly float[] Fan = { 0f, -14f, 14f, -28f, 28f, -42f, 42f, -58f, 58f };
        private static readonly SwingAsk CoverAsk = SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "TAKE COVER");
        /// <summary>
        /// Prompts while holding cover; LeanAsks replaces them while the aim button is held.
        /// </summary>
        private static readonly SwingAsk[] InAsks =
        {
            SwingAsk.Aim("LEAN OUT"),
            SwingAsk.Fire("BLIND FIRE"),
            SwingAsk.Jump("NEXT COVER"),
            SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "LOCK ON"),
            SwingAsk.Tilt(SwingBtn.LS, Vector2.down, "S", "LEAVE COVER"),
        };
        private static readonly SwingAsk[] LeanAsks =
        {
            SwingAsk.Fire("FIRE"),
            SwingAsk.Click(SwingBtn.LSClick, "SHIFT", "LOCK ON"),
        };

        public static SwingCover Instance { get; private set; }

        /// <summary>
        /// True in either In or Hold.
        /// </summary>
        public static bool Active => Instance != null && Instance._phase != Phase.None;

        public static bool Holding => Instance != null && Instance._phase == Phase.Hold;

        /// <summary>
        /// Each read runs Allowed and a full PressFinds search, with its ray, overlap and sphere
        /// casts.
        /// </summary>
        public static bool InReach =>
            Instance != null && Instance._phase == Phase.None && Instance.Allowed(out _) && Instance.PressFinds(out _, out _);

        /// <summary>
        /// Hip drop in game units: full crouch, sink 0.55 and no kick give 0.55 * 6.76, about 3.72.
        /// </summary>
        public static float SinkSource => Instance == null ? 0f : (Instance._crouch * Instance._sinkDeep + Instance._kick) * U;

        public static float HunchRadians => Instance == null ? 0f : Instance.HunchNow();

        /// <summary>
        /// High when crouched and not walking.
        /// </summary>
        public static float StanceK => Instance == null ? 0f : Instance._crouch * (1f - Instance._strideK);

        public static Vector3 RigOffset => Instance == null ? Vector3.zero : Instance._rigOffset;

        /// <summary>
        /// World offset along the face toward _side, scaled by the peek blend.
        /// </summary>
        public static Vector3 PeekWorld => Instance == null ? Vector3.zero : Instance._t * (Instance._side * Instance._peekK);

        /// <summary>
        /// Hold blend, cut back by whichever of lean or blind fire is further in.
        /// </summary>
        public static float HeldIn => Instance == null ? 0f : Instance._holdK * (1f - Mathf.Max(Instance._aimK, Instance._blindK));

        public static float Blind => Instance == null ? 0f : Instance._blindK;

        public static Vector3 BlindHands => Instance == null ? Vector3.zero : Instance._blindHands;

        public static float AimOut => Instance == null ? 0f : Instance._aimK;

        public static float CameraBlend => Instance == null ? 0f : Instance._camK;

        public static Vector3 CameraShoulder => Instance == null ? Vector3.zero : Instance._camShoulder;

        public static float CameraLift => Instance == null ? 0f : Instance._camLift;

        public static float CameraPull => Instance == null ? 0f : Instance._camPullNow;

        public static float BlindSpreadDeg => Instance == null ? 0f : Instance._blindK * (1f - Instance._aimK) * Instance.blindSpread;

        public static bool Low => Instance != null && Instance._phase != Phase.None && Instance._face.low;

        /// <summary>
        /// After a scene loads, adds the component to the first motor found, unless that motor
        /// already has one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach()
        {
            SwingPlayerMotor motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor != null && motor.GetComponent<SwingCover>() == null)
            {
                motor.gameObject.AddComponent<SwingCover>();
            }
        }

        private void Awake()
        {
            // The last one to wake becomes Instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears Instance only if it is still this one, so a newer component is kept.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Fetches each sibling component while it is still missing; entry points call this before
        /// use.
        /// </summary>
        private void Resolve()
        {
            if (_motor == null) _motor = GetComponent<SwingPlayerMotor>();
            if (_input == null) _input = GetComponent<SwingInput>();
            if (_rb == null) _rb = GetComponent<Rigidbody>();
            if (_cap == null) _cap = GetComponent<CapsuleCollider>();
            if (_gunner == null) _gunner = GetComponent<SwingGunner>();
            if (_combat == null) _combat = GetComponent<SwingCombat>();
            if (_combatState == null) _combatState = GetComponent<SwingPlayerCombatState>();
            if (_lockOn == null) _lockOn = GetComponent<SwingLockOn>();
        }

        /// <summary>
        /// Returns false with a reason for each state that rules out cover; Update makes him leave
        /// with that reason if it turns false while in cover.
        /// </summary>
        private bool Allowed(out string why)
        {
            why = null;
            Resolve();
            if (_motor == null || _input == null || _rb == null)
            {
                why = "no body";
                return false;
            }
            if (!SwingAbilityWheel.GunnerEnabled)
            {
                why = "GUNNER put away";
                return false;
            }
            if (SwingCarry.Carrying)
            {
                why = "somebody on his shoulder (the gun put away)";
                return false;
            }
            if (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)
            {
                why = "a menu";
                return false;
            }
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingParachute.Holding || SwingShark.Holding)
            {
                why = "taken up by something else";
                return false;
            }
            if (_rb.isKinematic || _motor.Seated || _motor.Flying || _motor.Vaulting || _motor.Climbing || _motor.BarHanging || _motor.Rolling)
            {
                why = "on the move another way";
                return false;
            }
            if (SwingPlayerDamage.Dead || (_combatState != null && _combatState.ControlLocked))
            {
                why = "knocked down";
                return false;
            }
            if (SwingOverwatch.Running || SwingCourseMission.Running)
            {
                why = "a lesson";
                return false;
            }
            if (SwingCutscene.Playing)
            {
                why = "a scene";
                return false;
            }
            return true;
        }

        /// <summary>
        /// LS pressed: true when cover takes the press (going in, or out with nobody
        /// to lock), false when it is left to the lock.
        /// </summary>
        public static bool TakesPress()
        {
            // Without an instance the press always goes to the lock.
            SwingCover cover = Instance;
            if (cover == null)
            {
                return false;
            }
            if (!cover.Allowed(out string why))
            {
                // The reason is logged only while the gunner is out.
                if (SwingAbilityWheel.GunnerEnabled)
                {
                    LockSays("LS is the lock: no cover (" + why + ")");
                }
                return false;
            }
            // In cover, or with an entry pending, the press leaves cover unless there is a lock
            // target or a threat in view, in which case it is left to the lock.
            if (cover._phase != Phase.None || cover._wantIn)
            {
                bool somebody = cover._lockOn != null && (cover._lockOn.HasTarget || cover._lockOn.ThreatInView(out _, out _));
                if (!somebody)
                {
                    cover._wantIn = false;
                    cover.Leave("LS, and nobody to lock");
                    LockSays("LS in cover with nobody to lock: out of cover");
                    return true;
                }
                // Opens the LockTurn window, during which PulledAway ignores the stick.
                cover._lockAt = Time.unscaledTime;
                LockSays("LS in cover is the lock");
                return false;
            }
            if (!cover._motor.Grounded)
            {
                LockSays("LS is the lock: off his feet");
                return false;
            }
            // The face is kept in _pending, and Begin runs in the next Update rather than here.
            if (cover.PressFinds(out cover._pending, out string whyNot))
            {
                cover._wantIn = true;
                return true;
            }
            LockSays("LS is the lock: " + whyNot);
            return false;
        }

        private static void LockSays(string what)
        {
            if (Instance != null && Instance.logCover)
            {
                Debug.Log("[SWING] lock · " + what);
            }
        }

        /// <summary>
        /// Finds the best face from where he stands, then rejects it if the threat in view is an
        /// animal or is not on the far side of the face.
        /// </summary>
        private bool PressFinds(out Face face, out string whyNot)
        {
            whyNot = null;
            _why = "nothing met";
            // _why starts as "nothing met" so a search with no hits still explains itself.
            if (!FindFromHere(reach, 0f, out face))
            {
                whyNot = "nothing to hide behind (last looked at: " + _why + ")";
                return false;
            }
            if (_lockOn == null || !_lockOn.ThreatInView(out Vector3 threatAt, out string threat))
            {
                return true;
            }
            if (_lockOn.ThreatAnimal)
            {
                whyNot = "no cover from " + threat + ", coming for him";
                face = default;
                return false;
            }
            // Flat direction from the face to the threat, checked against the face's outward
            // normal.
            Vector3 toThreat = Flat(threatAt - face.point);
            // A threat within 0.1 m of the face point gives no direction, so the face is kept.
            if (toThreat.sqrMagnitude < 0.01f)
            {
                return true;
            }
            // Threat straight beyond the face gives -1 and is taken; on his side gives +1, "this
            // side of it"; between -0.3 and 0.3 it is "beside it".
            float facing = Vector3.Dot(toThreat.normalized, face.n);
            if (facing < -0.3f)
            {
                return true;
            }
            whyNot = face.what + " is no cover from " + threat + " (" + (facing > 0.3f ? "this side of it" : "beside it") + ")";
            face = default;
            return false;
        }

        public static bool TickBody(SwingPlayerMotor motor, float dt)
        {
            SwingCover cover = Instance;
            // Runs Step, and reports that cover moved the body, only when in cover and the motor
            // passed in is his.
            return cover != null && cover._phase != Phase.None && cover._motor == motor && cover.Step(dt);
        }

        public static bool FacingOverride(out float yaw)
        {
            SwingCover cover = Instance;
            // _yawSet is cleared in Leave, so outside cover the yaw is not offered.
            yaw = cover != null ? cover._yaw : 0f;
            return cover != null && cover._phase != Phase.None && cover._yawSet > 0f;
        }

        /// <summary>How far along an aim ray to skip so it clears the cover he is behind.</summary>
        public static float AimRaySkip(Vector3 origin, Vector3 dir)
        {
            // Zero outside Hold or while stepped round a corner, since the ray does not start
            // behind the face then.
            SwingCover cover = Instance;
            if (cover == null || cover._phase != Phase.Hold || cover._stepping)
            {
                return 0f;
            }
            // How much the ray heads into the face; below 0.15 it runs nearly along it or away,
            // and nothing is skipped.
            float into = Vector3.Dot(dir, -cover._n);
            if (into < 0.15f)
            {
                return 0f;
            }
            // Distance along the ray to the face plane; negative when the origin is already past
            // it.
            float toFace = Vector3.Dot(origin - cover._face.point, cover._n) / into;
            if (toFace < 0f)
            {
                return 0f;
            }
            // Adds the face's depth plus 0.2 m, stretched by the slant: origin 0.5 m out, square
            // on, depth 0.4 gives 0.5 + 0.6 = 1.1 m, capped at 12.
            return Mathf.Clamp(toFace + (cover._face.depth + 0.2f) / into, 0f, 12f);
        }

        /// <summary>
        /// While blind firing in Hold, raises aim points lying up to depth + 8 m beyond the face
        /// and lower than 0.2 m over its top, to that height.
        /// </summary>
        public static Vector3 BlindAimPoint(Vector3 aim)
        {
            SwingCover cover = Instance;
            if (cover == null || cover._phase != Phase.Hold || cover._blindK < 0.3f || cover._stepping)
            {
                return aim;
            }
            float past = Vector3.Dot(aim - cover._face.point, -cover._n);
            float over = cover._face.top + 0.2f;
            if (past > 0f && past < cover._face.depth + 8f && aim.y < over)
            {
                aim.y = over;
            }
            return aim;
        }

        /// <summary>
        /// True when an opponent has a clear line to just over the top of the low cover he hides
        /// behind, and he is not leaning out.
        /// </summary>
        public static bool Pinning(SwingOpponent o)
        {
            SwingCover cover = Instance;
            if (cover == null || cover._phase != Phase.Hold || !cover._face.low || cover._aimK > 0.5f || o == null || o.N == null)
            {
                return false;
            }
            // The opponent's second node is taken as the head, in game units, then divided by U
            // into metres.
            Vector3 headAt = o.N[1].pos;
            Vector3 head = headAt / U;
            Vector3 at = cover._face.point;
            // The head must be at least 1 m beyond the face and within 70 m, 4900 being 70
            // squared.
            if (Vector3.Dot(head - at, -cover._n) < 1f || (head - at).sqrMagnitude > 4900f)
            {
                return false;
            }
            // A point 0.12 m over the top and 0.1 m toward his side; the line is tested in game
            // units.
            Vector3 lip = new Vector3(at.x, cover._face.top + 0.12f, at.z) + cover._n * 0.1f;
            return SwingBullets.ClearLine(headAt, lip * U);
        }

        /// <summary>
        /// When Pinning holds, points aimAt at the far side of the cover at a height between 0.3
        /// and 0.7 m over his feet, so shots meet the cover.
        /// </summary>
        public static bool PinAim(SwingOpponent o, ref Vector3 aimAt)
        {
            if (!Pinning(o))
            {
                return false;
            }
            SwingCover cover = Instance;
            float feetY = cover.transform.position.y;
            // Top 1.1 m over his feet gives 0.75, clamped to 0.7; top 0.6 m gives 0.25, raised to
            // 0.3.
            float rise = Mathf.Clamp(cover._face.top - feetY - 0.35f, 0.3f, 0.7f);
            // The face point sits at his feet height, so this point ends at feetY + rise, one
            // depth behind the face.
            Vector3 aim = cover._face.point - cover._n * cover._face.depth + Vector3.up * (feetY + rise - cover._face.point.y);
            aimAt = aim * U - Vector3.up * 6f;
            return true;
        }

        /// <summary>
        /// Lowers a standing height in game units by 1.6 times the hip drop, never below 3.5.
        /// </summary>
        public static float HitTop(float standing)
        {
            SwingCover cover = Instance;
            if (cover == null || cover._phase == Phase.None)
            {
                return standing;
            }
            // Standing 12, full crouch, sink 0.55: 0.55 * 6.76 * 1.6 is about 5.95, giving about
            // 6.05.
            return Mathf.Max(3.5f, standing - (cover._crouch * cover._sinkDeep + cover._kick) * U * 1.6f);
        }

        private void FixedUpdate()
        {
            // Only in cover: the jump press is consumed here and left for Step as _jumpReq.
            if (_phase != Phase.None && _input != null && _input.JumpPressed)
            {
                _input.ConsumeJumpPressed();
                _jumpReq = true;
            }
        }

        private void Update()
        {
            Resolve();
            if (_motor == null || _input == null)
            {
                return;
            }
            // Leaving comes before starting the pending face, so a blocked state cannot start one.
            if (_phase != Phase.None && !Allowed(out string why))
            {
                Leave(why);
            }
            // Cleared each frame, so a press is acted on once, and only while still out of cover
            // with a good face.
            if (_wantIn)
            {
                _wantIn = false;
                if (_phase == Phase.None && _pending.ok)
                {
                    Begin(_pending, false);
                }
            }
            // Both clocks are capped at 0.1 s, so a long frame cannot jump the blends.
            Ease(Mathf.Min(Time.deltaTime, 0.1f), Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            Teach();
        }

        /// <summary>
        /// Refills _boxes with stopped cars and vans whose centres lie within a flat radius of the
        /// point.
        /// </summary>
        private void GatherBoxes(Vector3 at, float radius)
        {
            _boxes.Clear();
            float radiusSq = radius * radius;

            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
                for (int i = 0; i < cars.Count; i++)
                {
                    SwingTraffic.Car car = cars[i];
                    if (car == null || car.root == null || !car.root.gameObject.activeSelf)
                    {
                        continue;
                    }
                    // Trucks, jets and boats are not taken as car boxes.
                    if (car.truck != null || car.jet != null || car.boat != null)
                    {
                        continue;
                    }
                    // A car counts when parked, loose, or moving at most 1 unit of speed.
                    if (!car.parked && !car.loose && Mathf.Abs(car.speed) > 1f)
                    {
                        continue;
                    }
                    // Loose cars use their transform position, others WorldPos converted to
                    // metres; the height is always the transform's.
                    Vector3 centre = car.loose ? car.root.position : car.WorldPos / U;
                    centre.y = car.root.position.y;
                    float dx = centre.x - at.x;
                    float dz = centre.z - at.z;
                    if (dx * dx + dz * dz > radiusSq)
                    {
                        continue;
                    }
                    // From the yaw, r and f are the box's right and forward: yaw 0 gives r =
                    // (1,0,0) and f = (0,0,1).
                    float yaw = car.root.eulerAngles.y * Mathf.Deg2Rad;
                    _boxes.Add(new Box
                    {
                        c = centre,
                        r = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw)),
                        f = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)),
                        hw = car.kind.w / U * 0.5f,
                        hl = car.kind.l / U * 0.5f,
                        y0 = centre.y - 0.3f,
                        y1 = centre.y + car.kind.top / U,
                        top = centre.y + car.kind.h / U,
                        hold = CarPushOut + 0.03f,
                        car = true,
                        what = car.kind.k,
                    });
                }
            }

            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            if (vans != null)
            {
                for (int i = 0; i < vans.Count; i++)
                {
                    SwingVan van = vans[i];
                    // Army vans and any van moving faster than 1 are skipped; van.yaw is used
                    // directly in radians.
                    if (van == null || !van.initialized || van.army || van.root == null || !van.root.gameObject.activeSelf || Mathf.Abs(van.speed) > 1f)
                    {
                        continue;
                    }
                    Vector3 centre = van.pos / U;
                    float dx = centre.x - at.x;
                    float dz = centre.z - at.z;
                    if (dx * dx + dz * dz > radiusSq)
                    {
                        continue;
                    }
                    _boxes.Add(new Box
                    {
                        c = centre,
                        r = new Vector3(Mathf.Cos(van.yaw), 0f, -Mathf.Sin(van.yaw)),
                        f = new Vector3(Mathf.Sin(van.yaw), 0f, Mathf.Cos(van.yaw)),
                        hw = 1.2721894f,
                        hl = 3.1804733f,
                        y0 = centre.y - 0.3f,
                        y1 = centre.y + 2.8698223f,
                        top = centre.y + 2.8698223f,
                        hold = VanPushOut + 0.03f,
                        car = true,
                        what = "truck",
                    });
                }
            }
        }

        /// <summary>
        /// Slab test of a ray against a box in the plane of its r and f axes; the origin's height
        /// alone is checked against y0 and y1.
        /// </summary>
        private static bool RayBox(in Box b, Vector3 o, Vector3 d, float reach, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            if (o.y < b.y0 || o.y > b.y1)
            {
                return false;
            }
            Vector3 rel = o - b.c;
            float posR = rel.x * b.r.x + rel.z * b.r.z;
            float posF = rel.x * b.f.x + rel.z * b.f.z;
            float dirR = d.x * b.r.x + d.z * b.r.z;
            float dirF = d.x * b.f.x + d.z * b.f.z;
            // enter is the latest near crossing across both slabs; the axis and sign that set it
            // give the outward normal of the face struck.
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            float sign = 0f;
            int axis = -1;

            // A ray parallel to an axis misses unless its origin is already inside that slab.
            if (Mathf.Abs(dirR) < 1e-06f)
            {
                if (Mathf.Abs(posR) > b.hw)
                {
                    return false;
                }
            }
            else
            {
                // Box hw 1 at the origin and a ray from posR = -3 along +r: t0 = 2 and t1 = 4, so
                // it enters at 2 with normal -r.
                float t0 = (-b.hw - posR) / dirR;
                float t1 = (b.hw - posR) / dirR;
                float near = Mathf.Min(t0, t1);
                float far = Mathf.Max(t0, t1);
                if (near > enter)
                {
                    enter = near;
                    axis = 0;
                    sign = -Mathf.Sign(dirR);
                }
                if (far < exit)
                {
                    exit = far;
                }
            }

            if (Mathf.Abs(dirF) < 1e-06f)
            {
                if (Mathf.Abs(posF) > b.hl)
                {
                    return false;
                }
            }
            else
            {
                float t0 = (-b.hl - posF) / dirF;
                float t1 = (b.hl - posF) / dirF;
                float near = Mathf.Min(t0, t1);
                float far = Mathf.Max(t0, t1);
                if (near > enter)
                {
                    enter = near;
                    axis = 1;
                    sign = -Mathf.Sign(dirF);
                }
                if (far < exit)
                {
                    exit = far;
                }
            }

            // No slab crossed, an empty overlap, an origin inside the box, where enter < 0, or a
            // hit beyond reach all miss.
            if (axis < 0 || enter > exit || enter < 0f || enter > reach)
            {
                return false;
            }
            t = enter;
            n = (axis == 0 ? b.r : b.f) * sign;
            return true;
        }

        /// <summary>
        /// Decides whether a collider can be cover: triggers, his own parts and non-kinematic
        /// bodies never are, and the body check runs before the cache so it stays current.
        /// </summary>
        private bool Solid(Collider c)
        {
            if (c == null || c.isTrigger || c.transform.IsChildOf(transform))
            {
                return false;
            }
            Rigidbody body = c.attachedRigidbody;
            if (body != null && !body.isKinematic)
            {
                return false;
            }
            if (_solid.TryGetValue(c, out bool known))
            {
                return known;
            }
            if (_solid.Count > 512)
            {
                _solid.Clear();
            }
            // Glass components and foliage breakables are not cover, nor are colliders with the
            // names and prefixes below.
            bool solid = c.GetComponent<SwingApartmentGlass>() == null;
            SwingBreakable breakable = solid ? c.GetComponentInParent<SwingBreakable>() : null;
            if (breakable != null && breakable.stuff == SwingBreakable.Stuff.Foliage)
            {
                solid = false;
            }
            string called = c.name;
            if (solid)
            {
                if (called == "B" || called == "D" || called == "Leaf" || called.StartsWith("StairDoor") || called.StartsWith("Glass") || called.StartsWith("PlantLeaf"))
                {
                    solid = false;
                }
            }
            _solid[c] = solid;
            return solid;
        }

        /// <summary>
        /// Nearest solid hit among physics colliders and car boxes; non-solid colliders are passed
        /// over, so rays see through them to what lies behind.
        /// </summary>
        private bool Ray(Vector3 o, Vector3 d, float reach, out Hit hit)
        {
            hit = default;
            hit.box = -1;
            hit.dist = float.MaxValue;
            // Without a motor, the default raycast layers are used.
            int mask = _motor != null ? _motor.environmentMask.value : Physics.DefaultRaycastLayers;
            int count = Physics.RaycastNonAlloc(o, d, _hits, reach, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _hits[i];
                if (h.distance >= hit.dist || !Solid(h.collider))
                {
                    continue;
                }
                hit.dist = h.distance;
                hit.point = h.point;
                hit.n = h.normal;
                hit.col = h.collider;
                hit.box = -1;
            }
            for (int i = 0; i < _boxes.Count; i++)
            {
                Box box = _boxes[i];
                if (RayBox(in box, o, d, reach, out float t, out Vector3 n) && t < hit.dist)
                {
                    hit.dist = t;
                    hit.point = o + d * t;
                    hit.n = n;
                    hit.col = null;
                    hit.box = i;
                }
            }
            if (hit.dist == float.MaxValue)
            {
                return false;
            }
            // Floor or overhead: not cover.
            if (Mathf.Abs(hit.n.y) > 0.45f)
            {
                return false;
            }
            // Callers get a flat, unit normal.
            hit.n.y = 0f;
            hit.n.Normalize();
            return true;
        }

        /// <summary>
        /// Probes for the face behind him: from 0.3 m out at height h, shifted by along, back 1.7
        /// m; true only when the face found points within about 57 degrees of n.
        /// </summary>
        private bool Behind(Vector3 feet, Vector3 n, Vector3 along, float h, out Hit hit)
        {
            Vector3 from = feet + Vector3.up * h + n * 0.3f + along;
            if (!Ray(from, -n, 1.7f, out hit))
            {
                return false;
            }
            // Minus the 0.3 m start offset, dist is measured from his position.
            hit.dist -= 0.3f;
            return Vector3.Dot(hit.n, n) > 0.55f;
        }

        private float ProbeH(bool low)
        {
            // Probe heights: 0.5 m suits low cover, 1.15 m high cover.
            return low ? 0.5f : 1.15f;
        }

        /// <summary>
        /// Searches from his feet in the stick's direction, or, with the stick near centre, the
        /// camera's forward, else his own, flattened.
        /// </summary>
        private bool FindFromHere(float range, float minDist, out Face face)
        {
            face = default;
            Resolve();
            if (_motor == null || _rb == null)
            {
                return false;
            }
            Vector3 dir = Vector3.zero;
            Vector2 stick = _input != null ? _input.Move : Vector2.zero;
            if (stick.sqrMagnitude > 0.06f)
            {
                dir = StickWorld(stick);
            }
            if (dir.sqrMagnitude < 0.01f)
            {
                Camera cam = _motor.movementCamera != null ? _motor.movementCamera : Camera.main;
                dir = cam != null ? cam.transform.forward : transform.forward;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            return Find(_rb.position, dir.normalized, range, minDist, out face);
        }

        /// <summary>
        /// Casts each Fan direction at 0.5 m and 1 m, 18 rays, and keeps the valid face with the
        /// lowest score.
        /// </summary>
        private bool Find(Vector3 feet, Vector3 dir, float range, float minDist, out Face best)
        {
            best = default;
            GatherBoxes(feet, range + 8f);
            float bestScore = float.MaxValue;
            float radius = _cap != null ? _cap.radius : 0.44f;
            for (int i = 0; i < Fan.Length; i++)
            {
                Vector3 look = Quaternion.AngleAxis(Fan[i], Vector3.up) * dir;
                for (int level = 0; level < 2; level++)
                {
                    float up = level == 0 ? 0.5f : 1f;
                    // Hits nearer than minDist, or struck at more than about 72 degrees from
                    // square on, are skipped.
                    if (!Ray(feet + Vector3.up * up, look, range, out Hit hit) || hit.dist < minDist || Vector3.Dot(hit.n, -look) < 0.3f)
                    {
                        continue;
                    }
                    // Score is distance plus 0.02 per fan degree plus 0.25 for the upper ray: 2.0
                    // m at 14 degrees low gives 2.28, which beats 2.1 m straight ahead high at
                    // 2.35.
                    float score = hit.dist + Mathf.Abs(Fan[i]) * 0.02f + level * 0.25f;
                    // MakeFace runs only when the score would win, so its casts are spent on
                    // better candidates alone.
                    if (score < bestScore && MakeFace(hit, feet, radius, out Face face))
                    {
                        best = face;
                        bestScore = score;
                    }
                }
            }
            return best.ok;
        }

        /// <summary>
        /// Turns a ray hit into a Face: measures its top and width, places the point he will stand
        /// before, then checks room to stand and floor on the way.
        /// </summary>
        private bool MakeFace(Hit hit, Vector3 feet, float radius, out Face f)
        {
            f = default;
            // Each call overwrites _why, so it holds the last candidate's rejection.
            _why = (hit.col != null ? hit.col.name : hit.box >= 0 ? _boxes[hit.box].what : "?") + " at " + hit.dist.ToString("0.0") + " m: ";
            Vector3 n = hit.n;
            Vector3 along = Vector3.Cross(Vector3.up, n).normalized;
            Vector3 point = new Vector3(hit.point.x, feet.y, hit.point.z);

            // Box face: the point is clamped to at least 0.45 m from each end, and depth is the
            // box's size through the struck face.
            if (hit.box >= 0)
            {
                Box box = _boxes[hit.box];
                // A normal mostly along r means a long side was hit, which runs along f.
                bool sideFace = Mathf.Abs(Vector3.Dot(n, box.r)) > 0.7f;
                Vector3 axis = sideFace ? box.f : box.r;
                float half = sideFace ? box.hl : box.hw;
                float at = Vector3.Dot(point - box.c, axis);
                float room = Mathf.Max(0f, half - 0.45f);
                point += axis * (Mathf.Clamp(at, -room, room) - at);
                f.hold = box.hold;
                f.top = box.top;
                f.depth = 2f * (sideFace ? box.hw : box.hl);
                f.box = true;
                f.car = box.car;
                f.what = box.what;
                // Faces whose half length is under 0.5 m are refused.
                if (half < 0.5f)
                {
                    _why += "too short";
                    return false;
                }
            }
            else
            {
                // Collider faces hold one capsule radius plus 0.03 m off and count as 0.4 m thick.
                f.col = hit.col;
                f.hold = radius + 0.03f;
                f.what = hit.col != null ? hit.col.name : "?";
                f.depth = 0.4f;

                // Walk up the face until it stops.
                float top = feet.y;
                bool met = false;
                for (int i = 0; i < 15; i++)
                {
                    // Probes at 0.25 m and then every 0.15 m up to 2.35 m; boxes are ignored, and
                    // the first miss after a hit ends the climb.
                    float up = 0.25f + i * 0.15f;
                    Vector3 from = point + n * 0.75f + Vector3.up * up;
                    if (Ray(from, -n, 1.1f, out Hit h) && h.box < 0 && Vector3.Dot(h.n, n) > 0.5f)
                    {
                        // Top is the last probe that hit plus half a step: hits through 1.0 m and
                        // a miss at 1.15 give a top of 1.075 m, low cover.
                        top = feet.y + up + 0.075f;
                        met = true;
                    }
                    else if (met)
                    {
                        break;
                    }
                }
                if (!met)
                {
                    _why += "no face up it";
                    return false;
                }
                // If even the highest probe hit, the face counts as 3 m tall.
                if (top >= feet.y + 0.25f + 14 * 0.15f)
                {
                    top = feet.y + 3f;
                }
                f.top = top;

                // Width probes sit halfway up short cover, never above 0.5 m.
                float probeUp = Mathf.Min(0.5f, (top - feet.y) * 0.5f);
                int wide = 0;
                // Four side probes at 0.3 and 0.6 m each way; at least 2 must hit.
                for (int x = -2; x <= 2; x++)
                {
                    if (x == 0)
                    {
                        continue;
                    }
                    Vector3 from = point + along * (x * 0.3f) + n * 0.5f + Vector3.up * probeUp;
                    if (Ray(from, -n, 1f, out Hit h) && Vector3.Dot(h.n, n) > 0.5f)
                    {
                        wide++;
                    }
                }
                if (wide < 2)
                {
                    _why += "too narrow";
                    return false;
                }

                float plus = 0f;
                float minus = 0f;
                // Steps of 0.1 m up to 0.4 m measure how far the face runs each way from the
                // point.
                for (float s = 0.1f; s <= 0.45f; s += 0.1f)
                {
                    if (!Ray(point + along * s + n * 0.5f + Vector3.up * probeUp, -n, 1f, out Hit h) || !(Vector3.Dot(h.n, n) > 0.5f))
                    {
                        break;
                    }
                    plus = s;
                }
                for (float s = 0.1f; s <= 0.45f; s += 0.1f)
                {
                    if (!Ray(point - along * s + n * 0.5f + Vector3.up * probeUp, -n, 1f, out Hit h) || !(Vector3.Dot(h.n, n) > 0.5f))
                    {
                        break;
                    }
                    minus = s;
                }
                // Under 0.8 m in all, the point is centred, so plus 0.1 and minus 0.4 shift it
                // 0.15 m toward minus; otherwise it is pushed to keep at least 0.4 m each side.
                if (plus + minus < 0.8f)
                {
                    point += along * ((plus - minus) * 0.5f);
                }
                else if (plus < 0.4f)
                {
                    point -= along * (0.4f - plus);
                }
                else if (minus < 0.4f)
                {
                    point += along * (0.4f - minus);
                }
            }

            if (f.top - feet.y < minTop)
            {
                _why += "too low (" + (f.top - feet.y).ToString("0.00") + " m)";
                return false;
            }
            // Top 1.075 m over his feet with lowTop 1.3 gives low cover.
            f.low = f.top - feet.y < lowTop;
            f.point = point;
            f.n = n;

            // Capsule test at the standing spot, its bottom raised 0.35 m above the inset; only
            // hits other than the face's own collider count.
            Vector3 stand = point + n * f.hold;
            float inset = radius * 0.85f;
            float height = _cap != null ? _cap.height : 1.86f;
            int overlaps = Physics.OverlapCapsuleNonAlloc(stand + Vector3.up * (inset + 0.35f), stand + Vector3.up * (height - inset), inset, _overlap, _motor.environmentMask.value, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps; i++)
            {
                if (Solid(_overlap[i]) && _overlap[i] != f.col)
                {
                    _why += "no room to stand (" + _overlap[i].name + ")";
                    return false;
                }
            }
            if (!FloorAllTheWay(feet, stand, radius, out string drop))
            {
                _why += drop;
                return false;
            }
            f.ok = true;
            return true;
        }

        /// <summary>
        /// Samples from his feet to the standing spot, at most FloorStride apart, each with a
        /// downward sphere cast starting FloorStep above the last floor found, so steps and slopes
        /// are followed.
        /// </summary>
        private bool FloorAllTheWay(Vector3 feet, Vector3 stand, float radius, out string drop)
        {
            drop = null;
            Vector3 way = Flat(stand - feet);
            float length = way.magnitude;
            // A 1.0 m path gives 3 samples about 0.33 m apart; a zero path still takes 1.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / FloorStride));
            float ball = Mathf.Max(0.05f, radius * 0.88f);
            float floorY = feet.y;
            int mask = _motor != null ? _motor.environmentMask.value : Physics.DefaultRaycastLayers;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 at = feet + way * ((float)i / steps);
                int count = Physics.SphereCastNonAlloc(new Vector3(at.x, floorY + FloorStep + ball, at.z), ball, Vector3.down, _floorHits, 0.9f, mask, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                float groundY = 0f;
                for (int j = 0; j < count; j++)
                {
                    RaycastHit h = _floorHits[j];
                    // Hits at distance 0, his own parts, and surfaces steeper than about 60
                    // degrees are not floor.
                    if (h.distance <= 0f || h.distance >= nearest || h.collider == null || h.collider.transform.IsChildOf(transform) || h.normal.y < 0.5f)
                    {
                        continue;
                    }
                    nearest = h.distance;
                    groundY = h.point.y;
                }
                if (nearest == float.MaxValue)
                {
                    drop = "a drop on the way, " + (length * i / steps).ToString("0.0") + " m out";
                    return false;
                }
                floorY = groundY;
            }
            // The floor at the standing spot must lie within 0.6 m of his feet.
            if (Mathf.Abs(floorY - feet.y) > 0.6f)
            {
                drop = "not his floor (" + (floorY - feet.y).ToString("+0.00;-0.00") + " m)";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a run to face f, from the press or, with next set, from a jump.
        /// </summary>
        private void Begin(Face f, bool next)
        {
            _face = f;
            _phase = Phase.In;
            _next = next;
            _n = f.n;
            _t = Vector3.Cross(Vector3.up, _n).normalized;
            Vector3 feet = _rb.position;
            _target = f.point + f.n * f.hold;
            _target.y = feet.y;
            float dist = Flat(_target - feet).magnitude;
            _inT = 0f;
            // Time limit of 1.2 s plus 0.5 s per metre: 2 m off gives 2.2 s.
            _inMax = 1.2f + dist / 2f;
            _awayFor = _lostFor = _airT = 0f;
            _stepping = _stepBack = false;
            _jumpReq = false;
            // The stick latch and lean state reset only on a press entry; a jump keeps them.
            if (!next)
            {
                _stickHeld = false;
                HoldStick(_input.Move);
                _ltWas = false;
            }
            float across = Vector3.Dot(Flat(_target - feet), _t);
            Vector3 camRight = CamRight();
            // If the target lies over 0.6 m along the face, he faces the way he is travelling;
            // otherwise the side the camera's right points to.
            _side = Mathf.Abs(across) > 0.6f ? (across > 0f ? 1 : -1) : (Vector3.Dot(camRight, _t) >= 0f ? 1 : -1);
            if (!next)
            {
                _lowK = f.low ? 1f : 0f;
            }
            // Low cover: 1.78 - (top - 0.12) - 0.14, clamped to 0.2 through crouchDeep; a top of
            // 1.0 m gives 0.76, clamped to 0.55, and 1.25 m gives 0.51.
            _sinkWant = f.low ? Mathf.Clamp(1.78f - (f.top - feet.y - 0.12f) - 0.14f, 0.2f, crouchDeep) : next ? crouchDeep : 0f;
            // The sink depth jumps straight to the target only when not yet crouched; otherwise
            // Ease glides it.
            if (_crouch < 0.05f)
            {
                _sinkDeep = _sinkWant;
            }
            // The yaw override is seeded from his facing so the first frame does not spin him.
            if (_yawSet <= 0f)
            {
                _yaw = _motor.FacingYaw;
                _yawSet = 1f;
            }
            if (!next)
            {
                CountHisOwn();
            }
            if (logCover)
            {
                Debug.Log("[SWING] cover · " + (next ? "on to the next: " : "in to ") + f.what + " (" + (f.low ? "low, top " : "high, top ")
                    + (f.top - feet.y).ToString("0.00") + " m) " + dist.ToString("0.0") + " m off, facing " + (_side > 0 ? "+" : "-") + " along it");
            }
        }

        /// <summary>
        /// Drops to phase None and releases the yaw override; the blends ease back out in Ease.
        /// </summary>
        private void Leave(string why)
        {
            if (_phase == Phase.None)
            {
                return;
            }
            _phase = Phase.None;
            _stepping = _stepBack = false;
            _jumpReq = false;
            _yawSet = 0f;
            if (logCover)
            {
                Debug.Log("[SWING] cover · out: " + why);
            }
        }

        /// <summary>
        /// The arrival hit: impact speed over 3.2 m/s, clamped to 0 to 1, scales the settle time,
        /// the spring kick impulse, sound, rumble and camera shake.
        /// </summary>
        private void Settle(float speed, Vector3 at)
        {
            float hard = Mathf.Clamp01(speed / 3.2f);
            _settle = settleTime * (0.6f + 0.4f * hard);
            _kickVel += 0.35f + 0.55f * hard;
            if (_face.car)
            {
                SwingSfx.Scene("impact_car", at, 0.25f + 0.35f * hard, 8f, 22000f);
            }
            else
            {
                SwingSfx.Scene("land_light", at, 0.5f + 0.4f * hard, 8f, 22000f);
            }
            SwingRumble.Pulse(0.2f + 0.3f * hard, 0.08f, 0.12f, 0f, 0f);
            if (_combat != null)
            {
                _combat.RaiseShake(0.03f + 0.05f * hard);
            }
            if (logCover)
            {
                Debug.Log("[SWING] cover · in it, met at " + speed.ToString("0.0") + " m/s");
            }
        }

        /// <summary>
        /// One physics step in cover; false hands the body back, true means the velocity was
        /// written here.
        /// </summary>
        private bool Step(float dt)
        {
            if (_rb == null || _rb.isKinematic)
            {
                Leave("held by something else");
                return false;
            }
            if (!_motor.Grounded)
            {
                _airT += dt;
                // He leaves after more than 0.2 s off his feet, which allows brief ground loss.
                if (_airT > 0.2f)
                {
                    Leave("off his feet");
                    return false;
                }
            }
            else
            {
                _airT = 0f;
            }
            HoldStick(_input.Move);
            Vector3 p = _rb.position;
            // Boxes are gathered again each step within 14 m, so Behind and the jump's search see
            // cars that stop or leave.
            GatherBoxes(p, 14f);
            Vector3 velocity = _rb.linearVelocity;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (_jumpReq)
            {
                _jumpReq = false;
                // A jump is acted on only in Hold and not while stepped out; during In it is
                // dropped.
                if (_phase == Phase.Hold && !_stepping)
                {
                    _why = "nothing met";
                    if (FindFromHere(nextReach, 1.6f, out Face next))
                    {
                        Begin(next, true);
                    }
                    else
                    {
                        Leave("A, and no cover that way (last looked at: " + _why + ")");
                        return false;
                    }
                }
            }
            return _phase == Phase.In ? StepIn(p, flat, dt) : StepHold(p, flat, dt);
        }

        /// <summary>
        /// Runs him toward _target with a braking curve, turning from his travel direction to the
        /// cover heading near the end.
        /// </summary>
        private bool StepIn(Vector3 p, Vector3 flat, float dt)
        {
            _inT += dt;
            Vector3 to = Flat(_target - p);
            float dist = to.magnitude;
            // He also counts as arrived when the face behind is within the hold gap plus 0.05 m,
            // even short of the target.
            bool against = Behind(p, _n, Vector3.zero, ProbeH(_face.low), out Hit wall) && wall.dist <= _face.hold + 0.05f;
            if (dist < 0.08f || against)
            {
                _phase = Phase.Hold;
                // Settle sounds 0.2 m inside the face and 0.9 m up.
                Settle(flat.magnitude, p - _n * 0.2f + Vector3.up * 0.9f);
                Write(Vector3.zero);
                Turn(dt, 0f);
                return true;
            }
            if (PulledAway(dt))
            {
                Leave("stick away on the way in");
                return false;
            }
            if (_inT > _inMax)
            {
                Leave("could not get there");
                return false;
            }
            float speed = Mathf.Min(_next ? runNext : runIn, Mathf.Sqrt(2f * arriveBrake * Mathf.Max(0f, dist - 0.05f)) + arriveSpeed);
            Vector3 dir = to / Mathf.Max(dist, 0.0001f);
            // Capped at dist / dt, so a single step cannot carry him past the target.
            Vector3 want = dir * Mathf.Min(speed, dist / Mathf.Max(dt, 0.001f));
            flat = Vector3.MoveTowards(flat, want, runAccel * dt);
            Write(flat);
            _moveK = Mathf.Clamp01(flat.magnitude / 1.2f);
            // near is 0 at 1.15 m out and beyond, and 1 from 0.25 m in.
            float near = 1f - Mathf.Clamp01((dist - 0.25f) / 0.9f);
            Vector3 heading = Vector3.Slerp(flat.sqrMagnitude > 0.04f ? flat.normalized : dir, CoverHeading(), near);
            Turn(dt, 0f, heading);
            return true;
        }

        /// <summary>
        /// Keeps him against the face: follows its normal, leans round an end when aiming at high
        /// cover, walks along it, and leaves on a held stick away.
        /// </summary>
        private bool StepHold(Vector3 p, Vector3 flat, float dt)
        {
            float probeH = ProbeH(_face.low);
            _settle = Mathf.Max(0f, _settle - dt);
            // The aim button is read through WallRunLeftHeld and ignored while the gunner's wheel
            // is up.
            bool aiming = _input.WallRunLeftHeld && !SwingGunner.WheelUp;
            float gap = _face.hold;

            if (!_stepping)
            {
                Hit wall;
                // Tries the probe height, then a second height, 0.9 m for low cover and 0.5 m for
                // high, before counting the face as missing.
                if (Behind(p, _n, Vector3.zero, probeH, out wall) || Behind(p, _n, Vector3.zero, _face.low ? 0.9f : 0.5f, out wall))
                {
                    _lostFor = 0f;
                    gap = wall.dist;
                    // The normal turns toward the wall's at rate 12, so curved faces are followed
                    // smoothly.
                    _n = Vector3.Slerp(_n, wall.n, 1f - Mathf.Exp(-12f * dt));
                    _n.y = 0f;
                    _n.Normalize();
                    _t = Vector3.Cross(Vector3.up, _n).normalized;
                    _face.point = new Vector3(wall.point.x, p.y, wall.point.z);
                    if (wall.col != null && _face.col != wall.col)
                    {
                        _face.col = wall.col;
                    }
                }
                else
                {
                    _lostFor += dt;
                    // More than 0.15 s without a face behind him ends cover.
                    if (_lostFor > 0.15f)
                    {
                        Leave("the cover went (" + _face.what + ")");
                        return false;
                    }
                }
            }

            Hit probe;
            // Face present 0.4 m each way allows walking that way; face missing at 0.62 m means he
            // is at that end.
            bool wallPlus = Behind(p, _n, _t * 0.4f, probeH, out probe);
            bool wallMinus = Behind(p, _n, -_t * 0.4f, probeH, out probe);
            bool endPlus = !Behind(p, _n, _t * 0.62f, probeH, out probe);
            bool endMinus = !Behind(p, _n, -_t * 0.62f, probeH, out probe);
            bool atEnd = _side > 0 ? endPlus : endMinus;

            if (aiming && !_ltWas && logCover)
            {
                Debug.Log("[SWING] cover · LT: "
                    + (_face.low ? "up over it to aim" : atEnd ? "round the " + (_side > 0 ? "+" : "-") + " end to aim" : "aiming from the middle of high cover (no end to lean round: along it to an end first)")
                    + (_lockOn != null && _lockOn.HasTarget ? ", locked on" : ""));
            }
            _ltWas = aiming;

            // Corner lean only on high cover, at the end he faces, once the settle has run out.
            if (aiming && !_face.low && atEnd && !_stepping && _settle <= 0f)
            {
                float clear = 0f;
                // Measures how far, up to 0.9 m, the face still runs toward his side.
                for (float s = 0.1f; s <= 0.9f; s += 0.1f)
                {
                    if (!Behind(p, _n, _t * (_side * s), probeH, out probe))
                    {
                        break;
                    }
                    clear = s;
                }
                _home = p;
                // Clear 0.2 with stepPast 0.38 puts _out 0.58 m along and 0.06 m out.
                _out = p + _t * (_side * (clear + stepPast)) + _n * 0.06f;
                _out.y = p.y;
                _stepping = true;
                _stepBack = false;
                if (logCover)
                {
                    Debug.Log("[SWING] cover · out round the " + (_side > 0 ? "+" : "-") + " corner to aim");
                }
            }

            if (_stepping)
            {
                // Letting go of aim sends him back to _home; he is in Hold again within 0.04 m of
                // it.
                if (!aiming)
                {
                    _stepBack = true;
                }
                Vector3 to = Flat((_stepBack ? _home : _out) - p);
                // Speed 10 per metre of distance, capped at 3.8 m/s, reached at 40 m/s per second.
                Vector3 want = Vector3.ClampMagnitude(to * 10f, 3.8f);
                Write(Vector3.MoveTowards(flat, want, 40f * dt));
                if (_stepBack && to.magnitude < 0.04f)
                {
                    _stepping = _stepBack = false;
                    Write(Vector3.zero);
                }
                _pushingPast = false;
                _moveK = 0f;
                Turn(dt, 0f);
                return true;
            }

            Vector2 stick = _input.Move;
            float push = Mathf.Clamp01(stick.magnitude);
            Vector3 wish = push > StickDead ? StickWorld(stick) * push : Vector3.zero;
            float along = Vector3.Dot(wish, _t);
            float away = Vector3.Dot(wish, _n);
            float wantAlong = 0f;
            _pushingPast = false;
            // Stick walking and leaving wait until aiming has ended, the settle is over and the
            // lean blend is back under 0.2.
            if (!aiming && _settle <= 0f && _aimK <= 0.2f)
            {
                if (Mathf.Abs(along) > 0.2f)
                {
                    int way = along > 0f ? 1 : -1;
                    // Pushing along either way turns him to that side, even when he cannot walk
                    // there.
                    if (way != _side)
                    {
                        _side = way;
                    }
                    if (way > 0 ? wallPlus : wallMinus)
                    {
                        wantAlong = along * (_face.low ? crouchWalk : sideStep);
                    }
                    else
                    {
                        // No face further that way: he stays put and peeks instead.
                        _pushingPast = true;
                    }
                }
                if (PulledAway(dt))
                {
                    Leave("stepped away from it (stick " + stick.ToString("0.00") + ", away " + away.ToString("0.00") + ", along " + along.ToString("0.00") + ")");
                    // He gets a 2.4 m/s push out only when there is floor 0.7 m out; otherwise he
                    // stops.
                    Write(FloorAllTheWay(p, p + _n * 0.7f, _cap != null ? _cap.radius : 0.44f, out _) ? _n * 2.4f : Vector3.zero);
                    return false;
                }
            }
            else
            {
                _awayFor = 0f;
            }

            float speed = Mathf.MoveTowards(Vector3.Dot(flat, _t), wantAlong, alongAccel * dt);
            // Speed toward an end with no face beyond is zeroed, so he stops at the end.
            if ((speed > 0f && !wallPlus) || (speed < 0f && !wallMinus))
            {
                speed = 0f;
            }
            _moveK = Mathf.Clamp01(Mathf.Abs(speed) / 1.2f);
            float off = gap - _face.hold;
            // Keeps the gap: 0.1 m too far gives (0.1 - 0.015) * 8 = 0.68 m/s in, capped at 1.5;
            // too close pushes out, capped at 0.5; within 0.03 m nothing.
            float pull = off > 0.03f ? Mathf.Min(1.5f, (off - 0.015f) * 8f) : off < -0.03f ? Mathf.Max(-0.5f, (off + 0.015f) * 8f) : 0f;
            Write(_t * speed - _n * pull);
            Turn(dt, 0f);
            return true;
        }

        /// <summary>
        /// True once the stick has pointed mostly away from the face, outward above 0.6 and more
        /// than along it, for longer than leaveAway.
        /// </summary>
        private bool PulledAway(float dt)
        {
            Vector2 stick = _input.Move;
            float push = Mathf.Clamp01(stick.magnitude);
            bool away = false;
            if (push > StickDead && Time.unscaledTime - _lockAt > LockTurn)
            {
                Vector3 wish = StickWorld(stick) * push;
                float outward = Vector3.Dot(wish, _n);
                away = outward > 0.6f && outward > Mathf.Abs(Vector3.Dot(wish, _t));
            }
            _awayFor = away ? _awayFor + dt : 0f;
            return _awayFor > leaveAway;
        }

        private float ViewYaw()
        {
            // Yaw of the motor's move direction for a full forward stick, the current view's yaw.
            Vector3 forward = _motor.WishDirectionFor(Vector2.up);
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Latches the view yaw when the stick is pushed or swings over 60 degrees, so StickWorld
        /// maps the stick against that view while it stays held.
        /// </summary>
        private void HoldStick(Vector2 m)
        {
            if (_motor == null || m.magnitude < StickDead)
            {
                _stickHeld = false;
                return;
            }
            if (_stickHeld && Vector2.Angle(m, _stickAt) <= StickNew)
            {
                return;
            }
            _stickHeld = true;
            _stickAt = m;
            _stickYaw = ViewYaw();
        }

        private Vector3 StickWorld(Vector2 m)
        {
            Vector3 wish = _motor.WishDirectionFor(m);
            if (_phase == Phase.None || !_stickHeld)
            {
                return wish;
            }
            // Rotates the current move direction by latched minus current view yaw: latched at 0,
            // with the camera turned to 30 degrees, the wish turns back 30 degrees.
            return Quaternion.AngleAxis(Mathf.DeltaAngle(ViewYaw(), _stickYaw), Vector3.up) * wish;
        }

        /// <summary>
        /// Sets the flat velocity and keeps the vertical one, capping upward speed at 1.5 m/s while
        /// grounded.
        /// </summary>
        private void Write(Vector3 flat)
        {
            if (_rb == null || _rb.isKinematic)
            {
                return;
            }
            float y = _motor.Grounded ? Mathf.Min(1.5f, _rb.linearVelocity.y) : _rb.linearVelocity.y;
            _rb.linearVelocity = new Vector3(flat.x, y, flat.z);
        }

        /// <summary>
        /// Heading away from the face, turned toward _side by 62 degrees on low cover and 28 on
        /// high, widening to 104 and 90 as blind fire blends in.
        /// </summary>
        private Vector3 CoverHeading()
        {
            float deg = _face.low ? 62f : 28f;
            if (_blindK > 0.01f)
            {
                deg = Mathf.Lerp(deg, _face.low ? 104f : 90f, _blindK);
            }
            float rad = deg * Mathf.Deg2Rad;
            return (_n * Mathf.Cos(rad) + _t * (_side * Mathf.Sin(rad))).normalized;
        }

        private void Turn(float dt, float snap, Vector3? want = null)
        {
            Vector3 heading = want ?? CoverHeading();
            float yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            // While leaning out, the yaw blends toward the camera's flat forward by the lean
            // blend.
            if (_aimK > 0.001f)
            {
                Camera cam = _motor.movementCamera != null ? _motor.movementCamera : Camera.main;
                if (cam != null)
                {
                    Vector3 forward = cam.transform.forward;
                    forward.y = 0f;
                    if (forward.sqrMagnitude > 0.0001f)
                    {
                        yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, _aimK);
                    }
                }
            }
            float rate = Mathf.Lerp(15f, 22f, _aimK);
            // Exponential approach at rate 15, or 22 when fully leaned; a snap of 1 or more halves
            // the gap instead.
            _yaw = snap >= 1f ? Mathf.LerpAngle(_yaw, yaw, 0.5f) : Mathf.LerpAngle(_yaw, yaw, 1f - Mathf.Exp(-rate * dt));
            _yawSet = 1f;
        }

        /// <summary>
        /// Advances every visual blend one frame: dt drives body blends, real drives the camera.
        /// </summary>
        private void Ease(float dt, float real)
        {
            bool inCover = _phase != Phase.None;
            bool holding = _phase == Phase.Hold;
            bool aiming = holding && _input.WallRunLeftHeld && !SwingGunner.WheelUp;
            bool blind = holding && !aiming && _input.WallRunRightHeld && !SwingGunner.WheelUp;

            // Smoothstep of the linear ramp, 3x^2 - 2x^3, gives ease in and out.
            _aimLin = Mathf.MoveTowards(_aimLin, aiming ? 1f : 0f, dt / (aiming ? leanOutTime : leanBackTime));
            _aimK = _aimLin * _aimLin * (3f - 2f * _aimLin);
            _blindLin = Mathf.MoveTowards(_blindLin, blind ? 1f : 0f, dt / 0.15f);
            _blindK = _blindLin * _blindLin * (3f - 2f * _blindLin);

            float near = _phase == Phase.In ? 1f - Mathf.Clamp01((Flat(_target - transform.position).magnitude - 0.4f) / 1.4f) : 1f;
            float crouchWant;
            if (inCover && _face.low)
            {
                // Low cover: while running in, crouch grows with nearness (at least 0.45 on a
                // jump); in Hold it is full, falling to 0.08 at full lean.
                crouchWant = _phase == Phase.In ? Mathf.Max(_next ? 0.45f : 0f, near) : 1f - 0.92f * _aimK;
            }
            else
            {
                crouchWant = _phase == Phase.In && _next ? 0.45f : 0f;
            }
            // Jumping to high cover starts at 0.45 crouch and straightens as he nears it.
            if (_phase == Phase.In && _next && !_face.low)
            {
                crouchWant = 0.45f * (1f - near);
            }
            // SmoothDamp is skipped at zero dt.
            if (dt > 1e-05f)
            {
                _crouch = Mathf.SmoothDamp(_crouch, crouchWant, ref _crouchVel, crouchWant > _crouch ? downTime : upTime, float.PositiveInfinity, dt);
            }
            if (inCover)
            {
                _sinkDeep += (_sinkWant - _sinkDeep) * (1f - Mathf.Exp(-16f * dt));
            }
            if (inCover)
            {
                _lowK += ((_face.low ? 1f : 0f) - _lowK) * (1f - Mathf.Exp(-14f * dt));
            }
            _strideK += ((inCover ? _moveK : 1f) - _strideK) * (1f - Mathf.Exp(-16f * dt));

            // The settle's kick: a damped spring, stepped at 120 Hz.
            const float kickFreq = 16f;
            const float kickDamp = 0.78f;
            // Fixed 1/120 s substeps keep the spring stable whatever the frame time.
            for (float left = dt; left > 1e-05f; left -= 0.008333334f)
            {
                float h = Mathf.Min(left, 0.008333334f);
                _kickVel += (-kickFreq * kickFreq * _kick - 2f * kickDamp * kickFreq * _kickVel) * h;
                _kick += _kickVel * h;
            }
            // The kick stays within 0.06 m of lift and 0.28 m of drop.
            _kick = Mathf.Clamp(_kick, -0.06f, 0.28f);

            bool peek = holding && _pushingPast && !aiming;
            _peekK = Mathf.MoveTowards(_peekK, peek ? 1f : 0f, dt / 0.2f);
            _holdK += ((inCover ? 1f : 0f) - _holdK) * (1f - Mathf.Exp(-12f * dt));
            if (!inCover)
            {
                _moveK = 0f;
            }

            // The drawn body is pulled toward the face by the hold gap less 0.24 m: a 0.44 m
            // radius gives 0.47 - 0.24 = 0.23 m, halved at full lean and gone when stepped out.
            float into = Mathf.Max(0f, _face.hold - 0.24f);
            float stepOut = _stepping ? _aimK : 0f;
            Vector3 rig = -_n * (into * _holdK * (1f - 0.5f * _aimK) * (1f - stepOut));
            _rigOffset = Vector3.Lerp(_rigOffset, rig, 1f - Mathf.Exp(-20f * dt));

            if (_blindK > 0.001f && inCover)
            {
                // Hand height for blind fire, 1.42 m above his feet less the current hip drop.
                float handsY = transform.position.y + 1.42f - _crouch * _sinkDeep;
                Vector3 hands;
                if (_face.low)
                {
                    // Low cover: hands raised to 0.32 m over the top, at least 0.25 m, and 0.12 m
                    // toward the face; high cover: 0.5 m out past his side.
                    hands = Vector3.up * Mathf.Max(0.25f, _face.top + 0.32f - handsY) - _n * 0.12f;
                }
                else
                {
                    hands = _t * (_side * 0.5f) + Vector3.up * 0.05f;
                }
                _blindHands = hands * _blindK;
            }
            else
            {
                _blindHands = Vector3.zero;
            }

            // Camera blends use unscaled time, so slowed time does not slow them.
            _camK = Mathf.MoveTowards(_camK, inCover ? 1f : 0f, real / Mathf.Max(0.05f, camEase));
            _shoulder = Mathf.MoveTowards(_shoulder, _side, real / 0.3f);
            float cam = _camK * _camK * (3f - 2f * _camK);
            Vector3 shoulder = _t * (_shoulder * shoulderMetres * cam) + _t * (_side * 0.3f * _peekK);
            _camShoulder = Vector3.Lerp(_camShoulder, shoulder, 1f - Mathf.Exp(-18f * real));
            // Lift only on low cover, scaled by crouch, eased out as he leans.
            _camLift = _lowK * camLowLift * _crouch * (1f - _aimK) * cam;
            _camPullNow = (camPull + camAimPull * _aimK) * cam;
        }

        private float HunchNow()
        {
            // The low weight blends a slight lean back on high cover with the crouch hunch on low,
            // less during blind fire and more when leaning; the kick adds to both.
            return Mathf.Lerp(-0.05f * _holdK * (1f - _aimK), _crouch * hunch * (1f - 0.55f * _blindK) + 0.12f * _aimK, _lowK) + _kick * 0.6f;
        }

        /// <summary>
        /// Counts press entries in PlayerPrefs, writing only up to CoversKnown + 1, and hides any
        /// entry tip now shown.
        /// </summary>
        private void CountHisOwn()
        {
            if (_covers < 0)
            {
                _covers = PlayerPrefs.GetInt(CoversKey, 0);
            }
            _covers++;
            if (_covers <= CoversKnown + 1)
            {
                PlayerPrefs.SetInt(CoversKey, _covers);
                if (logCover)
                {
                    Debug.Log("[SWING] cover · his own, " + _covers + " of " + CoversKnown + " before the tip stops");
                }
            }
            _tipUntil = -1f;
        }

        private void Teach()
        {
            float now = Time.unscaledTime;
            // A new shot opens a 6 s fight window; the first read only records the count.
            if (_gunner != null && _gunner.ShotCount != _shotsSeen)
            {
                if (_shotsSeen >= 0)
                {
                    _fightUntil = now + 6f;
                }
                _shotsSeen = _gunner.ShotCount;
            }
            if (SwingWanted.Stars > 0)
            {
                // While wanted, the window is kept at least 1 s ahead.
                _fightUntil = Mathf.Max(_fightUntil, now + 1f);
            }
            if (!SwingHud.Tips || !SwingHud.Play || SwingRangeMission.InCoverDrill)
            {
                _tipUntil = -1f;
                return;
            }
            if (_covers < 0)
            {
                _covers = PlayerPrefs.GetInt(CoversKey, 0);
            }
            // In Hold, the prompts show until he has made more than CoversKnown press entries.
            if (_phase == Phase.Hold && _covers <= CoversKnown)
            {
                SwingAsk[] asks = _input != null && _input.WallRunLeftHeld ? LeanAsks : InAsks;
                SwingHud.Prompt(asks, asks.Length, SwingHud.Pri.Teach, false);
                return;
            }
            // An entry tip stays up 3.5 s unless he gets into cover or puts the gunner away.
            if (_tipUntil > now)
            {
                if (_phase != Phase.None || !SwingAbilityWheel.GunnerEnabled)
                {
                    _tipUntil = -1f;
                    return;
                }
                SwingHud.Prompt(CoverAsk, SwingHud.Pri.Teach);
                return;
            }
            if (_phase != Phase.None || now > _fightUntil || now < _tipCheckAt)
            {
                return;
            }
            // The search runs at most four times a second, and only in a fight and out of cover.
            _tipCheckAt = now + 0.25f;
            if (_covers >= CoversKnown || !Allowed(out _) || !_motor.Grounded)
            {
                return;
            }
            int tips = PlayerPrefs.GetInt(TipsKey, 0);
            if (tips >= TipTimes || !FindFromHere(reach, 0f, out _))
            {
                return;
            }
            // A tip is counted toward TipTimes only when a face is in reach.
            PlayerPrefs.SetInt(TipsKey, tips + 1);
            _tipUntil = now + 3.5f;
            SwingHud.Prompt(CoverAsk, SwingHud.Pri.Teach);
            if (logCover)
            {
                Debug.Log("[SWING] cover · tip " + (tips + 1) + " of " + TipTimes + " (" + (SwingPrompt.Pad ? "pad" : "keys") + ")");
            }
        }

        /// <summary>
        /// Drops the vertical part, keeping the horizontal one unnormalised.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Flat camera right, falling back to world right when the camera looks straight up or down
        /// or no camera is found.
        /// </summary>
        private Vector3 CamRight()
        {
            Camera cam = _motor != null && _motor.movementCamera != null ? _motor.movementCamera : Camera.main;
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            right.y = 0f;
            if (!(right.sqrMagnitude > 0.0001f))
            {
                return Vector3.right;
            }
            return right.normalized;
        }

        /// <summary>
        /// Car or van cover: c is the centre at ground height, r and f the flat axes with half
        /// sizes hw and hl, y0 to y1 the heights its sides stop rays, top the cover height, hold
        /// the gap he keeps.
        /// </summary>
        private struct Box
        {
            public Vector3 c;
            public Vector3 r;
            public Vector3 f;
            public float hw;
            public float hl;
            public float y0;
            public float y1;
            public float top;
            public float hold;
            public bool car;
            public string what;
        }

        /// <summary>
        /// point lies on the face at his feet height, n is the flat outward normal, depth the
        /// thickness used to skip aim rays; ok is set only when MakeFace accepts it.
        /// </summary>
        private struct Face
        {
            public bool ok;
            public Vector3 point;
            public Vector3 n;
            public float hold;
            public float top;
            public float depth;
            public bool low;
            public bool box;
            public bool car;
            public Collider col;
            public string what;
        }

        /// <summary>
        /// box is the index into _boxes, or -1 for a collider hit.
        /// </summary>
        private struct Hit
        {
            public Vector3 point;
            public Vector3 n;
            public float dist;
            public Collider col;
            public int box;
        }

        /// <summary>
        /// None: out of cover; In: running to the face; Hold: against it.
        /// </summary>
        private enum Phase
        {
            None = 0,
            In = 1,
            Hold = 2,
        }
    }
}
