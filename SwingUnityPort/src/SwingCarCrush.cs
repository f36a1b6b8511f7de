/*
 * Keeps a running model of roof-down crushing for each covered car or truck and turns it into
 * visible and gameplay damage. FromAbove takes each hit, merges it into at most six dent sites
 * plus a whole-body drop, then applies at once or marks the state dirty for LateUpdate. Either
 * path applies a car at most every 0.06 s. Apply sends changed depths to SwingCarDamage.Squash and
 * bends the cabin frame meshes by running each rest vertex through Displace. It also probes
 * Displace at door, head and tank points to fire one-shot releases. A state ends through Forget,
 * or when its car or root disappears.
 */
using System.Collections.Generic;

using UnityEngine;
using Swing;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed class SwingCarCrush : MonoBehaviour
    {
        /// <summary>
        /// Tuning values shared by every car. The three layer KJ values are the energy each band in
        /// DepthOf needs to give way fully, scaled by Stiffness and mass. BurstKJ and BurstDrop set
        /// when and how far the whole body sinks.
        /// </summary>
        public static float Stiffness = 1f;
        public static float GreenhouseKJ = 22f;
        public static float BodyKJ = 85f;
        public static float FloorKJ = 70f;
        public static float SlamKJ = 0.22f;
        public static float BurstKJ = 12f;
        public static float BurstDrop = 0.12f;

        /// <summary>
        /// Crush state for each car, present from the first accepted hit until Forget runs or the
        /// car or its root is gone.
        /// </summary>
        static readonly Dictionary<SwingTraffic.Car, State> _cars = new Dictionary<SwingTraffic.Car, State>();
        /// <summary>
        /// Scratch list that lets LateUpdate remove entries after enumerating _cars rather than
        /// during it.
        /// </summary>
        static readonly List<SwingTraffic.Car> _dead = new List<SwingTraffic.Car>(4);
        /// <summary>
        /// Subdivided cubes cached by long axis (0 = x, 1 = y, 2 = z), built once by SubCube and
        /// shared by every car.
        /// </summary>
        static readonly Mesh[] _sub = new Mesh[3];
        static readonly List<SwingCarGlass> _panes = new List<SwingCarGlass>(12);
        const float U = 6.76f;
        const float Drop = 5.23f;

        /// <summary>
        /// Body-frame heights, set in rising order bot, floor, belt, roof, that split a dent into
        /// floor, body and roof bands. halfW is the half width, and pillars holds three z positions
        /// that resist folding. ok stays false for cars that Covers rejects.
        /// </summary>
        public struct Layers
        {
            public float bot;
            public float floor;
            public float belt;
            public float roof;
            public float halfW;
            public Vector3 pillars;
            public bool ok;
        }

        /// <summary>
        /// One dent: a body-frame centre at roof height, a radius, the energy absorbed so far, the
        /// resulting depth, the handle Squash returned for it, and the layer heights where it first
        /// landed.
        /// </summary>
        sealed class Site
        {
            public Vector3 at;
            public float r;
            public float kJ;
            public float depth;
            public object handle;
            public Layers L;
            /// <summary>
            /// Starting at -1 makes the first Apply always pass the 0.012 change test and send the
            /// dent.
            /// </summary>
            public float shown = -1f;
        }

        /// <summary>
        /// The tank, driver, passenger and doors flags latch true once their event fires, so each
        /// fires only once. The wear fields batch energy for SwingCarDamage.Hurt, and Frame fills
        /// frame lazily.
        /// </summary>
        sealed class State
        {
            public SwingTraffic.Car car;
            public Layers L;
            public readonly List<Site> sites = new List<Site>(4);
            public float total;
            public float drop;
            public float dropShown = -1f;
            public object dropHandle;
            public bool dirty;
            public bool tank;
            public bool driver;
            public bool passenger;
            public readonly bool[] doors = new bool[4];
            public float appliedAt;
            public float wearKJ;
            public float wearAt;
            public Vector3 wearPoint;
            public bool his;
            public List<Bend> frame;
        }

        /// <summary>
        /// A cabin mesh swapped for a private copy. Forget restores was, and every Apply rewrites
        /// own from rest.
        /// </summary>
        sealed class Bend
        {
            public MeshFilter mf;
            public Mesh was;
            public Mesh own;
            public Vector3[] rest;
        }

        /// <summary>
        /// After scene load, creates one persistent host unless one already exists, so LateUpdate
        /// keeps running across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingCarCrush>() != null) return;
            var o = new GameObject("~SwingCarCrush");
            Object.DontDestroyOnLoad(o);
            _it = o.AddComponent<SwingCarCrush>();
        }
        static SwingCarCrush _it;
        void Awake() { _it = this; }

        public static bool Covers(SwingTraffic.Car car)
        {
            // Jets and boats are never covered. A truck counts only with bodywork and a matching
            // root; a car needs SwingFidelityCar.Built.
            if (car == null || car.root == null) return false;
            if (car.jet != null || car.boat != null) return false;
            return car.truck == null ? SwingFidelityCar.Built(car)
                : car.truck.bodywork && car.truck.root == car.root;
        }

        public static Layers LayersOf(SwingTraffic.Car car)
        {
            var L = new Layers();
            if (!Covers(car)) return L;
            // A truck gets the profile for the fixed TruckZ. A car's heights come from its kind's
            // body scale through Y, which maps v to (Drop + v) * bs.y / U.
            if (car.truck != null) return TruckLayers(TruckZ);
            var k = car.kind;
            var bs = SwingFidelityCar.BodyScaleOf(k);
            float Y(float v) { return (Drop + v) * bs.y / U; }
            L.bot = Y(-2.56f); L.floor = Y(-1.30f);
            L.belt = Y(2.72f); L.roof = Y(6.36f);
            L.halfW = 7.45f * bs.x / U;
            // The super kind puts its third pillar at -5.4 instead of -7.4 before scaling.
            L.pillars = new Vector3(7.4f, 0f, k.k == "super" ? -5.4f : -7.4f) * (bs.z / U);
            L.ok = true;
            return L;
        }

        const float TruckZ = 1.3047336f;

        /// <summary>
        /// Chooses one of three height profiles by z * U: above 12.2, above 0.5, or otherwise. In
        /// the first profile the pillars sit at 99, which leaves Bell effectively zero on the body
        /// and gives that band no pillar support.
        /// </summary>
        static Layers TruckLayers(float z)
        {
            var L = new Layers { halfW = 1.0946746f, ok = true };
            float y = z * U;
            L.bot = 0.7026627f;
            if (y > 12.2f) { L.floor = 0.88757396f; L.belt = 1.2721894f; L.roof = 1.6272188f; L.pillars = new Vector3(99f, 99f, 99f); }
            else if (y > 0.5f) { L.floor = 1.0355029f; L.belt = 1.8639053f; L.roof = 2.5591714f; L.pillars = new Vector3(11.9f, 3.45f, 1.30f) / U; }
            else { L.floor = 1.0355029f; L.belt = 1.9230769f; L.roof = 3.0473373f; L.pillars = new Vector3(0f, -11.3f, -22.6f) / U; }
            return L;
        }

        /// <summary>
        /// Returns false if the car is not covered, the hit carries 0.05 kJ or less, or the layers
        /// are unusable; otherwise it records the hit and returns true. at is in world space, and a
        /// radius of zero or less means the radius is derived from kJ.
        /// </summary>
        public static bool FromAbove(SwingTraffic.Car car, Vector3 at, float kJ, float radius, bool his)
        {
            if (!Covers(car) || kJ <= 0.05f) return false;
            var body = car.root.InverseTransformPoint(at);
            bool truck = car.truck != null;
            State st;
            if (!_cars.TryGetValue(car, out st))
            {
                // A truck fixes the state's layers from the z of its first hit, while each new
                // site still takes its own profile from levels.
                st = new State { car = car, L = truck ? TruckLayers(body.z) : LayersOf(car) };
                _cars[car] = st;
            }
            Layers L = st.L;
            if (!L.ok) return false;

            if (!truck) { SwingLooseCars.Wake(car); SwingFarCars.Wake(car); }
            float halfW = L.halfW;
            float back = truck ? -3.4023666f : -car.kind.l / U * 0.5f;
            float front = truck ? 2.7218933f : car.kind.l / U * 0.5f;
            // Hits are clamped onto the body footprint, so a hit off the edge dents the nearest
            // edge.
            body.x = Mathf.Clamp(body.x, -halfW, halfW);
            body.z = Mathf.Clamp(body.z, back, front);
            Layers levels = truck ? TruckLayers(body.z) : L;
            // A derived radius grows with the log of energy. For example, 5 kJ gives 0.35 + 0.15 *
            // log10(101), about 0.65.
            float r = radius > 0f ? Mathf.Clamp(radius, 0.25f, 1.6f)
                : Mathf.Clamp(0.35f + 0.15f * Mathf.Log10(1f + kJ * 20f), 0.35f, 1.3f);

            Site pick = null;
            float best = float.MaxValue;
            // Merges the hit into the nearest site whose flat distance is under 0.8 of the larger
            // of the two radii.
            foreach (var s in st.sites)
            {
                float d = Flat(s.at - body);
                if (d < Mathf.Max(s.r, r) * 0.8f && d < best) { best = d; pick = s; }
            }
            // Once six sites exist, the nearest one is taken whatever its distance, so a car never
            // holds more than six.
            if (pick == null && st.sites.Count >= 6)
            {
                foreach (var s in st.sites)
                {
                    float d = Flat(s.at - body);
                    if (d < best) { best = d; pick = s; }
                }
            }
            if (pick == null)
            {
                pick = new Site { at = new Vector3(body.x, levels.roof, body.z), r = r, L = levels };
                st.sites.Add(pick);
            }
            else
            {
                // The centre moves by half the new hit's share of the energy. For example, 10 kJ
                // landing on a site holding 10 kJ gives a = 0.5 and moves the centre 25% toward
                // the hit.
                float a = kJ / Mathf.Max(0.001f, pick.kJ + kJ);
                pick.at = Vector3.Lerp(pick.at, new Vector3(body.x, levels.roof, body.z), a * 0.5f);
                // The radius can only grow.
                pick.r = Mathf.Max(pick.r, Mathf.Lerp(pick.r, r, a));
            }
            pick.kJ += kJ;
            // A truck counts as 2.5 times its mass ratio, which makes it stiffer in DepthOf.
            pick.depth = DepthOf(pick.kJ, pick.L, truck ? car.MassRatio * 2.5f : car.MassRatio);

            st.total += kJ;
            // The drop stays zero until total passes BurstKJ (three times that for trucks), then
            // ramps over 40 kJ. For example, a car at 32 kJ gets (32 - 12) / 40 = 0.5 of
            // BurstDrop, times bs.y / 1.12.
            st.drop = Mathf.Clamp01((st.total - BurstKJ * (truck ? 3f : 1f)) / 40f) * BurstDrop
                * (truck ? 1.4f : SwingFidelityCar.BodyScaleOf(car.kind).y / 1.12f);
            st.dirty = true;
            st.wearKJ += kJ;
            st.wearPoint = at;
            // Once any hit is his, the flag stays set for later wear, kill and tank reports.
            st.his |= his;

            // Applies immediately only when the last Apply is older than 0.06 s; otherwise the
            // dirty flag leaves it to LateUpdate.
            if (Time.time - st.appliedAt > 0.06f) Apply(st);
            return true;
        }

        /// <summary>
        /// Negative force counts as zero energy.
        /// </summary>
        public static float KJOf(float force) { return Mathf.Max(0f, force) * 0.8f; }

        /// <summary>Where one spot of buckling has got to. The roof gives first and easiest, then
        /// the body, then the floor.</summary>
        public static float DepthOf(float kJ, Layers L, float massRatio)
        {
            // to, rolled and sill are the most each band may fold. Energy fills them in order:
            // with Stiffness 1 and mass ratio 1 the thresholds are 22, 85 and 70, so 30 kJ gives
            // to plus 8/85 of rolled.
            float to = (L.roof - L.belt) * 0.82f, rolled = (L.belt - L.floor) * 0.5f, sill = (L.floor - L.bot) * 0.35f;
            // Stiffness is floored at 0.2 and mass ratio at 0.5 before its square root is taken.
            float stiff = Mathf.Max(0.2f, Stiffness) * Mathf.Sqrt(Mathf.Max(0.5f, massRatio));
            float a = GreenhouseKJ * stiff, b = BodyKJ * stiff, c = FloorKJ * stiff;
            if (kJ <= a) return to * kJ / a;
            kJ -= a;
            if (kJ <= b) return to + rolled * kJ / b;
            kJ -= b;
            // Beyond all three thresholds the depth stays at to + rolled + sill.
            return to + rolled + sill * Mathf.Min(1f, kJ / c);
        }

        /// <summary>
        /// Offset for body-frame point x from one dent at p. It is zero beyond 1.8 r horizontally.
        /// For example, r 0.5 at distance 0.45 gives t 0.5 and a smoothstep fall of 0.5.
        /// </summary>
        public static Vector3 Push(Vector3 x, Vector3 p, float r, float depth, Layers L)
        {
            float dx = x.x - p.x, dz = x.z - p.z;
            float t = Mathf.Sqrt(dx * dx + dz * dz) / Mathf.Max(0.05f, r * 1.8f);
            if (t >= 1f || depth <= 0f) return Vector3.zero;
            float fall = 1f - t; fall = fall * fall * (3f - 2f * fall);
            // Near any pillar z, up to 45% of the yield is held back; Bell is about 0.37 at 0.28
            // away. The hold fades to none once depth reaches 0.7.
            float pil = Mathf.Max(Bell(x.z - L.pillars.x), Mathf.Max(Bell(x.z - L.pillars.y), Bell(x.z - L.pillars.z)));
            float holds = 0.45f * pil * (1f - Mathf.Clamp01(depth / 0.7f));
            float yield = depth * fall * (1f - holds);
            float to = (L.roof - L.belt) * 0.82f, rolled = (L.belt - L.floor) * 0.5f, sill = (L.floor - L.bot) * 0.35f;
            // Splits the yield into roof, body and floor parts in the same order DepthOf fills
            // them.
            float a = Mathf.Min(yield, to), b = Mathf.Clamp(yield - to, 0f, rolled), c = Mathf.Clamp(yield - to - rolled, 0f, sill);
            float level = x.y;
            // s, m and u measure how far x sits up through each band. A roof point sinks by a + b
            // + c, a floor point only by c, and anything at or below bot not at all.
            float s = Mathf.Clamp01((level - L.bot) / Mathf.Max(0.01f, L.floor - L.bot));
            float m = Mathf.Clamp01((level - L.floor) / Mathf.Max(0.01f, L.belt - L.floor));
            float u = Mathf.Clamp01((level - L.belt) / Mathf.Max(0.01f, L.roof - L.belt));
            float fold = -(c * s + b * m + a * u);

            // Points beyond a quarter of halfW start bulging outward, fully past 0.85, most at the
            // middle of each band.
            float side = Mathf.Clamp(x.x / Mathf.Max(0.1f, L.halfW), -1f, 1f);
            float outer = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.85f, Mathf.Abs(side)));
            float pull = (b * 0.45f * Mathf.Sin(Mathf.PI * m) + a * 0.28f * Mathf.Sin(Mathf.PI * u)) * outer;
            var pos = new Vector3(Mathf.Sign(side) * pull, fold, 0f);
            float crease = (a + b) * 0.1f;
            // Noise hashes the position, so each vertex gets the same crease offset every time the
            // mesh is rebuilt.
            if (crease > 0.001f) pos += new Vector3(Noise(x, 2.1f), Noise(x, 4.7f) * 0.5f, Noise(x, 8.3f)) * crease;
            return pos;
        }

        static float Bell(float dz) { return Mathf.Exp(-(dz * dz) / 0.0784f); }

        static float Noise(Vector3 x, float seed)
        {
            float n = Mathf.Sin(x.x * 37.1f + x.y * 61.7f + x.z * 23.3f + seed * 11.9f) * 43758.547f;
            // Fractional part minus 0.5, so the result lies in [-0.5, 0.5).
            return n - Mathf.Floor(n) - 0.5f;
        }

        static float Flat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        /// <summary>Where a body-frame point lands after the metal has moved.</summary>
        public static Vector3 Displace(SwingTraffic.Car car, Vector3 x)
        {
            State st;
            // Unknown cars come back unchanged. Offsets from all sites add up, each measured from
            // the original x. The drop lowers every point above 0.05 below bot.
            if (car == null || !_cars.TryGetValue(car, out st)) return x;
            Vector3 o = x;
            foreach (var s in st.sites) o += Push(x, s.at, s.r, s.depth, s.L);
            if (x.y > st.L.bot - 0.05f) o.y -= st.drop;
            return o;
        }

        public static float Deepest(SwingTraffic.Car car)
        {
            State st;
            // Returns 0 for cars with no state.
            if (car == null || !_cars.TryGetValue(car, out st)) return 0f;
            float worst = 0f;
            foreach (var s in st.sites) worst = Mathf.Max(worst, s.depth);
            return worst;
        }

        public static bool Crushed(SwingTraffic.Car car) { return car != null && _cars.ContainsKey(car); }

        public static void Forget(SwingTraffic.Car car)
        {
            State st;
            if (car == null || !_cars.TryGetValue(car, out st)) return;
            // Restores the original cabin meshes, destroys the copies and drops the state, so a
            // later hit starts afresh.
            Unbend(st, true);
            _cars.Remove(car);
        }

        static void Unbend(State st, bool giveBack)
        {
            // giveBack is false when the car is gone, so only the copies are destroyed.
            if (st.frame == null) return;
            foreach (var b in st.frame)
            {
                if (giveBack && b.mf != null) b.mf.sharedMesh = b.was;
                if (b.own != null) Object.Destroy(b.own);
            }
            st.frame = null;
        }

        void LateUpdate()
        {
            if (_cars.Count == 0) return;
            float now = Time.time;
            _dead.Clear();
            foreach (var kv in _cars)
            {
                State st = kv.Value;
                if (kv.Key == null || kv.Key.root == null)
                {
                    Unbend(st, false);
                    _dead.Add(kv.Key);
                    continue;
                }
                // Catches hits that arrived inside the 0.06 s throttle window.
                if (st.dirty && now - st.appliedAt > 0.06f) Apply(st);
                // Wear energy reaches Hurt at most once per CrushOnce interval, aimed along the
                // car's down axis. For example, 4 kJ becomes n = 5, and n is clamped to 1..90.
                if (st.wearKJ > 0f && now - st.wearAt > SwingVehicleImpact.CrushOnce)
                {
                    float kJ = st.wearKJ;
                    st.wearKJ = 0f; st.wearAt = now;
                    float n = Mathf.Clamp(kJ / 0.8f, 1f, 90f);
                    SwingCarDamage.Hurt(st.car, st.wearPoint, -st.car.root.up, n, true, true, 1f, false, st.his);
                }
            }
            foreach (var c in _dead) _cars.Remove(c);
        }

        static void Apply(State st)
        {
            st.dirty = false;
            st.appliedAt = Time.time;
            var car = st.car;
            if (car == null || car.root == null) return;
            float worst = 0f;
            foreach (var s in st.sites)
            {
                worst = Mathf.Max(worst, s.depth);
                // Skips sites whose depth moved less than 0.012 since last sent, passing back the
                // stored handle otherwise.
                if (Mathf.Abs(s.depth - s.shown) < 0.012f) continue;
                s.shown = s.depth;
                s.handle = SwingCarDamage.Squash(car, s.handle, false, s.at, s.r, s.depth, s.L);
                BurstGlass(car, s, s.L);
            }
            // The whole-body drop goes through Squash as its own handle, with a 0.008 threshold.
            if (Mathf.Abs(st.drop - st.dropShown) > 0.008f)
            {
                st.dropShown = st.drop;
                st.dropHandle = SwingCarDamage.Squash(car, st.dropHandle, true, Vector3.zero, 0f, st.drop, st.L);
            }
            // Trucks skip the frame, doors and occupants.
            if (car.truck == null)
            {
                Frame(st);
                Doors(st);
                People(st);
            }
            Tank(st);
            // Tells SwingAnatomy whether any dent is deeper than 0.1.
            SwingAnatomy.Reshaped(car, worst > 0.1f);
        }

        static void Frame(State st)
        {
            var car = st.car;
            // The list is assigned before the cabin lookup, so a missing cabin leaves it empty and
            // the search is not repeated.
            if (st.frame == null)
            {
                st.frame = new List<Bend>(40);
                var cabin = car.root.Find("driverFidelityRoot/driverFidelityVisual/driverCabin");
                if (cabin == null) return;
                foreach (var mf in cabin.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh src = mf.sharedMesh;
                    // Only readable meshes on objects named starting with "sealed" are bent.
                    if (src == null || !src.isReadable || !mf.gameObject.name.StartsWith("sealed")) continue;
                    Mesh used = src;
                    // The shared cube is swapped for a copy subdivided along its longest
                    // world-scale axis, because eight corners alone would not show a fold.
                    if (src == SwingPrimitives.Cube)
                    {
                        Vector3 s = mf.transform.lossyScale;
                        s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                        used = SubCube(s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2);
                    }
                    var own = Object.Instantiate(used);
                    own.name = src.name + " (crushed)";
                    own.MarkDynamic();
                    // rest comes from the mesh actually used, so its vertex count matches the
                    // copy.
                    st.frame.Add(new Bend { mf = mf, was = src, own = own, rest = used.vertices });
                    mf.sharedMesh = own;
                }
            }
            var w2l = car.root.worldToLocalMatrix;
            foreach (var b in st.frame)
            {
                if (b.mf == null || b.own == null) continue;
                // Each vertex goes from mesh space to the car's body frame, through Displace, and
                // back.
                Matrix4x4 body = w2l * b.mf.transform.localToWorldMatrix;
                Matrix4x4 back = body.inverse;
                var v = new Vector3[b.rest.Length];
                for (int i = 0; i < v.Length; i++) v[i] = back.MultiplyPoint3x4(Displace(car, body.MultiplyPoint3x4(b.rest[i])));
                b.own.vertices = v;
                b.own.RecalculateNormals();
                b.own.RecalculateBounds();
            }
        }

        /// <summary>
        /// Builds a unit cube from six faces, with ten segments only along axis ax, and caches it.
        /// </summary>
        static Mesh SubCube(int ax)
        {
            if (_sub[ax] != null) return _sub[ax];
            var v = new List<Vector3>(300);
            var t = new List<int>(400);
            const int N = 10;
            for (int face = 0; face < 6; face++)
            {
                // Consecutive face pairs share the normal axis cu and differ only in sign; su and
                // sv are the other two axes.
                int cu = face >> 1;
                int su = (cu + 1) % 3, sv = (cu + 2) % 3;
                float dir = (face & 1) == 0 ? -1f : 1f;
                int nu = su == ax ? N : 1, nv = sv == ax ? N : 1;
                int baseV = v.Count;
                for (int j = 0; j <= nu; j++)
                    for (int k = 0; k <= nv; k++)
                    {
                        var p = Vector3.zero;
                        p[cu] = 0.5f * dir;
                        p[su] = -0.5f + j / (float)nu;
                        p[sv] = -0.5f + k / (float)nv;
                        v.Add(p);
                    }
                for (int j = 0; j < nu; j++)
                    for (int k = 0; k < nv; k++)
                    {
                        int a = baseV + j * (nv + 1) + k, b = a + 1, c = a + nv + 1, d = c + 1;
                        // The winding flips with dir so that both faces of a pair face outward.
                        if (dir > 0f) { t.Add(a); t.Add(c); t.Add(b); t.Add(b); t.Add(c); t.Add(d); }
                        else { t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c); }
                    }
            }
            var m = new Mesh { name = "Bent beam" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return _sub[ax] = m;
        }

        static void BurstGlass(SwingTraffic.Car car, Site s, Layers L)
        {
            // Dents shallower than 0.06 break no glass.
            if (s.depth < 0.06f) return;
            car.root.GetComponentsInChildren(false, _panes);
            var impactPoint = car.root.TransformPoint(new Vector3(s.at.x, (L.belt + L.roof) * 0.5f, s.at.z));
            // Reach grows with depth up to 0.25. For example, r 0.5 at depth 0.25 gives 0.5 * 1.8
            // + 0.2 = 1.1.
            float gate = s.r * 1.8f * Mathf.Clamp01(s.depth / 0.25f) + 0.2f;
            foreach (var g in _panes)
            {
                if (g == null) continue;
                var r = g.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                var point = r.bounds.ClosestPoint(impactPoint);
                var flat = point - impactPoint;
                flat.y = 0f;
                if (flat.magnitude > gate) continue;
                // Panes are thrown outward from the car centre, tipped upward by y = 0.2, falling
                // back to straight up if that is near zero.
                Vector3 away = r.bounds.center - car.root.position;
                away.y = 0.2f;
                g.Shatter(point, away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up, true);
            }
            // Clears the shared buffer after use.
            _panes.Clear();
        }

        static void Doors(State st)
        {
            var car = st.car;
            var visual = car.root.Find("driverFidelityRoot/driverFidelityVisual");
            if (visual == null) return;
            var bs = SwingFidelityCar.BodyScaleOf(car.kind);
            for (int i = 0; i < 4; i++)
            {
                if (st.doors[i]) continue;
                // Even indices are the left side, and indices below 2 are the front, matching the
                // order of DoorNames.
                float side = (i & 1) == 0 ? -1f : 1f;
                bool front = i < 2;
                var rest = new Vector3(side * st.L.halfW * 0.96f, (st.L.floor + st.L.belt) * 0.5f,
                    (front ? 3.9f : -3.9f) * bs.z / U);
                // A door releases once the point midway between floor and belt has sunk 0.09 or
                // more.
                float gap = rest.y - Displace(car, rest).y;
                if (gap < 0.09f) continue;
                var hinge = visual.Find(DoorNames[i]);
                if (hinge == null) continue;
                st.doors[i] = true;
                // For example, a gap of 0.2 gives 120, kept within 60 to 260.
                SwingCarFixings.Unlatch(car, i, Mathf.Clamp(gap * 600f, 60f, 260f));
                SwingSfx.Scene("car_crunch", hinge.position, 0.6f, 10f, 22000f);
            }
        }

        static readonly string[] DoorNames =
        { "driverDoorFrontLeftHinge", "driverDoorFrontRightHinge", "driverDoorRearLeftHinge", "driverDoorRearRightHinge" };

        static void People(State st)
        {
            var car = st.car;
            var bs = SwingFidelityCar.BodyScaleOf(car.kind);
            for (int pi = 0; pi < 2; pi++)
            {
                if (pi == 0 ? st.driver : st.passenger) continue;
                // Probes a point just under the roof above each front seat; a sink of 0.3 or more
                // kills that occupant, once.
                Vector3 head = new Vector3((pi == 0 ? -3.2f : 3.15f) * bs.x / U, st.L.roof - 0.05f, -0.3f * bs.z / U);
                float level = head.y - Displace(car, head).y;
                if (level < 0.3f) continue;
                if (pi == 0) st.driver = true; else st.passenger = true;
                Vector3 at = car.root.TransformPoint(head - Vector3.up * 0.25f);
                bool killed = pi == 0
                    ? SwingTrafficOccupants.KillDriver(car, Vector3.down, at)
                    : SwingTrafficOccupants.KillPassenger(car, Vector3.down, at);
                // Counts as an innocent kill only if some hit on this car was his.
                if (killed && st.his)
                    SwingBystanders.ByHim(SwingBystanders.Side.Innocent, false, true, 1f, "innocent killed", at);
            }
        }

        /// <summary>The tank bed's drop through the floor ruptures the tank.</summary>
        static void Tank(State st)
        {
            // Fires once, when the top of the tank bed has sunk by 0.08 or more including the body
            // drop. It then breaks the bed and starts back-zone fire damage.
            if (st.tank) return;
            var car = st.car;
            var bed = SwingAnatomy.First(car, SwingAnatomy.Kind.TankBed);
            if (bed == null) return;
            Vector3 up = bed.bounds.center + Vector3.up * bed.bounds.extents.y;
            if (up.y - Displace(car, up).y - st.drop < 0.08f) return;
            st.tank = true;
            SwingAnatomy.Break(car, bed);
            SwingCarFire.Hurt(car, bed.bounds.center, SwingCarDamage.Zone.Back, 8f, true, st.his, true);
        }
    }
}
