using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Who sits in each street car: a driver and a passenger seat, each empty, alive or dead,
    /// with an id that picks the look. A car is given its people the first time it is asked
    /// about (a moving street car has a driver, a parked one none; some carry a passenger). The
    /// seated figures of the close-up body show them; rounds and blows kill them there, and they
    /// are pulled or thrown out as street bodies.
    /// </summary>
    public sealed class SwingTrafficOccupants : MonoBehaviour
    {
        private const float U = 6.76f;
        private const int Empty = 0, Alive = 1, Dead = 2;

        private sealed class Cabin
        {
            public int dm, dId, pm, pId;
        }

        private static readonly Dictionary<SwingTraffic.Car, Cabin> _cars = new Dictionary<SwingTraffic.Car, Cabin>();
        private static readonly Dictionary<Renderer, Material> _dressed = new Dictionary<Renderer, Material>();
        private static SwingTrafficOccupants _it;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _cars.Clear(); _dressed.Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it != null || FindFirstObjectByType<SwingTrafficOccupants>() != null) return;
            var go = new GameObject("~SwingTrafficOccupants") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingTrafficOccupants>();
        }

        /// <summary>The car's seats as kept, or as its kind gives them while nothing has
        /// happened to them: a moving street car has a driver, a parked one none.</summary>
        private static Cabin Peek(SwingTraffic.Car car)
        {
            if (_cars.TryGetValue(car, out Cabin c)) return c;
            // A hash of the car picks the looks and whether it has a passenger.
            int h = (car.GetHashCode() * 7919) & 0x7fffffff;
            bool street = !car.parked && car.truck == null && car.cruiser == null && car.jet == null && car.boat == null;
            return new Cabin { dm = street ? Alive : Empty, dId = 1 + h % 9999, pm = street && h % 4 == 0 ? Alive : Empty, pId = 1 + (h / 7) % 9999 };
        }

        /// <summary>The seats kept from now on, for a change to them.</summary>
        private static Cabin Of(SwingTraffic.Car car)
        {
            if (!_cars.TryGetValue(car, out Cabin c)) _cars[car] = c = Peek(car);
            return c;
        }

        public static bool HasDriver(SwingTraffic.Car car) => car != null && Peek(car).dm == Alive;
        public static bool HasDeadDriver(SwingTraffic.Car car) => car != null && Peek(car).dm == Dead;
        public static bool HasPassenger(SwingTraffic.Car car) => car != null && Peek(car).pm == Alive;
        public static bool HasDeadPassenger(SwingTraffic.Car car) => car != null && Peek(car).pm == Dead;

        /// <summary>Someone, living or dead, is at the wheel.</summary>
        public static bool FigureAtWheel(SwingTraffic.Car car) => car != null && Peek(car).dm != Empty;

        /// <summary>How fast the car moves, source units a second.</summary>
        public static float CarSpeed(SwingTraffic.Car car)
        {
            if (car == null) return 0f;
            if (car.loose) { SwingLooseCars.ReadState(car, out Vector3 v, out _); return new Vector2(v.x, v.z).magnitude; }
            if (car.cruiser != null) return car.cruiser.speed;
            return Mathf.Abs(car.vel);
        }

        /// <summary>Sets the seats as the network says: modes (0 empty, 1 alive, 2 dead) and ids.</summary>
        public static void NetSeat(SwingTraffic.Car car, int driverMode, int driverId, int passengerMode, int passengerId)
        {
            if (car == null) return;
            Cabin c = Of(car);
            c.dm = Mathf.Clamp(driverMode, 0, 2); c.dId = driverId;
            c.pm = Mathf.Clamp(passengerMode, 0, 2); c.pId = passengerId;
            Show(car, c);
        }

        public static void NetSeats(SwingTraffic.Car car, out int driverMode, out int driverId, out int passengerMode, out int passengerId)
        {
            Cabin c = car != null ? Peek(car) : new Cabin();
            driverMode = c.dm; driverId = c.dId; passengerMode = c.pm; passengerId = c.pId;
        }

        public static void Forget(SwingTraffic.Car car) { if (car != null) _cars.Remove(car); }

        /// <summary>The cabin is empty now (the player got out of it): nobody is seated.</summary>
        public static void ForgetCabin(SwingTraffic.Car car)
        {
            if (car == null) return;
            Cabin c = Of(car);
            c.dm = c.pm = Empty;
            Show(car, c);
        }

        public static bool KillDriver(SwingTraffic.Car car, Vector3? away, Vector3? at) => Kill(car, false, away, at);
        public static bool KillPassenger(SwingTraffic.Car car, Vector3? away, Vector3? at) => Kill(car, true, away, at);

        private static bool Kill(SwingTraffic.Car car, bool passenger, Vector3? away, Vector3? at)
        {
            if (car == null || car.root == null) return false;
            Cabin c = Of(car);
            if ((passenger ? c.pm : c.dm) != Alive) return false;
            if (passenger) c.pm = Dead; else c.dm = Dead;
            Vector3 seat = SeatPoint(car, passenger);
            Vector3 dir = away ?? Vector3.down;
            SwingCarGore.StainInterior(car.root, at ?? seat, dir, 0.35f, 1f, 1.8f);
            Show(car, c);
            return true;
        }

        public static void PullDriver(SwingTraffic.Car car, float force, float lift, float downSeconds, bool lethal, Vector3? away)
            => Out(car, false, away ?? (car != null && car.root != null ? -car.root.right : Vector3.left), force, lift, downSeconds, lethal, Alive);

        public static void PullPassenger(SwingTraffic.Car car, float force, float lift, float downSeconds)
            => Out(car, true, car != null && car.root != null ? car.root.right : Vector3.right, force, lift, downSeconds, false, Alive);

        public static void ThrowOutDeadDriver(SwingTraffic.Car car, Vector3 away, float force, float lift)
            => Out(car, false, away, force, lift, 30f, true, Dead);

        public static void ThrowOutDeadPassenger(SwingTraffic.Car car, Vector3 away, float force, float lift)
            => Out(car, true, away, force, lift, 30f, true, Dead);

        /// <summary>The seat's man leaves the car as a street body, thrown out along away.</summary>
        private static void Out(SwingTraffic.Car car, bool passenger, Vector3 away, float force, float lift, float down, bool lethal, int mode)
        {
            if (car == null || car.root == null) return;
            Cabin c = Of(car);
            if ((passenger ? c.pm : c.dm) != mode) return;
            int id = passenger ? c.pId : c.dId;
            if (passenger) c.pm = Empty; else c.dm = Empty;
            Vector3 flat = new Vector3(away.x, 0f, away.z);
            flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : -car.root.right;
            Vector3 at = SeatPoint(car, passenger) + flat * (car.kind.w * 0.5f / U + 0.3f);
            Vector3 carried = car.root.forward * CarSpeed(car);
            SwingBystanders.SpawnEjectedDriver(id, at, carried, flat, force, lift, down, lethal);
            Show(car, c);
        }

        /// <summary>A round along a to b into someone seated: true when one is hit; notSeat
        /// when he had no seated figure to show it; killed when it killed him.</summary>
        public static bool Shoot(SwingTraffic.Car car, Vector3 a, Vector3 b, Vector3 vel, float hole, out bool notSeat, out bool killed)
        {
            notSeat = killed = false;
            if (car == null || car.root == null) return false;
            Cabin c = Of(car);
            for (int s = 0; s < 2; s++)
            {
                bool passenger = s == 1;
                if ((passenger ? c.pm : c.dm) == Empty) continue;
                Vector3 chest = SeatPoint(car, passenger), ab = b - a;
                float t = Mathf.Clamp01(Vector3.Dot(chest - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                if ((a + ab * t - chest).sqrMagnitude > 0.32f * 0.32f) continue;
                notSeat = (passenger ? SwingFidelityCar.SeatedPassengerTransform(car) : SwingFidelityCar.SeatedDriverTransform(car)) == null;
                SwingGore.RoundBlood(chest, ab.normalized, hole, 0.5f, new Color(0.3f, 0.3f, 0.32f), false);
                killed = Kill(car, passenger, ab.normalized, chest);
                return true;
            }
            return false;
        }

        /// <summary>A blow on the street reaching people seated in cars; a lethal one kills. Returns how many.</summary>
        public static int Struck(in SwingBystanders.SeatBlow b)
        {
            int n = 0;
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return 0;
            var cars = traffic.Cars;
            for (int i = 0; i < cars.Count; i++)
            {
                var car = cars[i];
                if (car == null || car.root == null) continue;
                Cabin c = Peek(car);
                if (b.not != null && car.root.IsChildOf(b.not)) continue;
                for (int s = 0; s < 2; s++)
                {
                    bool passenger = s == 1;
                    if ((passenger ? c.pm : c.dm) != Alive) continue;
                    if (b.only == null && b.Near(SeatPoint(car, passenger), 0.4f, true) < 0f) continue;
                    if (!SwingBystanders.SeatReady(car, in b)) continue;
                    n++;
                    if (b.lethal) Kill(car, passenger, b.dir, null);
                }
            }
            return n;
        }

        /// <summary>The dead are taken out of a car and its blood washed off.</summary>
        public static void ClearGore(SwingTraffic.Car car)
        {
            if (car == null) return;
            if (_cars.TryGetValue(car, out Cabin c))
            {
                if (c.dm == Dead) c.dm = Empty;
                if (c.pm == Dead) c.pm = Empty;
                Show(car, c);
            }
            if (car.root != null) SwingCarGore.ClearCar(car.root);
        }

        /// <summary>Every car's dead taken out; returns how many.</summary>
        public static int ClearAllGore()
        {
            int n = 0;
            foreach (var kv in new List<KeyValuePair<SwingTraffic.Car, Cabin>>(_cars))
            {
                if (kv.Value.dm != Dead && kv.Value.pm != Dead) continue;
                n += (kv.Value.dm == Dead ? 1 : 0) + (kv.Value.pm == Dead ? 1 : 0);
                ClearGore(kv.Key);
            }
            return n;
        }

        /// <summary>A body slumped in a burning vehicle is charred.</summary>
        public static void Char(SwingSeatBody slump)
        {
            var civ = slump?.Civ;
            if (civ == null || civ.mesh == null || civ.mesh.root == null) return;
            Material charred = SwingFire.Charred;
            foreach (var r in civ.mesh.root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = charred;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>How far to shift a slumped body to get it out through the door on side.</summary>
        public static Vector3 OutOfTheSeat(SwingTraffic.Car car, SwingSeatBody seated, Vector3 side)
        {
            if (car == null || car.root == null || seated == null) return Vector3.zero;
            Vector3 flat = new Vector3(side.x, 0f, side.z).normalized;
            Vector3 door = car.root.position + flat * (car.kind.w * 0.5f / U + 0.45f);
            Vector3 from = seated.PelvisWorld;
            return new Vector3(door.x - from.x, 0f, door.z - from.z);
        }

        /// <summary>Paints a seated figure's parts in an outfit's colours.</summary>
        public static void DressAvatar(Transform fig, SwingBystanders.Outfit o)
        {
            if (fig == null) return;
            foreach (var r in fig.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.gameObject.name;
                int rgb = n == "driverHead" ? o.head : n.StartsWith("hand") ? o.hands : n.StartsWith("upper") || n.StartsWith("fore") ? o.arms
                    : n.StartsWith("thigh") || n.StartsWith("shin") ? o.legs : n.StartsWith("foot") ? o.feet : n == "driverPelvis" ? o.pelvis : o.chest;
                if (!_dressed.ContainsKey(r)) _dressed[r] = r.sharedMaterial;
                var m = new Material(r.sharedMaterial != null ? r.sharedMaterial : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")))
                {
                    name = "Dressed " + n,
                    color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f),
                };
                r.sharedMaterial = m;
            }
        }

        /// <summary>Puts a dressed figure back in its own plain look.</summary>
        public static void UndressAvatar(Transform fig)
        {
            if (fig == null) return;
            foreach (var r in fig.GetComponentsInChildren<Renderer>(true))
            {
                if (!_dressed.TryGetValue(r, out Material was)) continue;
                if (r.sharedMaterial != was) Destroy(r.sharedMaterial);
                r.sharedMaterial = was;
                _dressed.Remove(r);
            }
        }

        /// <summary>The chest of a seat's man, world metres.</summary>
        private static Vector3 SeatPoint(SwingTraffic.Car car, bool passenger)
            => car.root.TransformPoint(SwingFidelityCar.DriverPointLocal(car.kind, passenger ? 3.15f : -3.35f, 2.6f, 0.35f));

        /// <summary>The close-up body's figures follow the seats: shown when someone sits
        /// there, leaning over when he is dead.</summary>
        private static void Show(SwingTraffic.Car car, Cabin c)
        {
            if (!SwingFidelityCar.Built(car)) return;
            if (c.pm != Empty) SwingFidelityCar.EnsurePassenger(car);
            SwingFidelityCar.SetSeatedDriverVisible(car, c.dm != Empty);
            SwingFidelityCar.SetSeatedPassengerVisible(car, c.pm != Empty);
            Transform d = SwingFidelityCar.SeatedDriverTransform(car), p = SwingFidelityCar.SeatedPassengerTransform(car);
            if (d != null) d.localRotation = c.dm == Dead ? Quaternion.Euler(28f, 0f, -12f) : Quaternion.identity;
            if (p != null) p.localRotation = c.pm == Dead ? Quaternion.Euler(28f, 0f, 12f) : Quaternion.identity;
        }
    }
}
