/*
 * Holds the park's shared static state (lists of placed features, seats, lamps, pads, lawn shapes
 * and colour constants) and the small geometry helpers that build its meshes. Kit is a mesh
 * builder: each shape method appends vertices divided by U plus triangle indices, flips winding to
 * match a supplied outward normal, and pads the optional colour and UV lists through Fill. Once
 * shapes are appended, Make bakes the lists into a Mesh, and Emit or EmitCollider wrap that mesh
 * in a new GameObject; Shift must run before either if the object is to sit away from the origin.
 * Lawn and Pad answer point-in-shape queries, and PadOrCartNear combines a pad lookup with a
 * distance test against the cart records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        #region Static fields
        private static readonly List<SwingSubway.Rect2> _openings = new List<SwingSubway.Rect2>(4);
        public static List<List<Vector2>> ParkPaths { get; private set; } = new();

        private sealed class Path
        {
            public List<Vector2> pts = new();
            public float width;
            public string tag;
        }

        public static List<Vector2> LampPositions { get; private set; } = new();
        private static readonly Color LanternDay = new Color(0.66f, 0.64f, 0.57f);
        /// <summary>
        /// Scaling by 3.10 lifts the night lantern colour above 1.0 (about 3.10, 2.67, 1.74),
        /// unlike LanternDay whose components all stay below 1.
        /// </summary>
        private static readonly Color LanternNight = new Color(1.00f, 0.86f, 0.56f) * 3.10f;

        private static readonly List<NightSurface> _nightGreens = new List<NightSurface>(8);
        /// <summary>
        /// Not readonly, unlike most fields here, so these two night factors start at these
        /// defaults and can be reassigned at runtime.
        /// </summary>
        private static float _nightDim = 0.45f;
        private static float _nightDesat = 0.7f;

        private static readonly List<Vector2> _gazebos = new List<Vector2>(4);

        private static readonly List<GateRec> _gateRecs = new List<GateRec>(8);
        private static readonly List<CartRec> _cartRecs = new List<CartRec>(8);
        private static readonly List<Vector2> _siteLamps = new List<Vector2>(24);
        private static readonly List<LinkRec> _links = new List<LinkRec>(16);
        internal static readonly List<PostSpot> PostSpots = new List<PostSpot>(8);
        private static readonly List<Transform> _swings = new List<Transform>(3);
        private static readonly List<Vector3> _planterBalls = new List<Vector3>(8);
        private static readonly List<Renderer> _glowR = new List<Renderer>(9);
        private static readonly List<Vector3> _glowAt = new List<Vector3>(9);

        private static readonly Dictionary<long, List<Vector2>> _trunkGrid = new();
        private static readonly List<Vector2> _clumpShrubs = new List<Vector2>(128);
        /// <summary>
        /// These capacities only preallocate storage; each List grows past them if more records are
        /// added.
        /// </summary>
        private static readonly List<TreeRec> _treeRecs = new List<TreeRec>(900);
        private static readonly List<BenchRec> _benchRecs = new List<BenchRec>(256);
        private static readonly List<Vector2> _binRecs = new List<Vector2>(128);
        private static readonly List<RockRec> _rockRecs = new List<RockRec>(32);
        private static readonly List<BedRec> _bedRecs = new List<BedRec>(48);

        private static readonly Color EarthDry = new Color(0.43f, 0.37f, 0.28f);
        private static readonly Color EarthSoil = new Color(0.200f, 0.155f, 0.110f);
        private static readonly Color EarthWet = new Color(0.29f, 0.27f, 0.20f);
        private static readonly Color EarthLitter = new Color(0.36f, 0.29f, 0.19f);
        private static readonly Color TintShade = new Color(0.78f, 0.85f, 0.83f);
        private static readonly Color TintDry = new Color(1.10f, 1.04f, 0.88f);
        private static readonly Color TintLush = new Color(0.92f, 1.05f, 0.96f);
        private static readonly Color TintWet = new Color(0.80f, 0.87f, 0.86f);
        private static readonly Color RoughSeen = new Color(0.27262747f, 0.44972548f, 0.12678431f);
        private static readonly Color LawnSeen = new Color(0.3574902f, 0.6039216f, 0.17882355f);

        private static readonly List<Slab> _slabs = new List<Slab>(128);
        internal static readonly List<SeatRec> PeopleSeats = new List<SeatRec>(320);
        internal static readonly List<Vector3> PicnicSpots = new List<Vector3>(24);
        internal static readonly List<Vector2> TerraceWay = new List<Vector2>(8);
        private static readonly List<Vector4> _stoneSeats = new List<Vector4>(8);

        private static readonly float[] Sides = { -1f, +1f };

        private static readonly List<Site> _sites = new List<Site>(16);
        private static readonly List<Knoll> _knolls = new List<Knoll>(16);
        private static readonly List<Pad> _pads = new List<Pad>(16);
        #endregion

        /// <summary>True when (x,z) lies on a pad or within reach of a parked cart.</summary>
        internal static bool PadOrCartNear(float x, float z, float reach)
        {
            // A pad hit returns at once, before any cart is checked; the out value from PadAt is
            // discarded.
            if (PadAt(x, z, out float _)) return true;
            foreach (CartRec c in _cartRecs)
            {
                // Carts count within 12 units plus reach, compared on squared distance to skip a
                // square root. With reach 3, lim is 15; a cart offset (9, 12) has squared distance
                // 81 + 144 = 225, which is not below 225, so the strict test rejects it.
                float lim = 12f + reach;
                if ((c.x - x) * (c.x - x) + (c.z - z) * (c.z - z) < lim * lim) return true;
            }
            return false;
        }

        /// <summary>
        /// A lawn is an ellipse of full width w and depth d centred at (x, z), with its edge
        /// wobbled by angle through p1 and p2.
        /// </summary>
        private struct Lawn
        {
            public float x, z, w, d;
            public float p1, p2;
            /// <summary>
            /// Radius multiplier for polar angle a; the two sine terms add at most 0.22 + 0.13, so
            /// the result stays between 0.65 and 1.35.
            /// </summary>
            public float R(float a) =>
                1f + 0.22f * Mathf.Sin(a * 2f + p1) + 0.13f * Mathf.Sin(a * 3f - p2);

            public bool Contains(float px, float pz)
            {
                // Dividing by the half-extents maps the ellipse to a unit circle, so r is 1 on the
                // undeformed edge. With w = 20 and d = 10 at the origin, the point (5, 0) gives ex
                // = 0.5, ez = 0, r = 0.5.
                float ex = (px - x) / (w * 0.5f);
                float ez = (pz - z) / (d * 0.5f);
                float r = Mathf.Sqrt(ex * ex + ez * ez);
                // The centre test accepts points too close to the centre for the angle to be
                // meaningful; otherwise the point is inside when r is below the wobbled radius, so
                // (5, 0) above is always inside because 0.5 < 0.65.
                return r < 1e-4f || r < R(Mathf.Atan2(ez, ex));
            }
        }

        /// <summary>Kit collects geometry into one mesh per material batch.</summary>
        private sealed class Kit
        {
            /// <summary>
            /// v and t always exist; c and uv exist only when requested in the constructor and are
            /// otherwise null.
            /// </summary>
            public readonly List<Vector3> v = new(512);
            public readonly List<int> t = new(1024);
            public readonly List<Color> c;
            /// <summary>
            /// Colour stamped onto newly appended vertices by Fill, so set it before appending a
            /// shape; changing it later does not recolour earlier vertices.
            /// </summary>
            public Color col = Color.white;

            public readonly List<Vector2> uv;

            public Kit(bool coloured = false, bool ownUV = false)
            {
                if (coloured) c = new List<Color>(512);
                if (ownUV) uv = new List<Vector2>(512);
            }

            /// <summary>
            /// Pads the optional lists up to the vertex count with col and zero UVs, keeping them
            /// the same length as v as Make needs; SkirtUV later overwrites the zero UVs it owns.
            /// </summary>
            private void Fill()
            {
                if (c != null) while (c.Count < v.Count) c.Add(col);
                if (uv != null) while (uv.Count < v.Count) uv.Add(Vector2.zero);
            }

            /// <summary>Quad oriented by true outward normal n: winding fixed automatically so
            /// backface culling can never wear holes.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector3 n)
            {
                // If Cross(b - a, cc - a) points away from n, swapping b and d reverses the order
                // to a, d, cc, b. Example: a = (0,0,0), b = (1,0,0), cc = (1,0,1), d = (0,0,1)
                // gives cross (0,-1,0); with n = up the dot is -1, so the swap happens. Only the
                // first triangle is tested.
                if (Vector3.Dot(Vector3.Cross(b - a, cc - a), n) < 0f) (b, d) = (d, b);
                int i = v.Count;
                // Positions are stored divided by U; Make's planar UVs and SkirtUV multiply by U
                // again to return to input units.
                v.Add(a / U); v.Add(b / U); v.Add(cc / U); v.Add(d / U);
                // Two triangles sharing the a–cc diagonal. Every quad appends four fresh vertices,
                // so no vertex is shared between faces and RecalculateNormals yields flat,
                // hard-edged shading.
                t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
                Fill();
            }

            /// <summary>Triangle with the same orientation safety.</summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 cc, Vector3 n)
            {
                // Same orientation check as Quad; swapping b and cc reverses the triangle.
                if (Vector3.Dot(Vector3.Cross(b - a, cc - a), n) < 0f) (b, cc) = (cc, b);
                int i = v.Count;
                v.Add(a / U); v.Add(b / U); v.Add(cc / U);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
                Fill();
            }

            /// <summary>Box centred at (x,y,z), sizes sx/sy/sz, optional yaw. Every face explicit.</summary>
            public void Box(float x, float y, float z, float sx, float sy, float sz, float yaw = 0f)
            {
                // ex and ez are the box's local x and z axes turned by yaw about up; at yaw 0 they
                // are (1,0,0) and (0,0,1).
                float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
                Vector3 ex = new Vector3(cs, 0, -sn), ez = new Vector3(sn, 0, cs), ey = Vector3.up;
                Vector3 o = new Vector3(x, y, z);
                float hx = sx * 0.5f, hy = sy * 0.5f, hz = sz * 0.5f;
                // Maps a corner sign triple in -1..+1 to a position, scaling each axis by its
                // half-size.
                Vector3 P(float a, float b, float c)
                {
                    return o + ex * (a * hx) + ey * (b * hy) + ez * (c * hz);
                }
                // Six quads with their own vertices: 24 vertices and 36 indices per box, each face
                // normal passed so Quad fixes its winding.
                Quad(P(+1, -1, -1), P(+1, -1, +1), P(+1, +1, +1), P(+1, +1, -1), ex); // +x
                Quad(P(-1, -1, -1), P(-1, +1, -1), P(-1, +1, +1), P(-1, -1, +1), -ex); // -x
                Quad(P(-1, +1, -1), P(+1, +1, -1), P(+1, +1, +1), P(-1, +1, +1), ey); // top
                Quad(P(-1, -1, -1), P(-1, -1, +1), P(+1, -1, +1), P(+1, -1, -1), -ey); // bottom
                Quad(P(-1, -1, +1), P(-1, +1, +1), P(+1, +1, +1), P(+1, -1, +1), ez); // +z
                Quad(P(-1, -1, -1), P(+1, -1, -1), P(+1, +1, -1), P(-1, +1, -1), -ez); // -z
            }

            /// <summary>Thin rectangular strut between two points, normal to the direction.</summary>
            public void Strut(Vector3 a, Vector3 b, float thick)
            {
                Vector3 d = b - a;
                float L = d.magnitude;
                // A zero-length strut has no direction, so nothing is emitted.
                if (L < 1e-4f) return;
                Vector3 dir = d / L;
                // Up is crossed with the direction unless the strut is nearly vertical, where
                // right is used so the cross product does not collapse. n1 and n2 are
                // perpendicular half-thickness offsets, giving a square cross-section of side
                // thick.
                Vector3 n1 = Vector3.Cross(Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up, dir).normalized * (thick * 0.5f);
                Vector3 n2 = Vector3.Cross(dir, n1).normalized * (thick * 0.5f);
                Vector3 a0 = a - n1 - n2, a1 = a + n1 - n2, a2 = a + n1 + n2, a3 = a - n1 + n2;
                Vector3 b0 = b - n1 - n2, b1 = b + n1 - n2, b2 = b + n1 + n2, b3 = b - n1 + n2;
                // Four side faces followed by the two end caps, each with its outward normal.
                Quad(a0, a1, b1, b0, -n2);
                Quad(a1, a2, b2, b1, n1);
                Quad(a2, a3, b3, b2, n2);
                Quad(a3, a0, b0, b3, -n1);
                Quad(a0, a3, a2, a1, -dir);
                Quad(b0, b1, b2, b3, dir);
            }

            /// <summary>Ngon prism: side wall plus optional caps.</summary>
            public void Prism(float x, float z, float y0, float y1, float r0, float r1,
                                     int sides, float rot = 0f, bool top = true, bool bottom = false)
            {
                for (int k = 0; k < sides; k++)
                {
                    // Side k spans angles a0..a1 measured from rot; am is its mid-angle, used for
                    // the side's outward normal.
                    float a0 = rot + k * 2 * Mathf.PI / sides, a1 = rot + (k + 1) * 2 * Mathf.PI / sides;
                    float am = (a0 + a1) * 0.5f;
                    var p00 = new Vector3(x + Mathf.Cos(a0) * r0, y0, z + Mathf.Sin(a0) * r0);
                    var p10 = new Vector3(x + Mathf.Cos(a1) * r0, y0, z + Mathf.Sin(a1) * r0);
                    var p01 = new Vector3(x + Mathf.Cos(a0) * r1, y1, z + Mathf.Sin(a0) * r1);
                    var p11 = new Vector3(x + Mathf.Cos(a1) * r1, y1, z + Mathf.Sin(a1) * r1);
                    var nr = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
                    // A near-zero bottom radius collapses the lower edge to a point, so a triangle
                    // replaces the quad; a near-zero top radius does the same at the top.
                    if (r0 < 0.01f) Tri(p00, p11, p01, nr);
                    else if (r1 < 0.01f) Tri(p00, p10, p01, nr);
                    else Quad(p00, p10, p11, p01, nr);
                }
                // Caps are drawn only where their radius is not near zero; the top faces up, the
                // bottom faces down.
                if (top && r1 > 0.01f) Disc(x, z, y1, r1, sides, true, rot);
                if (bottom && r0 > 0.01f) Disc(x, z, y0, r0, sides, false, rot);
            }

            /// <summary>Side wall only. With own UVs, u runs around the ring (offset by one on the
            /// outward half of each side) and v rises with height above y0. `both` emits inward too.</summary>
            public void Skirt(float x, float z, float y0, float y1, float r0, float r1, int sides, bool both, float rot = 0f)
            {
                for (int k = 0; k < sides; k++)
                {
                    float a0 = rot + k * 2 * Mathf.PI / sides, a1 = rot + (k + 1) * 2 * Mathf.PI / sides;
                    float am = (a0 + a1) * 0.5f;
                    var p00 = new Vector3(x + Mathf.Cos(a0) * r0, y0, z + Mathf.Sin(a0) * r0);
                    var p10 = new Vector3(x + Mathf.Cos(a1) * r0, y0, z + Mathf.Sin(a1) * r0);
                    var p01 = new Vector3(x + Mathf.Cos(a0) * r1, y1, z + Mathf.Sin(a0) * r1);
                    var p11 = new Vector3(x + Mathf.Cos(a1) * r1, y1, z + Mathf.Sin(a1) * r1);
                    var nr = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
                    // Records where this side's vertices start so SkirtUV rewrites only them.
                    int i0 = v.Count;
                    Quad(p00, p10, p11, p01, nr);
                    // Fill already gave these vertices zero UVs; SkirtUV replaces them.
                    if (uv != null) SkirtUV(i0, k, sides, x, z, am, y0);
                    if (both)
                    {
                        i0 = v.Count;
                        // The inward copy reuses the same corners with the normal negated, so Quad
                        // reverses its winding.
                        Quad(p00, p10, p11, p01, -nr);
                        if (uv != null) SkirtUV(i0, k, sides, x, z, am, y0);
                    }
                }
            }
            private void SkirtUV(int s0, int i, int sides, float cx, float cz, float am, float y0)
            {
                // Each vertex's angle around the centre is compared with the side's mid-angle;
                // vertices past it get u from k + 1, the rest from k. For 8 sides and k = 2, u is
                // 1.0 and 1.5, wrapping four times round the ring; a vertex 6 units above y0 gets
                // v = 0.5.
                for (int j = s0; j < v.Count; j++)
                {
                    Vector3 p = v[j] * U;
                    float an = Mathf.Atan2(p.z - cz, p.x - cx) * Mathf.Rad2Deg;
                    float outer = Mathf.DeltaAngle(am * Mathf.Rad2Deg, an) > 0f ? 1f : 0f;
                    uv[j] = new Vector2((i + outer) / sides * 4f, (p.y - y0) / 12f);
                }
            }

            /// <summary>
            /// A fan of sides triangles around the centre; up picks the facing normal and so,
            /// through Tri, the winding.
            /// </summary>
            public void Disc(float x, float z, float y, float r, int sides, bool up, float rot = 0f)
            {
                var c = new Vector3(x, y, z);
                var nn = up ? Vector3.up : Vector3.down;
                for (int k = 0; k < sides; k++)
                {
                    float a0 = rot + k * 2 * Mathf.PI / sides, a1 = rot + (k + 1) * 2 * Mathf.PI / sides;
                    Tri(c, new Vector3(x + Mathf.Cos(a0) * r, y, z + Mathf.Sin(a0) * r),
                           new Vector3(x + Mathf.Cos(a1) * r, y, z + Mathf.Sin(a1) * r), nn);
                }
            }

            /// <summary>
            /// Unlike Prism and Skirt there is no rot parameter, so segments start at angle 0;
            /// outer wall, inner wall and top are emitted, but no bottom face.
            /// </summary>
            public void Ring(float x, float z, float y0, float y1, float rIn, float rOut, int sides)
            {
                for (int k = 0; k < sides; k++)
                {
                    float a0 = k * 2 * Mathf.PI / sides, a1 = (k + 1) * 2 * Mathf.PI / sides;
                    float am = (a0 + a1) * 0.5f;
                    var nr = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
                    var o0 = new Vector3(x + Mathf.Cos(a0) * rOut, 0, z + Mathf.Sin(a0) * rOut);
                    var o1 = new Vector3(x + Mathf.Cos(a1) * rOut, 0, z + Mathf.Sin(a1) * rOut);
                    var i0 = new Vector3(x + Mathf.Cos(a0) * rIn, 0, z + Mathf.Sin(a0) * rIn);
                    var i1 = new Vector3(x + Mathf.Cos(a1) * rIn, 0, z + Mathf.Sin(a1) * rIn);
                    var u0 = Vector3.up * y0;
                    var u1 = Vector3.up * y1;
                    Quad(o0 + u0, o1 + u0, o1 + u1, o0 + u1, nr);     // outer wall
                    Quad(i0 + u0, i1 + u0, i1 + u1, i0 + u1, -nr);    // inner wall
                    Quad(i0 + u1, i1 + u1, o1 + u1, o0 + u1, Vector3.up); // top face
                }
            }

            /// <summary>Icosahedron appended through AddIco.</summary>
            public void Ico(float x, float y, float z, float r, float tall, float yaw)
            {
                // AddIco writes straight into v and t with the centre and radius already divided
                // by U; Fill then pads colours and UVs.
                AddIco(v, t, new Vector3(x, y, z) / U, r / U, tall, yaw);
                Fill();
            }

            /// <summary>Octahedron, stretched vertically by `tall`.</summary>
            public void Octa(float x, float y, float z, float r, float tall)
            {
                // Only the vertical vertices are scaled by tall. The six vertices are shared by
                // all eight faces, so recalculated normals are smoothed across them.
                int i0 = v.Count;
                v.Add(new Vector3(x + r, y, z) / U);
                v.Add(new Vector3(x - r, y, z) / U);
                v.Add(new Vector3(x, y + r * tall, z) / U);
                v.Add(new Vector3(x, y - r * tall, z) / U);
                v.Add(new Vector3(x, y, z + r) / U);
                v.Add(new Vector3(x, y, z - r) / U);
                // Winding comes from this fixed table rather than from the normal check done by
                // Quad and Tri.
                int[] f = { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 };
                foreach (int o in f) t.Add(i0 + o);
                Fill();
            }

            /// <summary>Emit as a MeshRenderer; shadows off for ground detail; colliders optional.</summary>
            public GameObject Emit(Transform parent, string name, Material m,
                                   bool shadows, bool collide, List<Mesh> owned)
            {
                // Returns null when nothing was appended or no material is given, so callers must
                // handle a null result.
                if (v.Count == 0 || m == null) return null;
                var mesh = Make(name);
                // When a list is given, the new mesh is recorded in it so the caller holds every
                // mesh it created.
                owned?.Add(mesh);
                var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);                    // world positions are baked, never relative
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                if (!shadows) mr.shadowCastingMode = ShadowCastingMode.Off;
                // The collider uses the render mesh itself, so it matches the drawn geometry
                // exactly.
                if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
                return go;
            }

            /// <summary>GameObject with ONLY a MeshCollider.</summary>
            public GameObject EmitCollider(Transform parent, string name, List<Mesh> owned)
            {
                // Builds a collider-only object with no renderer; unlike Emit, no material is
                // needed.
                if (v.Count == 0) return null;
                var mesh = Make(name);
                owned?.Add(mesh);
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                return go;
            }

            public Mesh Make(string name)
            {
                // 32-bit indices allow meshes above 65535 vertices, which large merged batches can
                // reach.
                var m = new Mesh { name = name + "_Mesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                m.SetVertices(v);
                if (uv != null) m.SetUVs(0, uv);
                else
                {
                    // default: world planar UV so textures tile across any mesh
                    var u = new List<Vector2>(v.Count);
                    // Without own UVs, u and v come from world x and z divided by 54, so a vertex
                    // at x = 108 gets u = 2 and textures line up across separate meshes. After
                    // Shift the positions used here are the shifted ones.
                    for (int i = 0; i < v.Count; i++)
                        u.Add(new Vector2(v[i].x * U / 54f, v[i].z * U / 54f));
                    m.SetUVs(0, u);
                }
                // Colours are set only for a coloured Kit, where Fill kept c the same length as v.
                if (c != null) m.SetColors(c);
                m.SetTriangles(t, 0);   // winding enforced at append time in Quad/Tri; no global flip
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }

            /// <summary>Shift recorded geometry so the owning GameObject can sit at o.</summary>
            public void Shift(Vector3 o)
            {
                // Subtracts o from every stored vertex, after dividing it by U to match their
                // storage. It must run before Make or Emit, and repeated calls accumulate.
                Vector3 d = o / U;
                for (int i = 0; i < v.Count; i++) v[i] -= d;
            }
        }

        private sealed class UnitMesh
        {
            public List<Vector3> pts;
            public List<int> tris;
        }

        private struct Pad
        {
            public bool round;
            public float x0, x1, z0, z1;
            public float cx, cz, r;
            public float y0, gz;
            /// <summary>
            /// Rectangular pads use inclusive bounds on x and z; round pads include points on the
            /// circle itself.
            /// </summary>
            public bool Has(float x, float z)
            {
                if (!round) return x >= x0 && x <= x1 && z >= z0 && z <= z1;
                float dx = x - cx, dz = z - cz;
                return dx * dx + dz * dz <= r * r;
            }
            /// <summary>
            /// Height uses z only: a rectangular pad rises by gz per unit z from y0 at z0, so y0 =
            /// 2, gz = 0.1 and z = z0 + 10 give 3; a round pad is flat at y0.
            /// </summary>
            public float Y(float z) => y0 + (round ? 0f : (z - z0) * gz);
        }

        private struct BedRec
        {
            public float x, z;
            public float rx, rz;
            public float yaw;
        }

        private struct BenchRec
        {
            public float x, z;
            public float rot;
        }
    }
}
