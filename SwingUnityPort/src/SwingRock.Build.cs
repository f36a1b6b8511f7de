using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingRock : MonoBehaviour
    {
        // ------------------------------------------------------------- frame ---

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>A rock-local point (u, y, v), to the world.</summary>
        static Vector3 W(Vector3 local) => _o + _rot * local;
        static Vector3 W(float u, float y, float v) => _o + _rot * new Vector3(u, y, v);

        /// <summary>World point to rock-local.</summary>
        static Vector3 Loc(Vector3 world) => _inv * (world - _o);

        /// <summary>True once the island has been built this city.</summary>
        public static bool Built => _root != null && _site.ok;

        /// <summary>A row of the shelf table: a named flat or sloped patch of walkable ground.</summary>
        static Shelf Sh(string name, Ground kind, float u0, float u1, float v0, float v1, float y0, float gu, float gv)
        {
            return new Shelf { name = name, kind = kind, u0 = u0, u1 = u1, v0 = v0, v1 = v1, y0 = y0, gu = gu, gv = gv };
        }

        /// <summary>
        /// Deterministic value noise for outline point i and channel k, in about -1..1. The hash of
        /// i and i+1 is blended 65/35 so neighbouring outline points change smoothly.
        /// </summary>
        static float Noise(int i, int k)
        {
            float f1 = Hash(i, k, 31) * 2f - 1f;
            float f2 = Hash(i + 1, k, 31) * 2f - 1f;
            return f1 * 0.65f + f2 * 0.35f;
        }

        // ------------------------------------------------------------- pieces ---

        static Transform Group(string name, Transform parent)
        {
            var g = new GameObject(name).transform;
            g.SetParent(parent != null ? parent : _root, false);
            return g;
        }

        /// <summary>The merged batch of one material in a batch table, made on first use.</summary>
        static SwingDam.MeshB Batch(Dictionary<Material, SwingDam.MeshB> table, Material m)
        {
            if (!table.TryGetValue(m, out SwingDam.MeshB b))
            {
                b = new SwingDam.MeshB();
                table[m] = b;
            }
            return b;
        }

        /// <summary>An axis-aligned box between two corners, added to a merged batch.</summary>
        static void Cube(SwingDam.MeshB b, Vector3 a, Vector3 c)
        {
            Vector3 lo = Vector3.Min(a, c), hi = Vector3.Max(a, c);
            Vector3 p000 = lo, p100 = V(hi.x, lo.y, lo.z), p010 = V(lo.x, hi.y, lo.z), p110 = V(hi.x, hi.y, lo.z);
            Vector3 p001 = V(lo.x, lo.y, hi.z), p101 = V(hi.x, lo.y, hi.z), p011 = V(lo.x, hi.y, hi.z), p111 = hi;
            b.Quad(p010, p011, p111, p110, Vector3.up);
            b.Quad(p000, p100, p101, p001, Vector3.down);
            b.Quad(p000, p010, p110, p100, Vector3.back);
            b.Quad(p001, p101, p111, p011, Vector3.forward);
            b.Quad(p000, p001, p011, p010, Vector3.left);
            b.Quad(p100, p110, p111, p101, Vector3.right);
        }

        /// <summary>A small box of finish merged into the always-drawn trim of its material.</summary>
        static void Trim(Material m, Vector3 a, Vector3 b) => Cube(Batch(_trim, m), a, b);

        /// <summary>A small box of dressing merged into the dressing batch, hidden from afar.</summary>
        static void Dress(Material m, Vector3 a, Vector3 b) => Cube(Batch(_dressB, m), a, b);

        /// <summary>A box between two corners as its own object; solid ones get a collider.
        /// Shadows follow solid unless given.</summary>
        static Transform B(Transform parent, string name, Material m, Vector3 a, Vector3 b, bool solid, bool? shadows = null)
        {
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            var o = SwingPrimitives.Create(parent != null ? parent : _root, name, PrimitiveType.Cube, m);
            o.localPosition = (lo + hi) * 0.5f;
            o.localScale = hi - lo;
            if (!(shadows ?? solid)) o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // The collider is a unit box: the transform's scale carries the size.
            if (solid) o.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
            _made++;
            return o;
        }

        /// <summary>A walkable plate, filed as a floor when asked.</summary>
        static Transform Deck(string name, Material m, Vector3 a, Vector3 b, bool file)
        {
            var t = B(_root, name, m, a, b, true);
            if (file) File(a, b, true);
            return t;
        }

        /// <summary>A solid block filed as a wall.</summary>
        static Transform Mass(string name, Material m, Vector3 a, Vector3 b)
        {
            var t = B(_root, name, m, a, b, true);
            File(a, b, false);
            return t;
        }

        /// <summary>A built mesh as its own object, with a mesh collider and shadows when asked.</summary>
        static Transform Piece(Transform parent, string name, Material m, Mesh mesh, bool collide, bool shadows)
        {
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(parent != null ? parent : _root, false);
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            var rd = o.GetComponent<MeshRenderer>();
            rd.sharedMaterial = m;
            if (!shadows) rd.shadowCastingMode = ShadowCastingMode.Off;
            if (collide) o.AddComponent<MeshCollider>().sharedMesh = mesh;
            _meshes.Add(mesh);
            _made++;
            return o.transform;
        }

        /// <summary>A cylinder standing on its foot, dia across and height tall.</summary>
        static Transform Cyl(Transform parent, string name, Material m, Vector3 foot, float dia, float height,
            bool solid = false, bool? shadows = null)
        {
            var o = SwingPrimitives.Create(parent != null ? parent : _root, name, PrimitiveType.Cylinder, m);
            // The cylinder primitive is 2 units tall about its centre.
            o.localPosition = foot + Vector3.up * (height * 0.5f);
            o.localScale = new Vector3(dia, height * 0.5f, dia);
            if (!(shadows ?? solid)) o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            if (solid)
            {
                var col = o.gameObject.AddComponent<CapsuleCollider>();
                col.direction = 1; col.radius = 0.5f; col.height = 2f;
            }
            _made++;
            return o;
        }

        /// <summary>A sphere of diameter dia.</summary>
        static Transform Ball(Transform parent, string name, Material m, Vector3 at, float dia)
        {
            var o = SwingPrimitives.Create(parent != null ? parent : _root, name, PrimitiveType.Sphere, m);
            o.localPosition = at;
            o.localScale = Vector3.one * dia;
            o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            _made++;
            return o;
        }

        /// <summary>A square bar of half-width r from a to b, added to a merged batch.</summary>
        static void Strut(SwingDam.MeshB b, Vector3 a, Vector3 c, float r)
        {
            Vector3 axis = c - a;
            if (axis.sqrMagnitude < 1e-8f) return;
            Vector3 d = axis.normalized;
            Vector3 s = Vector3.Cross(d, Vector3.up);
            // An upright bar has no cross with up; right is used for its frame instead.
            if (s.sqrMagnitude < 1e-4f) s = Vector3.Cross(d, Vector3.right);
            s = s.normalized * r;
            Vector3 u = Vector3.Cross(s, d).normalized * r;
            Vector3[] ring = { s + u, -s + u, -s - u, s - u };
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = ring[i], q = ring[(i + 1) % 4];
                b.Quad(a + p, c + p, c + q, a + q, (p + q).normalized);
            }
        }

        // ------------------------------------------------------------- collision ---

        /// <summary>The world box around a rock-local corner pair, turned by the rock's rotation.</summary>
        static Bounds WorldBox(Vector3 a, Vector3 b)
        {
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = W(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            var bx = new Bounds();
            bx.SetMinMax(lo, hi);
            return bx;
        }

        /// <summary>Files a rock-local box with the city's boxes (in source units), as a floor
        /// or as a wall.</summary>
        static void File(Vector3 a, Vector3 b, bool floor)
        {
            Bounds bx = WorldBox(Vector3.Min(a, b), Vector3.Max(a, b));
            if (floor)
            {
                SwingCityBoxes.AddFloor(bx.center.x * U, bx.center.z * U, bx.size.x * U, bx.size.z * U, bx.max.y * U, bx.min.y * U);
                _filedF++;
            }
            else
            {
                // A wall whose foot is near the ground is filed as standing on it.
                float bottom = bx.min.y <= 0.16834319f ? 0f : bx.min.y * U;
                SwingCityBoxes.Add(bx.center.x * U, bx.center.z * U, bx.size.x * U, bx.size.z * U, bx.max.y * U, bottom);
                _filedW++;
            }
        }

        /// <summary>An unseen solid box between two corners that stops walkers and bodies; filed
        /// as a wall when asked.</summary>
        static Transform Stop(string name, Vector3 a, Vector3 b, Transform parent, bool file)
        {
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            var t = new GameObject(name).transform;
            t.SetParent(parent != null ? parent : _root, false);
            t.localPosition = (lo + hi) * 0.5f;
            t.gameObject.AddComponent<BoxCollider>().size = hi - lo;
            if (file) File(lo, hi, false);
            return t;
        }

        // ------------------------------------------------------------- runs ---

        /// <summary>A point of a clad sheet: along its axis at a, at height y, on its plane.</summary>
        static Vector3 APt(float a, float y, CladGrid g) => g.alongU ? V(a, y, g.pl) : V(g.pl, y, a);

        /// <summary>The skin grid coordinate of a clad point, measured from the grid origin.</summary>
        static Vector2 AUv(float a, float y, CladGrid g) => new Vector2(a - g.gridA, y - g.gridY);

        /// <summary>
        /// A straight wall along u (alongU) or along v, from a0 to a1, between the planes w0 and w1,
        /// standing from y0 to y1. Each opening is (from, to, height above y0): the wall is cut
        /// there and a lintel closes it above. Every solid part is filed as a wall.
        /// </summary>
        static void WallRun(string name, Material m, bool alongU, float a0, float a1, float w0, float w1,
            float y0, float y1, params Vector3[] openings)
        {
            Vector3 P(float a, float y, float w) => alongU ? V(a, y, w) : V(w, y, a);
            var cut = new List<float>(2 + openings.Length * 2) { a0, a1 };
            foreach (Vector3 o in openings) { cut.Add(Mathf.Clamp(o.x, a0, a1)); cut.Add(Mathf.Clamp(o.y, a0, a1)); }
            cut.Sort();
            for (int i = 0; i + 1 < cut.Count; i++)
            {
                float ia = cut[i], ib = cut[i + 1];
                if (ib - ia < 0.01f) continue;
                float mid = (ia + ib) * 0.5f, foot = y0;
                foreach (Vector3 o in openings)
                    if (mid > o.x && mid < o.y) foot = Mathf.Max(foot, y0 + o.z);
                // An opening as tall as the wall leaves nothing above it.
                if (y1 - foot < 0.01f) continue;
                Mass(name, m, P(ia, foot, w0), P(ib, y1, w1));
            }
        }

        /// <summary>
        /// A guard rail of height h from a to b: posts about every 1.5, a top and a mid rail, merged
        /// into the trim of its material (steel when none), with an unseen stop behind it.
        /// </summary>
        static void Rail(Vector3 a, Vector3 b, float h, bool file, Material m)
        {
            SwingDam.MeshB posts = Batch(_trim, m != null ? m : _steel);
            Vector3 d = b - a;
            int n = Mathf.Max(1, Mathf.CeilToInt(new Vector2(d.x, d.z).magnitude / 1.5f));
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = a + d * (i / (float)n);
                Cube(posts, p + V(-0.03f, 0f, -0.03f), p + V(0.03f, h, 0.03f));
            }
            Strut(posts, a + Vector3.up * h, b + Vector3.up * h, 0.035f);
            Strut(posts, a + Vector3.up * (h * 0.5f), b + Vector3.up * (h * 0.5f), 0.02f);
            // The stop is a box around the rail line, so a sloped rail is stopped by its whole
            // height band.
            Vector3 o = Mathf.Abs(d.x) > Mathf.Abs(d.z) ? V(0f, 0f, 0.04f) : V(0.04f, 0f, 0f);
            Stop("Rail", Vector3.Min(a, b) - o, Vector3.Max(a, b) + o + Vector3.up * h, null, file);
        }

        /// <summary>
        /// A straight stair along u from (u0, y0) up to (u1, y1), across from w0 to w1, with a
        /// sloping rail on the line v = railW. Each step is a solid box down to the foot.
        /// </summary>
        static void Flight(Transform g, string name, float u0, float u1, float y0, float y1, float w0, float w1, float railW)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(y1 - y0) / 0.19f));
            float du = (u1 - u0) / steps, dy = (y1 - y0) / steps;
            for (int i = 0; i < steps; i++)
            {
                float ua = u0 + du * i, ub = u0 + du * (i + 1);
                B(g, name + " step", _concDark, V(ua, y0, w0), V(ub, y0 + dy * (i + 1), w1), true);
            }
            Rail(V(u0, y0, railW), V(u1, y1, railW), 1.05f, false, null);
        }

        /// <summary>One bar of a barred front: drawn into the batch and kept by the bars object,
        /// in its own space about the pivot.</summary>
        static void BarOf(SwingDam.MeshB batch, SwingBars bars, Vector3 pivot, Vector3 a, Vector3 b)
        {
            Cube(batch, a, b);
            bars.Bar(a - pivot, b - pivot);
        }

        /// <summary>A red warning beacon at a point: a small lens, dark until the alarm; outdoor
        /// ones are the roof and tower beacons.</summary>
        static void AddBeacon(Vector3 at, bool outdoor)
        {
            Transform t = Ball(_moving, "Beacon", _redOff, at, 0.3f);
            Dress(_steelDark, at + V(-0.18f, -0.3f, -0.18f), at + V(0.18f, -0.14f, 0.18f));
            _beacons.Add(new Beacon { lens = t.GetComponent<Renderer>(), at = at, outdoor = outdoor });
        }

        // ------------------------------------------------------------- ground ---

        /// <summary>Distance from a frame point to the island's outline.</summary>
        static float OutlineDist(float u, float v)
        {
            var p = new Vector2(u, v);
            float best = float.MaxValue;
            int n = _outline.Count;
            for (int i = 0; i < n; i++)
                best = Mathf.Min(best, SegDist(p, _outline[i], _outline[(i + 1) % n]));
            return best;
        }

        /// <summary>
        /// The natural hill: from the edge height at the outline (EdgeY on the city side, rising to
        /// SouthEdgeY on the far side) up to HillWall at the outer wall's foot, eased between.
        /// </summary>
        static float Hill(float u, float v)
        {
            float edge = Mathf.Lerp(SouthEdgeY, EdgeY, Mathf.InverseLerp(WS, WN, v));
            float du = Mathf.Max(0f, Mathf.Abs(u) - WX), dv = Mathf.Max(0f, Mathf.Max(v - WN, WS - v));
            float toWall = Mathf.Sqrt(du * du + dv * dv);
            if (toWall <= 0f) return HillWall;
            float toEdge = _outline.Count >= 3 ? OutlineDist(u, v) : 0f;
            float t = toEdge / Mathf.Max(0.01f, toEdge + toWall);
            return Mathf.Lerp(edge, HillWall, Mathf.SmoothStep(0f, 1f, t));
        }

        /// <summary>The island's ground: the hill, roughened a little outside the wall.</summary>
        static float TerrainY(float u, float v)
        {
            float h = Hill(u, v);
            bool outside = Mathf.Abs(u) > WX || v > WN || v < WS;
            return outside ? h + (Hash(u, v, 7) - 0.5f) * 0.3f : h;
        }

        /// <summary>The first shelf under a frame point, and its height there.</summary>
        static bool ShelfAt(float u, float v, out float y)
        {
            for (int i = 0; i < Shelves.Length; i++)
            {
                if (!Shelves[i].Has(u, v)) continue;
                y = Shelves[i].Y(u, v);
                return true;
            }
            y = 0f;
            return false;
        }

        /// <summary>The built ground at a frame point: a shelf where there is one, else the terrain.</summary>
        static float GroundY(float u, float v) => ShelfAt(u, v, out float y) ? y : TerrainY(u, v);

        /// <summary>
        /// The cove's sand floor: a little above the sea at the cove's head, sloping down seaward
        /// along CoveOut, never deeper than CoveDeep under the sea.
        /// </summary>
        static float Cove(float u, float v)
        {
            float o = Vector2.Dot(new Vector2(u, v) - CoveC, CoveOut);
            return Mathf.Clamp(SeaY + 0.25f - o * 0.15f, SeaY - CoveDeep, SeaY + 3f);
        }

        /// <summary>How much an outline point is beach: 1 across the cove's mouth, easing to 0
        /// within three units past its half-width, 0 far off the cove's line.</summary>
        static float BeachW(Vector2 p)
        {
            Vector2 d = p - CoveC;
            if (Mathf.Abs(Vector2.Dot(d, CoveOut)) > CoveDeep * 2f) return 0f;
            float a = Mathf.Abs(Vector2.Dot(d, CoveAlong));
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CoveHalf - 3f, CoveHalf + 3f, a));
        }

        /// <summary>An outline point on the open-sea side, away from the city (which lies along +v).</summary>
        static bool Seaward(Vector2 p) => p.y < 0f;

        /// <summary>A hill face that reads as sand: low and within the cove.</summary>
        static bool OnSand(float u, float v, float y)
        {
            if (y > SeaY + 2.5f) return false;
            Vector2 d = new Vector2(u, v) - CoveC;
            return Mathf.Abs(Vector2.Dot(d, CoveAlong)) < CoveHalf && Vector2.Dot(d, CoveOut) > -CoveDeep;
        }

        /// <summary>
        /// The nearest place to land on the island from a world point: a spot three units inside
        /// the brow, at the ground's height. distance is 0 from on the island.
        /// </summary>
        static bool ShoreNear(Vector3 from, out Vector3 at, out float distance)
        {
            at = default;
            distance = float.MaxValue;
            Site s = SiteNow();
            if (!s.ok || _brow.Count < 3) return false;
            Vector2 me = ToFrame(s, from.x, from.z);
            float best = float.MaxValue;
            Vector2 pick = Vector2.zero;
            for (int i = 0; i < _brow.Count; i++)
            {
                Vector2 p = _brow[i] + InwardAt(i) * 3f;
                float d = (p - me).sqrMagnitude;
                if (d < best) { best = d; pick = p; }
            }
            Vector2 w = FromFrame(s, pick.x, pick.y);
            at = new Vector3(w.x, GroundY(pick.x, pick.y), w.y);
            distance = IsIsland(from.x * U, from.z * U) ? 0f : Mathf.Sqrt(best);
            return true;
        }

        // ------------------------------------------------------------- marks ---

        // The published marks and rounds, in the rock's frame. Their places are read off the
        // layout constants (berth, stair foot, yard, gate, cell rows, wall walk); the yaws are
        // chosen to face where a man there would look.
        static readonly Dictionary<string, Vector3[]> _rounds = new Dictionary<string, Vector3[]>
        {
            { "wall", new[] { new Vector3(-72.8f, WalkY, 62.8f), new Vector3(72.8f, WalkY, 62.8f),
                              new Vector3(72.8f, WalkY, -80.8f), new Vector3(-72.8f, WalkY, -80.8f) } },
            { "yard", new[] { new Vector3(-60f, PY, -10f), new Vector3(60f, PY, -10f),
                              new Vector3(60f, PY, -72f), new Vector3(-60f, PY, -72f) } },
            { "hall", new[] { new Vector3(-18f, 12f, 19f), new Vector3(20f, 12f, 19f) } },
            { "walkway", new[] { new Vector3(-16f, UpY, NF - 1.2f), new Vector3(17f, UpY, NF - 1.2f) } },
            { "landings", new[] { new Vector3(49f, 3f, 90f), new Vector3(51f, 7.5f, 78f), new Vector3(49f, 12f, 66f) } },
        };

        static Dictionary<string, MarkL> Marks()
        {
            if (_marks != null) return _marks;
            _marks = new Dictionary<string, MarkL>
            {
                { "boat", new MarkL(JettyU, SeaY, BerthV + 2f, 90f) },
                { "dock", new MarkL(JettyU, DeckY, 115f, 0f) },
                { "stair", new MarkL(49f, 3f, StairFootV + 1f, 180f) },
                { "gate", new MarkL((GateU0 + GateU1) * 0.5f, 12f, WN - 4f, 0f) },
                { "yard", new MarkL(0f, PY, -40f, 0f) },
                { "wall", new MarkL(0f, WalkY, -80.8f, 180f) },
                { "cliff", new MarkL((PathHeadU0 + PathHeadU1) * 0.5f, PathTopY, PathV0, 180f) },
                { "pickup", new MarkL(0f, SeaY, PickV, 180f) },
            };
            CellLocal(0, true, CN / 2, false, out Vector3 c, out float cy);
            _marks["cell"] = new MarkL(c.x, c.y, c.z, cy);
            return _marks;
        }

        /// <summary>The yaw the rock's frame adds to a frame yaw.</summary>
        static float FrameYaw
        {
            get
            {
                Vector3 f = _rot * Vector3.forward;
                return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }
        }

        /// <summary>A published spot: where it is in the world and which way it faces.</summary>
        public static bool Mark(string name, out Vector3 at, out float yaw)
        {
            at = Vector3.zero;
            yaw = 0f;
            if (!Built || string.IsNullOrEmpty(name) || !Marks().TryGetValue(name, out MarkL m)) return false;
            at = W(m.at);
            yaw = m.yaw + FrameYaw;
            return true;
        }

        /// <summary>A published round, as world points in walking order, added to into.</summary>
        public static bool Patrol(string name, List<Vector3> into)
        {
            if (!Built || string.IsNullOrEmpty(name) || into == null || !_rounds.TryGetValue(name, out Vector3[] pts)) return false;
            foreach (Vector3 p in pts) into.Add(W(p));
            return true;
        }

        /// <summary>
        /// A cell of the block in the rock's frame: tier 0 or 1, the north or south row, cell n of
        /// CN from the west. atBars stands just inside the bars; otherwise the middle of the cell.
        /// Faces out through the bars.
        /// </summary>
        static bool CellLocal(int tier, bool north, int n, bool atBars, out Vector3 at, out float yaw)
        {
            at = Vector3.zero;
            yaw = 0f;
            if (tier < 0 || tier > 1 || n < 0 || n >= CN) return false;
            float u = CU0 + (n + 0.5f) * CW;
            float y = 12f + tier * Tier;
            // The north row lies behind its front at NF (toward the block's north wall), the south
            // row behind SF.
            float back = north ? BV1 - BT : BV0 + BT, front = north ? NF : SF;
            float v = atBars ? front + (north ? 0.5f : -0.5f) : (front + back) * 0.5f;
            at = V(u, y, v);
            yaw = north ? 180f : 0f;
            return true;
        }

        /// <summary>A cell of the block in the world (see CellLocal).</summary>
        public static bool Cell(int tier, bool north, int n, bool atBars, out Vector3 at, out float yaw)
        {
            at = Vector3.zero;
            yaw = 0f;
            if (!Built || !CellLocal(tier, north, n, atBars, out Vector3 l, out float ly)) return false;
            at = W(l);
            yaw = ly + FrameYaw;
            return true;
        }

        /// <summary>A cell's door: just inside its bars, and a metre and a half out through them
        /// on the walkway (see CellLocal).</summary>
        public static bool CellDoor(int tier, bool north, int n, out Vector3 inside, out Vector3 outside)
        {
            inside = outside = Vector3.zero;
            if (!Built || !CellLocal(tier, north, n, true, out Vector3 l, out _)) return false;
            inside = W(l);
            outside = W(l + V(0f, 0f, north ? -1.5f : 1.5f));
            return true;
        }

        // ------------------------------------------------------------- build ---

        /// <summary>Builds the island prison for this city under parent; a failed build is logged
        /// and the city carries on without it.</summary>
        public static void Begin(Transform parent)
        {
            try { BeginInner(parent); }
            catch (System.Exception e) { Debug.LogError("[SWING] rock · the build failed — the city carries on without it: " + e); }
        }

        /// <summary>The island's plain palette (the one LookMaterials does not make), made once.</summary>
        static void BaseMaterials()
        {
            if (_rockM != null) return;
            _rockM = SwingLairKit.Std("Rock cliff", new Color(0.42f, 0.4f, 0.37f), 0.15f); _rockWet = SwingLairKit.Std("Rock cliff, wet", new Color(0.28f, 0.27f, 0.25f), 0.6f);
            _ground = SwingLairKit.Std("Rock ground", new Color(0.45f, 0.42f, 0.35f), 0.1f); _conc = SwingLairKit.Std("Rock concrete", new Color(0.65f, 0.63f, 0.6f), 0.2f);
            _concDark = SwingLairKit.Std("Rock concrete, dark", new Color(0.45f, 0.44f, 0.42f), 0.2f); _block = SwingLairKit.Std("Rock blockwork", new Color(0.7f, 0.68f, 0.62f), 0.2f);
            _floor = SwingLairKit.Std("Rock floor", new Color(0.5f, 0.49f, 0.46f), 0.35f); _asphalt = SwingLairKit.Std("Rock asphalt", new Color(0.18f, 0.18f, 0.19f), 0.2f);
            _paint = SwingLairKit.Std("Rock white paint", new Color(0.85f, 0.85f, 0.82f), 0.3f); _yellow = SwingLairKit.Std("Rock yellow paint", new Color(0.9f, 0.75f, 0.1f), 0.3f);
            _steel = SwingLairKit.Std("Rock steel", new Color(0.55f, 0.56f, 0.58f), 0.5f, 0.8f); _steelDark = SwingLairKit.Std("Rock steel, dark", new Color(0.22f, 0.23f, 0.25f), 0.45f, 0.8f);
            _bars = SwingLairKit.Std("Rock cell bars", new Color(0.3f, 0.31f, 0.33f), 0.5f, 0.9f); _wire = SwingLairKit.Std("Rock wire", new Color(0.4f, 0.41f, 0.42f), 0.5f, 0.9f);
            _green = SwingLairKit.Std("Rock green paint", new Color(0.25f, 0.4f, 0.3f), 0.3f); _cream = SwingLairKit.Std("Rock cream paint", new Color(0.88f, 0.84f, 0.72f), 0.3f);
            _wood = SwingLairKit.Std("Rock wood", new Color(0.45f, 0.33f, 0.22f), 0.3f); _linen = SwingLairKit.Std("Rock linen", new Color(0.9f, 0.9f, 0.86f), 0.1f);
            _glassDark = SwingLairKit.Glass("Rock glass, dark", new Color(0.1f, 0.12f, 0.14f, 0.6f)); _glass = SwingLairKit.Glass("Rock glass", new Color(0.6f, 0.7f, 0.75f, 0.3f));
            _tube = SwingLairKit.Glow("Rock strip light", new Color(1f, 1f, 0.95f) * 2f); _warm = SwingLairKit.Glow("Rock warm light", new Color(1f, 0.8f, 0.5f) * 2f);
            _sky = SwingLairKit.Glow("Rock window sky", new Color(0.6f, 0.75f, 0.9f)); _white = SwingLairKit.Std("Rock white", Color.white, 0.3f);
            _redPaint = SwingLairKit.Std("Rock red paint", new Color(0.6f, 0.12f, 0.1f), 0.3f); _lantern = SwingLairKit.Glow("Rock lantern", new Color(1f, 0.85f, 0.6f) * 2f);
            _rope = SwingLairKit.Std("Rock rope", new Color(0.6f, 0.52f, 0.38f), 0.1f); _float = SwingLairKit.Std("Rock net float", new Color(0.9f, 0.4f, 0.1f), 0.4f);
            _redOff = SwingLairKit.Std("Rock red lens, off", new Color(0.35f, 0.05f, 0.05f), 0.8f); _redOn = SwingLairKit.Glow("Rock red lens, on", new Color(1f, 0.1f, 0.08f) * 3f);
            _lensDark = SwingLairKit.Std("Rock lamp lens, off", new Color(0.3f, 0.3f, 0.28f), 0.9f); _lensLit = SwingLairKit.Glow("Rock lamp lens, lit", new Color(1f, 0.95f, 0.8f) * 3f);
        }

        static void BeginInner(Transform parent)
        {
            if (_it != null) Destroy(_it.gameObject);
            for (int i = 0; i < _meshes.Count; i++) if (_meshes[i] != null) Destroy(_meshes[i]);
            _meshes.Clear(); _trim.Clear(); _dressB.Clear(); _skins.Clear(); _leaves.Clear(); _zones.Clear();
            _lights.Clear(); _lamps.Clear(); _beacons.Clear(); _surf.Clear();
            _root = null; _made = _filedW = _filedF = 0;
            Site s = SiteNow();
            if (!s.ok) return;
            _o = new Vector3(s.c.x, 0f, s.c.y);
            _rot = Quaternion.LookRotation(new Vector3(s.f.x, 0f, s.f.y), Vector3.up);
            _inv = Quaternion.Inverse(_rot);
            var go = new GameObject("SwingRock");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(_o, _rot);
            _it = go.AddComponent<SwingRock>();
            _root = go.transform;
            _isle = Group("Island", _root);
            _dress = Group("Dressing", _root);
            _moving = Group("Moving~nomerge", _root);
            _cellDoors = Group("Cell doors~nomerge", _root);
            _dressShown = true;
            BaseMaterials(); LookMaterials();
            Terrain(); Hillside(); Dock(); OuterWall(); Towers();
            Block(); Cells(); Processing(); Mess(); Yard(); Lighthouse(); Nets(); SurfLine(); Beacons();
            FlushSkins();
            foreach (var kv in _trim) Piece(_root, "Trim, " + kv.Key.name, kv.Key, kv.Value.Build("RockTrim " + kv.Key.name), false, true);
            foreach (var kv in _dressB) Piece(_dress, "Dressing, " + kv.Key.name, kv.Key, kv.Value.Build("RockDress " + kv.Key.name), false, false);
            _trim.Clear(); _dressB.Clear();
            Debug.Log($"[SWING] rock · {Name} built: {_made} pieces, {_filedW} walls and {_filedF} floors filed with the city");
        }

        void Update()
        {
            if (_it != this) return;
            float dt = Time.deltaTime;
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : _o;
            for (int i = 0; i < _leaves.Count; i++)
            {
                Leaf l = _leaves[i];
                if (Mathf.Approximately(l.k, l.want)) continue;
                l.k = Mathf.MoveTowards(l.k, l.want, Mathf.Max(0.01f, l.speed) * dt);
                l.Pose();
            }
            Cull(eye);
            StepSearchlights(dt, eye, cam);
            TurnLighthouse(dt, eye, cam);
            StepAlarm(dt, eye);
            StepSurf(eye);
        }
    }
}
