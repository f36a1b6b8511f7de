/*
 * Moves the player's procedural rig along a timed path between a spot beside a car's front door
 * and its driver's seat, in either direction, while swinging the door, posing the limbs and
 * swapping between the player's renderers and the car's seated figure. Begin or BeginExit first
 * runs Setup, which records the rig's parent, local transform and bone rotations, detaches the
 * rig, disables the motor and makes the body kinematic. The caller then drives Tick every frame.
 * Tick maps elapsed seconds onto a timeline laid out by SetEnterPhases or SetExitPhases and
 * re-reads the door, doorway and seat targets from the car's current transform. At the end of the
 * timeline CompleteEnter or CompleteExit puts back what Setup changed and calls the owner; Cancel
 * does the same part way through.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The whole of stepping into a car, and stepping back out of one.
    ///
    /// The body walks to the door, takes the door open, and is driven
    /// through the doorway into the seat while the door comes shut. On the
    /// way out it goes through the doorway and onto the tarmac. Control is
    /// handed over at the <b>end</b>.
    /// </summary>
    public sealed class SwingCarEntryAnimation : MonoBehaviour
    {
        /// <summary>
        /// Scale between the "source" units the tuning numbers use and world units: car-local
        /// offsets are divided by U before TransformPoint, and world distances are multiplied by U
        /// before they are compared with source speeds.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Angle in degrees the door reaches when fully open, counted from the closed rotation.
        /// </summary>
        const float DoorDegrees = 68f;
        const float GaitHz = 1.9f;
        /// <summary>
        /// A car at or below this source speed counts as already stopped, so StopSeconds adds
        /// nothing to the walk-up.
        /// </summary>
        const float StoppedSource = 5f;
        /// <summary>
        /// Share of the climb spent going from outside to the doorway. The remaining 0.4 goes from
        /// the doorway down into the seat.
        /// </summary>
        const float ClimbDoorway = 0.6f;
        /// <summary>
        /// The seat height is capped at the eye point minus this share of the measured head height.
        /// With a head height of 11.1 that puts the seat at eye minus 10.434.
        /// </summary>
        const float SeatedStoop = 0.94f;
        /// <summary>
        /// Reference head height. The hip drop is scaled by the measured head height divided by
        /// this value.
        /// </summary>
        const float StockHeadHeight = 11.1f;
        /// <summary>
        /// Drop below the cushion or hips for a figure of stock height. A measured head of 13.32
        /// scales it by 1.2, to 5.88.
        /// </summary>
        const float SeatedHipDrop = 4.9f;

        /// <summary>Right and left limbs swapped, for mirroring a pose onto the other side.</summary>
        static readonly int[] MirrorBone = { 0, 1, 4, 5, 2, 3, 8, 9, 6, 7 };

        /// <summary>
        /// True from a successful Setup until completion or Cancel. While it is set, Setup refuses
        /// to start another run.
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// Which side the entered car's door is on: the side the player
        /// approaches from.
        /// </summary>
        public float EntrySide => _side;

        /// <summary>
        /// Only true while a run is in progress, because _direction keeps its last value until
        /// ClearReferences resets it.
        /// </summary>
        public bool IsEntering
        {
            get { return Running && _direction == Direction.Enter; }
        }

        public bool IsExiting
        {
            get { return Running && _direction == Direction.Exit; }
        }

        /// <summary>
        /// None only appears after ClearReferences, between runs.
        /// </summary>
        enum Direction { None, Enter, Exit }

        /// <summary>
        /// The walk-up time is the walk length in world units, times U, divided by this speed. A
        /// walk of 8 world units gives 54.08 / 74 = 0.73 s. A walk of 1 unit gives 0.09 s, which is
        /// raised to approachMin.
        /// </summary>
        [Header("Entry / exit timing (seconds)")]
        [Tooltip("Source u/s the walk-up covers ground at. A brisk jog, under runSpeed.")]
        [Range(30f, 140f)] public float approachSpeed = 74f;

        [Tooltip("Floor on the walk-up: even at the door, weight shifts first.")]
        [Range(0.05f, 0.5f)] public float approachMin = 0.14f;

        [Tooltip("Ceiling on the walk-up. Past this it reads as a walk, not an animation.")]
        [Range(0.3f, 2f)] public float approachMax = 0.80f;

        /// <summary>
        /// Added to the timeline only when an occupant is to be pulled. Otherwise the pull span has
        /// zero length and the climb follows the walk directly.
        /// </summary>
        [Tooltip("THE THROW-OUT: door open, reach in, haul the driver out.")]
        [Range(0.15f, 1.5f)] public float pullSeconds = 0.40f;

        [Tooltip("GETTING SEATED: beside the door to behind the wheel.")]
        [Range(0.2f, 2f)] public float climbSeconds = 0.58f;

        [Range(0.1f, 1f)] public float doorShutSeconds = 0.24f;

        [Tooltip("Shoulder into the door before he starts moving out.")]
        [Range(0.05f, 0.6f)] public float exitOpenSeconds = 0.14f;

        [Tooltip("GETTING OUT: seat to doorway to standing.")]
        [Range(0.2f, 2f)] public float exitOutSeconds = 0.54f;

        [Header("Throw-out")]
        [Tooltip("How hard the driver is flung clear. A punch is 72.")]
        [Range(20f, 200f)] public float ejectForce = 34f;

        [Tooltip("Upward impulse on the throw. Too much and it is a launch.")]
        [Range(5f, 60f)] public float ejectLift = 10f;

        /// <summary>
        /// The eject moment is Lerp(_pPull0, _pPull1, ejectAt) on the whole timeline. When there is
        /// no pull, both bounds are equal, so the eject falls at the end of the walk-up.
        /// </summary>
        [Tooltip("WHERE IN THE PULL the body actually leaves, 0 = the instant he arrives (the old behaviour), 1 = the very end. Around the middle is where the arm is coming back out.")]
        [Range(0f, 1f)] public float ejectAt = 0.45f;

        [Tooltip("How long he stays down before scrambling up. Was 2.4.")]
        [Range(0.4f, 3f)] public float ejectDownSeconds = 1.3f;

        public static bool UseAnimation { get; set; } = true;

        /// <summary>How tall the seated figure is, measured when the rig is captured.</summary>
        private static float SeatedHeadHeight = 11.1f;

        /// <summary>
        /// References to the run's participants. They are set in Setup and nulled by
        /// ClearReferences, except _cameraRig, which is looked up once and then kept.
        /// </summary>
        SwingDriver _owner;
        SwingTraffic.Car _car;
        SwingPlayerMotor _motor;
        Rigidbody _body;
        SwingProceduralRig _rig;
        SwingCameraRig _cameraRig;
        /// <summary>
        /// The front door on the entry side. Swung open on entry so he isn't walking through it.
        /// </summary>
        Transform _door;
        /// <summary>
        /// The rig's parent and local transform from before Setup detached it. RestoreRig reparents
        /// the rig and writes these values back.
        /// </summary>
        Transform _rigParent;
        Transform[] _poseBones;
        Quaternion[] _poseBase;
        Vector3 _rigLocalPosition;
        Vector3 _rigLocalScale;
        Quaternion _rigLocalRotation;
        /// <summary>
        /// Closed door rotation, and how far the door already stood from it at the start. The
        /// opening lerps from the found angle, so a door that is already ajar doesn't snap shut
        /// first.
        /// </summary>
        Quaternion _doorClosed;
        float _doorFoundDegrees;

        /// <summary>
        /// The rig's world position when Setup ran, and the start of the walk-up.
        /// </summary>
        Vector3 _startPosition;
        /// <summary>
        /// On exit, the player's own position at the start, where the figure ends up standing.
        /// </summary>
        Vector3 _outsidePosition;
        /// <summary>
        /// His spot on the road, in the CAR'S frame. The car may keep rolling while he gets out,
        /// so <see cref="_outsidePosition"/> is measured from here again every frame.
        /// </summary>
        Vector3 _outsideLocal;
        /// <summary>
        /// Rotation the walk-up turns away from, slerping toward facing the door.
        /// </summary>
        Quaternion _startRotation;
        /// <summary>
        /// Body and root state saved by Setup. RestoreControl and RestorePlayerRoot put it back.
        /// Velocities are only restored when an exit is cancelled.
        /// </summary>
        Vector3 _savedLinearVelocity;
        Vector3 _savedAngularVelocity;
        Vector3 _savedPlayerPosition;
        Quaternion _savedPlayerRotation;
        bool _rigWasEnabled;
        bool _motorWasEnabled;
        bool _bodyWasKinematic;
        /// <summary>
        /// Set once per run when renderers swap between the walking rig and the car's seated
        /// figure. TickEnter swaps late in the climb; TickExit swaps near the start.
        /// </summary>
        bool _swapped;

        /// <summary>
        /// Whether the throw-out happens at all this time.
        /// </summary>
        bool _pullOccupant;
        /// <summary>
        /// Set either by the eject step in Tick or by HandOver. Because HandOver runs first in the
        /// same Tick, trucks, cruisers and their cruisers skip the separate driver eject.
        /// </summary>
        bool _occupantPulled;
        /// <summary>
        /// Whether the one at the wheel was dead when you went for them.
        /// </summary>
        bool _driverWasDead;
        /// <summary>
        /// Whether the passenger has been thrown out yet.
        /// </summary>
        bool _passengerThrown;
        /// <summary>The car's speed when the entry began, source u/s. The walk-up lasts at least
        /// as long as the car takes to stop from this.</summary>
        float _jackEntrySpeed;

        /// <summary>
        /// Whether the car's cruise was held at zero for this entry.
        /// </summary>
        bool _reservedCar;
        /// <summary>
        /// Set by HandOver. It keeps the hand-over to once per run, and it stops CancelTruck from
        /// reverting the van's taken flag once the crew is out.
        /// </summary>
        bool _crewOut;
        /// <summary>
        /// Whether SwingStoreResponders reports the car as their cruiser. _wheelShown records
        /// whether its seated figure was active and not yet taken when the entry began.
        /// </summary>
        bool _theirs;
        bool _wheelShown;
        /// <summary>
        /// The van's taken flag as it stood before BeginTruck set it, for CancelTruck.
        /// </summary>
        bool _truckWasTaken;
        /// <summary>
        /// Set by PlanWalk. _cornerLocal is the waypoint in the car's local space, in world units
        /// (already divided by U).
        /// </summary>
        bool _viaCorner;
        /// <summary>
        /// Source u/s the van keeps coasting at during entry. RollTruck decays it and HandOver
        /// zeroes it.
        /// </summary>
        float _truckSpeed;
        Vector3 _cornerLocal;
        float _savedCarCruise;

        /// <summary>
        /// _elapsed is in seconds. _motionT is the share of the motion span covered, 0 to 1.
        /// </summary>
        float _elapsed;
        float _motionT;
        Direction _direction;
        /// <summary>
        /// Phase bounds as fractions of _duration on the whole timeline, compared with t in Tick.
        /// </summary>
        float _pDoorOpen0;
        float _pDoorOpen1;
        float _pPull0;
        float _pPull1;
        float _pMove0;
        float _pMove1;
        /// <summary>
        /// End of the walk and end of the pull as fractions of the motion span (walk + pull +
        /// climb) rather than the whole timeline, because TickEnter and ApplyArticulation receive
        /// motionT.
        /// </summary>
        float _eWalk;
        float _ePull;
        /// <summary>
        /// -1 is left and +1 is right in the car's frame. Setup only derives it on entry and
        /// ClearReferences doesn't reset it, so an exit uses the side of the last entry.
        /// </summary>
        float _side = -1f;
        /// <summary>
        /// Total timeline seconds. The phase layouts never let it fall below 0.01, so the division
        /// in Tick is defined.
        /// </summary>
        float _duration = 1f;

        /// <summary>The door swing direction for the current side.</summary>
        float DoorSwing => _side < 0f ? 1f : -1f;

        /// <summary>
        /// Claims the van for the player: taken and driven are set, loose is cleared, and the
        /// van-driver figure is switched both ways. It returns whether an occupant should be
        /// pulled.
        /// </summary>
        bool BeginTruck(SwingTraffic.Car car)
        {
            SwingVan van = car.truck;
            // A driver who is a civilian or dead is there to be pulled out.
            bool undeadDriver = van.driver != null && (van.driver.civ != null || van.driver.dead);
            // An unowned, untaken van with a driver and no carKind also gets its driver pulled.
            bool leaveTheDriver = !van.carKind.HasValue && !van.owned && !van.taken && !van.noDriver;
            // Read before the next lines overwrite it, so CancelTruck can put back the van's
            // original taken state.
            _truckWasTaken = van.taken;
            // Negative speeds are clamped to zero, so RollTruck never moves the van backward.
            _truckSpeed = Mathf.Max(0f, van.speed);
            van.taken = true;
            van.driven = true;
            van.loose = false;
            car.loose = false;
            SwingFidelityCar.VanDriver(van, true, true);
            SwingFidelityCar.VanDriver(van, false, true);
            return undeadDriver || leaveTheDriver;
        }

        /// <summary>
        /// The van rolls on from the speed it had and eases down to rest.
        /// </summary>
        void RollTruck(float dt)
        {
            // Nothing to do for non-vans or once the roll has died out or been zeroed by HandOver.
            if (_car.truck == null || _truckSpeed <= 0f)
            {
                return;
            }
            // The speed in source u/s times dt, divided by U, gives a world distance along the
            // van's forward axis.
            _car.root.position += _car.root.forward * (_truckSpeed * dt / U);
            // Decelerates at 90 source u/s². From 45 the van stops in 0.5 s after covering 11.25
            // source units, about 1.66 world units.
            _truckSpeed = Mathf.MoveTowards(_truckSpeed, 0f, dt * 90f);
        }

        /// <summary>
        /// The moment the car changes hands: the crew is out and the car is the player's.
        /// </summary>
        void HandOver(bool hauled = true)
        {
            // Both flags are set together, so Tick neither hands over twice nor fires the separate
            // driver eject afterwards.
            _crewOut = _occupantPulled = true;
            // The entry side is passed only for a real haul. Cancel calls this with hauled false
            // and passes 0.
            SwingNet.RideEmptied(_car, hauled ? _side : 0f);
            _car.loose = false;
            // Cruisers finish through SwingCopCars and return here, without the speed zeroing
            // below.
            if (_car.cruiser != null)
            {
                SwingCopCars.FinishTake(_car.cruiser, _side);
                return;
            }
            if (_car.truck != null)
            {
                SwingVan van = _car.truck;
                van.SyncFromRoot();
                SwingVanController.EjectCrew(van, _side);
                SwingStoreResponders.Commandeer(van);
            }
            else
            {
                SwingStoreResponders.CommandeerCruiser(_car);
            }

            // Stops the van coasting and zeroes the car's speed and velocity once it has changed
            // hands.
            _truckSpeed = 0f;
            _car.speed = _car.vel = 0f;
        }

        /// <summary>
        /// Undoes what <see cref="BeginTruck"/> did to the van.
        /// </summary>
        void CancelTruck()
        {
            // Switches the van-driver figure off and releases driven. The taken flag is only
            // restored when no hand-over has happened.
            SwingVan van = _car.truck;
            SwingFidelityCar.VanDriver(van, false, true);
            van.driven = false;
            // Only undo the taken flag if the hand-off hasn't happened yet.
            if (!_crewOut)
            {
                van.taken = _truckWasTaken;
            }
            // The sync is skipped when the van has no root.
            if (van.root)
            {
                van.SyncFromRoot();
            }
            _truckSpeed = 0f;
        }

        /// <summary>
        /// Standing beside a van, the straight walk to its door would cut through the body, so
        /// the walk is routed round a corner point on the entry side.
        /// </summary>
        void PlanWalk()
        {
            // Reset on every Begin, so an earlier corner route never carries over.
            _viaCorner = false;
            if (_car.truck == null)
            {
                return;
            }
            // Start position in the car's frame, in source units.
            Vector3 local = _car.root.InverseTransformPoint(_startPosition) * U;
            // Side clearance: the van's half width plus a 3.4 margin. With BoxHalfW 8, a start at
            // local x 6 is inside the 11.4 clearance, so the corner is at x = _side × 11.4, level
            // with the start in y and z. The first leg is therefore a straight step sideways.
            float clear = _car.truck.BoxHalfW + 3.4f;
            // Already clear of the side — the straight walk is fine.
            if (Mathf.Abs(local.x) >= clear)
            {
                return;
            }
            _viaCorner = true;
            _cornerLocal = new Vector3(_side * clear, local.y, local.z) / U;
        }

        /// <summary>How far the whole walk to the seat is from where he is standing — both legs
        /// when <see cref="PlanWalk"/> has routed him round the corner, one otherwise.</summary>
        float WalkLength(Vector3 outside)
        {
            // Straight route: one leg from the start to the door spot.
            if (!_viaCorner)
            {
                return Vector3.Distance(_startPosition, outside);
            }
            Vector3 corner = _car.root.TransformPoint(_cornerLocal);
            return Vector3.Distance(_startPosition, corner) + Vector3.Distance(corner, outside);
        }

        /// <summary>
        /// Position at share p of the whole walk. On a corner route the two legs split p by their
        /// length. Legs of 2 and 6 give a split of 0.25: p 0.125 is halfway to the corner, and p
        /// 0.625 is halfway from the corner to the door. The corner is re-read from the car every
        /// frame, so the route moves with the car.
        /// </summary>
        Vector3 WalkAt(float p, Vector3 outside)
        {
            if (!_viaCorner)
            {
                return Vector3.Lerp(_startPosition, outside, p);
            }
            Vector3 corner = _car.root.TransformPoint(_cornerLocal);
            float d2 = Vector3.Distance(_startPosition, corner);
            float len = d2 + Vector3.Distance(corner, outside);
            // Guards the split against a near-zero route length, and the divisions below against a
            // zero leg.
            float split = len > 0.001f ? d2 / len : 0f;
            if (p < split)
            {
                return Vector3.Lerp(_startPosition, corner, p / Mathf.Max(split, 0.0001f));
            }
            return Vector3.Lerp(corner, outside, (p - split) / Mathf.Max(1f - split, 0.0001f));
        }

        /// <summary>THE TRUCK'S OWN DOORWAY: beside the cab's door on the side the figure
        /// enters from, with the seat read off the cab's fit.</summary>
        void TruckTargets(out Vector3 outside, out Vector3 doorway, out Vector3 seated,
            out Quaternion faceDoor, out Quaternion faceForward)
        {
            // Van targets come from the cab fit shifted by cabShift, all at the seat's z.
            Transform root = _car.root;
            SwingVan van = _car.truck;
            Vector3 cab = van.cabShift;
            SwingVanBody.CabFit cabFit = SwingVanBody.FitOf(cab);
            float seatZ = cabFit.hipsZ + cab.z;
            // Stands outside whichever is wider, the box or the door line, plus 2.8, low to the
            // ground.
            outside = root.TransformPoint(new Vector3(
                _side * (Mathf.Max(van.BoxHalfW, cabFit.doorIn + 0.8f) + 2.8f), 0.3f, seatZ) / U);
            // The doorway sits 0.3 inside the door line, lifted to the cab step height.
            doorway = root.TransformPoint(new Vector3(_side * (cabFit.doorIn - 0.3f), 7.6f + cab.y, seatZ) / U);
            // On the hips, or low enough for the head to clear the eye point.
            float eyeY = SwingVanBody.DriverEye.y + cab.y;
            // Takes the lower of the two seat heights, so a tall figure sinks until its head is
            // under the driver's eye point.
            float seatedY = Mathf.Min(cabFit.hipsY + cab.y - SeatedHipDrop * (SeatedHeadHeight / StockHeadHeight),
                                      eyeY - SeatedHeadHeight * SeatedStoop);
            seated = root.TransformPoint(new Vector3(SwingVanBody.DriverEye.x + cab.x, seatedY, seatZ) / U);
            // Facing the door means looking along the car's right axis times -_side, from the
            // entry side toward the car.
            faceDoor = Quaternion.LookRotation(root.right * -_side, Vector3.up);
            faceForward = Quaternion.LookRotation(root.forward, Vector3.up);
        }

        /// <summary>
        /// The stride runs off seconds elapsed rather than the motion's share, so the feet go
        /// down the same number of times per second however long the walk-up takes.
        /// </summary>
        float GaitPhase => _elapsed * GaitHz * Mathf.PI * 2f;

        /// <summary>
        /// Returns false without starting if Setup rejects the arguments. Whether to pull is
        /// decided in order: any driver, alive or dead, then their cruiser's shown figure, then
        /// BeginTruck, then BeginTake. The last rule that applies wins.
        /// </summary>
        public bool Begin(SwingDriver owner, SwingTraffic.Car car, SwingPlayerMotor motor, Rigidbody body)
        {
            // Occupancy is read before Setup and before any of the car changes below.
            bool hasDriver = SwingTrafficOccupants.HasDriver(car);
            bool hasDeadDriver = SwingTrafficOccupants.HasDeadDriver(car);
            bool pull = hasDriver || hasDeadDriver;
            if (!Setup(owner, car, motor, body, Direction.Enter))
            {
                return false;
            }
            _theirs = SwingStoreResponders.TheirCruiser(car);
            Transform seatedDriver = _theirs ? SwingFidelityCar.SeatedDriverTransform(car) : null;
            _wheelShown = seatedDriver != null && seatedDriver.gameObject.activeSelf && !SwingStoreResponders.TakenCruiser(car);
            SwingFidelityCar.SetCockpitVisible(car, true);
            if (_theirs)
            {
                pull = _wheelShown;
            }
            if (car.truck != null)
            {
                pull = BeginTruck(car);
            }
            if (car.cruiser != null)
            {
                pull = SwingCopCars.BeginTake(car.cruiser);
            }
            // Per-entry flags are reset here, since ClearReferences leaves them as the last run
            // set them.
            _crewOut = false;
            _pullOccupant = pull;
            _driverWasDead = hasDeadDriver;
            _occupantPulled = false;
            _passengerThrown = false;
            // Car speed at the start, used to stretch the walk-up below.
            _jackEntrySpeed = SwingTrafficOccupants.CarSpeed(car);
            // Only ordinary, non-loose traffic cars have their cruise held. HoldBrake keeps it at
            // 0 every tick, and Cancel writes the saved value back. After a completed entry
            // ClearReferences drops the flag without restoring it, so the cruise stays at 0.
            if (!car.loose && car.cruiser == null && car.truck == null && !_theirs)
            {
                _reservedCar = true;
                _savedCarCruise = car.cruise;
                car.cruise = 0f;
            }
            // Their cruiser shows its seated figure only when it was shown before. Ordinary cars
            // show a figure only when one is at the wheel.
            if (_theirs)
            {
                SwingFidelityCar.SetSeatedDriverVisible(car, _wheelShown);
            }
            else if (car.cruiser == null && car.truck == null)
            {
                SwingFidelityCar.SetSeatedDriverVisible(car, SwingTrafficOccupants.FigureAtWheel(car));
            }
            SwingNet.RideTaking(car);

            // Targets at the start, used only to size the walk-up.
            GetCarTargets(out Vector3 outside, out Vector3 doorway, out Vector3 seated,
                out Quaternion faceDoor, out Quaternion faceForward);
            PlanWalk();
            // Walk seconds from distance and approachSpeed, clamped to approachMin..approachMax.
            float walk = Mathf.Clamp(WalkLength(outside) * U / approachSpeed, approachMin, approachMax);
            // Never shorter than the car's stopping time, so this can exceed approachMax. At 45
            // source u/s the walk lasts at least 0.49 s.
            walk = Mathf.Max(walk, StopSeconds(_jackEntrySpeed));
            SetEnterPhases(walk, _pullOccupant ? pullSeconds : 0f);
            Debug.Log("[SWING] driver · entering — press F or LB+Y again to cancel");
            return true;
        }

        /// <summary>How long a car going this fast (source u/s) takes to come to a stop.</summary>
        static float StopSeconds(float speedSource)
        {
            // Speeds at or below StoppedSource need no wait.
            if (speedSource <= StoppedSource)
            {
                return 0f;
            }
            // ln(v / 5) / 4.5 is how long a speed decaying exponentially at 4.5 per second takes
            // to fall from v to 5. For v = 45: ln 9 / 4.5 ≈ 0.49 s.
            return Mathf.Log(speedSource / StoppedSource) / 4.5f;
        }

        /// <summary>
        /// Lays out the entry timeline: walk-up (door opening over its later part), pull, climb,
        /// then the door shut.
        /// </summary>
        void SetEnterPhases(float walk, float pull)
        {
            // With walk 0.5, pull 0.4 and the default climb and shut, moving is 1.48 s and the
            // duration is 1.72 s. The door opens over timeline 0.160 to 0.291, the pull runs from
            // 0.291 to 0.523, and motion ends at 0.860. In the motion span, _eWalk is 0.338 and
            // _ePull is 0.608.
            float moving = walk + pull + climbSeconds;
            _duration = Mathf.Max(0.01f, moving + doorShutSeconds);

            // The door starts opening 55% of the way through the walk-up and is fully open when
            // the walk-up ends.
            _pDoorOpen0 = walk * 0.55f / _duration;
            _pDoorOpen1 = walk / _duration;
            _pPull0 = walk / _duration;
            _pPull1 = (walk + pull) / _duration;
            // Motion starts at once, because the walk-up is part of the motion span.
            _pMove0 = 0f;
            _pMove1 = moving / _duration;

            // Re-expressed over the motion span, because TickEnter and ApplyArticulation work in
            // motionT.
            _eWalk = walk / moving;
            _ePull = (walk + pull) / moving;
        }

        /// <summary>
        /// Lays out the exit timeline: shoulder the door open, move out, then the door shut.
        /// A van's cab takes longer to get out of.
        /// </summary>
        void SetExitPhases()
        {
            // Vans take 1.4 times as long to get out of. With the defaults a car's timeline is
            // 0.14 + 0.54 + 0.24 = 0.92 s, with the door open by 0.152 and motion ending at 0.739.
            // A van's timeline is 1.136 s.
            float outSeconds = exitOutSeconds * (_car != null && _car.truck != null ? 1.4f : 1f);
            _duration = Mathf.Max(0.01f, exitOpenSeconds + outSeconds + doorShutSeconds);
            _pDoorOpen0 = 0f;
            _pDoorOpen1 = exitOpenSeconds / _duration;
            // Negative pull bounds mean no pull on exit. The reach and haul poses are entry-only
            // anyway.
            _pPull0 = _pPull1 = -1f;
            _pMove0 = exitOpenSeconds / _duration;
            _pMove1 = (exitOpenSeconds + outSeconds) / _duration;
            _eWalk = _ePull = 0f;
        }

        /// <summary>
        /// Setup keeps _side from the last entry, so the figure leaves through the same door it
        /// entered by.
        /// </summary>
        public bool BeginExit(SwingDriver owner, SwingTraffic.Car car, SwingPlayerMotor motor, Rigidbody body)
        {
            if (!Setup(owner, car, motor, body, Direction.Exit))
            {
                return false;
            }
            owner.PrepareAnimatedExit();
            // The figure ends where the player root stands now. The point is stored in the car's
            // local space so it follows a car that keeps moving.
            _outsidePosition = body ? body.position : motor.transform.position;
            _outsideLocal = car.root.InverseTransformPoint(_outsidePosition);
            GetCarTargets(out Vector3 outside, out Vector3 doorway, out Vector3 seated,
                out Quaternion faceDoor, out Quaternion faceForward);
            // The rig starts in the seat, facing forward, before the first Tick.
            _rig.transform.position = seated;
            _rig.transform.rotation = faceForward;
            SwingFidelityCar.SetCockpitVisible(car, true);
            // The seated figure stays visible until TickExit swaps it out at motion 0.14.
            SwingFidelityCar.SetSeatedDriverVisible(car, true);
            if (car.truck != null)
            {
                SwingFidelityCar.VanDriver(car.truck, true, true);
            }
            SetExitPhases();
            Debug.Log("[SWING] driver · exiting — press F or LB+Y again to stay in the car");
            return true;
        }

        bool Setup(SwingDriver owner, SwingTraffic.Car car, SwingPlayerMotor motor, Rigidbody body, Direction direction)
        {
            // Rejects a second run while one is active, and any missing owner, car, car root or
            // motor.
            if (Running || owner == null || car == null || !car.root || motor == null)
            {
                return false;
            }
            SwingFidelityCar.Build(car);
            if (direction == Direction.Enter)
            {
                // The entry side is the sign of the player's local x in the car's frame. Exactly 0
                // counts as the right side.
                Vector3 local = car.root.InverseTransformPoint(body ? body.position : motor.transform.position);
                _side = local.x >= 0f ? 1f : -1f;
            }
            // The hinge depends on _side, so the side has to be set first. Without a hinge or a
            // built rig, the run is refused before any player state changes.
            Transform hinge = SwingFidelityCar.FrontDoorHinge(car, _side);
            SwingProceduralRig rig = motor.GetComponentInChildren<SwingProceduralRig>(true);
            if (!hinge || !rig || !rig.RigBuilt)
            {
                return false;
            }
            _owner = owner;
            _car = car;
            _motor = motor;
            _body = body;
            _rig = rig;
            _door = hinge;
            _direction = direction;
            // The camera rig is looked up only the first time and then kept across runs.
            if (_cameraRig == null)
            {
                _cameraRig = FindAnyObjectByType<SwingCameraRig>();
            }
            _elapsed = 0f;
            _swapped = false;
            _doorClosed = SwingFidelityCar.DoorClosed;
            // Angle between the closed rotation and the door's present one. Cancel swings the door
            // back to this.
            _doorFoundDegrees = Quaternion.Angle(_doorClosed, hinge.localRotation);
            owner.CapturePlayerRendererState();
            if (direction == Direction.Exit)
            {
                SwingSeatedBodies.StandPlayer();
            }

            Transform rigTransform = rig.transform;
            _rigParent = rigTransform.parent;
            _rigLocalPosition = rigTransform.localPosition;
            _rigLocalRotation = rigTransform.localRotation;
            _rigLocalScale = rigTransform.localScale;
            _rigWasEnabled = rig.enabled;
            _startPosition = rigTransform.position;
            _startRotation = rigTransform.rotation;
            if (direction == Direction.Enter && rig.BoneHead != null)
            {
                // Head height above the rig origin in source units, clamped to 4..20 and measured
                // on entry only. It is static, so an exit uses the last entry's measurement. A
                // head 1.5 world units up gives 10.14.
                SeatedHeadHeight = Mathf.Clamp((rig.BoneHead.position.y - rigTransform.position.y) * U, 4f, 20f);
            }
            // The base pose is captured while the rig is still posed by its own component, before
            // it is disabled.
            CapturePose(rig);
            rig.enabled = false;
            // Detached with its world pose kept, so the rig can be moved freely apart from the
            // player root.
            rigTransform.SetParent(null, true);

            _motorWasEnabled = motor.enabled;
            _savedPlayerPosition = body ? body.position : motor.transform.position;
            _savedPlayerRotation = body ? body.rotation : motor.transform.rotation;
            // The motor is disabled and the body frozen as kinematic with zero velocity. The saved
            // velocities come back only if an exit is cancelled.
            motor.enabled = false;
            if (body)
            {
                _bodyWasKinematic = body.isKinematic;
                _savedLinearVelocity = body.linearVelocity;
                _savedAngularVelocity = body.angularVelocity;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            Running = true;
            return true;
        }

        public void Tick(float dt)
        {
            if (!Running)
            {
                return;
            }
            // If the car, its root, the rig or the door disappears mid-run, the run is cancelled
            // rather than driven with missing references.
            if (_car == null || !_car.root || !_rig || !_door)
            {
                Cancel();
                return;
            }
            // Negative dt is ignored, so the timeline never runs backward.
            _elapsed += Mathf.Max(0f, dt);
            float t = Mathf.Clamp01(_elapsed / _duration);

            if (_direction == Direction.Enter)
            {
                // The van coasts and the hand-over fires at the eject moment, but only on entry
                // and only for trucks, cruisers and their cruisers.
                RollTruck(dt);
                if (!_crewOut && (_car.truck != null || _car.cruiser != null || _theirs)
                    && t >= Mathf.Lerp(_pPull0, _pPull1, Mathf.Clamp01(ejectAt)))
                {
                    HandOver(true);
                }
            }

            // Opening rises over the door-open span, and closing over the span from the end of
            // motion to 1. Both are smoothed.
            float doorOpen = Smooth01(Mathf.InverseLerp(_pDoorOpen0, _pDoorOpen1, t));
            float doorShut = Smooth01(Mathf.InverseLerp(_pMove1, 1f, t));
            float doorDegrees = Mathf.Lerp(_doorFoundDegrees, DoorDegrees, doorOpen);
            // The (1 - doorShut) factor brings the door back to the closed rotation. A door 68°
            // open and half shut stands at 34°. DoorSwing flips the swing direction for the other
            // side.
            SwingFidelityCar.SwingDoor(_door, _doorClosed * Quaternion.Euler(0f, doorDegrees * (1f - doorShut) * DoorSwing, 0f));

            // Re-read every frame, so a car that is still moving keeps its door, doorway and seat
            // under the figure.
            GetCarTargets(out Vector3 outside, out Vector3 doorway, out Vector3 seated,
                out Quaternion faceDoor, out Quaternion faceForward);
            _motionT = Mathf.Clamp01(Mathf.InverseLerp(_pMove0, _pMove1, t));

            if (_direction == Direction.Enter)
            {
                // The same eject moment the hand-over check uses.
                float ejectT = Mathf.Lerp(_pPull0, _pPull1, Mathf.Clamp01(ejectAt));
                if (_pullOccupant && !_occupantPulled && t >= ejectT)
                {
                    _occupantPulled = true;
                    // Outward from the entry side, along the car's right axis.
                    Vector3 away = _car.root.right * _side;
                    if (_driverWasDead)
                    {
                        SwingTrafficOccupants.ThrowOutDeadDriver(_car, away, ejectForce, ejectLift);
                    }
                    else
                    {
                        SwingTrafficOccupants.PullDriver(_car, ejectForce, ejectLift, ejectDownSeconds, false, away);
                    }
                }
                // Independent of _pullOccupant. Once the eject moment passes, the passenger check
                // repeats each tick until a passenger is found.
                if (!_passengerThrown && t >= ejectT)
                {
                    if (SwingTrafficOccupants.HasDeadPassenger(_car) || SwingTrafficOccupants.HasPassenger(_car))
                    {
                        _passengerThrown = true;
                        if (SwingTrafficOccupants.HasDeadPassenger(_car))
                        {
                            SwingTrafficOccupants.ThrowOutDeadPassenger(_car, _car.root.right * _side, ejectForce, ejectLift);
                        }
                        else
                        {
                            SwingTrafficOccupants.PullPassenger(_car, 28f, 9f, 1.8f);
                        }
                    }
                }
                TickEnter(_motionT, outside, doorway, seated, faceDoor, faceForward);
            }
            else
            {
                // The standing spot is re-derived from the car's frame each frame.
                _outsidePosition = _car.root.TransformPoint(_outsideLocal);
                TickExit(_motionT, doorway, seated, faceDoor, faceForward);
            }

            HoldBrake();
            FollowWithCamera(t);
            ApplyArticulation(t, _motionT);

            bool entering = _direction == Direction.Enter;
            // On entry the seated blend rises from halfway between _ePull and 1 up to 1. With
            // _ePull 0.608 it starts at motionT 0.804. On exit it falls from 1 to 0 over the first
            // 30% of motion.
            float blend = entering
                ? Smooth01(Mathf.InverseLerp(Mathf.Lerp(_ePull, 1f, 0.5f), 1f, _motionT))
                : 1f - Smooth01(Mathf.InverseLerp(0f, 0.3f, _motionT));
            SwingSeatedBodies.Blend(_car, blend, entering ? _swapped : !_swapped);

            // Completion runs only on the tick where t reaches 1, after the final pose has been
            // applied.
            if (t < 1f)
            {
                return;
            }
            SwingSeatedBodies.BlendDone();
            if (entering)
            {
                CompleteEnter();
                return;
            }
            CompleteExit();
        }

        void HoldBrake()
        {
            // Re-zeroed every tick, so the held car's cruise stays at 0 for the whole entry.
            if (_reservedCar && _car != null)
            {
                _car.cruise = 0f;
            }
        }

        /// <summary>
        /// Keeps the player root on the walking figure and, during the walk-up, turns the camera
        /// toward the car.
        /// </summary>
        void FollowWithCamera(float t)
        {
            // Only on entry does the player root track the figure. An exit leaves the root where
            // it was.
            if (_direction != Direction.Enter || !_rig)
            {
                return;
            }
            Vector3 figure = _rig.transform.position;
            if (_body)
            {
                _body.position = figure;
            }
            else if (_motor)
            {
                _motor.transform.position = figure;
            }
            // There is no camera turn without a walk-up span.
            if (_cameraRig == null || _car == null || !_car.root || _pPull0 <= 0f)
            {
                return;
            }
            // The weight falls from 1 at the start to 0 at the pull start, so the nudge fades out
            // as the figure reaches the door.
            float weight = 1f - Smooth01(Mathf.InverseLerp(0f, _pPull0, t));
            if (weight <= 0.001f)
            {
                return;
            }
            // Offset in source units. Within 1 unit horizontally the heading is unstable, so no
            // nudge is made.
            Vector3 toCar = (_car.root.position - figure) * U;
            float flat = Mathf.Sqrt(toCar.x * toCar.x + toCar.z * toCar.z);
            if (flat <= 1f)
            {
                return;
            }
            // Yaw is measured from +Z toward +X. Pitch aims 6 units below the car root's height
            // offset, is damped by 0.8 and clamped to ±0.55 rad (about ±31.5°).
            float yaw = Mathf.Atan2(toCar.x, toCar.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Clamp(Mathf.Atan2(toCar.y - 6f, flat) * 0.8f, -0.55f, 0.55f) * Mathf.Rad2Deg;
            // Framed on Time.deltaTime at a rate of 3.2 per second, capped at 1 and scaled by the
            // fade weight.
            _cameraRig.NudgeTowards(yaw, pitch, Mathf.Min(1f, Time.deltaTime * 3.2f) * weight);
        }

        /// <summary>
        /// t here is motionT. The walk runs from 0 to _eWalk, the figure holds at the door until
        /// _ePull, and the climb runs from _ePull to 1.
        /// </summary>
        void TickEnter(float t, Vector3 outside, Vector3 doorway, Vector3 seated, Quaternion faceDoor, Quaternion faceForward)
        {
            Transform rig = _rig.transform;
            if (t < _eWalk)
            {
                float walk = Smooth01(t / _eWalk);
                rig.position = WalkAt(walk, outside);
                // Turns from the start rotation to face the door over the course of the walk.
                rig.rotation = Quaternion.Slerp(_startRotation, faceDoor, walk);
            }
            else if (t < _ePull)
            {
                rig.position = outside;
                rig.rotation = faceDoor;
            }
            else
            {
                // Rotation stays continuous across the split: it ends the doorway leg 42% of the
                // way toward forward, and the seat leg starts at 42%.
                float climb = Mathf.InverseLerp(_ePull, 1f, t);
                if (climb < ClimbDoorway)
                {
                    float toDoorway = Smooth01(climb / ClimbDoorway);
                    rig.position = Vector3.Lerp(outside, doorway, toDoorway);
                    rig.rotation = Quaternion.Slerp(faceDoor, faceForward, toDoorway * 0.42f);
                }
                else
                {
                    float toSeat = Smooth01(Mathf.InverseLerp(ClimbDoorway, 1f, climb));
                    rig.position = Vector3.Lerp(doorway, seated, toSeat);
                    rig.rotation = Quaternion.Slerp(faceDoor, faceForward, Mathf.Lerp(0.42f, 1f, toSeat));
                }
            }
            // The bob only runs during the walk: up to 0.045 world units, twice per stride cycle
            // from |sin|.
            float bob = t < _eWalk ? Mathf.Abs(Mathf.Sin(GaitPhase)) : 0f;
            rig.position += Vector3.up * (bob * 0.045f);

            // The swap comes 78% of the way through the climb. With _ePull 0.608 that is motionT
            // 0.914: the player's renderers hide and the seated figure takes over.
            if (!_swapped && t >= Mathf.Lerp(_ePull, 1f, 0.78f))
            {
                _swapped = true;
                _owner.HidePlayerRenderers();
                SwingFidelityCar.SetSeatedDriverVisible(_car, true);
                if (_car.truck != null)
                {
                    SwingFidelityCar.VanDriver(_car.truck, true, true);
                }
            }
        }

        /// <summary>
        /// t is motionT. The figure stays seated until 0.17, moves to the doorway by 0.5, then to
        /// the standing spot by 0.84, and holds there after that.
        /// </summary>
        void TickExit(float t, Vector3 doorway, Vector3 seated, Quaternion faceDoor, Quaternion faceForward)
        {
            Transform rig = _rig.transform;
            if (t < 0.17f)
            {
                rig.position = seated;
                rig.rotation = faceForward;
            }
            else if (t < 0.5f)
            {
                float toDoorway = Smooth01(Mathf.InverseLerp(0.17f, 0.5f, t));
                rig.position = Vector3.Lerp(seated, doorway, toDoorway);
                // The turn reaches 72% toward the door at the doorway and continues from 72% on
                // the last leg, so there is no jump.
                rig.rotation = Quaternion.Slerp(faceForward, faceDoor, toDoorway * 0.72f);
            }
            else
            {
                float toOutside = Smooth01(Mathf.InverseLerp(0.5f, 0.84f, t));
                rig.position = Vector3.Lerp(doorway, _outsidePosition, toOutside);
                rig.rotation = Quaternion.Slerp(faceForward, faceDoor, Mathf.Lerp(0.72f, 1f, toOutside));
            }
            // The step bob of up to 0.05 runs only while moving outward, between motion 0.48 and
            // 0.88.
            float bob = t > 0.48f && t < 0.88f ? Mathf.Abs(Mathf.Sin(GaitPhase)) : 0f;
            rig.position += Vector3.up * (bob * 0.05f);

            // The swap happens at 0.14, just before the figure leaves the seat at 0.17, so the
            // moving body is always the player's rig.
            if (!_swapped && t >= 0.14f)
            {
                _swapped = true;
                SwingFidelityCar.SetSeatedDriverVisible(_car, false);
                if (_car.truck != null)
                {
                    SwingFidelityCar.VanDriver(_car.truck, false, true);
                }
                _owner.ShowPlayerRenderersForAnimation();
            }
        }

        /// <summary>
        /// Bends the captured bones: a walking gait, the crouch into or out of the seat, and on a
        /// throw-out the reach in and the haul back.
        /// Bone order: root, upper body, shoulder L, elbow L, shoulder R, elbow R, hip L, knee L,
        /// hip R, knee R.
        /// </summary>
        void ApplyArticulation(float timelineT, float motionT)
        {
            // Bones return to their captured rotations first, because AddPose multiplies onto the
            // current rotation and would otherwise pile up frame after frame.
            ResetPose();
            float crouch;
            float gait;
            if (_direction == Direction.Enter)
            {
                // The crouch builds from the end of the pull to 75% of the climb. The gait holds
                // full until 62% of the walk and fades to zero by the walk's end.
                crouch = Smooth01(Mathf.InverseLerp(_ePull, Mathf.Lerp(_ePull, 1f, 0.75f), motionT));
                gait = 1f - Smooth01(Mathf.InverseLerp(_eWalk * 0.62f, _eWalk, motionT));
            }
            else
            {
                // The exit crouch eases off from 0.18 to 0.73. The gait fades in from 0.48 to 0.68
                // and out from 0.84 to 0.98.
                crouch = 1f - Smooth01(Mathf.InverseLerp(0.18f, 0.73f, motionT));
                gait = Smooth01(Mathf.InverseLerp(0.48f, 0.68f, motionT)) * (1f - Smooth01(Mathf.InverseLerp(0.84f, 0.98f, motionT)));
            }

            // Hips swing ±27° in opposite directions. Each knee bends only while its hip swings
            // back, at 0.72 of that swing. The arms counter-swing at 0.55, and the elbows hold a
            // 12° bend.
            float swing = Mathf.Sin(GaitPhase) * 27f * gait;
            AddPose(6, new Vector3(swing, 0f, 0f));
            AddPose(8, new Vector3(-swing, 0f, 0f));
            AddPose(7, new Vector3(Mathf.Max(0f, -swing) * 0.72f, 0f, 0f));
            AddPose(9, new Vector3(Mathf.Max(0f, swing) * 0.72f, 0f, 0f));
            AddPose(2, new Vector3(-swing * 0.55f, 0f, 0f));
            AddPose(4, new Vector3(swing * 0.55f, 0f, 0f));
            AddPose(3, new Vector3(12f * gait, 0f, 0f));
            AddPose(5, new Vector3(12f * gait, 0f, 0f));

            if (_direction == Direction.Enter)
            {
                // Written for a left-side entry. AddPose mirrors them for the right side.
                AddPose(0, new Vector3(19f, -12f, -5f) * crouch);
                AddPose(1, new Vector3(12f, 8f, 7f) * crouch);
                AddPose(2, new Vector3(-48f, 4f, -23f) * crouch);
                AddPose(3, new Vector3(58f, 0f, 0f) * crouch);
                AddPose(4, new Vector3(-20f, 0f, 10f) * crouch);
                AddPose(5, new Vector3(34f, 0f, 0f) * crouch);
                AddPose(6, new Vector3(-57f, 0f, -8f) * crouch);
                AddPose(7, new Vector3(76f, 0f, 0f) * crouch);
                AddPose(8, new Vector3(-46f, 0f, 6f) * crouch);
                AddPose(9, new Vector3(62f, 0f, 0f) * crouch);
                if (_pullOccupant)
                {
                    // The reach builds while the door opens and the haul builds over the pull. The
                    // two add up, so the left elbow ends the pull at 88 - 58 = 30°, before the
                    // crouch adds its own bend.
                    float reach = Smooth01(Mathf.InverseLerp(_pDoorOpen0, _pPull0, timelineT));
                    AddPose(0, new Vector3(10f, -18f, -8f) * reach);
                    AddPose(2, new Vector3(-78f, 8f, -34f) * reach);
                    AddPose(3, new Vector3(88f, 0f, 0f) * reach);
                    AddPose(4, new Vector3(-64f, -5f, 28f) * reach);
                    AddPose(5, new Vector3(74f, 0f, 0f) * reach);

                    float haul = Smooth01(Mathf.InverseLerp(_pPull0, _pPull1, timelineT));
                    AddPose(0, new Vector3(-8f, 30f, 12f) * haul);
                    AddPose(2, new Vector3(52f, -16f, 34f) * haul);
                    AddPose(3, new Vector3(-58f, 0f, 0f) * haul);
                    AddPose(4, new Vector3(38f, 7f, -20f) * haul);
                    AddPose(5, new Vector3(-46f, 0f, 0f) * haul);
                }
            }
            else
            {
                AddPose(0, new Vector3(16f, 24f, 8f) * crouch);
                AddPose(1, new Vector3(9f, 13f, -6f) * crouch);
                AddPose(2, new Vector3(-62f, -8f, -28f) * crouch);
                AddPose(3, new Vector3(72f, 0f, 0f) * crouch);
                AddPose(4, new Vector3(-12f, 0f, 16f) * crouch);
                AddPose(5, new Vector3(28f, 0f, 0f) * crouch);
                AddPose(6, new Vector3(-68f, 0f, -13f) * crouch);
                AddPose(7, new Vector3(84f, 0f, 0f) * crouch);
                AddPose(8, new Vector3(-38f, 0f, 10f) * crouch);
                AddPose(9, new Vector3(54f, 0f, 0f) * crouch);
            }
        }

        /// <summary>Where he stands outside the door, the doorway he passes through, the seat,
        /// and the two headings, scaled to the car's kind.</summary>
        void GetCarTargets(out Vector3 outside, out Vector3 doorway, out Vector3 seated,
            out Quaternion faceDoor, out Quaternion faceForward)
        {
            // Vans use the cab fit instead of these proportions.
            Transform root = _car.root;
            if (_car.truck != null)
            {
                TruckTargets(out outside, out doorway, out seated, out faceDoor, out faceForward);
                return;
            }
            // Zero dimensions fall back to defaults. Proportions are scaled against a 15.4 × 38
            // reference, so the defaults scale both axes by 1.12. That puts the door spot at x =
            // ±10.924 source units and the doorway at ±7.336.
            float width = _car.kind.w > 0f ? _car.kind.w : 17.248f;
            float length = _car.kind.l > 0f ? _car.kind.l : 42.56f;
            float widthScale = width / 15.4f;
            float lengthScale = length / 38f;
            float heightScale = SwingFidelityCar.BodyScaleOf(_car.kind).y;
            outside = root.TransformPoint(new Vector3(_side * (width * 0.5f + 2.3f) / U, 1f / U, 3.2f * lengthScale / U));
            doorway = root.TransformPoint(new Vector3(_side * 6.55f * widthScale / U, 1.6f * heightScale / U, 1.7f * lengthScale / U));
            // Driver eye and seat points from the car's kind, in source units.
            Vector3 eye = SwingFidelityCar.DriverPointLocal(_car.kind, -3.28f, 5.2f, 0.33f) * U;
            Vector3 seat = SwingFidelityCar.DriverPointLocal(_car.kind, -3.35f, 0f, 0.35f) * U;
            // The same two-way minimum as for vans, using the cushion top instead of the hips.
            float seatedY = Mathf.Min(SwingFidelityCar.CushionTopLocalY(_car.kind) * U - SeatedHipDrop * (SeatedHeadHeight / StockHeadHeight),
                                      eye.y - SeatedHeadHeight * SeatedStoop);
            seated = root.TransformPoint(new Vector3(seat.x, seatedY, seat.z) / U);
            faceDoor = Quaternion.LookRotation(root.right * -_side, Vector3.up);
            faceForward = Quaternion.LookRotation(root.forward, Vector3.up);
        }

        void CapturePose(SwingProceduralRig rig)
        {
            // The order fixes the indices used by ApplyArticulation and MirrorBone.
            _poseBones = new Transform[]
            {
                rig.BoneRoot, rig.BoneUpperBody,
                rig.BoneShoulderL, rig.BoneElbowL, rig.BoneShoulderR, rig.BoneElbowR,
                rig.BoneHipL, rig.BoneKneeL, rig.BoneHipR, rig.BoneKneeR,
            };
            _poseBase = new Quaternion[_poseBones.Length];
            for (int i = 0; i < _poseBones.Length; i++)
            {
                // A missing bone gets an identity placeholder, and ResetPose and AddPose skip it.
                _poseBase[i] = _poseBones[i] ? _poseBones[i].localRotation : Quaternion.identity;
            }
        }

        void ResetPose()
        {
            if (_poseBones == null || _poseBase == null)
            {
                return;
            }
            for (int i = 0; i < _poseBones.Length; i++)
            {
                if (_poseBones[i])
                {
                    _poseBones[i].localRotation = _poseBase[i];
                }
            }
        }

        /// <summary>Adds a rotation to one captured bone, mirrored when entering from the right.</summary>
        void AddPose(int bone, Vector3 euler)
        {
            // For right-side entries the left and right bones are swapped (2↔4, 3↔5, 6↔8, 7↔9) and
            // the y and z rotations negated, which mirrors the pose while keeping the forward
            // bend.
            if (_side > 0f)
            {
                if (bone >= 0 && bone < MirrorBone.Length)
                {
                    bone = MirrorBone[bone];
                }
                euler = new Vector3(euler.x, -euler.y, -euler.z);
            }
            if (_poseBones == null || bone < 0 || bone >= _poseBones.Length || !_poseBones[bone])
            {
                return;
            }
            // Post-multiplied, so the offset turns about the bone's own local axes on top of its
            // base pose.
            _poseBones[bone].localRotation *= Quaternion.Euler(euler);
        }

        void CompleteEnter()
        {
            // The car and owner are copied before ClearReferences nulls them. The owner is
            // notified last, when Running is already false. The root stays where the figure ended
            // and the velocities stay zero.
            SwingTraffic.Car car = _car;
            SwingDriver owner = _owner;
            CloseAndRestoreRig();
            RestoreControl(false);
            Running = false;
            ClearReferences();
            if (owner != null)
            {
                owner.CompleteAnimatedEntry(car);
            }
        }

        void CompleteExit()
        {
            // Same teardown as entry, then the owner finishes the exit.
            SwingDriver owner = _owner;
            CloseAndRestoreRig();
            RestoreControl(false);
            Running = false;
            ClearReferences();
            if (owner != null)
            {
                owner.CompleteAnimatedExit();
            }
        }

        /// <summary>
        /// Does nothing when idle. Everything else works from fields captured at the start of the
        /// run.
        /// </summary>
        public void Cancel()
        {
            if (!Running)
            {
                return;
            }
            // Closes the seated blend, then puts the door back at the angle it was found at.
            SwingSeatedBodies.BlendDone();
            Direction direction = _direction;
            SwingDriver owner = _owner;
            if (_door)
            {
                SwingFidelityCar.SwingDoor(_door, _doorClosed * Quaternion.Euler(0f, _doorFoundDegrees, 0f));
            }

            if (direction == Direction.Enter)
            {
                if (_car != null)
                {
                    // The occupant stays only if a pull was planned, hadn't happened yet, and a
                    // driver, living or dead, is still in the car.
                    bool occupantStays = _pullOccupant && !_occupantPulled
                        && (SwingTrafficOccupants.HasDriver(_car) || SwingTrafficOccupants.HasDeadDriver(_car));
                    SwingFidelityCar.SetCockpitVisible(_car, occupantStays);
                    SwingFidelityCar.SetSeatedDriverVisible(_car, occupantStays && SwingTrafficOccupants.FigureAtWheel(_car));
                    if (!occupantStays)
                    {
                        SwingTrafficOccupants.ForgetCabin(_car);
                    }
                    // If this side hosts the ride and no hand-over has happened, one is made now
                    // with no haul side.
                    if (!_crewOut && SwingNet.HostsRide(_car))
                    {
                        HandOver(false);
                    }
                    if (_car.cruiser != null)
                    {
                        SwingCopCars.CancelTake(_car.cruiser);
                    }
                    if (_car.truck != null)
                    {
                        CancelTruck();
                    }
                    // Their cruiser always keeps its cockpit. Its figure returns only if it was
                    // shown at the start and no hand-over happened.
                    if (_theirs)
                    {
                        SwingFidelityCar.SetCockpitVisible(_car, true);
                        SwingFidelityCar.SetSeatedDriverVisible(_car, _wheelShown && !_crewOut);
                    }
                }
                // The root goes back to where it stood, without the velocities, and the cruise and
                // renderers are restored.
                RestorePlayerRoot();
                RestoreRig();
                RestoreControl(false);
                RestoreReservedCar();
                if (owner != null)
                {
                    owner.RestorePlayerRendererState();
                }
            }
            else
            {
                // A cancelled exit leaves the player in the car: the player's renderers are hidden
                // and the seated figure is shown again.
                if (owner != null)
                {
                    owner.HidePlayerRenderers();
                }
                if (_car != null)
                {
                    SwingFidelityCar.SetCockpitVisible(_car, true);
                    SwingFidelityCar.SetSeatedDriverVisible(_car, true);
                    if (_car.truck != null)
                    {
                        SwingFidelityCar.VanDriver(_car.truck, true, true);
                    }
                }
                RestorePlayerRoot();
                RestoreRig();
                // Velocities are restored here, since the player returns to the state before the
                // exit.
                RestoreControl(true);
            }

            Running = false;
            ClearReferences();
            // The owner is told after the references are cleared and Running is false.
            if (direction == Direction.Exit && owner != null)
            {
                owner.CancelAnimatedExit();
            }
            Debug.Log(direction == Direction.Enter ? "[SWING] driver · entry cancelled" : "[SWING] driver · exit cancelled");
        }

        void CloseAndRestoreRig()
        {
            // Snaps the door to fully closed before the rig is restored.
            if (_door)
            {
                SwingFidelityCar.SwingDoor(_door, _doorClosed);
            }
            RestoreRig();
        }

        void RestoreRig()
        {
            if (!_rig)
            {
                return;
            }
            // The pose is reset before reparenting, and the saved locals are written with
            // worldPositionStays false, so the rig lands exactly where it was under its parent.
            ResetPose();
            Transform rig = _rig.transform;
            rig.SetParent(_rigParent, false);
            rig.localPosition = _rigLocalPosition;
            rig.localRotation = _rigLocalRotation;
            rig.localScale = _rigLocalScale;
            _rig.enabled = _rigWasEnabled;
        }

        void RestorePlayerRoot()
        {
            // The body wins when present. Otherwise the motor's transform takes the saved pose.
            if (_body)
            {
                _body.position = _savedPlayerPosition;
                _body.rotation = _savedPlayerRotation;
                return;
            }
            if (_motor)
            {
                _motor.transform.SetPositionAndRotation(_savedPlayerPosition, _savedPlayerRotation);
            }
        }

        void RestoreControl(bool restoreVelocity)
        {
            // Kinematic state and motor enable go back to their saved values. Velocities come back
            // only when asked for.
            if (_body)
            {
                _body.isKinematic = _bodyWasKinematic;
                if (restoreVelocity)
                {
                    _body.linearVelocity = _savedLinearVelocity;
                    _body.angularVelocity = _savedAngularVelocity;
                }
            }
            if (_motor)
            {
                _motor.enabled = _motorWasEnabled;
            }
        }

        void RestoreReservedCar()
        {
            // Restores the held cruise once and drops the flag, so a second call does nothing.
            if (!_reservedCar || _car == null)
            {
                return;
            }
            _car.cruise = _savedCarCruise;
            _reservedCar = false;
        }

        void ClearReferences()
        {
            // Only references and the direction are cleared. _side, _cameraRig and the saved
            // values are kept.
            _owner = null;
            _car = null;
            _motor = null;
            _body = null;
            _rig = null;
            _door = null;
            _rigParent = null;
            _poseBones = null;
            _poseBase = null;
            _reservedCar = false;
            _direction = Direction.None;
        }

        static float Smooth01(float t)
        {
            // Smoothstep 3t² − 2t³ on a clamped input. For example, 0.25 gives 0.15625.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        void OnDestroy()
        {
            // Destroying the component mid-run cancels the run, so the rig, body, motor and door
            // are put back.
            if (Running)
            {
                Cancel();
            }
        }
    }
}
