/*
 * Gives vehicles an inside made of named parts, draws it at a level chosen by camera distance, and
 * tracks damage to each part. A Plan, cached per vehicle key, lists PartDefs; its mesh data is
 * baked on a background task and then turned into Meshes a few parts at a time within a per-frame
 * millisecond budget. A Body, kept per vehicle root in a static dictionary, holds the hurt and
 * broken arrays, hole marks and the renderers currently drawn. Each LateUpdate steps round-robin
 * through traffic cars, vans, registered others and shells, dressing each Body as None, Far or
 * Near (a merged sealed cabin); Open (one renderer per part) is reached only through Expose or
 * Reshaped, and the sweep never lowers it. Public queries trace rays and blasts through the plan's
 * part boxes in the vehicle's local space.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed class SwingAnatomy : MonoBehaviour
    {
        /// <summary>
        /// Vehicles registered through Register(Transform, ...) that are not traffic cars or vans;
        /// each entry pairs a root with a plan key and a factory, and entries whose root is
        /// destroyed are pruned in StepOthers.
        /// </summary>
        private static readonly List<Other> _others = new List<Other>(16);
        /// <summary>
        /// Caches per plan whether it has any cabin part; the distance sweep never dresses plans
        /// without one.
        /// </summary>
        private static readonly Dictionary<Plan, bool> _seen = new Dictionary<Plan, bool>();
        /// <summary>
        /// Plan keys whose factory threw or returned null, or whose build threw; PlanOfKey returns
        /// null for these without calling the factory again.
        /// </summary>
        private static readonly HashSet<string> _failed = new HashSet<string>();
        /// <summary>
        /// Shell cars added by RegisterShell, swept in StepShells and found by CarOf when a root is
        /// not among the traffic cars.
        /// </summary>
        private static readonly List<SwingTraffic.Car> _shells = new List<SwingTraffic.Car>(16);
        /// <summary>
        /// Scratch hit list used only by HurtAt; Hurt uses _along instead.
        /// </summary>
        private static readonly List<Hit> _alongO = new List<Hit>(24);
        /// <summary>
        /// Round-robin cursors into _others and _shells; they persist between frames, so each frame
        /// resumes after the last entry visited.
        /// </summary>
        private int _sweepOther;
        private int _sweepShell;
        /// <summary>
        /// Divisor that Add applies to a plan's stretch to get the scale of part positions, boxes
        /// and meshes.
        /// </summary>
        public const float U = 6.76f;
        /// <summary>
        /// Sweep distances in metres from the camera: closer than NearMetres draws the Near cabin,
        /// closer than FarMetres the Far cabin, beyond that nothing; Sweep widens each limit by a
        /// hysteresis margin for a vehicle already at that level.
        /// </summary>
        public static float NearMetres = 25f;
        public static float FarMetres = 60f;
        /// <summary>
        /// When false, Sweep asks for Detail.None on every vehicle not already Open, which
        /// undresses sealed cabins as they are visited.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Milliseconds per frame that mesh building may take (capped at FrameMs in Step), while
        /// FrameMs bounds the whole LateUpdate step through Spent.
        /// </summary>
        public static float BuildMsPerFrame = 0.5f;
        public static float FrameMs = 0.6f;
        /// <summary>
        /// Diagnostics: LastMs is the last step's duration, WorstMs the largest seen, replaced by
        /// the current value once five seconds pass without a new worst.
        /// </summary>
        public static float LastMs, WorstMs;
        /// <summary>
        /// Label and duration of the slowest timed segment in the last step, written by Seg and
        /// reset at the start of each Step.
        /// </summary>
        public static string LastSlowest = "";
        public static float LastSlowestMs;
        /// <summary>
        /// Stopwatch timestamp where the current timed segment began.
        /// </summary>
        private static long _seg;
        /// <summary>
        /// Time.unscaledTime when WorstMs was last set.
        /// </summary>
        private static float _worstAt;
        /// <summary>
        /// One Body per vehicle root; Step drops entries whose root or car no longer matches.
        /// </summary>
        private static readonly Dictionary<Transform, Body> _bodies = new Dictionary<Transform, Body>();
        /// <summary>
        /// Plans queued by PrepareForCarFire; Step finishes their meshes once the background bake
        /// is done, at most one plan per frame.
        /// </summary>
        private static readonly List<Plan> _firePlans = new List<Plan>();
        /// <summary>
        /// Every plan by key, shared by all vehicles with that key, whether cars, vans or
        /// registered others.
        /// </summary>
        private static readonly Dictionary<string, Plan> _plans = new Dictionary<string, Plan>();
        /// <summary>
        /// Keys collected during Step's scan of _bodies and removed after it, since the dictionary
        /// cannot change while it is enumerated.
        /// </summary>
        private static readonly List<Transform> _drop = new List<Transform>(8);
        private static readonly List<SwingVan> _vans = new List<SwingVan>(16);
        public static float CrashOpensAt = 0.12f;
        /// <summary>
        /// Scratch lists reused by Hurt so ray and blast queries do not allocate a list per call.
        /// </summary>
        private static readonly List<Hit> _along = new List<Hit>(24);
        private static readonly List<PartDef> _near = new List<PartDef>(24);
        /// <summary>
        /// One mark disc mesh per Tone, built on first use by DrawMark and shared by all marks of
        /// that tone.
        /// </summary>
        private static readonly Dictionary<int, Mesh> _holes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Per-piece rest state for Deform, keyed by the piece's GameObject; OwnBent removes the
        /// entry when the piece is destroyed.
        /// </summary>
        private static readonly Dictionary<GameObject, Bent> _bent = new Dictionary<GameObject, Bent>();
        /// <summary>
        /// Builders used on the main thread: _am for single part meshes and mark discs, _merge for
        /// sealed cabins; the background bake makes its own builder instead.
        /// </summary>
        private static readonly AnatomyMesh _am = new AnatomyMesh();
        private static readonly AnatomyMesh _merge = new AnatomyMesh();
        /// <summary>
        /// Scratch name set and renderer list for HideOwn; the renderer list is cleared at its end.
        /// </summary>
        private static readonly HashSet<string> _names = new HashSet<string>();
        private static readonly List<MeshRenderer> _rs = new List<MeshRenderer>(256);
        private sealed class Other
        {
            public Transform root;
            public string key;
            public Func<Plan> make;
        }

        /// <summary>
        /// Registers a non-traffic vehicle root. Re-registering a known root only replaces its key
        /// and factory. A new root also resolves its plan and starts the background bake at once,
        /// so the mesh data can be ready before the vehicle comes near. A null root, a null factory
        /// or an empty key is ignored.
        /// </summary>
        public static void Register(Transform root, string key, Func<Plan> make)
        {
            if (root == null || make == null || string.IsNullOrEmpty(key)) return;
            for (int i = 0; i < _others.Count; i++)
                if (_others[i].root == root)
                {
                    _others[i].key = key;
                    _others[i].make = make;
                    return;
                }

            _others.Add(new Other { root = root, key = key, make = make });
            Plan early = PlanOfKey(key, make);
            // Bake itself returns when a task already exists, so this starts work only for a plan
            // that has never been baked.
            if (early != null && !early.Ready && !early.bakeFailed) Bake(early);
        }

        private static Other OtherOf(Transform root)
        {
            if (root == null) return null;
            for (int i = 0; i < _others.Count; i++)
                if (_others[i].root == root) return _others[i];
            return null;
        }

        /// <summary>
        /// Returns the cached plan for a key, or makes, indexes and caches it. A factory that
        /// throws is logged and treated like one that returns null: the key goes into _failed and
        /// later calls return null without running the factory.
        /// </summary>
        private static Plan PlanOfKey(string key, Func<Plan> make)
        {
            Plan p;
            if (_plans.TryGetValue(key, out p)) return p;
            if (_failed.Contains(key)) return null;
            try { p = make(); }
            catch (Exception e) { Debug.LogException(e); p = null; }
            if (p == null) { _failed.Add(key); return null; }
            p.key = key;
            p.Index();
            _plans[key] = p;
            return p;
        }

        /// <summary>
        /// Body for a registered other root, created on first call with zeroed damage; null when
        /// the root is unregistered or its plan failed.
        /// </summary>
        public static Body OfOther(Transform root)
        {
            Other o = OtherOf(root);
            if (o == null) return null;
            Plan p = PlanOfKey(o.key, o.make);
            return OfRoot(root, p, null, null);
        }

        /// <summary>
        /// Opens a registered other. If building throws, the key is blacklisted, its plan and
        /// registration are dropped and any Body already made is undressed and removed, so the
        /// vehicle carries on with no inside; exceptions from that undress are swallowed.
        /// </summary>
        private static bool OpenOther(Transform root)
        {
            try { return Open(OfOther(root)); }
            catch (Exception e)
            {
                Other o = OtherOf(root);
                if (o != null) { _failed.Add(o.key); _plans.Remove(o.key); _others.Remove(o); }
                Body dead;
                if (root != null && _bodies.TryGetValue(root, out dead))
                {
                    try { Undress(dead); } catch { }
                    _bodies.Remove(root);
                }
                Debug.LogError("[SWING] anatomy · a vehicle's inside could not be built, it is cut without one: " + e);
                return false;
            }
        }

        /// <summary>
        /// Plan for a registered root without creating a Body; null for unregistered roots.
        /// </summary>
        public static Plan PlanOfRoot(Transform root)
        {
            Other o = OtherOf(root);
            if (o == null) return null;
            Plan p = PlanOfKey(o.key, o.make);
            return p;
        }

        public static bool OpenedRoot(Transform root)
        {
            Body b;
            return root != null && _bodies.TryGetValue(root, out b) && b.detail == Detail.Open;
        }

        /// <summary>
        /// Cached check whether a plan has any cabin part. StepOthers builds plans without one
        /// ahead of time but never dresses them.
        /// </summary>
        private static bool AnySeen(Plan p)
        {
            bool v;
            if (_seen.TryGetValue(p, out v)) return v;
            v = false;
            foreach (var q in p.parts)
                if (q.cabin) { v = true; break; }
            _seen[p] = v;
            return v;
        }

        /// <summary>
        /// Adds a shell car once; null cars and cars without a root are ignored.
        /// </summary>
        public static void RegisterShell(SwingTraffic.Car shell)
        {
            if (shell == null || shell.root == null || _shells.Contains(shell)) return;
            _shells.Add(shell);
        }

        private static SwingTraffic.Car ShellOf(Transform root)
        {
            if (root == null) return null;
            for (int i = 0; i < _shells.Count; i++)
                if (_shells[i] != null && _shells[i].root == root) return _shells[i];
            return null;
        }

        /// <summary>
        /// Visits up to eight shells per frame, starting after the last one visited, and stops
        /// early once the frame is Spent. Dead shells are pruned first. With no shells Mathf.Min(n,
        /// 8) is zero, so the modulo by n never runs. Inactive shells and shells
        /// SwingFidelityCar.Built rejects are skipped but still count as visited.
        /// </summary>
        private void StepShells(Vector3 eye)
        {
            for (int i = _shells.Count - 1; i >= 0; i--) if (_shells[i] == null || _shells[i].root == null) _shells.RemoveAt(i);
            int n = _shells.Count;
            int visited = 0;
            while (visited < Mathf.Min(n, 8) && !Spent)
            {
                // The cursor moves before the read, so with three shells and _sweepShell at 2 the
                // visits go 0, 1, 2, and the next frame starts at 0 again.
                _sweepShell = (_sweepShell + 1) % n;
                SwingTraffic.Car s = _shells[_sweepShell];
                visited++;
                if (s == null || s.root == null || !s.root.gameObject.activeInHierarchy || !SwingFidelityCar.Built(s)) continue;
                // _segWhat starts null so Seg uses Sweep's own label when Sweep set one, else the
                // generic one.
                _segWhat = null;
                Sweep(s.root, eye, s, null);
                Seg(_segWhat ?? "a cruiser's distance");
            }
        }

        /// <summary>
        /// Steps the shells first, then the same round-robin over up to six registered others per
        /// frame.
        /// </summary>
        private void StepOthers(Vector3 eye)
        {
            StepShells(eye);
            for (int i = _others.Count - 1; i >= 0; i--) if (_others[i].root == null) _others.RemoveAt(i);
            int n = _others.Count;
            int visited = 0;
            while (visited < Mathf.Min(n, 6) && !Spent)
            {
                _sweepOther = (_sweepOther + 1) % n;
                Other o = _others[_sweepOther];
                visited++;
                if (o.root == null || !o.root.gameObject.activeInHierarchy) continue;
                Plan p = PlanOfKey(o.key, o.make);
                if (p == null) continue;
                // Plans with no cabin part are not dressed by distance; they are only built ahead
                // of time when the camera is within twice FarMetres (the squared limit is
                // multiplied by four), so with FarMetres 60 that is 120 m.
                if (!AnySeen(p))
                {
                    if (!p.Ready && _budget > 0f && (eye - o.root.position).sqrMagnitude <= FarMetres * FarMetres * 4f)
                    {
                        float t0 = Time.realtimeSinceStartup;
                        _segWhat = "building " + p.key;
                        // A build that throws removes this entry and blacklists its key; the loop
                        // then breaks because RemoveAt shifts later entries under the cursor.
                        try { BuildSome(p, _budget); }
                        catch (Exception e)
                        {
                            _failed.Add(o.key);
                            _plans.Remove(o.key);
                            _others.RemoveAt(_sweepOther);
                            Debug.LogError("[SWING] anatomy · " + o.key + "'s inside could not be built: " + e);
                            break;
                        }
                        // The time spent is charged to the shared _budget, so later builds this
                        // frame get less; once it reaches zero no more building starts until Step
                        // refills it.
                        _budget -= (Time.realtimeSinceStartup - t0) * 1000f;
                        Seg(_segWhat);
                    }
                    continue;
                }
                _segWhat = null;
                Sweep(o.root, eye, null, null);
                Seg(_segWhat ?? "a vehicle's distance");
            }
        }

        /// <summary>
        /// Traces a ray through a vehicle's part boxes into the given list, sorted by entry
        /// distance. With no Body, a Body without a plan, or a zero direction, it falls back to the
        /// root's registered plan; a zero direction then still yields 0 in AlongPlan, as does an
        /// unregistered root.
        /// </summary>
        public static int AlongRoot(Transform root, Vector3 from, Vector3 dir, float len, List<Hit> into)
        {
            into.Clear();
            Body b;
            if (root == null || dir.sqrMagnitude < 1e-8f || !_bodies.TryGetValue(root, out b) || b.plan == null)
            {
                Plan p = PlanOfRoot(root);
                if (p == null) return 0;
                return AlongPlan(root, p, from, dir, len, into);
            }
            return AlongPlan(root, b.plan, from, dir, len, into);
        }

        /// <summary>
        /// Works in the root's local space, where part bounds live. ds is how much the root's scale
        /// shrinks or stretches a world unit along the ray; the length limit is scaled by ds going
        /// in and distances are divided by ds coming out. With a root scaled 2, a unit world
        /// direction has local length 0.5, so a 3.5 m ray reaches 1.75 local units and a local
        /// entry at 1.0 is reported as 2.0.
        /// </summary>
        private static int AlongPlan(Transform root, Plan plan, Vector3 from, Vector3 dir, float len, List<Hit> into)
        {
            Vector3 f = root.InverseTransformPoint(from);
            Vector3 d = root.InverseTransformVector(dir.normalized);
            float ds = d.magnitude;
            if (ds < 1e-6f) return 0;
            d /= ds;
            float limit = len * ds;
            Ray ray = new Ray(f, d);
            foreach (PartDef p in plan.parts)
            {
                // Parts with empty boxes cannot be hit and are skipped.
                if (p.bounds.size.sqrMagnitude < 1e-8f) continue;
                float t0;
                if (!p.bounds.IntersectRay(ray, out t0) || t0 > limit) continue;
                // The exit comes from a second ray cast backwards from just past the limit: its
                // hit distance t3 from that start gives exit = limit + 0.01 − t3, clamped between
                // the entry and the limit. When the backward ray misses, the exit is taken as the
                // limit.
                Ray back = new Ray(f + d * (limit + 0.01f), -d);
                float t1 = p.bounds.IntersectRay(back, out float t3) ? limit + 0.01f - t3 : limit;
                // Entry is clamped at zero so a ray that starts inside a box enters at its start.
                into.Add(new Hit { part = p, enter = Mathf.Max(0f, t0) / ds, exit = Mathf.Clamp(t1, t0, limit) / ds });
            }
            into.Sort((x, y) => x.enter.CompareTo(y.enter));
            return into.Count;
        }

        /// <summary>
        /// Damages parts of a registered other vehicle. With round set, a ray is traced 3.5 m from
        /// 0.1 m behind the impact point and the force weakens through each part it crosses;
        /// otherwise the force spreads as a blast around the point. Returns the last fuel tank or
        /// engine the round reached, or null for a blast or no such part.
        /// </summary>
        public static PartDef HurtAt(Transform root, Vector3 at, Vector3 dir, float force, bool round)
        {
            if (root == null || force <= 0f) return null;
            Body b = OfOther(root);
            if (b == null) return null;
            PartDef burst = null;
            if (round && dir.sqrMagnitude > 1e-6f)
            {
                AlongPlan(root, b.plan, at - dir.normalized * 0.1f, dir, 3.5f, _alongO);
                float f = force;
                foreach (Hit h in _alongO)
                {
                    PartDef p = h.part;
                    // A hole mark is drawn while more than 0.3 of force is left, up to 160 marks
                    // per body.
                    if (f > 0.3f && b.marks.Count < 160) MarkHole(b, p, at, dir);
                    // A part already broken takes no more damage but still weakens the force,
                    // except fluid parts, which keep taking damage.
                    if (b.broken[p.index] && p.stuff != Stuff.Fluid) { f *= Through(p.stuff); continue; }
                    // Each part's stands divides the force: with stands 20, a force of 10 adds
                    // 0.5, so two such hits break it. Then Through scales what passes on: after
                    // steel (0.55) the 10 becomes 5.5, after iron (0.05) only 0.5. The trace stops
                    // once the force is under 0.1.
                    b.hurt[p.index] += f / Mathf.Max(1f, p.stands);
                    if (b.hurt[p.index] >= 1f) b.broken[p.index] = true;
                    if (p.kind == Kind.FuelTank || p.kind == Kind.Engine) burst = p;
                    f *= Through(p.stuff);
                    if (f < 0.1f) break;
                }
                _alongO.Clear();
                return burst;
            }
            // Blast: the radius grows with force up to force 90, from 0.3 m to at most 2.1 m.
            // Damage falls off linearly to zero at the radius, measured to each box's nearest
            // point: force 40 gives r 1.1, and a part 0.55 away takes 40 × 0.5 × 0.5 / 20 = 0.5
            // with default stands.
            Vector3 local = root.InverseTransformPoint(at);
            float r = 0.3f + Mathf.Min(force, 90f) * 0.02f;
            float r2 = r * r;
            foreach (PartDef p in b.plan.parts)
            {
                float d2 = p.bounds.SqrDistance(local);
                if (d2 > r2) continue;
                float k = 1f - Mathf.Clamp01(Mathf.Sqrt(d2) / r);
                b.hurt[p.index] += force * k * 0.5f / Mathf.Max(1f, p.stands);
                if (b.hurt[p.index] >= 1f) b.broken[p.index] = true;
            }
            return null;
        }

        /// <summary>
        /// Remaining health of the worst part of a kind, 1 minus its clamped hurt; 1 when the
        /// vehicle has no Body or no part of that kind.
        /// </summary>
        public static float LeftOf(Transform root, Kind kind)
        {
            Body b;
            if (root == null || !_bodies.TryGetValue(root, out b) || b.plan == null) return 1f;
            float left = 1f;
            foreach (PartDef p in b.plan.parts)
                if (p.kind == kind) left = Mathf.Min(left, 1f - Mathf.Clamp01(b.hurt[p.index]));
            return left;
        }

        /// <summary>
        /// Tags one of the vehicle's own renderers as a named plan part, reusing an existing Piece,
        /// so PartOf resolves it and HideOwn leaves it shown. Creates the Body if needed; false
        /// when the vehicle, the part name or the renderer is missing.
        /// </summary>
        public static bool MarkOwn(Transform root, Renderer own, string part)
        {
            if (own == null) return false;
            Body b = OfOther(root);
            if (b == null) return false;
            PartDef d = b.plan.Find(part);
            if (d == null) return false;
            Piece p = own.GetComponent<Piece>();
            if (p == null) p = own.gameObject.AddComponent<Piece>();
            p.def = d;
            p.body = b;
            return true;
        }

        /// <summary>
        /// Closes the current timed segment and starts the next; the longest segment of this step
        /// is remembered with its label.
        /// </summary>
        private static void Seg(string what)
        {
            long t = System.Diagnostics.Stopwatch.GetTimestamp();
            float ms = (float)((t - _seg) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            if (ms > LastSlowestMs) { LastSlowestMs = ms; LastSlowest = what; }
            _seg = t;
        }

        /// <summary>
        /// Build milliseconds left this frame, set in Step and drawn down by each build.
        /// </summary>
        private float _budget;
        private int _sweep;
        private int _sweepVan;
        /// <summary>
        /// Set once any vehicle has been asked for Near detail; from then on Step calls
        /// SwingAnatomySection.WarmSome each frame.
        /// </summary>
        private static bool _anyNear;
        private static string _segWhat;
        /// <summary>
        /// Timestamp at the start of this LateUpdate; Spent and the fire-plan budget measure from
        /// it.
        /// </summary>
        private static long _t0;

        /// <summary>
        /// True once the current step has run longer than FrameMs. The sweeps check it before each
        /// visit, so one visit can overrun the limit but no new one starts after it.
        /// </summary>
        private static bool Spent
        {
            get { return (System.Diagnostics.Stopwatch.GetTimestamp() - _t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency > FrameMs; }
        }

        /// <summary>
        /// Creates a persistent host object with this component before the first scene loads,
        /// unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingAnatomy>() != null) return;
            var host = new GameObject("~SwingAnatomy");
            DontDestroyOnLoad(host);
            _it = host.AddComponent<SwingAnatomy>();
        }

        private static SwingAnatomy _it;

        private void Awake() { _it = this; }

        /// <summary>
        /// Adds a van once; vans without a root are ignored and destroyed ones are pruned in Step.
        /// </summary>
        public static void Register(SwingVan van)
        {
            if (van == null || van.root == null || _vans.Contains(van)) return;
            _vans.Add(van);
        }

        /// <summary>
        /// The plan's part list for the vehicle, or null when it has no plan; the list is shared by
        /// every vehicle with the same key.
        /// </summary>
        public static IReadOnlyList<PartDef> Parts(SwingTraffic.Car car)
        {
            Plan p = PlanOf(car);
            return p == null ? null : p.parts;
        }

        public static IReadOnlyList<PartDef> Parts(SwingVan van)
        {
            Plan p = PlanOf(van);
            return p == null ? null : p.parts;
        }

        /// <summary>
        /// Body for a traffic car, created on first call. A car with a truck resolves through the
        /// truck's Body instead, and jets and boats get null because PlanOf gives them no plan.
        /// </summary>
        public static Body Of(SwingTraffic.Car car)
        {
            if (car == null || car.root == null) return null;
            if (car.truck != null) return Of(car.truck);
            Plan p = PlanOf(car);
            return OfRoot(car.root, p, car, null);
        }

        public static Body Of(SwingVan van)
        {
            if (van == null || van.root == null) return null;
            return OfRoot(van.root, PlanOf(van), null, van);
        }

        /// <summary>
        /// Returns the existing Body for a root when it still uses the same plan, refreshing its
        /// car or van link. A root whose plan changed has its old Body undressed and replaced by
        /// one with zeroed hurt and broken arrays sized to the new plan, so earlier damage is lost.
        /// </summary>
        private static Body OfRoot(Transform root, Plan plan, SwingTraffic.Car car, SwingVan van)
        {
            if (root == null || plan == null) return null;
            Body b;
            if (_bodies.TryGetValue(root, out b) && b.plan == plan)
            {
                if (car != null) b.car = car;
                if (van != null) b.van = van;
                return b;
            }
            if (b != null) Undress(b);
            b = new Body { car = car, van = van, root = root, plan = plan };
            b.hurt = new float[plan.parts.Count];
            b.broken = new bool[plan.parts.Count];
            return _bodies[root] = b;
        }

        /// <summary>
        /// Smallest-volume part whose box contains the world point: with nested boxes of 1 × 1 × 1
        /// and 0.5 × 0.5 × 0.5 around the point, the smaller one is returned; a point in no box
        /// gives null.
        /// </summary>
        public static PartDef PartAt(SwingTraffic.Car car, Vector3 world)
        {
            Plan p = car == null ? null : PlanOf(car);
            return PartAt(car == null ? null : car.root, p, world);
        }

        private static PartDef PartAt(Transform root, Plan plan, Vector3 world)
        {
            if (plan == null || root == null) return null;
            Vector3 local = root.InverseTransformPoint(world);
            PartDef best = null;
            float sz = float.MaxValue;
            foreach (PartDef p in plan.parts)
            {
                if (!p.bounds.Contains(local)) continue;
                Vector3 s = p.bounds.size;
                float v = s.x * s.y * s.z;
                if (v < sz) { sz = v; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Same ray trace as AlongPlan but over a traffic car's plan, with every box tested,
        /// including empty ones.
        /// </summary>
        public static int Along(SwingTraffic.Car car, Vector3 from, Vector3 dir, float len, List<Hit> into)
        {
            into.Clear();
            if (car == null) return 0;
            Plan plan = PlanOf(car);
            if (plan == null || dir.sqrMagnitude < 1e-8f) return 0;

            Vector3 f = car.root.InverseTransformPoint(from);
            Vector3 d = car.root.InverseTransformVector(dir.normalized);
            float ds = d.magnitude;
            if (ds < 1e-6f) return 0;
            d /= ds;
            float limit = len * ds;
            Ray ray = new Ray(f, d);
            foreach (PartDef p in plan.parts)
            {
                float t0;
                if (!p.bounds.IntersectRay(ray, out t0) || t0 > limit) continue;
                Ray back = new Ray(f + d * (limit + 0.01f), -d);
                float t1 = p.bounds.IntersectRay(back, out float t3) ? limit + 0.01f - t3 : limit;
                into.Add(new Hit { part = p, enter = Mathf.Max(0f, t0) / ds, exit = Mathf.Clamp(t1, t0, limit) / ds });
            }
            into.Sort((x, y) => x.enter.CompareTo(y.enter));
            return into.Count;
        }

        /// <summary>
        /// Lists parts whose box lies within radius of a world point, measured to the box's nearest
        /// point in the car's local space.
        /// </summary>
        public static int Near(SwingTraffic.Car car, Vector3 world, float radius, List<PartDef> into)
        {
            into.Clear();
            if (car == null) return 0;
            Plan plan = PlanOf(car);
            if (plan == null) return 0;
            Vector3 local = car.root.InverseTransformPoint(world);
            float r2 = radius * radius;
            foreach (PartDef p in plan.parts)
                if (p.bounds.SqrDistance(local) <= r2) into.Add(p);
            return into.Count;
        }

        public static PartDef First(SwingTraffic.Car car, Kind kind)
        {
            return First(PlanOf(car), kind);
        }

        public static PartDef First(SwingVan van, Kind kind)
        {
            return First(PlanOf(van), kind);
        }

        /// <summary>
        /// First part of a kind in plan order, or null.
        /// </summary>
        private static PartDef First(Plan plan, Kind kind)
        {
            if (plan == null) return null;
            foreach (PartDef p in plan.parts)
                if (p.kind == kind) return p;
            return null;
        }

        public static bool Expose(SwingTraffic.Car car) { return Open(Of(car)); }
        public static bool Expose(SwingVan van) { return Open(Of(van)); }

        /// <summary>
        /// Opens the inside of whatever vehicle owns this root, trying in turn an existing Body, a
        /// registered other, a traffic car or shell, then the vans; false when none matches or
        /// opening fails.
        /// </summary>
        public static bool Expose(Transform root)
        {
            if (root == null) return false;
            Body b;
            if (_bodies.TryGetValue(root, out b)) return Open(b);
            if (OtherOf(root) != null) return OpenOther(root);
            SwingTraffic.Car car = CarOf(root);
            if (car != null) return Expose(car);
            foreach (SwingVan v in _vans) if (v != null && v.root == root) return Expose(v);
            return false;
        }

        /// <summary>
        /// BuildNow waits for the bake and makes every mesh here, so this call can stall the frame.
        /// Pieces hidden while far off are shown again. If the car was already bent when opened,
        /// its pieces are flagged for Deform on a later step.
        /// </summary>
        private static bool Open(Body b)
        {
            if (b == null) return false;
            BuildNow(b.plan);
            if (!Attach(b)) return false;
            if (b.farOff && b.pieces != null)
            {
                b.farOff = false;
                foreach (GameObject g in b.pieces)
                {
                    if (g == null) continue;
                    Renderer r = g.GetComponent<Renderer>();
                    if (r != null) r.enabled = true;
                }
            }
            if (b.detail != Detail.Open)
            {
                Dress(b, Detail.Open);
                if (b.car != null && SwingCarDamage.Bent(b.car)) b.bentDirty = true;
            }
            return true;
        }

        /// <summary>
        /// Flags a car's inside for re-deformation; with open set, a car not yet open is also
        /// opened and marked byCrash, which lets Sweep hide its pieces when it is far away.
        /// </summary>
        public static void Reshaped(SwingTraffic.Car car, bool open)
        {
            Body b = Of(car);
            if (b == null) return;
            if (open && b.detail != Detail.Open)
            {
                Expose(car);
                b.byCrash = true;
            }
            b.bentDirty = true;
        }

        /// <summary>
        /// Builds the vehicle's plan synchronously, waiting on its bake; false when it has no plan.
        /// </summary>
        public static bool Prepare(SwingTraffic.Car car)
        {
            Plan p = PlanOf(car);
            if (p == null) return false;
            BuildNow(p);
            return true;
        }

        public static bool Prepare(SwingVan van)
        {
            Plan p = PlanOf(van);
            if (p == null) return false;
            BuildNow(p);
            return true;
        }

        /// <summary>
        /// True for a root that has a Body or resolves to a plan through a registration, a traffic
        /// car, a shell or a van. Resolving can create and cache the plan.
        /// </summary>
        public static bool IsVehicle(Transform root)
        {
            if (root == null) return false;
            if (_bodies.ContainsKey(root)) return true;
            if (OtherOf(root) != null) return PlanOfRoot(root) != null;
            SwingTraffic.Car car = CarOf(root);
            if (car != null) return PlanOf(car) != null;
            foreach (SwingVan v in _vans)
                if (v != null && v.root == root) return PlanOf(v) != null;
            return false;
        }

        public static bool Opened(SwingTraffic.Car car)
        {
            Body b;
            return car != null && car.root != null && _bodies.TryGetValue(car.root, out b)
                && b.detail == Detail.Open;
        }

        /// <summary>
        /// Part of a component tagged with Piece by Dress or MarkOwn; null otherwise.
        /// </summary>
        public static PartDef PartOf(Component c)
        {
            if (c == null) return null;
            Piece p = c.GetComponent<Piece>();
            return p != null ? p.def : null;
        }

        /// <summary>
        /// Classifies a vehicle renderer as outer skin by its object name. Beyond the fixed names,
        /// glass and door skins, an untagged renderer under an opened Body counts when at least two
        /// of its world bounds axes exceed 1.2 m, so a 2 × 1.5 × 0.1 panel is skin but a 2 × 0.5 ×
        /// 0.5 rod is not.
        /// </summary>
        public static bool IsSkin(Component c)
        {
            if (c == null) return false;
            string n = c.gameObject.name;
            switch (n)
            {
                case "driverBodyShell": case "Hood": case "Fender": case "Cab":
                case "Cargo": case "rearSail": case "roofSkinV2": case "cowl":
                case "rearSidePanel": case "CabDoorSkin": case "CabDoorPost":
                case "anHoodShell": case "panoramicRoof": case "Leaf":
                    return true;
            }
            if (IsGlass(c)) return true;
            if (n.StartsWith("door") && n.EndsWith("Skin")) return true;
            if (c.GetComponent<Piece>() == null)
            {
                Renderer r = c as Renderer;
                if (r != null && OpenedAbove(c.transform))
                {
                    Vector3 s = r.bounds.size;
                    int big = (s.x > 1.2f ? 1 : 0) + (s.y > 1.2f ? 1 : 0) + (s.z > 1.2f ? 1 : 0);
                    if (big >= 2) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks up from a transform to the nearest ancestor with a Body and reports whether that
        /// Body is open; false when none is found.
        /// </summary>
        private static bool OpenedAbove(Transform t)
        {
            for (Transform w = t; w != null; w = w.parent)
            {
                Body b;
                if (_bodies.TryGetValue(w, out b)) return b.detail == Detail.Open;
            }
            return false;
        }

        /// <summary>
        /// Glass by object name; names starting with "Glass " count only under an opened Body.
        /// </summary>
        public static bool IsGlass(Component c)
        {
            if (c == null) return false;
            string n = c.gameObject.name;
            return n.EndsWith("GlassV2") || n == "windshieldV2" || n == "Windscreen" || n == "DoorGlass"
                || n == "DoorWindow" || n == "TruckGlass" || n == "Side window" || n == "Door window"
                || n == "Cab door window" || n == "Back door window"
                || (n.StartsWith("Glass ") && OpenedAbove(c.transform));
        }

        public static void Forget(SwingTraffic.Car car) { if (car != null) Forget(car.root); }
        public static void Forget(SwingVan van) { if (van != null) Forget(van.root); }

        /// <summary>
        /// Undresses and drops the Body for a root, restoring any renderers it hid; its damage is
        /// lost.
        /// </summary>
        public static void Forget(Transform root)
        {
            Body b;
            if (root == null || !_bodies.TryGetValue(root, out b)) return;
            Undress(b);
            _bodies.Remove(root);
        }

        /// <summary>
        /// Sets live on the car's Body, creating the Body if needed.
        /// </summary>
        public static void GoLive(SwingTraffic.Car car, Vector3 velocity)
        {
            Body b = Of(car);
            if (b == null) return;
            b.live = true;
        }

        /// <summary>
        /// A car is whole unless crushed, with fixings not intact, opened, or with any broken part;
        /// a car without a Body counts as whole once the crush and fixings checks pass.
        /// </summary>
        public static bool Whole(SwingTraffic.Car car)
        {
            if (car == null || car.root == null) return true;
            if (SwingCarCrush.Crushed(car) || !SwingCarFixings.Intact(car)) return false;
            Body b;
            if (!_bodies.TryGetValue(car.root, out b)) return true;
            if (b.detail == Detail.Open) return false;
            for (int i = 0; i < b.broken.Length; i++) if (b.broken[i]) return false;
            return true;
        }

        /// <summary>
        /// Resetting is forgetting the Body, so the next Of makes a fresh one with no damage.
        /// </summary>
        public static void Reset(SwingTraffic.Car car)
        {
            Forget(car);
        }

        /// <summary>
        /// Applies a hit to a car and reports a fuel burst: true when a round reached a fuel tank,
        /// false when it did not or the hit was a blast, null when nothing could take the hit. Jets
        /// and boats go through HurtAt on the boat's root from SwingBoats, or on the car root, and
        /// there only a fuel tank yields true.
        /// </summary>
        public static bool? Hurt(SwingTraffic.Car car, Vector3 at, Vector3 dir, float force, bool round, bool his)
        {
            if (car == null || car.root == null || force <= 0f) return null;
            if (car.jet != null || car.boat != null)
            {
                Transform hit = car.boat != null ? SwingBoats.BoatRootOf(car.boat) : car.root;
                PartDef p = HurtAt(hit != null ? hit : car.root, at, dir, force, round);
                if (p == null || p.kind != Kind.FuelTank) return null;
                return true;
            }
            Body b = Of(car);
            if (b == null) return null;

            bool burst = false;
            if (round && dir.sqrMagnitude > 1e-6f)
            {
                // Same penetration rule as HurtAt's round path over the car plan, except that only
                // fuel tanks set the burst.
                Along(car, at - dir.normalized * 0.1f, dir, 3.5f, _along);
                float f = force;
                foreach (Hit h in _along)
                {
                    PartDef p = h.part;
                    if (f > 0.3f && b.marks.Count < 160) MarkHole(b, p, at, dir);
                    if (b.broken[p.index] && p.stuff != Stuff.Fluid) { f *= Through(p.stuff); continue; }
                    b.hurt[p.index] += f / Mathf.Max(1f, p.stands);
                    if (b.hurt[p.index] >= 1f) b.broken[p.index] = true;
                    if (p.kind == Kind.FuelTank) burst = true;
                    f *= Through(p.stuff);
                    if (f < 0.1f) break;
                }
                _along.Clear();
                return burst;
            }

            // Same blast falloff as HurtAt, with Near gathering the parts within the radius.
            float r = 0.3f + Mathf.Min(force, 90f) * 0.02f;
            Near(car, at, r, _near);
            foreach (PartDef p in _near)
            {
                float d = Mathf.Sqrt(p.bounds.SqrDistance(car.root.InverseTransformPoint(at)));
                float k = 1f - Mathf.Clamp01(d / r);
                b.hurt[p.index] += force * k * 0.5f / Mathf.Max(1f, p.stands);
                if (b.hurt[p.index] >= 1f) b.broken[p.index] = true;
            }
            _near.Clear();
            return false;
        }

        /// <summary>
        /// Records where a round pierced a part's mesh. The impact ray is taken into the part's
        /// mesh space (its place in the root plus the plan's rootLift), started 0.2 m back, and
        /// tested against every triangle with the Möller–Trumbore ray–triangle test; the nearest
        /// hit closer than 4 units wins, and no hit means no mark. Fluid parts and parts with no
        /// mesh get none.
        /// </summary>
        private static void MarkHole(Body b, PartDef p, Vector3 worldFrom, Vector3 worldDir)
        {
            if (p.mesh == null || p.stuff == Stuff.Fluid || b.root == null) return;
            Matrix4x4 seg = Matrix4x4.TRS(p.pos + b.plan.rootLift, p.rot, Vector3.one);
            Matrix4x4 w2p = seg.inverse * b.root.worldToLocalMatrix;
            Vector3 from = w2p.MultiplyPoint3x4(worldFrom - worldDir.normalized * 0.2f);
            Vector3 dir = w2p.MultiplyVector(worldDir);
            Vector3 d = dir.normalized;
            Vector3[] v = p.mesh.vertices;
            int[] t = p.mesh.triangles;
            float best = 4f;
            Vector3 hit = Vector3.zero;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 v0 = v[t[i]], e1 = v[t[i + 1]] - v0, e2 = v[t[i + 2]] - v0;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-9f) continue;
                float inv = 1f / det;
                Vector3 tv = from - v0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float vv = Vector3.Dot(d, qv) * inv;
                if (vv < 0f || u + vv > 1f) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt <= 0f || tt >= best) continue;
                best = tt;
                // The normal comes from the triangle's edges and is then flipped to face back
                // along the ray, so the mark lies on the side the round came from whatever the
                // winding.
                Vector3 n = Vector3.Cross(e1, e2);
                hit = n.normalized;
            }
            if (best >= 4f) return;
            if (Vector3.Dot(hit, d) > 0f) hit = -hit;
            Mark m = new Mark { part = p.index, at = from + d * best, n = hit };
            b.marks.Add(m);
            // Marks are drawn at once only on an opened Body; Dress draws all stored marks when a
            // Body opens later.
            if (b.detail == Detail.Open && b.pieces != null && b.pieces[p.index] != null)
                DrawMark(b.pieces[p.index].transform, m, p);
        }

        /// <summary>
        /// Draws a mark as a small disc under the piece. Foam and fabric share the foam tone,
        /// plastic and rubber the plastic tone, and other stuffs chrome. The disc is a ring of
        /// radius 0.016 in that tone with a black 0.010 disc 0.0005 behind it, cached per tone in
        /// _holes.
        /// </summary>
        private static void DrawMark(Transform piece, Mark m, PartDef p)
        {
            Tone tone = p.stuff == Stuff.Foam ? Tone.Foam : p.stuff == Stuff.Fabric ? Tone.Foam :
                p.stuff == Stuff.Plastic || p.stuff == Stuff.Rubber ? Tone.Plastic : Tone.Chrome;
            int key = (int)tone;
            Mesh mesh;
            if (!_holes.TryGetValue(key, out mesh) || mesh == null)
            {
                _am.Clear();
                _am.Detail = 1;
                _am.Col(tone).Cap(Ring(0.016f, 10), Vector3.back);
                _am.Col(Tone.Black).Cap(Ring(0.010f, 10, -0.0005f), Vector3.back);
                mesh = _am.ToMesh("an hole " + tone);
                _holes[key] = mesh;
            }
            GameObject go = new GameObject("anHole") { layer = piece.gameObject.layer };
            go.transform.SetParent(piece, false);
            // The disc is lifted 1.5 mm along the normal so it sits just off the surface. Its up
            // axis switches to world right when the normal is nearly vertical, since LookRotation
            // needs an up not parallel to the forward direction.
            go.transform.localPosition = m.at + m.n * 0.0015f;
            go.transform.localRotation = Quaternion.LookRotation(-m.n, Mathf.Abs(m.n.y) < 0.9f ? Vector3.up : Vector3.right);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = SwingAnatomyKit.Material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            go.AddComponent<SwingPlaneCut.SkipCut>();
        }

        /// <summary>
        /// n points on a circle of radius r at depth z, in order of decreasing angle.
        /// </summary>
        private static Vector3[] Ring(float r, int n, float z = 0f)
        {
            Vector3[] p = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float a = -i / (float)n * Mathf.PI * 2f;
                p[i] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
            }
            return p;
        }

        /// <summary>
        /// Fraction of force that passes through a part of each stuff: iron lets 0.05 through, so
        /// almost nothing goes past it, while unlisted stuffs let 0.9 through.
        /// </summary>
        private static float Through(Stuff s)
        {
            switch (s)
            {
                case Stuff.Iron: return 0.05f;
                case Stuff.Steel: return 0.55f;
                case Stuff.Alloy: return 0.4f;
                case Stuff.Glass: return 0.85f;
                case Stuff.Fluid: return 0.6f;
                case Stuff.Rubber: return 0.75f;
                case Stuff.Copper: return 0.7f;
                default: return 0.9f;
            }
        }

        /// <summary>
        /// Breaks a part outright, raising its hurt to at least 1 so EngineLeft and LeftOf see it
        /// as spent; a part index beyond the Body's arrays is ignored.
        /// </summary>
        public static void Break(SwingTraffic.Car car, PartDef part)
        {
            Body b = Of(car);
            if (b == null || part == null || part.index >= b.broken.Length) return;
            b.broken[part.index] = true;
            b.hurt[part.index] = Mathf.Max(b.hurt[part.index], 1f);
        }

        /// <summary>
        /// Engine health as the worst of several limits: an engine-system block or head counts by
        /// its remaining health, a broken radiator caps the result at 0.5 and a broken battery at
        /// 0.05. An engine at hurt 0.3 with a broken radiator gives min(0.7, 0.5) = 0.5. A car with
        /// no Body gives 1.
        /// </summary>
        public static float EngineLeft(SwingTraffic.Car car)
        {
            Body b;
            if (car == null || car.root == null || !_bodies.TryGetValue(car.root, out b)) return 1f;
            float left = 1f;
            foreach (PartDef p in b.plan.parts)
            {
                float wrecked = b.hurt[p.index];
                if (wrecked <= 0f) continue;
                if (p.sys == Sys.Engine && (p.kind == Kind.Engine || p.kind == Kind.Head))
                    left = Mathf.Min(left, 1f - Mathf.Clamp01(wrecked));
                else if (p.kind == Kind.Radiator && b.broken[p.index])
                    left = Mathf.Min(left, 0.5f);
                else if (p.kind == Kind.Battery && b.broken[p.index])
                    left = Mathf.Min(left, 0.05f);
            }
            return left;
        }

        /// <summary>
        /// Stores how far the engine is pushed along the car and whether it was torn loose; torn
        /// stays set once set. An opened Body applies it now, and Dress applies it when the Body
        /// opens later.
        /// </summary>
        public static void Shove(SwingTraffic.Car car, float dz, bool torn)
        {
            Body b = Of(car);
            if (b == null) return;
            b.shove = dz;
            b.engineTorn |= torn;
            if (b.detail == Detail.Open) ApplyShove(b);
        }

        /// <summary>
        /// Moves engine-system pieces, except radiator, fan and exhaust parts, by the shove along
        /// the root's forward taken into visual space, and drops them 5 cm when torn. Positions are
        /// recomputed from the mounted rest place each time, so repeated shoves do not add up.
        /// </summary>
        private static void ApplyShove(Body b)
        {
            if (b.pieces == null || b.root == null) return;
            Vector3 fwd = b.visual != null ? b.visual.InverseTransformDirection(b.root.forward) : Vector3.forward;
            for (int i = 0; i < b.pieces.Length; i++)
            {
                GameObject g = b.pieces[i];
                if (g == null) continue;
                PartDef p = b.plan.parts[i];
                if (p.sys != Sys.Engine || p.kind == Kind.Radiator || p.kind == Kind.Fan ||
                    p.kind == Kind.Exhaust || p.kind == Kind.Silencer || p.kind == Kind.Catalyst) continue;
                Transform parent;
                Vector3 rp;
                Quaternion r0;
                Mounted(b, p, out parent, out rp, out r0);
                g.transform.localPosition = rp + fwd * b.shove + (b.engineTorn ? Vector3.down * 0.05f : Vector3.zero);
            }
        }

        /// <summary>
        /// True when the first engine's box centre lies behind the root's origin on local z.
        /// </summary>
        public static bool EngineAtBack(SwingTraffic.Car car)
        {
            PartDef e = First(car, Kind.Engine);
            return e != null && e.bounds.center.z < 0f;
        }

        /// <summary>
        /// Parts of these kinds are moved whole by Deform instead of having their mesh bent.
        /// </summary>
        private static bool Rigid(PartDef p)
        {
            switch (p.kind)
            {
                case Kind.Engine: case Kind.Head: case Kind.Sump: case Kind.Gearbox:
                case Kind.Battery: case Kind.Belt: case Kind.Axle: case Kind.Differential:
                case Kind.Hub: case Kind.SpareWheel: case Kind.Booster:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Bends an opened car's pieces through SwingCarDamage.Field, which is given a root-space
        /// point and returns its displaced root-space point. On the first visit to a piece its rest
        /// position is stored; a non-rigid piece also gets its own mesh copy, marked dynamic, whose
        /// rest vertices are kept and whose OwnBent frees the copy when the piece is destroyed.
        /// Every call works from those rest values, so repeated deforms do not compound.
        /// </summary>
        public static void Deform(SwingTraffic.Car car)
        {
            Body b;
            if (car == null || car.root == null || !_bodies.TryGetValue(car.root, out b) || b.pieces == null) return;
            Matrix4x4 w2r = car.root.worldToLocalMatrix;
            Matrix4x4 r2w = car.root.localToWorldMatrix;
            for (int i = 0; i < b.pieces.Length; i++)
            {
                GameObject g = b.pieces[i];
                if (g == null) continue;
                PartDef p = b.plan.parts[i];
                Bent r;
                if (!_bent.TryGetValue(g, out r))
                {
                    r = new Bent { restPos = g.transform.localPosition };
                    if (!Rigid(p))
                    {
                        MeshFilter f = g.GetComponent<MeshFilter>();
                        // A non-rigid piece without a mesh is skipped and not recorded, so it is
                        // tried again on the next call.
                        if (f == null || f.sharedMesh == null) continue;
                        r.mesh = UnityEngine.Object.Instantiate(f.sharedMesh);
                        r.mesh.name = f.sharedMesh.name + " (crushed)";
                        r.mesh.MarkDynamic();
                        r.rest = f.sharedMesh.vertices;
                        f.sharedMesh = r.mesh;
                        g.AddComponent<OwnBent>().mesh = r.mesh;
                    }
                    _bent[g] = r;
                }
                // Rigid piece: its rest position is taken to root space and displaced by the
                // field, and the displacement is carried back into the parent's local space and
                // added to the rest position.
                if (r.mesh == null)
                {
                    Transform t = g.transform;
                    Transform parent = t.parent;
                    Vector3 n = parent != null ? parent.TransformPoint(r.restPos) : r.restPos;
                    Vector3 o = w2r.MultiplyPoint3x4(n);
                    Vector3 wp = SwingCarDamage.Field(car, o);
                    Vector3 dw = wp - o;
                    t.localPosition = r.restPos + (parent != null ? parent.InverseTransformVector(r2w.MultiplyVector(dw)) : dw);
                    continue;
                }
                // m takes mesh vertices into root space and its inverse brings the displaced
                // points back, so each rest vertex moves by the field at its place in the car.
                Matrix4x4 m = w2r * g.transform.localToWorldMatrix;
                Matrix4x4 inv = m.inverse;
                Vector3[] v = new Vector3[r.rest.Length];
                for (int j = 0; j < v.Length; j++)
                {
                    Vector3 car2 = m.MultiplyPoint3x4(r.rest[j]);
                    v[j] = inv.MultiplyPoint3x4(SwingCarDamage.Field(car, car2));
                }
                r.mesh.vertices = v;
                r.mesh.RecalculateNormals();
                r.mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Car plans are keyed by the car's kind name, "sedan" when it has none, and made once by
        /// SwingAnatomyCar. Cars with a truck use the truck's plan, and jets and boats have none. A
        /// null result is not cached, so later calls run the factory again.
        /// </summary>
        public static Plan PlanOf(SwingTraffic.Car car)
        {
            if (car == null || car.root == null || car.jet != null || car.boat != null) return null;
            if (car.truck != null) return PlanOf(car.truck);

            string key = car.kind.k ?? "sedan";
            Plan p;
            if (_plans.TryGetValue(key, out p)) return p;

            p = SwingAnatomyCar.Make(car.kind);
            if (p == null) return null;
            p.key = key;
            p.family = Family.Car;
            p.Index();
            _plans[key] = p;
            return p;
        }

        /// <summary>
        /// Van plans use three keys: "baked truck" for army or work vans with no car kind, the car
        /// kind's name for vans that have one, and "truck" otherwise, each made by its own factory.
        /// </summary>
        public static Plan PlanOf(SwingVan van)
        {
            if (van == null || van.root == null) return null;
            bool baked = !van.carKind.HasValue && (van.army || van.work);
            string key = baked ? "baked truck" : van.carKind.HasValue ? van.carKind.Value.k : "truck";
            Plan p;
            if (_plans.TryGetValue(key, out p)) return p;

            p = baked ? SwingAnatomyCar.MakeArmy()
                : van.carKind.HasValue ? SwingAnatomyCar.MakeHeavy(key)
                : SwingAnatomyTruck.Make();
            if (p == null) return null;
            p.key = key;
            p.family = Family.Truck;
            p.Index();
            _plans[key] = p;
            return p;
        }

        /// <summary>
        /// Builds a part's near mesh at detail 1 and far mesh at detail 0 on the main thread
        /// through the shared builder, skipping either one already present; BuildSome uses it when
        /// the background bake failed.
        /// </summary>
        private static void BuildPart(PartDef d, AnatomyMesh am)
        {
            if (d.mesh == null && d.build != null)
            {
                am.Clear();
                am.Detail = 1;
                am.Frame(d.frame);
                d.build(am);
                d.mesh = am.ToMesh("an " + d.name);
            }
            if (d.far == null && d.buildFar != null)
            {
                am.Clear();
                am.Detail = 0;
                am.Frame(d.frame);
                d.buildFar(am);
                d.far = am.ToMesh("an far " + d.name);
            }
        }

        /// <summary>
        /// Starts one background task per plan that prepares every part's near and far mesh data,
        /// then all eight sealed cabin variants; BuildSome and Sealed later turn that data into
        /// Meshes on the main thread. Completion and failure are signalled through the volatile
        /// baked and bakeFailed flags, and a second call does nothing once a task exists.
        /// </summary>
        private static void Bake(Plan p)
        {
            if (p.bake != null || p.baked) return;
            int n = p.parts.Count;
            p.nearB = new AnatomyMesh.Baked[n];
            p.farB = new AnatomyMesh.Baked[n];
            p.bake = Task.Run(() =>
            {
                try
                {
                    AnatomyMesh am = new AnatomyMesh();
                    for (int i = 0; i < n; i++)
                    {
                        PartDef d = p.parts[i];
                        if (d.build != null)
                        {
                            am.Clear(); am.Detail = 1; am.Frame(d.frame);
                            d.build(am); p.nearB[i] = am.Bake();
                        }
                        if (d.buildFar != null)
                        {
                            am.Clear(); am.Detail = 0; am.Frame(d.frame);
                            d.buildFar(am); p.farB[i] = am.Bake();
                        }
                    }
                    // Variant index bits: 4 for far detail, 2 for including hinge-mounted parts, 1
                    // for including controls, matching the index Sealed computes. Mask 3 is near
                    // with doors and controls; mask 4 is far with neither.
                    for (int mask = 0; mask < 8; mask++)
                    {
                        bool far = (mask & 4) != 0, doors = (mask & 2) != 0, ctrl = (mask & 1) != 0;
                        am.Clear();
                        for (int i = 0; i < n; i++)
                        {
                            PartDef q = p.parts[i];
                            if (!q.cabin) continue;
                            if (q.mount.Length > 0 && !doors) continue;
                            if (q.controls && !ctrl) continue;
                            AnatomyMesh.Baked bk = far ? p.farB[i] : p.nearB[i];
                            if (bk != null) am.Add(bk, Matrix4x4.TRS(q.pos, q.rot, Vector3.one));
                        }
                        p.sealedB[mask] = am.Bake();
                    }
                    p.baked = true;
                }
                catch (Exception) { p.bakeFailed = true; }
            });
        }

        /// <summary>
        /// Makes a plan's meshes within about ms milliseconds and returns whether it is Ready. A
        /// limit of 1e6 ms or more means no limit, and the call waits for the bake. A limited call
        /// returns false while the bake runs and carries on in a later frame. Each part's baked
        /// data is then turned into Meshes, or built directly if the bake failed, one part at a
        /// time from p.next, checking the clock after each part so every call makes progress.
        /// </summary>
        private static bool BuildSome(Plan p, float ms)
        {
            if (p.Ready) return true;
            long until = ms >= 1e6f ? long.MaxValue : System.Diagnostics.Stopwatch.GetTimestamp() +
                         (long)(ms * 1e-3 * System.Diagnostics.Stopwatch.Frequency);
            if (!p.bakeFailed)
            {
                Bake(p);
                if (!p.baked)
                {
                    if (ms < 1e6f) return false;
                    try { p.bake.Wait(); } catch (Exception) { p.bakeFailed = true; }
                }
            }
            while (p.next < p.parts.Count)
            {
                PartDef d = p.parts[p.next];
                if (p.baked && !p.bakeFailed)
                {
                    if (d.mesh == null && p.nearB[p.next] != null) d.mesh = AnatomyMesh.Make(p.nearB[p.next], "an " + d.name);
                    if (d.far == null && p.farB[p.next] != null) d.far = AnatomyMesh.Make(p.farB[p.next], "an far " + d.name);
                    // Baked data is dropped once its Meshes exist.
                    p.nearB[p.next] = null;
                    p.farB[p.next] = null;
                }
                else BuildPart(d, _am);
                p.next++;
                if (System.Diagnostics.Stopwatch.GetTimestamp() >= until) return false;
            }
            // The near and far sealed cabins with doors and controls (variants 3 and 7) come last;
            // Ready needs cabinNear, so a plan is not Ready until this runs.
            if (p.cabinNear == null) { p.cabinNear = Sealed(p, 0, true, true); p.cabinFar = Sealed(p, 1, true, true); }
            return true;
        }

        /// <summary>
        /// Returns the merged cabin mesh for one variant, index lod × 4 + doors × 2 + controls;
        /// near with doors but no controls is 2. Baked data is used once and released; without it
        /// the cabin parts' current Meshes are merged here. Each variant is made at most once per
        /// plan.
        /// </summary>
        private static Mesh Sealed(Plan p, int lod, bool doors, bool controls)
        {
            int k = lod * 4 + (doors ? 2 : 0) + (controls ? 1 : 0);
            if (p.sealedMesh[k] != null) return p.sealedMesh[k];
            if (p.sealedB[k] != null)
            {
                Mesh b = AnatomyMesh.Make(p.sealedB[k], "an sealed " + p.key + " " + k);
                b.RecalculateBounds();
                p.sealedMesh[k] = b;
                p.sealedB[k] = null;
                return b;
            }
            _merge.Clear();
            foreach (PartDef d in p.parts)
            {
                if (!d.cabin) continue;
                if (d.mount.Length > 0 && !doors) continue;
                if (d.controls && !controls) continue;
                Mesh m = lod == 1 ? d.far : d.mesh;
                if (m == null) continue;
                _merge.Add(m, Matrix4x4.TRS(d.pos, d.rot, Vector3.one));
            }
            Mesh s = _merge.ToMesh("an sealed " + p.key + " " + k);
            s.RecalculateBounds();
            p.sealedMesh[k] = s;
            return s;
        }

        /// <summary>
        /// Queues a car's plan for building ahead of a fire and starts its bake now; only for cars
        /// SwingCarCrush.Covers, and only for plans not already Ready or queued.
        /// </summary>
        internal static void PrepareForCarFire(SwingTraffic.Car car)
        {
            if (!SwingCarCrush.Covers(car)) return;
            Plan p = PlanOf(car);
            if (p == null || p.Ready || _firePlans.Contains(p)) return;
            Bake(p);
            _firePlans.Add(p);
        }

        /// <summary>
        /// Builds with no time limit, waiting for the bake if needed.
        /// </summary>
        private static void BuildNow(Plan p)
        {
            BuildSome(p, float.MaxValue);
        }

        /// <summary>
        /// Links a Body to its vehicle's visual hierarchy: finds the visual and cockpit transforms
        /// by the plan's paths, collects the named hinges that exist, and adds a "carAnatomy"
        /// holder under the visual on the same layer. Returns true at once when already linked, and
        /// false when the root or visual is missing.
        /// </summary>
        private static bool Attach(Body b)
        {
            if (b.visual != null && b.anat != null) return true;
            if (b.root == null) return false;
            Transform visual = b.plan.visualPath.Length > 0 ? b.root.Find(b.plan.visualPath) : b.root;
            if (visual == null) return false;

            b.visual = visual;
            b.cockpit = b.plan.cockpitPath.Length > 0 ? visual.Find(b.plan.cockpitPath) : null;
            b.hinges.Clear();
            foreach (string name in b.plan.hingeNames)
            {
                Transform t = visual.Find(name);
                if (t != null) b.hinges[name] = t;
            }

            GameObject holder = new GameObject("carAnatomy");
            holder.layer = visual.gameObject.layer;
            holder.transform.SetParent(visual, false);
            b.anat = holder.transform;
            b.detail = Detail.None;
            return true;
        }

        /// <summary>
        /// Creates a child renderer for a mesh with the kit material and light and reflection
        /// probes off; shadows are cast only when asked.
        /// </summary>
        private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Vector3 pos, Quaternion rot, bool shadows)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = SwingAnatomyKit.Material;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>
        /// Place of a part's piece. A part mounted on an existing hinge goes under that hinge, its
        /// position and rotation undone by the hinge's current local rotation, so for a hinge
        /// directly under the visual the piece lands at its plan place and then swings with the
        /// hinge. Other parts go under the holder at their plan place.
        /// </summary>
        private static void Mounted(Body b, PartDef d, out Transform parent, out Vector3 pos, out Quaternion rot)
        {
            parent = b.anat;
            pos = d.pos;
            rot = d.rot;
            Transform h;
            if (d.mount.Length > 0 && b.hinges.TryGetValue(d.mount, out h) && h != null)
            {
                parent = h;
                Vector3 hp = h.parent == b.visual ? h.localPosition : b.visual.InverseTransformPoint(h.position);
                pos = Quaternion.Inverse(h.localRotation) * (d.pos - hp);
                rot = Quaternion.Inverse(h.localRotation) * d.rot;
            }
        }

        /// <summary>
        /// Changes a Body's drawn level. Once Open, only a change to None has effect, through
        /// Undress. Opening replaces the sealed cabin with one renderer per unbroken part that has
        /// a mesh, hides the vehicle's own renderers those parts list, and reapplies shove and
        /// marks. Near and Far draw one merged cabin renderer, casting shadows only for trucks, and
        /// leave the variant to Cockpit.
        /// </summary>
        private static void Dress(Body b, Detail to)
        {
            if (to == b.detail) return;
            if (to == Detail.None) { Undress(b); return; }
            if (!Attach(b)) return;
            Plan p = b.plan;
            if (b.detail == Detail.Open) return; 

            if (to == Detail.Open)
            {
                ClearSealed(b);
                b.pieces = new GameObject[p.parts.Count];
                for (int i = 0; i < p.parts.Count; i++)
                {
                    PartDef d = p.parts[i];
                    // Broken parts are left out, so a part broken before opening never appears.
                    if (d.mesh == null || b.broken[i]) continue;
                    Transform parent;
                    Vector3 pos;
                    Quaternion rot;
                    Mounted(b, d, out parent, out pos, out rot);
                    MeshRenderer r = Draw(parent, "an" + d.name, d.mesh, pos, rot, true);
                    Piece pc = r.gameObject.AddComponent<Piece>();
                    pc.def = d;
                    pc.body = b;
                    if (d.controls)
                    {
                        b.openControls = r;
                        // The controls piece stays unrendered while the vehicle's own cockpit
                        // object is active, so the two are not drawn together.
                        r.forceRenderingOff = b.cockpit != null && b.cockpit.gameObject.activeSelf;
                    }
                    b.pieces[i] = r.gameObject;
                }
                // With all set, renderers named by every part are hidden, not only those of cabin
                // parts.
                HideOwn(b, true, true, true);
                b.detail = Detail.Open;
                if (b.shove != 0f) ApplyShove(b);
                foreach (Mark m in b.marks)
                    if (m.part < b.pieces.Length && b.pieces[m.part] != null)
                        DrawMark(b.pieces[m.part].transform, m, p.parts[m.part]);
                return;
            }

            bool truck = p.family == Family.Truck;
            b.detail = to;
            if (b.cabinR == null)
                b.cabinR = Draw(b.anat, "anSealed", p.cabinNear, Vector3.zero, Quaternion.identity, truck);
            // -1 matches no variant, so Cockpit always sets the mesh after a level change.
            b.sealedKey = -1;
            HideOwn(b, true, true, false);
            Cockpit(b);
        }

        /// <summary>
        /// Called when the cockpit is shown or hidden: an opened Body toggles its controls piece, a
        /// sealed one rechooses its cabin variant.
        /// </summary>
        internal static void OnCockpitVisibilityChanged(SwingTraffic.Car car)
        {
            Body b;
            if (!_bodies.TryGetValue(car.root, out b)) return;
            if (b.detail == Detail.Open)
            {
                if (b.openControls != null)
                    b.openControls.forceRenderingOff = b.cockpit != null && b.cockpit.gameObject.activeSelf;
                return;
            }
            Cockpit(b);
        }

        /// <summary>
        /// Picks the sealed cabin variant from three facts: Near or Far, whether the cockpit object
        /// is active, and whether any door is swung (checked only at Near). Shown controls and
        /// swung doors are left out of the merged mesh; swung doors get their own pieces under
        /// their hinges so they move with them. Near, cockpit hidden, doors shut gives key 0 × 4 +
        /// 2 + 1 = 3. Nothing changes when the key is unchanged.
        /// </summary>
        private static void Cockpit(Body b)
        {
            if (b.cabinR == null || (b.detail != Detail.Near && b.detail != Detail.Far)) return;
            bool ctrl = b.cockpit != null && b.cockpit.gameObject.activeSelf;
            bool doors = b.detail == Detail.Near && Swung(b);
            int lod = b.detail == Detail.Near ? 0 : 1;
            int key = lod * 4 + (doors ? 0 : 2) + (ctrl ? 0 : 1);
            if (key == b.sealedKey) return;
            b.sealedKey = key;
            b.cabinR.GetComponent<MeshFilter>().sharedMesh = Sealed(b.plan, lod, !doors, !ctrl);
            foreach (MeshRenderer r in b.doorR) if (r != null) Destroy(r.gameObject);
            b.doorR.Clear();
            if (!doors) return;
            foreach (PartDef d in b.plan.parts)
            {
                if (d.mount.Length == 0 || !d.cabin || d.mesh == null) continue;
                if (!b.hinges.ContainsKey(d.mount)) continue;
                Transform parent;
                Vector3 pos;
                Quaternion rot;
                Mounted(b, d, out parent, out pos, out rot);
                b.doorR.Add(Draw(parent, "an" + d.name, d.mesh, pos, rot, false));
            }
        }
        /// <summary>
        /// A door counts as swung when its hinge's local rotation is more than half a degree from
        /// identity.
        /// </summary>
        private static bool Swung(Body b)
        {
            foreach (KeyValuePair<string, Transform> kv in b.hinges)
                if (kv.Value != null && Quaternion.Angle(kv.Value.localRotation, Quaternion.identity) > 0.5f) return true;
            return false;
        }

        /// <summary>
        /// Renderers are disabled before Destroy because Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        private static void ClearSealed(Body b)
        {
            if (b.cabinR != null) { b.cabinR.enabled = false; Destroy(b.cabinR.gameObject); b.cabinR = null; }
            if (b.controlsR != null) { b.controlsR.enabled = false; Destroy(b.controlsR.gameObject); b.controlsR = null; }
            foreach (MeshRenderer r in b.doorR) if (r != null) { r.enabled = false; Destroy(r.gameObject); }
            b.doorR.Clear();
        }

        /// <summary>
        /// Hides the vehicle's own renderers that parts list in hides, recording each so ShowOwn
        /// can bring it back. The cabin pass uses parts not on a hinge (cabin parts only unless all
        /// is set), searches under hideUnder, and skips the anatomy holder, tagged renderers, hinge
        /// children and driver controls. The door pass uses hinge-mounted parts and searches only
        /// under the hinges. Only enabled renderers are hidden, so ShowOwn never turns on one that
        /// was already off.
        /// </summary>
        private static void HideOwn(Body b, bool cabin, bool doors, bool all)
        {
            if (b.visual == null) return;
            Transform root = b.plan.hideUnder.Length > 0 ? b.visual.Find(b.plan.hideUnder) : b.visual;
            if (cabin && root != null)
            {
                _names.Clear();
                foreach (PartDef d in b.plan.parts)
                {
                    if (d.hides == null || d.mount.Length > 0) continue;
                    if (!all && !d.cabin) continue;
                    foreach (string h in d.hides) _names.Add(h);
                }
                root.GetComponentsInChildren(true, _rs);
                foreach (MeshRenderer r in _rs)
                {
                    if (r == null || !r.enabled || !_names.Contains(r.gameObject.name)) continue;
                    if (b.anat != null && r.transform.IsChildOf(b.anat)) continue;
                    if (r.GetComponent<Piece>() != null) continue;
                    if (InHinge(b, r.transform)) continue;
                    if (InControls(r.transform, b.visual)) continue;
                    r.enabled = false;
                    b.hiddenCabin.Add(r);
                }
            }
            if (doors)
            {
                _names.Clear();
                foreach (PartDef d in b.plan.parts)
                {
                    if (d.hides == null || d.mount.Length == 0) continue;
                    foreach (string h in d.hides) _names.Add(h);
                }
                foreach (KeyValuePair<string, Transform> kv in b.hinges)
                {
                    if (kv.Value == null) continue;
                    kv.Value.GetComponentsInChildren(true, _rs);
                    foreach (MeshRenderer r in _rs)
                    {
                        if (r == null || !r.enabled || !_names.Contains(r.gameObject.name)) continue;
                        if (r.GetComponent<Piece>() != null) continue;
                        // Draw names the pieces it puts on hinges with an "an" prefix, and
                        // renderers named that way are left shown.
                        if (r.gameObject.name.StartsWith("an")) continue;
                        r.enabled = false;
                        b.hiddenDoors.Add(r);
                    }
                }
            }
            _rs.Clear();
        }
        private static bool InHinge(Body b, Transform t)
        {
            foreach (KeyValuePair<string, Transform> kv in b.hinges)
                if (kv.Value != null && t.IsChildOf(kv.Value)) return true;
            return false;
        }
        /// <summary>
        /// True when the transform or any parent below top is named driverControls or
        /// driverHandbrake.
        /// </summary>
        private static bool InControls(Transform t, Transform top)
        {
            for (Transform w = t; w != null && w != top; w = w.parent)
                if (w.name == "driverControls" || w.name == "driverHandbrake") return true;
            return false;
        }
        private static void ShowOwn(List<Renderer> list)
        {
            foreach (Renderer r in list) if (r != null) r.enabled = true;
            list.Clear();
        }

        /// <summary>
        /// Removes everything a Body drew and shows what it hid, keeping its damage and marks.
        /// Pieces are destroyed only while still under the root. Detail returns to None, so the
        /// next sweep can dress the Body again.
        /// </summary>
        private static void Undress(Body b)
        {
            ClearSealed(b);
            if (b.pieces != null)
            {
                foreach (GameObject g in b.pieces) if (g != null && b.root != null && g.transform.IsChildOf(b.root)) Destroy(g);
                b.pieces = null;
            }
            ShowOwn(b.hiddenCabin);
            ShowOwn(b.hiddenDoors);
            if (b.anat != null) Destroy(b.anat.gameObject);
            b.anat = null;
            b.visual = null;
            b.detail = Detail.None;
        }

        /// <summary>
        /// Runs after other updates and only with a main camera. The step is timed from _t0, and
        /// the finally keeps LastMs and WorstMs updated even when a step throws.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            _t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try { Step(cam.transform.position); }
            finally
            {
                LastMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - _t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                if (LastMs > WorstMs || Time.unscaledTime - _worstAt > 5f) { WorstMs = LastMs; _worstAt = Time.unscaledTime; }
            }
        }

        /// <summary>
        /// Order within a frame: re-deform reshaped opened cars, prune Bodies that no longer match
        /// their vehicle, sweep cars, vans, shells and others round-robin, then finish at most one
        /// queued fire plan. Each stage stops starting new work once Spent.
        /// </summary>
        private void Step(Vector3 eye)
        {
            _budget = Mathf.Min(BuildMsPerFrame, FrameMs);
            float now = Time.time;
            foreach (KeyValuePair<Transform, Body> kv in _bodies)
            {
                Body hb = kv.Value;
                if (!hb.bentDirty || hb.detail != Detail.Open || hb.car == null) continue;
                // A reshaped car is deformed at most every 0.25 s; its flag stays set so it is
                // picked up on a later frame.
                if (now - hb.bentAt < 0.25f) continue;
                if (Spent) break;
                hb.bentDirty = false;
                hb.bentAt = now;
                Deform(hb.car);
            }
            LastSlowestMs = 0f;
            LastSlowest = "";
            _seg = System.Diagnostics.Stopwatch.GetTimestamp();
            if (_anyNear) SwingAnatomySection.WarmSome(0.25f);
            Seg("the faces' looks");
            _drop.Clear();
            foreach (KeyValuePair<Transform, Body> kv in _bodies)
            {
                Body b = kv.Value;
                if (kv.Key == null || b.root == null) { _drop.Add(kv.Key); continue; }
                // A Body is dropped when its car now has another root, or when the car's kind now
                // maps to a plan key other than the one the Body was built for.
                if (b.car != null && b.car.root != b.root) { _drop.Add(kv.Key); continue; }
                if (b.car != null && b.car.truck == null && b.plan.key != (b.car.kind.k ?? "sedan"))
                { _drop.Add(kv.Key); continue; }
                // The stale references are cleared without destroying or re-enabling anything, and
                // detail None lets the next sweep attach and dress the Body afresh.
                if (b.detail != Detail.None && b.anat == null)
                {
                    // The visual root was rebuilt under us; restart from nothing.
                    b.detail = Detail.None;
                    b.visual = null;
                    b.cabinR = null;
                    b.controlsR = null;
                    b.doorR.Clear();
                    b.pieces = null;
                    b.hiddenCabin.Clear();
                    b.hiddenDoors.Clear();
                }
            }
            foreach (Transform t in _drop) { Body dead; if (_bodies.TryGetValue(t, out dead)) Undress(dead); _bodies.Remove(t); }

            for (int i = _vans.Count - 1; i >= 0; i--) if (_vans[i] == null || _vans[i].root == null) _vans.RemoveAt(i);

            SwingTraffic tr = SwingTraffic.Instance;
            if (tr != null)
            {
                IReadOnlyList<SwingTraffic.Car> cars = tr.Cars;
                int n = cars.Count;
                int visited = 0;
                // Up to 24 cars per frame. Cars with a truck are left to the van sweep, jets and
                // boats have no plan, and inactive or not yet built cars are skipped but still
                // count as visited.
                while (visited < Mathf.Min(n, 24) && !Spent)
                {
                    _sweep = (_sweep + 1) % n;
                    SwingTraffic.Car c = cars[_sweep];
                    visited++;
                    if (c == null || c.root == null || c.truck != null || c.jet != null || c.boat != null
                        || !c.root.gameObject.activeInHierarchy || !SwingFidelityCar.Built(c)) continue;
                    _segWhat = null;
                    Sweep(c.root, eye, c, null);
                    Seg(_segWhat ?? "a car's distance");
                }
            }
            int nv = _vans.Count;
            int visitedv = 0;
            // Up to eight vans per frame, round-robin as with shells.
            while (visitedv < Mathf.Min(nv, 8) && !Spent)
            {
                _sweepVan = (_sweepVan + 1) % nv;
                SwingVan v = _vans[_sweepVan];
                visitedv++;
                if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy) continue;
                _segWhat = null;
                Sweep(v.root, eye, null, v);
                Seg(_segWhat ?? "a truck's distance");
            }

            StepOthers(eye);

            // A fire plan proceeds only after its bake ends. Each gets the smaller of the build
            // budget and the frame time left; the first to finish is removed and the step ends, so
            // at most one completes per frame, and an unfinished one stops the loop to resume next
            // frame.
            for (int i = 0; i < _firePlans.Count;)
            {
                Plan p = _firePlans[i];
                if (p.Ready) { _firePlans.RemoveAt(i); continue; }
                float ms = Mathf.Min(_budget, FrameMs - (float)((System.Diagnostics.Stopwatch.GetTimestamp() - _t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));
                if (ms <= 0f) break;
                if (!p.baked && !p.bakeFailed) { i++; continue; }
                if (!BuildSome(p, ms)) break;
                _firePlans.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Chooses and applies the detail level for one vehicle. An opened Body is kept; if a crash
        /// opened it, its pieces hide beyond FarMetres + 4 and show again inside FarMetres − 4, so
        /// with 60 m they hide at 64 and return at 56. Other levels also hold: Near lasts to
        /// NearMetres + 3 (28 m) and Far or Near to FarMetres + 4 (64 m). With the level unchanged
        /// only the cabin variant is rechecked.
        /// </summary>
        private void Sweep(Transform root, Vector3 eye, SwingTraffic.Car car, SwingVan van)
        {
            float d = Vector3.Distance(eye, root.position);
            Body b;
            _bodies.TryGetValue(root, out b);
            Detail have = b == null ? Detail.None : b.detail;
            if (have == Detail.Open)
            {
                if (b.byCrash && b.pieces != null)
                {
                    bool far = d > FarMetres + (b.farOff ? -4f : 4f);
                    if (far != b.farOff)
                    {
                        b.farOff = far;
                        foreach (GameObject g in b.pieces)
                        {
                            if (g == null) continue;
                            Renderer r = g.GetComponent<Renderer>();
                            if (r != null) r.enabled = !far;
                        }
                    }
                }
                return;
            }
            Detail want = !On ? Detail.None
                : d < NearMetres + (have == Detail.Near ? 3f : 0f) ? Detail.Near
                : d < FarMetres + (have >= Detail.Far ? 4f : 0f) ? Detail.Far
                : Detail.None;
            if (want == have)
            {
                if (b != null && !Spent)
                {
                    _segWhat = "its sealed cabin's variant (" + b.plan.key + ")";
                    Cockpit(b);
                }
                return;
            }
            if (Spent) return;
            if (want == Detail.Near) _anyNear = true;
            // A Body is created only when something will be drawn, and its plan must be Ready
            // first; building draws on the shared budget, and a plan still not Ready leaves the
            // vehicle as it is until a later frame.
            if (want != Detail.None)
            {
                if (b == null)
                    b = car != null ? Of(car) : van != null ? Of(van) : OfOther(root);
                if (b == null) return;
                if (!b.plan.Ready)
                {
                    if (_budget <= 0f) return;
                    float t0 = Time.realtimeSinceStartup;
                    _segWhat = "building " + b.plan.key;
                    BuildSome(b.plan, _budget);
                    _budget -= (Time.realtimeSinceStartup - t0) * 1000f;
                    if (!b.plan.Ready) return;
                }
            }
            if (b != null)
            {
                _segWhat = "dressing " + b.plan.key + " to " + want;
                Dress(b, want);
            }
        }

        /// <summary>
        /// Finds the traffic car with this root, falling back to registered shells.
        /// </summary>
        private static SwingTraffic.Car CarOf(Transform root)
        {
            SwingTraffic t = SwingTraffic.Instance;
            if (t == null || root == null) return null;
            IReadOnlyList<SwingTraffic.Car> cars = t.Cars;
            for (int i = 0; i < cars.Count; i++)
                if (cars[i] != null && cars[i].root == root) return cars[i];
            return ShellOf(root);
        }

        /// <summary>
        /// Adds a part to a plan and returns it. Positions and meshes scale by stretch / U per
        /// axis, but a rigid part scales evenly by the smaller of the x and z factors so its shape
        /// is kept. With U 6.76 and stretch (6.76, 6.76, 13.52), a pivot of (0.5, 0, 1) lands at
        /// (0.5, 0, 2); a non-rigid mesh doubles in z, a rigid one stays at scale 1. Side is −1 or
        /// 1 beyond 0.3 on x, else 0.
        /// </summary>
        public static PartDef Add(Plan plan, string name, Kind kind, Sys sys, Stuff stuff, Section section,
            float kg, Vector3 pivot, Vector3 size, Vector3 stretch, bool rigid,
            Action<AnatomyMesh> build, Action<AnatomyMesh> far = null)
        {
            Vector3 s = stretch / U;
            float unit = Mathf.Min(stretch.x, stretch.z) / U;
            Vector3 keep = rigid ? new Vector3(unit, unit, unit) : s;
            // The build frame moves the pivot to the origin before scaling, so a mesh point at the
            // pivot sits at the part's own origin and the piece is then placed at pos.
            PartDef d = new PartDef
            {
                name = name, kind = kind, sys = sys, stuff = stuff, section = section, kg = kg,
                side = pivot.x < -0.3f ? -1 : pivot.x > 0.3f ? 1 : 0,
                pos = Vector3.Scale(pivot, s),
                build = build, buildFar = far,
                frame = Matrix4x4.Scale(keep) * Matrix4x4.Translate(-pivot),
            };
            // The box is centred at pos raised by rootLift, with the size scaled like the mesh.
            d.bounds = new Bounds(d.pos + plan.rootLift, Vector3.Scale(size, keep));
            plan.parts.Add(d);
            return d;
        }

        /// <summary>
        /// One part of a plan: what it is, what it is made of, where it sits in root space, its box
        /// for ray and blast queries, and its near and far meshes once built.
        /// </summary>
        public sealed class PartDef
        {
            public string name;
            public Kind kind;
            public Sys sys;
            public Stuff stuff;
            public Section section;
            public float kg;
            public int side;

            public Vector3 pos;
            public Quaternion rot = Quaternion.identity;
            public Bounds bounds;

            /// <summary>
            /// Cabin parts make up the sealed Near and Far meshes; controls parts are left out of
            /// those meshes while the cockpit object is shown.
            /// </summary>
            public bool cabin;
            public bool controls;
            /// <summary>
            /// Names of the vehicle's own renderers hidden while this part is drawn.
            /// </summary>
            public string[] hides;
            /// <summary>
            /// Position in the plan's list, set by Plan.Index; a Body's hurt, broken and pieces
            /// arrays use it.
            /// </summary>
            public int index;
            /// <summary>
            /// Name of a hinge transform; parts with one are drawn under that hinge and handled as
            /// door parts. Empty means none.
            /// </summary>
            public string mount = "";
            public Mesh mesh;
            public Mesh far;
            internal Action<AnatomyMesh> build;
            internal Action<AnatomyMesh> buildFar;
            internal Matrix4x4 frame;
            /// <summary>
            /// Incoming force is divided by this, at least 1, before it is added to hurt.
            /// </summary>
            public float stands = 20f;
            public override string ToString() { return name; }
        }

        /// <summary>
        /// A vehicle key's part list, shared by every vehicle with that key, plus the meshes and
        /// background bake state built from it.
        /// </summary>
        public sealed class Plan
        {
            public string key;
            public Family family;

            public readonly List<PartDef> parts = new List<PartDef>(128);
            public Vector3 rootLift;
            public string visualPath = "";
            public string cockpitPath = "";
            public string hideUnder = "";
            public string[] hingeNames = Array.Empty<string>();

            public Mesh cabinNear;
            public Mesh cabinFar;
            public Mesh controls;
            /// <summary>
            /// Sealed cabin meshes and their baked data, indexed lod × 4 + doors × 2 + controls.
            /// </summary>
            internal readonly Mesh[] sealedMesh = new Mesh[8];
            internal readonly AnatomyMesh.Baked[] sealedB = new AnatomyMesh.Baked[8];
            /// <summary>
            /// Next part BuildSome will make meshes for.
            /// </summary>
            internal int next;
            internal Task bake;
            internal volatile bool baked;
            internal volatile bool bakeFailed;
            internal AnatomyMesh.Baked[] nearB, farB;
            private readonly Dictionary<string, PartDef> _byName = new Dictionary<string, PartDef>();
            /// <summary>
            /// Ready once every part has been visited and the near sealed cabin exists.
            /// </summary>
            public bool Ready { get { return next >= parts.Count && cabinNear != null; } }
            public PartDef Find(string name) { PartDef p; _byName.TryGetValue(name, out p); return p; }
            /// <summary>
            /// Numbers parts by list position and indexes them by name; with duplicate names Find
            /// returns the later part.
            /// </summary>
            internal void Index()
            {
                _byName.Clear();
                for (int i = 0; i < parts.Count; i++)
                {
                    parts[i].index = i;
                    _byName[parts[i].name] = parts[i];
                }
            }
        }

        /// <summary>
        /// Per-vehicle state: links to the vehicle and its visual hierarchy, the drawn level and
        /// renderers, damage per part indexed like the plan's parts, and crash, shove and deform
        /// state.
        /// </summary>
        public sealed class Body
        {
            public SwingTraffic.Car car;
            public SwingVan van;
            public Transform root;
            public Transform visual;
            public Transform anat;
            public Plan plan;

            public Detail detail;
            /// <summary>
            /// hurt accumulates damage per part; broken becomes true once hurt reaches 1 or Break
            /// is called, and only a new Body clears it.
            /// </summary>
            public float[] hurt;
            public bool[] broken;
            public GameObject[] pieces;
            public MeshRenderer cabinR;
            public MeshRenderer controlsR;
            public MeshRenderer openControls;
            public readonly List<MeshRenderer> doorR = new List<MeshRenderer>(4);
            public readonly List<Renderer> hiddenCabin = new List<Renderer>(32);
            public readonly List<Renderer> hiddenDoors = new List<Renderer>(48);
            public Transform cockpit;
            public readonly Dictionary<string, Transform> hinges = new Dictionary<string, Transform>(4);
            internal int sealedKey = -1;

            public bool live;
            public float shove;
            public bool engineTorn;
            public bool bentDirty;
            public float bentAt;
            public bool byCrash;
            public bool farOff;

            public readonly List<Mark> marks = new List<Mark>(16);
        }
        /// <summary>
        /// Tags a drawn or marked renderer with its part and Body so PartOf can resolve hits on it.
        /// </summary>
        public sealed class Piece : MonoBehaviour { public PartDef def; public Body body; }
        private sealed class Bent { public Mesh mesh; public Vector3[] rest; public Vector3 restPos; }
        /// <summary>
        /// Lives on a bent piece and frees its mesh copy and _bent entry when the piece is
        /// destroyed.
        /// </summary>
        private sealed class OwnBent : MonoBehaviour
        {
            public Mesh mesh;
            private void OnDestroy()
            {
                if (mesh != null) Destroy(mesh);
                SwingAnatomy._bent.Remove(gameObject);
            }
        }
        /// <summary>
        /// The order matters: Sweep compares levels with &gt;=.
        /// </summary>
        public enum Detail : byte { None, Far, Near, Open }
        public enum Family : byte { Car, Truck, Heli, Jet, Boat, Other }
        /// <summary>
        /// enter and exit are distances along the ray from its start, in world units.
        /// </summary>
        public struct Hit { public PartDef part; public float enter, exit; }
        public enum Kind : byte
        {
            Seat, Bench, Dash, Wheel, Column, Pedals, Console, DoorPanel, Carpet, Lining,
            Partition, Seatbelt, Pillar, RoofBow, Rail, Crumple, Sill, Crossmember,
            Firewall, Bulkhead, Floor, Apron, BumperBeam, Tunnel,
            Engine, Head, Sump, Gearbox, Radiator, Fan, Battery, Intake, Manifold,
            Exhaust, Catalyst, Silencer, Belt,
            Axle, Differential, Spring, Damper, Arm, Rack, Driveshaft, Brake, Hub,
            FuelTank, FillerNeck, FuelLine,
            BootFloor, SpareWheel,
            Loom, Hose, Reservoir, Booster, Fusebox,
            CargoFloor, CargoWall, Shelf, Lamp, Other,
            AntiRollF, Block, BoomFrame, Boot, BoxFrame, Bumper, CabFrame, Compressor, Controls, Coolant, Cross, Deck, Diff, DriveUnit, Electronics, Fuse, HeliFrame, HeliHull, Hood, Hull, HullFrame, Keel, Longeron, Pipe, Prop, RadSupport, Roof, Shell, Storage, Tank, TankBed, Wire
        }
        /// <summary>
        /// Part index, point and outward normal, in the part's mesh space.
        /// </summary>
        public struct Mark { public int part; public Vector3 at, n; }
        public enum Section : byte
        {
            Metal, Foam, Block, Head, Radiator, Battery, Fuel, Panel, Dash, Tyre,
            Plastic, Rubber, Glass, Carpet, Loom, Exhaust, Oil, Coolant, Copper, Wood, Cargo,
            Alloy, Water, Honeycomb,
            Band, Body, Brake, Brakes, Cabinet, Cave, Cell, Cockpit, Console, Fan, Frame, Fuse, Heli, Hoses, Intake, LightEngine, Lights, Lug, Mechanism, Prop, Reservoirs, Skin, Soft, Solid, Steering, Structure, Trim, Wiring
        }
        public enum Stuff : byte { Steel, Alloy, Iron, Plastic, Fabric, Foam, Rubber, Glass, Copper, Fluid, Wood, Cast, Frunk, Mat, Rads, Trans, Wire }
        public enum Sys : byte { Cabin, Structure, Engine, Running, Fuel, Boot, Cargo, Electrical, Body, Brakes, Cooling, Drivetrain, Exhaust, Interior, Pneumatics, Power }
    }
}
