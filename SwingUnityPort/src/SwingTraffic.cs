/*
 * Simulates street traffic in one-dimensional lane coordinates and mirrors it onto scene
 * transforms: each car keeps an axis (alongZ), a sign (dir), a cross-axis lane and an along-axis
 * pos. Update steps each driving car and live rail through StepCar, whose target speed is set by
 * the smallest of several gaps, while TryTurn, Decide and the Begin/Advance turn methods handle
 * junctions. Lane queues and rails are then pushed apart, positions are written to transforms and
 * vans, and Recycle and MatchFleetSize replace far, stuck or off-graph cars. Point queries can use
 * a per-frame grid built by StandStill; network following replaces the local step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // City traffic. A car keeps its lane on an open stretch, stops for signals, turns through a
    // junction on an arc (or makes a U-turn when no way on is open) and keeps its distance from
    // the cars around it. A rail is a Car whose root belongs to a SwingVan: it runs in the same
    // sim under the same rules and is written back to that van every frame.
    public sealed class SwingTraffic : MonoBehaviour
    {
        /// <summary>
        /// Ratio between sim units and scene units: positions and mesh sizes are divided by U when
        /// written to transforms and scene positions are multiplied by U when read back. Scare's
        /// log divides speed by U to report metres per second.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Every Kind dimension is multiplied by this once in AtCarScale, and SpawnCar divides it
        /// back out because the body transform itself is scaled by it.
        /// </summary>
        public const float CarScale = 1.12f;
        public const float CarW = 17.92f;
        /// <summary>
        /// Numerically 39 times CarScale. Following treats every car as this long when it turns
        /// centre distance into a bumper gap, and many spacing tests use multiples of it.
        /// </summary>
        public const float CarL = 43.68f;
        public const float CarTop = 11.872001f;
        public const int SourceCarCount = 32;
        /// <summary>
        /// Lower end of StepCar's speed ramp: when the gap to the nearest obstacle falls to this
        /// distance, the target speed reaches zero.
        /// </summary>
        public const float StopGap = 7f;
        /// <summary>
        /// Per-second easing rate StepCar uses whenever the target speed is below the current
        /// speed; acceleration uses a mass-dependent rate instead.
        /// </summary>
        public const float BrakeRate = 4.5f;
        /// <summary>
        /// Friction coefficient. It gives the comfortable following distance per unit of speed, and
        /// together with CarGravity it sets the hard-braking deceleration and the corner speed on
        /// arcs.
        /// </summary>
        public const float CarMu = 1.05f;
        /// <summary>
        /// Full signal cycle in seconds. TlState gives the Z axis green for the first half and the
        /// X axis green for the second half.
        /// </summary>
        public const float TlCycle = 15f;
        /// <summary>
        /// The last 2.4 seconds of each axis's green half read as amber.
        /// </summary>
        public const float TlAmber = 2.4f;
        /// <summary>
        /// Green-wave speed: TlPhase delays each junction's cycle by its grid distance divided by
        /// this speed, so a car cruising at it meets consecutive greens.
        /// </summary>
        public const float TlCruise = 130f;
        /// <summary>
        /// Turn radius for ordinary cars; rails use railTurn instead, through Car.TurnRadius.
        /// </summary>
        public const float TurnR = 34f;
        /// <summary>
        /// Size of _netUsed and upper clamp on the fleet target in MatchFleetSize.
        /// </summary>
        public const int NetSlots = 256;
        public const float CarMinGap = 6f;
        /// <summary>
        /// Recycle re-places at most this many far-away cars per frame; the rest wait for the next
        /// frame through _farFrom.
        /// </summary>
        const int FarRecyclesAFrame = 3;
        /// <summary>
        /// Upper cap on a rail's speed while it follows an arc, applied after the friction-based
        /// corner speed.
        /// </summary>
        const float RailCornerSpeed = 54f;
        /// <summary>
        /// Degrees per second that Write lets a rail's yaw change, so a long vehicle swings round
        /// gradually instead of snapping to its direction of motion.
        /// </summary>
        const float RailTurnRate = 110f;
        /// <summary>
        /// Edge length, in sim units, of the cells in the stand-still grid built by StandStill.
        /// </summary>
        const float StillCell = 64f;
        /// <summary>
        /// Padding added to each car's half extent when it is entered into the stand-still grid;
        /// StillAt refuses queries whose pad exceeds it, because the grid would no longer be
        /// guaranteed to hold every car those queries could hit.
        /// </summary>
        const float StillPad = 10f;

        /// <summary>
        /// Base fleet target. MatchFleetSize adds 48 when SwingBystanders.NearTimesSquare is true,
        /// clamps to 8..NetSlots, and on a networked authority multiplies by the player count and
        /// clamps to 8..200.
        /// </summary>
        [Tooltip("Live traffic cars. Source ships 32. 96 is about three per visible block face; past ~160 the per-car following logic, not the geometry, is what costs you.")]
        [Range(8, 256)]
        public int carCount = 72;

        /// <summary>
        /// Player transform found in Start. While it is null, placement centres on the origin and
        /// Recycle does nothing.
        /// </summary>
        Transform _playerT;
        /// <summary>
        /// Sim time in seconds, fed to TlPhase. In network follow mode SwingNet.FollowCars supplies
        /// it instead of local accumulation.
        /// </summary>
        float _clock;
        /// <summary>
        /// Counter passed to SwingNet.FocusOf and incremented on every placement.
        /// </summary>
        int _placeTurn;
        /// <summary>
        /// Index where Recycle's round-robin scan starts; set to the first far car that had to wait
        /// when the per-frame budget ran out, otherwise back to 0.
        /// </summary>
        int _farFrom;
        /// <summary>
        /// Time before which TakeBackResting skips its scan, so it runs at most every half second.
        /// </summary>
        float _takeBackAt;

        /// <summary>
        /// Every listed car, including loose, parked and Broadway ones; only cars with none of
        /// those flags are stepped and written by Update.
        /// </summary>
        readonly List<Car> _cars = new List<Car>(128);
        /// <summary>
        /// One flag per network slot, set by NetSlotOf and cleared by NetFree.
        /// </summary>
        readonly bool[] _netUsed = new bool[256];
        /// <summary>
        /// Cars taken out of _cars and hidden by ShelveAllBut, waiting for Unshelve.
        /// </summary>
        readonly List<Car> _shelved = new List<Car>(64);
        /// <summary>
        /// Cars bound to a SwingVan. They are stepped separately and only while RailLive holds for
        /// them.
        /// </summary>
        readonly List<Car> _rails = new List<Car>(16);
        /// <summary>
        /// Rebuilt each frame by EnforceCarSeparation: one list per axis, direction and 8-unit lane
        /// band, holding the cars in that queue.
        /// </summary>
        readonly Dictionary<long, List<Car>> _laneMap = new Dictionary<long, List<Car>>();

        /// <summary>
        /// Shared materials created on first use by the properties below; the Unity null check
        /// there also recreates one that has been destroyed.
        /// </summary>
        static Material _trim;
        static Material _glass;
        static Material _chrome;
        static Material _check;
        static Material _head;
        static Material _tail;
        static Material _sign;

        /// <summary>
        /// Methods of SwingAnatomy found by reflection; they stay null when the type or methods are
        /// absent, and Whole and ResetAnatomy then fall back.
        /// </summary>
        static System.Reflection.MethodInfo _anatReset;
        static System.Reflection.MethodInfo _anatWhole;
        /// <summary>
        /// Set on the first lookup so the reflection search runs once, even when it finds nothing.
        /// </summary>
        static bool _anatLooked;

        /// <summary>
        /// Stand-still grid state: how many pooled lists are in use, whether a grid is active, and
        /// the centre and reach it was built for (reach 0 means the whole fleet).
        /// </summary>
        static int _stillUsed;
        static bool _stillOn;
        static float _stillX;
        static float _stillZ;
        static float _stillR;

        /// <summary>
        /// Car types with spawn weights p summing to 1; cruiser, crook and super have weight 0, so
        /// PickKind never chooses them and only KindNamed does. Dimensions are scaled in place by
        /// AtCarScale during static initialisation.
        /// </summary>
        public static readonly Kind[] Kinds = AtCarScale(new Kind[]
        {
            new Kind { k = "sedan", w = 15.4f, l = 38f, h = 7.1f, top = 10.6f, m = 1500f, p = 0.24f, colour = new Color(0.24f, 0.28f, 0.36f) },
            new Kind { k = "taxi", w = 15.9f, l = 39f, h = 7.6f, top = 11.3f, m = 1600f, p = 0.18f, colour = new Color(0.95f, 0.75f, 0.1f) },
            new Kind { k = "suv", w = 17.5f, l = 42f, h = 9.7f, top = 14.3f, m = 2500f, p = 0.14f, colour = new Color(0.16f, 0.17f, 0.19f) },
            new Kind { k = "compact", w = 14.6f, l = 31.6f, h = 7f, top = 10.35f, m = 1100f, p = 0.12f, colour = new Color(0.72f, 0.24f, 0.26f) },
            new Kind { k = "coupe", w = 15.8f, l = 36f, h = 6.95f, top = 10.3f, m = 1420f, p = 0.12f, colour = new Color(0.2f, 0.36f, 0.52f) },
            new Kind { k = "wagon", w = 16.1f, l = 41f, h = 8f, top = 11.9f, m = 1740f, p = 0.1f, colour = new Color(0.55f, 0.57f, 0.6f) },
            new Kind { k = "muscle", w = 16.8f, l = 40.5f, h = 6.95f, top = 10.35f, m = 1810f, p = 0.06f, colour = new Color(0.52f, 0.13f, 0.14f) },
            new Kind { k = "luxury", w = 16.4f, l = 42.5f, h = 7.3f, top = 10.9f, m = 1950f, p = 0.04f, colour = new Color(0.1f, 0.1f, 0.12f) },
            new Kind { k = "cruiser", w = 16.2f, l = 40f, h = 7.4f, top = 11f, m = 1800f, p = 0f, colour = new Color(0.86f, 0.87f, 0.9f) },
            new Kind { k = "crook", w = 16.2f, l = 40f, h = 7.4f, top = 11f, m = 1750f, p = 0f, colour = new Color(0.18f, 0.19f, 0.22f) },
            new Kind { k = "super", w = 17.8f, l = 41f, h = 6.95f, top = 10.3f, m = 1450f, p = 0f, colour = new Color(0.95f, 0.3f, 0.02f) },
        });

        /// <summary>
        /// Body materials cached by key: "taxi", "paint" plus a palette index, or "own" plus an RGB
        /// hex string.
        /// </summary>
        static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        /// <summary>
        /// Palette BodyMat picks from by index for non-taxi cars spawned without their own paint.
        /// </summary>
        static readonly Color[] BodyColours = new Color[]
        {
            Hex(0xD94F4F), Hex(0x4F7FD9), Hex(0xE8E8EC), Hex(0xE6C84F), Hex(0x50B070), Hex(0x2A2D33), Hex(0xD98F3F)
        };
        /// <summary>
        /// Spare lists for _laneMap, so the per-frame rebuild reuses them instead of allocating.
        /// </summary>
        static readonly List<List<Car>> _lanePool = new List<List<Car>>();
        /// <summary>
        /// Lowest cruise speed a scared car uses; public so other code can change it.
        /// </summary>
        public static float ScaredCruise = 230f;
        /// <summary>
        /// Stand-still grid: cell key to the cars whose padded square touches that cell.
        /// </summary>
        static readonly Dictionary<long, List<Car>> _still = new Dictionary<long, List<Car>>(256);
        /// <summary>
        /// Pool of lists behind _still; the first _stillUsed entries are the ones in use.
        /// </summary>
        static readonly List<List<Car>> _stillLists = new List<List<Car>>(256);
        /// <summary>
        /// Frame the grid was built on. StillAt ignores the grid on any other frame, so stale
        /// positions are never used.
        /// </summary>
        static int _stillFrame = -1;
        /// <summary>
        /// Returned for an empty grid cell so callers scan nothing instead of falling back to the
        /// full car list.
        /// </summary>
        static readonly List<Car> _stillNone = new List<Car>(0);

        /// <summary>
        /// Gravity in sim units per second squared. With CarMu it gives hard braking of 1.05 *
        /// 170.5 * 1.45, about 259.6, and corner speeds of sqrt(CarMu * CarGravity * radius).
        /// </summary>
        public static float CarGravity
        {
            get { return 170.5f; }
        }

        /// <summary>
        /// Length of a street line along the given axis: (CityRadius + 0.5) cells of that axis's
        /// size, stored in car.span.
        /// </summary>
        static float SpanOf(bool alongZ)
        {
            return (SwingCityBoxes.CityRadius + 0.5f) * (alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX);
        }

        /// <summary>
        /// Multiplies width, length, height and top of each entry in place; mass, weight and colour
        /// stay as written. A sedan's length of 38 becomes 42.56.
        /// </summary>
        static Kind[] AtCarScale(Kind[] source)
        {
            for (int i = 0; i < source.Length; i++)
            {
                source[i].w *= CarScale;
                source[i].l *= CarScale;
                source[i].h *= CarScale;
                source[i].top *= CarScale;
            }
            return source;
        }

        public IReadOnlyList<Car> Cars
        {
            get { return _cars; }
        }

        public float Clock
        {
            get { return _clock; }
        }

        /// <summary>
        /// Returns the car's slot if it already has one; otherwise claims the lowest free slot and
        /// bumps netGen, a byte that wraps after 255. Returns -1 for null or when all 256 slots are
        /// taken.
        /// </summary>
        public int NetSlotOf(Car c)
        {
            if (c == null)
                return -1;
            if (c.net >= 0)
                return c.net;
            for (int slot = 0; slot < NetSlots; slot++)
            {
                if (!_netUsed[slot])
                {
                    _netUsed[slot] = true;
                    c.net = slot;
                    c.netGen++;
                    return slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// While SwingNet.Following is set the slot flag stays set and only the car's own index is
        /// cleared. Out-of-range indices are never used to index the array.
        /// </summary>
        void NetFree(Car c)
        {
            if (c == null || c.net < 0)
                return;
            if (!SwingNet.Following && c.net < NetSlots)
                _netUsed[c.net] = false;
            c.net = -1;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the entry that slides into the freed index.
        /// The two kept cars stay listed and active; every other car is hidden and moved to
        /// _shelved.
        /// </summary>
        public void ShelveAllBut(Car keepA, Car keepB)
        {
            for (int i = _cars.Count - 1; i >= 0; i--)
            {
                Car car = _cars[i];
                if (car != null && car != keepA && car != keepB)
                {
                    _cars.RemoveAt(i);
                    if (car.root)
                        car.root.gameObject.SetActive(false);
                    _shelved.Add(car);
                }
            }
        }

        /// <summary>
        /// Reactivates shelved cars whose root still exists and relists them without duplicates;
        /// cars whose root is gone are dropped when the shelf is cleared.
        /// </summary>
        public void Unshelve()
        {
            foreach (Car car in _shelved)
            {
                if (car != null && car.root != null)
                {
                    car.root.gameObject.SetActive(true);
                    if (!_cars.Contains(car))
                        _cars.Add(car);
                }
            }
            _shelved.Clear();
        }

        public IReadOnlyList<Car> Rails
        {
            get { return _rails; }
        }

        public static SwingTraffic Instance { get; private set; }

        /// <summary>
        /// Static helpers such as Honked, Scare and the point queries reach the simulation through
        /// Instance and return early while it is null.
        /// </summary>
        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Start spawns the initial fleet with first set, so placement ignores visibility and
        /// centres on x 0 and z -CellZ.
        /// </summary>
        void Start()
        {
            SwingPlayerMotor motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor)
                _playerT = motor.transform;
            for (int i = 0; i < carCount; i++)
                _cars.Add(SpawnCar(true, null, null));
        }

        /// <summary>
        /// Weighted roll: subtract each weight from a value drawn in [0, total) and return the kind
        /// that takes it to zero or below. A roll of 0.3 passes sedan (0.06 left) and lands on
        /// taxi. Kinds[0] covers a roll that float rounding leaves slightly positive.
        /// </summary>
        static Kind PickKind()
        {
            float total = 0f;
            for (int i = 0; i < Kinds.Length; i++)
                total += Kinds[i].p;
            float roll = Random.value * total;
            for (int i = 0; i < Kinds.Length; i++)
            {
                roll -= Kinds[i].p;
                if (roll <= 0f)
                    return Kinds[i];
            }
            return Kinds[0];
        }

        /// <summary>
        /// Unknown names fall back to the first kind, sedan.
        /// </summary>
        static Kind KindNamed(string name)
        {
            for (int i = 0; i < Kinds.Length; i++)
            {
                if (Kinds[i].k == name)
                    return Kinds[i];
            }
            return Kinds[0];
        }

        /// <summary>
        /// Splits a 24-bit RGB integer into channels, for example 0x804020 into 128, 64 and 32,
        /// each divided by 255.
        /// </summary>
        static Color Hex(int rgb)
        {
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }

        /// <summary>
        /// Standard shader with smoothness set to 1 minus the given roughness.
        /// </summary>
        static Material Std(string name, Color c, float rough, float metal)
        {
            Material mat = new Material(Shader.Find("Standard")) { name = name, color = c };
            mat.SetFloat("_Glossiness", 1f - rough);
            mat.SetFloat("_Metallic", metal);
            return mat;
        }

        /// <summary>
        /// Falls back to the Standard shader when Unlit/Color cannot be found.
        /// </summary>
        static Material Unlit(string name, Color c)
        {
            Shader shader = Shader.Find("Unlit/Color");
            return new Material(shader ? shader : Shader.Find("Standard")) { name = name, color = c };
        }

        /// <summary>
        /// Like the six properties that follow, builds its material on first access and shares it
        /// across every car.
        /// </summary>
        static Material Trim
        {
            get
            {
                if (!_trim)
                    return _trim = Std("CarTrim", Hex(0x20262E), 0.8f, 0.2f);
                return _trim;
            }
        }

        static Material Glass
        {
            get
            {
                if (!_glass)
                    return _glass = Std("CarGlass", Hex(0x1A2230), 0.15f, 0.7f);
                return _glass;
            }
        }

        static Material Chrome
        {
            get
            {
                if (!_chrome)
                    return _chrome = Std("CarChrome", Hex(0xB9C2CC), 0.3f, 0.85f);
                return _chrome;
            }
        }

        static Material Check
        {
            get
            {
                if (!_check)
                    return _check = Std("CarCheck", Hex(0x141414), 0.6f, 0.2f);
                return _check;
            }
        }

        static Material Head
        {
            get
            {
                if (!_head)
                    return _head = Unlit("CarHead", Hex(0xFFF0CC));
                return _head;
            }
        }

        static Material Tail
        {
            get
            {
                if (!_tail)
                    return _tail = Unlit("CarTail", Hex(0xFF2A18));
                return _tail;
            }
        }

        static Material Sign
        {
            get
            {
                if (!_sign)
                    return _sign = Std("CarSign", Hex(0xF5B301), 0.4f, 0.1f);
                return _sign;
            }
        }

        /// <summary>
        /// Exposes the same instances whose colours Update changes each frame, so other lamps using
        /// them follow the night tint.
        /// </summary>
        public static Material LampHead
        {
            get { return Head; }
        }

        public static Material LampTail
        {
            get { return Tail; }
        }

        /// <summary>
        /// One material per distinct RGB value; alpha is not part of the key, so colours differing
        /// only in alpha share a material.
        /// </summary>
        static Material OwnMat(Color c)
        {
            string key = "own" + ColorUtility.ToHtmlStringRGB(c);
            Material mat;
            if (_mats.TryGetValue(key, out mat) && mat)
                return mat;
            mat = Std("Car_" + key, c, 0.22f, 0.55f);
            _mats[key] = mat;
            return mat;
        }

        /// <summary>
        /// Every taxi shares the "taxi" material whatever index is passed; other kinds share one
        /// material per palette index.
        /// </summary>
        static Material BodyMat(Kind k, int colourIdx)
        {
            string key = k.k == "taxi" ? "taxi" : "paint" + colourIdx.ToString();
            Material mat;
            if (_mats.TryGetValue(key, out mat) && mat)
                return mat;
            Color colour = k.k == "taxi" ? Hex(0xF5B301) : BodyColours[colourIdx];
            mat = Std("Car_" + key, colour, 0.22f, 0.55f);
            _mats[key] = mat;
            return mat;
        }

        public Car SpawnShell()
        {
            return SpawnShell(null, null);
        }

        /// <summary>
        /// The car is listed and stepped like any other, but with cruise 0 its target speed stays
        /// at zero, so it rests where PlaceNear put it until cruise is changed.
        /// </summary>
        public Car SpawnShell(string kind, Color? paint)
        {
            Car car = SpawnCar(true, kind, paint);
            car.speed = 0f;
            car.vel = 0f;
            car.cruise = 0f;
            _cars.Add(car);
            return car;
        }

        /// <summary>
        /// Not added to _cars, so Update never steps, writes or recycles it until Adopt lists it.
        /// </summary>
        public Car SpawnUnlisted(string kind, Color paint)
        {
            Car car = SpawnCar(true, kind, paint);
            car.speed = 0f;
            car.vel = 0f;
            car.cruise = 0f;
            car.parked = true;
            return car;
        }

        /// <summary>
        /// Lists a car as parked, so Update keeps it in queries but never steps it; already listed
        /// cars are left unchanged.
        /// </summary>
        public void Adopt(Car c)
        {
            if (c == null || _cars.Contains(c))
                return;
            c.parked = true;
            _cars.Add(c);
        }

        /// <summary>
        /// Drops the car from the list and frees its network slot but leaves its GameObject in the
        /// scene.
        /// </summary>
        public void Unlist(Car c)
        {
            if (c != null)
            {
                _cars.Remove(c);
                NetFree(c);
            }
        }

        public Car SpawnParkedShell()
        {
            return SpawnParkedShell(null, null);
        }

        /// <summary>
        /// A listed shell marked parked, so it is never stepped even though its cruise would later
        /// be nonzero.
        /// </summary>
        public Car SpawnParkedShell(string kind, Color? paint)
        {
            Car car = SpawnShell(kind, paint);
            car.parked = true;
            return car;
        }

        /// <summary>
        /// Turns a lane-bound car into a loose physics car with a matching world velocity, unless
        /// SwingNet.CarAsk returns true, in which case nothing changes locally.
        /// </summary>
        public void MakeDriverless(Car c)
        {
            if (c == null || c.loose)
                return;
            if (SwingNet.CarAsk(c, 2, 0f, 0f, 0f, 1f))
                return;
            float vx, vz;
            // On an arc the velocity is the derivative of the circle position: angular rate sweep
            // * speed / arcLength, times radius, along (-sin, cos) of the current angle.
            if (c.turn != null)
            {
                Turn turn = c.turn;
                float radius = turn.R(c);
                float arcLength = radius * Mathf.Abs(turn.sweep);
                float rate = turn.sweep * c.speed / Mathf.Max(1f, arcLength);
                float angle = turn.th0 + turn.sweep * Mathf.Min(1f, turn.s);
                vx = -Mathf.Sin(angle) * radius * rate;
                vz = Mathf.Cos(angle) * radius * rate;
                c.turn = null;
            }
            else
            {
                // On a straight the signed vel lies entirely on the travel axis; for example
                // alongZ with vel -100 gives (0, -100).
                vx = c.alongZ ? 0f : c.vel;
                vz = c.alongZ ? c.vel : 0f;
            }
            // Below a speed of 0.1 the heading comes from axis and direction instead of the
            // velocity: 0 for +Z, PI for -Z, PI/2 for +X and -PI/2 for -X.
            float yaw = vx * vx + vz * vz > 0.01f
                ? Mathf.Atan2(vx, vz)
                : c.alongZ ? (c.dir > 0f ? 0f : Mathf.PI) : (c.dir > 0f ? Mathf.PI * 0.5f : -Mathf.PI * 0.5f);
            SwingLooseCars.ReleaseDriverless(c, new Vector3(vx, 0f, vz), 0f, yaw);
        }

        /// <summary>
        /// Unlists the car, frees its slot, clears per-car state in the damage, occupant and
        /// street-prop systems, releases it from loose physics if needed, and destroys its
        /// GameObject.
        /// </summary>
        public void DespawnCar(Car c)
        {
            if (c == null)
                return;
            _cars.Remove(c);
            NetFree(c);
            SwingCarDamage.Forget(c);
            SwingTrafficOccupants.Forget(c);
            SwingStreetPropsDriver.Forget(c);
            if (c.loose)
                SwingLooseCars.Release(c);
            if (c.root)
                Destroy(c.root.gameObject);
        }

        /// <summary>
        /// Builds a car's body from primitives in unscaled units (dimensions divided by CarScale)
        /// under a child scaled by CarScale, with every local position and mesh size divided by U.
        /// ownPaint overrides only this car's copy of Kind, since Kind is a struct.
        /// </summary>
        Car SpawnCar(bool first, string kind = null, Color? ownPaint = null)
        {
            Car car = new Car { kind = kind != null ? KindNamed(kind) : PickKind() };
            if (ownPaint.HasValue)
                car.kind.colour = ownPaint.Value;
            Kind spec = car.kind;
            car.root = new GameObject("Car_" + spec.k).transform;
            car.root.SetParent(transform, false);
            Material paint = ownPaint.HasValue ? OwnMat(ownPaint.Value) : BodyMat(spec, Random.Range(0, BodyColours.Length));
            Transform body = new GameObject("StreetBody").transform;
            body.SetParent(car.root, false);
            body.localScale = Vector3.one * CarScale;

            float w = spec.w / CarScale;
            float l = spec.l / CarScale;
            float h = spec.h / CarScale;
            // Wheel radius per kind: 3.1 for suv, 2.2 for compact, 2.5 for the rest.
            float wheel = spec.k == "suv" ? 3.1f : spec.k == "compact" ? 2.2f : 2.5f;
            // Puts the body's underside at wheel minus 0.6, so it sits slightly below the wheel
            // tops.
            float bodyY = h * 0.5f - 0.6f + wheel;
            float cabinH = spec.k == "suv" ? 6.2f : 4.4f;
            float cabinL = spec.k == "suv" ? 19f : 16f;
            float cabinZ = spec.k == "suv" ? -1f : -2f;
            // Cabin sits on top of the body with 0.6 of overlap.
            float cabinY = bodyY + h * 0.5f + cabinH * 0.5f - 0.6f;
            float roofY = cabinY + cabinH * 0.5f;
            // Scaled wheel radius and ride height are kept on the car for later use by other
            // systems.
            car.wheelR = wheel * CarScale;
            car.ride = bodyY * CarScale;

            // Edge rounding is 42 percent of the body height, capped at 2.
            float corner = Mathf.Min(h * 0.42f, 2f);
            Shape(body, "Body", SwingPrimitives.RoundedBox(new Vector3(w, h, l) / U, corner / U, 10, 16), paint, 0f, bodyY, 0f);

            float deckH = 0.9f;
            float deckY = bodyY + h * 0.5f - deckH * 0.25f;
            // Deck length is half of what the cabin leaves of the body, minus 1.2. For a sedan
            // (length 38) that is (38 - 16) / 2 - 1.2 = 9.8, and the bonnet centre lands at -2 -
            // (8 + 4.9 + 0.4) = -15.3.
            float deckL = (l - cabinL) * 0.5f - 1.2f;
            for (int end = -1; end <= 1; end += 2)
            {
                Shape(body, end < 0 ? "Bonnet" : "Boot",
                    SwingPrimitives.RoundedBox(new Vector3(w - 1.6f, deckH, Mathf.Max(3f, deckL)) / U, 0.059171595f, 10, 16),
                    paint, 0f, deckY, cabinZ + end * (cabinL * 0.5f + Mathf.Max(3f, deckL) * 0.5f + 0.4f));
            }
            Shape(body, "Cabin", SwingPrimitives.Taper(new Vector3(w - 1.9f, cabinH, cabinL) / U, (w - 4.6f) / U, cabinL * 0.58f / U, 0.16272189f), Glass, 0f, cabinY, cabinZ);
            Shape(body, "Cap", SwingPrimitives.RoundedBox(new Vector3(w - 4.3f, 0.8f, cabinL * 0.6f) / U, 0.047337275f, 10, 16), paint, 0f, roofY, cabinZ + 1.1f);

            // Arches sit at 55 percent of wheel height above the underside, at the same 30 percent
            // length offset as the wheels.
            float archY = bodyY - h * 0.5f + wheel * 0.55f;
            for (int side = -1; side <= 1; side += 2)
            {
                Shape(body, "Sill", SwingPrimitives.RoundedBox(new Vector3(0.7f, 1.5f, l * 0.52f) / U, 0.044378698f, 10, 16), Trim, side * (w * 0.5f - 0.15f), bodyY - h * 0.5f + 0.9f, 0f);
                for (int end = -1; end <= 1; end += 2)
                    Shape(body, "Arch", SwingPrimitives.RoundedBox(new Vector3(0.9f, wheel * 1.5f, wheel * 2.5f) / U, 0.059171595f, 10, 16), Trim, side * (w * 0.5f - 0.1f), archY, end * (l * 0.3f));
            }

            // Wheels sit near the body sides and 30 percent of the length from centre; each gets a
            // tyre and a narrower chrome rim a little wider so it shows through.
            float wheelY = bodyY - h * 0.5f + 0.6f;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int end = -1; end <= 1; end += 2)
                {
                    float wx = side * (w * 0.5f - 0.5f);
                    float wz = end * (l * 0.3f);
                    Cyl(body, "Wheel", Trim, wheel, 1.7f, wx, wheelY, wz);
                    Cyl(body, "Rim", Chrome, wheel * 0.53f, 1.84f, wx, wheelY, wz);
                }
            }

            for (int end = -1; end <= 1; end += 2)
                Box(body, "Bumper", Chrome, w + 0.4f, 1.5f, 1.1f, 0f, bodyY - h * 0.5f + 1f, end * (l * 0.5f + 0.2f));

            // Taxis get a roof sign and checked bands along both sides.
            if (spec.k == "taxi")
            {
                Box(body, "Sign", Sign, 5.2f, 1.5f, 2f, 0f, roofY + 1f, cabinZ - 1.5f);
                for (int side = -1; side <= 1; side += 2)
                    Box(body, "Band", Check, 0.25f, 1.5f, l * 0.62f, side * (w * 0.5f + 0.05f), bodyY + 0.3f, 0f);
            }

            Box(body, "HeadBar", Head, w - 3f, 1.5f, 0.6f, 0f, bodyY + 0.2f, -l * 0.5f - 0.2f);
            Box(body, "TailBar", Tail, w - 3f, 1.2f, 0.6f, 0f, bodyY + 0.4f, l * 0.5f + 0.2f);
            for (int side = -1; side <= 1; side += 2)
            {
                Box(body, "Headlamp", Head, 3.1f, 1.35f, 0.72f, side * (w * 0.27f), bodyY + 0.25f, -l * 0.5f - 0.34f);
                Box(body, "Taillamp", Tail, 2.8f, 1.2f, 0.72f, side * (w * 0.29f), bodyY + 0.38f, l * 0.5f + 0.34f);
                Box(body, "Mirror", paint, 1.45f, 0.72f, 2f, side * (w * 0.5f + 0.72f), bodyY + h * 0.46f, -4f);
            }
            Box(body, "Grille", Trim, w * 0.48f, 1.35f, 0.42f, 0f, bodyY - 1f, -l * 0.5f - 0.42f);

            // Adds a light probe, tags the Cabin mesh as glass, attaches a shadow sized from the
            // scaled footprint, then places the car, which also sets its speeds.
            SwingDynamicLightProbe.Attach(car.root.gameObject, 0.22f, 12);
            SwingCarGlass.Tag(car.root, true, new string[] { "Cabin" });
            car.shadow = SwingCarShadow.Attach(car.root, spec.w, spec.l);
            PlaceNear(car, first);
            return car;
        }

        /// <summary>
        /// Mesh sizes are already divided by U by the callers, so only the position is converted
        /// here.
        /// </summary>
        static void Shape(Transform parent, string name, Mesh mesh, Material mat, float x, float y, float z, Vector3 euler = default(Vector3))
        {
            GameObject go = new GameObject(name, new System.Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localEulerAngles = euler;
        }

        /// <summary>
        /// Unit cube stretched to the given size; both position and size are converted by U.
        /// </summary>
        static void Box(Transform parent, string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            GameObject go = new GameObject(name, new System.Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(w, h, d) / U;
        }

        /// <summary>
        /// Rolled 90 degrees about Z so the cylinder's axis lies across the car, from side to side.
        /// </summary>
        static void Cyl(Transform parent, string name, Material mat, float r, float len, float x, float y, float z)
        {
            GameObject go = new GameObject(name, new System.Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            go.transform.localScale = new Vector3(r * 2f, len * 0.5f, r * 2f) / U;
        }

        /// <summary>
        /// Returns a loose or parked car to driving traffic: clears damage, gore and broken glass,
        /// resets rotation, shadow and anatomy, then either sends a SwingRazor car home or places
        /// the car afresh; in both cases it is listed at most once.
        /// </summary>
        public void RestoreToTraffic(Car c)
        {
            if (c == null || c.root == null)
                return;
            c.loose = false;
            c.parked = false;
            SwingCarDamage.Forget(c);
            SwingTrafficOccupants.ClearGore(c);
            SwingCarGore.ClearCar(c.root);
            c.root.rotation = Quaternion.identity;
            c.speed = 0f;
            c.vel = 0f;
            SwingCarGlass.RestoreAll(c.root);
            SwingCarShadow.Settle(c);
            ResetAnatomy(c);
            if (SwingRazor.Is(c))
            {
                SwingRazor.PutHome(c);
                if (!_cars.Contains(c))
                    _cars.Add(c);
                return;
            }
            PlaceNear(c, false);
            if (!_cars.Contains(c))
                _cars.Add(c);
        }

        /// <summary>
        /// The base car count, before the extras and network scaling applied in MatchFleetSize.
        /// </summary>
        public int Target
        {
            get { return carCount; }
        }

        /// <summary>
        /// Counts every listed car, including loose, parked and Broadway ones.
        /// </summary>
        public int LiveCount
        {
            get { return _cars.Count; }
        }

        void PlaceNear(Car c, bool first)
        {
            PlaceNear(c, first, 0);
        }

        /// <summary>
        /// Picks a fresh spot for a car and resets its driving state. Up to 24 tries choose a
        /// random axis, direction, a line within three of the focus line and a point 500 to 2500
        /// units away along the axis; each open stretch found gets up to six positions tested for
        /// visibility and room.
        /// </summary>
        void PlaceNear(Car c, bool first, int attempt)
        {
            // Focus is the player's detail centre in sim units, or the origin without a player;
            // SwingNet.FocusOf may replace it.
            Vector3 focus = _playerT ? SwingDetailFocus.Centre(_playerT.position) * U : Vector3.zero;
            float focusReach = 0f;
            SwingNet.FocusOf(_placeTurn++, ref focus, ref focusReach);
            // netGen is bumped on every placement as well as on each slot claim.
            c.netGen++;
            c.deadEnd = false;
            c.pendingForced = false;
            c.hasPending = false;
            c.turn = null;
            // int.MinValue means no junction has been decided, so TryTurn decides at the next one
            // it approaches.
            c.decidedK = int.MinValue;
            c.move = SwingLaneGraph.Move.None;

            // The first fleet centres on x 0 and z -CellZ rather than on the player.
            float aroundX = first ? 0f : focus.x;
            float aroundZ = first ? -SwingCityBoxes.CellZ : focus.z;
            bool placed = false;
            for (int tries = 0; tries < 24 && !placed; tries++)
            {
                c.alongZ = Random.value < 0.5f;
                c.dir = Random.value < 0.5f ? 1f : -1f;
                float cell = c.alongZ ? SwingCityBoxes.CellX : SwingCityBoxes.CellZ;
                int line = Mathf.RoundToInt((c.alongZ ? aroundX : aroundZ) / cell - 0.5f) + (Random.Range(0, 7) - 3);
                float along = (c.alongZ ? aroundZ : aroundX) + (Random.value < 0.5f ? -1f : 1f) * (500f + Random.value * 2000f);
                int stretch;
                if (OpenStretchNear(c.alongZ, line, along, out stretch))
                {
                    SetOnStretch(c, line, stretch);
                    for (int shuffle = 0; shuffle < 6 && !placed; shuffle++)
                    {
                        // The first fleet is placed regardless of sight. Rails additionally need
                        // both nose and tail hidden, and every spot must pass SpotEmpty; a failed
                        // spot is redrawn inside the same stretch.
                        placed = first || SwingBystanders.OutOfSight(c.WorldPos, 1.4f);
                        if (placed && c.IsRail && !RailSpotHidden(c))
                            placed = false;
                        if (placed)
                            placed = SpotEmpty(c);
                        if (!placed)
                            PosInStretch(c, stretch);
                    }
                }
            }
            // Fallbacks: a random open stretch anywhere that is out of sight, then one that need
            // not be hidden; if both fail the car becomes a stopped dead end that Recycle can
            // retry.
            if (!placed && !first)
                placed = AnyStretch(c, focus, true);
            if (!placed)
                placed = AnyStretch(c, focus, false);
            if (!placed)
            {
                c.deadEnd = true;
                c.speed = 0f;
                c.vel = 0f;
            }

            // Rails cruise within 12 percent of their own railCruise; other cars pick 90 to 175.
            // Write with dt 0 then snaps the transform, and with no previous position the yaw
            // follows the axis.
            c.cruise = c.railCruise > 0f ? c.railCruise * Random.Range(0.88f, 1.12f) : Random.Range(90f, 175f);
            c.speed = c.deadEnd ? 0f : c.cruise;
            c.vel = c.speed * c.dir;
            c.jamT = 0f;
            c.panic = false;
            c.react = 0f;
            c.loose = false;
            c.scaredT = 0f;
            c.hasPreviousWorld = false;
            Write(c, 0f);
        }

        /// <summary>
        /// Searches stretch indices outward from the one containing along: start, start+1, start-1,
        /// up to start±4, taking the forward index first at each distance. Returns false with k 0
        /// when none of the nine is open.
        /// </summary>
        static bool OpenStretchNear(bool alongZ, int line, float along, out int k)
        {
            int start = SwingLaneGraph.StretchOf(alongZ, along);
            for (int step = 0; step <= 4; step++)
            {
                if (SwingLaneGraph.Open(alongZ, line, start + step))
                {
                    k = start + step;
                    return true;
                }
                if (step > 0 && SwingLaneGraph.Open(alongZ, line, start - step))
                {
                    k = start - step;
                    return true;
                }
            }
            k = 0;
            return false;
        }

        /// <summary>
        /// The line index is on the cross axis, so the street centre comes from the other axis. A
        /// random lane index gives the lane coordinate, laneGoal matches it so the car does not
        /// drift, and a position inside the stretch is drawn.
        /// </summary>
        static void SetOnStretch(Car c, int line, int k)
        {
            float street = SwingLaneGraph.CentreOf(!c.alongZ, line);
            c.laneIdx = Random.Range(0, SwingRoads.LaneCount(c.alongZ));
            c.lane = SwingRoads.LaneAt(c.alongZ, street, c.dir, c.laneIdx);
            c.laneGoal = c.lane;
            c.span = SpanOf(c.alongZ);
            PosInStretch(c, k);
        }

        /// <summary>
        /// Keeps the car clear of both junction boxes: margin is the junction half-width plus the
        /// car's nose, tail and 4. An ordinary car gets JunctionHalf + 47.68. When the stretch is
        /// too short for that margin the midpoint is used.
        /// </summary>
        static void PosInStretch(Car c, int k)
        {
            float margin = SwingRoads.JunctionHalf(c.alongZ) + c.NoseReach + c.TailReach + 4f;
            float from = SwingLaneGraph.CentreOf(c.alongZ, k) + margin;
            float to = SwingLaneGraph.CentreOf(c.alongZ, k + 1) - margin;
            c.pos = to > from ? Mathf.Lerp(from, to, Random.value) : (from + to) * 0.5f;
        }

        /// <summary>
        /// Rejects a spot with another driving car within 6 lane units and too close along the axis
        /// (96.096 for ordinary cars, 52.416 plus the new car's length for rails), a live rail too
        /// close given both lengths, or a loose car within 26.208. Direction is not considered.
        /// </summary>
        bool SpotEmpty(Car c)
        {
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != c && !other.loose && !other.parked && !other.bway && other.alongZ == c.alongZ && Mathf.Abs(other.lane - c.lane) <= 6f)
                {
                    if (Mathf.Abs(other.pos - c.pos) < (c.IsRail ? 52.416004f + c.NoseReach + c.TailReach : 96.096f))
                        return false;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != c && RailLive(rail) && rail.alongZ == c.alongZ && Mathf.Abs(rail.lane - c.lane) <= 6f)
                {
                    if (Mathf.Abs(rail.pos - c.pos) < 52.416004f + rail.NoseReach + rail.TailReach + (c.IsRail ? c.NoseReach + c.TailReach : CarL))
                        return false;
                }
            }
            return !SwingLooseCars.LooseCarAt(c.WorldPos.x, c.WorldPos.z, 26.208002f);
        }

        /// <summary>
        /// Up to 60 random picks across the whole lane grid. Line picks include the top index I1 or
        /// J1; stretch picks exclude it, so stretch + 1 stays inside the grid.
        /// </summary>
        bool AnyStretch(Car c, Vector3 p, bool hidden)
        {
            for (int tries = 0; tries < 60; tries++)
            {
                c.alongZ = Random.value < 0.5f;
                c.dir = Random.value < 0.5f ? 1f : -1f;
                int line = c.alongZ
                    ? Random.Range(SwingLaneGraph.I0, SwingLaneGraph.I1 + 1)
                    : Random.Range(SwingLaneGraph.J0, SwingLaneGraph.J1 + 1);
                int stretch = c.alongZ
                    ? Random.Range(SwingLaneGraph.J0, SwingLaneGraph.J1)
                    : Random.Range(SwingLaneGraph.I0, SwingLaneGraph.I1);
                if (SwingLaneGraph.Open(c.alongZ, line, stretch))
                {
                    SetOnStretch(c, line, stretch);
                    if (!hidden || SwingBystanders.OutOfSight(c.WorldPos, 1.4f))
                    {
                        if (SpotEmpty(c))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each junction's cycle is delayed by its distance from the origin divided by TlCruise.
        /// The double modulo maps negative times into [0, TlCycle): clock 3 with offset -10 gives
        /// -7, then 8.
        /// </summary>
        float TlPhase(int gx, int gz)
        {
            float offset = -(gx * SwingCityBoxes.CellX + gz * SwingCityBoxes.CellZ) / TlCruise;
            return ((_clock + offset) % TlCycle + TlCycle) % TlCycle;
        }

        /// <summary>
        /// Z-axis traffic has green while the phase is below half the cycle, X-axis traffic in the
        /// other half; the last TlAmber seconds of each green half are amber. Phase 6 on Z is past
        /// 7.5 - 2.4 = 5.1, so amber; phase 9 on X is 1.5 into its half, so green.
        /// </summary>
        public string TlState(int gx, int gz, bool axisZ)
        {
            float phase = TlPhase(gx, gz);
            float half = TlCycle * 0.5f;
            if (!(axisZ ? phase < half : phase >= half))
                return "red";
            if (!((axisZ ? phase : phase - half) > half - TlAmber))
                return "green";
            return "amber";
        }

        /// <summary>
        /// During replay nothing is stepped, written or recycled, and the lamp colours are not
        /// retinted.
        /// </summary>
        void Update()
        {
            if (SwingReplay.Replaying)
                return;
            float night = SwingTimeOfDay.LampNight;
            // Lamp materials brighten from a dim base towards full colour as LampNight rises from
            // 0 to 1.
            Head.color = new Color(0.3f + 0.7f * night, 0.3f + 0.64f * night, 0.3f + 0.5f * night);
            Tail.color = new Color(0.3f + 0.7f * night, 0.06f + 0.1f * night, 0.04f + 0.05f * night);
            // Frame time is capped at 0.033 seconds so a hitch cannot move cars far in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            if (SwingNet.Following)
            {
                // In follow mode the network supplies car states and the signal clock; none of the
                // local stepping, separation or recycling runs.
                _clock = SwingNet.FollowCars(this, _clock, dt);
                return;
            }
            _clock += dt;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car car = _cars[i];
                // struckT counts down for every listed car, including those not being stepped.
                if (car.struckT > 0f)
                    car.struckT -= dt;
                if (!car.loose && !car.parked && !car.bway)
                    StepCar(car, dt);
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (RailLive(rail))
                {
                    // A rail never runs faster than its van currently reports, so a van slowed by
                    // other systems holds its rail back.
                    if (rail.truck.speed < rail.speed)
                        rail.speed = rail.truck.speed;
                    StepCar(rail, dt);
                }
            }
            // Overlaps are resolved after all cars have moved and before any transform is written,
            // so the written positions are already separated.
            EnforceCarSeparation();
            SeparateRails();
            for (int i = 0; i < _cars.Count; i++)
            {
                if (!_cars[i].loose && !_cars[i].parked && !_cars[i].bway)
                    Write(_cars[i], dt);
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                if (RailLive(_rails[i]))
                {
                    Write(_rails[i], dt);
                    SyncRail(_rails[i]);
                }
            }
            Recycle();
            MatchFleetSize();
        }

        /// <summary>
        /// Adds or removes at most two driving cars per frame towards the target. Removal takes the
        /// last listed driving car hidden from view and stops early when none is hidden. With
        /// carCount 72 near Times Square the target is 120; a host with two players doubles it to
        /// 240, clamped to 200.
        /// </summary>
        void MatchFleetSize()
        {
            int want = Mathf.Clamp(carCount + (SwingBystanders.NearTimesSquare() ? 48 : 0), 8, NetSlots);
            if (SwingNet.InRoom && SwingNet.Authority)
                want = Mathf.Clamp(want * SwingNet.Players, 8, 200);
            int driving = 0;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car car = _cars[i];
                if (!car.loose && !car.parked && !car.bway)
                    driving++;
            }
            for (int added = 0; driving < want && added < 2; added++, driving++)
                _cars.Add(SpawnCar(false, null, null));
            for (int removed = 0; driving > want && removed < 2; driving--, removed++)
            {
                int victim = -1;
                for (int i = _cars.Count - 1; i >= 0; i--)
                {
                    Car car = _cars[i];
                    if (!car.loose && !car.parked && !car.bway && SwingBystanders.HiddenFromView(car.WorldPos))
                    {
                        victim = i;
                        break;
                    }
                }
                if (victim < 0)
                    break;
                DespawnCar(_cars[victim]);
            }
        }

        /// <summary>
        /// Steps a car on a straight: arcs are handled by AdvanceTurn and dead ends stop. Otherwise
        /// the gap to the nearest obstacle, combining the car ahead, the junction and any blocked
        /// turn exit, sets a target speed that is approached by easing or by hard braking.
        /// </summary>
        void StepCar(Car c, float dt)
        {
            if (c.turn != null)
            {
                AdvanceTurn(c, dt);
                return;
            }
            if (c.deadEnd)
            {
                c.speed = 0f;
                c.vel = 0f;
                return;
            }
            TryTurn(c, dt);
            bool scared = c.scaredT > 0f;
            if (scared)
                c.scaredT -= dt;
            // Following covers vehicles, props and walkers ahead; JunctionGap covers stop lines,
            // signals and box-blocking, and the smaller wins.
            float gap = Following(c);
            float junctionGap = JunctionGap(c, scared);
            if (junctionGap < gap)
                gap = junctionGap;
            if (c.hasPending && c.move != SwingLaneGraph.Move.Back)
            {
                // For a pending left or right turn, once within radius + 40 of the trigger with
                // the exit blocked, the car must stop where the arc would start (radius before the
                // trigger, 6 more for rails).
                float toTrigger = (c.pendingTrigger - c.pos) * c.dir;
                float radius = c.TurnRadius;
                if (toTrigger < radius + 40f && !TurnExitClear(c, c.pendingTrigger, c.pendingDir))
                    gap = Mathf.Min(gap, Mathf.Max(0f, toTrigger - radius - (c.IsRail ? 6f : 0f)));
            }
            else if (c.hasPending)
            {
                // For a pending U-turn the car may roll up to 7 units past the U-turn start while
                // the far lane is busy.
                float cell = c.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
                float toStart = (UTurnStart(c, (c.decidedK + 0.5f) * cell) - c.pos) * c.dir;
                if (!TurnBackClear(c, (c.decidedK + 0.5f) * cell))
                    gap = Mathf.Min(gap, Mathf.Max(0f, toStart + 7f));
            }
            if (gap < 0f)
                gap = 0f;

            // Comfortable distance grows with speed: at speed 100 it is 7 + 105 = 112. With a gap
            // of 60 the target is cruise * (60 - 7) / 105, about half of cruise.
            float comfort = StopGap + c.speed * CarMu;
            // Scared cars cruise at least ScaredCruise; otherwise, while the power-grid job is
            // live, the blackout streets may change the cruise.
            float cruise = scared ? Mathf.Max(c.cruise, ScaredCruise) : c.cruise;
            if (!scared && SwingJobPowerGrid.Live)
                cruise = SwingBlackoutStreets.Cruise(c, cruise);
            float target = gap >= comfort ? cruise : cruise * Mathf.Clamp01((gap - StopGap) / Mathf.Max(1f, comfort - StopGap));
            // A scared car boxed in tries to move away from the threat about once every 12 frames,
            // with frames staggered by lane index, and only when it is not already changing lanes.
            if (scared && gap < comfort && Mathf.Abs(c.laneGoal - c.lane) < 0.6f && (Time.frameCount + c.laneIdx) % 12 == 0)
                TryLaneAway(c, c.scaredFrom);

            // A car starting from near rest waits a random 0.18 to 0.73 seconds before pulling
            // away. The delay is drawn once per stop and cleared as soon as the car is moving or
            // no longer needs to accelerate.
            if (!scared && c.speed < 4f && target > c.speed + 8f)
            {
                if (!c.hasPullDelay)
                {
                    c.pullDelay = 0.18f + Random.value * 0.55f;
                    c.hasPullDelay = true;
                }
                c.pullT += dt;
                if (c.pullT < c.pullDelay)
                    target = 0f;
            }
            else
            {
                c.pullT = 0f;
                c.hasPullDelay = false;
            }

            // Needed deceleration is v squared over twice the gap. Panic starts above 55 percent
            // of hard braking (about 142.8) and ends below 25 percent (about 64.9), so the state
            // does not flicker. At speed 150 and gap 70 the need is about 160.7, which starts a
            // panic.
            float hardBrake = CarMu * CarGravity * 1.45f;
            float needed = gap > 0.5f ? c.speed * c.speed / (2f * gap) : float.PositiveInfinity;
            c.react = Mathf.Max(0f, c.react - dt);
            if (needed > hardBrake * 0.55f && !c.panic)
            {
                c.panic = true;
                // Hard braking begins only after a random 0.22 to 0.38 second reaction time; until
                // then the normal easing still applies.
                c.react = 0.22f + Random.value * 0.16f;
            }
            else if (needed < hardBrake * 0.25f)
            {
                c.panic = false;
            }
            if (c.panic && c.react <= 0f)
            {
                c.speed = Mathf.Max(0f, c.speed - hardBrake * dt);
                c.skid = 1f;
            }
            else
            {
                c.skid = Mathf.Max(0f, c.skid - dt * 2f);
                // Acceleration rate is 1.6 divided by mass relative to 1500, so an suv (ratio
                // about 1.67) eases at about 0.96 per second; rails cap the ratio at 3. Speed
                // moves towards the target by that fraction of the difference per second.
                float accel = 1.6f / (c.IsRail ? Mathf.Min(c.MassRatio, 3f) : c.MassRatio);
                float brake = BrakeRate;
                if (scared)
                    accel = 4.2f;
                c.speed += (target - c.speed) * Mathf.Min(1f, dt * (target < c.speed ? brake : accel));
            }
            // Lane drifting may raise the speed, so vel and pos are derived only after it.
            JamLaneChange(c, dt, gap);
            c.vel = c.speed * c.dir;
            c.pos += c.vel * dt;
        }

        /// <summary>
        /// Returns the free distance before the next junction's stop line, or infinity when the car
        /// may cross. The next junction is found by ceiling the cell index when moving forwards and
        /// flooring it when moving backwards: with cell 200 and pos 130, that is the centre at 300
        /// going forwards and at 100 going backwards.
        /// </summary>
        float JunctionGap(Car c, bool scared)
        {
            float cell = c.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            int k = c.dir > 0f ? Mathf.CeilToInt(c.pos / cell - 0.5f) : Mathf.FloorToInt(c.pos / cell - 0.5f);
            float centre = (k + 0.5f) * cell;
            int line = SwingLaneGraph.LineOf(c.alongZ, c.lane);
            float gap = (centre - c.pos) * c.dir - StopDist(c, line, k, c.dir) - c.NoseReach;
            // Junctions already passed or more than 524.16 away impose nothing.
            if (gap <= 0f || gap >= 524.16003f)
                return float.PositiveInfinity;
            // A decision whose move the lane graph no longer allows is forgotten, and the car then
            // stops at the line until TryTurn decides again.
            if (c.decidedK == k && c.move != SwingLaneGraph.Move.None && !SwingLaneGraph.Way(c.alongZ, line, c.dir, k, c.move))
            {
                c.decidedK = int.MinValue;
                c.hasPending = false;
                c.move = SwingLaneGraph.Move.None;
            }
            // Until a move is decided for this junction the car treats the stop line as closed.
            if (c.decidedK != k)
                return gap;
            if (!scared)
            {
                float signalGap = SignalGap(c);
                if (signalGap >= 0f)
                    return signalGap;
            }
            // Scared cars ignore signals and oncoming traffic but still wait for room beyond the
            // junction and for clear Broadway joins.
            if (!ExitRoom(c, k, centre, line))
                return gap;
            if (!scared)
            {
                if (c.move == SwingLaneGraph.Move.Left || c.move == SwingLaneGraph.Move.Back)
                {
                    if (Oncoming(c, centre, line))
                        return gap;
                }
            }
            // The join lookup takes x index first, so the line and junction indices are swapped
            // for cars moving along Z.
            int join = SwingBroadwayJoins.IndexOf(c.alongZ ? line : k, c.alongZ ? k : line);
            if (join >= 0 && BroadwayInside(SwingBroadwayJoins.Joins[join]))
                return gap;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// True when any Broadway car, located by its transform, is inside the join's area.
        /// </summary>
        bool BroadwayInside(SwingBroadwayJoins.Join J)
        {
            for (int i = 0; i < _cars.Count; i++)
            {
                Car car = _cars[i];
                if (car.bway && !car.loose && car.root != null)
                {
                    Vector3 at = car.root.position * U;
                    if (SwingBroadwayJoins.Inside(J, new Vector2(at.x, at.z), true))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stop-line offset supplied by the Broadway join data for junction (x index, z index),
        /// given the travel axis and direction.
        /// </summary>
        static float StopDist(Car c, int line, int k, float dir)
        {
            return SwingBroadwayJoins.StopFrom(c.alongZ ? line : k, c.alongZ ? k : line, c.alongZ, dir);
        }

        /// <summary>
        /// Turns and U-turns delegate to their own exit tests. Going straight, the car needs the
        /// stretch just beyond the far stop line clear of slow (25 or less) same-direction cars and
        /// rails long enough to hold it, plus no loose car at its exit point, so it does not stop
        /// inside the box.
        /// </summary>
        bool ExitRoom(Car c, int k, float centre, int line)
        {
            if (c.move == SwingLaneGraph.Move.Right || c.move == SwingLaneGraph.Move.Left)
                return TurnExitClear(c, c.pendingTrigger, c.pendingDir);
            if (c.move == SwingLaneGraph.Move.Back)
                return TurnBackClear(c, centre);
            float farStop = StopDist(c, line, k, -c.dir);
            float from = farStop - 2f;
            float to = farStop + c.NoseReach + c.TailReach + 14f;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != c && !other.loose && !other.parked && !other.bway && other.turn == null && other.alongZ == c.alongZ && other.dir == c.dir && Mathf.Abs(other.lane - c.lane) <= 6f && other.speed <= 25f)
                {
                    float past = (other.pos - centre) * c.dir;
                    if (past + other.NoseReach > from && past - other.TailReach < to)
                        return false;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != c && RailLive(rail) && rail.turn == null && rail.alongZ == c.alongZ && rail.dir == c.dir && Mathf.Abs(rail.lane - c.lane) <= 6f && rail.speed <= 25f)
                {
                    float past = (rail.pos - centre) * c.dir;
                    if (past + rail.NoseReach > from && past - rail.TailReach < to)
                        return false;
                }
            }
            float exitAt = centre + c.dir * (farStop + c.NoseReach);
            return !SwingLooseCars.LooseCarAt(c.alongZ ? c.lane : exitAt, c.alongZ ? exitAt : c.lane, 17.472f);
        }

        /// <summary>
        /// Left turns and U-turns yield to a non-turning opposing car on the same street that is
        /// inside the box or will reach it soon: within half-width plus 3 seconds of its speed plus
        /// 40. Nearly stopped cars (under 6) still outside the box are ignored.
        /// </summary>
        bool Oncoming(Car c, float centre, int line)
        {
            float half = SwingRoads.JunctionHalf(c.alongZ);
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != c && !other.loose && !other.parked && !other.bway && other.turn == null && other.alongZ == c.alongZ && other.dir == -c.dir && SwingLaneGraph.LineOf(other.alongZ, other.lane) == line)
                {
                    float toCentre = (centre - other.pos) * other.dir;
                    if (toCentre < -half || toCentre > half + other.speed * 3f + 40f)
                        continue;
                    if (other.speed < 6f && toCentre > half)
                        continue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides a junction's move once the car is inside StopDist + NoseReach + 260 before its
        /// centre, then starts the pending manoeuvre when the car reaches its trigger and the way
        /// is clear.
        /// </summary>
        void TryTurn(Car u, float dt)
        {
            if (u.turnCd > 0f)
                u.turnCd -= dt;
            float cell = u.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            int k = u.dir > 0f ? Mathf.CeilToInt(u.pos / cell - 0.5f) : Mathf.FloorToInt(u.pos / cell - 0.5f);
            float centre = (k + 0.5f) * cell;
            if (u.decidedK != k)
            {
                float toCentre = (centre - u.pos) * u.dir;
                if (toCentre > 0f && toCentre < StopDist(u, SwingLaneGraph.LineOf(u.alongZ, u.lane), k, u.dir) + u.NoseReach + 260f)
                {
                    u.decidedK = k;
                    Decide(u, k, centre);
                }
            }
            if (!u.hasPending || u.turn != null)
                return;
            if (u.move == SwingLaneGraph.Move.Back)
            {
                // A U-turn starts within 9 units of its start point, once the far lane is clear.
                if ((UTurnStart(u, centre) - u.pos) * u.dir <= 9f && TurnBackClear(u, centre))
                {
                    BeginUTurn(u, centre);
                    u.hasPending = false;
                    u.pendingForced = false;
                }
                return;
            }
            float trigger = u.pendingTrigger;
            // The trigger is the exit street's lane coordinate on this car's axis; the arc starts
            // TurnRadius before it. Rails also need ArcClear, and the exit span is measured on the
            // other axis.
            if ((trigger - u.pos) * u.dir <= u.TurnRadius && TurnExitClear(u, trigger, u.pendingDir))
            {
                if (!u.IsRail || ArcClear(u, trigger, u.pendingDir))
                {
                    BeginTurn(u, trigger, u.pendingDir, SpanOf(!u.alongZ));
                    u.hasPending = false;
                    u.pendingForced = false;
                }
            }
        }

        /// <summary>
        /// Chooses the move at junction k. With no way open the car turns back; with straight
        /// closed it must turn; otherwise, once turnCd has run out, it turns with a 35 percent
        /// chance, choosing right when only right is open and fifty-fifty when both are. Rolls 0.2
        /// then 0.7 with both open give Left.
        /// </summary>
        void Decide(Car u, int k, float centreA)
        {
            bool alongZ = u.alongZ;
            int line = SwingLaneGraph.LineOf(alongZ, u.lane);
            bool straight = SwingLaneGraph.Way(alongZ, line, u.dir, k, SwingLaneGraph.Move.Straight);
            bool right = SwingLaneGraph.Way(alongZ, line, u.dir, k, SwingLaneGraph.Move.Right);
            bool left = SwingLaneGraph.Way(alongZ, line, u.dir, k, SwingLaneGraph.Move.Left);
            SwingLaneGraph.Move move = SwingLaneGraph.Move.Straight;
            if (!straight && !right && !left)
                move = SwingLaneGraph.Move.Back;
            else if (!straight || ((right | left) && u.turnCd <= 0f && Random.value < 0.35f))
                move = right && (!left || Random.value < 0.5f) ? SwingLaneGraph.Move.Right : SwingLaneGraph.Move.Left;

            int lanes = SwingRoads.LaneCount(alongZ);
            int crossLanes = SwingRoads.LaneCount(!alongZ);
            // On multi-lane streets a rail turns only from the edge lane on the side of the turn;
            // otherwise it goes straight when it can, or moves its goal to that edge lane.
            if (u.IsRail && lanes > 1)
            {
                if (move == SwingLaneGraph.Move.Right || move == SwingLaneGraph.Move.Left)
                {
                    bool inTurnLane = move == SwingLaneGraph.Move.Right ? u.laneIdx >= lanes - 1 : u.laneIdx == 0;
                    if (!inTurnLane && straight)
                    {
                        move = SwingLaneGraph.Move.Straight;
                    }
                    else if (!inTurnLane)
                    {
                        float street = SwingLaneGraph.CentreOf(!alongZ, line);
                        u.laneIdx = move == SwingLaneGraph.Move.Right ? lanes - 1 : 0;
                        u.laneGoal = SwingRoads.LaneAt(alongZ, street, u.dir, u.laneIdx);
                    }
                }
            }

            u.move = move;
            // pendingForced records that straight was not an option; hasPending is set for every
            // move except straight.
            u.pendingForced = !straight;
            u.hasPending = move != SwingLaneGraph.Move.Straight;
            if (move == SwingLaneGraph.Move.Right || move == SwingLaneGraph.Move.Left)
            {
                // A turn exits into the cross street's edge lane on the turn's side (right uses
                // the last index, left index 0), and pendingTrigger is that lane's coordinate
                // along this car's axis.
                float newDir = SwingLaneGraph.TurnDir(alongZ, u.dir, move == SwingLaneGraph.Move.Right);
                u.pendingIdx = move == SwingLaneGraph.Move.Right ? crossLanes - 1 : 0;
                u.pendingTrigger = SwingRoads.LaneAt(!alongZ, centreA, newDir, u.pendingIdx);
                u.pendingDir = newDir;
                return;
            }
            // A U-turn targets the last lane of the opposite direction, with the junction centre
            // as reference.
            if (move == SwingLaneGraph.Move.Back)
            {
                u.pendingIdx = lanes - 1;
                u.pendingDir = -u.dir;
                u.pendingTrigger = centreA;
            }
        }

        /// <summary>
        /// Half the cross distance between the current lane and the far opposite lane, with 12 as
        /// the least value.
        /// </summary>
        static float UTurnR(Car u)
        {
            float street = SwingLaneGraph.CentreOf(!u.alongZ, SwingLaneGraph.LineOf(u.alongZ, u.lane));
            float backLane = SwingRoads.LaneAt(u.alongZ, street, -u.dir, SwingRoads.LaneCount(u.alongZ) - 1);
            return Mathf.Max(12f, Mathf.Abs(u.lane - backLane) * 0.5f);
        }

        /// <summary>
        /// Start is the junction centre when the box is wide enough for the U-turn circle plus the
        /// nose and 8; otherwise it moves back by the shortfall. Junction half 30, radius 20 and
        /// nose 21.84 put it 19.84 before the centre.
        /// </summary>
        static float UTurnStart(Car u, float centreA)
        {
            return centreA + u.dir * Mathf.Min(0f, SwingRoads.JunctionHalf(u.alongZ) - UTurnR(u) - u.NoseReach - 8f);
        }

        /// <summary>
        /// Blocks the U-turn while an opposing non-turning car in the far lane is within 87.36 past
        /// the start, or will reach it within 2.5 seconds plus one car length, or while a loose car
        /// sits within 21.84 of the start.
        /// </summary>
        bool TurnBackClear(Car u, float centreA)
        {
            float street = SwingLaneGraph.CentreOf(!u.alongZ, SwingLaneGraph.LineOf(u.alongZ, u.lane));
            float backLane = SwingRoads.LaneAt(u.alongZ, street, -u.dir, SwingRoads.LaneCount(u.alongZ) - 1);
            float start = UTurnStart(u, centreA);
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != u && !other.loose && !other.parked && !other.bway && other.turn == null && other.alongZ == u.alongZ && other.dir == -u.dir && Mathf.Abs(other.lane - backLane) <= 8f)
                {
                    float ahead = (other.pos - start) * -u.dir;
                    if (ahead > -other.speed * 2.5f - CarL && ahead < 87.36f)
                        return false;
                }
            }
            return !SwingLooseCars.LooseCarAt(u.alongZ ? backLane : start, u.alongZ ? start : backLane, 21.84f);
        }

        /// <summary>
        /// Builds a half circle between the current lane and the far opposite lane, centred between
        /// them. Its start is held back so the circle ends at least 2 inside the junction box, and
        /// the car exits at the same along position, facing the other way.
        /// </summary>
        void BeginUTurn(Car u, float centreA)
        {
            float street = SwingLaneGraph.CentreOf(!u.alongZ, SwingLaneGraph.LineOf(u.alongZ, u.lane));
            int backIdx = SwingRoads.LaneCount(u.alongZ) - 1;
            float backLane = SwingRoads.LaneAt(u.alongZ, street, -u.dir, backIdx);
            float radius = Mathf.Abs(backLane - u.lane) * 0.5f;
            float at = u.pos;
            float latest = centreA + u.dir * (SwingRoads.JunctionHalf(u.alongZ) - radius - 2f);
            if ((at - latest) * u.dir > 0f)
                at = latest;
            float midLane = (backLane + u.lane) * 0.5f;
            float cx = u.alongZ ? midLane : at;
            float cz = u.alongZ ? at : midLane;
            float px = u.alongZ ? u.lane : at;
            float th0 = Mathf.Atan2((u.alongZ ? at : u.lane) - cz, px - cx);
            float fx = u.alongZ ? 0f : u.dir;
            float fz = u.alongZ ? u.dir : 0f;
            // Picks the sweep sign whose starting tangent, (-sin, cos) of th0, points along the
            // car's current heading.
            float sweep = -Mathf.Sin(th0) * fx + Mathf.Cos(th0) * fz >= 0f ? Mathf.PI : -Mathf.PI;
            u.turn = new Turn
            {
                cx = cx,
                cz = cz,
                th0 = th0,
                sweep = sweep,
                s = 0f,
                r = Mathf.Max(1f, radius),
                ndir = -u.dir,
                nAlongZ = u.alongZ,
                nLane = backLane,
                nPos = at,
                nSpan = SpanOf(u.alongZ),
                nIdx = backIdx
            };
            u.decidedK = int.MinValue;
        }

        /// <summary>
        /// Builds a quarter circle from the current lane into the exit lane t. Going along Z in
        /// direction +1 on lane 100 with t 500, new direction +1 and radius 34: entry (100, 466),
        /// centre (134, 466), exit (134, 500), th0 = PI and a sweep of -PI/2.
        /// </summary>
        void BeginTurn(Car u, float t, float ndir, float newSpan)
        {
            float fx = u.alongZ ? 0f : u.dir;
            float fz = u.alongZ ? u.dir : 0f;
            float nx = u.alongZ ? ndir : 0f;
            float nz = u.alongZ ? 0f : ndir;
            float px = u.alongZ ? u.lane : t;
            float pz = u.alongZ ? t : u.lane;
            float radius = u.TurnRadius;
            float cx = px - fx * radius + nx * radius;
            float cz = pz - fz * radius + nz * radius;
            float th0 = Mathf.Atan2(pz - fz * radius - cz, px - fx * radius - cx);
            float sweep = Mathf.Atan2(pz + nz * radius - cz, px + nx * radius - cx) - th0;
            // Wraps the sweep into -PI..PI so the car takes the short quarter arc.
            while (sweep > Mathf.PI)
                sweep -= 2f * Mathf.PI;
            while (sweep < -Mathf.PI)
                sweep += 2f * Mathf.PI;
            u.turn = new Turn
            {
                cx = cx,
                cz = cz,
                th0 = th0,
                sweep = sweep,
                s = 0f,
                ndir = ndir,
                nAlongZ = !u.alongZ,
                nLane = t,
                nPos = u.lane + ndir * radius,
                nSpan = newSpan,
                nIdx = u.pendingIdx
            };
            u.decidedK = int.MinValue;
        }

        /// <summary>
        /// Moves a car along its arc. The speed is eased down to a friction-limited corner speed,
        /// 0.85 * sqrt(CarMu * CarGravity * radius), about 66.3 at radius 34, and lowered further
        /// for rails. The car brakes for obstacles ahead on the arc, and all lane state switches to
        /// the new axis when progress reaches 1.
        /// </summary>
        void AdvanceTurn(Car u, float dt)
        {
            Turn turn = u.turn;
            float radius = turn.R(u);
            float cornerSpeed = Mathf.Sqrt(CarMu * CarGravity * radius) * 0.85f;
            if (u.IsRail)
                cornerSpeed = Mathf.Min(cornerSpeed, RailCornerSpeed);
            if (u.speed > cornerSpeed)
                u.speed += (cornerSpeed - u.speed) * Mathf.Min(1f, dt * 5f);
            float arcLength = radius * Mathf.Abs(turn.sweep);

            // When the player's car is near a point 17.472 plus the nose ahead on the arc, the car
            // brakes hard and holds. Holding stops being applied after 6 seconds of braking, so a
            // turn cannot stall for ever.
            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car != null && SwingDriver.Instance.Car.root && turn.held < 6f)
            {
                Car his = SwingDriver.Instance.Car;
                float aheadS = Mathf.Min(1f, turn.s + (17.472f + u.NoseReach) / Mathf.Max(1f, arcLength));
                float aheadAngle = turn.th0 + turn.sweep * aheadS;
                float ax = turn.cx + Mathf.Cos(aheadAngle) * radius;
                float az = turn.cz + Mathf.Sin(aheadAngle) * radius;
                Vector3 hisAt = his.root.position * U;
                float reach = 26.208002f + (his.kind.l > 0f ? his.kind.l * 0.5f : 21.84f);
                if ((hisAt.x - ax) * (hisAt.x - ax) + (hisAt.z - az) * (hisAt.z - az) < reach * reach)
                {
                    u.speed = Mathf.Max(0f, u.speed - CarMu * CarGravity * 1.45f * dt);
                    turn.held += dt;
                    if (u.speed < 1f)
                    {
                        u.vel = 0f;
                        return;
                    }
                }
            }
            // Rails brake for ArcBlocked and otherwise regain speed towards the lower of cruise
            // and corner speed, with an extra 6 per second so they never creep.
            if (u.IsRail)
            {
                if (turn.held < 6f && ArcBlocked(u, turn))
                {
                    u.speed = Mathf.Max(0f, u.speed - CarMu * CarGravity * 1.45f * dt);
                    turn.held += dt;
                    if (u.speed < 1f)
                    {
                        u.vel = 0f;
                        return;
                    }
                }
                else
                {
                    float goal = Mathf.Min(u.cruise, cornerSpeed);
                    if (u.speed < goal)
                        u.speed += (goal - u.speed) * Mathf.Min(1f, dt * 1.2f) + 6f * dt;
                }
            }
            // Ordinary cars check rails on their arc only when any rails exist.
            if (!u.IsRail)
            {
                if (turn.held < 6f && _rails.Count > 0 && CarArcBlocked(u, turn, radius))
                {
                    u.speed = Mathf.Max(0f, u.speed - CarMu * CarGravity * 1.45f * dt);
                    turn.held += dt;
                    if (u.speed < 1f)
                    {
                        u.vel = 0f;
                        return;
                    }
                }
                else if (u.speed < cornerSpeed)
                {
                    u.speed += (Mathf.Min(u.cruise > 1f ? u.cruise : cornerSpeed, cornerSpeed) - u.speed) * Mathf.Min(1f, dt * 1.6f) + 6f * dt;
                }
            }

            // Progress advances by distance over arc length. During the arc, lane and pos stay in
            // the old axis frame, x and z assigned by that axis.
            turn.s += u.speed * dt / Mathf.Max(1f, arcLength);
            float angle = turn.th0 + turn.sweep * Mathf.Min(1f, turn.s);
            float x = turn.cx + Mathf.Cos(angle) * radius;
            float z = turn.cz + Mathf.Sin(angle) * radius;
            if (u.alongZ)
            {
                u.lane = x;
                u.pos = z;
            }
            else
            {
                u.lane = z;
                u.pos = x;
            }
            u.laneGoal = u.lane;
            u.vel = u.speed * u.dir;
            // The 0.7 second cooldown stops Decide from picking an optional turn at the next
            // junction straight away; forced turns are still taken.
            if (turn.s >= 1f)
            {
                u.alongZ = turn.nAlongZ;
                u.dir = turn.ndir;
                u.laneIdx = turn.nIdx;
                u.lane = turn.nLane;
                u.pos = turn.nPos;
                u.span = turn.nSpan;
                u.laneGoal = u.lane;
                u.turnCd = 0.7f;
                u.decidedK = int.MinValue;
                u.hasPending = false;
                u.move = SwingLaneGraph.Move.None;
                u.turn = null;
            }
        }

        /// <summary>
        /// Samples the exit point and then two (rails three) further points one car length apart
        /// along the exit. It fails on a loose car within 13.104, any driving car within a 24.024
        /// square, or a live rail within 24.024 plus half its length, whichever way they face.
        /// </summary>
        bool TurnExitClear(Car u, float t, float ndir)
        {
            bool exitAlongZ = !u.alongZ;
            float exitPos = u.lane + ndir * u.TurnRadius;
            int steps = u.IsRail ? 3 : 2;
            for (int step = 0; step <= steps; step++)
            {
                float along = exitPos + ndir * CarL * step;
                float x = exitAlongZ ? t : along;
                float z = exitAlongZ ? along : t;
                if (SwingLooseCars.LooseCarAt(x, z, 13.104001f))
                    return false;
                for (int i = 0; i < _cars.Count; i++)
                {
                    Car other = _cars[i];
                    if (other != u && !other.loose && !other.parked && !other.bway && other.root != null)
                    {
                        Vector3 at = other.WorldPos;
                        if (Mathf.Abs(at.x - x) < 24.024f && Mathf.Abs(at.z - z) < 24.024f)
                            return false;
                    }
                }
                for (int i = 0; i < _rails.Count; i++)
                {
                    Car rail = _rails[i];
                    if (rail != u && RailLive(rail))
                    {
                        Vector3 at = rail.root.position * U;
                        float reach = 24.024f + rail.kind.l * 0.5f;
                        if (Mathf.Abs(at.x - x) < reach && Mathf.Abs(at.z - z) < reach)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Groups non-turning driving cars into queues by axis, direction and 8-unit lane band,
        /// sorts each queue leader first, and pulls any follower closer than 49.68 (CarL plus
        /// CarMinGap) back to exactly that distance, capping its speed at its leader's.
        /// </summary>
        void EnforceCarSeparation()
        {
            foreach (KeyValuePair<long, List<Car>> pair in _laneMap)
            {
                pair.Value.Clear();
                _lanePool.Add(pair.Value);
            }
            _laneMap.Clear();
            for (int i = 0; i < _cars.Count; i++)
            {
                Car car = _cars[i];
                if (car != null && !car.loose && !car.parked && !car.bway && car.turn == null)
                {
                    // Axis in bit 40, direction plus 2 (1 or 3) from bit 36, lane band in the low
                    // bits; lane 101 falls in band 13.
                    long key = ((car.alongZ ? 1L : 0L) << 40) ^ ((Mathf.RoundToInt(car.dir) + 2L) << 36) ^ Mathf.RoundToInt(car.lane / 8f);
                    List<Car> lane;
                    if (!_laneMap.TryGetValue(key, out lane))
                    {
                        int last = _lanePool.Count - 1;
                        if (last >= 0)
                        {
                            lane = _lanePool[last];
                            _lanePool.RemoveAt(last);
                        }
                        else
                        {
                            lane = new List<Car>(8);
                        }
                        _laneMap[key] = lane;
                    }
                    lane.Add(car);
                }
            }
            float minGap = 49.68f;
            foreach (KeyValuePair<long, List<Car>> pair in _laneMap)
            {
                List<Car> lane = pair.Value;
                if (lane.Count < 2)
                    continue;
                float dir = lane[0].dir;
                // Sorts by descending pos * dir so the front car comes first in either direction;
                // pushing each car in that order carries corrections down the whole queue.
                lane.Sort((x, y) => (y.pos * dir).CompareTo(x.pos * dir));
                for (int i = 1; i < lane.Count; i++)
                {
                    if (!((lane[i - 1].pos - lane[i].pos) * dir >= minGap))
                    {
                        // Leader at 300 and follower at 270 going forwards: the follower is set to
                        // 250.32.
                        lane[i].pos = lane[i - 1].pos - dir * minGap;
                        if (lane[i].speed > lane[i - 1].speed)
                            lane[i].speed = lane[i - 1].speed;
                    }
                }
            }
        }

        /// <summary>
        /// Bumper distance to the nearest same-axis, same-direction car within 6 lane units,
        /// counting every car as CarL long, then narrowed by other systems' obstacles and by
        /// walkers. Cars overlapping by up to one length still count, giving a negative gap that
        /// StepCar clamps to zero.
        /// </summary>
        float Following(Car c)
        {
            float gap = float.PositiveInfinity;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != c && !other.loose && !other.parked && !other.bway && other.alongZ == c.alongZ && other.dir == c.dir && Mathf.Abs(other.lane - c.lane) <= 6f)
                {
                    float ahead = (other.pos - c.pos) * c.dir - CarL;
                    if (ahead > -43.68f && ahead < gap)
                        gap = ahead;
                }
            }
            gap = SwingLooseCars.NarrowGapForLane(c, gap);
            gap = SwingCopCars.NarrowGapForLane(c, gap);
            gap = SwingVanController.NarrowGapForLane(c, gap);
            gap = SwingStoreResponders.NarrowGapForLane(c, gap);
            gap = SwingCarJumps.NarrowGapForLane(c, gap);
            gap = SwingStreetProps.NarrowGapForLane(c, gap);
            float beforeWalkers = gap;
            gap = SwingBystanders.WalkerGapForLane(c, gap);
            // Rails count how long walkers alone are holding them; see RailWaits.
            if (c.IsRail)
                RailWaits(c, gap < beforeWalkers);
            // A rail's longer nose beyond the standard 21.84 shortens its free room, and vehicles
            // crossing its path are added through ArcGap.
            if (c.IsRail)
                gap = Mathf.Min(gap - (c.railNose - 21.84f), ArcGap(c));
            return gap;
        }

        /// <summary>
        /// Distance to the stop line when the signal (or blackout rule) requires stopping, or -1
        /// for no constraint. The street centre is recovered from the lane by removing the lane
        /// offset, giving the junction's grid indices.
        /// </summary>
        float SignalGap(Car c)
        {
            float cell = c.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            int k = c.dir > 0f ? Mathf.CeilToInt(c.pos / cell - 0.5f) : Mathf.FloorToInt(c.pos / cell - 0.5f);
            float centre = (k + 0.5f) * cell;
            float street = c.lane - SwingRoads.LaneSide(c.alongZ) * c.dir * SwingRoads.LaneCentre(c.alongZ, c.laneIdx);
            int gx = c.alongZ ? Mathf.RoundToInt(street / SwingCityBoxes.CellX - 0.5f) : k;
            int gz = c.alongZ ? k : Mathf.RoundToInt(street / SwingCityBoxes.CellZ - 0.5f);
            float gap = (centre - c.pos) * c.dir - SwingBroadwayJoins.StopFrom(gx, gz, c.alongZ, c.dir) - c.NoseReach;
            // Beyond 393.12, or past the line, the signal is ignored.
            if (gap <= 0f || gap >= 393.12f)
                return -1f;
            if (SwingJobPowerGrid.Live)
            {
                float darkGap = SwingBlackoutStreets.Junction(c, gap, gx, gz, centre);
                // A blackout value above -1.5 replaces the signal result; lower values fall
                // through to the normal lights.
                if (darkGap > -1.5f)
                    return darkGap;
            }
            string light = TlState(gx, gz, c.alongZ);
            // Amber stops only cars more than 52.416 from the line; nearer ones continue.
            bool stop = light == "red" || (light == "amber" && gap > 52.416004f);
            if (!stop && c.IsRail && !RailBoxClear(c, centre))
                stop = true;
            // A rail on green estimates the time to clear the box at no less than 55 and stops if
            // the green will end first but it can still brake. Gap 200, box 80 and length 120 at
            // speed 60 need about 6.67 s; with 4 s of green left and a braking distance of about
            // 20.76, it stops.
            if (!stop && c.IsRail && light == "green")
            {
                float crossTime = (gap + SwingRoads.HalfWidth(!c.alongZ) * 2f + c.railNose + c.railTail) / Mathf.Max(c.speed, 55f);
                float brakeDist = c.speed * c.speed / (2.1f * CarGravity * 0.6f) + 4f;
                if (crossTime > GreenLeft(gx, gz, c.alongZ) && gap > brakeDist)
                    stop = true;
            }
            if (!stop)
                return -1f;
            return gap;
        }

        /// <summary>
        /// Seconds of this axis's half cycle still to run, amber included; 0 while red. Z-axis
        /// phase 3 leaves 4.5.
        /// </summary>
        float GreenLeft(int gx, int gz, bool axisZ)
        {
            float phase = TlPhase(gx, gz);
            float half = TlCycle * 0.5f;
            if (!(axisZ ? phase < half : phase >= half))
                return 0f;
            return half - (axisZ ? phase : phase - half);
        }

        /// <summary>
        /// The box counts as blocked by any slow (25 or less) same-direction car or rail from just
        /// before the box to far enough beyond it to hold the whole rail plus 35.84, so a rail does
        /// not enter a junction it cannot leave.
        /// </summary>
        bool RailBoxClear(Car c, float centre)
        {
            float half = SwingRoads.HalfWidth(!c.alongZ);
            float from = -half - c.railNose;
            float to = half + c.railNose + c.railTail + 21.84f + 14f;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (!other.loose && !other.parked && !other.bway && other.turn == null && other.alongZ == c.alongZ && other.dir == c.dir && other.speed <= 25f && Mathf.Abs(other.lane - c.lane) <= 6f)
                {
                    float past = (other.pos - centre) * c.dir;
                    if (past > from && past < to)
                        return false;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != c && RailLive(rail) && rail.turn == null && rail.alongZ == c.alongZ && rail.dir == c.dir && rail.speed <= 25f && Mathf.Abs(rail.lane - c.lane) <= 6f)
                {
                    float past = (rail.pos - centre) * c.dir;
                    if (past > from && past < to + rail.railNose)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries lanes one then two away on either side, nearest first. Rails need RailLaneFree,
        /// and other cars avoid lanes where a rail overlaps them lengthwise. Three points 34.944
        /// apart ahead on the target lane must be allowed road, not blocked by a van and free of
        /// loose cars.
        /// </summary>
        bool TryLaneChange(Car c)
        {
            int lanes = SwingRoads.LaneCount(c.alongZ);
            float street = c.lane - SwingRoads.LaneSide(c.alongZ) * c.dir * SwingRoads.LaneCentre(c.alongZ, c.laneIdx);
            foreach (int idx in new int[] { c.laneIdx + 1, c.laneIdx - 1, c.laneIdx + 2, c.laneIdx - 2 })
            {
                if (idx < 0 || idx >= lanes)
                    continue;
                float lane = SwingRoads.LaneAt(c.alongZ, street, c.dir, idx);
                bool free = !c.IsRail || RailLaneFree(c, lane);
                if (free && !c.IsRail)
                {
                    for (int i = 0; i < _rails.Count; i++)
                    {
                        Car rail = _rails[i];
                        if (RailLive(rail) && rail.alongZ == c.alongZ && Mathf.Abs(rail.lane - lane) <= 8f)
                        {
                            float ahead = (rail.pos - c.pos) * c.dir;
                            if (ahead > -rail.railNose - CarL && ahead < rail.railTail + CarL)
                            {
                                free = false;
                                break;
                            }
                        }
                    }
                }
                for (int step = 1; step <= 3 && free; step++)
                {
                    float along = c.pos + c.dir * (34.944f * step);
                    float x = c.alongZ ? lane : along;
                    float z = c.alongZ ? along : lane;
                    if (!SwingRoads.RoadAllowed(x, z, 6f) || SwingVan.PointBlocked(x, z, 1f) || SwingLooseCars.LooseCarAt(x, z, 15.288f))
                    {
                        free = false;
                        break;
                    }
                }
                // The first lane that passes becomes the goal; JamLaneChange then slides the car
                // over. A new patience of 1.5 to 4.5 seconds is drawn.
                if (free)
                {
                    c.laneIdx = idx;
                    c.laneGoal = lane;
                    c.patience = 1.5f + Random.value * 3f;
                    c.jamT = 0f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cars ahead of a horn within 300 (rails 340) along and 26 across, facing within about 60
        /// degrees of the horn's direction and not already changing lanes, try to pull aside four
        /// times in five; those that do not may sound their horn back.
        /// </summary>
        public static void Honked(Vector3 fromSource, Vector3 forward, Car his)
        {
            SwingTraffic traffic = Instance;
            if (traffic == null)
                return;
            float fx = forward.x;
            float fz = forward.z;
            for (int i = 0; i < traffic._cars.Count; i++)
            {
                Car car = traffic._cars[i];
                if (car == null || car == his || car.loose || car.parked || car.bway || car.root == null || !car.root.gameObject.activeInHierarchy)
                    continue;
                Vector3 at = car.root.position * U;
                float dx = at.x - fromSource.x;
                float dz = at.z - fromSource.z;
                float ahead = dx * fx + dz * fz;
                float aside = Mathf.Abs(dx * fz - dz * fx);
                if (ahead <= 0f || ahead > 300f || aside > 26f)
                    continue;
                Vector3 facing = car.root.forward;
                if (facing.x * fx + facing.z * fz < 0.5f)
                    continue;
                if (Mathf.Abs(car.laneGoal - car.lane) >= 0.6f)
                    continue;
                if (Random.value < 0.8f && traffic.TryLaneChange(car))
                    continue;
                // Only cars with a driver honk back, three times in ten; rails honk back four
                // times in ten with no driver check.
                if (Random.value < 0.3f && SwingTrafficOccupants.HasDriver(car))
                    traffic.StartCoroutine(HonkBack(car, Random.Range(0.35f, 0.8f)));
            }
            for (int i = 0; i < traffic._rails.Count; i++)
            {
                Car rail = traffic._rails[i];
                if (!RailLive(rail) || rail.turn != null)
                    continue;
                Vector3 at = rail.root.position * U;
                float dx = at.x - fromSource.x;
                float dz = at.z - fromSource.z;
                float ahead = dx * fx + dz * fz;
                float aside = Mathf.Abs(dx * fz - dz * fx);
                if (ahead <= 0f || ahead > 340f || aside > 26f)
                    continue;
                Vector3 facing = rail.root.forward;
                if (facing.x * fx + facing.z * fz < 0.5f || Mathf.Abs(rail.laneGoal - rail.lane) >= 0.6f)
                    continue;
                if (Random.value < 0.8f && traffic.TryLaneChange(rail))
                    continue;
                if (Random.value < 0.4f)
                    traffic.StartCoroutine(HonkBack(rail, Random.Range(0.35f, 0.8f)));
            }
        }

        /// <summary>
        /// Coroutine that waits, then plays a horn at the car and sends a network horn event of
        /// type 0, if the car still exists.
        /// </summary>
        static System.Collections.IEnumerator HonkBack(Car c, float after)
        {
            yield return new WaitForSeconds(after);
            if (c != null && c.root != null)
            {
                SwingSfx.Sea("horn", c.root.position, 1f, 30f);
                SwingNet.StreetHorn(c, 0);
            }
        }

        /// <summary>
        /// Extends the scared time to at least 3.5 to 5 seconds and records the threat. Only a car
        /// not already scared also clears its pull-away delay, tries to move away from the threat,
        /// skids, and either holds the horn (type 1) or honks shortly after.
        /// </summary>
        public static void Scare(Car c, Vector3 fromSource, bool first)
        {
            SwingTraffic traffic = Instance;
            if (traffic == null || c == null || c.loose || c.parked || c.bway || c.root == null)
                return;
            if (SwingNet.CarAsk(c, 3, fromSource.x, fromSource.z, 0f, 1f))
                return;
            bool fresh = c.scaredT <= 0f;
            c.scaredT = Mathf.Max(c.scaredT, 3.5f + Random.value * 1.5f);
            c.scaredFrom = fromSource;
            if (!fresh)
                return;
            c.hasPullDelay = false;
            c.pullT = 0f;
            bool changedLane = traffic.TryLaneAway(c, fromSource);
            Vector3 at = c.root.position;
            SwingSfx.Scene("car_skid", at, c.speed < 30f ? 0.8f : 1f, 10f, 22000f);
            if (Random.value < 0.5f)
            {
                SwingSfx.Sea("car_horn_held", at, 1f, 30f);
                SwingNet.StreetHorn(c, 1);
            }
            else
            {
                traffic.StartCoroutine(HonkBack(c, Random.Range(0.05f, 0.3f)));
            }
            Debug.Log("[SWING] aim · a driver floors it away from the gun" + (changedLane ? ", pulling over a lane" : "") + " (" + (c.speed / U).ToString("0") + " m/s)");
        }

        /// <summary>
        /// Picks the lane of this direction farthest across the road from the threat, requiring
        /// more than 1 unit of gain over the current lane. A car 5 from the threat needs a lane
        /// more than 6 away. Each candidate must pass the same road probes as TryLaneChange.
        /// </summary>
        bool TryLaneAway(Car c, Vector3 fromSource)
        {
            int lanes = SwingRoads.LaneCount(c.alongZ);
            if (lanes < 2 || c.turn != null)
                return false;
            float street = c.lane - SwingRoads.LaneSide(c.alongZ) * c.dir * SwingRoads.LaneCentre(c.alongZ, c.laneIdx);
            float threat = c.alongZ ? fromSource.x : fromSource.z;
            int bestIdx = -1;
            float bestLane = c.lane;
            float bestAway = Mathf.Abs(c.lane - threat) + 1f;
            for (int idx = 0; idx < lanes; idx++)
            {
                if (idx == c.laneIdx)
                    continue;
                float lane = SwingRoads.LaneAt(c.alongZ, street, c.dir, idx);
                float away = Mathf.Abs(lane - threat);
                if (away <= bestAway)
                    continue;
                bool free = !c.IsRail || RailLaneFree(c, lane);
                for (int step = 1; step <= 3 && free; step++)
                {
                    float along = c.pos + c.dir * (34.944f * step);
                    float x = c.alongZ ? lane : along;
                    float z = c.alongZ ? along : lane;
                    if (!SwingRoads.RoadAllowed(x, z, 6f) || SwingVan.PointBlocked(x, z, 1f) || SwingLooseCars.LooseCarAt(x, z, 15.288f))
                        free = false;
                }
                if (free)
                {
                    bestAway = away;
                    bestIdx = idx;
                    bestLane = lane;
                }
            }
            if (bestIdx < 0)
                return false;
            c.laneIdx = bestIdx;
            c.laneGoal = bestLane;
            c.jamT = 0f;
            return true;
        }

        /// <summary>
        /// A car below speed 6 with less than 21 of room counts as jammed; after 3.5 seconds plus
        /// its patience it tries a lane change. While its lane differs from its goal it drifts
        /// towards it at 22 per second (rails 7) and keeps at least speed 16.
        /// </summary>
        void JamLaneChange(Car c, float dt, float gap)
        {
            bool jammed = c.speed < 6f && gap < 21f;
            c.jamT = jammed ? c.jamT + dt : 0f;
            if (c.jamT > 3.5f + c.patience && Mathf.Abs(c.laneGoal - c.lane) < 0.6f)
                TryLaneChange(c);
            if (Mathf.Abs(c.laneGoal - c.lane) > 0.05f)
            {
                float shift = Mathf.Sign(c.laneGoal - c.lane) * Mathf.Min(Mathf.Abs(c.laneGoal - c.lane), (c.IsRail ? 7f : 22f) * dt);
                c.lane += shift;
                c.speed = Mathf.Max(c.speed, 16f);
            }
        }

        /// <summary>
        /// Copies sim state to the transform: position at street height, then a yaw taken from the
        /// movement since last frame when the car moved more than about 0.063 without going
        /// backwards, otherwise the current yaw. Without a previous position the yaw comes from
        /// axis and direction.
        /// </summary>
        void Write(Car c, float dt)
        {
            Vector3 at = c.WorldPos;
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z);
            if (!c.IsRail)
                c.root.position = at / U;
            float yaw = c.alongZ ? (c.dir > 0f ? 0f : 180f) : (c.dir > 0f ? 90f : -90f);
            if (c.hasPreviousWorld)
            {
                float dx = at.x - c.previousWorld.x;
                float dz = at.z - c.previousWorld.z;
                Vector3 facing = c.root.forward;
                if (dx * dx + dz * dz > 0.004f && dx * facing.x + dz * facing.z >= 0f)
                    yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                else
                    yaw = c.root.eulerAngles.y;
            }
            // Rails turn towards the new yaw at RailTurnRate and have their root placed railLead
            // ahead of the sim point along that yaw.
            if (c.IsRail && c.hasPreviousWorld && dt > 0f)
                yaw = Mathf.MoveTowardsAngle(c.root.eulerAngles.y, yaw, RailTurnRate * dt);
            c.root.rotation = Quaternion.Euler(0f, yaw, 0f);
            c.previousWorld = at;
            c.hasPreviousWorld = true;
            if (c.IsRail)
            {
                float rad = yaw * Mathf.Deg2Rad;
                Vector3 lead = at + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * c.railLead;
                lead.y = SwingCityBoxes.StreetSurfaceHeightAt(lead.x, lead.z);
                c.root.position = lead / U;
                if (dt > 0f)
                    SwingWorkTrucks.Rolled(c, dt);
                return;
            }
            if (dt > 0f)
                SwingFidelityCar.Animate(c, 0f, Mathf.Abs(c.vel), 0f, dt);
        }

        /// <summary>
        /// Ground-plane distance test in scene units between a sim position and the player.
        /// </summary>
        bool NearHim(Vector3 wSource, float metres)
        {
            if (_playerT == null)
                return false;
            Vector3 d = wSource / U - _playerT.position;
            return d.x * d.x + d.z * d.z < metres * metres;
        }

        /// <summary>
        /// Anything more than 2500 sim units from the player counts as unseen before the
        /// bystanders' view test is asked.
        /// </summary>
        bool InHisSight(Vector3 wSource)
        {
            if (_playerT != null)
            {
                if ((wSource - _playerT.position * U).sqrMagnitude > 6.25e+06f)
                    return false;
            }
            return !SwingBystanders.HiddenFromView(wSource);
        }

        /// <summary>
        /// Distance from p to the city's rectangle, zero inside it, compared with r.
        /// </summary>
        static bool StreetWithin(Vector3 p, float r)
        {
            int radius = SwingCityBoxes.CityRadius;
            float halfX = (radius + 0.5f) * SwingCityBoxes.CellX;
            float halfZ = (radius + 0.5f) * SwingCityBoxes.CellZ;
            float outX = Mathf.Max(0f, Mathf.Abs(p.x) - halfX);
            float outZ = Mathf.Max(0f, Mathf.Abs(p.z) - halfZ);
            return outX * outX + outZ * outZ < r * r;
        }

        /// <summary>
        /// Replaces cars that are off the lane graph and unseen, jammed for over 30 seconds and
        /// unseen, or over 6500 from the focus while streets are within 6500 of it. Seen off-graph
        /// cars are frozen as dead ends instead, and dead ends back on the graph resume. Far
        /// replacements stop after three per frame; the next frame's scan starts at the first far
        /// car left waiting.
        /// </summary>
        void Recycle()
        {
            if (!_playerT)
                return;
            TakeBackResting();
            Vector3 focus = SwingDetailFocus.Centre(_playerT.position) * U;
            bool streetNear = SwingNet.InRoom || StreetWithin(focus, 6500f);
            int farBudget = FarRecyclesAFrame;
            int railBudget = 2;
            RecycleRails(focus, streetNear, ref railBudget);
            int count = _cars.Count;
            int resumeAt = -1;
            if (_farFrom >= count)
                _farFrom = 0;
            for (int n = 0; n < count; n++)
            {
                int idx = (_farFrom + n) % count;
                // Keeps the index valid should the list be shorter than the count taken at the
                // start.
                if (idx >= _cars.Count)
                    continue;
                Car car = _cars[idx];
                if (car.loose || car.parked || car.bway)
                    continue;
                Vector3 at = car.WorldPos;
                bool onRoad = car.turn != null || SwingLaneGraph.OpenCount == 0 || SwingLaneGraph.OnGraph(car.alongZ, car.lane, car.pos);
                if (!onRoad || car.deadEnd)
                {
                    if (onRoad)
                    {
                        car.deadEnd = false;
                    }
                    else
                    {
                        if (InHisSight(at))
                        {
                            car.deadEnd = true;
                            car.speed = 0f;
                            car.vel = 0f;
                            continue;
                        }
                        SwingCarDamage.Forget(car);
                        SwingCarGlass.RestoreAll(car.root);
                        PlaceNear(car, false);
                        continue;
                    }
                }
                if (car.jamT > 30f && !InHisSight(at))
                {
                    SwingCarDamage.Forget(car);
                    SwingCarGlass.RestoreAll(car.root);
                    PlaceNear(car, false);
                }
                else
                {
                    float dx = at.x - focus.x;
                    float dz = at.z - focus.z;
                    if (dx * dx + dz * dz > 4.225e+07f && streetNear)
                    {
                        if (farBudget <= 0)
                        {
                            if (resumeAt < 0)
                                resumeAt = idx;
                        }
                        else
                        {
                            farBudget--;
                            SwingCarDamage.Forget(car);
                            SwingTrafficOccupants.ClearGore(car);
                            SwingCarGore.ClearCar(car.root);
                            SwingCarGlass.RestoreAll(car.root);
                            PlaceNear(car, false);
                        }
                    }
                }
            }
            _farFrom = resumeAt < 0 ? 0 : resumeAt;
        }

        /// <summary>
        /// Every half second, puts loose cars that have come to rest back into traffic: upright,
        /// driven, undamaged and unburnt, whole, within 10.14 of a lane and facing its direction
        /// within about 12 degrees, away from junction boxes on an open stretch, with no driving
        /// car within 69.888 on that lane.
        /// </summary>
        void TakeBackResting()
        {
            if (Time.time < _takeBackAt || SwingLaneGraph.OpenCount == 0)
                return;
            _takeBackAt = Time.time + 0.5f;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car car = _cars[i];
                if (car == null || !car.loose || car.parked || car.bway || car.root == null)
                    continue;
                // Vehicles with a van, police cruiser, aircraft or boat attached, SwingRazor cars
                // and the car the player drives are left loose.
                if (car.truck != null || car.cruiser != null || car.jet != null || car.boat != null || SwingRazor.Is(car))
                    continue;
                if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == car)
                    continue;
                if (!SwingLooseCars.Resting(car, 4f) || SwingLooseCars.Sunk(car) || SwingLooseCars.Airborne(car) || !SwingTrafficOccupants.HasDriver(car)
                    || SwingCarDamage.Dead_(car) || SwingCarFire.Burning(car) || SwingCarFire.Blown(car) || car.root.up.y < 0.97f || !Whole(car))
                    continue;

                Vector3 at = car.root.position * U;
                SwingRoads.Lane near = SwingRoads.NearestLane(at.x, at.z);
                if (!near.valid || near.dist > 10.14f)
                    continue;
                Vector3 facing = car.root.forward;
                if ((near.alongZ ? facing.z * near.dir : facing.x * near.dir) < 0.978f)
                    continue;
                int line = SwingLaneGraph.LineOf(near.alongZ, near.lane);
                int stretch = SwingLaneGraph.StretchOf(near.alongZ, near.pos);
                float margin = SwingRoads.JunctionHalf(near.alongZ) + car.NoseReach;
                float start = SwingLaneGraph.CentreOf(near.alongZ, stretch);
                float end = SwingLaneGraph.CentreOf(near.alongZ, stretch + 1);
                if (!SwingLaneGraph.Open(near.alongZ, line, stretch) || near.pos - start < margin || end - near.pos < margin)
                    continue;
                bool clear = true;
                for (int j = 0; j < _cars.Count && clear; j++)
                {
                    Car other = _cars[j];
                    if (other != car && !other.loose && !other.parked && !other.bway && other.alongZ == near.alongZ && Mathf.Abs(other.lane - near.lane) <= 6f && Mathf.Abs(other.pos - near.pos) < 69.888f)
                        clear = false;
                }
                if (!clear)
                    continue;

                SwingLooseCars.Release(car);
                car.loose = false;
                car.turn = null;
                car.deadEnd = false;
                car.hasPending = false;
                car.pendingForced = false;
                car.decidedK = int.MinValue;
                car.move = SwingLaneGraph.Move.None;
                car.alongZ = near.alongZ;
                car.dir = near.dir;
                car.laneIdx = near.laneIdx;
                // The car keeps its actual cross position and steers to the lane centre through
                // laneGoal, starting from rest.
                car.lane = near.alongZ ? at.x : at.z;
                car.laneGoal = near.lane;
                car.pos = near.pos;
                car.span = SpanOf(near.alongZ);
                car.speed = 0f;
                car.vel = 0f;
                car.cruise = Random.Range(90f, 175f);
                car.jamT = 0f;
                car.panic = false;
                car.react = 0f;
                car.hasPullDelay = false;
                car.pullT = 0f;
                car.hasPreviousWorld = false;
                SwingCarShadow.Settle(car);
                Debug.Log(string.Format("[SWING] traffic · a car knocked off its lane drives on from where it came to rest ({0:0.0}, {1:0.0}) m", at.x / U, at.z / U));
            }
        }

        /// <summary>
        /// Looks up SwingAnatomy's Reset and Whole by type name once; either can remain null.
        /// </summary>
        static void Anatomy()
        {
            if (_anatLooked)
                return;
            _anatLooked = true;
            System.Type type = System.Type.GetType("Swing.UnityPort.SwingAnatomy");
            if (type == null)
                return;
            _anatReset = type.GetMethod("Reset", new System.Type[] { typeof(Car) });
            _anatWhole = type.GetMethod("Whole", new System.Type[] { typeof(Car) });
        }

        /// <summary>
        /// Reports true when the lookup found nothing, the car is null, or the call throws, so
        /// missing anatomy never blocks a car's return.
        /// </summary>
        public static bool Whole(Car c)
        {
            Anatomy();
            if (_anatWhole == null || c == null)
                return true;
            try
            {
                return (bool)_anatWhole.Invoke(null, new object[] { c });
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Failures are logged as warnings and otherwise ignored.
        /// </summary>
        static void ResetAnatomy(Car c)
        {
            Anatomy();
            if (_anatReset == null || c == null)
                return;
            try
            {
                _anatReset.Invoke(null, new object[] { c });
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[SWING] traffic · SwingAnatomy.Reset threw: " + e.Message);
            }
        }

        /// <summary>
        /// A rail takes part only while its van is initialised and not loose, wrecked, taken,
        /// driven or driverless, and the car has a root; otherwise it is neither stepped nor
        /// treated as an obstacle.
        /// </summary>
        static bool RailLive(Car c)
        {
            SwingVan van = c.truck;
            return van != null && van.initialized && !van.loose && !van.wrecked && !van.taken && !van.driven && !van.noDriver && c.root != null;
        }

        /// <summary>
        /// Registers the rail without duplicates, clears its junction and jam state, places it at a
        /// hidden spot and copies its state to the van.
        /// </summary>
        public void AddRail(Car c)
        {
            if (c == null)
                return;
            if (!_rails.Contains(c))
                _rails.Add(c);
            c.turn = null;
            c.hasPending = false;
            c.pendingForced = false;
            c.decidedK = int.MinValue;
            c.turnCd = 0f;
            c.jamT = 0f;
            c.struckT = 0f;
            c.panic = false;
            c.skid = 0f;
            PlaceNear(c, false);
            SyncRail(c);
        }

        /// <summary>
        /// Stops simulating the rail; its van and GameObject are left as they are.
        /// </summary>
        public void RemoveRail(Car c)
        {
            if (c != null)
                _rails.Remove(c);
        }

        /// <summary>
        /// Van position is the rail root converted to sim units; yaw is sent in radians.
        /// </summary>
        static void SyncRail(Car c)
        {
            SwingVan van = c.truck;
            if (van == null || c.root == null)
                return;
            van.pos = c.root.position * U;
            van.yaw = c.root.eulerAngles.y * Mathf.Deg2Rad;
            van.speed = c.speed;
            van.alongZ = c.alongZ;
            van.dir = c.dir;
        }

        /// <summary>
        /// Both the nose and tail points must be acceptable spots for work trucks and hidden by the
        /// stricter 3.2 visibility argument, where ordinary cars use 1.4.
        /// </summary>
        bool RailSpotHidden(Car c)
        {
            Vector3 at = c.WorldPos;
            Vector3 forward = c.alongZ ? new Vector3(0f, 0f, c.dir) : new Vector3(c.dir, 0f, 0f);
            Vector3 nose = at + forward * c.railNose;
            Vector3 tail = at - forward * c.railTail;
            if (!SwingWorkTrucks.SpotOk(nose) || !SwingWorkTrucks.SpotOk(tail))
                return false;
            return SwingBystanders.OutOfSight(nose, 3.2f) && SwingBystanders.OutOfSight(tail, 3.2f);
        }

        /// <summary>
        /// True when no listed car (parked ones included) or live rail within 8 of the target lane
        /// lies in a window reaching the rail's nose plus 69.888 ahead and its tail plus one car
        /// length behind, widened by 21.84 for cars and the other rail's nose for rails.
        /// </summary>
        bool RailLaneFree(Car c, float lane2)
        {
            float from = c.dir > 0f ? c.pos - c.railTail - CarL : c.pos - c.railNose - 69.888f;
            float to = c.dir > 0f ? c.pos + c.railNose + 69.888f : c.pos + c.railTail + CarL;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != c && !other.loose && !other.bway && other.alongZ == c.alongZ && Mathf.Abs(other.lane - lane2) <= 8f && other.pos > from - 21.84f && other.pos < to + 21.84f)
                    return false;
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != c && RailLive(rail) && rail.alongZ == c.alongZ && Mathf.Abs(rail.lane - lane2) <= 8f && rail.pos > from - rail.railNose && rail.pos < to + rail.railNose)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Tests the rail's turn before it starts: the arc midpoint (at 45 degrees, hence 0.7071),
        /// a nose length further along the midpoint heading and a point beyond the exit must be
        /// free, and no non-turning vehicle on the exit lane in the exit direction may be within
        /// reach of the exit.
        /// </summary>
        bool ArcClear(Car u, float t, float ndir)
        {
            float radius = u.TurnRadius;
            Vector3 forward = u.alongZ ? new Vector3(0f, 0f, u.dir) : new Vector3(u.dir, 0f, 0f);
            Vector3 side = u.alongZ ? new Vector3(ndir, 0f, 0f) : new Vector3(0f, 0f, ndir);
            Vector3 trigger = u.alongZ ? new Vector3(u.lane, 0f, t) : new Vector3(t, 0f, u.lane);
            Vector3 mid = trigger - forward * radius + side * radius + (forward - side) * radius * 0.70710677f;
            Vector3 midDir = (forward + side) * 0.70710677f;
            Vector3 exit = trigger + side * radius;
            if (!SpotFree(u, mid, 10f) || !SpotFree(u, mid + midDir * u.railNose, 10f) || !SpotFree(u, exit + side * u.railNose * 0.6f, 12f))
                return false;
            bool exitAlongZ = !u.alongZ;
            float exitPos = exitAlongZ ? exit.z : exit.x;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (!other.loose && !other.parked && !other.bway && other.turn == null && other.alongZ == exitAlongZ && other.dir == ndir && Mathf.Abs(other.lane - t) <= 8f)
                {
                    float toExit = (exitPos - other.pos) * ndir;
                    // Blocks for a car from 21.84 past the exit to two seconds plus one car length
                    // before it.
                    if (toExit > -21.84f && toExit < other.speed * 2f + CarL)
                        return false;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != u && RailLive(rail) && rail.turn == null && rail.alongZ == exitAlongZ && rail.dir == ndir && Mathf.Abs(rail.lane - t) <= 8f)
                {
                    float toExit = (exitPos - rail.pos) * ndir;
                    if (toExit > -rail.railNose && toExit < rail.speed * 2f + CarL + rail.railNose)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A rail on an arc is blocked when a point its nose plus max(6, 0.45 * speed) ahead along
        /// the arc tangent is occupied, or when points every 14 units along that line from its tail
        /// to the probe fall inside another live rail within 130, padded by 3 lengthwise and by
        /// both half widths plus 1 sideways.
        /// </summary>
        bool ArcBlocked(Car u, Turn T)
        {
            float radius = T.R(u);
            float angle = T.th0 + T.sweep * Mathf.Min(1f, T.s);
            float hx = -Mathf.Sin(angle) * Mathf.Sign(T.sweep);
            float hz = Mathf.Cos(angle) * Mathf.Sign(T.sweep);
            float reach = u.railNose + Mathf.Max(6f, u.speed * 0.45f);
            Vector3 probe = new Vector3(T.cx + Mathf.Cos(angle) * radius + hx * reach, 0f, T.cz + Mathf.Sin(angle) * radius + hz * reach);
            if (!SpotFree(u, probe, 9f))
                return true;
            float x = T.cx + Mathf.Cos(angle) * radius;
            float z = T.cz + Mathf.Sin(angle) * radius;
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail == u || !RailLive(rail))
                    continue;
                Vector3 at = rail.root.position * U;
                if ((at.x - x) * (at.x - x) + (at.z - z) * (at.z - z) > 16900f)
                    continue;
                Vector3 facing = rail.root.forward;
                for (float along = -u.railTail; along <= reach; along += 14f)
                {
                    float dx = x + hx * along - at.x;
                    float dz = z + hz * along - at.z;
                    if (Mathf.Abs(dx * facing.x + dz * facing.z) < rail.kind.l * 0.5f + 3f && Mathf.Abs(dx * facing.z - dz * facing.x) < rail.kind.w * 0.5f + u.kind.w * 0.5f + 1f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts seconds a rail spends below speed 3 because walkers cut its gap. After 4 seconds
        /// the van's letPassUntil is set 4 seconds ahead and the count restarts.
        /// </summary>
        static void RailWaits(Car c, bool forHim)
        {
            c.railWalk = forHim && c.speed < 3f ? c.railWalk + Time.deltaTime : 0f;
            if (c.railWalk > 4f)
            {
                c.railWalk = 0f;
                c.truck.letPassUntil = Time.time + 4f;
            }
        }

        /// <summary>
        /// An ordinary car on an arc is blocked by a live rail within 90 whose footprint, padded by
        /// 8 lengthwise and 10 sideways, covers the point 21.84 plus max(6, 0.4 * speed) ahead
        /// along the arc tangent.
        /// </summary>
        bool CarArcBlocked(Car u, Turn T, float R)
        {
            float angle = T.th0 + T.sweep * Mathf.Min(1f, T.s);
            float sign = Mathf.Sign(T.sweep);
            float hx = -Mathf.Sin(angle) * sign;
            float hz = Mathf.Cos(angle) * sign;
            float reach = 21.84f + Mathf.Max(6f, u.speed * 0.4f);
            float x = T.cx + Mathf.Cos(angle) * R + hx * reach;
            float z = T.cz + Mathf.Sin(angle) * R + hz * reach;
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (!RailLive(rail))
                    continue;
                Vector3 at = rail.root.position * U;
                float dx = x - at.x;
                float dz = z - at.z;
                if (dx * dx + dz * dz > 8100f)
                    continue;
                Vector3 facing = rail.root.forward;
                float along = dx * facing.x + dz * facing.z;
                float aside = dx * facing.z - dz * facing.x;
                if (Mathf.Abs(along) < rail.kind.l * 0.5f + 8f && Mathf.Abs(aside) < rail.kind.w * 0.5f + 10f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Room ahead of a rail to vehicles crossing its lane: cars on the other axis or mid-turn
        /// within the nose plus 140 ahead and 20.92 across, and turning rails within the nose plus
        /// 160. Held below speed 6 with under 21 of room for more than 5 seconds, it ignores them
        /// for 3 seconds, which frees a pair waiting on each other.
        /// </summary>
        float ArcGap(Car c)
        {
            float gap = float.PositiveInfinity;
            if (Time.time < c.railGoAt)
                return gap;
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other.loose || other.parked || other.bway || other.root == null)
                    continue;
                if (other.turn != null || other.alongZ != c.alongZ)
                {
                    Vector3 at = other.WorldPos;
                    float ahead = ((c.alongZ ? at.z : at.x) - c.pos) * c.dir;
                    if (ahead <= -43.68f || ahead > c.railNose + 140f)
                        continue;
                    if (Mathf.Abs((c.alongZ ? at.x : at.z) - c.lane) > 20.92f)
                        continue;
                    float room = ahead - c.railNose - 21.84f;
                    if (room < gap)
                        gap = room;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail == c || rail.turn == null || !RailLive(rail))
                    continue;
                Vector3 at = rail.root.position * U;
                float ahead = ((c.alongZ ? at.z : at.x) - c.pos) * c.dir;
                if (ahead <= -43.68f || ahead > c.railNose + 160f)
                    continue;
                if (Mathf.Abs((c.alongZ ? at.x : at.z) - c.lane) > rail.kind.l * 0.5f + 8.96f)
                    continue;
                float room = ahead - c.railNose - rail.kind.l * 0.5f;
                if (room < gap)
                    gap = room;
            }
            if (gap < 21f && c.speed < 6f)
            {
                c.railHeld += Time.deltaTime;
                if (c.railHeld > 5f)
                {
                    c.railHeld = 0f;
                    c.railGoAt = Time.time + 3f;
                    return float.PositiveInfinity;
                }
            }
            else
            {
                c.railHeld = Mathf.Max(0f, c.railHeld - Time.deltaTime);
            }
            return gap;
        }

        /// <summary>
        /// Circle test against every other listed car and live rail: loose and parked cars by
        /// transform position, driving cars by sim position; the radius is half the length plus
        /// pad, but half the width for parked cars.
        /// </summary>
        bool SpotFree(Car u, Vector3 at, float pad)
        {
            for (int i = 0; i < _cars.Count; i++)
            {
                Car other = _cars[i];
                if (other != u && other.root != null)
                {
                    Vector3 p = other.loose || other.parked ? other.root.position * U : other.WorldPos;
                    float reach = (other.parked ? other.kind.w : other.kind.l) * 0.5f + pad;
                    if ((p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z) < reach * reach)
                        return false;
                }
            }
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (rail != u && rail.root != null && RailLive(rail))
                {
                    Vector3 p = rail.root.position * U;
                    float reach = rail.kind.l * 0.5f + pad;
                    if ((p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z) < reach * reach)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each straight-running live rail: a car just ahead within its nose plus half that
        /// car's length slows the rail to the car's speed; a car overlapping its tail area is
        /// pushed back by up to 3 per frame and slowed to the rail's speed. A rail ahead within
        /// nose plus tail slows it too. Tail 30, car length 42 and offset -40 give an overlap of
        /// 12.5, so a push of 3.
        /// </summary>
        void SeparateRails()
        {
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (!RailLive(rail) || rail.turn != null)
                    continue;
                for (int j = 0; j < _cars.Count; j++)
                {
                    Car car = _cars[j];
                    if (!car.loose && !car.parked && !car.bway && car.turn == null && car.alongZ == rail.alongZ && car.dir == rail.dir && Mathf.Abs(car.lane - rail.lane) <= 6f)
                    {
                        float ahead = (car.pos - rail.pos) * rail.dir;
                        if (ahead > 0f)
                        {
                            if (ahead < rail.railNose + car.kind.l * 0.5f && rail.speed > car.speed)
                                rail.speed = car.speed;
                        }
                        else
                        {
                            float overlap = rail.railTail + car.kind.l * 0.5f + 1.5f + ahead;
                            if (overlap > 0f)
                            {
                                car.pos -= rail.dir * Mathf.Min(overlap, 3f);
                                if (car.speed > rail.speed)
                                    car.speed = rail.speed;
                            }
                        }
                    }
                }
                for (int j = 0; j < _rails.Count; j++)
                {
                    Car other = _rails[j];
                    if (other != rail && RailLive(other) && other.turn == null && other.alongZ == rail.alongZ && other.dir == rail.dir && Mathf.Abs(other.lane - rail.lane) <= 6f)
                    {
                        float ahead = (other.pos - rail.pos) * rail.dir;
                        if (ahead >= 0f && ahead < rail.railNose + other.railTail && rail.speed > other.speed)
                            rail.speed = other.speed;
                    }
                }
            }
        }

        /// <summary>
        /// Re-places live rails by the same rules as cars, with seen also covering anything within
        /// 100 scene units of the player, a 25-second jam limit and the shared far budget. Each
        /// re-placement resets the work truck first and syncs the van after.
        /// </summary>
        void RecycleRails(Vector3 p, bool street, ref int farLeft)
        {
            for (int i = 0; i < _rails.Count; i++)
            {
                Car rail = _rails[i];
                if (!RailLive(rail))
                    continue;
                Vector3 at = rail.WorldPos;
                bool seen = InHisSight(at) || NearHim(at, 100f);
                bool onRoad = rail.turn != null || SwingLaneGraph.OpenCount == 0 || SwingLaneGraph.OnGraph(rail.alongZ, rail.lane, rail.pos);
                if (onRoad && rail.deadEnd)
                    rail.deadEnd = false;
                if (!onRoad && seen)
                {
                    rail.deadEnd = true;
                    rail.speed = 0f;
                    rail.vel = 0f;
                }
                else if (!onRoad)
                {
                    SwingWorkTrucks.Fresh(rail);
                    rail.turn = null;
                    PlaceNear(rail, false);
                    SyncRail(rail);
                }
                else if (rail.jamT > 25f && !seen)
                {
                    SwingWorkTrucks.Fresh(rail);
                    rail.turn = null;
                    PlaceNear(rail, false);
                    SyncRail(rail);
                }
                else
                {
                    float dx = at.x - p.x;
                    float dz = at.z - p.z;
                    if (dx * dx + dz * dz > 4.225e+07f && street && farLeft > 0)
                    {
                        farLeft = farLeft - 1;
                        SwingWorkTrucks.Fresh(rail);
                        rail.turn = null;
                        PlaceNear(rail, false);
                        SyncRail(rail);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first car, not the nearest, whose footprint, grown by pad, contains the
        /// point: loose cars use a fixed 21.84 half square around the transform, others a box
        /// oriented to their axis. Uses the stand-still cell when StillAt offers one.
        /// </summary>
        public static Car VanCarAt(float x, float z, float pad = 0f, Car skip = null)
        {
            SwingTraffic traffic = Instance;
            if (traffic == null)
                return null;
            List<Car> list = StillAt(x, z, pad);
            if (list == null)
                list = traffic._cars;
            for (int i = 0; i < list.Count; i++)
            {
                Car car = list[i];
                if (car == skip)
                    continue;
                if (car.loose)
                {
                    if (car.root != null)
                    {
                        Vector3 at = car.root.position * U;
                        float half = 21.84f;
                        if (Mathf.Abs(x - at.x) < half + pad && Mathf.Abs(z - at.z) < half + pad)
                            return car;
                    }
                }
                else
                {
                    float halfX = (car.alongZ ? car.kind.w : car.kind.l) * 0.5f;
                    float halfZ = (car.alongZ ? car.kind.l : car.kind.w) * 0.5f;
                    Vector3 at = car.WorldPos;
                    if (Mathf.Abs(x - at.x) < halfX + pad && Mathf.Abs(z - at.z) < halfZ + pad && car.root != null)
                        return car;
                }
            }
            return null;
        }

        /// <summary>
        /// Nearest listed car of any state whose transform lies within half its longer side plus
        /// pad; it never uses the stand-still grid.
        /// </summary>
        public static Car CarNear(float x, float z, float pad, Car skip = null)
        {
            SwingTraffic traffic = Instance;
            if (traffic == null)
                return null;
            Car best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < traffic._cars.Count; i++)
            {
                Car car = traffic._cars[i];
                if (car == skip || car.root == null)
                    continue;
                Vector3 at = car.root.position * U;
                float reach = Mathf.Max(car.kind.w, car.kind.l) * 0.5f + pad;
                float sq = (at.x - x) * (at.x - x) + (at.z - z) * (at.z - z);
                if (sq < reach * reach && sq < bestSq)
                {
                    bestSq = sq;
                    best = car;
                }
            }
            return best;
        }

        /// <summary>
        /// Like VanCarAt but skips loose cars and compares against each car's length and width
        /// along its own axis.
        /// </summary>
        public static Car CarAt(float x, float z, Car skip = null, float pad = 0f)
        {
            SwingTraffic traffic = Instance;
            if (traffic == null)
                return null;
            List<Car> list = StillAt(x, z, pad);
            if (list == null)
                list = traffic._cars;
            for (int i = 0; i < list.Count; i++)
            {
                Car car = list[i];
                if (car == skip || car.loose)
                    continue;
                Vector3 at = car.WorldPos;
                float halfW = car.kind.w * 0.5f + pad;
                float halfL = car.kind.l * 0.5f + pad;
                float dx = x - at.x;
                float dz = z - at.z;
                float along = car.alongZ ? dz : dx;
                float across = car.alongZ ? dx : dz;
                if (Mathf.Abs(along) <= halfL && Mathf.Abs(across) <= halfW)
                    return car;
            }
            return null;
        }

        public static void StandStill()
        {
            StandStill(0f, 0f, 0f);
        }

        /// <summary>
        /// Builds the frame's stand-still grid, replacing any earlier one. Each listed car (only
        /// those near x, z when reach is positive) goes into every 64-unit cell its square of half
        /// max(w, l, CarL)/2 + StillPad + 1 touches. At x 100 with half 32.84 that is cells 1 and
        /// 2. Any query with pad up to StillPad therefore finds each car it could hit in its own
        /// cell.
        /// </summary>
        public static void StandStill(float x, float z, float reach)
        {
            LetGo();
            SwingTraffic traffic = Instance;
            if (traffic == null)
                return;
            for (int i = 0; i < traffic._cars.Count; i++)
            {
                Car car = traffic._cars[i];
                Vector3 at;
                if (car.loose)
                {
                    if (car.root == null)
                        continue;
                    at = car.root.position * U;
                }
                else
                {
                    at = car.WorldPos;
                }
                float half = Mathf.Max(Mathf.Max(car.kind.w, car.kind.l), CarL) * 0.5f + StillPad + 1f;
                if (reach > 0f && (Mathf.Abs(at.x - x) > reach + half || Mathf.Abs(at.z - z) > reach + half))
                    continue;
                int x0 = Mathf.FloorToInt((at.x - half) / StillCell);
                int x1 = Mathf.FloorToInt((at.x + half) / StillCell);
                int z0 = Mathf.FloorToInt((at.z - half) / StillCell);
                int z1 = Mathf.FloorToInt((at.z + half) / StillCell);
                for (int ix = x0; ix <= x1; ix++)
                {
                    for (int iz = z0; iz <= z1; iz++)
                    {
                        // The x index fills the high 32 bits; casting z to uint keeps a negative z
                        // from filling the high bits through sign extension.
                        long key = ((long)ix << 32) ^ (uint)iz;
                        List<Car> cell;
                        if (!_still.TryGetValue(key, out cell))
                        {
                            if (_stillUsed == _stillLists.Count)
                                _stillLists.Add(new List<Car>(8));
                            cell = _stillLists[_stillUsed++];
                            _still[key] = cell;
                        }
                        cell.Add(car);
                    }
                }
            }
            _stillOn = true;
            _stillFrame = Time.frameCount;
            _stillX = x;
            _stillZ = z;
            _stillR = reach;
        }

        /// <summary>
        /// The returned Held clears the grid when disposed, so a using block scopes it.
        /// </summary>
        public static Held HoldStill()
        {
            StandStill();
            return default(Held);
        }

        public static Held HoldStill(float x, float z, float reach)
        {
            StandStill(x, z, reach);
            return default(Held);
        }

        /// <summary>
        /// Clears the used lists but keeps them pooled for the next build.
        /// </summary>
        public static void LetGo()
        {
            _stillOn = false;
            if (_stillUsed == 0)
                return;
            for (int i = 0; i < _stillUsed; i++)
                _stillLists[i].Clear();
            _stillUsed = 0;
            _still.Clear();
        }

        /// <summary>
        /// Null tells callers to scan every car: no grid, a grid from another frame, a pad too
        /// large for the grid, or a point outside the grid's window.
        /// </summary>
        static List<Car> StillAt(float x, float z, float pad)
        {
            if (!_stillOn || pad > StillPad || _stillFrame != Time.frameCount)
                return null;
            if (_stillR > 0f)
            {
                if (Mathf.Abs(x - _stillX) > _stillR || Mathf.Abs(z - _stillZ) > _stillR)
                    return null;
            }
            long key = ((long)Mathf.FloorToInt(x / StillCell) << 32) ^ (uint)Mathf.FloorToInt(z / StillCell);
            List<Car> cell;
            if (!_still.TryGetValue(key, out cell))
                return _stillNone;
            return cell;
        }

        /// <summary>
        /// An arc in progress: circle centre, start angle, signed sweep and progress s from 0 to 1,
        /// plus the lane state the car takes on when it finishes. held is seconds spent braking for
        /// obstacles; past 6 those checks stop applying.
        /// </summary>
        public sealed class Turn
        {
            public float cx;
            public float cz;
            public float th0;
            public float sweep;
            public float s;
            public float ndir;
            public float nLane;
            public float nPos;
            public float nSpan;
            public bool nAlongZ;
            public float held;
            public int nIdx;
            /// <summary>
            /// Explicit radius, set only by BeginUTurn; 0 means the car's own TurnRadius.
            /// </summary>
            public float r;

            public float R(Car u)
            {
                if (!(r > 0f))
                    return u.TurnRadius;
                return r;
            }
        }

        /// <summary>
        /// One vehicle in lane coordinates. pos runs along the axis chosen by alongZ, lane is the
        /// cross coordinate, dir is +1 or -1 and vel is speed times dir. A positive railNose marks
        /// it as a rail.
        /// </summary>
        public sealed class Car
        {
            public Transform root;
            public SwingVan truck;
            public SwingCopCars.Cruiser cruiser;
            public SwingAircraft jet;
            public object boat;
            public Kind kind;
            public bool alongZ;
            public float dir = 1f;
            public float lane;
            public float laneGoal;
            public float pos;
            public float span;
            public int laneIdx;
            public float speed;
            public float cruise;
            public float vel;
            /// <summary>
            /// Network slot, -1 when none; netGen changes on each slot claim and each placement.
            /// </summary>
            public int net = -1;
            public byte netGen;
            public byte netSeats;
            public int netDrv;
            public int netPas;
            public int netSeatTry;
            public float jamT;
            public float patience;
            public float react;
            public float skid;
            public bool panic;
            public float scaredT;
            public Vector3 scaredFrom;
            public float pullT;
            public float pullDelay;
            public bool hasPullDelay;
            public float struckT;
            public bool loose;
            public bool bway;
            public bool parked;
            public Turn turn;
            public float turnCd;
            /// <summary>
            /// Junction index the current move was decided for; int.MinValue means undecided.
            /// </summary>
            public int decidedK = int.MinValue;
            public bool hasPending;
            public bool pendingForced;
            public bool deadEnd;
            public float pendingTrigger;
            public float pendingDir;
            public int pendingIdx;
            public SwingLaneGraph.Move move;
            public float ride;
            public float wheelR;
            public MeshRenderer shadow;
            public Vector3 previousWorld;
            public bool hasPreviousWorld;
            public float railLead;
            public float railNose;
            public float railTail;
            public float railTurn;
            public float railCruise;
            public float railHeld;
            public float railGoAt;
            public float railWalk;

            /// <summary>
            /// Mass relative to 1500, the sedan's mass.
            /// </summary>
            public float MassRatio
            {
                get { return kind.m / 1500f; }
            }

            /// <summary>
            /// Maps lane coordinates back to world x and z; y is always 0 and Write supplies the
            /// street height.
            /// </summary>
            public Vector3 WorldPos
            {
                get
                {
                    if (!alongZ)
                        return new Vector3(pos, 0f, lane);
                    return new Vector3(lane, 0f, pos);
                }
            }

            public bool IsRail
            {
                get { return railNose > 0f; }
            }

            public float TurnRadius
            {
                get
                {
                    if (!(railTurn > 0f))
                        return TurnR;
                    return railTurn;
                }
            }

            /// <summary>
            /// Ordinary cars reach 21.84, half of CarL, both ahead of and behind their centre;
            /// rails use their own lengths.
            /// </summary>
            public float NoseReach
            {
                get
                {
                    if (!(railNose > 0f))
                        return 21.84f;
                    return railNose;
                }
            }

            public float TailReach
            {
                get
                {
                    if (!(railTail > 0f))
                        return 21.84f;
                    return railTail;
                }
            }
        }

        /// <summary>
        /// Returned by HoldStill; disposing it calls LetGo.
        /// </summary>
        public readonly struct Held : System.IDisposable
        {
            public void Dispose()
            {
                LetGo();
            }
        }

        /// <summary>
        /// A value type, so each car holds its own copy and per-car changes such as a custom colour
        /// do not alter the shared Kinds table.
        /// </summary>
        public struct Kind
        {
            public string k;
            public float w;
            public float l;
            public float h;
            public float top;
            public float m;
            public float p;
            public Color colour;
        }
    }
}
