/*
 * Advances the shared _left3 entries each frame and holds the fields, tuning values and
 * data-holder classes this partial class uses. StepLoose3 first runs StepLoose5, then walks _left3
 * from the end. For each entry it moves the transform according to its kind, rebuilds the mesh
 * through Shape and DeformPoint, and redraws every line renderer as a seven-point polyline.
 * Entries whose transforms are gone, or whose age reaches life, are destroyed and removed.
 * PanelBuilder, with its CellPanel and WallPanel adapters, emits two-sided quad sheets whose
 * triangle winding follows a supplied outward direction. The static grid helpers map column and
 * row indices to spans, eases, bulges and shades.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        float _teaseT = -1f;

        readonly System.Collections.Generic.List<LineRenderer> _lines =
            new System.Collections.Generic.List<LineRenderer>();

        Quaternion _lensRot = Quaternion.identity;
        Quaternion _fpLean = Quaternion.identity;
        float _fpBackT = -1f;
        float _lensRoom = -1f;
        static float _filmEaseAt = -99f;
        private static readonly float[] AttachS = { 0.07f, 0.19f, 0.31f, 0.43f };
        private static readonly float[] AttachX = { 0.12f, 0.62f };
        private static readonly Vector3 FpSeat = new Vector3(1.25f, -8.2f, 3.2f);
        private static float _oceanAt = -99f;
        /// <summary>
        /// Static, so every SwingParachute instance reads and writes the same list of Loose
        /// entries.
        /// </summary>
        private static readonly List<Loose> _loose = new List<Loose>();

        /// <summary>
        /// Steps every _left3 entry by dt seconds. Kind 2 goes to With4. Kind 0 hangs below its
        /// anchor and sways. Any other kind flies until it nears its wall, then slides down the
        /// wall until it settles on the ground.
        /// </summary>
        void StepLoose3(float dt)
        {
            // Runs before the empty check, so StepLoose5 is stepped even when _left3 has no
            // entries.
            StepLoose5(dt);
            if (_left3.Count == 0) return;

            // Counts calls that find at least one entry, not the entries themselves.
            Style3Entries++;
            float now = Time.time;
            // Both shoulder bones stay null without a rig; the line target further down falls back
            // accordingly.
            var sl = _rig != null ? _rig.BoneShoulderL : null;
            var sr = _rig != null ? _rig.BoneShoulderR : null;
            // Iterating backwards lets RemoveAt(i) drop the current entry without skipping the one
            // after it.
            for (int i = _left3.Count - 1; i >= 0; i--)
            {
                var l = _left3[i];
                // The transform or canopy was destroyed elsewhere. The Mesh is a separate object,
                // so it is destroyed explicitly before the entry is dropped.
                if (l.t == null || l.c == null)
                {
                    if (l.mesh != null) Destroy(l.mesh);
                    _left3.RemoveAt(i);
                    continue;
                }
                l.age += dt;

                if (l.kind == 2)
                {
                    With4(l, dt, sl, sr);
                }
                else if (l.kind == 0)
                {
                    // Places the canopy 0.9 below the anchor and 0.4 along an, facing up with an
                    // as its up axis.
                    var dir = Vector3.down;
                    l.c.position = l.anchor + dir * 0.9f + l.an * 0.4f;
                    l.c.rotation = Quaternion.LookRotation(Vector3.up, l.an);
                    // Full collapse (1) and no flattening, with age as the seed so the deformation
                    // keeps changing over time.
                    Shape(l, 1f, 0f, l.age);
                    for (int k = 0; k < l.lines.Count; k++)
                    {
                        var lr = l.lines[k];
                        if (lr == null) continue;
                        // positionCount is only assigned when it differs, so a correct buffer is
                        // not reset every frame.
                        if (lr.positionCount != 7) lr.positionCount = 7;
                        // Each line's top is spread around the anchor on a radius up to 0.25,
                        // using sin and cos of the line index.
                        var top = l.anchor + l.an * 0.2f + new Vector3(Mathf.Sin(k * 1.3f), 0f, Mathf.Cos(k * 1.7f)) * 0.25f;
                        for (int j = 0; j < 7; j++)
                        {
                            // t runs 0 to 1 over the seven points, so the top point never sways
                            // and the bottom swings the most. For example, when the sine is 1, the
                            // last point (t = 1) gets w = 0.35: it sits 5.44 below the top, 0.44
                            // along an and 0.35 sideways.
                            float t = j / 6f;
                            float w = Mathf.Sin(now * 1.3f + k * 0.4f) * 0.35f * t;
                            lr.SetPosition(j, top + Vector3.down * (5.44f * t) + l.an * (0.3f * t + w * 0.4f) + Vector3.Cross(Vector3.up, l.an) * w);
                        }
                    }
                }
                else
                {
                    if (!l.atWall)
                    {
                        // Falls under 3.4335, about 35% of the 9.81 applied once it reaches the
                        // wall.
                        l.vel += Vector3.down * 3.4335f * dt;
                        l.p += l.vel * dt;
                        // The flight stops once the projection of the offset from wallP onto wallN
                        // drops below 1.2.
                        if (Vector3.Dot(l.p - l.wallP, l.wallN) < 1.2f)
                        {
                            l.atWall = true; l.vel = Vector3.zero;
                            // atWall flips on the same frame, so the impact sound plays once per
                            // entry.
                            SwingSfx.Sea("impact_fabric", l.p, 0.9f, 14f);
                        }
                    }
                    else if (!l.down)
                    {
                        // Velocity was zeroed at impact and only y changes here, so the entry
                        // slides straight down at no more than 5 per second.
                        l.vel.y = Mathf.Max(l.vel.y - 9.81f * dt, -5f);
                        l.p += l.vel * dt;
                        // Ground is sampled at a point moved off the wall along wallN by
                        // SixAvoidT.
                        float p = Ground(l.p + l.wallN * SixAvoidT);
                        // The trigger is 0.6 above the ground height, but the entry settles at
                        // 0.35 above it.
                        if (l.p.y < p + 0.6f) { l.p.y = p + 0.35f; l.down = true; }
                    }

                    // crump climbs toward 1 at 2.5 per second, so a full rise from 0 takes 0.4
                    // seconds.
                    l.crump = Mathf.MoveTowards(l.crump, 1f, dt * 2.5f);
                    // MoveTowards(0, 1, 1) evaluates to 1, so snag is 1 on the ground and 0
                    // otherwise; Shape receives flat 0.85 or 0.
                    float snag = l.down ? Mathf.MoveTowards(0f, 1f, 1f) : 0f;

                    // The shown canopy sits 0.7 off the wall while sliding and 1.6 once down. In
                    // flight there is no offset.
                    l.c.position = l.p + (l.atWall ? l.wallN * (l.down ? 1.6f : 0.7f) : Vector3.zero);
                    // The wall's inward direction is flattened to the horizontal. It falls back to
                    // world forward when wallN is nearly vertical and nothing horizontal is left.
                    var fd = -l.wallN; fd.y = 0f;
                    if (fd.sqrMagnitude < 1e-4f) fd = Vector3.forward;
                    // On the ground the canopy stands upright facing away from the wall. On the
                    // wall it points down with wallN as up. In flight the rotation is left as it
                    // was.
                    l.c.rotation = l.down
                        ? Quaternion.LookRotation(-fd.normalized, Vector3.up)
                        : (l.atWall ? Quaternion.LookRotation(Vector3.down, l.wallN) : l.c.rotation);
                    Shape(l, l.crump, snag * 0.85f, l.age);

                    // Lines run to the midpoint of both shoulders, or to the left shoulder alone.
                    // Otherwise they hang LineLen below p, which also happens when only the right
                    // shoulder exists.
                    var target = sl != null && sr != null
                        ? (sl.position + sr.position) * 0.5f
                        : (sl != null ? sl.position : l.p + Vector3.down * LineLen);
                    for (int k = 0; k < l.lines.Count; k++)
                    {
                        var lr = l.lines[k];
                        if (lr == null) continue;
                        if (lr.positionCount != 7) lr.positionCount = 7;
                        // Each line's attachment point lies in the canopy's local frame, within
                        // ±1.6 across and ±0.8 deep.
                        var anchor = l.c.position + l.c.rotation * new Vector3(Mathf.Sin(k * 2.1f) * 1.6f, 0f, Mathf.Cos(k * 1.3f) * 0.8f);
                        float len = (target - anchor).magnitude;
                        for (int p = 0; p < 7; p++)
                        {
                            float t = p / 6f;
                            // 4t(1-t) is 0 at both ends and 1 at t = 0.5. Endpoints therefore land
                            // exactly on anchor and target, and the middle sags 0.18 of the span:
                            // a 10-unit line dips 1.8.
                            lr.SetPosition(p, Vector3.Lerp(anchor, target, t) + Vector3.down * (0.18f * len * 4f * t * (1f - t)));
                        }
                    }
                }

                // Expiry destroys the whole GameObject and the mesh. Removal is safe here because
                // the loop runs backwards.
                if (l.age >= l.life)
                {
                    Destroy(l.t.gameObject);
                    if (l.mesh != null) Destroy(l.mesh);
                    _left3.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Rebuilds every vertex from its base position b through DeformPoint, giving each vertex a
        /// phase of i*0.37 plus 1% of seed. It quietly does nothing if the mesh, b or v is missing,
        /// and v must hold at least as many entries as b.
        /// </summary>
        void Shape(Left3 l, float coll, float flat, float seed)
        {
            if (l.mesh == null || l.b == null || l.v == null) return;
            for (int i = 0; i < l.b.Length; i++)
            {
                l.v[i] = DeformPoint(l.b[i], 0f, 1, coll, flat, i * 0.37f + seed * 0.01f);
            }
            l.mesh.vertices = l.v;
            // Normals and bounds are refreshed after the vertices change, so lighting and culling
            // match the deformed shape.
            l.mesh.RecalculateNormals();
            l.mesh.RecalculateBounds();
        }

        public static float SevenStiff = 60f;
        public static float SevenLimit = 40f;
        public static float SevenAttach = 0.25f;
        public static bool SevenSelf = true;
        private static readonly Collider[] _near7 = new Collider[24];
        /// <summary>
        /// Adds one link between grid nodes (i0,j0) and (i1,j1) on a ClothNS by 9 grid, with the
        /// rest length taken from _clothRest. Only the second node is bounds-checked; links out of
        /// range are silently skipped. The four lists grow together, so one index across a, b, len
        /// and stiff describes one link.
        /// </summary>
        static void AddLink(int i0, int j0, int i1, int j1, float k, ref LinkSet links)
        {
            if (i1 < 0 || i1 >= ClothNS || j1 < 0 || j1 >= 9) return;
            links.a.Add(CI(i0, j0)); links.b.Add(CI(i1, j1));
            links.len.Add((_clothRest[CI(i0, j0)] - _clothRest[CI(i1, j1)]).magnitude);
            links.stiff.Add(k);
        }
        /// <summary>
        /// Cosine ease over j/16: j = 0 gives 0, j = 8 gives 0.5 and j = 16 gives 1.
        /// </summary>
        internal static float RowEase(int j)
        {
            return 0.5f - 0.5f * Mathf.Cos(Mathf.PI * j / 16f);
        }
        /// <summary>
        /// Centres a position across nine cells of eight steps each: cell 0, i 0 gives -0.5; cell
        /// 4, i 4 gives 0; cell 8, i 8 gives 0.5.
        /// </summary>
        internal static float SpanU(int cell, int i)
        {
            return (cell + i / 8f) / 9f - 0.5f;
        }
        /// <summary>
        /// Makes two sine humps over i = 0..8: 0 at i = 0, 4 and 8, and 1 at i = 2 and 6.
        /// </summary>
        internal static float PanelBulge(int i)
        {
            float t = i / 8f * 2f; return Mathf.Sin((t - Mathf.Floor(t)) * Mathf.PI);
        }
        /// <summary>
        /// Edge columns 0 and 8 get SixE, the middle column 4 gets FabCpRam, and every other column
        /// gets 1. This matches PanelBuilder.Shade with segs = 8.
        /// </summary>
        internal static float ColumnShade(int i)
        {
            return i == 0 || i == 8 ? SixE : (i == 4 ? FabCpRam : 1f);
        }
        /// <summary>
        /// The angle is s*1.2 radians in the XY plane: s = 0 gives straight up, and s = ±0.5 tilts
        /// by ±0.6 radians.
        /// </summary>
        internal static Vector3 ArcNormal(float s)
        {
            float a = s * 2f * 0.6f;
            return new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
        }
        private sealed class Loose
        {
            public Transform t;
            public Vector3 v, spin, to;
            public Quaternion rot0, rotTo;
            public Vector3 scale0;
            public float age, life;
            public int kind; public bool water;
        }
        private sealed class Cloth
        {
            public bool rider = true;
            public Vector3[] p;
            public Vector3[] q;
            public float[] press;
            public int[] ca, cb;
            public float[] cl, ck;
            public int[] la;
            public float[] ll;
            public int[] side;
            public int[] ba;
            public float[] bl;
            public Vector3[] le, leq;
            public bool asleep, rag;
            public float still, age;
            public Vector3 lastB;
            public Transform c;
            public Mesh mesh;
            public Vector3[] v;
            public List<LineRenderer> lines;
            public Transform owner;
            public Vector4[] tape;
        }
        private static readonly Dictionary<int, string> _ms = new Dictionary<int, string>(64);
        private static readonly List<Cloth> _looseCloth = new List<Cloth>();
        private static readonly Stopwatch _clothWatch = new Stopwatch();
        private static readonly Collider[] _near = new Collider[24];
        private static readonly Vector3[] _gridN = new Vector3[225];
        private static readonly Vector3[] _tapeGrid = new Vector3[225];
        private static readonly float[] _tapePress = new float[ClothNS];

        private sealed class Bones7
        {
            public Fab fab;
            public int[] rb;
            public float[] rt, d0x, d0y, d0z, d1x, d1y, d1z, tx, ty, tz, ux, uy, uz, ka, gap;
            public int[] lr;
            public Vector3[] lp;
            public float[] ll, lt;
            public int[] lside;
            public Vector3[] hit;
            /// <summary>
            /// The phi-family arrays hold 9 entries and the tw-family and following arrays hold 10,
            /// so indices must stay within those lengths.
            /// </summary>
            public float[] phi = new float[9], phiV = new float[9], qRest = new float[9], jRest = new float[9],
                tw = new float[10], twV = new float[10], twRest = new float[10], th = new float[10], bx = new float[10], by = new float[10], full = new float[10];
            public Quaternion[] rot = new Quaternion[10], rot0i = new Quaternion[10];
            public Vector3[] o0 = new Vector3[10], po = new Vector3[10], pu = new Vector3[10], pc = new Vector3[10];
            public float[] fx = new float[10], fy = new float[10], mz = new float[10], tq = new float[10];
        }
        private sealed class Fallen7
        {
            public Fab f;
            public Bones7 k7;
            public Transform t, c;
            public List<LineRenderer> lines;
            public int mode;
            public float age, acc, sc, dt;
            public bool asleep, free, sync = true;
            public Vector3 lastB;
            public float fill = 1f, taut = 1f, gz0, calm, quiet, peak, peakAt;
            public float[] floor, lie;
            public bool[] on, zz;
            public float[] st;
            public Vector3[] pin, way;
            public int grounded;
            public Vector3[] re = new Vector3[2], req = new Vector3[2];
            public readonly List<Vector4> boxXZ = new List<Vector4>();
            public readonly List<Vector2> boxY = new List<Vector2>();
            public Vector3 boxAt = new Vector3(1e9f, 0f, 0f);
            public float[] gh = new float[121];
            public float gx0 = 1e9f;
        }
        private static readonly List<Fallen7> _loose7 = new List<Fallen7>();
        private static readonly List<Vector4> _noBox = new List<Vector4>();
        private static readonly List<Vector2> _noBoxY = new List<Vector2>();

        public static float SixOpenTime = 1f;
        public static float SixArea = 20f;
        public static float SixTrim = 11f;
        public static float SixTurn = 1.2f;
        public static float SixBankMax = 45f;
        public static float SixDamp = 0.9f;
        public static float SixFlare = 1f;
        public static float SixCamDist = 12.5f;
        public static float SixCamLag = 0.3f;
        public static float SixForgive = 0.6f;
        public static float SixTurnPhys = 0.7f;
        public static float SixWind = 0.6f;
        public static float SixFlarePhys = 0.8f;
        public static float SixTrack = 0.8f;
        public static float SixSwing = 1.8f;
        /// <summary>
        /// SixPolC and SixPolLd are read together by index and must keep the same length, six
        /// entries each.
        /// </summary>
        private static readonly float[] SixPolC = { 0.35f, 0.6f, 1.0f, 1.5f, 2.2f, 3.0f };
        private static readonly float[] SixPolLd = { 1.9f, 2.3f, 2.5f, 2.6f, 1.8f, 1.2f };

        private sealed class SixLeft
        {
            public Transform t, c;
            public Mesh mesh;
            public Vector3[] b, v;
            public List<LineRenderer> lines;
            public Vector3 p, vel, p0, to, scale;
            public Quaternion rot0, rotTo;
            public float age, life, coll, coll0;
            public int kind;
            public bool down, water, free;
            public Vector3 lastB;
        }

        private static readonly List<SixLeft> _sixLeft = new List<SixLeft>();

        public static float SixFabStiff = 1f;
        public static float SixFabPorosity = 0.3f;
        public static float SixFabFeed = 0.3f;
        public static float SixFabDetail = 2f;
        private static readonly Collider[] _near6 = new Collider[24];
        private static readonly Stopwatch _fabWatch = new Stopwatch();

        private sealed class Fab
        {
            public int detail, segs, ns, nc, nSkin, n;
            public float[] x, y, z, px, py, pz, sx, sy, sz, nx, ny, nz, area;
            public bool[] top;
            public int[] ca, cb;
            public float[] cr, ck;
            public bool[] ct;
            public int[] la;
            public float[] ll;
            public int[] ls;
            public int[] ba;
            public float[] bl;
            public float[] p;
            public float pFull, area0, kg;
            public Mesh mesh;
            public Vector3[] v;
            public int[] vNode;
            public float ms;
            public int steps;
            public Vector4[] tape;
            public Vector3[] shown;
            public bool taped;
        }

        public static int Style = 6;
        /// <summary>
        /// SwC and SwLD are paired the same way, six entries each at matching indices.
        /// </summary>
        private static readonly float[] SwC = { 0.2f, 0.5f, 1f, 1.6f, 2.2f, 2.6f };
        private static readonly float[] SwLD = { 2.3f, 3.4f, 4.6f, 4.4f, 3.4f, 2.6f };
        private static readonly float[] RidgeDrop = { 0f, 25f, 60f };

        private readonly SwingAsk[] _asks = new SwingAsk[6];
        private readonly List<Vector4> _box7 = new List<Vector4>();
        private readonly List<Vector2> _box7Y = new List<Vector2>();
        private Vector3 _box7At = new Vector3(1e9f, 0f, 0f);
        private readonly float[] _q7 = new float[9];

        private struct Thermal {
            public bool has; public Vector3 b; public float str, top, period, phase;
        }
        /// <summary>
        /// Static and keyed by long, so every instance shares one thermal table.
        /// </summary>
        private static readonly Dictionary<long, Thermal> _thermals = new Dictionary<long, Thermal>();
        private static readonly List<Mesh> _c3Meshes = new List<Mesh>();
        /// <summary>
        /// Static, so every instance that calls StepLoose3 works on this same list.
        /// </summary>
        private static readonly List<Left3> _left3 = new List<Left3>();
        private float _x6Cc = 1f;
        private int _x6Side = 1;
        private float _x6FabL = 1f, _x6FabR = 1f, _x6FabA = 1f;
        private int _style = 1;
        private float _swC = 1f;
        private float _swLoad = 1f;
        private float _lensFov = -1f;
        private float _s3Load = 1f;
        private float _crSide = 1f;
        private Vector3 _s3Up = Vector3.up;

        /// <summary>
        /// Collects mesh data in parallel lists: node holds the Fab node index for each vertex, col
        /// holds each vertex colour, and t holds triangle indices into node.
        /// </summary>
        private sealed class PanelBuilder
        {
            public Fab f; public List<int> node; public List<Color> col; public List<int> t; public int segs;
            internal Vector3 Node(int k)
            {
                return new Vector3(f.x[k], f.y[k], f.z[k]);
            }
            internal void AddSheet(int cols, int rows, Func<int, int, int> at, Func<int, int, Vector3> outward, Func<int, int, Color> outside, Func<int, int, Color> inside)
            {
                // Makes two passes over the same grid: p = 0 builds the outside face and p = 1 the
                // inside face. Each pass gets its own vertices so the two faces can be coloured
                // differently.
                for (int p = 0; p < 2; p++)
                {
                    int o = node.Count;
                    // Vertices are stored column by column, so grid point (i,j) lands at o +
                    // i*(rows+1) + j.
                    for (int i = 0; i <= cols; i++) for (int j = 0; j <= rows; j++)
                        {
                            node.Add(at(i, j));
                            col.Add(p == 0 ? outside(i, j) : inside(i, j));
                        }
                    for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++)
                        {
                            // a is corner (i,j), a+1 is (i,j+1), b is (i+1,j) and b+1 is
                            // (i+1,j+1).
                            int a = o + i * (rows + 1) + j, b = a + rows + 1;
                            var n = Vector3.Cross(Node(node[a + 1]) - Node(node[a]), Node(node[b]) - Node(node[a]));
                            // When the first triangle of the quad is degenerate, the normal of the
                            // other triangle decides the winding instead.
                            if (n.sqrMagnitude < 1e-12f)
                            {
                                n = Vector3.Cross(Node(node[b + 1]) - Node(node[a + 1]), Node(node[b]) - Node(node[a + 1]));
                            }
                            // Winding is chosen so the face normal agrees with outward, then
                            // flipped for the inside pass so that face points the opposite way.
                            bool order = Vector3.Dot(n, outward(i, j)) >= 0;
                            if (p == 1) { order = !order; }
                            if (order)
                            {
                                t.Add(a); t.Add(a + 1); t.Add(b); t.Add(b); t.Add(a + 1); t.Add(b + 1);
                            }
                            else
                            {
                                t.Add(a); t.Add(b); t.Add(a + 1); t.Add(b); t.Add(b + 1); t.Add(a + 1);
                            }
                        }
                }
            }
            internal Vector3 Outward(int i)
            {
                // Maps i = 0..ns-1 to angles from -0.6 to 0.6 radians, the same arc as ArcNormal.
                // With ns = 9, i = 4 gives straight up.
                float s = (i / (float)(f.ns - 1) - 0.5f) * 2f * 0.6f;
                return new Vector3(Mathf.Sin(s), Mathf.Cos(s), 0f);
            }
            internal float Shade(int ic)
            {
                // Ends get SixE, and the centre gets FabCpRam only when segs is at least 4; every
                // other column gets 1.
                return ic == 0 || ic == segs ? SixE : (ic == segs / 2 && segs >= 4 ? FabCpRam : 1f);
            }
        }
        /// <summary>
        /// Adapts PanelBuilder.AddSheet to one cell starting at column i0. Outer callbacks address
        /// layer 0 with outward normals. Inner callbacks address layer 1, with normals reversed and
        /// colours darkened by 0.86, so the two skins wind opposite ways.
        /// </summary>
        private sealed class CellPanel
        {
            public int i0; public SwingParachute.PanelBuilder builder; public Color cc;
            internal int OuterAt(int i, int j) { return SwingParachute.FI(builder.f, 0, i0 + i, j); }
            internal Vector3 OuterNormal(int i, int j) { return builder.Outward(i0 + i); }
            internal Color OuterOutside(int i, int j) { return SwingParachute.Shade6(cc, builder.Shade(i)); }
            internal Color OuterInside(int i, int j) { return SwingParachute.Shade6(cc, 0.38f); }
            internal int InnerAt(int i, int j) { return SwingParachute.FI(builder.f, 1, i0 + i, j); }
            internal Vector3 InnerNormal(int i, int j) { return -builder.Outward(i0 + i); }
            internal Color InnerOutside(int i, int j) { return SwingParachute.Shade6(cc, builder.Shade(i) * 0.86f); }
            internal Color InnerInside(int i, int j) { return SwingParachute.Shade6(cc, 0.34f); }
        }
        /// <summary>
        /// The sheet's column index is passed to FI as the layer, so the sheet spans between layers
        /// at the fixed column iw. Winding follows the constant tan, and plus and minus colour the
        /// two faces.
        /// </summary>
        private sealed class WallPanel
        {
            public PanelBuilder builder; public int iw; public Vector3 tan; public Color plus, minus;
            internal int At(int i, int j) { return SwingParachute.FI(builder.f, i, iw, j); }
            internal Vector3 Normal(int i, int j) { return tan; }
            internal Color Outside(int i, int j) { return plus; }
            internal Color Inside(int i, int j) { return minus; }
        }

        /// <summary>
        /// Parallel lists: entry n in a, b, len and stiff together describe one link, as filled by
        /// AddLink.
        /// </summary>
        private struct LinkSet
        {
            public List<int> a, b;
            public List<float> len, stiff;
        }

        private enum Crash
        {
            None = 0,
            Fold = 1,
            Collapse = 2,
            Snag = 3,
            Wrap = 4,
            Drape = 5,
            Stream = 6,
        }

        private enum Phase
        {
            None = 0,
            Seat = 1,
            Fall = 2,
            Opening = 3,
            Canopy = 4,
            Stow = 5,
        }

        /// <summary>
        /// Entry stepped by StepLoose3: kind picks the branch, while atWall and down record
        /// progress along the wall and ground. p and vel are simulated, c is the shown canopy, b
        /// holds base vertices and v is the buffer Shape writes into the mesh.
        /// </summary>
        private sealed class Left3
        {
            public bool free, atWall, down;
            public Transform t, c;
            public List<LineRenderer> lines;
            public Mesh mesh;
            public Vector3[] b, v;
            public Vector3 p, vel, wallP, wallN, anchor, an;
            public float age, life, crump;
            public int kind;
            public Vector3 lastB;
        }
    }
}
