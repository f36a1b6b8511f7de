/*
 * Holds one local rider at a time on another player's car or vehicle, kept in shared static state
 * that BoardVehicle or Board fills and Leave clears. Either boarding call saves the rigidbody's
 * kinematic flag, freezes it, and calls Place once; Place must then be called repeatedly to pin
 * the rider to the car's floor or the vehicle's stored seat, and it calls Leave itself when the
 * ride's conditions fail. Car rides also build a mirrored, hidden twin of the seated driver and
 * switch the driver camera. Leave puts the rider beside the door and restores the saved physics
 * state.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Ride-along: the local player boards another player's car as a passenger, or another player's
    /// vehicle (seated and hidden, or standing on it). The rider is held kinematic and placed on the car or vehicle
    /// each time Place runs; the ride ends when the driver stops driving, the vehicle goes away, or the rider dies.</summary>
    public static class SwingRide
    {
        /// <summary>
        /// Positions are multiplied by U before StreetSurfaceHeightAt and heights divided by U
        /// after, so U converts between this transform space and the units that function uses.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Added on top of every computed floor height when the rider is placed or set down.
        /// </summary>
        private const float GroundInset = 0.14792898f;

        /// <summary>
        /// Codes compared against VehicleKind; in BoardVehicle's log any other code is named "sub".
        /// </summary>
        private const int VehTruck = 2;
        private const int VehJet = 3;
        private const int VehBoat = 4;
        private const int VehHeli = 5;
        private const int VehSub = 6;

        public static bool On { get; private set; }
        public static SwingTraffic.Car Car { get; private set; }
        public static int Owner { get; private set; }
        private static SwingPlayerMotor _motor;
        private static Rigidbody _rb;
        private static bool _wasKinematic;
        private static Renderer[] _hidden;
        private static Transform _mirror;

        /// <summary>
        /// A car ride with a live root wins; otherwise the vehicle, which is null on a car ride.
        /// </summary>
        public static Transform Frame { get { return Car != null && Car.root != null ? Car.root : Vehicle; } }     // the frame the rider rides on — the car's root, or the vehicle's own transform

        public static Transform Twin { get; private set; }   // set in MakeTwin, nulled wherever _mirror is destroyed

// ── another player's vehicle ──
        public static Transform Vehicle { get; private set; }
        public static int VehicleKind { get; private set; }
        private static Vector3 _seat;                        // where they sat, in the frame's own space

        /// <summary>
        /// The seat is stored in the vehicle's local space, so Place follows the vehicle as it
        /// moves and turns; a standing rider sits 1.5 up and 2 back from its origin.
        /// </summary>
        public static void BoardVehicle(Transform vehicle, int owner, int veh, bool standing)
        {
            // Returns with no change when already riding, given no vehicle, or when no motor with
            // a rigidbody is found.
            if (On || vehicle == null || !Find()) return;
            Vehicle = vehicle; VehicleKind = veh; Owner = owner; On = true;
            Car = null;
            _seat = vehicle.InverseTransformPoint(standing ? vehicle.position + vehicle.up * 1.5f - vehicle.forward * 2f : vehicle.position);
            // Saved so Leave can restore the flag the player had before boarding.
            _wasKinematic = _rb.isKinematic;
            _rb.linearVelocity = Vector3.zero; _rb.isKinematic = true;
            if (!standing)
            {
                // Only a seated rider is hidden; Leave re-enables exactly these renderers.
                _hidden = _motor.GetComponentsInChildren<Renderer>();
                foreach (var r in _hidden) if (r != null) r.enabled = false;
            }
            Place();
            Debug.Log("[SWING] ride · aboard a friend's " + (veh == VehTruck ? "truck" : veh == VehJet ? "jet" : veh == VehBoat ? "boat" : veh == VehHeli ? "helicopter" : "sub"));
        }

        /// <summary>Duplicates the car's seated driver, mirrored right-to-left under the same parent, with its
        /// renderers off.</summary>
        private static void MakeTwin(SwingTraffic.Car car)
        {
            // Clears any earlier mirror so at most one twin exists.
            DropTwin();
            Transform src = SwingFidelityCar.SeatedDriverTransform(car);
            if (src == null || src.parent == null) return;
            _mirror = new GameObject("~PassengerMirror").transform;
            _mirror.SetParent(src.parent, false);
            _mirror.localScale = new Vector3(-1, 1, 1);                       // mirror about the car's own X center
            // The copy keeps the driver's local pose under a parent scaled -1 on X, which places
            // it on the opposite side, flipped.
            var twin = Object.Instantiate(src.gameObject, _mirror).transform;
            twin.name = "seatedPassengerTwin"; twin.localPosition = src.localPosition; twin.localRotation = src.localRotation; twin.localScale = src.localScale;
            foreach (var r in twin.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            twin.gameObject.SetActive(true);
            Twin = twin;
        }

        private static void DropTwin()
        {
            if (_mirror != null) Object.Destroy(_mirror.gameObject);
            _mirror = null; Twin = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Resets the ride state when a Play session starts so no stale car, motor or twin
            // survives.
            On = false; Car = null; Owner = 0; _motor = null; _rb = null; Twin = null; _mirror = null; Vehicle = null; _hidden = null;
        }

        private static bool Find()
        {
            // Lazily caches the motor and its rigidbody; callers stop when this returns false.
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor != null && _rb == null) _rb = _motor.GetComponent<Rigidbody>();
            return _motor != null && _rb != null;
        }

        public static void Board(SwingTraffic.Car car, int owner)
        {
            if (On || car == null || car.root == null || !Find()) return;
            SwingFidelityCar.EnsurePassenger(car); MakeTwin(car);
            Car = car; Owner = owner; On = true;
            _wasKinematic = _rb.isKinematic;
            _rb.linearVelocity = Vector3.zero; _rb.isKinematic = true;
            SwingDriverCamera.OnEnter();
            Place();
            Debug.Log("[SWING] ride · in a friend's car, the passenger seat");
        }

        public static void Place()
        {
            if (!On) return;
            SwingTraffic.Car car = Car;
            // A nonzero kind with a destroyed Vehicle still takes this branch, so the ride ends
            // through Leave.
            if (Vehicle != null || VehicleKind != 0)
            {
                if (Vehicle == null || !Vehicle.gameObject.activeInHierarchy || !SwingNet.FriendAboard(Owner, Vehicle, VehicleKind) || SwingPlayerDamage.Dead) { Leave(); return; }
                if (!Find()) return;
                Vector3 w = Vehicle.TransformPoint(_seat);
                _rb.position = w; _motor.transform.position = w; return;
            }
            if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy || !SwingNet.FriendDriving(Owner, car) || SwingPlayerDamage.Dead) { Leave(); return; }
            if (!Find()) return;
            Vector3 p = car.root.position;
            // Example: car root at y=3 over a street at 1 gives max(1, 2) = 2 plus the inset; at
            // y=1.5 the street height 1 wins.
            float surfaceWorld = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            Vector3 rider = new Vector3(p.x, Mathf.Max(surfaceWorld, p.y - 1f) + GroundInset, p.z);   // floor inside the car, never below the street
            _rb.position = rider; _motor.transform.position = rider;
        }

        public static void Leave()
        {
            if (!On) return;
            On = false;
            // Captured before clearing because the exits below still need them.
            SwingTraffic.Car car = Car; Transform vehicle = Vehicle; int veh = VehicleKind;
            Car = null; Owner = 0; Vehicle = null; VehicleKind = 0;
            if (_hidden != null) { foreach (var r in _hidden) if (r != null) r.enabled = true; _hidden = null; }
            // Vehicle rides return here, so the twin, seated-body and camera steps only run for
            // car rides.
            if (vehicle != null && Find())
            {
                Vector3 side = vehicle.right;
                // Larger vehicles drop the rider farther to the right: jet 7, helicopter 5, boat
                // or sub 4, others 3.5.
                float step = veh == VehJet ? 7f : veh == VehHeli ? 5f : veh == VehBoat || veh == VehSub ? 4f : 3.5f;
                Vector3 door = vehicle.position + side * step;
                float surfaceWorld = SwingCityBoxes.StreetSurfaceHeightAt(door.x * U, door.z * U) / U;
                // Example: door at y=40 over a street at 2 lands at max(2, 10) = 10 plus inset, so
                // a high door never lands more than 30 below itself.
                if (veh != VehBoat && veh != VehSub) door.y = Mathf.Max(surfaceWorld, door.y - 30f) + GroundInset;   // on the street; the boat and the sub keep their height
                _rb.position = door; _motor.transform.position = door;
                _rb.isKinematic = _wasKinematic; _rb.linearVelocity = Vector3.zero;
                Debug.Log("[SWING] ride · off the friend's vehicle");
                return;
            }
            SwingDriveBy.Away();
            DropTwin();
            SwingSeatedBodies.StandPlayer();
            if (car != null) SwingDriverCamera.OnExit(car);
            if (!Find()) return;
            if (car != null && car.root != null)
            {
                Vector3 side = car.root.right;                             // out the boarding door (the +x side)
                // Example: kind.w 6 gives max(8, 6) * 0.5 + 5.3 = 9.3 street units, 9.3 / 6.76 ≈
                // 1.38 here.
                float sideWorld = Mathf.Max(8f, car.kind.w) * 0.5f + 5.3f;
                Vector3 door = car.root.position + side * (sideWorld / U);
                door.y = SwingCityBoxes.StreetSurfaceHeightAt(door.x * U, door.z * U) / U + GroundInset;
                // Turns the rider to face back toward the car.
                _rb.position = door; _motor.transform.SetPositionAndRotation(door, Quaternion.LookRotation(-side, Vector3.up));
            }
            // Restored even when the car is gone, so the player is never left kinematic.
            _rb.isKinematic = _wasKinematic; _rb.linearVelocity = Vector3.zero;
            Debug.Log("[SWING] ride · out of the friend's car");
        }
    }
}
