using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// <para>The boats on the water: a few civilian craft cruising loops round the island, the
    /// police ferry shuttling to the rock, and MAKO, his own at the marina. Each boat floats on
    /// <see cref="SwingOcean.HeightAt"/>, is pushed by strikes, tugs and blasts, and can be
    /// steered from her helm. The rest of the game asks about them only through here: where
    /// they are (<see cref="MapBoats"/>, <see cref="Afloat"/>), what a ray or a collider hits,
    /// and whether he is at a helm or aboard.</para>
    /// <para>It also keeps the sea's loose water: splashes, drops, mist and foam patches
    /// fly and fade here, and the wake touches that push the buoys.</para>
    /// Boats live in world metres; the calls that come in source units say so.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class SwingBoats : MonoBehaviour
    {
        const float U = 6.76f;
        const float SeaLevel = -2.0710058f;
        const int FxCap = 768;

        public static SwingBoats Instance { get; private set; }

        // ------------------------------------------------------------ the boats ----
        sealed class Boat
        {
            public string key;
            public Transform root, hull;
            public BoxCollider body, helmsman;
            public float length, beam, tall, draft;
            public Vector3 vel;
            public float yaw, yawVel, heat, steady;
            public List<Vector2> route;
            public int next;
            public bool mine, ripper, ferry, made, sinking, helmDead, fast, easing;
            public float sinkAt, waitUntil;
            public Pose berth; public bool hasBerth; public Vector3 cleatA, cleatB;
            public Pose ease;
            public SwingTraffic.Car car;
            public List<Renderer> rends; public List<Material[]> paint;
            public float Mass => Mathf.Max(1f, length * beam * 0.25f);
            public Vector3 Helm => root.TransformPoint(0f, tall, -length * 0.22f);
        }

        struct Design { public float length, beam, tall, draft; public Color paint; }

        static readonly Dictionary<string, Design> Designs = new Dictionary<string, Design>
        {
            { "Speedboat", new Design { length = 8f, beam = 2.6f, tall = 1.1f, draft = 0.5f, paint = new Color(0.92f, 0.92f, 0.9f) } },
            { "Fishing", new Design { length = 14f, beam = 4.4f, tall = 1.8f, draft = 1.2f, paint = new Color(0.2f, 0.35f, 0.55f) } },
            { "Yacht", new Design { length = 22f, beam = 5.6f, tall = 2.3f, draft = 1.5f, paint = new Color(0.96f, 0.96f, 0.98f) } },
            { "Tug", new Design { length = 18f, beam = 7f, tall = 2.6f, draft = 2.2f, paint = new Color(0.7f, 0.15f, 0.1f) } },
            { "Police", new Design { length = 24f, beam = 7f, tall = 2.6f, draft = 1.8f, paint = new Color(0.12f, 0.18f, 0.4f) } },
            { "BulkCarrier", new Design { length = 190f, beam = 30f, tall = 16f, draft = 11f, paint = new Color(0.25f, 0.25f, 0.27f) } },
        };
        static readonly string[] CivKeys = { "Speedboat_0", "Fishing_0", "Yacht_1", "Tug_0", "Speedboat_1", "Fishing_1" };

        static readonly List<Boat> _boats = new List<Boat>(32);
        static readonly Dictionary<Collider, Boat> _byCol = new Dictionary<Collider, Boat>();
        static Boat _helm, _aboard, _mako, _ferry;
        static bool _on = true, _spawned;
        static int _builtFor;
        static Transform _player;
        static Material _mat;

        /// <summary>The boats' own switch; off hides every boat but the one he is on.</summary>
        public static bool On
        {
            get => _on;
            set
            {
                _on = value;
                foreach (Boat b in _boats)
                    if (b.root != null && b != _helm && b != _aboard) b.root.gameObject.SetActive(value);
            }
        }

        public static bool CamInvertX;
        public static bool StoryMakoHelmLocked;
        public static bool AtHelm => _helm != null;
        public static bool Aboard => _aboard != null && _helm == null;
        public static Transform HelmRoot => _helm != null ? _helm.root : null;
        public static string HelmKey => _helm != null ? _helm.key : null;
        public static Transform MakoRoot => _mako != null ? _mako.root : null;
        public static bool FerryRunning => _ferry != null && _ferry.root != null && !_ferry.sinking;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingBoats>() != null) return;
            var go = new GameObject("~SwingBoats") { hideFlags = HideFlags.HideInInspector };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingBoats>();
        }

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        static Boat Of(Transform t)
        {
            if (t == null) return null;
            foreach (Boat b in _boats)
                if (b.root == t || (b.root != null && t.IsChildOf(b.root))) return b;
            return null;
        }

        static Boat Of(SwingTraffic.Car car) => car != null ? car.boat as Boat : null;

        static bool Live(Boat b) => b.root != null && b.root.gameObject.activeInHierarchy && !b.sinking;

        // ------------------------------------------------------------ making ----
        static bool Parse(string key, out Design d)
        {
            d = default;
            if (string.IsNullOrEmpty(key)) return false;
            int cut = key.LastIndexOf('_');
            string family = cut > 0 ? key.Substring(0, cut) : key;
            if (!Designs.TryGetValue(family, out d)) return false;
            int n = 0;
            if (cut > 0 && (!int.TryParse(key.Substring(cut + 1), out n) || n < 0 || n > 2)) return false;
            d.paint = Color.Lerp(d.paint, new Color(0.5f, 0.5f, 0.5f), n * 0.2f);
            return true;
        }

        /// <summary>True when the boats know how to build a hull of this design key.</summary>
        public static bool HasDesign(string key) => Parse(key, out _);

        /// <summary>A drawn copy of a design's hull under the parent, for a peer's boat or a job's prop; null for an unknown key.</summary>
        public static Transform NetCopy(string key, Transform parent)
        {
            if (!Parse(key, out Design d)) return null;
            var go = new GameObject(key, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = HullMesh(d);
            go.GetComponent<MeshRenderer>().sharedMaterial = VertexMat();
            return go.transform;
        }

        static Boat Spawn(string key, string name, Vector3 at, float yaw)
        {
            if (!Parse(key, out Design d) || Instance == null) return null;
            var root = new GameObject(name).transform;
            root.SetParent(Instance.transform, false);
            root.SetPositionAndRotation(new Vector3(at.x, SeaLevel, at.z), Quaternion.Euler(0f, yaw, 0f));
            var b = new Boat { key = key, root = root, length = d.length, beam = d.beam, tall = d.tall, draft = d.draft, yaw = yaw };
            b.hull = NetCopy(key, root);
            b.hull.localPosition = new Vector3(0f, -d.draft, 0f);
            b.body = root.gameObject.AddComponent<BoxCollider>();
            b.body.center = new Vector3(0f, (d.tall - d.draft) * 0.5f, 0f);
            b.body.size = new Vector3(d.beam, d.tall + d.draft, d.length);
            var man = new GameObject("Helmsman").transform;
            man.SetParent(root, false);
            man.localPosition = new Vector3(0f, d.tall + 0.9f, -d.length * 0.22f);
            b.helmsman = man.gameObject.AddComponent<BoxCollider>();
            b.helmsman.size = new Vector3(0.5f, 1.8f, 0.35f);
            _byCol[b.body] = b;
            _byCol[b.helmsman] = b;
            b.car = new SwingTraffic.Car
            {
                root = root, boat = b,
                kind = new SwingTraffic.Kind { k = key, w = d.beam * U, l = d.length * U, h = d.tall * U, top = d.tall * U, m = b.Mass, colour = d.paint },
            };
            _boats.Add(b);
            return b;
        }

        /// <summary>Once the sea is laid: the cruisers on their loops, the ferry and MAKO at the marina.</summary>
        void SpawnAll()
        {
            _spawned = true;
            _builtFor = SwingWaterfront.Builds;
            float ax = SwingOcean.ShoreX / U, az = SwingOcean.ShoreZ / U;
            for (int i = 0; i < CivKeys.Length; i++)
            {
                float off = 90f + 45f * i, dir = (i & 1) == 0 ? 1f : -1f;
                var route = new List<Vector2>(24);
                for (int k = 0; k < 24; k++)
                {
                    float a = dir * k * Mathf.PI * 2f / 24f + i;
                    Vector2 p = new Vector2(Mathf.Cos(a) * (ax + off), Mathf.Sin(a) * (az + off));
                    for (int g = 0; g < 40 && SwingOcean.IsLand(p.x * U, p.y * U); g++) p *= 1.05f;
                    route.Add(p);
                }
                Boat b = Spawn(CivKeys[i], CivKeys[i].Split('_')[0] + " " + (i + 1), new Vector3(route[0].x, 0f, route[0].y), 0f);
                if (b != null) b.route = route;
            }
            if (SwingPoliceFerry.Berth(out Vector2 pier, out _) && SwingRock.IslandCircle(out Vector2 rc, out float rr))
            {
                Vector2 toCity = (pier - rc).normalized;
                _ferry = Spawn("Police_0", SwingPoliceFerry.Name, new Vector3(pier.x, 0f, pier.y), 0f);
                if (_ferry != null) { _ferry.ferry = true; _ferry.route = new List<Vector2> { pier, rc + toCity * (rr + 20f) }; }
            }
            SpawnMako();
            if (!_on) On = false;
            Debug.Log($"[SWING] boats · {_boats.Count} afloat ({CivKeys.Length} cruising the island"
                + (_ferry != null ? ", the police ferry" : "") + (_mako != null ? ", MAKO at the marina" : "") + ")");
        }

        /// <summary>MAKO at her marina berth, 20 m out from the mouth, bow to the sea.</summary>
        static void SpawnMako()
        {
            if (!MarinaAt(out Vector3 marina)) return;
            Vector2 sea = SwingWaterfront.MarinaSeaward.normalized;
            Vector3 at = marina + new Vector3(sea.x, 0f, sea.y) * 20f;
            _mako = Spawn("Yacht_0", "MAKO", at, Mathf.Atan2(sea.x, sea.y) * Mathf.Rad2Deg);
            if (_mako == null) return;
            _mako.mine = true;
            _mako.berth = new Pose(_mako.root.position, _mako.root.rotation);
            _mako.hasBerth = _mako.fast = true;
        }

        // ------------------------------------------------------------ the step ----
        void Update()
        {
            if (_spawned && _builtFor != SwingWaterfront.Builds) Clear();   // a rebuilt city: new coast, new loops
            if (!_spawned && SwingOcean.GroundX > 0f && SwingShoreline.Ready) SpawnAll();
            if (_player == null) { var m = FindFirstObjectByType<SwingPlayerMotor>(); _player = m != null ? m.transform : null; }
            float dt = Time.deltaTime;
            for (int i = _boats.Count - 1; i >= 0; i--)
            {
                Boat b = _boats[i];
                if (b.root == null) { Forget(b); continue; }
                if (b.sinking)
                {
                    b.root.position += Vector3.down * (0.6f * dt);
                    if (Time.time - b.sinkAt > 20f) { Destroy(b.root.gameObject); Forget(b); }
                    continue;
                }
                Drive(b, dt);
                Float(b, dt);
            }
            StepHelm();
            StepFx(dt);
        }

        void LateUpdate()
        {
            if (_helm != null && _player != null && _helm.root != null) _player.position = _helm.Helm;
        }

        static void Clear()
        {
            LetGo();
            foreach (Boat b in _boats.ToArray())
            {
                if (b.root != null) Destroy(b.root.gameObject);
                Forget(b);
            }
            _spawned = false;
        }

        static void Forget(Boat b)
        {
            _boats.Remove(b);
            if (b.body != null) _byCol.Remove(b.body);
            if (b.helmsman != null) _byCol.Remove(b.helmsman);
            if (_helm == b) _helm = null;
            if (_aboard == b) _aboard = null;
            if (_mako == b) _mako = null;
            if (_ferry == b) _ferry = null;
        }

        static void Drive(Boat b, float dt)
        {
            Vector3 fwd = Quaternion.Euler(0f, b.yaw, 0f) * Vector3.forward;
            float want = 0f, turn = 0f;
            if (b == _helm)
            {
                if (!(b == _mako && StoryMakoHelmLocked))
                {
                    want = Input.GetAxisRaw("Vertical") * Mathf.Lerp(16f, 8f, b.length / 30f);
                    turn = Input.GetAxisRaw("Horizontal") * 40f;
                }
            }
            else if (b.easing)
            {
                b.vel = Vector3.zero;
                return;
            }
            else if (b.fast && b.hasBerth)
            {
                Vector3 off = b.berth.position - b.root.position; off.y = 0f;
                b.vel = Vector3.Lerp(b.vel, off * 0.5f, dt * 2f);
                b.yaw = Mathf.LerpAngle(b.yaw, b.berth.rotation.eulerAngles.y, dt);
            }
            else if (b.route != null && b.route.Count > 0 && !b.helmDead && _on && Time.time >= b.waitUntil)
            {
                Vector2 goal = b.route[b.next % b.route.Count];
                Vector2 to = goal - new Vector2(b.root.position.x, b.root.position.z);
                if (to.magnitude < Mathf.Max(15f, b.length))
                {
                    b.next = (b.next + 1) % b.route.Count;
                    if (b.ferry) b.waitUntil = Time.time + 30f;
                }
                float head = Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg;
                turn = Mathf.Clamp(Mathf.DeltaAngle(b.yaw, head), -25f, 25f);
                want = b.ferry ? 7f : 9f;
            }
            // Thrust pulls the speed along her keel; the water bleeds off the rest.
            Vector3 along = fwd * Vector3.Dot(b.vel, fwd), side = b.vel - along;
            along = Vector3.MoveTowards(along, fwd * want, dt * 3f);
            side = Vector3.MoveTowards(side, Vector3.zero, dt * 4f);
            b.vel = along + side;
            b.vel.y = 0f;
            b.yawVel = Mathf.MoveTowards(b.yawVel, turn * Mathf.Clamp01(b.vel.magnitude / 3f + 0.3f), dt * 60f);
            b.yaw += b.yawVel * dt;
            Vector3 next = b.root.position + b.vel * dt;
            Vector3 bow = next + fwd * (b.length * 0.5f);
            if (SwingOcean.IsLand(bow.x * U, bow.z * U)) { b.vel = -b.vel * 0.2f; return; }
            b.root.position = next;
        }

        static void Float(Boat b, float dt)
        {
            Vector3 p = b.root.position;
            float k = 1f - Mathf.Clamp01(b.steady);
            b.steady = 0f;
            float h0 = SwingOcean.HeightAt(p.x, p.z) * k;
            float step = Mathf.Max(1f, b.length * 0.4f);
            Vector3 fwd = Quaternion.Euler(0f, b.yaw, 0f) * Vector3.forward, right = Vector3.Cross(Vector3.up, fwd);
            float pitch = Mathf.Atan2((SwingOcean.HeightAt(p.x + fwd.x * step, p.z + fwd.z * step) * k - h0), step) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2((SwingOcean.HeightAt(p.x + right.x * step, p.z + right.z * step) * k - h0), step) * Mathf.Rad2Deg;
            p.y = Mathf.Lerp(p.y, SeaLevel + h0, Mathf.Clamp01(dt * 4f));
            b.root.SetPositionAndRotation(p, Quaternion.Euler(-pitch, b.yaw, roll));
        }

        void StepHelm()
        {
            _aboard = null;
            if (_player == null) return;
            Vector3 me = _player.position;
            foreach (Boat b in _boats)
            {
                if (!Live(b)) continue;
                Vector3 l = b.root.InverseTransformPoint(me);
                if (Mathf.Abs(l.x) < b.beam * 0.5f && Mathf.Abs(l.z) < b.length * 0.5f && l.y > b.tall - 0.5f && l.y < b.tall + 2.5f)
                {
                    _aboard = b;
                    break;
                }
            }
            if (_helm != null && !Live(_helm)) { LetGo(); return; }
            if (!Input.GetKeyDown(KeyCode.E)) return;
            if (_helm != null) { if (!(_helm == _mako && StoryMakoHelmLocked)) LetGo(); }
            else if (_aboard != null && (_aboard.Helm - me).sqrMagnitude < 2.5f * 2.5f && !(_aboard == _mako && StoryMakoHelmLocked))
                TakeHelm(_aboard);
        }

        static void TakeHelm(Boat b)
        {
            _helm = b;
            b.fast = false;
            b.helmDead = true;   // he takes the wheel; her own helmsman steps off it
            Debug.Log("[SWING] boats · at " + b.root.name + "'s helm");
        }

        /// <summary>Leaves the helm, standing on her deck beside it.</summary>
        public static void LetGo()
        {
            if (_helm == null) return;
            Boat b = _helm;
            _helm = null;
            if (_player != null && b.root != null) _player.position = b.root.TransformPoint(b.beam * 0.3f, b.tall + 0.1f, -b.length * 0.22f);
            Debug.Log("[SWING] boats · left the helm");
        }

        // ------------------------------------------------------------ queries ----
        public struct MapBoat
        {
            public Vector3 at;
            public float yaw, length;
            public bool mine, ripper;
        }

        /// <summary>Every boat afloat, for maps and locks.</summary>
        public static void MapBoats(List<MapBoat> into)
        {
            into.Clear();
            foreach (Boat b in _boats)
                if (Live(b))
                    into.Add(new MapBoat { at = b.root.position, yaw = b.yaw, length = b.length, mine = b.mine || b == _helm, ripper = b.ripper });
        }

        /// <summary>Every boat root afloat, with her size (x length, y top above the water) at the same index.</summary>
        public static void Afloat(List<Transform> roots, List<Vector2> sizes)
        {
            roots.Clear();
            sizes.Clear();
            foreach (Boat b in _boats)
                if (Live(b)) { roots.Add(b.root); sizes.Add(new Vector2(b.length, b.tall)); }
        }

        /// <summary>True when the collider is part of a boat; gives her root and size.</summary>
        public static bool BoatAt(Collider col, out Transform root, out Vector2 size)
        {
            root = null; size = Vector2.zero;
            if (col == null || !_byCol.TryGetValue(col, out Boat b) || !Live(b)) return false;
            root = b.root; size = new Vector2(b.length, b.tall);
            return true;
        }

        /// <summary>The nearest boat hull along the ray within the limit.</summary>
        public static bool RayBoat(Ray ray, float limit, out Transform root, out Vector3 at, out float dist)
            => Cast(ray, limit, false, out root, out at, out dist);

        /// <summary>Like RayBoat, but only boats the web can take hold of.</summary>
        public static bool PickBoat(Ray ray, float limit, out Transform root, out Vector3 at, out float dist)
            => Cast(ray, limit, true, out root, out at, out dist);

        static bool Cast(Ray ray, float limit, bool holdable, out Transform root, out Vector3 at, out float dist)
        {
            root = null; at = Vector3.zero; dist = limit;
            foreach (Boat b in _boats)
            {
                if (!Live(b) || b == _helm || (holdable && !Movable(b.root))) continue;
                Vector3 o = b.root.InverseTransformPoint(ray.origin), d = b.root.InverseTransformDirection(ray.direction);
                Vector3 lo = new Vector3(-b.beam * 0.5f, -b.draft, -b.length * 0.5f), hi = new Vector3(b.beam * 0.5f, b.tall, b.length * 0.5f);
                float t0 = 0f, t1 = dist;
                for (int a = 0; a < 3 && t0 <= t1; a++)
                {
                    if (Mathf.Abs(d[a]) < 1e-6f) { if (o[a] < lo[a] || o[a] > hi[a]) t0 = float.MaxValue; continue; }
                    float ta = (lo[a] - o[a]) / d[a], tb = (hi[a] - o[a]) / d[a];
                    t0 = Mathf.Max(t0, Mathf.Min(ta, tb)); t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                }
                if (t0 > t1 || t0 >= dist) continue;
                dist = t0; root = b.root; at = ray.GetPoint(t0);
            }
            return root != null;
        }

        public static bool Holds(Transform boat) { Boat b = Of(boat); return b != null && Live(b); }

        /// <summary>A boat the web can move: afloat, not tied up, not a ship.</summary>
        public static bool Movable(Transform boat) { Boat b = Of(boat); return b != null && Live(b) && !b.fast && b.length < 40f; }

        /// <summary>A web's pull (source units a second) at a world point: she takes it by her mass, and turns on the lever.</summary>
        public static void Tug(Transform boat, float vxSource, float vzSource, Vector3 at)
        {
            Boat b = Of(boat);
            if (b == null || !Live(b)) return;
            Vector3 v = new Vector3(vxSource, 0f, vzSource) / U * Mathf.Clamp01(12f / b.Mass);
            b.vel += v;
            b.yawVel += Vector3.Cross(at - b.root.position, v).y * 2f;
            SwingReplay.Touch(b.root);
        }

        public static Transform BoatRootOf(object boat) => boat is Boat b ? b.root : null;
        public static Transform HullOf(SwingTraffic.Car car) => Of(car)?.hull;
        public static bool HisBoat(SwingTraffic.Car car) { Boat b = Of(car); return b != null && (b == _helm || b == _aboard || b.mine); }

        /// <summary>She is about to go up: true when he was at her helm (and is thrown off it).</summary>
        public static bool GoingUp(SwingTraffic.Car car)
        {
            Boat b = Of(car);
            if (b == null || b != _helm) return false;
            LetGo();
            return true;
        }

        /// <summary>She went up: she settles and sinks.</summary>
        public static void GoneUp(SwingTraffic.Car car)
        {
            Boat b = Of(car);
            if (b == null || b.sinking) return;
            b.sinking = true; b.sinkAt = Time.time; b.vel = Vector3.zero;
            if (_aboard == b) _aboard = null;
            Debug.Log("[SWING] boats · " + b.root.name + " is going down");
        }

        /// <summary>Her renderers and their paint, for the fire to char and give back.</summary>
        public static void Burnt(SwingTraffic.Car car, List<Renderer> rends, List<Material[]> mats)
        {
            Boat b = Of(car);
            if (b == null || b.root == null) return;
            if (b.rends == null)
            {
                b.rends = new List<Renderer>(b.root.GetComponentsInChildren<Renderer>());
                b.paint = new List<Material[]>();
                foreach (Renderer r in b.rends) b.paint.Add(r.sharedMaterials);
            }
            rends.AddRange(b.rends);
            mats.AddRange(b.paint);
        }

        public static bool IsHelmsman(Collider col) => col != null && _byCol.TryGetValue(col, out Boat b) && col == b.helmsman && !b.helmDead;

        /// <summary>A blow into every boat's helmsman it reaches; returns how many it struck.</summary>
        public static int StruckHelm(in SwingBystanders.SeatBlow b)
        {
            if (b.harm == SwingBystanders.Harm.Blast) return 0;
            int n = 0;
            foreach (Boat boat in _boats)
            {
                if (!Live(boat) || boat.helmDead || boat.helmsman == null || b.only != null) continue;
                Vector3 chest = boat.helmsman.transform.position;
                float m = b.Near(chest, 0.35f);
                if (m < 0f) continue;
                bool dead = b.LethalAt(m);
                if (dead) boat.helmDead = true;
                SwingBystanders.SeatHurt(boat, in b, SwingBystanders.Side.Innocent, false, dead, chest);
                n++;
            }
            return n;
        }

        /// <summary>The helmsmen are plain figures at their wheels, not bystanders; the searches get none from here.</summary>
        public static void HelmCivs(Vector3 me, float r, List<SwingBystanders.Civ> into)
        {
            if (into == null) return;
        }

        // ------------------------------------------------------------ harm ----
        /// <summary>A strike in source units: every boat inside the radius is shoved from the origin. Returns how many.</summary>
        public static int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource, float force, float lift, bool falloff)
        {
            Vector3 at = pointSource / U, from = originSource / U;
            float r = radiusSource / U;
            int n = 0;
            foreach (Boat b in _boats)
            {
                if (!Live(b)) continue;
                Vector3 off = b.root.position - at; off.y = 0f;
                float reach = r + b.length * 0.5f, d = off.magnitude;
                if (d > reach) continue;
                float fall = falloff ? 1f - d / reach : 1f;
                Vector3 dir = b.root.position - from; dir.y = 0f;
                b.vel += dir.normalized * (force / U * fall * Mathf.Clamp01(20f / b.Mass));
                b.yawVel += (Random.value - 0.5f) * force * fall;
                n++;
            }
            return n;
        }

        /// <summary>A blast: boats near it are rocked away from it.</summary>
        public static void Blasted(Vector3 at, float radius)
        {
            foreach (Boat b in _boats)
            {
                if (!Live(b)) continue;
                Vector3 off = b.root.position - at; off.y = 0f;
                float d = off.magnitude, reach = radius * 1.5f + b.length * 0.5f;
                if (d < reach) b.vel += off.normalized * (12f * (1f - d / reach) * Mathf.Clamp01(20f / b.Mass));
            }
        }

        /// <summary>Fire heat near boats goes to their fire.</summary>
        public static void HeatNear(Vector3 at, float radius, float amount, bool player)
        {
            foreach (Boat b in _boats)
                if (Live(b) && (b.root.position - at).magnitude < radius + b.length * 0.5f)
                    SwingCarFire.Heat(b.car, amount, player);
        }

        /// <summary>A round into a boat: the helmsman falls, or the hull takes the push. True when it was a boat's.</summary>
        public static bool Shot(Collider col, Vector3 at, Vector3 dir, float force)
        {
            if (col == null || !_byCol.TryGetValue(col, out Boat b) || !Live(b)) return false;
            if (col == b.helmsman) { b.helmDead = true; return true; }
            b.vel += new Vector3(dir.x, 0f, dir.z).normalized * (force * 0.02f / b.Mass);
            return true;
        }

        /// <summary>A line shove: boats within reach of the segment are knocked along it.</summary>
        public static void ShoveAlong(Vector3 a, Vector3 b, float power)
        {
            Vector3 axis = b - a; axis.y = 0f;
            float len = axis.magnitude;
            if (len < 0.001f) return;
            axis /= len;
            foreach (Boat s in _boats)
            {
                if (!Live(s)) continue;
                Vector3 w = s.root.position - a; w.y = 0f;
                float t = Mathf.Clamp(Vector3.Dot(w, axis), 0f, len);
                if ((w - axis * t).magnitude <= s.length * 0.5f + 0.5f)
                    s.vel += axis * (6f * power * Mathf.Clamp01(20f / s.Mass));
            }
        }

        // ------------------------------------------------------------ decks ----
        static bool DeckAt(float xSource, float zSource, float maxYSource, out float deckSource)
        {
            deckSource = 0f;
            Vector3 p = new Vector3(xSource / U, 0f, zSource / U);
            bool any = false;
            foreach (Boat b in _boats)
            {
                if (!Live(b)) continue;
                Vector3 l = b.root.InverseTransformPoint(new Vector3(p.x, b.root.position.y, p.z));
                if (Mathf.Abs(l.x) > b.beam * 0.5f || Mathf.Abs(l.z) > b.length * 0.5f) continue;
                float top = (b.root.position.y + b.tall) * U;
                if (top > maxYSource || (any && top < deckSource)) continue;
                deckSource = top; any = true;
            }
            return any;
        }

        /// <summary>Source units: the deck of a boat under this point, within reach.</summary>
        public static bool NewsOnHer(float xSource, float zSource, float maxYSource, out float deckSource)
            => DeckAt(xSource, zSource, maxYSource, out deckSource);

        /// <summary>Source units: a boat's deck below maxY under this point.</summary>
        public static bool NewsFloorUnder(float xSource, float zSource, float maxYSource, out float floorSource)
            => DeckAt(xSource, zSource, maxYSource, out floorSource);

        /// <summary>
        /// A way out to open water for a boat leaving her berth: off the bow along the lane, out
        /// past the mark, then away from the middle until it is as far as asked, bending round
        /// any land in the way. Null when there is none.
        /// </summary>
        public static Vector2[] NewsRoute(Vector2 bow, Vector2 lane, Vector2 mark, Vector2 middle, float far)
        {
            var way = new List<Vector2> { bow, mark };
            Vector2 dir = (mark - middle).sqrMagnitude > 1e-4f ? (mark - middle).normalized : lane.normalized;
            Vector2 p = mark;
            for (float gone = 0f; gone < far; gone += 25f)
            {
                bool ok = false;
                for (int k = 0; k < 12 && !ok; k++)
                {
                    float turn = (k + 1) / 2 * 15f * ((k & 1) == 0 ? 1f : -1f) * Mathf.Deg2Rad;
                    Vector2 d = new Vector2(dir.x * Mathf.Cos(turn) - dir.y * Mathf.Sin(turn), dir.x * Mathf.Sin(turn) + dir.y * Mathf.Cos(turn));
                    Vector2 q = p + d * 25f;
                    if (SwingOcean.IsLand(q.x * U, q.y * U)) continue;
                    p = q; dir = d; ok = true;
                }
                if (!ok) return null;
                if (way.Count == 2 || Vector2.Angle(way[way.Count - 1] - way[way.Count - 2], p - way[way.Count - 1]) > 5f) way.Add(p);
                else way[way.Count - 1] = p;
            }
            return way.ToArray();
        }

        // ------------------------------------------------------------ the marina and MAKO ----
        /// <summary>The marina's mouth, when the waterfront has one.</summary>
        public static bool MarinaAt(out Vector3 at)
        {
            at = Vector3.zero;
            if (!SwingWaterfront.HasMarina) return false;
            at = new Vector3(SwingWaterfront.MarinaMouth.x, SeaLevel, SwingWaterfront.MarinaMouth.y);
            return true;
        }

        /// <summary>Mends the marina: burnt boats get their paint back, a sunk MAKO comes back to her berth.</summary>
        public static void MendMarinaNow()
        {
            foreach (Boat b in _boats)
            {
                if (b.rends == null) continue;
                for (int i = 0; i < b.rends.Count; i++) if (b.rends[i] != null) b.rends[i].sharedMaterials = b.paint[i];
                b.rends = null; b.paint = null; b.heat = 0f;
            }
            if (_mako == null && _spawned) SpawnMako();
        }

        public static void MakoBerth(Vector3 at, float yaw, Vector3 cleatA, Vector3 cleatB, bool snap)
        {
            if (_mako == null) return;
            _mako.berth = new Pose(at, Quaternion.Euler(0f, yaw, 0f));
            _mako.cleatA = cleatA; _mako.cleatB = cleatB;
            _mako.hasBerth = _mako.fast = true;
            if (snap && _mako != _helm)
            {
                _mako.root.SetPositionAndRotation(at, _mako.berth.rotation);
                _mako.yaw = yaw; _mako.vel = Vector3.zero;
            }
        }

        public static bool MakoBerthNow(out Vector3 at, out float yaw, out Vector3 cleatA, out Vector3 cleatB)
        {
            at = cleatA = cleatB = Vector3.zero; yaw = 0f;
            if (_mako == null || !_mako.hasBerth) return false;
            at = _mako.berth.position; yaw = _mako.berth.rotation.eulerAngles.y;
            cleatA = _mako.cleatA; cleatB = _mako.cleatB;
            return true;
        }

        /// <summary>He is put at MAKO's helm; false when there is no whole MAKO.</summary>
        public static bool StoryMakoHelm()
        {
            if (_mako == null || !Live(_mako)) return false;
            TakeHelm(_mako);
            if (_player != null) _player.position = _mako.Helm;
            return true;
        }

        public static bool StoryMakoHelmAt(out Vector3 helm)
        {
            helm = Vector3.zero;
            if (_mako == null || !Live(_mako)) return false;
            helm = _mako.Helm;
            return true;
        }

        /// <summary>MAKO's deck height, half beam and length in metres; zeros without her.</summary>
        public static void StoryMakoSize(out float tall, out float half, out float length)
        {
            tall = half = length = 0f;
            if (_mako == null) return;
            tall = _mako.tall; half = _mako.beam * 0.5f; length = _mako.length;
        }

        /// <summary>Her colliders solid, so the story's rays and steps find her deck.</summary>
        public static void StoryMakoSolid()
        {
            if (_mako == null || _mako.body == null) return;
            _mako.body.enabled = true;
            _mako.body.isTrigger = false;
        }

        public static float StoryMakoSpeed => _mako != null ? new Vector2(_mako.vel.x, _mako.vel.z).magnitude : 0f;

        /// <summary>The dam's berth takes her: from now she is eased in rather than driven.</summary>
        public static bool StoryMakoBringIn()
        {
            if (_mako == null || !Live(_mako) || !SwingDam.Built) return false;
            _mako.ease = SwingDam.BoatBerth;
            _mako.easing = true;
            return true;
        }

        /// <summary>One step of the ease onto the berth, closing over `seconds`; true once she is there.</summary>
        public static bool StoryMakoEase(float dt, float seconds)
        {
            if (_mako == null || !_mako.easing) return false;
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, seconds));
            Vector3 p = Vector3.Lerp(_mako.root.position, _mako.ease.position, k);
            _mako.yaw = Mathf.LerpAngle(_mako.yaw, _mako.ease.rotation.eulerAngles.y, k);
            p.y = _mako.root.position.y;
            _mako.root.position = p;
            Vector3 off = _mako.ease.position - p; off.y = 0f;
            return off.magnitude < 0.3f && Mathf.Abs(Mathf.DeltaAngle(_mako.yaw, _mako.ease.rotation.eulerAngles.y)) < 2f;
        }

        public static void StoryMakoEaseEnd()
        {
            if (_mako != null) _mako.easing = false;
        }

        /// <summary>She is made fast where the ease brought her, and he leaves the helm.</summary>
        public static void StoryMakoMakeFast()
        {
            if (_mako == null) return;
            if (_helm == _mako) LetGo();
            _mako.berth = new Pose(_mako.ease.position != Vector3.zero ? _mako.ease.position : _mako.root.position, Quaternion.Euler(0f, _mako.yaw, 0f));
            _mako.hasBerth = _mako.fast = true;
            _mako.easing = false;
            _mako.vel = Vector3.zero;
        }

        /// <summary>For this step she rides steadier by k (0..1): the waves rock her less.</summary>
        public static void StoryMakoSteady(float k)
        {
            if (_mako != null) _mako.steady = Mathf.Max(_mako.steady, k);
        }

        // ------------------------------------------------------------ the net ----
        /// <summary>A peer's boat we made is done with: she goes.</summary>
        public static void NetRetire(object boat)
        {
            Transform t = boat as Transform;
            Boat b = boat as Boat ?? Of(t);
            if (b != null) { if (b.root != null) Destroy(b.root.gameObject); Forget(b); }
            else if (t != null) Destroy(t.gameObject);
        }

        /// <summary>Our boat came back from a peer: she goes home to her berth or her loop.</summary>
        public static void NetHome(Transform boat)
        {
            Boat b = Of(boat);
            if (b == null) return;
            if (b == _helm) LetGo();
            b.vel = Vector3.zero;
            if (b.hasBerth) { b.root.SetPositionAndRotation(b.berth.position, b.berth.rotation); b.yaw = b.berth.rotation.eulerAngles.y; b.fast = true; }
            else if (b.route != null) { Vector2 p = b.route[b.next % b.route.Count]; b.root.position = new Vector3(p.x, SeaLevel, p.y); }
        }

        // ------------------------------------------------------------ the buoys' questions ----
        public struct BuoyDims
        {
            public float r, mass, deck, bottom, towerY, heaveT, tiltT;
            public Vector3 lamp, tower;
        }

        public static bool BuoysLive => _on;
        public static bool BuoysReady => _spawned;
        public static float BuoyCoast => SwingShoreline.Version * 1000f + SwingWaterfront.Builds;
        public static bool BuoyFerryLaid => _ferry != null && _ferry.route != null;

        /// <summary>The police ferry's run, sampled every 10 m, with its two ends.</summary>
        public static bool BuoyFerryRun(List<Vector2> run, out Vector2 from, out Vector2 to)
        {
            run.Clear();
            from = to = Vector2.zero;
            if (!BuoyFerryLaid) return false;
            from = _ferry.route[0]; to = _ferry.route[1];
            float len = (to - from).magnitude;
            for (float s = 0f; s <= len; s += 10f) run.Add(Vector2.Lerp(from, to, s / len));
            return true;
        }

        /// <summary>How far a point lies from the nearest land, metres (up to 200).</summary>
        public static float BuoyLandDist(Vector2 p)
        {
            float best = 200f;
            for (int k = 0; k < 16; k++)
            {
                Vector2 d = new Vector2(Mathf.Cos(k * Mathf.PI / 8f), Mathf.Sin(k * Mathf.PI / 8f));
                for (float s = 0f; s < best; s += 4f)
                {
                    Vector2 q = p + d * s;
                    if (SwingOcean.IsLand(q.x * U, q.y * U)) { best = s; break; }
                }
            }
            return best;
        }

        /// <summary>How far a point lies from the boats' ways (the ferry's run too when asked).</summary>
        public static float BuoyWayGap(Vector2 p, bool ferry)
        {
            float best = float.MaxValue;
            foreach (Boat b in _boats)
            {
                if (b.route == null || b.route.Count < 2 || (b.ferry && !ferry)) continue;
                for (int i = 0; i < b.route.Count; i++)
                {
                    Vector2 a = b.route[i], c = b.route[(i + 1) % b.route.Count], ac = c - a;
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ac) / Mathf.Max(1e-4f, ac.sqrMagnitude));
                    best = Mathf.Min(best, (p - (a + ac * t)).magnitude);
                }
            }
            return best;
        }

        /// <summary>
        /// A buoy of radius r at o (world) against the boats' hulls and the wake touches: she is
        /// pushed clear and takes the hull's speed by the masses. Returns the impulse taken.
        /// </summary>
        public static float BuoyTouch(ref Vector2 o, ref Vector2 ov, float r, float mass, out Transform by)
        {
            by = null;
            float impulse = 0f;
            foreach (Boat b in _boats)
            {
                if (!Live(b)) continue;
                Vector3 l = b.root.InverseTransformPoint(new Vector3(o.x, b.root.position.y, o.y));
                float px = b.beam * 0.5f + r - Mathf.Abs(l.x), pz = b.length * 0.5f + r - Mathf.Abs(l.z);
                if (px <= 0f || pz <= 0f) continue;
                Vector3 push = px < pz ? new Vector3(Mathf.Sign(l.x) * px, 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(l.z) * pz);
                Vector3 w = b.root.TransformVector(push);
                o += new Vector2(w.x, w.z);
                Vector2 hv = new Vector2(b.vel.x, b.vel.z), dv = (hv - ov) * (b.Mass / (b.Mass + mass));
                ov += dv; impulse += dv.magnitude * mass; by = b.root;
            }
            foreach (Fx t in _fx)
            {
                if (t.kind != Touch) continue;
                Vector2 c = new Vector2(t.p.x, t.p.z), d = o - c;
                if (d.magnitude > t.size + r) continue;
                Vector2 dv = new Vector2(t.v.x, t.v.z) * t.alpha * Time.deltaTime * 4f / Mathf.Max(1f, mass * 0.01f);
                ov += dv; impulse += dv.magnitude * mass;
            }
            return impulse;
        }

        public static BuoyDims BuoyDimsOf(int design)
        {
            bool cardinal = design >= 2 && design <= 5;
            float r = cardinal ? 1.2f : 0.8f, tower = cardinal ? 3.4f : 2.2f;
            return new BuoyDims
            {
                r = r, mass = cardinal ? 900f : 450f, deck = 0.5f, bottom = -1f,
                tower = new Vector3(r * 0.9f, tower, r * 0.9f), towerY = 0.5f + tower * 0.5f,
                lamp = new Vector3(0f, 0.6f + tower, 0f), heaveT = cardinal ? 2.6f : 2f, tiltT = cardinal ? 3.2f : 2.4f,
            };
        }

        static readonly Dictionary<int, Mesh> _buoyMesh = new Dictionary<int, Mesh>(), _lampMesh = new Dictionary<int, Mesh>();
        static Material[] _buoyMats, _lampMats;

        /// <summary>A buoy's float and tower, painted by design: 0 red, 1 green, the cardinals yellow and black, 6 yellow.</summary>
        public static Mesh BuoyMesh(int design)
        {
            if (_buoyMesh.TryGetValue(design, out Mesh m)) return m;
            BuoyDims d = BuoyDimsOf(design);
            Color a = design == 0 ? new Color(0.8f, 0.1f, 0.1f) : design == 1 ? new Color(0.1f, 0.55f, 0.2f) : new Color(0.95f, 0.8f, 0.1f);
            Color top = design >= 2 && design <= 5 ? new Color(0.05f, 0.05f, 0.05f) : a;
            var mb = new MeshBits();
            mb.Prism(Circle(d.r, 12), d.bottom, d.deck, a, 0.7f);
            mb.Prism(Circle(d.tower.x * 0.5f, 8), d.deck, d.deck + d.tower.y, top, 0.6f);
            return _buoyMesh[design] = mb.Build("Buoy " + design);
        }

        public static Mesh BuoyLampMesh(int design)
        {
            if (_lampMesh.TryGetValue(design, out Mesh m)) return m;
            var mb = new MeshBits();
            mb.Prism(Circle(0.15f, 8), 0f, 0.35f, design == 0 ? new Color(1f, 0.1f, 0.1f) : design == 1 ? new Color(0.1f, 1f, 0.2f) : new Color(1f, 1f, 0.9f), 1f);
            return _lampMesh[design] = mb.Build("Buoy lamp " + design);
        }

        public static Material[] BuoyBodyMats => _buoyMats ??= new[] { VertexMat() };
        public static Material[] BuoyLampMats => _lampMats ??= new[] { new Material(VertexMat()) { name = "Buoy lamp" } };

        // ------------------------------------------------------------ meshes ----
        static Material VertexMat()
        {
            if (_mat == null) _mat = new Material(Shader.Find("Standard")) { name = "Boat paint (vertex colours)" };
            return _mat;
        }

        static Vector2[] Circle(float r, int n)
        {
            var c = new Vector2[n];
            for (int i = 0; i < n; i++) c[i] = new Vector2(Mathf.Cos(i * 2f * Mathf.PI / n), Mathf.Sin(i * 2f * Mathf.PI / n)) * r;
            return c;
        }

        /// <summary>Her hull: a pointed deck outline, narrowing to the keel, with a cabin block.</summary>
        static Mesh HullMesh(Design d)
        {
            float h = d.beam * 0.5f, l = d.length * 0.5f;
            var deck = new[] { new Vector2(-h, -l), new Vector2(h, -l), new Vector2(h, l * 0.45f), new Vector2(0f, l), new Vector2(-h, l * 0.45f) };
            var mb = new MeshBits();
            mb.Prism(deck, 0f, d.draft + d.tall, d.paint, 0.55f);
            var cabin = new[] { new Vector2(-h * 0.6f, -l * 0.4f), new Vector2(h * 0.6f, -l * 0.4f), new Vector2(h * 0.6f, l * 0.1f), new Vector2(-h * 0.6f, l * 0.1f) };
            mb.Prism(cabin, d.draft + d.tall, d.draft + d.tall + Mathf.Min(2.2f, d.tall), Color.Lerp(d.paint, Color.white, 0.5f), 1f);
            return mb.Build("Hull " + d.length.ToString("0"));
        }

        /// <summary>Extruded outlines (x, z) with side walls, a top cap and a bottom shrunk by `foot`.</summary>
        sealed class MeshBits
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Color> c = new List<Color>();
            readonly List<int> t = new List<int>();

            public void Prism(Vector2[] o, float y0, float y1, Color col, float foot)
            {
                int n = o.Length, s = v.Count;
                for (int i = 0; i < n; i++)
                {
                    v.Add(new Vector3(o[i].x * foot, y0, o[i].y * foot)); v.Add(new Vector3(o[i].x, y1, o[i].y));
                    c.Add(col * 0.8f); c.Add(col);
                }
                for (int i = 0; i < n; i++)
                {
                    int a = s + i * 2, b = s + ((i + 1) % n) * 2;
                    t.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
                }
                for (int i = 1; i < n - 1; i++) t.AddRange(new[] { s + 1, s + (i + 1) * 2 + 1, s + i * 2 + 1 });
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetColors(c);
                m.SetTriangles(t, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }

        // ------------------------------------------------------------ loose water ----
        const byte Drop = 0, Mist = 1, Foam = 2, Touch = 3;

        struct Fx
        {
            public byte kind;
            public Vector3 p, v;
            public float size, size1, life, age, alpha, k;
        }

        static readonly List<Fx> _fx = new List<Fx>(FxCap);

        /// <summary>Room for more spray this frame.</summary>
        public static bool CanSpray => _on && _fx.Count < FxCap * 3 / 4;

        static void Add(Fx f)
        {
            if (_fx.Count >= FxCap) _fx.RemoveAt(0);
            _fx.Add(f);
        }

        /// <summary>Water thrown up at a point: drops flung round the push, and foam where it fell.</summary>
        public static void Splash(Vector3 at, Vector3 vel, float size)
        {
            int n = Mathf.Clamp(Mathf.RoundToInt(size * 6f), 2, 48);
            for (int i = 0; i < n && CanSpray; i++)
            {
                Vector3 v = vel * 0.5f + Vector3.up * Random.Range(2f, 5f) * Mathf.Sqrt(size) + Random.insideUnitSphere * size;
                DiveDrop(at + Random.insideUnitSphere * size * 0.3f, v, Random.Range(0.05f, 0.15f) * size, Random.Range(0.6f, 1.4f), 0.9f, true, -1f);
            }
            FoamPatch(new Vector2(at.x, at.z), new Vector2(vel.x, vel.z) * 0.1f, 3f + size, size * 0.4f, size * 1.5f, 0.8f, 0f);
        }

        /// <summary>A few drops off a wet hull.</summary>
        public static void Drip(Vector3 at, Vector3 vel, int count, float size)
        {
            for (int i = 0; i < count && CanSpray; i++)
                DiveDrop(at, vel + Random.insideUnitSphere * 0.4f, 0.03f * size, Random.Range(0.5f, 1f), 0.8f, false, -1f);
        }

        /// <summary>One drop in flight: falls under gravity (scaled by `fall`, full when below 0) until the sea takes it.</summary>
        public static void DiveDrop(Vector3 at, Vector3 vel, float size, float life, float alpha, bool streak, float fall)
            => Add(new Fx { kind = Drop, p = at, v = vel, size = size, size1 = streak ? size * 2f : size, life = life, alpha = alpha, k = fall < 0f ? 1f : fall });

        /// <summary>A puff of mist: drifts, slows and spreads to twice its size as it fades.</summary>
        public static void DiveMist(Vector3 at, Vector3 vel, float size, float life, float alpha)
            => Add(new Fx { kind = Mist, p = at, v = vel, size = size, size1 = size * 2f, life = life, alpha = alpha });

        /// <summary>A foam patch on the water, drifting, spreading from r0 to r1 over its life.</summary>
        public static void FoamPatch(Vector2 at, Vector2 vel, float life, float r0, float r1, float alpha, float streak)
            => Add(new Fx { kind = Foam, p = new Vector3(at.x, 0f, at.y), v = new Vector3(vel.x, 0f, vel.y), size = r0, size1 = r1, life = life, alpha = alpha, k = streak });

        /// <summary>Something pressing through the water here (a bow, a fin, a hull): the wake that pushes what floats.</summary>
        public static void AddTouch(Vector2 at, Vector2 dir, float length, float width, float strength, float foam)
        {
            Add(new Fx { kind = Touch, p = new Vector3(at.x, 0f, at.y), v = new Vector3(dir.x, 0f, dir.y), size = length * 0.5f, size1 = width, life = 0.1f, alpha = strength, k = foam });
            if (foam > 0f && Random.value < foam) FoamPatch(at, Vector2.zero, 2f + length * 0.2f, width * 0.5f, width * 1.5f, strength * 0.6f, 0f);
        }

        static void StepFx(float dt)
        {
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx f = _fx[i];
                f.age += dt;
                if (f.kind == Drop) { f.v += Physics.gravity * (f.k * dt); f.p += f.v * dt; }
                else if (f.kind == Mist) { f.v *= 1f - Mathf.Clamp01(dt * 1.5f); f.p += f.v * dt; }
                else if (f.kind == Foam) f.p += f.v * dt;
                bool gone = f.age >= f.life
                    || (f.kind == Drop && f.v.y < 0f && f.p.y < SeaLevel + SwingOcean.HeightAt(f.p.x, f.p.z) && !SwingOcean.IsLand(f.p.x * U, f.p.z * U));
                if (gone) _fx.RemoveAt(i);
                else _fx[i] = f;
            }
        }

        /// <summary>Put on a cut piece of a boat: it floats, held up by the water it displaces and slowed by it.</summary>
        public sealed class LaserFloat : MonoBehaviour
        {
            Rigidbody _rb;

            void FixedUpdate()
            {
                if (_rb == null && (_rb = GetComponent<Rigidbody>()) == null) return;
                Vector3 p = _rb.worldCenterOfMass;
                float depth = SeaLevel + SwingOcean.HeightAt(p.x, p.z) - p.y;
                if (depth <= 0f) return;
                float k = Mathf.Clamp01(depth);
                _rb.AddForce(-Physics.gravity * (1.6f * k), ForceMode.Acceleration);
                _rb.AddForce(-_rb.linearVelocity * (1.5f * k), ForceMode.Acceleration);
            }
        }
    }
}
