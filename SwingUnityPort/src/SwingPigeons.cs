/*
 * Keeps a few street pigeon flocks around the player. While there is room, Update spawns a flock
 * of 6 to 10 birds at a random ground spot 25 to 70 away every 4 seconds. Each bird walks about
 * its home, flies off when the player comes within ScareNear, and is retired beyond RetireAt. Hits
 * come in through the SwingAnimals.IFlock members and turn a bird into a carcass on the Fallen
 * pile or a cheap spray; LateUpdate lets a knocked carcass get up again as a live bird. The public
 * static helpers (aim cast, roof lookup, ellipsoid meshes, Fallen) serve the other flocks too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Street pigeons: small flocks that peck on the pavement around the player, burst up
    /// when he comes close or a shot lands near them, and settle again further on. Also the
    /// bird helpers the other flocks share: the view cast, the roof box under a point, the
    /// lofted ellipsoid meshes and the pile of fallen birds.
    /// </summary>
    public sealed class SwingPigeons : MonoBehaviour, SwingAnimals.IFlock
    {
        /// <summary>
        /// Positions here are multiplied by U before SwingCityBoxes is asked, and heights it
        /// returns are divided by U.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Spawning is tried only while at most Most - 6 birds exist.
        /// </summary>
        private const int Most = 24;
        private const float SpawnNear = 25f, SpawnFar = 70f, RetireAt = 120f, ScareNear = 3.5f;

        /// <summary>
        /// Lets the static Disturb reach the live instance; cleared in OnDestroy.
        /// </summary>
        private static SwingPigeons _it;
        /// <summary>
        /// Shared by every pigeon carcass and built on the first hit.
        /// </summary>
        private static SwingBodyPlan _plan;
        private static readonly Color Grey = new Color(0.47f, 0.49f, 0.55f);

        /// <summary>
        /// taken marks a bird that is being turned into a carcass; Update skips it, and Disturb and
        /// Live ignore it.
        /// </summary>
        private sealed class Bird
        {
            public GameObject go;
            public Transform body, head;
            public Vector3 pos, vel, home, to;
            public float yaw, next, climbUntil;
            public bool flying, taken;
        }

        private readonly List<Bird> _birds = new List<Bird>(Most);
        /// <summary>
        /// The carcass pile, capped at 8 bodies.
        /// </summary>
        private readonly Fallen _fallen = new Fallen(8);
        private Mesh _bodyMesh, _headMesh;
        private Material _mat;
        private SwingPlayerMotor _motor;
        private float _nextSpawn;

        private void Awake() { _it = this; }
        /// <summary>
        /// Registered with SwingAnimals only while enabled, so hits are routed to Take just during
        /// that time.
        /// </summary>
        private void OnEnable() { SwingAnimals.Flock(this); }
        private void OnDisable() { SwingAnimals.Unflock(this); }

        /// <summary>
        /// Clearing the pile disposes the carcass bodies and destroys their objects; the live
        /// birds' objects are destroyed too.
        /// </summary>
        private void OnDestroy()
        {
            if (_it == this) _it = null;
            _fallen.Clear();
            for (int i = 0; i < _birds.Count; i++) if (_birds[i].go) Destroy(_birds[i].go);
            _birds.Clear();
        }

        // ------------------------------------------------------------------ the flock

        private void Update()
        {
            // The player motor is looked up lazily, and nothing moves or spawns until one exists.
            if (_motor == null) { _motor = FindFirstObjectByType<SwingPlayerMotor>(); if (_motor == null) return; }
            Vector3 me = _motor.transform.position;
            float dt = Time.deltaTime;
            // The loop runs backwards, so RemoveAt does not skip the next bird.
            for (int i = _birds.Count - 1; i >= 0; i--)
            {
                Bird b = _birds[i];
                if (b.taken) continue;
                // Distances are measured flat, ignoring height, so a bird on the street below a
                // rooftop player still counts as near.
                if (Flat(b.pos - me).magnitude > RetireAt) { Release(b); _birds.RemoveAt(i); continue; }
                if (!b.flying && Flat(b.pos - me).magnitude < ScareNear) Flush(b, me);
                if (b.flying) Fly(b, dt); else Peck(b, dt);
                // Pitch follows the climb rate. Example: vel.y = 3 gives -18 degrees about x,
                // tilting the nose up; the pitch is clamped to 30 either way and is zero on the
                // ground.
                b.go.transform.SetPositionAndRotation(b.pos, Quaternion.Euler(b.flying ? -Mathf.Clamp(b.vel.y * 6f, -30f, 30f) : 0f, b.yaw, 0f));
            }
            // _nextSpawn is set before Spawn runs, so a rejected spot waits 4 seconds for the next
            // try.
            if (Time.time >= _nextSpawn && _birds.Count <= Most - 6)
            {
                _nextSpawn = Time.time + 4f;
                Spawn(me);
            }
        }

        private void LateUpdate()
        {
            // A knocked pigeon that stayed down for 6 s gets up and flies off; a dead one stays.
            for (int i = _fallen.Count - 1; i >= 0; i--)
            {
                Fallen.Body f = _fallen[i];
                // Only a body that exists, is alive, has not gone, is still knocked, has lain down
                // for over 6 s and is not sedated is brought back.
                if (f.body == null || f.body.Dead || f.body.Gone || !f.body.Knocked || Time.time - f.made <= 6f || SwingSedation.Asleep(f.body)) continue;
                Vector3 at = f.body.RootNow;
                // The carcass is dropped (disposed and destroyed) before the bird that replaces it
                // is made at the same root and facing.
                _fallen.Drop(f);
                Bird b = Make(at, f.body.FacingNow);
                _birds.Add(b);
                // It flies off from a point one unit behind it in world z, so it heads roughly
                // along world forward, spread by Flush.
                Flush(b, at - Vector3.forward);
            }
        }

        private void Spawn(Vector3 me)
        {
            // A uniform random angle and a distance between SpawnNear and SpawnFar.
            float a = UnityEngine.Random.value * Mathf.PI * 2f, d = UnityEngine.Random.Range(SpawnNear, SpawnFar);
            Vector3 c = me + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
            // Spots inside a building footprint are rejected.
            if (SwingCityBoxes.FootprintAt(c.x * U, c.z * U, 0f)) return;
            c.y = Ground(c);
            // Also rejected when the street there is more than 30 above or below the player, as
            // when he stands on a roof.
            if (Mathf.Abs(c.y - me.y) > 30f) return;
            int n = UnityEngine.Random.Range(6, 11);
            for (int i = 0; i < n; i++)
            {
                // Each bird lands within 2.5 of the centre, and all of them share it as home.
                Vector2 r = UnityEngine.Random.insideUnitCircle * 2.5f;
                Vector3 p = new Vector3(c.x + r.x, 0f, c.z + r.y);
                p.y = Ground(p);
                Bird b = Make(p, UnityEngine.Random.Range(0f, 360f));
                b.home = c;
                _birds.Add(b);
            }
        }

        private Bird Make(Vector3 at, float yaw)
        {
            // The material and both meshes are made once, on the first bird, and shared by all
            // birds and carcasses.
            if (_mat == null)
            {
                Shader sh = Shader.Find("Swing/VertexColorLit");
                // Falls back to the Standard shader when the custom one is not found.
                _mat = new Material(sh != null ? sh : Shader.Find("Standard")) { name = "Pigeon", enableInstancing = true };
                _bodyMesh = BodyMesh();
                _headMesh = HeadMesh();
            }
            // A random first wait, so a new flock does not step all at once.
            Bird b = new Bird { pos = at, home = at, yaw = yaw, next = Time.time + UnityEngine.Random.Range(0.3f, 2f) };
            b.go = new GameObject("Pigeon");
            b.go.transform.SetParent(transform, false);
            b.body = Part(b.go.transform, "Body", _bodyMesh, new Vector3(0f, 0.1f, 0f));
            // The same local offset Peck uses as the base of its walking bob.
            b.head = Part(b.go.transform, "Head", _headMesh, new Vector3(0f, 0.17f, 0.11f));
            // A uniform size between 0.9 and 1.1.
            float s = UnityEngine.Random.Range(0.9f, 1.1f);
            b.go.transform.localScale = new Vector3(s, s, s);
            return b;
        }

        private Transform Part(Transform root, string name, Mesh m, Vector3 local)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root, false);
            g.transform.localPosition = local;
            g.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return g.transform;
        }

        private static void Release(Bird b) { if (b.go) Destroy(b.go); }

        /// <summary>Walking about the spot, a short step now and then, the head bobbing.</summary>
        private static void Peck(Bird b, float dt)
        {
            // Every 1.5 to 4 seconds it picks a new target within 2 of home, keeping its current
            // height.
            if (Time.time >= b.next)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * 2f;
                b.to = new Vector3(b.home.x + r.x, b.pos.y, b.home.z + r.y);
                b.next = Time.time + UnityEngine.Random.Range(1.5f, 4f);
            }
            Vector3 go = Flat(b.to - b.pos);
            if (go.magnitude > 0.05f)
            {
                b.yaw = Mathf.MoveTowardsAngle(b.yaw, Mathf.Atan2(go.x, go.z) * Mathf.Rad2Deg, 360f * dt);
                // Walks at most 0.45 per second and never past the target; under 0.05 away counts
                // as arrived, and the head then bobs in place.
                b.pos += go.normalized * Mathf.Min(go.magnitude, 0.45f * dt);
                // While walking the head moves forward and back 0.02 at a fast rate.
                b.head.localPosition = new Vector3(0f, 0.17f, 0.11f + 0.02f * Mathf.Sin(Time.time * 14f));
            }
            else b.head.localPosition = new Vector3(0f, 0.14f + 0.03f * Mathf.Abs(Mathf.Sin(Time.time * 3f + b.home.x)), 0.13f);
        }

        /// <summary>Up and away: climbing first, then steering down onto the landing spot.</summary>
        private static void Fly(Bird b, float dt)
        {
            // While the climb lasts the wanted direction rises at least 6, so the bird goes up
            // even if the landing spot is below it.
            Vector3 want = b.to - b.pos;
            if (Time.time < b.climbUntil) want.y = Mathf.Max(want.y, 6f);
            // The target speed is 7, and velocity changes toward it by at most 10 per second each
            // second, so turns are smooth.
            Vector3 v = want.normalized * 7f;
            b.vel = Vector3.MoveTowards(b.vel, v, 10f * dt);
            b.pos += b.vel * dt;
            Vector3 flat = Flat(b.vel);
            if (flat.sqrMagnitude > 0.01f) b.yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            // It may land only after the climb time; within 0.6 of the spot it snaps there, stops,
            // and that spot becomes its home.
            if (Time.time >= b.climbUntil && (b.to - b.pos).magnitude < 0.6f)
            {
                b.pos = b.to; b.vel = Vector3.zero; b.flying = false; b.home = b.to;
                b.next = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            }
        }

        private static void Flush(Bird b, Vector3 from)
        {
            // Directly above or below the source there is no flat direction, so it falls back to
            // world forward.
            Vector3 away = Flat(b.pos - from);
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // A random turn of up to 35 degrees either way, so the flock scatters rather than
            // flying in a line.
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * away;
            // The landing spot is 20 to 35 away, on the street surface there.
            Vector3 to = b.pos + away * UnityEngine.Random.Range(20f, 35f);
            to.y = Ground(to);
            b.to = to;
            // Starts with an upward kick of 4 and 3 outward.
            b.vel = away * 3f + Vector3.up * 4f;
            b.flying = true;
            b.climbUntil = Time.time + UnityEngine.Random.Range(1.2f, 2.5f);
        }

        private static float Ground(Vector3 p) => SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>A shot, a crash or a breaking window at a point: every pigeon on the
        /// ground within radius takes off away from it.</summary>
        public static void Disturb(Vector3 at, float radius)
        {
            // Does nothing when no pigeon component is alive.
            if (_it == null) return;
            for (int i = 0; i < _it._birds.Count; i++)
            {
                Bird b = _it._birds[i];
                // Only birds on the ground are flushed; a bird already flying keeps its course.
                if (!b.taken && !b.flying && (b.pos - at).sqrMagnitude < radius * radius) Flush(b, at);
            }
        }

        // ------------------------------------------------------------------ IFlock

        public int Count => _birds.Count;
        /// <summary>
        /// Casting to uint turns a negative index into a huge one, so a single compare checks both
        /// ends.
        /// </summary>
        public bool Live(int i) => (uint)i < (uint)_birds.Count && !_birds[i].taken;
        /// <summary>
        /// Raised 0.1 to sit at the body rather than at the feet.
        /// </summary>
        public Vector3 At(int i) => _birds[i].pos + Vector3.up * 0.1f;
        /// <summary>
        /// A flying bird has a larger hit radius than one on the ground.
        /// </summary>
        public float Radius(int i) => _birds[i].flying ? 0.3f : 0.14f;

        /// <summary>A hit: the bird goes to the fallen pile as a body, or a cheap stand-in when
        /// there is no room; the rest of its flock bursts up.</summary>
        public void Take(int i, SwingAnimals.Hit h)
        {
            if (!Live(i)) return;
            Bird b = _birds[i];
            // taken is set before Disturb, so the hit bird is not flushed with the rest of its
            // flock.
            b.taken = true;
            Disturb(b.pos, 10f);
            if (_plan == null) _plan = SwingBodyPlan.Bird("pigeon", 0.32f, 0.64f, 0.35f, 1);
            // An obliterating hit, or a pile with no room near this point, leaves only a spray and
            // feathers, and the bird is removed at once.
            if (h.kind == SwingAnimals.HitKind.Gone || !_fallen.Room(b.pos))
            {
                Fallen.Cheap(b.pos, h, _plan, Grey);
                Lose(b);
                return;
            }
            // The carcass copies the live pieces' current pose; the live bird is hidden, not
            // destroyed, until the hit is accepted.
            Fallen.Body f = Carcass(b);
            b.go.SetActive(false);
            // If the carcass does not take the hit, it is dropped and the bird is unhidden and can
            // be hit again.
            if (!Fallen.Forward(f.body, h, b.flying ? b.vel : Vector3.zero))
            {
                _fallen.Drop(f); b.taken = false; b.go.SetActive(true);
                return;
            }
            _fallen.Add(f);
            Lose(b);
        }

        /// <summary>
        /// Removed by reference, because the index passed to Take may no longer match after the
        /// list changed.
        /// </summary>
        private void Lose(Bird b) { _birds.Remove(b); Release(b); }

        private Fallen.Body Carcass(Bird b)
        {
            // The host is created without a parent, so it stays when the flock object is
            // destroyed.
            GameObject host = new GameObject("Pigeon (dead)");
            Transform ground = host.transform;
            ground.position = b.go.transform.position;
            Transform body = Fallen.Piece(ground, "Body", _bodyMesh, _mat, b.body, false);
            Transform head = Fallen.Piece(ground, "Head", _headMesh, _mat, b.head, false);
            SwingGoreBody gore = new SwingGoreBody(_plan, ground, "a pigeon", -1f) { coat = Grey };
            // Each time it is read, fills the plan's node slots from where the carcass pieces are
            // now. Each wing uses three slots, starting at WingL or WingR.
            gore.ReadNodes = delegate (Vector3[] n)
            {
                n[SwingBodyPlan.Bd.Body] = body.TransformPoint(new Vector3(0f, 0f, -0.03f));
                n[SwingBodyPlan.Bd.Breast] = body.TransformPoint(new Vector3(0f, -0.01f, 0.07f));
                n[SwingBodyPlan.Bd.Neck] = head.TransformPoint(new Vector3(0f, -0.03f, -0.02f));
                n[SwingBodyPlan.Bd.Head] = head.position;
                n[SwingBodyPlan.Bd.Tail] = body.TransformPoint(new Vector3(0f, 0.01f, -0.17f));
                for (int s = 0; s < 2; s++)
                {
                    float x = s == 0 ? -1f : 1f;
                    int w = s == 0 ? SwingBodyPlan.Bd.WingL : SwingBodyPlan.Bd.WingR;
                    n[w] = body.TransformPoint(new Vector3(0.05f * x, 0.03f, 0.04f));
                    n[w + 1] = body.TransformPoint(new Vector3(0.08f * x, 0.03f, -0.03f));
                    n[w + 2] = body.TransformPoint(new Vector3(0.09f * x, 0.02f, -0.14f));
                    n[s == 0 ? SwingBodyPlan.Bd.FootL : SwingBodyPlan.Bd.FootR] = body.TransformPoint(new Vector3(0.02f * x, -0.08f, 0.01f));
                }
            };
            gore.Drive(body, SwingBodyPlan.Bd.Body, SwingBodyPlan.Bd.Breast, true);
            gore.Drive(head, SwingBodyPlan.Bd.Neck, SwingBodyPlan.Bd.Head, false);
            // Null when the carcass starts over no water.
            gore.WaterAt = Fallen.WaterFor(ground.position);
            Fallen.Body back = new Fallen.Body { go = host, body = gore, made = Time.time, kind = 0 };
            // When the body goes by itself, it is taken off the pile through Gone, which does not
            // dispose it again.
            gore.OnGone = delegate { _fallen.Gone(back); };
            SwingReplay.Adopt(host);
            return back;
        }

        private static Mesh BodyMesh()
        {
            // 14 segments around and 10 rings give 15 * 11 = 165 vertices, within the lists'
            // starting capacity.
            List<Vector3> v = new List<Vector3>(300); List<Color> c = new List<Color>(300); List<int> t = new List<int>(1600);
            Color tail = new Color(0.3f, 0.31f, 0.36f);
            // The colour darkens from grey to the tail shade between z -0.04 and -0.13. Behind the
            // centre the shape narrows in x, down to half at the tail tip (z -0.13).
            Ellipsoid(v, c, t, Vector3.zero, new Vector3(0.06f, 0.06f, 0.13f), 14, 10,
                (p, n) => Color.Lerp(Grey, tail, Mathf.InverseLerp(-0.04f, -0.13f, p.z)),
                p => new Vector3(p.x * (p.z < 0f ? Mathf.Lerp(1f, 0.5f, -p.z / 0.13f) : 1f), p.y, p.z));
            return Finish("PigeonBody", v, c, t);
        }

        private static Mesh HeadMesh()
        {
            List<Vector3> v = new List<Vector3>(200); List<Color> c = new List<Color>(200); List<int> t = new List<int>(1000);
            Color neck = new Color(0.28f, 0.42f, 0.36f), bill = new Color(0.2f, 0.18f, 0.17f);
            // The underside near the back of the head (normal pointing down, z below 0.01) gets
            // the neck colour; a small dark ellipsoid ahead of it forms the bill.
            Ellipsoid(v, c, t, Vector3.zero, new Vector3(0.03f, 0.035f, 0.038f), 10, 8,
                (p, n) => n.y < -0.3f && p.z < 0.01f ? neck : new Color(0.4f, 0.42f, 0.48f), null);
            Ellipsoid(v, c, t, new Vector3(0f, -0.004f, 0.042f), new Vector3(0.006f, 0.005f, 0.014f), 6, 4, (p, n) => bill, null);
            return Finish("PigeonHead", v, c, t);
        }

        // ------------------------------------------------------------------ shared helpers

        /// <summary>The first solid thing along the view within range, triggers ignored.</summary>
        public static bool AimHit(Vector3 eye, Vector3 fwd, float range, out Vector3 hit)
        {
            // Trigger colliders are ignored. On a miss, hit is set to Vector3.zero.
            bool h = Physics.Raycast(eye, fwd, out RaycastHit rh, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            hit = h ? rh.point : Vector3.zero;
            return h;
        }

        /// <summary>The city box whose roof a point (metres) lies on, the highest if several,
        /// or -1.</summary>
        public static int BoxAt(Vector3 p)
        {
            // The point is scaled into box units, and NearBoxes fills the list of candidate boxes
            // around it.
            float x = p.x * U, z = p.z * U, y = p.y * U;
            List<int> near = new List<int>(16);
            SwingCityBoxes.NearBoxes(x, z, 0f, near);
            int best = -1;
            for (int i = 0; i < near.Count; i++)
            {
                SwingCityBoxes.Box b = SwingCityBoxes.Boxes[near[i]];
                // The point must lie inside the box's footprint and within 1.5 of its roof, in the
                // point's own units, since 1.5 * U is compared in box units.
                if (x < b.MinX || x > b.MaxX || z < b.MinZ || z > b.MaxZ || Mathf.Abs(y - b.top) > 1.5f * U) continue;
                // When several boxes pass, the one with the highest roof wins.
                if (best < 0 || b.top > SwingCityBoxes.Boxes[best].top) best = near[i];
            }
            return best;
        }

        /// <summary>Adds a lofted ellipsoid (poles on z) to the lists: around segments, rings
        /// from pole to pole. shape bends each point; colour paints it from point and normal.</summary>
        public static void Ellipsoid(List<Vector3> v, List<Color> c, List<int> t, Vector3 centre, Vector3 radii, int around, int rings,
            Func<Vector3, Vector3, Color> colour, Func<Vector3, Vector3> shape)
        {
            // Each ring has around + 1 vertices because the seam vertex is repeated, giving (rings
            // + 1) * (around + 1) vertices in all.
            int first = v.Count, row = around + 1;
            for (int r = 0; r <= rings; r++)
            {
                // th runs from 0 to pi, so the rings go from the +z pole to the -z pole.
                float th = Mathf.PI * r / rings, sr = Mathf.Sin(th), cz = Mathf.Cos(th);
                for (int s = 0; s <= around; s++)
                {
                    float ph = 2f * Mathf.PI * s / around;
                    Vector3 u = new Vector3(sr * Mathf.Cos(ph), sr * Mathf.Sin(ph), cz);
                    Vector3 p = centre + Vector3.Scale(u, radii);
                    if (shape != null) p = shape(p);
                    // The ellipsoid's surface normal is u divided by the radii, then normalised.
                    // It is taken before shape bends the point, so colour sees the unbent normal.
                    Vector3 n = new Vector3(u.x / radii.x, u.y / radii.y, u.z / radii.z).normalized;
                    v.Add(p);
                    c.Add(colour != null ? colour(p, n) : Color.white);
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < around; s++)
                {
                    // Each quad between ring r and r + 1 becomes two triangles, using vertex a,
                    // the one below it (b) and their right neighbours.
                    int a = first + r * row + s, b = a + row;
                    t.Add(a); t.Add(b); t.Add(a + 1);
                    t.Add(a + 1); t.Add(b); t.Add(b + 1);
                }
        }

        /// <summary>The lists as a named mesh with normals and bounds.</summary>
        public static Mesh Finish(string name, List<Vector3> v, List<Color> c, List<int> t)
        {
            Mesh m = new Mesh { name = name };
            // Past 65000 vertices the mesh switches to 32-bit indices, because 16-bit ones cannot
            // address them all.
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            // The normals stored in the mesh come from the triangles; the ones passed to colour
            // are used only for painting.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The birds that came down: a capped pile of carcass bodies, each with the GameObject
        /// that holds its pieces. Shared by the flocks that drop birds.
        /// </summary>
        public sealed class Fallen
        {
            /// <summary>
            /// Bodies lying within this distance of a new point count as near it.
            /// </summary>
            private const float Near = 25f;
            private readonly int _cap;
            private readonly List<Body> _all;

            public sealed class Body
            {
                public SwingGoreBody body;
                public int kind;
                public GameObject go;
                public float made;
            }

            /// <summary>
            /// The cap is at least 1.
            /// </summary>
            public Fallen(int cap) { _cap = Mathf.Max(1, cap); _all = new List<Body>(_cap); }

            public int Count => _all.Count;
            public Body this[int i] => _all[i];

            /// <summary>Room for one more at a point: under half the cap lying near it, and the
            /// oldest far one let go when the pile is full.</summary>
            public bool Room(Vector3 at)
            {
                // Only bodies that exist and have not gone are counted. The oldest is looked for
                // only among those farther than Near.
                int near = 0, oldest = -1;
                for (int i = 0; i < _all.Count; i++)
                {
                    Body b = _all[i];
                    if (b.body == null || b.body.Gone) continue;
                    if ((b.body.RootNow - at).sqrMagnitude < Near * Near) near++;
                    else if (oldest < 0 || b.made < _all[oldest].made) oldest = i;
                }
                // Example with cap 8: (8 + 1) / 2 = 4, so four bodies already near the point mean
                // no room.
                if (near >= (_cap + 1) / 2) return false;
                if (_all.Count < _cap) return true;
                // A full pile with every body near the point has nothing to let go, so there is no
                // room.
                if (oldest < 0) return false;
                Drop(_all[oldest]);
                return true;
            }

            /// <summary>
            /// Null and duplicates are ignored.
            /// </summary>
            public void Add(Body b) { if (b != null && !_all.Contains(b)) _all.Add(b); }

            /// <summary>Taken off the pile and removed from the scene.</summary>
            public void Drop(Body b)
            {
                if (b == null) return;
                _all.Remove(b);
                b.body?.Dispose();
                if (b.go) UnityEngine.Object.Destroy(b.go);
            }

            /// <summary>The body went by itself: off the pile, its pieces removed.</summary>
            public void Gone(Body b)
            {
                if (b == null) return;
                _all.Remove(b);
                if (b.go) UnityEngine.Object.Destroy(b.go);
            }

            /// <summary>
            /// Goes backwards, because Drop removes from the list.
            /// </summary>
            public void Clear() { for (int i = _all.Count - 1; i >= 0; i--) Drop(_all[i]); }

            /// <summary>A carcass piece laid where a live part is, with its mesh and material.</summary>
            public static Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Transform like, bool shadows)
            {
                // Copies the live part's world position, rotation and lossy scale.
                return Piece(parent, name, mesh, mat, like.position, like.rotation, like.lossyScale, shadows);
            }

            public static Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale, bool shadows)
            {
                GameObject g = new GameObject(name);
                Transform t = g.transform;
                t.SetParent(parent, false);
                t.SetPositionAndRotation(pos, rot);
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                // The local scale is divided by the parent's lossy scale so the world scale
                // matches; the 1e-5 floor keeps a zero scale from dividing by zero. Example:
                // parent scale 2 and part scale 1 give local 0.5.
                t.localScale = new Vector3(scale.x / Mathf.Max(1e-5f, ps.x), scale.y / Mathf.Max(1e-5f, ps.y), scale.z / Mathf.Max(1e-5f, ps.z));
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                return t;
            }

            /// <summary>A bird with no body to fall as: a spray and feathers where it was hit.</summary>
            public static void Cheap(Vector3 at, SwingAnimals.Hit h, SwingBodyPlan plan, Color coat)
            {
                // The size grows with the cube root of kg / 80, clamped to 0.15..1.6. Example: 10
                // kg gives 0.125^(1/3) = 0.5.
                float size = Mathf.Clamp(Mathf.Pow(plan.kg / 80f, 1f / 3f), 0.15f, 1.6f);
                // An obliterating hit blows the spot apart with force at least 1; anything else
                // sprays blood and the plan's feathers.
                if (h.kind == SwingAnimals.HitKind.Gone) SwingGore.Blow(at, h.dir * Mathf.Max(1f, h.force), 1.5f, size);
                else SwingGore.Cheap(at, h.dir, size, coat, plan.feathers);
            }

            /// <summary>The hit passed on to the carcass body; false when the body would not take it.</summary>
            public static bool Forward(SwingGoreBody body, SwingAnimals.Hit h, Vector3 lm)
            {
                if (body == null || body.Gone) return false;
                switch (h.kind)
                {
                    case SwingAnimals.HitKind.Round:
                        body.Round(h.at, h.dir, h.force, h.his);
                        // A round that did not kill kills the body anyway, moving it by the bird's
                        // velocity plus the hit direction.
                        if (!body.Dead) body.Die(lm + h.dir, h.his, h.dir);
                        break;
                    case SwingAnimals.HitKind.Burn:
                        body.Burnt(h.his);
                        break;
                    case SwingAnimals.HitKind.Gone:
                        body.Obliterated(h.his);
                        // An obliterating hit returns at once, without adding velocity.
                        return true;
                    default:
                        // Any other kind goes to Struck, and a refusal is passed back as false.
                        if (!body.Struck(h.dir.x, h.dir.z, h.force, h.up, h.lethal, h.at, h.by, h.his)) return false;
                        break;
                }
                // The bird's flight velocity carries into the carcass; a grounded bird passes zero
                // and adds nothing.
                if (lm != Vector3.zero) body.AddVelocity(lm);
                return true;
            }

            /// <summary>The point the hit came from, for the flock to scatter away from: a few
            /// metres back along its flat direction.</summary>
            public static Vector3 From(SwingAnimals.Hit h)
            {
                Vector3 d = new Vector3(h.dir.x, 0f, h.dir.z);
                // Five units back along the flat hit direction, or behind along world forward when
                // the hit has no horizontal direction.
                return h.at - (d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward) * 5f;
            }

            /// <summary>The water a carcass at this point can fall into: surface height and NaN
            /// depth, NaN height where there is none. Null when the point is over no water.</summary>
            public static Func<Vector3, Vector2> WaterFor(Vector3 at)
            {
                // Null when the first point is over no water. The returned function checks again
                // for each point it is given.
                if (!SwingSwim.SurfaceAt(at, out _, out _)) return null;
                return q => SwingSwim.SurfaceAt(q, out float top, out _) ? new Vector2(top, float.NaN) : new Vector2(float.NaN, float.NaN);
            }
        }
    }
}
