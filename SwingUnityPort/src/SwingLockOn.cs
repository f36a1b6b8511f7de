/*
 * Runs the player's targeting lock and air hover from one LateUpdate. LockStep turns each
 * targeting press into a hover entry, a hover lock, a marked spot, an air catch or a ground pick,
 * then checks, follows and frames whatever is held. SayLock then logs each lock change with the
 * reason left in _lockWhy. Ground locks sit in five target properties, and hover state sits in
 * HasPoint, PointOn and the _h fields. Ground distances use model units (world times U), while
 * hover rays and casts use world units. The pick helpers reuse shared candidate lists and hit
 * buffers, so each pick rebuilds them before reading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Lock-on. Holding the targeting button locks the person, animal, rival or board nearest his look and keeps the
    // camera framing it; looking well away, or the target going down or out of reach, drops or moves the lock.
    // In the air the same button drives the hover: bare, locked on a target, or (with FLIGHT) marked on a spot.
    public sealed class SwingLockOn : MonoBehaviour
    {
        // The model's scale.
        private const float U = 6.76f;
        /// <summary>
        /// Pick range in model units, checked against PlayerSource distances in Consider. LockDrop
        /// is the horizontal distance StillValid and StillValidCurrent allow before a held lock
        /// drops, so a target picked at the edge is not lost at once. Divided by U these are about
        /// 45 and 55 world units.
        /// </summary>
        public const float LockRange = 304f;
        public const float LockDrop = 372f;

        // Every layer but Ignore Raycast.
        private const int NotIgnoreRaycast = ~(1 << 2);

        /// <summary>
        /// Set in the inspector or found at runtime. Awake takes motor and input from this object
        /// and view from Camera.main. Resolve runs every LockStep and searches the scene for a
        /// missing director or camera rig.
        /// </summary>
        public SwingOpponentDirector director;
        public SwingCameraRig cameraRig;
        public SwingPlayerMotor motor;
        public SwingInput input;
        public Camera view;

        /// <summary>
        /// Fetched lazily by SniperUp, SteerLook and FrameTarget; while null, the gunner's
        /// crosshair height and sniper checks are skipped.
        /// </summary>
        private SwingGunner _gunner;

        // -------------------------------------------------------------- the point he's hovering on
        public const float PointRange = 900f;
        /// <summary>
        /// The hover point in PointOn's local space when it rides a transform, so it moves with
        /// that body. _pointWorld holds it instead when there is no transform, and HoverFollow
        /// rewrites _pointWorld each frame for locked people.
        /// </summary>
        private Vector3 _pointLocal;
        private Vector3 _pointWorld;
        /// <summary>
        /// Last frame's world point and its smoothed velocity, both kept by TrackPoint; the
        /// velocity is exposed as PointVelocity and through HoverAim.
        /// </summary>
        private Vector3 _pointLast;
        private Vector3 _pointVel;
        /// <summary>
        /// Yaw smoothed toward PointOn's heading in TrackPoint; it builds _pointFrame, which
        /// PointFrame hands out for locks that are not people.
        /// </summary>
        private float _pointYaw;
        /// <summary>
        /// Time SetPoint ran; TrackPoint keeps a flown-to point at least 0.4 s before landing can
        /// clear it.
        /// </summary>
        private float _pointAt;
        /// <summary>
        /// False right after SetPoint, so the first TrackPoint frame stores a position instead of
        /// computing a velocity from a stale _pointLast.
        /// </summary>
        private bool _pointLastSet;
        /// <summary>
        /// Last frame's FightHeld; LockStep counts any change as a press event. Branches that
        /// consume a press clear the input latch and set this false, so the released button does
        /// not read as a second event.
        /// </summary>
        private bool _pressPrev;
        /// <summary>
        /// True when the point was set on a transform; once that transform is destroyed PointOn
        /// reads null, and TrackPoint and HoverLockGone treat the point as gone.
        /// </summary>
        private bool _pointRides;
        /// <summary>
        /// Set once the motor flies while a point is held; after that, landing clears the point in
        /// TrackPoint.
        /// </summary>
        private bool _pointFlown;
        private SwingWebSystem _webs;
        /// <summary>
        /// Whether this hover began with FLIGHT selected, or FLIGHT was picked during it;
        /// HoverSettle uses it on exit to decide whether FLIGHT is reselected.
        /// </summary>
        private bool _hoverByFlight;
        /// <summary>
        /// Set when a hover lock is let go, so the next press while bare ends the hover instead of
        /// picking again; HoverEnter clears it.
        /// </summary>
        private bool _exitOnNextHoverPress;
        /// <summary>
        /// Power components fetched lazily by HoverOutOfReach for their current hover reach.
        /// </summary>
        private SwingElectricArc _volt;
        private SwingFirePower _fire;

        /// <summary>
        /// Hover pick tuning in degrees and world units. The cone is the largest Miss a candidate
        /// may have, reach is how far GatherHover looks, and radius is the sphere Miss and
        /// HoverSees treat as the body.
        /// </summary>
        private const float HeliCone = 15f;
        private const float HeliReach = 300f;
        private const float HeliRadius = 3.5f;
        private const float ManCone = 8f;
        private const float ManReach = 120f;
        private const float ManRadius = 0.6f;
        /// <summary>
        /// Vehicles are gathered up to this distance from the ray origin, measured to the vehicle's
        /// top point.
        /// </summary>
        private const float VehicleReach = 150f;

        /// <summary>
        /// The hover's current target, set together by HoverTake and wiped by ClearPoint. Each
        /// candidate built here sets at most one of man, civ, rival, animal or fighter, and
        /// IsCurrent compares all of them.
        /// </summary>
        private SwingOpponent _hMan;
        private SwingBystanders.Civ _hCiv;
        private SwingRival _hRival;
        private SwingHeliDamage _hHeli;
        private SwingStoryDamChopper _hChopper;
        /// <summary>
        /// Colliders of the dam chopper's hierarchy, cached when a helicopter lock is taken, so
        /// HoverChopperOwed can test the crosshair against them without searching each frame.
        /// </summary>
        private Collider[] _hChopperCols;
        private IThing _hoverFighter;
        private SwingGoreBody _hAnimal;
        /// <summary>
        /// Last time the motor was floating or a hover state began. HoverSettle ends a bare or
        /// locked hover 0.6 s after it, and LockStep uses the same window when FLIGHT isn't
        /// selected.
        /// </summary>
        private float _hoverUpAt;
        /// <summary>
        /// The right stick has returned under 0.3 since the last hover flick, so one push switches
        /// only once.
        /// </summary>
        private bool _hoverFlickArmed;
        /// <summary>
        /// InHover as of the previous HoverSettle, so the frame the hover ends can be told apart.
        /// </summary>
        private bool _wasInHover;
        /// <summary>
        /// Set by HoverEnd after logging its reason, so HoverSettle does not also write its generic
        /// drop-out line.
        /// </summary>
        private bool _hoverEndLogged;
        /// <summary>
        /// A FLIGHT hover ended while the ability wheel was open; FlightBack is then put off until
        /// the first HoverSettle after the wheel closes.
        /// </summary>
        private bool _flightOwed;
        /// <summary>
        /// Set name seen when the hover started, so a change of set inside the hover is logged once
        /// and resets the hint.
        /// </summary>
        private string _hoverSetWas;
        /// <summary>
        /// Combat state fetched lazily by AirCatch and LockStep; while null the air catch returns
        /// at once.
        /// </summary>
        private SwingPlayerCombatState _down;

        /// <summary>
        /// A press made during a tumble counts for this many seconds. Pressed at 10.0 s with the
        /// catch ready at 10.2 s, it still catches; ready at 10.4 s, it does not.
        /// </summary>
        private const float CatchBuffer = 0.3f;
        /// <summary>
        /// Tumble bookkeeping for the line catch: whether this tumble has been seen, and whether a
        /// web was attached when it began. Only a line attached during the tumble swings him on.
        /// </summary>
        private bool _tumbleSeen;
        private bool _lineBefore;
        /// <summary>
        /// Air-catch teaching state. Showing is true while the prompt is up, and shown becomes true
        /// once it has gone, so the prompt appears once per session until the catch is learned.
        /// </summary>
        private bool _catchShown;
        private bool _catchShowing;
        /// <summary>
        /// First SwingRival found in the scene, cached for GatherHover; FindFirstObjectByType runs
        /// again only while it is null.
        /// </summary>
        private SwingRival _hoverRival;

        /// <summary>
        /// Hover cones in degrees for passers-by, animals and big targets (the rival and the dam's
        /// fighter); HoverPickBody divides each Miss by its cone.
        /// </summary>
        private const float CivCone = 6f;
        private const float AnimalCone = 10f;
        private const float RivalCone = 12f;
        /// <summary>
        /// World units a locked person's point may move in one frame before HoverFollow treats it
        /// as a jump and HoverLockGone drops the lock.
        /// </summary>
        private const float PersonJump = 8f;
        /// <summary>
        /// Last followed point of a locked person, whether one was recorded since the lock, and
        /// whether a jump was seen; HoverTake resets both flags.
        /// </summary>
        private Vector3 _hPersonAt;
        private bool _hPersonSeen;
        private bool _hPersonJumped;

        /// <summary>
        /// Normal of the marked face, kept in PointOn's local space when the mark rides a transform
        /// and in world space otherwise, like the point itself.
        /// </summary>
        private Vector3 _markNLocal;
        private Vector3 _markNWorld;
        /// <summary>
        /// For a marked vehicle, its top point in local space; while _markAimSet is true, HoverAim
        /// aims there instead of at the marked face.
        /// </summary>
        private Vector3 _markAimLocal;
        private bool _markAimSet;
        /// <summary>
        /// One frame's MarkPickNow result, reused by MarkPick while _markFrame matches
        /// Time.frameCount.
        /// </summary>
        private bool _markGot;
        private HoverCand _markC;
        private Vector3 _markN;
        private float _markMiss;
        /// <summary>
        /// Whether _hoverSetWas holds this hover's starting set yet.
        /// </summary>
        private bool _hoverSetSeen;

        /// <summary>
        /// PlayerPrefs prefixes for the hover hint counters; HintShow appends the live save number,
        /// so each save keeps its own count.
        /// </summary>
        private const string HintLockKey = "swing.hover.hint.lock";
        private const string HintMarkKey = "swing.hover.hint.mark";
        private const string HintDropKey = "swing.hover.hint.drop2";
        private const string HintAnyKey = "swing.hover.hint.any";
        /// <summary>
        /// Each hint key is shown at most HintTimes per save, and each showing lasts HintReads
        /// seconds of unscaled time.
        /// </summary>
        private const int HintTimes = 3;
        private const float HintReads = 7f;
        /// <summary>
        /// Hint currently up: 0 for none, otherwise the HintShow kind. _hintAt is when it appeared
        /// and _hintText is its text.
        /// </summary>
        private int _hint;
        private float _hintAt;
        private string _hintText;
        /// <summary>
        /// Set names built by HintSets when the hint appeared, reused by HoverHintAsks so both list
        /// the same sets.
        /// </summary>
        private string _hintSets;
        /// <summary>
        /// Per-hover flags, so each hint kind appears once per hover; HoverEnter and FloatFromFilm
        /// reset them.
        /// </summary>
        private bool _hintBareShown;
        private bool _hintLockShown;
        private bool _hintMarkShown;
        /// <summary>
        /// A hint is due once the float actually starts; HoverSettle shows it and HoverEnd cancels
        /// it.
        /// </summary>
        private bool _hintOwed;
        /// <summary>
        /// Last FloatBreakHeld mask, so only newly pressed buttons end the float.
        /// </summary>
        private int _breakPrev;

        /// <summary>
        /// Largest Miss in degrees for AssistMover. In HoverPick it is also the divisor that turns
        /// a vehicle's miss into a score comparable with HoverPickBody's.
        /// </summary>
        private const float AssistDeg = 6f;
        /// <summary>
        /// Miss of the best mover from the last AssistMover call, read by CrosshairPoint straight
        /// after.
        /// </summary>
        private float _assistMiss;
        /// <summary>
        /// Cached rival for EachTarget, searched again while null.
        /// </summary>
        private SwingRival _pickRival;
        /// <summary>
        /// Model units below the chest node, used as centre mass when a rig has no drawn chest
        /// part.
        /// </summary>
        private const float CentreMassDrop = 0.4f;
        /// <summary>
        /// Seconds the locked board has been out of sight. StillValidCurrent drops the board past
        /// 0.35 s, and Pick and SwitchTarget reset the count.
        /// </summary>
        private float _boardHidden;
        /// <summary>
        /// A stick flick counts only if the stick goes from rest (under 0.3) to past 0.75 sideways
        /// within FlickWithin seconds of unscaled time. _flickArmed blocks repeats until the stick
        /// rests again.
        /// </summary>
        private bool _flickArmed;
        private const float FlickWithin = 0.16f;
        /// <summary>
        /// Board pick and keep distances in model units, longer than those for people.
        /// </summary>
        private const float BoardRange = 560f;
        private const float BoardDrop = 620f;
        /// <summary>
        /// Score bonus for the rival in Consider, scaled in as the aim tightens.
        /// </summary>
        private const float RivalFirst = 1.2f;
        /// <summary>
        /// The lock SayLock last logged, compared by reference to spot changes.
        /// </summary>
        private object _said;
        /// <summary>
        /// Reason for the next lock change. Whichever step changes the lock writes it, and SayLock
        /// consumes and clears it every frame.
        /// </summary>
        private string _lockWhy;

        private const float OnPointDeg = 4f;
        private const float OnNearM = 1f;
        /// <summary>
        /// SteerLook's smoothing time constants: SnapTau for the first SnapFor seconds on a new
        /// target, TrackTau after that.
        /// </summary>
        private const float SnapTau = 0.045f;
        private const float TrackTau = 0.03f;
        private const float SnapFor = 0.25f;
        /// <summary>
        /// The target SteerLook last steered at and when it started, used to choose the snap or
        /// track constant.
        /// </summary>
        private object _steerOn;
        private float _steerSince;
        /// <summary>
        /// Whether SteerLook steered in the previous frame. A gap restarts the snap window, and a
        /// steered frame lets HeldAfter be set when the lock ends.
        /// </summary>
        private bool _steeredLast;

        /// <summary>
        /// Yaw-only frame of the point's body; identity until a point rides a transform.
        /// </summary>
        private Quaternion _pointFrame = Quaternion.identity;
        // Fixed cast/raycast queries run on the main thread only; this shared hit buffer keeps LateUpdate allocation-free.
        private readonly RaycastHit[] _pointHits = new RaycastHit[16];
        /// <summary>
        /// Parallel lists: _candScore[i] scores _cands[i]. Every GatherHover clears _cands, so
        /// callers gather first, then fill the scores in the same order, then call BestSeen.
        /// </summary>
        private readonly List<HoverCand> _cands = new List<HoverCand>(128);
        private readonly List<float> _candScore = new List<float>(128);
        /// <summary>
        /// Time of the last tumble press that armed the catch, or -9 when none is pending; -9 lies
        /// outside the 0.3 s buffer at any later time.
        /// </summary>
        private float _catchAskAt = -9f;
        /// <summary>
        /// Whether the air catch has been taught: -1 until read from PlayerPrefs, then 0 or 1.
        /// </summary>
        private int _catchTaught = -1;
        /// <summary>
        /// Frame number of the cached MarkPick result.
        /// </summary>
        private int _markFrame = -1;
        /// <summary>
        /// Scratch lists filled by GetComponentsInChildren in RigHit and HeliHit and cleared after
        /// each use.
        /// </summary>
        private readonly List<SwingCharacterPart> _markParts = new List<SwingCharacterPart>(32);
        private readonly List<Collider> _markCols = new List<Collider>(32);
        /// <summary>
        /// Parallel lists refilled by SwingBoats.Afloat: each boat root with a size whose x is used
        /// as width and y as top height.
        /// </summary>
        private readonly List<Transform> _boatRoots = new List<Transform>(96);
        private readonly List<Vector2> _boatSizes = new List<Vector2>(96);
        /// <summary>
        /// Per-rig cache of the largest chest renderer DrawnChest found. A null value is searched
        /// again on the next call, and entries whose rig was destroyed are dropped once the cache
        /// reaches 64.
        /// </summary>
        private readonly Dictionary<SwingProceduralRig, Renderer> _chestOf = new Dictionary<SwingProceduralRig, Renderer>();
        private readonly List<SwingProceduralRig> _goneChests = new List<SwingProceduralRig>(16);
        /// <summary>
        /// Scratch list for FormationMarks.
        /// </summary>
        private readonly List<SwingGoreBody> _formation = new List<SwingGoreBody>(8);
        /// <summary>
        /// Unscaled time the stick last rested, which starts the flick window.
        /// </summary>
        private float _flickRestAt = -9f;
        /// <summary>
        /// Unscaled time targeting started being held, or -1 while it isn't; TargetingLeftOn waits
        /// 1.5 s from it.
        /// </summary>
        private float _latchedAt = -1f;

        /// <summary>
        /// Minimum aim cosine for a held lock: BreakByLookingAway drops a lock below it, and
        /// threats-only picks need at least this much.
        /// </summary>
        private static readonly float LockBreakCos = Mathf.Cos(1.02f);
        /// <summary>
        /// Aim point in the helicopter's local space, passed through TransformPoint.
        /// </summary>
        private static readonly Vector3 HeliAim = new Vector3(0f, 0.3f, 1.2f);
        /// <summary>
        /// Lock targets registered from elsewhere; EachTarget offers each lockable one at
        /// LockRange.
        /// </summary>
        public static readonly List<IThing> Things = new List<IThing>(4);
        /// <summary>
        /// Cosines for FootAim: OnPointCos is the 4 degree cone of OnPointDeg written in radians,
        /// and OnNearCos is a wider cone.
        /// </summary>
        private static readonly float OnPointCos = Mathf.Cos(0.06981317f);
        private static readonly float OnNearCos = Mathf.Cos(0.43633232f);

        /// <summary>
        /// True while a hover point or flight point exists; the point is either attached to PointOn
        /// or fixed in world space.
        /// </summary>
        public bool HasPoint { get; private set; }
        public Transform PointOn { get; private set; }

        /// <summary>
        /// World position of the point, following PointOn's current transform when there is one.
        /// </summary>
        public Vector3 PointWorld => PointOn != null ? PointOn.TransformPoint(_pointLocal) : _pointWorld;

        public Vector3 PointVelocity => _pointVel;

        /// <summary>
        /// Person locks give identity, since their point follows a person and not a body's heading.
        /// </summary>
        public Quaternion PointFrame => HoverKind != HoverLock.Man ? _pointFrame : Quaternion.identity;

        /// <summary>
        /// Forgets the point and every hover lock field but leaves HoverBare alone. Callers that
        /// end the hover set HoverBare false themselves, and HoverLetGo sets it true.
        /// </summary>
        public void ClearPoint()
        {
            HasPoint = false;
            PointOn = null;
            _pointRides = false;
            ViewHeld = false;
            HoverKind = HoverLock.None;
            _hMan = null;
            _hCiv = null;
            _hRival = null;
            _hHeli = null;
            _hChopper = null;
            _hChopperCols = null;
            _hAnimal = null;
            _hoverFighter = null;
            HoverMarked = false;
            _markAimSet = false;
        }

        /// <summary>
        /// ViewHeld is static and read by other code, so a disabled component must not leave it
        /// set.
        /// </summary>
        private void OnDisable()
        {
            ViewHeld = false;
        }

        /// <summary>
        /// In the hover without a lock; set by HoverEnter, HoverLetGo and FloatFromFilm, and
        /// cleared by HoverTake and HoverEnd.
        /// </summary>
        public bool HoverBare { get; private set; }
        /// <summary>
        /// Kind of the hover lock or FLIGHT mark; None while bare, or when the point came from
        /// RetargetPoint.
        /// </summary>
        public HoverLock HoverKind { get; private set; }

        /// <summary>
        /// A lock needs both a point and a kind, so a plain flight point from RetargetPoint has
        /// HasPoint but no lock.
        /// </summary>
        public bool HoverLocked => HasPoint && HoverKind != HoverLock.None;

        /// <summary>
        /// True while bare, or locked on a helicopter, on a vehicle without FLIGHT, or on a person
        /// PersonFollowed reports as not followed; every other lock gives false.
        /// </summary>
        public bool HoverHolds
        {
            get
            {
                if (HoverBare) return true;
                if (!HasPoint) return false;
                if (HoverKind == HoverLock.Helicopter) return true;
                if (HoverKind == HoverLock.Vehicle && !SwingAbilityWheel.FlightEnabled) return true;
                return HoverKind == HoverLock.Man && !PersonFollowed;
            }
        }

        /// <summary>
        /// Only with FLIGHT: a rival not down, or a standing, uncarried passer-by or man. It also
        /// widens HoverLockGone's keep distance from about 170 to about 1102 world units.
        /// </summary>
        private bool PersonFollowed
        {
            get
            {
                if (!SwingAbilityWheel.FlightEnabled) return false;
                if (_hRival != null) return !_hRival.Down;
                if (_hCiv != null) return _hCiv.state == "stand" && !_hCiv.carried;
                return _hMan != null && _hMan.state == "stand" && !_hMan.carried;
            }
        }

        public SwingBystanders.Civ HoverCivilian => HoverLocked && HoverKind == HoverLock.Man ? _hCiv : null;

        public void EndHover(string why)
        {
            HoverEnd(why);
        }

        /// <summary>
        /// Bumped by each HoverTake, so readers can tell a new lock from the same one.
        /// </summary>
        public int HoverSerial { get; private set; }

        /// <summary>
        /// Bare, locked, or a plain point while the motor floats.
        /// </summary>
        public bool InHover => HoverBare || HoverLocked || HasPoint && motor != null && motor.Floating;

        public bool HoverByFlight => _hoverByFlight || SwingAbilityWheel.FlightEnabled;

        /// <summary>
        /// Aloft with none of the parachute, swimming, shark, driving, riding, boat or aircraft
        /// modes owning him.
        /// </summary>
        private bool HoverAirborne()
        {
            if (motor == null || !motor.Aloft) return false;
            return !SwingParachute.Holding && !SwingSwim.Holding && !SwingShark.Holding && !SwingDriver.Active
                   && !SwingRide.On && !SwingBoats.AtHelm && !SwingAircraft.Piloting;
        }

        public SwingHeliDamage HoverHeli => HoverLocked && HoverKind == HoverLock.Helicopter ? _hHeli : null;

        public SwingOpponent HoverMan => HoverLocked && HoverKind == HoverLock.Man ? _hMan : null;

        /// <summary>
        /// Counters of hover flicks made and of hovers ended by a press.
        /// </summary>
        public int HoverFlicks { get; private set; }
        public int HoverDropsByLS { get; private set; }

        /// <summary>
        /// Whether a press now would start a hover: not already bare, no point, and flying, plainly
        /// airborne, or aloft with FLIGHT.
        /// </summary>
        public bool HoverReady
        {
            get
            {
                if (motor == null || HoverBare || HasPoint) return false;
                return motor.Flying || HoverAirborne() || SwingAbilityWheel.FlightEnabled && motor.Aloft;
            }
        }

        /// <summary>
        /// Predicts whether the next press while bare ends the hover, by running the pick that
        /// press would run. With FLIGHT, MarkPick is cached per frame, so prediction and press
        /// agree within a frame.
        /// </summary>
        public bool HoverPressDrops
        {
            get
            {
                if (!HoverBare) return false;
                if (_exitOnNextHoverPress) return true;
                if (view == null) return false;
                HoverCand cand;
                if (SwingAbilityWheel.FlightEnabled) return !MarkPick(out cand, out _, out _);
                return !HoverPick(out cand);
            }
        }

        /// <summary>
        /// Fills the aim point and its velocity only while floating with a point. A marked vehicle
        /// aims at its stored top point rather than at the marked face.
        /// </summary>
        public bool HoverAim(out Vector3 at, out Vector3 velocity)
        {
            at = Vector3.zero;
            velocity = Vector3.zero;
            if (!HasPoint || motor == null || !motor.Floating) return false;
            at = PointWorld;
            velocity = _pointVel;
            if (HoverMarked && _markAimSet && HoverKind == HoverLock.Vehicle && PointOn != null)
                at = PointOn.TransformPoint(_markAimLocal);
            return true;
        }

        /// <summary>
        /// Compares the point's distance from a spot one unit above his feet with the selected
        /// power's hover reach, 60 or 30 if the component is missing. Other sets, or a reach of
        /// zero, give false. Example: reach 30 with the point 35 away gives true.
        /// </summary>
        public bool HoverOutOfReach
        {
            get
            {
                if (!HoverLocked || motor == null || !motor.Floating) return false;
                float reach = 0f;
                if (SwingAbilityWheel.ElectricEnabled)
                {
                    if (_volt == null) _volt = GetComponent<SwingElectricArc>();
                    reach = _volt != null ? _volt.HoverReachNow : 60f;
                }
                else if (SwingAbilityWheel.FireEnabled)
                {
                    if (_fire == null) _fire = GetComponent<SwingFirePower>();
                    reach = _fire != null ? _fire.HoverReachNow : 30f;
                }
                if (reach <= 0f) return false;
                return (PointWorld - (transform.position + Vector3.up)).sqrMagnitude > reach * reach;
            }
        }

        /// <summary>
        /// Offers the dam chopper only when it is locked, takeable, not down and within reach, and
        /// the crosshair ray does not already hit one of its colliders. The ray length adds the
        /// camera-to-player distance, so herReach counts from him, not from the camera. Example:
        /// reach 20 with the point 25 away gives false before any ray test.
        /// </summary>
        public bool HoverChopperOwed(float crosshairY, float herReach, float reach, out SwingStoryDamChopper chopper, out Vector3 at, out Vector3 dir)
        {
            chopper = null;
            at = Vector3.zero;
            dir = Vector3.forward;
            if (!HoverLocked || HoverKind != HoverLock.Helicopter || _hChopper == null || motor == null || !motor.Floating) return false;
            if (!_hChopper.takeable || _hChopper.Down) return false;
            Vector3 from = transform.position + Vector3.up;
            at = PointWorld;
            Vector3 to = at - from;
            if (to.sqrMagnitude > reach * reach || to.sqrMagnitude < 0.0001f) return false;
            dir = to.normalized;
            Camera cam = Camera.main;
            if (cam != null && _hChopperCols != null)
            {
                Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, crosshairY, 0f));
                float length = herReach + Vector3.Distance(cam.transform.position, transform.position);
                for (int i = 0; i < _hChopperCols.Length; i++)
                {
                    Collider col = _hChopperCols[i];
                    if (col != null && col.enabled && col.Raycast(ray, out _, length)) return false;
                }
            }
            chopper = _hChopper;
            return true;
        }

        // Catching himself out of a tumble: the button floats him, or a line already on the world swings him on.
        private bool AirCatch(bool press)
        {
            // Returns true when this frame's press came during a tumble, so LockStep treats it as
            // spent. The float catch is tried before the line catch.
            if (_down == null) _down = GetComponent<SwingPlayerCombatState>();
            if (_down == null || motor == null || input == null) return false;
            bool tumbling = _down.AirTumble;
            bool asked = press && tumbling;
            if (asked)
            {
                // Only a press with LimpFor at 0.9 or more arms the catch; other tumble presses
                // are still swallowed by the latch clear below.
                if (_down.LimpFor >= 0.90000004f) _catchAskAt = Time.time;
                // Clearing the latch stops a tumble press from turning targeting on.
                input.ClearFightLatch();
                _pressPrev = false;
            }
            // Outside a tumble, any pending press is forgotten.
            if (!tumbling) _catchAskAt = -9f;
            bool free = !SwingParachute.Holding && !SwingSwim.Holding && !SwingShark.Holding && !SwingDriver.Active
                        && !SwingRide.On && !SwingBoats.AtHelm && !SwingAircraft.Piloting && !SwingCutscene.Playing;
            bool ready = free && _down.AirCatchReady;
            // Within the buffer the catch fires even when the press came a little before the catch
            // was ready.
            if (ready && Time.time - _catchAskAt <= CatchBuffer)
            {
                _catchAskAt = -9f;
                // Read before CatchInAir, which may change the combat state.
                float stop = _down.AirCatchK;
                if (_down.CatchInAir())
                {
                    // Clears any point and HoverBare first, so HoverEnter starts a fresh bare
                    // hover; CatchFall slows him using the stop value read above.
                    ClearPoint();
                    HoverBare = false;
                    motor.CatchFall(stop);
                    _lockWhy = "LS through a tumble: caught in the hover";
                    HoverEnter(false);
                    Debug.Log("[SWING] hover · caught out of a tumble, the stop at " + stop.ToString("0.0") + "/s (" + SwingAbilityWheel.SelectedName + ")");
                    // Either catch marks the lesson learned in PlayerPrefs, so the teaching prompt
                    // stops.
                    if (_catchTaught != 1)
                    {
                        _catchTaught = 1;
                        PlayerPrefs.SetInt("swing.airCatch.taught", 1);
                    }
                    if (_catchShowing)
                    {
                        _catchShowing = false;
                        _catchShown = true;
                    }
                    return asked;
                }
            }
            if (_webs == null) _webs = GetComponent<SwingWebSystem>();
            bool onLine = _webs != null && _webs.HasAttachedWeb;
            // Records whether a line was already attached when this tumble began. Losing the line
            // during the tumble clears that, so a new line attached later counts.
            if (!tumbling)
            {
                _tumbleSeen = false;
                _lineBefore = false;
            }
            else
            {
                if (!_tumbleSeen)
                {
                    _tumbleSeen = true;
                    _lineBefore = onLine;
                }
                if (!onLine) _lineBefore = false;
            }
            // The line catch needs a line attached after the tumble started, no other mode in
            // control, and webs enabled.
            if (tumbling && onLine && !_lineBefore && free && SwingAbilityWheel.WebsEnabled && _down.CatchOnLine())
            {
                Rigidbody body = motor.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Each attached hand's rope length is reset to its current distance, so the
                    // swing starts where he hangs instead of at the old length.
                    foreach (SwingWebSystem.HandState hand in new SwingWebSystem.HandState[] { _webs.leftHand, _webs.rightHand })
                    {
                        if (hand != null && hand.attached) hand.ropeLength = Vector3.Distance(body.position, hand.anchor);
                    }
                }
                _catchAskAt = -9f;
                ClearPoint();
                HoverBare = false;
                _lockWhy = "a line through a tumble: back on the swing";
                if (_catchTaught != 1)
                {
                    _catchTaught = 1;
                    PlayerPrefs.SetInt("swing.airCatch.taught", 1);
                }
                if (_catchShowing)
                {
                    _catchShowing = false;
                    _catchShown = true;
                }
                return asked;
            }
            // While a catch is possible but not yet taught, the prompt shows once per session;
            // _catchShown keeps it from coming back after it has gone.
            if (ready)
            {
                if (_catchTaught < 0) _catchTaught = PlayerPrefs.GetInt("swing.airCatch.taught", 0);
                if (_catchTaught == 0 && (!_catchShown || _catchShowing) && SwingHud.Tips && !SwingHomeScreen.HudSuppressed)
                {
                    _catchShowing = true;
                    SwingHud.Prompt(SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "FLOAT"), SwingHud.Pri.Interact);
                    if (SwingAbilityWheel.WebsEnabled)
                        SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "SWING", -1f), SwingHud.Pri.Interact);
                }
            }
            else if (_catchShowing)
            {
                _catchShowing = false;
                _catchShown = true;
            }
            return asked;
        }

        private Ray CrosshairRay()
        {
            if (_webs == null) _webs = GetComponent<SwingWebSystem>();
            // The crosshair height comes from the web system's aim, or 0.55 when there is no web
            // system.
            float y = _webs != null ? _webs.aimViewportY : 0.55f;
            return view.ViewportPointToRay(new Vector3(0.5f, y, 0f));
        }

        /// <summary>
        /// Lockable only while active and undefeated and while SwingRival.OnTheMap reports true.
        /// </summary>
        private static bool RivalLockable(SwingRival r)
            => r != null && r.isActiveAndEnabled && r.gameObject.activeInHierarchy && !r.Defeated && SwingRival.OnTheMap(out _);

        private static bool ManLockable(SwingOpponent o)
            => o != null && !o.populationDisabled && !o.vanPassenger && !o.corpseRemoved && !o.Dead;

        /// <summary>
        /// Half the animal's reach, held between ManRadius and 3: a reach of 2 gives 1, and a reach
        /// of 10 gives 3.
        /// </summary>
        private static float AnimalRadius(SwingGoreBody b) => Mathf.Clamp(0.5f * b.Reach, ManRadius, 3f);

        /// <summary>
        /// Checks route, life, carrying and an active root; GatherHover and MarkCiv also require
        /// the state "stand".
        /// </summary>
        private static bool CivLockable(SwingBystanders.Civ c)
            => c != null && c.routeActive && !c.isDead && !c.carried && c.root && c.root.gameObject.activeInHierarchy;

        private Vector3 CivPoint(SwingBystanders.Civ c)
        {
            // Prefers the drawn chest, then the chest node lowered by CentreMassDrop. Both are in
            // model units, so the result is divided by U into world units.
            Vector3? drawn = DrawnChest(c.mesh != null ? c.mesh.Rig : null);
            return (drawn ?? c.chest + Vector3.down * CentreMassDrop) / U;
        }

        private bool PersonLockable(SwingOpponent o, SwingBystanders.Civ c)
        {
            // With a director, a man must also be shown by it.
            if (c == null) return ManLockable(o) && (director == null || director.Shows(o));
            return CivLockable(c);
        }

        /// <summary>
        /// Active, rigged, not wrecked or down, and not already taken in flight.
        /// </summary>
        private static bool HeliLockable(SwingHeliDamage d)
            => d != null && d.isActiveAndEnabled && d.rig != null && !d.IsWreck && !d.Down
               && (d.rig.Flight == null || !d.rig.Flight.Taken);

        private Vector3 ManPoint(SwingOpponent o)
        {
            // Same as CivPoint but for a man, with node 1 as the chest node.
            Vector3? drawn = DrawnChest(director != null ? director.MeshOf(o)?.Rig : null);
            return (drawn ?? o.N[1].pos + Vector3.down * CentreMassDrop) / U;
        }

        // Everything the hover could lock from here: the dam's fighter, helicopters, men, the rival, animals,
        // passers-by on request, and vehicles (traffic, vans, cruisers, jets, boats) on request.
        private void GatherHover(Vector3 from, bool vehicles, bool passersBy = false)
        {
            // Every call starts from an empty list, so scores computed against an earlier gather
            // no longer line up.
            _cands.Clear();
            IThing damFighter = SwingStoryApex.DamFighter;
            // Reach tests compare squared world distances from the ray origin: ManReach 120 means
            // within 14400.
            if (damFighter != null && (damFighter.LockPoint - from).sqrMagnitude <= ManReach * ManReach)
                _cands.Add(new HoverCand { kind = HoverLock.Man, fighter = damFighter, at = damFighter.LockPoint, radius = 1f });

            List<SwingHeliDamage> helis = SwingHeliDamage.All;
            for (int i = 0; i < helis.Count; i++)
            {
                SwingHeliDamage heli = helis[i];
                if (!HeliLockable(heli)) continue;
                // Helicopters are aimed at a fixed local offset, not at their root.
                Vector3 aim = heli.transform.TransformPoint(HeliAim);
                if ((aim - from).sqrMagnitude > HeliReach * HeliReach) continue;
                _cands.Add(new HoverCand { kind = HoverLock.Helicopter, heli = heli, on = heli.transform, at = aim, radius = HeliRadius });
            }

            if (director != null && director.AnyShown)
            {
                IReadOnlyList<SwingOpponent> men = director.Opponents;
                for (int i = 0; i < men.Count; i++)
                {
                    SwingOpponent o = men[i];
                    if (!ManLockable(o) || !director.Shows(o)) continue;
                    // Reach is measured to the chest node, while the candidate point is the drawn
                    // chest.
                    if ((o.N[1].pos / U - from).sqrMagnitude > ManReach * ManReach) continue;
                    _cands.Add(new HoverCand { kind = HoverLock.Man, man = o, at = ManPoint(o), radius = ManRadius });
                }
            }

            if (_hoverRival == null) _hoverRival = FindFirstObjectByType<SwingRival>();
            if (RivalLockable(_hoverRival))
            {
                // LockPos is in model units; the radius grows with the rival's own lock radius.
                Vector3 at = _hoverRival.LockPos / U;
                if ((at - from).sqrMagnitude <= ManReach * ManReach)
                    _cands.Add(new HoverCand { kind = HoverLock.Man, rival = _hoverRival, at = at, radius = Mathf.Max(ManRadius, _hoverRival.LockRadius) });
            }

            List<SwingGoreBody> bodies = SwingAnimals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                SwingGoreBody b = bodies[i];
                if (b == null || b.Dead || b.Gone || b.Carried || !b.There) continue;
                // Animals count only when AnimalLock.Against marks them as ones he fights.
                Vector3 at = AnimalLock.PointOf(b);
                if ((at - from).sqrMagnitude > ManReach * ManReach || !AnimalLock.Against(b)) continue;
                _cands.Add(new HoverCand { kind = HoverLock.Man, animal = b, at = at, radius = AnimalRadius(b) });
            }

            // Passers-by join only on request: HoverPickBody always asks, and HoverSwitch asks
            // only while a passer-by is the current lock.
            SwingBystanders crowd = passersBy ? SwingBystanders.Instance : null;
            if (crowd != null)
            {
                IReadOnlyList<SwingBystanders.Civ> civs = crowd.Civs;
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ c = civs[i];
                    if (!CivLockable(c) || c.state != "stand") continue;
                    if ((c.chest / U - from).sqrMagnitude > ManReach * ManReach) continue;
                    _cands.Add(new HoverCand { kind = HoverLock.Man, civ = c, at = CivPoint(c), radius = ManRadius });
                }
            }

            // Vehicles come last, and only on request.
            if (!vehicles) return;

            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
                for (int i = 0; i < cars.Count; i++)
                {
                    SwingTraffic.Car car = cars[i];
                    // Car sizes are in model units and divided by U; the radius is half the longer
                    // side.
                    if (car != null && car.root != null && car.root.gameObject.activeInHierarchy)
                        AddVehicle(from, car.root, car.kind.top / U, Mathf.Max(car.kind.w, car.kind.l) * 0.5f / U);
                }
            }
            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                SwingVan van = vans[i];
                if (van != null && van.initialized && van.root != null && van.root.gameObject.activeSelf)
                    AddVehicle(from, van.root, van.BoxTop / U, Mathf.Max(van.BoxHalfW, van.BoxHalfL) / U);
            }
            IReadOnlyList<SwingCopCars.Cruiser> cruisers = SwingCopCars.AllCruisers;
            for (int i = 0; cruisers != null && i < cruisers.Count; i++)
            {
                SwingCopCars.Cruiser cruiser = cruisers[i];
                // Cruisers use fixed top and footprint values instead of per-car sizes.
                if (cruiser != null && cruiser.root != null && cruiser.root.gameObject.activeSelf)
                    AddVehicle(from, cruiser.root, 1.8224851f, Mathf.Max(18.144001f, 44.8f) * 0.5f / U);
            }
            AddJets(from);
            // Afloat refills the shared boat lists, whose sizes are already in world units.
            SwingBoats.Afloat(_boatRoots, _boatSizes);
            for (int i = 0; i < _boatRoots.Count; i++)
                AddVehicle(from, _boatRoots[i], _boatSizes[i].y, _boatSizes[i].x * 0.5f);
        }

        private void AddJets(Vector3 from)
        {
            List<SwingAircraft> jets = SwingAircraft.All;
            for (int i = 0; i < jets.Count; i++)
            {
                SwingAircraft jet = jets[i];
                if (jet != null && jet.Holdable)
                    AddVehicle(from, jet.transform, jet.HoldBox.max.y, Mathf.Max(jet.rig.length, jet.rig.span) * 0.5f);
            }
        }

        private void AddVehicle(Vector3 from, Transform root, float topY, float radius)
        {
            // The candidate point is the vehicle's top along its own up axis, so a tilted
            // vehicle's top tilts with it.
            Vector3 top = root.position + root.up * topY;
            if ((top - from).sqrMagnitude > VehicleReach * VehicleReach) return;
            _cands.Add(new HoverCand { kind = HoverLock.Vehicle, on = root, at = top, radius = radius });
        }

        // Degrees the ray passes outside the candidate's radius.
        private static float Miss(Ray ray, in HoverCand c)
        {
            // Negative when the ray passes inside the radius. Example: centre 10 away, radius 1,
            // ray 8 degrees off; atan(1/10) is about 5.7 degrees, so the miss is about 2.3.
            // Centres under a unit away return MaxValue, so they never win.
            Vector3 to = c.at - ray.origin;
            float dist = to.magnitude;
            if (dist < 1f) return float.MaxValue;
            return Vector3.Angle(ray.direction, to) - Mathf.Atan2(c.radius, dist) * Mathf.Rad2Deg;
        }

        private bool HoverSees(Vector3 from, in HoverCand c)
        {
            // The cast stops one radius short of the centre, so the target's own surface does not
            // block it. Hits on himself, under the target's transform, on its helicopter, rival or
            // animal root are skipped, and any other hit blocks. A target under a unit away counts
            // as seen.
            Vector3 to = c.at - from;
            float dist = to.magnitude;
            if (dist < 1f) return true;
            int n = Physics.RaycastNonAlloc(new Ray(from, to / dist), _pointHits, Mathf.Max(0f, dist - c.radius), NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _pointHits[i].collider;
                if (col == null) continue;
                Transform ct = col.transform;
                if (ct.IsChildOf(transform)) continue;
                if (c.on != null && ct.IsChildOf(c.on)) continue;
                if (c.heli != null && SwingHeliDamage.Of(col) == c.heli) continue;
                if (c.rival != null && c.rival.Owns(col)) continue;
                if (c.animal != null && c.animal.root != null && ct.IsChildOf(c.animal.root)) continue;
                return false;
            }
            return true;
        }

        // The best-scored candidate he can actually see, trying up to eight in score order.
        private bool BestSeen(Vector3 from, out HoverCand found, out float score)
        {
            // Each try scans for the lowest score, tests it for sight, and on failure sets it to
            // MaxValue so the next try takes the next best. A score must be strictly lower than
            // MaxValue to be chosen, so discarded entries never return. After eight failures it
            // gives up.
            for (int tries = 0; tries < 8; tries++)
            {
                int best = -1;
                float bestScore = float.MaxValue;
                for (int i = 0; i < _candScore.Count; i++)
                {
                    if (_candScore[i] < bestScore)
                    {
                        bestScore = _candScore[i];
                        best = i;
                    }
                }
                if (best < 0) break;
                HoverCand cand = _cands[best];
                if (HoverSees(from, in cand))
                {
                    found = cand;
                    score = bestScore;
                    return true;
                }
                _candScore[best] = float.MaxValue;
            }
            found = default;
            score = float.MaxValue;
            return false;
        }

        private bool IsCurrent(in HoverCand c)
        {
            // Same kind and, for people, every identity field equal; vehicles and places compare
            // PointOn.
            if (c.kind != HoverKind) return false;
            if (c.kind == HoverLock.Man)
                return c.man == _hMan && c.civ == _hCiv && c.rival == _hRival && c.animal == _hAnimal && c.fighter == _hoverFighter;
            if (c.kind == HoverLock.Helicopter) return c.heli == _hHeli;
            return c.on == PointOn;
        }

        private static float Tier(HoverLock of, HoverLock k)
        {
            // Penalty for changing kind: 0 for the same kind, 10 for another non-vehicle kind, 20
            // for a vehicle.
            if (k == of) return 0f;
            return k == HoverLock.Vehicle ? 20f : 10f;
        }

        private bool HoverPickBody(Ray ray, bool peopleOnly, out HoverCand found, out float score)
        {
            // Gathers without vehicles but with passers-by, then scores each as its miss over its
            // cone, with big targets scaled by 0.4. Example: a man 3 degrees off scores 3/8 =
            // 0.375, while the rival 6 degrees off scores 6/12 × 0.4 = 0.2 and wins. Outside its
            // cone, or any helicopter when peopleOnly, scores MaxValue.
            GatherHover(ray.origin, false, true);
            _candScore.Clear();
            for (int i = 0; i < _cands.Count; i++)
            {
                HoverCand cand = _cands[i];
                bool heli = cand.kind == HoverLock.Helicopter;
                bool big = cand.rival != null || cand.fighter != null;
                float cone = heli ? HeliCone : big ? RivalCone : cand.civ != null ? CivCone : cand.animal != null ? AnimalCone : ManCone;
                float miss = Miss(ray, in cand);
                _candScore.Add(miss < cone && !(heli && peopleOnly) ? miss / cone * (big ? 0.4f : 1f) : float.MaxValue);
            }
            return BestSeen(ray.origin, out found, out score);
        }

        private bool HoverPick(out HoverCand found)
        {
            found = default;
            if (view == null) return false;
            Ray ray = CrosshairRay();
            bool got = HoverPickBody(ray, false, out found, out float score);
            // A vehicle under or near the crosshair is also considered; it needs a direct hit
            // (miss 0) or to lie within VehicleReach.
            if (CrosshairPoint(ray, false, out Vector3 at, out Transform on, out bool vehicle, out float miss) && vehicle && on != null
                && (miss <= 0f || (at - ray.origin).sqrMagnitude <= VehicleReach * VehicleReach))
            {
                // A direct vehicle hit scores 0 and an assisted one its miss over AssistDeg. The
                // vehicle beats a body pick only when the body is not a helicopter and scores
                // higher.
                float vehicleScore = miss / AssistDeg;
                bool heli = got && found.kind == HoverLock.Helicopter;
                if (!got || !heli && vehicleScore < score)
                {
                    // Regathers with vehicles so the crosshair point is replaced by that vehicle's
                    // top point; if no candidate matches, the crosshair point stays.
                    GatherHover(ray.origin, true, false);
                    for (int i = 0; i < _cands.Count; i++)
                    {
                        if (_cands[i].kind == HoverLock.Vehicle && _cands[i].on == on)
                        {
                            at = _cands[i].at;
                            break;
                        }
                    }
                    found = new HoverCand { kind = HoverLock.Vehicle, on = on, at = at, radius = 1f };
                    got = true;
                }
            }
            // Animal picks are handed on to their formation's lead.
            if (got) found = FileLeadCand(found);
            return got;
        }

        // An animal in a formation hands the pick to its line's lead.
        private HoverCand FileLeadCand(HoverCand c)
        {
            // Only animal picks change. c.on is cleared because the lead's point is taken fresh
            // from its own body.
            if (c.animal == null) return c;
            SwingGoreBody lead = SwingApexBeasts.FileLead(c.animal, transform.position, ManReach);
            if (lead == null || lead == c.animal) return c;
            c.animal = lead;
            c.at = AnimalLock.PointOf(lead);
            c.radius = AnimalRadius(lead);
            c.on = null;
            return c;
        }

        public bool HoverWouldTake(SwingHeliDamage heli, out float miss)
        {
            // With FLIGHT the answer follows MarkPick, so it matches what a press would mark;
            // otherwise the helicopter alone is tested against the hover cone, reach and sight.
            miss = float.MaxValue;
            if (view == null || !HeliLockable(heli)) return false;
            if (SwingAbilityWheel.FlightEnabled)
            {
                if (!MarkPick(out HoverCand marked, out _, out float markMiss) || marked.kind != HoverLock.Helicopter || marked.heli != heli) return false;
                miss = markMiss;
                return true;
            }
            Ray ray = CrosshairRay();
            HoverCand cand = new HoverCand
            {
                kind = HoverLock.Helicopter, heli = heli, on = heli.transform, at = heli.transform.TransformPoint(HeliAim), radius = HeliRadius
            };
            if ((cand.at - ray.origin).sqrMagnitude > HeliReach * HeliReach) return false;
            miss = Miss(ray, in cand);
            return miss < HeliCone && HoverSees(ray.origin, in cand);
        }

        public bool HoverMarked { get; private set; }

        public Vector3 MarkNormal
        {
            get
            {
                // Zero while not marked; otherwise turned back into world space through PointOn
                // when the mark rides one.
                if (!HoverMarked) return Vector3.zero;
                return PointOn != null ? PointOn.TransformDirection(_markNLocal) : _markNWorld;
            }
        }

        private bool MarkHere(bool thingsOnly, string how)
        {
            // thingsOnly turns away a plain place, so only a body or vehicle gets marked.
            if (!MarkPick(out HoverCand cand, out Vector3 normal, out _)) return false;
            if (thingsOnly && cand.kind == HoverLock.Place) return false;
            HoverMark(in cand, normal, how);
            return true;
        }

        private void HoverMark(in HoverCand c, Vector3 n, string how)
        {
            // HoverTake leaves Man points in world space. A marked person is then reattached to
            // the drawn torso, or else to the picked part, so the point rides the body as it
            // moves.
            HoverTake(in c);
            if (c.kind == HoverLock.Man && c.on != null)
            {
                Transform torso = PersonTorso(in c);
                SetPoint(torso != null ? torso : c.on, c.at);
            }
            HoverMarked = true;
            // The face normal is stored in the same space as the point.
            if (PointOn != null) _markNLocal = PointOn.InverseTransformDirection(n);
            else _markNWorld = n;
            _markAimSet = false;
            // A marked vehicle also records its top point, found by regathering from the camera,
            // for HoverAim.
            if (c.kind == HoverLock.Vehicle && PointOn != null && view != null)
            {
                GatherHover(view.transform.position, true, false);
                for (int i = 0; i < _cands.Count; i++)
                {
                    if (_cands[i].kind == HoverLock.Vehicle && _cands[i].on == PointOn)
                    {
                        _markAimLocal = PointOn.InverseTransformPoint(_cands[i].at);
                        _markAimSet = true;
                        break;
                    }
                }
            }
            // Log wording only: a normal shorter than 0.5 reads as "at its middle", y of 0.55 or
            // more a floor, -0.55 or less a ceiling, else a wall.
            string face = n.sqrMagnitude < 0.25f ? "at its middle" : n.y >= 0.55f ? "a floor" : n.y <= -0.55f ? "a ceiling" : "a wall";
            Debug.Log("[SWING] hover · marked " + What() + " at " + c.at.ToString("F1") + ", " + face + how);
        }

        private Transform PersonTorso(in HoverCand c)
        {
            // A rival in giant form has no torso to ride.
            SwingProceduralRig rig = null;
            if (c.rival != null) rig = c.rival.InGiantForm ? null : c.rival.GetComponentInChildren<SwingProceduralRig>();
            else if (c.civ != null) rig = c.civ.mesh != null ? c.civ.mesh.Rig : null;
            else if (c.man != null && director != null)
            {
                SwingEnemyMesh mesh = director.MeshOf(c.man);
                rig = mesh != null ? mesh.Rig : null;
            }
            // DrawnChest fills _chestOf for the rig, so the renderer is read from there
            // afterwards.
            if (rig == null || !DrawnChest(rig).HasValue) return null;
            if (!_chestOf.TryGetValue(rig, out Renderer chest) || chest == null) return null;
            return chest.transform;
        }

        private static Vector3 FlickFace(in HoverCand c)
        {
            // A flicked-to vehicle is marked on its top face; other kinds get a zero normal.
            if (c.kind != HoverLock.Vehicle || c.on == null) return Vector3.zero;
            return c.on.up;
        }

        // Once a frame: what the crosshair marks.
        private bool MarkPick(out HoverCand found, out Vector3 normal, out float miss)
        {
            // MarkPickNow runs at most once per frame; later calls in the same frame get the
            // cached candidate, normal and miss.
            if (_markFrame != Time.frameCount)
            {
                _markFrame = Time.frameCount;
                _markGot = MarkPickNow(out _markC, out _markN, out _markMiss);
            }
            found = _markC;
            normal = _markN;
            miss = _markMiss;
            return _markGot;
        }

        private bool MarkPickNow(out HoverCand found, out Vector3 normal, out float miss)
        {
            // Each source below shortens limit to its own distance, so the nearest of a grab, a
            // physics hit, a boat, a man or a passer-by wins.
            found = default;
            normal = Vector3.zero;
            miss = float.MaxValue;
            if (view == null) return false;
            Ray ray = CrosshairRay();
            float limit = PointRange;
            bool hit = false;

            if (SwingVehicleGrab.Pick(ray, limit, out SwingVehicleGrab.Ref grab, out Vector3 grabAt, false) && grab != null && grab.Valid)
            {
                // A grab pick sets the first limit. A lamp, or a helicopter that cannot be locked,
                // becomes a plain place on that grab's root.
                limit = Vector3.Distance(ray.origin, grabAt);
                hit = true;
                Transform root = grab.Root;
                SwingHeliDamage heli = grab.IsHeli ? HeliOn(root) : null;
                found = heli != null && HeliLockable(heli)
                    ? new HoverCand { kind = HoverLock.Helicopter, heli = heli, on = root, at = grabAt, radius = HeliRadius }
                    : new HoverCand { kind = grab.IsLamp || grab.IsHeli ? HoverLock.Place : HoverLock.Vehicle, on = root, at = grabAt, radius = 1f };
                // The face is estimated by PickFace from neighbouring grab picks.
                normal = PickFace(ray, grabAt, grab.Key);
            }

            int n = Physics.RaycastNonAlloc(ray, _pointHits, limit, NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _pointHits[i];
                // RaycastNonAlloc returns hits unsorted, so each nearer hit replaces the last;
                // hits on himself are skipped.
                if (h.collider == null || h.distance >= limit || h.collider.transform.IsChildOf(transform)) continue;
                limit = h.distance;
                hit = true;
                normal = h.normal;
                Rigidbody body = h.collider.attachedRigidbody;
                // The owner is the rigidbody's transform when there is one, so the point rides the
                // moving body.
                Transform owner = body != null ? body.transform : h.collider.transform;
                SwingHeliDamage heli = SwingHeliDamage.Of(h.collider);
                SwingAircraft jet = heli == null ? h.collider.GetComponentInParent<SwingAircraft>() : null;
                if (heli != null && HeliLockable(heli))
                    found = new HoverCand { kind = HoverLock.Helicopter, heli = heli, on = owner, at = h.point, radius = HeliRadius };
                else if (jet != null && jet.Holdable)
                    found = new HoverCand { kind = HoverLock.Vehicle, on = jet.transform, at = h.point, radius = 1f };
                else if (SwingBoats.BoatAt(h.collider, out Transform boat, out _))
                    found = new HoverCand { kind = HoverLock.Vehicle, on = boat != null ? boat : owner, at = h.point, radius = 1f };
                else
                    found = new HoverCand { kind = HoverLock.Place, on = owner, at = h.point, radius = 1f };
            }

            // A boat found by its own ray test replaces anything farther away.
            if (SwingBoats.RayBoat(ray, limit, out Transform boatRoot, out Vector3 boatAt, out float boatDist) && boatDist < limit)
            {
                limit = boatDist;
                hit = true;
                normal = Vector3.up;
                found = new HoverCand { kind = HoverLock.Vehicle, on = boatRoot, at = boatAt, radius = 1f };
            }
            // Men and then passers-by are tested by their drawn parts, within the current limit.
            if (MarkMan(ray, limit, out HoverCand man, out Vector3 manN, out float manDist))
            {
                limit = manDist;
                hit = true;
                found = man;
                normal = manN;
            }
            if (MarkCiv(ray, limit, out HoverCand civ, out Vector3 civN, out float civDist))
            {
                limit = civDist;
                hit = true;
                found = civ;
                normal = civN;
            }
            // With nothing hit and the ray pointing slightly down, a horizontal plane at a fixed
            // height serves as ground within PointRange.
            if (!hit && ray.direction.y < -0.02f)
            {
                float t = (-2.0710058f - ray.origin.y) / ray.direction.y;
                if (t > 0f && t < PointRange)
                {
                    hit = true;
                    normal = Vector3.up;
                    found = new HoverCand { kind = HoverLock.Place, at = ray.origin + ray.direction * t, radius = 1f };
                }
            }

            // A place loses to a person near the crosshair: the person is taken, handed to its
            // formation lead, and moved onto its nearest drawn surface.
            if (hit && found.kind == HoverLock.Place && HoverPickBody(ray, true, out HoverCand person, out _))
            {
                miss = Mathf.Max(0f, Miss(ray, in person));
                found = FileLeadCand(person);
                normal = Vector3.zero;
                NearSpot(ray, ref found, ref normal);
                return true;
            }
            if (hit)
            {
                // A direct hit reports a miss of -1, which tells callers it was not an assisted
                // pick.
                miss = -1f;
                return true;
            }
            // With nothing hit, the hover pick's assisted choice is used, its miss clamped to zero
            // or more.
            if (!HoverPick(out HoverCand picked)) return false;
            miss = Mathf.Max(0f, Miss(ray, in picked));
            found = picked;
            // Vehicles get their up axis as the normal; helicopters and people get a surface from
            // NearSpot.
            normal = picked.kind == HoverLock.Vehicle ? (picked.on != null ? picked.on.up : Vector3.up) : Vector3.zero;
            if (picked.kind == HoverLock.Helicopter || picked.kind == HoverLock.Man) NearSpot(ray, ref found, ref normal);
            return true;
        }

        // Moves a body pick onto the nearest real surface of it, seen from the crosshair ray.
        private void NearSpot(Ray ray, ref HoverCand c, ref Vector3 n)
        {
            // Starts from the point on the ray nearest the pick, never behind the origin, and
            // probes toward the pick's centre, so the spot lands on the side of the body facing
            // the ray. A centre already on the ray is left as it is.
            Vector3 from = ray.origin + ray.direction * Mathf.Max(0f, Vector3.Dot(c.at - ray.origin, ray.direction));
            Vector3 to = c.at - from;
            float dist = to.magnitude;
            if (dist < 0.001f) return;
            Ray probe = new Ray(from, to / dist);
            if (c.kind == HoverLock.Helicopter && c.heli != null)
            {
                // Helicopters are probed against their own colliders; the probe runs a unit past
                // the centre.
                if (HeliHit(c.heli, probe, dist + 1f, out Vector3 at, out Vector3 face))
                {
                    c.at = at;
                    n = face;
                }
                return;
            }
            // Men and passers-by take the nearest drawn part, which also becomes c.on so the point
            // rides that part.
            if (c.man != null && ManHit(c.man, probe, dist + 1f, out Transform part, out Vector3 manAt, out Vector3 manN, out _))
            {
                c.at = manAt;
                c.on = part;
                n = manN;
                return;
            }
            if (c.civ != null && RigHit(c.civ.mesh != null ? c.civ.mesh.Rig : null, probe, dist + 1f, out Transform civPart, out Vector3 civAt, out Vector3 civN, out _))
            {
                c.at = civAt;
                c.on = civPart;
                n = civN;
            }
        }

        private static SwingHeliDamage HeliOn(Transform root)
        {
            // Looks below the root first, then above it.
            if (root == null) return null;
            SwingHeliDamage heli = root.GetComponentInChildren<SwingHeliDamage>();
            if (heli == null) heli = root.GetComponentInParent<SwingHeliDamage>();
            return heli;
        }

        private bool HeliHit(SwingHeliDamage d, Ray r, float limit, out Vector3 at, out Vector3 n)
        {
            at = Vector3.zero;
            n = Vector3.zero;
            // Each hit shortens the ray, so the nearest collider wins; triggers and disabled
            // colliders are skipped.
            float best = limit;
            bool hit = false;
            d.GetComponentsInChildren(false, _markCols);
            for (int i = 0; i < _markCols.Count; i++)
            {
                Collider col = _markCols[i];
                if (col == null || !col.enabled || col.isTrigger || !col.Raycast(r, out RaycastHit h, best)) continue;
                best = h.distance;
                at = h.point;
                n = h.normal;
                hit = true;
            }
            _markCols.Clear();
            return hit;
        }

        private bool MarkMan(Ray ray, float limit, out HoverCand found, out Vector3 n, out float dist)
        {
            found = default;
            n = Vector3.zero;
            dist = limit;
            // Skips all men when the director shows none.
            if (director == null || !director.AnyShown) return false;
            IReadOnlyList<SwingOpponent> men = director.Opponents;
            bool hit = false;
            for (int i = 0; i < men.Count; i++)
            {
                SwingOpponent o = men[i];
                if (!ManLockable(o) || !director.Shows(o)) continue;
                // Cheap reject before the box tests: the chest node must be ahead on the ray, no
                // farther than the shorter of the current limit and ManReach plus 2, and within
                // 2.2 units of the ray (2.2 squared is 4.84).
                Vector3 to = o.N[1].pos / U - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along < 0f || along > Mathf.Min(dist, ManReach) + 2f) continue;
                if ((to - ray.direction * along).sqrMagnitude > 4.84f) continue;
                if (!ManHit(o, ray, dist, out Transform part, out Vector3 at, out Vector3 face, out float d)) continue;
                // Each hit shortens dist, so a later man must be nearer to replace it.
                dist = d;
                n = face;
                hit = true;
                found = new HoverCand { kind = HoverLock.Man, man = o, on = part, at = at, radius = ManRadius };
            }
            return hit;
        }

        private bool MarkCiv(Ray ray, float limit, out HoverCand found, out Vector3 n, out float dist)
        {
            found = default;
            n = Vector3.zero;
            dist = limit;
            SwingBystanders crowd = SwingBystanders.Instance;
            if (crowd == null) return false;
            IReadOnlyList<SwingBystanders.Civ> civs = crowd.Civs;
            bool hit = false;
            for (int i = 0; i < civs.Count; i++)
            {
                SwingBystanders.Civ c = civs[i];
                if (!CivLockable(c) || c.state != "stand") continue;
                // Same reject and nearest-wins rules as MarkMan, tested against the passer-by's
                // rig.
                Vector3 to = c.chest / U - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along < 0f || along > Mathf.Min(dist, ManReach) + 2f) continue;
                if ((to - ray.direction * along).sqrMagnitude > 4.84f) continue;
                if (!RigHit(c.mesh != null ? c.mesh.Rig : null, ray, dist, out Transform part, out Vector3 at, out Vector3 face, out float d)) continue;
                dist = d;
                n = face;
                hit = true;
                found = new HoverCand { kind = HoverLock.Man, civ = c, on = part, at = at, radius = ManRadius };
            }
            return hit;
        }

        private bool ManHit(SwingOpponent o, Ray ray, float limit, out Transform part, out Vector3 at, out Vector3 n, out float dist)
        {
            // A man's rig comes through the director's mesh; no mesh means no hit.
            SwingEnemyMesh mesh = director != null ? director.MeshOf(o) : null;
            return RigHit(mesh != null ? mesh.Rig : null, ray, limit, out part, out at, out n, out dist);
        }

        // The nearest drawn part of a rig the ray crosses, by each part's mesh box.
        private bool RigHit(SwingProceduralRig rig, Ray ray, float limit, out Transform part, out Vector3 at, out Vector3 n, out float dist)
        {
            // Each part with an enabled renderer is slab-tested against its mesh bounds in its own
            // space. The ray is moved there with InverseTransformPoint and InverseTransformVector,
            // so t stays the world ray's distance and parts compare directly. A ray starting
            // inside a box (tMin 0) is skipped.
            part = null;
            at = Vector3.zero;
            n = Vector3.zero;
            dist = limit;
            if (rig == null) return false;
            rig.GetComponentsInChildren(false, _markParts);
            for (int i = 0; i < _markParts.Count; i++)
            {
                SwingCharacterPart piece = _markParts[i];
                if (piece == null) continue;
                MeshFilter filter = piece.GetComponent<MeshFilter>();
                Renderer rend = piece.GetComponent<Renderer>();
                if (filter == null || filter.sharedMesh == null || rend == null || !rend.enabled) continue;
                Transform pt = piece.transform;
                Bounds box = filter.sharedMesh.bounds;
                Vector3 o = pt.InverseTransformPoint(ray.origin) - box.center;
                Vector3 d = pt.InverseTransformVector(ray.direction);
                float tMin = 0f;
                float tMax = dist;
                int axis = -1;
                if (SlabN(o.x, d.x, box.extents.x, 0, ref tMin, ref tMax, ref axis)
                    && SlabN(o.y, d.y, box.extents.y, 1, ref tMin, ref tMax, ref axis)
                    && SlabN(o.z, d.z, box.extents.z, 2, ref tMin, ref tMax, ref axis)
                    && axis >= 0 && tMin > 0f && tMin < dist)
                {
                    Vector3 face = Vector3.zero;
                    // The entry face points against the ray along the axis entered last; its
                    // normal is rotated back to world space.
                    face[axis] = d[axis] > 0f ? -1f : 1f;
                    dist = tMin;
                    part = pt;
                    at = ray.origin + ray.direction * tMin;
                    n = (pt.rotation * face).normalized;
                }
            }
            _markParts.Clear();
            return part != null;
        }

        private static bool SlabN(float o, float d, float h, int ax, ref float tMin, ref float tMax, ref int axis)
        {
            // A ray parallel to the slab hits only if it starts between the two faces.
            if (Mathf.Abs(d) < 1e-09f) return o >= -h && o <= h;
            float inv = 1f / d;
            float t0 = (-h - o) * inv;
            float t1 = (h - o) * inv;
            if (t0 > t1)
            {
                float swap = t0;
                t0 = t1;
                t1 = swap;
            }
            // The latest entry across the three axes is where the ray enters the box, so its axis
            // names the face.
            if (t0 > tMin)
            {
                tMin = t0;
                axis = ax;
            }
            if (t1 < tMax) tMax = t1;
            return tMin <= tMax;
        }

        // The face a vehicle pick lies on, from two neighbouring picks; else a floor or a wall facing him.
        private Vector3 PickFace(Ray ray, Vector3 at, object key)
        {
            // The probe offset shrinks with distance and is kept between 0.0001 and 0.05; at 10
            // units it is 0.012. Two probes nudged right and up must hit the same grab key, and
            // their cross product gives the face, turned to face the ray.
            float dist = Vector3.Distance(ray.origin, at);
            float step = Mathf.Clamp(0.12f / Mathf.Max(dist, 0.5f), 0.0001f, 0.05f);
            Vector3 right = view.transform.right;
            Vector3 up = view.transform.up;
            if (SwingVehicleGrab.Pick(new Ray(ray.origin, (ray.direction + right * step).normalized), dist + 5f, out SwingVehicleGrab.Ref side, out Vector3 sideAt, false)
                && side != null && Equals(side.Key, key)
                && SwingVehicleGrab.Pick(new Ray(ray.origin, (ray.direction + up * step).normalized), dist + 5f, out SwingVehicleGrab.Ref top, out Vector3 topAt, false)
                && top != null && Equals(top.Key, key))
            {
                Vector3 face = Vector3.Cross(sideAt - at, topAt - at);
                if (face.sqrMagnitude > 1e-10f)
                {
                    face.Normalize();
                    return Vector3.Dot(face, ray.direction) > 0f ? -face : face;
                }
            }
            // Fallback: looking steeply down gives a floor; otherwise a wall facing back along his
            // flat look, or up when the look is vertical.
            if (ray.direction.y < -0.5f) return Vector3.up;
            Vector3 back = new Vector3(-ray.direction.x, 0f, -ray.direction.z);
            return back.sqrMagnitude > 1e-06f ? back.normalized : Vector3.up;
        }

        private string What()
        {
            // Names the hover lock for log lines.
            switch (HoverKind)
            {
                case HoverLock.Man:
                    if (_hRival != null) return "the rival";
                    if (_hCiv != null) return "a passer-by";
                    if (_hAnimal == null) return "a man";
                    return _hAnimal.what ?? "an animal";
                case HoverLock.Helicopter:
                    Transform heli = _hHeli != null ? _hHeli.transform : null;
                    return "helicopter '" + (heli == null ? "?" : heli.parent != null ? heli.parent.name : heli.name) + "'"
                           + (_hChopper != null ? " (the dam's)" : "");
                case HoverLock.Vehicle:
                    return "vehicle '" + (PointOn != null ? PointOn.name : "?") + "'";
                case HoverLock.Place:
                    return PointOn != null ? "a place on '" + PointOn.name + "'" : "a place";
                default:
                    return "nothing";
            }
        }

        private void HoverTake(in HoverCand c)
        {
            HoverMarked = false;
            // Person points are stored in world space and moved each frame by HoverFollow; other
            // kinds ride the candidate's transform.
            SetPoint(c.kind == HoverLock.Man ? null : c.on, c.at);
            HoverKind = c.kind;
            _hMan = c.man;
            _hCiv = c.civ;
            _hRival = c.rival;
            _hHeli = c.heli;
            _hAnimal = c.animal;
            _hoverFighter = c.fighter;
            HoverBare = false;
            // Resets jump tracking and the chopper cache, then looks above a helicopter lock for
            // the dam chopper.
            HoverSerial++;
            _hPersonSeen = false;
            _hPersonJumped = false;
            _hChopper = null;
            _hChopperCols = null;
            if (c.heli != null)
            {
                _hChopper = c.heli.GetComponentInParent<SwingStoryDamChopper>();
                if (_hChopper != null) _hChopperCols = _hChopper.GetComponentsInChildren<Collider>();
            }
            // A new lock counts as floating time and needs a fresh stick rest before a flick.
            _hoverUpAt = Time.time;
            _hoverFlickArmed = false;
        }

        private void HoverLetGo()
        {
            // Drops the lock but stays in the hover, bare.
            ClearPoint();
            HoverBare = true;
            _hoverUpAt = Time.time;
        }

        private void HoverEnter(bool flying)
        {
            // Resets the per-hover hint flags, records whether FLIGHT started the hover, and owes
            // a hint for when the float begins. When flying is false, the motor floats here and
            // all web lines are released.
            _hintBareShown = false;
            _hintLockShown = false;
            _hintMarkShown = false;
            _hoverByFlight = SwingAbilityWheel.FlightEnabled;
            _exitOnNextHoverPress = false;
            HoverBare = true;
            _hoverUpAt = Time.time;
            _hintOwed = true;
            _hoverEndLogged = false;
            if (!flying && motor != null)
            {
                motor.FloatHere();
                if (_webs == null) _webs = GetComponent<SwingWebSystem>();
                if (_webs != null) _webs.ReleaseAll();
            }
        }

        public bool FloatFromFilm()
        {
            // Same entry as HoverEnter with a fall catch first, for a film that leaves him
            // airborne; returns false only without a motor.
            if (motor == null) return false;
            ClearPoint();
            HoverBare = false;
            motor.CatchFall(11f);
            _hintBareShown = false;
            _hintLockShown = false;
            _hintMarkShown = false;
            _hoverByFlight = SwingAbilityWheel.FlightEnabled;
            _exitOnNextHoverPress = false;
            HoverBare = true;
            _hoverUpAt = Time.time;
            _hoverEndLogged = false;
            _hintOwed = true;
            motor.FloatHere();
            if (_webs == null) _webs = GetComponent<SwingWebSystem>();
            if (_webs != null) _webs.ReleaseAll();
            Debug.Log("[SWING] hover · entered bare (a film let him go in the air, " + SwingAbilityWheel.SelectedName + ")");
            return true;
        }

        private void HoverEnd(string why)
        {
            // Acts only while bare or holding a point, so a repeated call logs once.
            if (!HoverBare && !HasPoint) return;
            ClearPoint();
            HoverBare = false;
            _hintOwed = false;
            Debug.Log("[SWING] hover · dropped out (" + why + ")");
            _hoverEndLogged = true;
        }

        // The next target on the screen to that side.
        private void HoverSwitch(float side)
        {
            // Scores on-screen candidates other than the current lock that lie at least 0.01 of
            // the screen toward the chosen side: sideways distance plus twice the vertical
            // distance plus the Tier penalty. Example: a man 0.2 right and 0.05 up scores 0.3, and
            // a car 0.1 right on the same level scores 20.1.
            if (!HoverLocked || view == null) return;
            Vector3 cur = view.WorldToViewportPoint(PointWorld);
            // Passers-by are included only when one is the current lock.
            GatherHover(view.transform.position, true, _hCiv != null);
            _candScore.Clear();
            for (int i = 0; i < _cands.Count; i++)
            {
                HoverCand cand = _cands[i];
                float score = float.MaxValue;
                if (!IsCurrent(in cand))
                {
                    Vector3 v = view.WorldToViewportPoint(cand.at);
                    // Candidates must be fully on screen, both across and up.
                    if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f)
                    {
                        float across = (v.x - cur.x) * side;
                        if (across >= 0.01f) score = across + Mathf.Abs(v.y - cur.y) * 2f + Tier(HoverKind, cand.kind);
                    }
                }
                _candScore.Add(score);
            }
            if (!BestSeen(view.transform.position, out HoverCand next, out _)) return;
            // A marked hover stays marked on the new target.
            if (HoverMarked) HoverMark(in next, FlickFace(in next), " (the flick, " + (side > 0f ? "right" : "left") + ")");
            else HoverTake(in next);
            HoverFlicks++;
            Debug.Log("[SWING] hover · next target (" + (side > 0f ? "right" : "left") + "): " + What());
            // A flick hides any hint.
            _hint = 0;
        }

        // The hover's target is gone: the next in its formation, else the next in his look, else bare.
        private void HoverGone()
        {
            // Tries the animal's formation first, then the best on-screen candidate by angle from
            // the crosshair, and otherwise falls back to bare.
            HoverLock was = HoverKind;
            string whatWas = What();
            bool found = false;
            bool marked = HoverMarked;
            HoverCand next = default;
            string note = "";
            if (was == HoverLock.Man && _hAnimal != null)
            {
                SwingGoreBody lead = SwingApexBeasts.FileNext(_hAnimal, transform.position, ManReach);
                if (lead != null && AnimalLock.Of(lead).Lockable)
                {
                    next = new HoverCand { kind = HoverLock.Man, animal = lead, at = AnimalLock.PointOf(lead), radius = AnimalRadius(lead) };
                    found = true;
                    note = ", the next in its formation's line";
                }
            }
            if (!found && view != null && was != HoverLock.Place)
            {
                Ray ray = CrosshairRay();
                // Vehicles are searched only when a vehicle was lost; a lost place has no
                // successor.
                GatherHover(ray.origin, was == HoverLock.Vehicle, false);
                _candScore.Clear();
                for (int i = 0; i < _cands.Count; i++)
                {
                    HoverCand cand = _cands[i];
                    float score = float.MaxValue;
                    if (!IsCurrent(in cand))
                    {
                        Vector3 v = view.WorldToViewportPoint(cand.at);
                        // Tier times 100 outweighs any angle, which is at most 180, so a candidate
                        // of the same kind beats every other kind.
                        if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f)
                            score = Vector3.Angle(ray.direction, cand.at - ray.origin) + Tier(was, cand.kind) * 100f;
                    }
                    _candScore.Add(score);
                }
                found = BestSeen(ray.origin, out next, out _);
            }
            if (found)
            {
                if (marked) HoverMark(in next, FlickFace(in next), " (the last went)");
                else HoverTake(in next);
                Debug.Log("[SWING] hover · target gone (" + whatWas + "): lock moved to " + What() + note);
                return;
            }
            // Nothing to take: he stays bare and the bare hint is offered.
            HoverLetGo();
            _hint = 0;
            HintShow(1);
            Debug.Log("[SWING] hover · target gone (" + whatWas + "): bare");
        }

        private bool HoverLockGone()
        {
            // A ridden mark whose transform was destroyed is gone.
            if (HoverMarked && _pointRides && PointOn == null) return true;
            float distSq = (PointWorld - transform.position).sqrMagnitude;
            switch (HoverKind)
            {
                case HoverLock.Man:
                    // Squared world distances: 28800 is about 170 units, 180000 about 424, and
                    // 1.215e6 about 1102.
                    if (_hoverFighter != null) return !_hoverFighter.Lockable || distSq > 28800f;
                    if (_hAnimal != null)
                        return !AnimalLock.Of(_hAnimal).Lockable || distSq > 28800f
                               || _hAnimal.Burning && SwingApexBeasts.FormationBird(_hAnimal);
                    // A jump, the person becoming unlockable, or distance ends the lock; a
                    // followed person may be much farther away.
                    if (_hPersonJumped) return true;
                    if (_hRival != null ? !RivalLockable(_hRival) : !PersonLockable(_hMan, _hCiv)) return true;
                    return distSq > (PersonFollowed ? 1.215e+06f : 28800f);
                case HoverLock.Helicopter:
                    return !HeliLockable(_hHeli) || distSq > 180000f;
                case HoverLock.Vehicle:
                    // A vehicle is gone when its transform is destroyed or inactive, too far, or a
                    // jet no longer holdable.
                    return PointOn == null || !PointOn.gameObject.activeInHierarchy || distSq > 1.215e+06f || JetGone(PointOn);
                case HoverLock.Place:
                    return _pointRides && (PointOn == null || !PointOn.gameObject.activeInHierarchy) || distSq > 1.215e+06f;
                default:
                    return false;
            }
        }

        private static bool JetGone(Transform on)
        {
            // Only a jet that is no longer holdable counts; a transform without SwingAircraft
            // gives false.
            SwingAircraft jet = on.GetComponent<SwingAircraft>();
            return jet != null && !jet.Holdable;
        }

        // Keeps a locked person's point on him; a person who jumps far in one frame (respawned, moved) loses the lock.
        private void HoverFollow()
        {
            // Fighter and animal locks only refresh the point; people also check for a jump.
            if (!HoverLocked || HoverKind != HoverLock.Man) return;
            if (_hoverFighter != null)
            {
                if (_hoverFighter.Lockable) _pointWorld = _hoverFighter.LockPoint;
                return;
            }
            if (_hRival != null)
            {
                if (RivalLockable(_hRival)) _pointWorld = _hRival.LockPos / U;
            }
            else if (_hCiv != null)
            {
                if (CivLockable(_hCiv)) _pointWorld = CivPoint(_hCiv);
            }
            else if (_hAnimal != null)
            {
                // Animals reset _hPersonSeen, so a later person lock starts fresh.
                if (!_hAnimal.Dead && !_hAnimal.Gone) _pointWorld = AnimalLock.PointOf(_hAnimal);
                _hPersonSeen = false;
                return;
            }
            else if (_hMan != null && ManLockable(_hMan))
            {
                _pointWorld = ManPoint(_hMan);
            }
            Vector3 at = PointWorld;
            // Example: a point moving 9 units in one frame exceeds PersonJump 8 and sets the jump.
            if (_hPersonSeen && (at - _hPersonAt).sqrMagnitude > PersonJump * PersonJump) _hPersonJumped = true;
            _hPersonAt = at;
            _hPersonSeen = true;
        }

        private void HoverTick()
        {
            // A gone lock is replaced first; if that left him bare there is nothing more to do.
            if (!HoverLocked) return;
            if (HoverLockGone())
            {
                HoverGone();
                if (!HoverLocked) return;
            }
            // Menus and the wheel block flicks and disarm the stick.
            if (SwingAbilityWheel.Open || input != null && (input.MenuOpen || input.SettingsOpen || input.CharacterStudioActive))
            {
                _hoverFlickArmed = false;
                return;
            }
            // A flick key switches at once; the stick must rest under 0.3 and then pass 0.75.
            int key = input ? input.FlickKey : 0;
            if (key != 0 && motor != null && motor.Floating)
            {
                HoverSwitch(key);
                return;
            }
            float x = input ? input.RightStickRaw.x : 0f;
            if (Mathf.Abs(x) < 0.3f)
            {
                _hoverFlickArmed = true;
                return;
            }
            if (_hoverFlickArmed && Mathf.Abs(x) > 0.75f && motor != null && motor.Floating)
            {
                _hoverFlickArmed = false;
                HoverSwitch(Mathf.Sign(x));
            }
        }

        private void HoverSettle()
        {
            // Floating keeps _hoverUpAt fresh; 0.6 s without float ends the hover.
            bool floating = motor != null && motor.Floating;
            if (floating) _hoverUpAt = Time.time;
            else if ((HoverBare || HoverLocked) && Time.time - _hoverUpAt > 0.6f) HoverEnd("the motor let the float go");
            if (floating && _hintOwed && (HoverBare || HoverLocked))
            {
                _hintOwed = false;
                // The owed hint is the mark hint (3) when marked with FLIGHT, else the lock hint
                // (2) or the bare hint (1).
                HintShow(HoverMarked && SwingAbilityWheel.FlightEnabled ? 3 : HoverLocked ? 2 : 1);
            }
            bool inHover = InHover;
            // Nothing to do outside the hover unless it just ended or FLIGHT is still owed.
            if (!inHover && !_wasInHover && !_flightOwed) return;
            string hand = SwingAbilityWheel.SelectedName;
            bool power = hand == "ELECTRIC" || hand == "FIRE";
            if (inHover)
            {
                // Choosing FLIGHT during the hover makes it a FLIGHT hover for the exit.
                if (hand == "FLIGHT") _hoverByFlight = true;
                string set = hand.Length > 0 ? hand : "NONE";
                if (!_hoverSetSeen)
                {
                    _hoverSetSeen = true;
                    _hoverSetWas = set;
                }
                else if (set != _hoverSetWas)
                {
                    Debug.Log("[SWING] hover · " + set + " taken in the hover");
                    _hint = 0;
                    _hoverSetWas = set;
                }
            }
            else if (_wasInHover)
            {
                if (!_hoverEndLogged) Debug.Log("[SWING] hover · dropped out (put down, or let go elsewhere)");
                // On exit, a FLIGHT hover puts FLIGHT back when FlightOwed agrees; with the wheel
                // open, the return waits for it to close.
                bool byFlight = _hoverByFlight;
                _hoverByFlight = false;
                if (byFlight && FlightOwed(hand, power)) FlightBack("");
                else if (!byFlight && hand != "FLIGHT")
                    Debug.Log("[SWING] hover · out of a hover begun without FLIGHT: " + (hand.Length > 0 ? hand : "no set") + " stays in hand, he falls as he would");
                if (SwingAbilityWheel.Open && byFlight) _flightOwed = true;
                _hoverSetWas = null;
                _hoverSetSeen = false;
                _hint = 0;
                _hoverEndLogged = false;
            }
            _wasInHover = inHover;
            if (_flightOwed && !SwingAbilityWheel.Open)
            {
                _flightOwed = false;
                hand = SwingAbilityWheel.SelectedName;
                // The deferred return happens only if he is still out of the hover and aloft.
                if (!InHover && FlightOwed(hand, hand == "ELECTRIC" || hand == "FIRE") && motor != null && motor.Aloft)
                    FlightBack(" (the wheel was open when the hover ended)");
            }
        }

        private bool FlightOwed(string hand, bool power)
        {
            // Powers always get FLIGHT back; other sets only while aloft and not on a world line.
            if (hand == "FLIGHT") return false;
            if (power) return true;
            if (_webs == null) _webs = GetComponent<SwingWebSystem>();
            return motor != null && motor.Aloft && (_webs == null || !_webs.OnWorldLine);
        }

        private void FlightBack(string note)
        {
            // FLIGHT is reselected unless the story locks the wheel without it.
            if (!SwingAbilityWheel.StoryLocked || SwingAbilityWheel.StoryHas("FLIGHT"))
            {
                SwingAbilityWheel.Reselect("FLIGHT");
                Debug.Log("[SWING] hover · FLIGHT put back" + note);
                return;
            }
            Debug.Log("[SWING] hover · FLIGHT not his: " + SwingAbilityWheel.SelectedName + " left in hand");
        }

        // The sets he could take in the hover, named for the hint.
        private static string HintSets()
        {
            // Joins up to three set names for the hint, moving later ones forward when earlier
            // ones are missing. Example: no guns but webs and electric gives "WEBS OR ELECTRIC";
            // all of guns, webs, electric and fire gives "GUNS, WEBS OR POWERS".
            string hand = SwingAbilityWheel.SelectedName;
            bool electric = Offered("ELECTRIC", hand);
            bool fire = Offered("FIRE", hand);
            string first = Offered("GUNNER", hand) ? "GUNS" : null;
            string second = Offered("SWING", hand) ? "WEBS" : null;
            string third = electric && fire ? "POWERS" : electric ? "ELECTRIC" : fire ? "FIRE" : null;
            if (first == null)
            {
                first = second;
                second = null;
            }
            if (first == null)
            {
                first = third;
                third = null;
            }
            if (second == null)
            {
                second = third;
                third = null;
            }
            if (first == null) return null;
            if (second == null) return first;
            if (third != null) return first + ", " + second + " OR " + third;
            return first + " OR " + second;
        }

        /// <summary>
        /// A set is offered if it is not the one in hand and the story allows it.
        /// </summary>
        private static bool Offered(string name, string hand)
            => name != hand && (!SwingAbilityWheel.StoryLocked || SwingAbilityWheel.StoryHas(name));

        // 1 bare, 2 locked, 3 marked, 4 let go. Each is shown once per hover and a few times per save.
        private void HintShow(int which)
        {
            // The let-go hint only replaces a lock or mark hint that is already up.
            if (which == 4)
            {
                if (_hint != 2 && _hint != 3) return;
                _hintText = "{LSC|SHIFT} · EXIT HOVER";
                _hint = which;
                _hintAt = Time.unscaledTime;
                return;
            }
            // Each kind is marked shown before the checks below, so a refused hint is not retried
            // in the same hover.
            bool shown = which == 1 ? _hintBareShown : which == 3 ? _hintMarkShown : _hintLockShown;
            if (shown) return;
            if (which == 1) _hintBareShown = true;
            else if (which == 3) _hintMarkShown = true;
            else _hintLockShown = true;
            bool flight = SwingAbilityWheel.FlightEnabled;
            // The mark hint needs FLIGHT.
            if (which == 3 && !flight) return;
            string key = which == 3 ? HintMarkKey : which == 1 ? (flight ? HintDropKey : HintAnyKey) : HintLockKey;
            // Counts are kept per save: the key gains the live save number, and after three
            // showings that save sees this hint no more.
            string countKey = key + "." + PlayerPrefs.GetInt("swing.save.live", 0).ToString();
            int times = PlayerPrefs.GetInt(countKey, 0);
            if (times >= HintTimes) return;
            PlayerPrefs.SetInt(countKey, times + 1);
            string sets = _hintSets = HintSets();
            if (which == 3)
            {
                _hintText = "{RT} + {A} · GO THERE   ·   {RS} · NEXT TARGET   ·   {LSC} · LET GO||LEFT CLICK + SPACE · GO THERE   ·   COMMA / PERIOD · NEXT TARGET   ·   SHIFT · LET GO";
            }
            else if (which == 2)
            {
                string hold = SwingAbilityWheel.FlightEnabled && sets != null ? "   ·   HOLD {LB} · " + sets : "";
                _hintText = "{RS} · NEXT TARGET   ·   {LSC} · LET GO" + hold + "||COMMA / PERIOD · NEXT TARGET   ·   SHIFT · LET GO" + hold;
            }
            else
            {
                _hintText = "{LSC|SHIFT}" + (flight ? " · DROP A TARGET" : " · LOCK A TARGET") + (sets != null ? "   ·   HOLD {LB} · " + sets : "");
            }
            _hint = which;
            _hintAt = Time.unscaledTime;
        }

        public int HoverHintAsks(SwingAsk[] into)
        {
            // Needs room for four asks, the most any branch writes, and runs only while HoverHint
            // still shows a hint.
            if (HoverHint(out _) == null || into == null || into.Length < 4) return 0;
            if (_hint == 4)
            {
                into[0] = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "EXIT HOVER");
                return 1;
            }
            int n = 0;
            string sets = _hintSets;
            if (_hint == 3)
            {
                into[n++] = SwingAsk.Together(SwingBtn.RT, SwingBtn.A, "LEFT CLICK", "SPACE", "GO THERE");
                // Pad players get a stick tilt both ways; keyboard players get the comma and
                // period keys.
                if (SwingPrompt.Pad)
                {
                    SwingAsk tilt = SwingAsk.Tilt(SwingBtn.RS, Vector2.right, "MOUSE", "NEXT TARGET");
                    tilt.dir2 = Vector2.left;
                    into[n++] = tilt;
                }
                else
                {
                    into[n++] = SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, ",", ".", "NEXT TARGET", SwingGesture.Press);
                }
                into[n++] = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "LET GO");
                if (sets != null && SwingAbilityWheel.FlightEnabled) into[n++] = SwingAsk.Hold(SwingBtn.LB, "TAB", sets, -1f);
                return n;
            }
            if (_hint == 2)
            {
                if (SwingPrompt.Pad)
                {
                    SwingAsk tilt = SwingAsk.Tilt(SwingBtn.RS, Vector2.right, "MOUSE", "NEXT TARGET");
                    tilt.dir2 = Vector2.left;
                    into[n++] = tilt;
                }
                else
                {
                    into[n++] = SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, ",", ".", "NEXT TARGET", SwingGesture.Press);
                }
                into[n++] = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "LET GO");
            }
            else
            {
                into[n++] = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", SwingAbilityWheel.FlightEnabled ? "DROP A TARGET" : "LOCK A TARGET");
            }
            // With FLIGHT, holding the trigger for speed is listed too.
            if (SwingAbilityWheel.FlightEnabled) into[n++] = SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FASTER", -1f);
            if (sets != null && (_hint == 1 || SwingAbilityWheel.FlightEnabled)) into[n++] = SwingAsk.Hold(SwingBtn.LB, "TAB", sets, -1f);
            return n;
        }

        public string HoverHint(out float alpha)
        {
            alpha = 0f;
            // A hint that no longer fits the hover state, a mark hint during a zoom, or one older
            // than HintReads is cleared.
            if (_hint == 0 || !InHover) return null;
            if (_hint == 2 && !HoverLocked || (_hint == 1 || _hint == 4) && !HoverBare
                || _hint == 3 && (!HoverMarked || !SwingAbilityWheel.FlightEnabled))
            {
                _hint = 0;
                return null;
            }
            if (_hint == 3 && motor != null && motor.Zooming)
            {
                _hint = 0;
                return null;
            }
            float age = Time.unscaledTime - _hintAt;
            if (age > HintReads)
            {
                _hint = 0;
                return null;
            }
            // Fades in over 0.25 s and out over the last 0.6 s: at 3 s alpha is 1, and at 6.7 s it
            // is 0.5.
            alpha = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((HintReads - age) / 0.6f);
            return _hintText;
        }

        private int FloatBreakHeld()
        {
            // Bits for web combo, punch and kick. LockStep ends the float on a newly pressed one
            // unless the set fights from the hover.
            if (input == null || input.MenuOpen || input.SettingsOpen || input.CharacterStudioActive) return 0;
            int held = 0;
            if (input.WebComboHeld) held |= 16;
            if (input.PunchHeld) held |= 32;
            if (input.KickHeld) held |= 64;
            return held;
        }

        /// <summary>
        /// Electric, fire and gunner sets fight from the hover, so their buttons do not end the
        /// float.
        /// </summary>
        private static bool FightsFromHover => SwingAbilityWheel.ElectricEnabled || SwingAbilityWheel.FireEnabled || SwingAbilityWheel.GunnerEnabled;

        // The moving vehicle nearest the crosshair (within a few degrees) that he can see.
        private bool AssistMover(Ray ray, out Transform on, out Vector3 at)
        {
            // Starts with AssistDeg as the best miss, so only movers closer than that to the
            // crosshair qualify; each Consider tightens it.
            on = null;
            at = Vector3.zero;
            float bestMiss = AssistDeg;
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
                for (int i = 0; i < cars.Count; i++)
                {
                    SwingTraffic.Car car = cars[i];
                    if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy) continue;
                    float top = car.kind.top / U;
                    Consider(ray, car.root, top * 0.5f, Mathf.Max(car.kind.w, car.kind.l) * 0.5f / U, top, ref bestMiss, ref on, ref at);
                }
            }
            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                SwingVan van = vans[i];
                if (van == null || !van.initialized || van.root == null || !van.root.gameObject.activeSelf) continue;
                // Vans with a car kind use their box sizes; others use fixed values.
                if (van.carKind.HasValue)
                    Consider(ray, van.root, van.BoxTop * 0.5f / U, Mathf.Max(van.BoxHalfW, van.BoxHalfL) / U, van.BoxTop / U, ref bestMiss, ref on, ref at);
                else
                    Consider(ray, van.root, 1.2869822f, 3.1804733f, 2.8698223f, ref bestMiss, ref on, ref at);
            }
            IReadOnlyList<SwingCopCars.Cruiser> cruisers = SwingCopCars.AllCruisers;
            for (int i = 0; cruisers != null && i < cruisers.Count; i++)
            {
                SwingCopCars.Cruiser cruiser = cruisers[i];
                if (cruiser == null || cruiser.root == null || !cruiser.root.gameObject.activeSelf) continue;
                float top = 1.8224851f;
                Consider(ray, cruiser.root, top * 0.5f, Mathf.Max(18.144001f, 44.8f) * 0.5f / U, top, ref bestMiss, ref on, ref at);
            }
            List<SwingAircraft> jets = SwingAircraft.All;
            for (int i = 0; i < jets.Count; i++)
            {
                SwingAircraft jet = jets[i];
                if (jet == null || !jet.Holdable) continue;
                Bounds box = jet.HoldBox;
                // Jets are aimed at their hold box's centre height, and the point returned is its
                // top.
                Consider(ray, jet.transform, box.center.y, Mathf.Max(jet.rig.length, jet.rig.span) * 0.5f, box.max.y, ref bestMiss, ref on, ref at);
            }
            SwingBoats.Afloat(_boatRoots, _boatSizes);
            for (int i = 0; i < _boatRoots.Count; i++)
                Consider(ray, _boatRoots[i], _boatSizes[i].y * 0.5f, _boatSizes[i].x * 0.5f, _boatSizes[i].y, ref bestMiss, ref on, ref at);
            // Stored for CrosshairPoint, which reads it right after.
            _assistMiss = bestMiss;
            return on != null;
        }

        private void Consider(Ray ray, Transform root, float midY, float radius, float topY, ref float bestMiss, ref Transform on, ref Vector3 at)
        {
            // Aims at the vehicle's middle height but returns its top point.
            Vector3 to = root.position + root.up * midY - ray.origin;
            float dist = to.magnitude;
            if (dist < 1f || dist > PointRange) return;
            float miss = Vector3.Angle(ray.direction, to) - Mathf.Atan2(radius, dist) * Mathf.Rad2Deg;
            // Only a better miss is worth the line-of-sight cast.
            if (miss >= bestMiss) return;
            int n = Physics.RaycastNonAlloc(new Ray(ray.origin, to / dist), _pointHits, Mathf.Max(0f, dist - radius), NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Transform ct = _pointHits[i].collider != null ? _pointHits[i].collider.transform : null;
                // Any hit that is neither himself nor the vehicle blocks it.
                if (ct != null && !ct.IsChildOf(transform) && !ct.IsChildOf(root)) return;
            }
            bestMiss = miss;
            on = root;
            at = root.position + root.up * topY;
        }

        private void RetargetPoint(bool orAir)
        {
            // Sets a flight point with no lock kind: the crosshair point, or nothing at all.
            if (view == null)
            {
                ClearPoint();
                return;
            }
            Ray ray = CrosshairRay();
            if (!CrosshairPoint(ray, orAir, out Vector3 at, out Transform on, out _, out _))
            {
                ClearPoint();
                return;
            }
            SetPoint(on, at);
            HoverKind = HoverLock.None;
            _hMan = null;
            _hCiv = null;
            _hRival = null;
            _hHeli = null;
            _hChopper = null;
            _hChopperCols = null;
            _hAnimal = null;
            _hoverFighter = null;
        }

        // What the crosshair is on: a vehicle, the world, a boat, a moving vehicle near the crosshair, the ground, or
        // (on request) a point in the air.
        private bool CrosshairPoint(Ray ray, bool orAir, out Vector3 at, out Transform on, out bool vehicle, out float miss)
        {
            // Each source shortens limit, so the nearest of a grab, a physics hit or a boat wins.
            // A moving vehicle near the crosshair then replaces the result unless that result is
            // already on a vehicle.
            float limit = PointRange;
            on = null;
            at = Vector3.zero;
            bool hit = false;
            bool onVehicle = false;
            vehicle = false;
            miss = 0f;
            if (SwingVehicleGrab.Pick(ray, limit, out SwingVehicleGrab.Ref grab, out Vector3 grabAt, false) && grab != null && grab.Valid)
            {
                limit = Vector3.Distance(ray.origin, grabAt);
                at = grabAt;
                on = grab.Root;
                hit = true;
                onVehicle = true;
                // Lamps count as a grab hit but not as a vehicle.
                vehicle = !grab.IsLamp;
            }
            int n = Physics.RaycastNonAlloc(ray, _pointHits, limit, NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _pointHits[i];
                if (h.collider == null || h.distance >= limit || h.collider.transform.IsChildOf(transform)) continue;
                limit = h.distance;
                at = h.point;
                hit = true;
                Rigidbody body = h.collider.attachedRigidbody;
                on = body != null ? body.transform : h.collider.transform;
                // A physics hit counts as a vehicle only on a boat.
                onVehicle = SwingBoats.BoatAt(h.collider, out _, out _);
                vehicle = onVehicle;
            }
            if (SwingBoats.RayBoat(ray, limit, out Transform boat, out Vector3 boatAt, out float boatDist) && boatDist < limit)
            {
                limit = boatDist;
                at = boatAt;
                on = boat;
                hit = true;
                onVehicle = true;
                vehicle = true;
            }
            if (!onVehicle && AssistMover(ray, out Transform mover, out Vector3 moverAt))
            {
                at = moverAt;
                on = mover;
                hit = true;
                vehicle = true;
                // The assist's miss, floored at zero, tells HoverPick how far off it was.
                miss = Mathf.Max(0f, _assistMiss);
            }
            if (!hit && ray.direction.y < -0.02f)
            {
                float t = (-2.0710058f - ray.origin.y) / ray.direction.y;
                if (t > 0f && t < PointRange)
                {
                    at = ray.origin + ray.direction * t;
                    hit = true;
                    on = null;
                }
            }
            if (!hit && orAir)
            {
                // A requested air point lies 40 units along the ray.
                at = ray.origin + ray.direction * 40f;
                hit = true;
                on = null;
            }
            return hit;
        }

        private void SetPoint(Transform on, Vector3 at)
        {
            // Starting a point clears every ground target, so the new point starts without a
            // ground lock.
            HasPoint = true;
            PointOn = on;
            _pointRides = on != null;
            if (on != null) _pointLocal = on.InverseTransformPoint(at);
            else _pointWorld = at;
            // The frame starts at the body's heading; velocity and its history are reset.
            _pointYaw = on != null ? on.eulerAngles.y : 0f;
            _pointFrame = Quaternion.Euler(0f, _pointYaw, 0f);
            _pointVel = Vector3.zero;
            _pointLastSet = false;
            _pointAt = Time.time;
            _pointFlown = motor != null && motor.Flying;
            Target = null;
            CivilianTarget = null;
            RivalTarget = null;
            BoardTarget = null;
            ThingTarget = null;
        }

        private void TrackPoint()
        {
            // A ridden point whose transform was destroyed is dropped.
            if (_pointRides && PointOn == null)
            {
                ClearPoint();
                return;
            }
            float dt = Time.deltaTime;
            Vector3 now = PointWorld;
            if (_pointLastSet && dt > 1e-05f)
            {
                // Per-frame velocity, ignored above 250 units per second (62500 is its square) as
                // a jump, then blended in at a rate of 6 per second; at 60 fps that is about a
                // tenth of the gap each frame.
                Vector3 vel = (now - _pointLast) / dt;
                if (vel.sqrMagnitude > 62500f) vel = _pointVel;
                _pointVel = Vector3.Lerp(_pointVel, vel, 1f - Mathf.Exp(-6f * dt));
            }
            _pointLast = now;
            _pointLastSet = true;
            if (PointOn != null)
            {
                // The heading follows more slowly, at a rate of 3 per second.
                _pointYaw = Mathf.LerpAngle(_pointYaw, PointOn.eulerAngles.y, 1f - Mathf.Exp(-3f * dt));
                _pointFrame = Quaternion.Euler(0f, _pointYaw, 0f);
            }
            // Beyond about 1173 units from him the point is dropped.
            if ((now - transform.position).sqrMagnitude > 1.377e+06f)
            {
                ClearPoint();
                return;
            }
            if (motor != null && motor.Flying) _pointFlown = true;
            // A point that has been flown to is cleared once he is grounded and not flying, after
            // at least 0.4 s since it was set.
            if (_pointFlown && motor != null && !motor.Flying && motor.Grounded && Time.time - _pointAt > 0.4f) ClearPoint();
        }

        // ----------------------------------- targeting

        public SwingOpponent Target { get; private set; }
        /// <summary>
        /// The pick paths set one of these five and clear the others.
        /// </summary>
        public SwingBystanders.Civ CivilianTarget { get; private set; }
        public SwingRival RivalTarget { get; private set; }
        public SwingRangeTarget BoardTarget { get; private set; }
        public IThing ThingTarget { get; private set; }

        /// <summary>
        /// A hover or flight point counts as a target too.
        /// </summary>
        public bool HasTarget
            => Target != null || CivilianTarget != null || RivalTarget != null || BoardTarget != null || ThingTarget != null || HasPoint;

        /// <summary>
        /// Targeting held this frame; forced on while a point exists.
        /// </summary>
        public bool Held { get; private set; }
        /// <summary>
        /// Look input strength, clamped 0 to 1 in LockStep; it softens steering and clears
        /// HeldAfter.
        /// </summary>
        public float LookInputMag { get; set; }

        private void Awake()
        {
            // Unity's null check also catches destroyed references, so a lost component is fetched
            // again.
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!input) input = GetComponent<SwingInput>();
            if (!view) view = Camera.main;
        }

        private void Resolve()
        {
            // The scene searches run only while a reference is missing.
            if (!director) director = FindFirstObjectByType<SwingOpponentDirector>();
            if (!cameraRig) cameraRig = FindFirstObjectByType<SwingCameraRig>();
            if (!view) view = Camera.main;
        }

        private static Vector3? ChestOf(SwingOpponent o)
        {
            // Chest node in model units, or nothing for a disabled man.
            if (o == null || o.populationDisabled) return null;
            return o.N[1].pos;
        }

        /// <summary>
        /// The chest in model units while any target exists, or nothing.
        /// </summary>
        public Vector3? TargetChestSource => HasTarget ? CurrentChest() : null;

        // The locked target's centre in model units: the drawn chest where there is one, else just below the chest node.
        private Vector3? CurrentChest()
        {
            // A point is turned back into model units so callers can treat it like a chest.
            // Otherwise the first set field decides: man, passer-by, rival, board, then thing.
            if (HasPoint) return PointWorld * U;
            Vector3? chest = null;
            SwingProceduralRig rig = null;
            if (Target != null)
            {
                chest = ChestOf(Target);
                rig = director != null ? director.MeshOf(Target)?.Rig : null;
            }
            else if (CivilianTarget != null && CivilianTarget.routeActive && CivilianTarget.root && CivilianTarget.root.gameObject.activeInHierarchy)
            {
                chest = CivilianTarget.chest;
                rig = CivilianTarget.mesh?.Rig;
            }
            else if (RivalTarget != null)
            {
                chest = RivalTarget.LockPos;
                rig = RivalTarget.InGiantForm ? null : RivalTarget.GetComponentInChildren<SwingProceduralRig>();
            }
            else if (BoardTarget != null)
            {
                return BoardTarget.Centre * U;
            }
            else if (ThingTarget != null)
            {
                if (!ThingTarget.Lockable) return null;
                return ThingTarget.LockPoint * U;
            }
            if (!chest.HasValue) return null;
            Vector3? drawn = DrawnChest(rig);
            // Boards and things return their own centres; people prefer the drawn chest, else the
            // node lowered by CentreMassDrop.
            return drawn ?? chest.Value + Vector3.down * CentreMassDrop;
        }

        private void DropGoneChests()
        {
            // Destroyed rigs compare equal to null, so they are collected first and removed after
            // the loop, since a dictionary cannot change while it is iterated.
            _goneChests.Clear();
            foreach (KeyValuePair<SwingProceduralRig, Renderer> pair in _chestOf)
                if (pair.Key == null) _goneChests.Add(pair.Key);
            for (int i = 0; i < _goneChests.Count; i++) _chestOf.Remove(_goneChests[i]);
            _goneChests.Clear();
        }

        // The centre of the rig's biggest chest part, as drawn, in model units.
        private Vector3? DrawnChest(SwingProceduralRig rig)
        {
            if (rig == null) return null;
            // Searches when the rig is not cached or its renderer is gone, inactive parts
            // included, and keeps the renderer with the largest bounds.
            if (!_chestOf.TryGetValue(rig, out Renderer chest) || chest == null)
            {
                chest = null;
                float biggest = 0f;
                foreach (SwingCharacterPart part in rig.GetComponentsInChildren<SwingCharacterPart>(true))
                {
                    if (part.region != SwingCharacterRegion.Chest) continue;
                    Renderer rend = part.GetComponent<Renderer>();
                    if (rend == null) continue;
                    float size = rend.bounds.size.sqrMagnitude;
                    if (size > biggest)
                    {
                        biggest = size;
                        chest = rend;
                    }
                }
                // At 64 entries, destroyed rigs are pruned before a new one is added.
                if (_chestOf.Count >= 64 && !_chestOf.ContainsKey(rig)) DropGoneChests();
                _chestOf[rig] = chest;
            }
            // A hidden or inactive chest yields nothing, so callers fall back to the node.
            if (chest == null || !chest.enabled || !chest.gameObject.activeInHierarchy) return null;
            return chest.bounds.center * U;
        }

        private Vector3 PlayerSource => transform.position * U;

        private bool StillValid(SwingOpponent o)
        {
            // Valid while enabled, allowed (crime men are kept with enemies off), and within
            // LockDrop horizontally.
            if (o == null || o.populationDisabled) return false;
            if (director != null && !director.enemiesEnabled && !o.crimeMan) return false;
            Vector3? chest = ChestOf(o);
            if (!chest.HasValue) return false;
            Vector3 p = PlayerSource;
            float dx = chest.Value.x - p.x;
            float dz = chest.Value.z - p.z;
            return Mathf.Sqrt(dx * dx + dz * dz) < LockDrop;
        }

        private bool StillValidCurrent()
        {
            // Checks in order: disabled men, unlockable things, burning formation birds, anything
            // carried, board state and sight, death or defeat, then distance.
            if (Target != null && director != null && !director.enemiesEnabled && !Target.crimeMan) return false;
            if (ThingTarget != null && !ThingTarget.Lockable) return false;
            var animal = ThingTarget as AnimalLock;
            if (animal != null && animal.body != null && animal.body.Burning && SwingApexBeasts.FormationBird(animal.body)) return false;
            var actor = ThingTarget as SwingActor;
            if (Target != null && Target.carried || CivilianTarget != null && CivilianTarget.carried
                || (object)actor != null && SwingCarry.OnHim(actor)) return false;
            if (BoardTarget != null)
            {
                if (!BoardTarget.Up || BoardTarget.Hit) return false;
                // LockStep calls this once a frame, so the counter adds up the seconds out of
                // sight.
                _boardHidden = InSight(BoardTarget) ? 0f : _boardHidden + Time.deltaTime;
                if (_boardHidden > 0.35f) return false;
                Vector3 to = BoardTarget.Centre * U - PlayerSource;
                return new Vector2(to.x, to.z).magnitude < BoardDrop;
            }
            if (Target != null && Target.Dead) return false;
            if (CivilianTarget != null && CivilianTarget.isDead) return false;
            if (RivalTarget != null && RivalTarget.Defeated) return false;
            Vector3? chest = CurrentChest();
            if (!chest.HasValue) return false;
            Vector3 d = chest.Value - PlayerSource;
            // The apex fighter and the fighting eagle are kept by full 3D distance, about 811
            // model units; others by horizontal LockDrop.
            if (ThingTarget is SwingStoryApex || AnimalTarget != null && AnimalTarget == SwingStoryApex.FightingEagle)
                return d.sqrMagnitude < 658045.44f;
            return new Vector2(d.x, d.z).magnitude < LockDrop;
        }

        // A story hands him this man as his lock, as if he had pressed targeting on him; nothing in the air outranks it.
        public bool StoryLock(SwingOpponent o)
        {
            // Refused while any hover or point holds. On success the input latch is turned on and
            // _pressPrev set true, so the latch does not read as a fresh press next frame.
            if (o == null || o.Dead || o.populationDisabled || o.corpseRemoved) return false;
            if (HasPoint || HoverBare || HoverLocked) return false; // the air outranks the ground
            if (!input) input = GetComponent<SwingInput>();
            if (!input || !StillValid(o)) return false;
            input.SetFightLatch(true);
            _pressPrev = true; Held = true;
            _lockWhy = "the story's lock";
            Target = o;
            CivilianTarget = null;
            RivalTarget = null;
            BoardTarget = null;
            ThingTarget = null;
            return true;
        }

        // With the sniper up the button is the rifle's zoom, so no pick is made.
        private bool SniperUp
        {
            // Cached gunner; the sniper counts only while a gun set is in hand.
            get
            {
                if (_gunner == null) _gunner = GetComponent<SwingGunner>();
                return _gunner != null && _gunner.IsSniper
                       && (SwingAbilityWheel.GunnerEnabled || SwingAbilityWheel.CarGunEnabled);
            }
        }

        // Pick the best target in his look (aim weighted over distance, the rival favoured when aimed at); with
        // threatsOnly, only armed ones within the lock-break cone. An animal in a formation hands over to its lead.
        private void Pick(bool threatsOnly = false)
        {
            // Each candidate's take runs as soon as it beats the best so far, so the fields end on
            // the best one.
            Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = null;
            if (view == null) return;
            if (SniperUp) return;

            Vector3 look = view.transform.forward;
            Vector3 p = PlayerSource;
            float bestScore = float.NegativeInfinity;
            _boardHidden = 0f;
            // Threats-only picks need the aim BreakByLookingAway keeps, so a threat picked here
            // also passes that check.
            float minAim = threatsOnly ? LockBreakCos : 0.15f;
            EachTarget(new Candidate((who, chest, take, range) =>
            {
                if (threatsOnly && !Threat(who)) return;
                Consider(chest, look, p, ref bestScore, take, range, minAim,
                    who is SwingRival ? RivalFirst : 0f);
            }));
            {
                // An animal in a formation is replaced by its lead when the lead can be locked;
                // distances are turned into world units for the formation search.
                var bodyA = ThingTarget as AnimalLock;
                if (bodyA?.body != null)
                {
                    SwingGoreBody beast = SwingApexBeasts.FileLead(bodyA.body, p / U, LockDrop / U);
                    if (beast != null && beast != bodyA.body)
                    {
                        var lock2 = AnimalLock.Of(beast);
                        if (lock2.Lockable) ThingTarget = lock2;
                    }
                }
            }
        }

        // A threat is anything but a passer-by, and an actor only when armed.
        private static bool Threat(object who)
        {
            // Passers-by are never threats, actors only when armed, and everything else always.
            if (who is SwingBystanders.Civ) return false;
            return !(who is SwingActor a) || a.Armed;
        }

        // Enumerate the targets the look could be on, each with its chest, how to take it, and its range.
        private void EachTarget(Candidate each)
        {
            // Offers, in order: men (only crime men while enemies are off), standing passers-by,
            // the rival, engageable boards, the dam fighter, registered things, actors, and
            // animals he fights. Each comes with its chest in model units, a take action that
            // clears the other fields, and its range.
            if (director != null && (director.enemiesEnabled || SwingCrime.Active))
            {
                foreach (SwingOpponent o in director.Opponents)
                {
                    if (o.populationDisabled || o.vanPassenger || o.corpseRemoved || o.Dead || o.carried) continue;
                    if (!director.enemiesEnabled && !o.crimeMan) continue;
                    each(o, ChestOf(o), () => { Target = o; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = null; }, LockRange);
                }
            }
            SwingBystanders br = SwingBystanders.Instance;
            if (br != null)
            {
                foreach (SwingBystanders.Civ c in br.Civs)
                {
                    if (!c.routeActive || !c.root || !c.root.gameObject.activeInHierarchy || c.state != "stand" || c.isDead) continue;
                    each(c, c.chest, () => { Target = null; RivalTarget = null; BoardTarget = null; ThingTarget = null; CivilianTarget = c; }, LockRange);
                }
            }
            // The rival is searched while null and offered only while active and undefeated.
            if (_pickRival == null) _pickRival = FindFirstObjectByType<SwingRival>();
            var rival = _pickRival != null && _pickRival.gameObject.activeInHierarchy ? _pickRival : null;
            if (rival && !rival.Defeated)
                each(rival, rival.LockPos, () => { Target = null; CivilianTarget = null; BoardTarget = null; ThingTarget = null; RivalTarget = rival; }, LockRange);

            foreach (SwingRangeTarget b in SwingRangeTarget.All)
                if (Lockable(b))
                    each(b, b.Centre * U, () =>
                    {
                        Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = b; ThingTarget = null;
                    }, BoardRange);

            IThing damFighter = SwingStoryApex.DamFighter;
            // The dam fighter's range is ManReach turned into model units.
            if (damFighter != null)
                each(damFighter, damFighter.LockPoint * U, () =>
                {
                    Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = damFighter;
                }, ManReach * U);

            for (int i = 0; i < Things.Count; i++)
            {
                IThing th = Things[i];
                if (th == null || !th.Lockable) continue;
                each(th, th.LockPoint * U, () => { Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = th; }, LockRange);
            }

            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                SwingActor x = SwingActor.All[i];
                if (x == null || x.Down || !x.Lockable || SwingCarry.OnHim(x)) continue;
                each(x, x.LockPoint * U, () => { Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = x; }, LockRange);
            }

            List<SwingGoreBody> livingBodies = SwingAnimals.Bodies;
            Vector3 player = PlayerSource;
            for (int i = 0; i < livingBodies.Count; i++)
            {
                SwingGoreBody b = livingBodies[i];
                if (b == null || b.Dead || b.Gone || b.Carried || !b.There) continue;
                Vector3 c = AnimalLock.PointOf(b) * U;
                // Animals are range-checked here as well, at LockRange.
                if ((c - player).sqrMagnitude <= LockRange * LockRange && AnimalLock.Against(b))
                {
                    AnimalLock al = AnimalLock.Of(b);
                    each(al, c, () => { Target = null; CivilianTarget = null; RivalTarget = null; BoardTarget = null; ThingTarget = al; }, LockRange);
                }
            }
        }

        /// <summary>
        /// The body behind an animal ThingTarget, else null.
        /// </summary>
        public SwingGoreBody AnimalTarget => (ThingTarget as AnimalLock)?.body;

        // The animal he is locked on, in the hover or by targeting held.
        public SwingGoreBody LockedAnimal
        {
            get
            {
                // A hover person lock reports its animal; otherwise only a held ground lock with
                // no point does.
                if (HoverLocked && HoverKind == HoverLock.Man) return _hAnimal;
                if (!Held || HasPoint) return null;
                return AnimalTarget;
            }
        }

        public bool OnFormation => SwingApexBeasts.InFormation(LockedAnimal);

        // The screen marks (NDC) of every animal in the locked animal's formation.
        public int FormationMarks(List<Vector2> ndc)
        {
            // Marks behind the camera are skipped, so the count can be lower than the formation's
            // size.
            ndc.Clear();
            var head = LockedAnimal;
            if (head == null || view == null || SwingApexBeasts.FormationOf(head, _formation) == 0) return 0;
            for (int i = 0; i < _formation.Count; i++)
            {
                var v = view.WorldToViewportPoint(AnimalLock.PointOf(_formation[i]));
                if (v.z <= 0f) continue;
                ndc.Add(new Vector2(v.x * 2f - 1f, v.y * 2f - 1f));
            }
            return ndc.Count;
        }

        // Engageable: a standing, unhit, unfriendly board in his sight.
        private bool Lockable(SwingRangeTarget b)
            => b != null && b.gameObject.activeInHierarchy && b.Up && !b.Hit
               && b.kind != SwingRangeTarget.Kind.Friendly && InSight(b);

        private bool InSight(SwingRangeTarget b)
        {
            // Sight is cast from 1.5 units above his feet to the board's centre, stopping just
            // short; only his own and the board's colliders may be in the way.
            Vector3 hand = base.transform.position + Vector3.up * 1.5f;
            Vector3 to = b.Centre - hand;
            float d = to.magnitude;
            if (d < 0.2f) return true;
            int n = Physics.RaycastNonAlloc(new Ray(hand, to / d), _pointHits, d - 0.05f, NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < n; h++)
            {
                Transform ct = _pointHits[h].collider != null ? _pointHits[h].collider.transform : null;
                if (ct != null && !ct.IsChildOf(transform) && !ct.IsChildOf(b.transform)) return false;
            }
            return true;
        }

        // The next target on the screen to that side of the current one.
        private void SwitchTarget(float side)
        {
            // Scores sideways distance plus twice the vertical distance, with at least 0.01 toward
            // the chosen side, on screen across and within range. Example: a target 0.15 left and
            // 0.1 down scores 0.35 on a left flick.
            Vector3? chestNow = CurrentChest();
            if (!chestNow.HasValue || view == null || SniperUp) return;
            object on = (object)Target ?? (object)RivalTarget ?? (object)BoardTarget ?? (object)CivilianTarget ?? ThingTarget;
            Vector3 cur = view.WorldToViewportPoint(chestNow.Value / U);
            Vector3 p = PlayerSource;
            Action best = null;
            float bestD = float.MaxValue;
            EachTarget(new Candidate((who, chest, take, range) =>
            {
                // Candidates are compared to the current lock by reference, which AnimalLock.Of
                // keeps stable for animals.
                if (!chest.HasValue || who == on) return;
                if ((chest.Value - p).magnitude > range) return;
                Vector3 v = view.WorldToViewportPoint(chest.Value / U);
                // Only the horizontal screen limits are checked; vertical position only adds to
                // the score.
                if (v.z <= 0f || v.x < 0f || v.x > 1f) return;
                float across = (v.x - cur.x) * side;
                if (across < 0.01f) return;
                float score = across + Mathf.Abs(v.y - cur.y) * 2f;
                if (score < bestD)
                {
                    bestD = score;
                    best = take;
                }
            }));
            if (best == null) return;
            Target = null;
            CivilianTarget = null;
            RivalTarget = null;
            BoardTarget = null;
            ThingTarget = null;
            // The winner's take runs only after all fields are cleared.
            best();
            _boardHidden = 0f;
            Switches++;
        }

        public static int Switches { get; private set; }

        private static void Consider(Vector3? cc, Vector3 look, Vector3 p, ref float bestScore, Action take, float range = LockRange, float minAim = 0.15f, float first = 0f)
        {
            // Distances in model units from an eye 6 units above his feet; under 1.5 or past range
            // is skipped. Score is 2.6 × aim plus closeness plus the rival bonus. Example: aim 0.9
            // at 100 of 304 gives 2.34 + 0.67 = 3.01, and a rival there adds 1.2 × (0.08 / 0.12) =
            // 0.8.
            if (!cc.HasValue) return;
            Vector3 c = cc.Value;
            float dx = c.x - p.x;
            float dy = c.y - (p.y + 6f);
            float dz = c.z - p.z;
            float d = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d < 1.5f || d > range) return;
            float aim = (dx * look.x + dy * look.y + dz * look.z) / d;
            if (aim < minAim) return;
            float score = aim * 2.6f + (1f - d / range) + first * Mathf.Clamp01((aim - 0.82f) / 0.12f);
            if (score <= bestScore) return;
            bestScore = score;
            take();
        }

        public Vector3 AimViewportPoint(float crosshairViewportY)
        {
            Vector2? ndc = ScreenNDC();
            // Without a target on screen it returns the crosshair; otherwise the target's NDC
            // mapped into viewport space.
            if (!ndc.HasValue) return new Vector3(0.5f, crosshairViewportY, 0f);
            return new Vector3(ndc.Value.x * 0.5f + 0.5f, ndc.Value.y * 0.5f + 0.5f, 0f);
        }

        public Vector2? ScreenNDC()
        {
            // Null when the target is behind the camera.
            Vector3? chest = CurrentChest();
            if (!chest.HasValue || view == null) return null;
            Vector3 v = view.WorldToViewportPoint(chest.Value / U);
            if (v.z <= 0f) return null;
            return new Vector2(v.x * 2f - 1f, v.y * 2f - 1f);
        }

        // Targeting held on with nobody to lock for a while: remind him how to turn it off.
        private void TargetingLeftOn()
        {
            // The reminder waits 1.5 s of unscaled time with targeting held and no man, rival,
            // animal, hover, sniper or airborne state. It is also held back during range missions,
            // driving and a hidden HUD.
            if (input == null || !input.FightHeld)
            {
                _latchedAt = -1f;
                return;
            }
            if (_latchedAt < 0f) _latchedAt = Time.unscaledTime;
            if (Time.unscaledTime - _latchedAt < 1.5f || Target != null || RivalTarget != null || AnimalTarget != null
                || InHover || SniperUp || HoverAirborne()) return;
            if (SwingRangeMission.Running || SwingDriver.Active || SwingHomeScreen.HudSuppressed) return;
            SwingHud.Prompt(SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "TURN OFF TARGETING"), SwingHud.Pri.Teach);
        }

        private void LateUpdate()
        {
            // SayLock runs after LockStep so it reads the reason LockStep left in _lockWhy.
            LockStep();
            SayLock();
        }

        private object OnNow()
        {
            // The same priority SwitchTarget and SteerLook use to choose the current lock.
            if (Target != null) return Target;
            if (RivalTarget != null) return RivalTarget;
            if (BoardTarget != null) return BoardTarget;
            if (CivilianTarget != null) return CivilianTarget;
            return ThingTarget;
        }

        // Logs each change of lock, with its reason.
        private void SayLock()
        {
            object now = OnNow();
            // No change: any reason written this frame is discarded.
            if (now == _said)
            {
                _lockWhy = null;
                return;
            }
            string cover = SwingCover.Active ? (SwingCover.Holding ? ", in cover" : ", going into cover") : "";
            if (now == null)
            {
                // A lost lock without a reason is explained from the object's state by GoneWhy.
                Debug.Log("[SWING] lock · off " + Who(_said) + ": " + (_lockWhy ?? "lost (" + GoneWhy(_said) + ")") + cover);
            }
            else
            {
                Vector3? chest = CurrentChest();
                // The distance is shown in world units.
                string dist = chest.HasValue ? ", " + ((chest.Value - PlayerSource).magnitude / U).ToString("0.0") + " m" : "";
                Debug.Log("[SWING] lock · " + (_said == null ? "on " : "moved to ") + Who(now) + dist + " ("
                          + (_lockWhy ?? "the next in his look, targeting held on") + ")" + cover);
            }
            _said = now;
            _lockWhy = null;
        }

        private string Who(object o)
        {
            if (o == null) return "nobody";
            if (o is SwingOpponent man)
            {
                // Men are named by their index in the director's list, or -1 if not found.
                int index = -1;
                if (director != null)
                {
                    IReadOnlyList<SwingOpponent> men = director.Opponents;
                    for (int i = 0; i < men.Count; i++)
                    {
                        if (men[i] == man)
                        {
                            index = i;
                            break;
                        }
                    }
                }
                return "man " + index.ToString() + (man.crimeMan ? " (a street crime's)" : "");
            }
            // Destroyed components compare equal to null, so these checks catch removed objects.
            if (o is SwingRival rival) return rival != null ? "the rival" : "the rival (gone)";
            if (o is SwingRangeTarget board)
                return board != null ? "a " + board.kind.ToString().ToLowerInvariant() + " board" : "a board (gone)";
            if (o is SwingBystanders.Civ) return "a passer-by";
            if (o is SwingActor actor) return actor != null ? actor.name : "a mission's person (gone)";
            if (o is AnimalLock animal)
            {
                if (animal.body == null) return "an animal (gone)";
                return animal.body.what ?? "an animal";
            }
            return o.GetType().Name;
        }

        private string GoneWhy()
        {
            // Explains why the current lock was lost.
            return GoneWhy(OnNow());
        }

        private string GoneWhy(object o)
        {
            // A raised sniper explains any loss first.
            if (SniperUp) return "the sniper up";
            if (o is SwingOpponent man)
            {
                if (man.Dead) return "down";
                if (man.populationDisabled || man.corpseRemoved) return "taken away";
                if (director != null && !director.enemiesEnabled && !man.crimeMan) return "the men switched off";
                return "past the lock's reach";
            }
            if (o is SwingRival rival)
            {
                if (rival == null || !rival.Defeated) return "past the lock's reach";
                return "beaten";
            }
            if (o is SwingRangeTarget board)
            {
                if (board == null) return "taken away";
                if (!board.Up) return "down";
                if (board.Hit) return "hit";
                return _boardHidden > 0.35f ? "out of his sight" : "past its reach";
            }
            if (o is SwingBystanders.Civ civ) return civ.isDead ? "down" : "out of sight or reach";
            if (o is AnimalLock animal)
            {
                if (animal.body == null || animal.body.Gone) return "taken away";
                if (animal.body.Dead) return "down";
                if (animal.body.Carried) return "on his shoulder";
                if (!animal.body.There) return "out of play";
                if (animal.body.Burning && SwingApexBeasts.FormationBird(animal.body)) return "alight";
                return "past the lock's reach";
            }
            return "not lockable now";
        }

        public bool ThreatAnimal { get; private set; }

        // Whether the ray points at the locked target closely enough for an aim at its chest.
        public bool FootAim(Ray ray, out Vector3 at)
        {
            // Needs a held ground lock. Accepts a ray inside OnNearCos whose perpendicular miss is
            // at most 1 unit, or any ray inside the tighter OnPointCos. Example: 10 degrees off
            // passes at 5 units (miss 0.87) and fails at 20 units (miss 3.5).
            at = Vector3.zero;
            if (!Held || HasPoint || InHover || SniperUp || SwingDriver.Active || SwingRide.On) return false;
            if (Target == null && CivilianTarget == null && RivalTarget == null && BoardTarget == null && ThingTarget == null) return false;
            Vector3? chest = CurrentChest();
            if (!chest.HasValue) return false;
            Vector3 point = chest.Value / U;
            Vector3 to = point - ray.origin;
            float dist = to.magnitude;
            if (dist < 0.5f) return false;
            float aim = Vector3.Dot(to / dist, ray.direction);
            if (aim < OnNearCos || aim < OnPointCos && dist * Mathf.Sqrt(Mathf.Max(0f, 1f - aim * aim)) > OnNearM) return false;
            at = point;
            return true;
        }

        // The locked target, or else the best non-person target in his look, if he can see it.
        public bool ThreatInView(out Vector3 chest, out string who)
        {
            // Refused with the sniper up or any hover. With no lock, the best candidate that is
            // neither a passer-by nor an actor, by Consider's score, is used.
            chest = Vector3.zero;
            who = null;
            ThreatAnimal = false;
            Resolve();
            if (view == null || SniperUp || HasPoint || HoverBare || HoverLocked) return false;
            object on = OnNow();
            Vector3? at = null;
            if (on != null)
            {
                at = CurrentChest();
            }
            else
            {
                Vector3 look = view.transform.forward;
                Vector3 p = PlayerSource;
                float bestScore = float.NegativeInfinity;
                object bestWho = null;
                Vector3? bestAt = null;
                EachTarget(new Candidate((w, c, take, range) =>
                {
                    if (w is SwingBystanders.Civ || w is SwingActor) return;
                    Consider(c, look, p, ref bestScore, () =>
                    {
                        bestWho = w;
                        bestAt = c;
                    }, range, 0.15f, 0f);
                }));
                on = bestWho;
                at = bestAt;
            }
            if (on == null || !at.HasValue) return false;
            chest = at.Value / U;
            who = Who(on);
            ThreatAnimal = on is AnimalLock;
            // Sight from 1.6 above his feet, stopping 0.6 short of the chest; a board's own
            // colliders do not block it.
            Vector3 eye = transform.position + Vector3.up * 1.6f;
            Vector3 to = chest - eye;
            float dist = to.magnitude;
            if (dist < 0.8f) return true;
            int n = Physics.RaycastNonAlloc(new Ray(eye, to / dist), _pointHits, dist - 0.6f, NotIgnoreRaycast, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _pointHits[i].collider;
                if (col == null || col.transform.IsChildOf(transform)) continue;
                SwingRangeTarget board = on as SwingRangeTarget;
                if ((object)board == null || board == null || !col.transform.IsChildOf(board.transform)) return false;
            }
            return true;
        }

        private void LockStep()
        {
            // Per-frame statics are reset first; SteerLook sets Steering again later this frame if
            // it steers.
            ViewHeld = false;
            bool steered = Steering;
            Steering = false;
            Resolve();
            Held = input != null && (input.FightHeld || input.CarLockHeld);
            TargetingLeftOn();
            LookInputMag = input != null ? Mathf.Clamp01(input.LookInputMag) : 0f;
            // HeldAfter ends once he moves the look or opens a menu.
            if (HeldAfter && (LookInputMag > 0.02f || input != null && (input.MenuOpen || input.SettingsOpen))) HeldAfter = false;
            _steeredLast = steered;
            bool fightDown = input != null && input.FightHeld;
            // Any change of the fight button counts, release as well as press; the branches below
            // tell them apart by fightDown.
            bool pressed = fightDown != _pressPrev && input != null && !input.MenuOpen && !input.SettingsOpen && !input.CharacterStudioActive;
            _pressPrev = fightDown;
            // A press spent on an air catch does nothing else this frame.
            if (AirCatch(pressed))
            {
                pressed = false;
                fightDown = false;
                Held = input != null && (input.FightHeld || input.CarLockHeld);
            }

            // Press handling, first match wins: the dam fighter near him on the ground, the croc
            // or a near eagle, a bare hover, a hover lock, a point, entering a hover, then a
            // ground pick.
            if (pressed && motor != null)
            {
                bool flying = motor.Flying;
                bool flight = SwingAbilityWheel.FlightEnabled;
                bool airborne = flying || HoverAirborne() || flight && motor.Aloft;
                SwingGoreBody croc = SwingSwim.Holding ? SwingCrocHall.FightingCroc : null;
                SwingGoreBody eagle = SwingStoryApex.FightingEagle;
                bool eagleNear = eagle != null && AnimalLock.Of(eagle).Lockable
                                 && (AnimalLock.PointOf(eagle) - transform.position).sqrMagnitude < ManReach * ManReach;
                IThing damFighter = SwingStoryApex.DamFighter;
                // On the ground with the dam fighter within ManReach, a press locks it and a
                // release clears it.
                if (!airborne && !InHover && !HasPoint && damFighter != null
                    && (damFighter.LockPoint - motor.transform.position).sqrMagnitude < ManReach * ManReach)
                {
                    Target = null;
                    CivilianTarget = null;
                    RivalTarget = null;
                    BoardTarget = null;
                    ThingTarget = fightDown ? damFighter : null;
                }
                else if (croc != null || eagleNear && !airborne && !InHover && !HasPoint)
                {
                    // While swimming with the croc, or on the ground near the eagle, a press locks
                    // that animal and clears any point.
                    ClearPoint();
                    Target = null;
                    CivilianTarget = null;
                    RivalTarget = null;
                    BoardTarget = null;
                    ThingTarget = fightDown ? AnimalLock.Of(croc ?? eagle) : null;
                }
                else if (HoverBare)
                {
                    // A bare press ends the hover after a let-go, marks a spot with FLIGHT, and
                    // otherwise locks a hover target; finding nothing ends the hover.
                    _hint = 0;
                    if (_exitOnNextHoverPress)
                    {
                        HoverEnd("LS after releasing target");
                        HoverDropsByLS++;
                    }
                    else if (SwingAbilityWheel.FlightEnabled)
                    {
                        if (MarkHere(false, "")) HintShow(3);
                        else
                        {
                            HoverEnd("LS on the open sky");
                            HoverDropsByLS++;
                        }
                    }
                    else if (HoverPick(out HoverCand cand))
                    {
                        HoverTake(in cand);
                        Debug.Log("[SWING] hover · locked on " + What());
                        HintShow(2);
                    }
                    else
                    {
                        HoverEnd("LS on nothing");
                        HoverDropsByLS++;
                    }
                    // The latch is cleared so a hover press does not leave targeting on.
                    input.ClearFightLatch();
                    fightDown = false;
                    _pressPrev = false;
                }
                else if (HoverLocked)
                {
                    // Letting go keeps him bare; the next press then exits.
                    HoverLetGo();
                    _exitOnNextHoverPress = true;
                    Debug.Log("[SWING] hover · let go");
                    HintShow(4);
                    input.ClearFightLatch();
                    fightDown = false;
                    _pressPrev = false;
                }
                else if (HasPoint)
                {
                    ClearPoint();
                    input.ClearFightLatch();
                    fightDown = false;
                    _pressPrev = false;
                }
                else if (airborne)
                {
                    // HoverEnter floats him and releases his lines only when he is not already
                    // flying.
                    _lockWhy = "LS in the air: the hover";
                    HoverEnter(flying);
                    input.ClearFightLatch();
                    fightDown = false;
                    _pressPrev = false;
                }
                else if (fightDown)
                {
                    // On the ground only a press picks; a release reaching this branch changes
                    // nothing.
                    _lockWhy = "LS";
                    Pick(false);
                    if (!HasTarget)
                        Debug.Log("[SWING] lock · LS: nobody to lock in his look (targeting on)" + (SwingCover.Active ? ", in cover" : ""));
                    // With FLIGHT and nobody to lock, the crosshair point becomes a flight point
                    // and the press is consumed.
                    if (!HasTarget && flight)
                    {
                        RetargetPoint(false);
                        if (HasPoint)
                        {
                            input.ClearFightLatch();
                            fightDown = false;
                            _pressPrev = false;
                        }
                    }
                }
            }
            // Held is read again because the branches above may have cleared the latch.
            if (pressed) Held = input != null && (input.FightHeld || input.CarLockHeld);

            int breaks = FloatBreakHeld();
            // Only buttons newly pressed this frame count.
            int newBreaks = breaks & ~_breakPrev;
            _breakPrev = breaks;
            if (newBreaks != 0 && (HasPoint || HoverBare) && motor != null && motor.Floating && !FightsFromHover)
                HoverEnd("a button");
            if (InHover)
            {
                if (_webs == null) _webs = GetComponent<SwingWebSystem>();
                // A web line catching the world ends the hover.
                if (_webs != null && _webs.OnWorldLine) HoverEnd("a line caught the world: on into the swing");
            }
            // Without FLIGHT, a point or bare hover needs a float under him, with 0.6 s of grace.
            if ((HasPoint || HoverBare) && !SwingAbilityWheel.FlightEnabled)
            {
                bool floatHolds = InHover && motor != null && (motor.Floating || Time.time - _hoverUpAt < 0.6f);
                if (!floatHolds)
                {
                    if (HoverBare || HoverLocked || motor != null && motor.Floating)
                        HoverEnd(SwingAbilityWheel.Current.name + " in hand, and no float under him");
                    else
                        ClearPoint();
                }
            }
            // Order: follow the person, replace a gone lock, track the point, then flicks,
            // knockouts and the float timeout.
            HoverFollow();
            if (HoverLocked && HoverLockGone()) HoverGone();
            if (HasPoint) TrackPoint();
            HoverTick();
            if (HoverBare || HoverLocked)
            {
                if (_down == null) _down = GetComponent<SwingPlayerCombatState>();
                if (SwingPlayerDamage.Dead || _down != null && _down.ControlLocked) HoverEnd("knocked out of the air");
            }
            HoverSettle();

            // A point forces Held on. While flying only the point is framed; otherwise looking
            // away can still break it.
            if (HasPoint)
            {
                Held = true;
                ViewHeld = motor != null && motor.Flying;
                if (ViewHeld)
                {
                    FramePoint();
                    return;
                }
                BreakByLookingAway();
                if (HasPoint) FrameTarget();
                return;
            }
            if (!Held)
            {
                // Letting go of targeting clears every ground lock, with this reason only if none
                // was set this frame.
                if (_lockWhy == null) _lockWhy = "targeting off (LS)";
                Target = null;
                CivilianTarget = null;
                RivalTarget = null;
                BoardTarget = null;
                ThingTarget = null;
                if (_steeredLast) HeldAfter = true;
                return;
            }

            // A man or the rival on the end of his web holds the lock.
            SwingOpponent webbed = SwingCombatWeb.TargetL ?? SwingCombatWeb.TargetR;
            SwingRival webbedRival = SwingCombatWeb.RivalL ?? SwingCombatWeb.RivalR;
            // Dead men and defeated rivals on the line do not hold it.
            if (webbed != null && webbed.Dead) webbed = null;
            if (webbedRival != null && webbedRival.Defeated) webbedRival = null;
            if (webbed != null)
            {
                if (Target != webbed) _lockWhy = "on the end of his web";
                Target = webbed;
                CivilianTarget = null;
                RivalTarget = null;
                BoardTarget = null;
                ThingTarget = null;
            }
            else if (webbedRival != null)
            {
                if (RivalTarget != webbedRival) _lockWhy = "on the end of his web";
                Target = null;
                CivilianTarget = null;
                BoardTarget = null;
                ThingTarget = null;
                RivalTarget = webbedRival;
            }
            else if (SniperUp || !HasTarget || !StillValidCurrent())
            {
                // Reselection: with the gunner's set only threats are picked. A lost formation
                // animal hands over to the next in its line before any new pick.
                bool threatsOnly = !SniperUp && SwingAbilityWheel.GunnerEnabled;
                string why = HasTarget && !SniperUp ? GoneWhy() : null;
                SwingGoreBody next = null;
                SwingGoreBody gone = why != null ? AnimalTarget : null;
                if (gone != null) next = SwingApexBeasts.FileNext(gone, PlayerSource / U, LockDrop / U);
                if (next != null && AnimalLock.Of(next).Lockable)
                {
                    Target = null;
                    CivilianTarget = null;
                    RivalTarget = null;
                    BoardTarget = null;
                    ThingTarget = AnimalLock.Of(next);
                    _lockWhy = "gone (" + why + "), the next in its formation's line";
                }
                else
                {
                    if (HasTarget) _lockWhy = SniperUp ? "the sniper up" : "gone (" + why + "), the next in his look";
                    Pick(threatsOnly);
                    if (why != null && !HasTarget) _lockWhy = "gone (" + why + "): nobody next in his look, targeting held on";
                }
            }

            bool onWeb = webbed != null || webbedRival != null;
            if (!input || input.MenuOpen || input.SettingsOpen || input.CharacterStudioActive || SwingAbilityWheel.Open
                || SwingGunner.WheelUp || SwingCutscene.Playing)
            {
                _flickArmed = false;
            }
            else
            {
                // Flicks need the stick to come from rest and go mostly sideways; the flick keys
                // work without arming. Both are ignored while someone is on the web.
                Vector2 stick = input.RightStickRaw;
                float now = Time.unscaledTime;
                if (stick.magnitude < 0.3f)
                {
                    _flickArmed = true;
                    _flickRestAt = now;
                }
                else if (_flickArmed && Mathf.Abs(stick.x) > 0.75f && Mathf.Abs(stick.x) > Mathf.Abs(stick.y))
                {
                    _flickArmed = false;
                    if (now - _flickRestAt <= FlickWithin && HasTarget && !onWeb)
                    {
                        _lockWhy = "the flick, " + (stick.x > 0f ? "right" : "left");
                        SwitchTarget(Mathf.Sign(stick.x));
                    }
                }
                int key = input.FlickKey;
                if (key != 0 && HasTarget && !onWeb)
                {
                    _lockWhy = "the keys' flick, " + (key > 0 ? "right" : "left");
                    SwitchTarget(key);
                }
            }
            // The story apex, the fighting croc and the fighting eagle are exempt from the
            // look-away break.
            if (HasTarget && !onWeb && !(ThingTarget is SwingStoryApex))
            {
                if (AnimalTarget == null || AnimalTarget != SwingCrocHall.FightingCroc && AnimalTarget != SwingStoryApex.FightingEagle)
                    BreakByLookingAway();
            }
            // Framing runs only while a target remains; otherwise HeldAfter is set if steering ran
            // last frame.
            if (HasTarget)
            {
                FrameTarget();
                return;
            }
            if (_steeredLast) HeldAfter = true;
        }

        // Turns the camera so the crosshair settles on the chest: quickly at first, then tracking; his own look
        // input softens it unless firm.
        private bool SteerLook(Vector3 chest, bool firm = false)
        {
            // Steers so the crosshair ray, not the camera centre, points at the chest; a target
            // within 0.6 units of the camera counts as reached.
            Camera cam = Camera.main;
            if (cam == null) return false;
            object on = (object)Target ?? (object)RivalTarget ?? (object)BoardTarget ?? (object)CivilianTarget ?? (object)ThingTarget
                        ?? (HasPoint ? this : null);
            float now = Time.unscaledTime;
            // A new target, or a frame without steering, restarts the snap window.
            if (on != _steerOn || !_steeredLast)
            {
                _steerOn = on;
                _steerSince = now;
            }
            if (_gunner == null) _gunner = GetComponent<SwingGunner>();
            if (_webs == null) _webs = GetComponent<SwingWebSystem>();
            float crosshairY = _gunner != null && SwingAbilityWheel.GunnerEnabled ? _gunner.CrosshairViewportY
                : _webs != null ? _webs.aimViewportY : 0.66f;
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, crosshairY, 0f));
            Vector3 to = chest - ray.origin;
            if (to.sqrMagnitude < 0.36f) return true;
            to.Normalize();
            Vector3 dir = ray.direction;
            float yaw = Mathf.DeltaAngle(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float pitch = (Mathf.Asin(Mathf.Clamp(to.y, -1f, 1f)) - Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f))) * Mathf.Rad2Deg;
            float tau = now - _steerSince < SnapFor ? SnapTau : TrackTau;
            // Example at 60 fps: snapping closes 1 − e^(−0.0167/0.045), about 31% of the error per
            // frame, and tracking about 43%. Frames are capped at 0.05 s. Unless firm, look input
            // scales the step down: an input of 0.5 leaves 20%.
            float k = (1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.05f) / tau)) * (firm ? 1f : 1f - Mathf.Min(1f, LookInputMag * 1.6f));
            bool firstPerson = cameraRig.FirstPerson || _gunner != null && _gunner.Scoped;
            // Pitch is boosted by 1.9 in third person.
            cameraRig.AddLookDegrees(yaw * k, pitch * k * (firstPerson ? 1f : 1.9f));
            Steering = true;
            HeldAfter = false;
            // Returns true once it steers, so callers skip their own framing.
            return true;
        }

        // Looking well away from the target (about 58 degrees) drops the lock.
        private void BreakByLookingAway()
        {
            // Uses the same eye height offset as Consider, so a pick and its break agree.
            Vector3? chest = CurrentChest();
            if (!chest.HasValue || view == null) return;
            Vector3 c = chest.Value;
            Vector3 p = PlayerSource;
            Vector3 look = view.transform.forward;
            float dx = c.x - p.x;
            float dy = c.y - (p.y + 6f);
            float dz = c.z - p.z;
            float d = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d < 0.0001f) d = 1f;
            if ((dx * look.x + dy * look.y + dz * look.z) / d < LockBreakCos)
            {
                _lockWhy = "his look went well away from it (58 degrees)" + (SwingCover.Active ? ", in cover" : "");
                Target = null;
                CivilianTarget = null;
                RivalTarget = null;
                BoardTarget = null;
                ThingTarget = null;
                // Also clears any point, since a point counts as a target.
                ClearPoint();
            }
        }

        /// <summary>
        /// Set while the camera follows a flown point this frame.
        /// </summary>
        public static bool ViewHeld { get; private set; }

        private void FramePoint()
        {
            // With a main camera the point is steered firmly; the angle-based nudge below runs
            // only without one.
            if (cameraRig == null) return;
            if (SteerLook(PointWorld, true)) return;
            Vector3 point = PointWorld * U;
            Vector3 p = PlayerSource;
            float dx = point.x - p.x;
            float dy = point.y - (p.y + 10.5f);
            float dz = point.z - p.z;
            float flat = Mathf.Sqrt(dx * dx + dz * dz);
            // The yaw weight rises from 0 with the point 0.4 world units away across the ground to
            // 1 at 2.4.
            float weight = Mathf.Clamp01((flat / U - 0.4f) / 2f);
            float yaw = Mathf.LerpAngle(cameraRig.LookYaw, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, weight);
            float pitch = Mathf.Clamp(Mathf.Atan2(dy, Mathf.Max(flat, 0.01f)) * 0.75f, -0.87f, 0.52f) * Mathf.Rad2Deg;
            cameraRig.NudgeTowards(yaw, pitch, 1f - Mathf.Exp(-Time.deltaTime * 9f));
        }

        public static bool Steering { get; private set; }
        public static bool HeldAfter { get; private set; }

        /// <summary>
        /// True while steering, or held after it until look input or a menu ends it.
        /// </summary>
        public static bool LookTaken => Steering || HeldAfter;

        private void FrameTarget()
        {
            if (cameraRig == null) return;
            // No framing while the ape camera is on and the locked animal is the one being ridden.
            if (SwingGiantRide.ApeCamera && AnimalTarget != null && SwingGiantRide.Rides(AnimalTarget.root)) return;
            Vector3? chest = CurrentChest();
            if (!chest.HasValue) return;
            // Driving skips steering and uses the nudge below.
            if (!SwingDriver.Active && SteerLook(chest.Value / U, false)) return;
            Vector3 c = chest.Value;
            Vector3 p = PlayerSource;
            if (_gunner == null) _gunner = GetComponent<SwingGunner>();
            bool firstPerson = _gunner != null && _gunner.FirstPersonActive && view != null;
            // First person measures from the camera's height, otherwise from 10.5 model units
            // above his feet.
            float eyeY = firstPerson ? view.transform.position.y * U : p.y + 10.5f;
            float dx = c.x - p.x;
            float dy = c.y - eyeY;
            float dz = c.z - p.z;
            float flat = Mathf.Sqrt(dx * dx + dz * dz);
            if (flat <= 1f) return;
            float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            // Nudge strength grows 5 per second of frame time, softened by look input as in
            // SteerLook.
            float t = Mathf.Min(1f, Time.deltaTime * 5f) * (1f - Mathf.Min(1f, LookInputMag * 1.6f));
            float pitch = firstPerson
                ? Mathf.Clamp(Mathf.Atan2(dy, flat), -1.2f, 1.2f) * Mathf.Rad2Deg
                : Mathf.Clamp(Mathf.Atan2(dy, flat) * 0.8f, -0.55f, 0.55f) * Mathf.Rad2Deg;
            cameraRig.NudgeTowards(yaw, pitch, t);
        }

        // An animal as a lock target, one per body.
        public sealed class AnimalLock : IThing
        {
            /// <summary>
            /// Instances are shared per body through Of, so reference comparisons of ThingTarget
            /// hold across frames.
            /// </summary>
            public readonly SwingGoreBody body;

            /// <summary>
            /// Cache of instances by body. At 192 entries, bodies that are destroyed, gone, dead or
            /// no longer listed are pruned before adding.
            /// </summary>
            private static readonly Dictionary<SwingGoreBody, AnimalLock> _of = new Dictionary<SwingGoreBody, AnimalLock>(64);
            private static readonly List<SwingGoreBody> _gone = new List<SwingGoreBody>(32);

            private AnimalLock(SwingGoreBody b)
            {
                body = b;
            }

            /// <summary>
            /// Lockable while alive, present, uncarried and in play.
            /// </summary>
            public bool Lockable => body != null && !body.Dead && !body.Gone && !body.Carried && body.There;

            public Vector3 LockPoint => PointOf(body);

            public static AnimalLock Of(SwingGoreBody b)
            {
                if (_of.TryGetValue(b, out AnimalLock found)) return found;
                if (_of.Count >= 192)
                {
                    _gone.Clear();
                    foreach (KeyValuePair<SwingGoreBody, AnimalLock> pair in _of)
                    {
                        if (pair.Key == null || pair.Key.Gone || pair.Key.Dead || !SwingAnimals.Bodies.Contains(pair.Key))
                            _gone.Add(pair.Key);
                    }
                    for (int i = 0; i < _gone.Count; i++) _of.Remove(_gone[i]);
                }
                found = new AnimalLock(b);
                _of[b] = found;
                return found;
            }

            // Midway between the front and back nodes of its body plan.
            public static Vector3 PointOf(SwingGoreBody b)
            {
                // Returns world positions: the midpoint of the plan's front and back nodes, the
                // root without a plan, or the first node when the plan's indices are out of range
                // or its lateral nodes match.
                Vector3[] nodes = b.Nodes;
                SwingBodyPlan plan = b.plan;
                if (plan == null || nodes == null || nodes.Length == 0)
                    return b.root != null ? b.root.position : Vector3.zero;
                int front = plan.front;
                int back = plan.back;
                if (plan.latL == plan.latR || front < 0 || back < 0 || front >= nodes.Length || back >= nodes.Length) return nodes[0];
                return (nodes[front] + nodes[back]) * 0.5f;
            }

            // Whether the animal is one he fights.
            public static bool Against(SwingGoreBody b)
            {
                // The fighting croc and eagle always count; a man-form beast only while he is not
                // in his giant form; a sprayed one by its foe flag; others by danger.
                if (b != null && (b == SwingCrocHall.FightingCroc || b == SwingStoryApex.FightingEagle)) return true;
                SwingMorality.Beast beast = SwingMorality.AnimalOf(b);
                if (beast.man) return SwingApexGiant.HisForm == null;
                if (beast.sprayed) return beast.foe;
                return beast.Danger;
            }
        }

        /// <summary>
        /// The callback EachTarget gives each candidate: the object, its chest in model units (null
        /// if unknown), an action that locks it, and its range.
        /// </summary>
        private delegate void Candidate(object who, Vector3? chest, Action take, float range);

        /// <summary>
        /// One hover candidate: its kind, at most one identity field, the transform it rides (null
        /// for world points), its point in world units and its radius.
        /// </summary>
        private struct HoverCand
        {
            public HoverLock kind;
            public SwingOpponent man;
            public SwingBystanders.Civ civ;
            public SwingRival rival;
            public SwingHeliDamage heli;
            public Transform on;
            public Vector3 at;
            public float radius;
            public IThing fighter;
            public SwingGoreBody animal;
        }

        /// <summary>
        /// Man also covers passers-by, the rival, animals and the dam fighter; Place is any
        /// non-vehicle surface or the ground.
        /// </summary>
        public enum HoverLock
        {
            None = 0,
            Man = 1,
            Vehicle = 2,
            Helicopter = 3,
            Place = 4,
        }

        // Anything with a moving centre he can lock.
        public interface IThing
        {
            /// <summary>
            /// LockPoint is in world units; EachTarget multiplies it by U.
            /// </summary>
            Vector3 LockPoint { get; }
            bool Lockable { get; }
        }
    }
}
