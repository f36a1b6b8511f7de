/*
 * Builds and deforms the style 6 ram-air canopy: nine gores, each with a top and a bottom skin,
 * and ten rib panels. It also sets up and tears down a two-skin mass-spring fabric model.
 * SixCanopyMesh builds one static mesh. Ensure6 clones that mesh for the current canopy and keeps
 * its undeformed vertices. Deform6 rewrites the clone through Bend6 whenever the brake, fold,
 * collapse or flatten inputs change. MakeFab lays fabric nodes on the same Skin6 surface, then
 * adds constraints, line and bridle attachments and a render mesh. Fabric6End swaps the canopy
 * back to the clone and frees that render mesh.
 */
using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        private static Mesh SixCanopyMesh()
        {
            // The mesh is built once and cached in _sixMesh, so every caller gets the same
            // instance; Ensure6 instantiates a copy before any vertex is moved.
            if (_sixMesh != null) return _sixMesh;
            Color cloth = new(0.96f, 0.4f, 0.08f);
            Color white = new(0.93f, 0.93f, 0.9f);
            Color apex = new(0.08f, 0.13f, 0.33f);
            // One colour per gore, indexed by cell 0 to 8; the pattern is symmetric, with the apex
            // colour in the centre gore and at both tips.
            Color[] gc = {apex, cloth, white, cloth, apex, cloth, white, cloth, apex};
            var V = new System.Collections.Generic.List<Vector3>();
            var C = new System.Collections.Generic.List<Color>();
            var T = new System.Collections.Generic.List<int>();
            // Emits a (cols+1) by (rows+1) vertex grid twice, once with outside colours and once
            // with inside colours. Each face therefore has its own vertices, and
            // RecalculateNormals does not blend the two faces into zero.
            void Patch(int cols, int rows, System.Func<int, int, Vector3> at,
                System.Func<int, int, Vector3> outward,
                System.Func<int, int, Color> outside, System.Func<int, int, Color> inside)
            {
                for (int side = 0; side < 2; side++)
                {
                    // Base index of this copy; the triangle indices below are offset from it.
                    int b = V.Count;
                    for (int k = 0; k <= cols; k++)
                    for (int m = 0; m <= rows; m++)
                    {
                        V.Add(at(k, m));
                        C.Add(side == 0 ? outside(k, m) : inside(k, m));
                    }
                    for (int k = 0; k < cols; k++)
                    for (int m = 0; m < rows; m++)
                    {
                        // Vertices are stored column-major, k*(rows+1)+m. With rows=4, k=1 and m=2
                        // give p=b+7 and q=b+12, so p, p+1, q and q+1 form one quad.
                        int p = b + k * (rows + 1) + m, q = p + rows + 1;
                        Vector3 nm = Vector3.Cross(V[p + 1] - V[p], V[q] - V[p]);
                        // If the first triangle's edges are parallel or collapsed, the normal of
                        // the quad's other triangle is used to pick the winding instead.
                        if (nm.sqrMagnitude < 1e-12f) nm = Vector3.Cross(V[q + 1] - V[p + 1], V[q] - V[p + 1]);
                        // The winding is chosen so that the face normal agrees with the outward
                        // hint. The inside copy flips it, so each copy faces away from the other.
                        bool o = Vector3.Dot(nm, outward(k, m)) >= 0f;
                        if (side == 1) o = !o;
                        if (o) { T.Add(p); T.Add(p + 1); T.Add(q); T.Add(q); T.Add(p + 1); T.Add(q + 1); }
                        else { T.Add(p); T.Add(q); T.Add(p + 1); T.Add(q); T.Add(q + 1); T.Add(p + 1); }
                    }
                }
            }
            // Each gore is split into eight columns across its span and SixRows rows along the
            // chord.
            const int GR = SixRows, sG = 8;
            for (int cd = 0; cd < 9; cd++)
            {
                // Copied into a local so that each lambda captures this gore's index rather than
                // the shared loop variable.
                int cell = cd;
                var cc = gc[cell];
                // Top skin over the full chord, bulged between ribs by PanelBulge and facing along
                // ArcNormal.
                Patch(sG, GR,
                    (j, i) => Skin6(SpanU(cell, j), RowEase(i), true, PanelBulge(j)),
                    (j, i) => ArcNormal(SpanU(cell, j)),
                    (j, i) => Shade6(cc, ColumnShade(j)),
                    (j, i) => Shade6(cc, 0.38f));
                // The bottom skin starts at the SixMouth fraction of the chord, which leaves the
                // leading-edge opening; its outward direction is the reverse of the top skin's.
                Patch(sG, GR,
                    (j, i) => Skin6(SpanU(cell, j), SixMouth + (1f - SixMouth) * RowEase(i), false, PanelBulge(j)),
                    (j, i) => -ArcNormal(SpanU(cell, j)),
                    (j, i) => Shade6(cc, ColumnShade(j) * 0.86f),
                    (j, i) => Shade6(cc, 0.34f));
            }

            /* flesh panels, one span curve per shared gore edge */
            for (int e = 0; e <= 9; e++)
            {
                // Rib e sits at span position S, from -0.5 to 0.5. Its angle runs from -0.6 to 0.6
                // radians; for example e=0 gives S=-0.5 and q=-0.6.
                float S = e / 9f - 0.5f;
                float q = S * 2f * 0.6f;                             // theta/alpha
                var tan = new Vector3(Mathf.Cos(q), -Mathf.Sin(q), 0f);
                // l and r are the gores on each side of rib e, clamped at the ends so that the
                // outer ribs see only one gore.
                var l = gc[Mathf.Max(0, e - 1)];
                var r = gc[Mathf.Min(8, e)];
                // The two outermost ribs are end caps and get a bright face (0.85) on the outer
                // side; every interior rib face is shaded dark (0.3) like a cell interior.
                var plusSide = e == 9 ? Shade6(l, 0.85f) : Shade6(r, 0.3f);
                var minusSide = e == 0 ? Shade6(r, 0.85f) : Shade6(l, 0.3f);
                // A single column spans from the top skin (k==0) to the bottom skin at the same
                // chord parameter, with no bulge, so the rib meets both skins at the gore edge.
                Patch(1, GR, (k, i) => Skin6(S, RowEase(i), k == 0, 0f),
                    (k, i) => tan, (k, i) => plusSide, (k, i) => minusSide);
            }
            var mesh = new Mesh { name = "ChuteCanopy6" };
            mesh.SetVertices(V);
            mesh.SetColors(C);
            mesh.SetTriangles(T, 0);
            // Normals come from the duplicated per-face vertices, which gives each side its own
            // lighting.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _sixMesh = mesh;
            return mesh;
        }

        private void Ensure6()
        {
            // Nothing is redone while the clone already belongs to the current canopy.
            if (_canopy == null || (_x6For == _canopy && _x6Mesh != null)) return;
            var mf = _canopy.GetComponent<MeshFilter>();
            if (mf == null) return;
            // Cloned so that vertex edits never touch the shared static mesh.
            _x6Mesh = Instantiate(SixCanopyMesh());
            _x6Mesh.name = "ChuteCanopy6";
            _x6Mesh.MarkDynamic();
            mf.sharedMesh = _x6Mesh;
            // _x6Base keeps the undeformed vertices and _x6V is the scratch buffer that Deform6
            // fills.
            _x6For = _canopy; _x6Base = _x6Mesh.vertices; _x6V = new Vector3[_x6Base.Length];
            _x6Deformed = false;
            _x6PcT = null; _x6Bridle = null;
        }

        private static Vector3 Bend6(Vector3 p, float bL, float bR, float fold, int side, float coll, float flat)
        {
            // Vertices with x >= 0 take the right brake input and the rest take the left.
            float b = p.x >= 0f ? bR : bL;
            if (b > 0.001f)
            {
                float narrow = Smooth01(-p.z / 1.65f);
                float tip = Mathf.Pow(Mathf.Clamp01(Mathf.Abs(p.x) / 4.5f), 0.6f);
                // Brake pull is strongest near the tips. With b=1 and narrow=1, d is 1 at |x|>=4.5
                // and 0.35 at x=0.
                float d = b * narrow * (0.35f + 0.65f * tip);
                p.y -= FabCpRam * d;
                p.z += 0.2f * d;
            }
            if (fold > 0.001f)
            {
                // Fold hinge on the given side: at fold=0 it sits at x = side*4.5, and it moves
                // inward as SixE*fold grows.
                float tipX = side * 9f * 0.5f * (1f - SixE * fold);
                const float tipY = -0.6f;
                // Only vertices outboard of the hinge on that side rotate; the side sign keeps the
                // test valid for both left (-1) and right (+1).
                if (side * p.x > side * tipX)
                {
                    // The rotation works in the x-y plane about (tipX, tipY).
                    float a = fold * 150f * Mathf.Deg2Rad;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    float dx = p.x - tipX, dy = p.y - tipY;
                    // The rotation angle is fold*150 degrees, so fold=1 swings the tip 150 degrees
                    // about the hinge point. The side sign mirrors the direction for the left
                    // side.
                    p.x = tipX + dx * ca + side * dy * sa;
                    p.y = tipY - side * dx * sa + dy * ca;
                }
            }
            if (coll > 0.001f)
            {
                // Collapse narrows span by up to 60% and depth by up to 35%, and blends y toward a
                // lower shape that drops further outboard.
                p.x *= 1f - 0.6f * coll; p.z *= 1f - 0.35f * coll;
                p.y = Mathf.Lerp(p.y, p.y * 0.3f - 0.15f * Mathf.Abs(p.x), coll);
            }
            if (flat > 0.001f)
            {
                // Flattening scales height down by FabCpRam*flat and widens span by FpChin*flat.
                p.y *= 1f - FabCpRam * flat;
                p.x *= 1f + FpChin * flat;
            }
            return p;
        }

        private void Deform6(float bL, float bR, float fold, int side, float coll, float flat)
        {
            if (_x6Mesh == null || _x6Base == null) return;
            var now = new Vector4(bL, bR, fold, coll);
            // With every input effectively zero, the base vertices are restored once and later
            // calls do nothing.
            if (fold < 0.001f && coll < 0.001f && flat < 0.001f && bL < 0.001f && bR < 0.001f)
            {
                if (_x6Deformed) { _x6Mesh.vertices = _x6Base; _x6Mesh.RecalculateNormals(); _x6Mesh.RecalculateBounds(); _x6Deformed = false; }
                _x6Last = now; _x6LastF = flat; return;
            }
            // The recompute is skipped when the inputs match the last deformed state within
            // tolerance and side is unchanged.
            if (_x6Deformed && (now - _x6Last).sqrMagnitude < 1e-6f
                && Mathf.Abs(flat - _x6LastF) < 0.001f && side == _x6Side) return;
            _x6Last = now; _x6LastF = flat;
            for (int i = 0; i < _x6Base.Length; i++)
                _x6V[i] = Bend6(_x6Base[i], bL, bR, fold, side, coll, flat);
            _x6Mesh.vertices = _x6V;
            _x6Mesh.RecalculateNormals();
            _x6Mesh.RecalculateBounds();
            _x6Deformed = true;
        }

        /* ---------- style 6 fabric model ---------- */
        public static float FabricMs { get; private set; }

        /// <summary>
        /// Returns neutral values (k=0 and unit factors) when no fabric model is running.
        /// </summary>
        private void FabricFeed6(out float k, out float left, out float right, out float area)
        {
            bool on = _x6Fab != null;
            k = on ? Mathf.Clamp01(SixFabFeed) : 0f;
            left = on ? _x6FabL : 1f;
            right = on ? _x6FabR : 1f;
            area = on ? _x6FabA : 1f;
        }

        private void Fabric6Begin()
        {
            // Ends any earlier run first, so Begin can be called repeatedly without leaking a
            // mesh.
            Fabric6End();
            _x6FabL = _x6FabR = _x6FabA = 1f;
        }

        private void Fabric6End()
        {
            var f = _x6Fab;
            if (f == null) return;
            _x6Fab = null;
            if (_canopy != null)
            {
                var mf = _canopy.GetComponent<MeshFilter>();
                // The filter is switched back to the style 6 clone only if it still shows the
                // fabric mesh.
                if (mf != null && mf.sharedMesh == f.mesh && _x6Mesh != null) mf.sharedMesh = _x6Mesh;
            }
            if (f.mesh != null) Destroy(f.mesh);
            // Reports nodes, constraints and the average milliseconds per step, only if at least
            // one step ran.
            if (f.steps > 0) Debug.Log($"[SWING] parachute · style 6 fabric: {f.n} nodes, {f.ca.Length} constraints, {f.ms / f.steps:0.000} ms a step over {f.steps} steps");
        }

        /* Knot cosine: chord positions bunched at both ends. */
        private static int FI(Fab f, int skin, int i, int j) => skin * f.nSkin + i * f.nc + j;
        /// <summary>
        /// j=0 gives 0 and j=nc-1 gives 1. For nc=6, j=1 gives about 0.095, so samples crowd the
        /// leading and trailing edges.
        /// </summary>
        private static float FabX(int j, int nc) => 0.5f - 0.5f * Mathf.Cos(Mathf.PI * j / (nc - 1));

        private Fab MakeFab(int detail)
        {
            // Detail 1 or less uses 2 segments per gore and 6 chord nodes, detail 2 uses 4 and 8,
            // and anything higher uses 6 and GridN.
            int segs = detail <= 1 ? 2 : detail == 2 ? 4 : 6;
            int nc = detail <= 1 ? 6 : detail == 2 ? 8 : GridN;
            // At detail 1, ns=19 span stations and sk=114 nodes per skin, for 228 nodes in all.
            int ns = 9 * segs + 1, sk = ns * nc, nTot = sk * 2;
            // FabKg is split evenly, so each node gets an equal share of the mass.
            var f = new Fab { detail = detail, segs = segs, ns = ns, nc = nc, nSkin = sk, n = nTot,
                x = new float[nTot], y = new float[nTot], z = new float[nTot],
                px = new float[nTot], py = new float[nTot], pz = new float[nTot],
                sx = new float[nTot], sy = new float[nTot], sz = new float[nTot],
                nx = new float[nTot], ny = new float[nTot], nz = new float[nTot],
                area = new float[nTot], top = new bool[nTot], p = new float[9],
                kg = FabKg / nTot };
            float invSpan = SpanScale6;
            for (int skin = 0; skin < 2; skin++)
                for (int i = 0; i < ns; i++)
                {
                    float S = (float)i / (ns - 1) - 0.5f;
                    float tt = (float)(i % segs) / segs * 2f;
                    // For segs=4, stations with i%4 of 1 or 3 give w=1 and those with 0 or 2 give
                    // w=0, so the bulge vanishes at edge and mid-gore stations.
                    float w = Mathf.Sin((tt - Mathf.Floor(tt)) * Mathf.PI);   // 0 at a gore edge
                    float th = S * 2f * 0.6f;
                    var tan = new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f);
                    for (int j = 0; j < nc; j++)
                    {
                        // The top skin uses the chord fraction directly. The bottom skin maps it
                        // into SixMouth to 1, matching the opening in the mesh.
                        float xr = FabX(j, nc), rr = SixMouth + (1f - SixMouth) * xr;
                        var m = skin == 0 ? Skin6(S, xr, true, w) : Skin6(S, rr, false, w);
                        // Nodes are indexed skin*nSkin + i*nc + j, so all top-skin nodes precede
                        // all bottom-skin nodes.
                        int ii = FI(f, skin, i, j);
                        f.x[ii] = f.px[ii] = f.sx[ii] = m.x;
                        f.y[ii] = f.py[ii] = f.sy[ii] = m.y;
                        f.z[ii] = f.pz[ii] = f.sz[ii] = m.z;
                        var n = skin == 0 ? tan : -tan;
                        f.nx[ii] = n.x; f.ny[ii] = n.y; f.nz[ii] = n.z;
                        f.top[ii] = skin == 0;
                        // Lumped area per node: span width 9/(ns-1) and chord spacing are each
                        // halved on boundary nodes, trapezoid style. The bottom skin chord is
                        // taken as 88% of the top.
                        float da = 9f / (ns - 1) * (i == 0 || i == ns - 1 ? 0.5f : 1f);
                        float ds = Chord * SixChord(S) * (skin == 0 ? 1f : 0.88f) / (nc - 1)
                            * (j == 0 || j == nc - 1 ? 0.5f : 1f);
                        f.area[ii] = da * ds;
                    }
                }
            /* Constraints: spanwise and chordwise links, alternating
             * diagonals and a weak link two rows apart on each skin; ties
             * between the skins at every gore edge and mid-gore. */
            var L = new System.Collections.Generic.List<int>();
            var L2 = new System.Collections.Generic.List<int>();
            var R = new System.Collections.Generic.List<float>();
            var K = new System.Collections.Generic.List<float>();
            var T = new System.Collections.Generic.List<bool>();
            // Records one constraint whose rest length is the current distance, so the initial
            // shape is the rest shape.
            void C(int a, int b, float k, bool tension)
            {
                float dx = f.x[b] - f.x[a], dy = f.y[b] - f.y[a], dz = f.z[b] - f.z[a];
                L.Add(a); L2.Add(b); R.Add(Mathf.Sqrt(dx * dx + dy * dy + dz * dz)); K.Add(k); T.Add(tension);
            }
            for (int skin = 0; skin < 2; skin++)
                for (int i = 0; i < ns; i++)
                    for (int j = 0; j < nc; j++)
                    {
                        int ii = FI(f, skin, i, j);
                        // Structural span and chord links (0.9), shear diagonals (0.4) alternating
                        // direction in a checkerboard, and a 0.06 bending link skipping one
                        // station.
                        if (i + 1 < ns) C(ii, FI(f, skin, i + 1, j), 0.9f, false);
                        if (j + 1 < nc) C(ii, FI(f, skin, i, j + 1), 0.9f, false);
                        if (i + 1 < ns && j + 1 < nc)
                        {
                            if ((i + j) % 2 == 0) C(ii, FI(f, skin, i + 1, j + 1), 0.4f, false);
                            else C(FI(f, skin, i + 1, j), FI(f, skin, i, j + 1), 0.4f, false);
                        }
                        /* weak link two rows apart */
                        if (i + 2 < ns) C(ii, FI(f, skin, i + 2, j), 0.06f, false);
                    }
            for (int i = 0; i < ns; i++)
            {
                // Skin ties only at gore edges, and also at mid-gore when segs>=4. Edges
                // additionally get crossed 0.5 diagonals to resist shear between the skins.
                bool edge = i % segs == 0, mid = segs >= 4 && i % segs == segs / 2;
                if (!edge && !mid) continue;
                for (int j = 0; j < nc; j++)
                {
                    C(FI(f, 0, i, j), FI(f, 1, i, j), 1f, true);
                    if (edge && j + 1 < nc)
                    {
                        C(FI(f, 0, i, j), FI(f, 1, i, j + 1), 0.5f, true);
                        C(FI(f, 0, i, j + 1), FI(f, 1, i, j), 0.5f, true);
                    }
                }
            }
            f.ca = L.ToArray(); f.cb = L2.ToArray(); f.cr = R.ToArray(); f.ck = K.ToArray(); f.ct = T.ToArray();

            /* Line attachments: each requested point is snapped to the
             * nearest chord vertex of the lower skin; the rest length is its
             * distance to the line tip plus one percent. */
            var la = new System.Collections.Generic.List<int>();
            var ls = new System.Collections.Generic.List<int>();
            var ll = new System.Collections.Generic.List<float>();
            for (int side = -1; side <= 1; side += 2)
                foreach (float S in AttachS)
                    foreach (float mouth in AttachX)
                    {
                        // Maps side*S from -0.5..0.5 onto a span station index, clamped to the
                        // grid.
                        int i = Mathf.Clamp(Mathf.RoundToInt((side * S + 0.5f) * (ns - 1)), 0, ns - 1);
                        // best starts large, so the bottom-skin chord node closest to the
                        // requested mouth position wins; if no node is closer, j stays 0.
                        int j = 0; float best = 9f;
                        for (int q = 0; q < nc; q++)
                        {
                            float r = Mathf.Abs(SixMouth + (1f - SixMouth) * FabX(q, nc) - mouth);
                            if (r < best) { best = r; j = q; }
                        }
                        int ii = FI(f, 1, i, j);
                        // Line tip below the canopy, offset 0.2 to each side and divided by
                        // SpanScale6.
                        var tip = new Vector3(side * 0.2f, -5.65f, 0f) / invSpan;
                        la.Add(ii); ls.Add(side);
                        // The rest length is 1% longer than the initial distance, so lines start
                        // just slack.
                        ll.Add((new Vector3(f.x[ii], f.y[ii], f.z[ii]) - tip).magnitude * 1.01f);
                    }
            f.la = la.ToArray(); f.ls = ls.ToArray(); f.ll = ll.ToArray();

            /* bridle bands: the configuration's actual PC location */
            f.ba = new int[2];
            f.bl = new float[2];
            for (int side = 0; side < 2; side++)
            {
                int s = side == 0 ? -1 : 1;
                // The bridle attaches at span ±0.46 on the bottom skin's last chord node; index 0
                // is the left (-1) side.
                int i = Mathf.Clamp(Mathf.RoundToInt((s * 0.46f + 0.5f) * (ns - 1)), 0, ns - 1);
                int ii = FI(f, 1, i, nc - 1);
                var tip = new Vector3(s * FpTilt, -5.85f, 0.06f) / invSpan;
                f.ba[side] = ii;
                f.bl[side] = (new Vector3(f.x[ii], f.y[ii], f.z[ii]) - tip).magnitude * 1.003f;
            }
            // Porosity is clamped to 0..1 and lowers internal pressure; at porosity 1, FabCpRam is
            // divided by 1.875.
            f.pFull = FabCpRam / (1f + Mathf.Clamp01(SixFabPorosity) * 2.5f * 0.35f);
            for (int k = 0; k < 9; k++) f.p[k] = f.pFull;
            // Baseline projected area, kept for comparison with later states.
            f.area0 = TopArea(f);
            BuildFabMesh(f);
            return f;
        }

        /// <summary>
        /// Sums the xz cross product of two edges per quad, which is the quad's area taken as a
        /// parallelogram, over the top skin.
        /// </summary>
        private static float TopArea(Fab f)
        {
            /* top skin area projected onto the horizontal plane */
            float a = 0f;
            for (int i = 0; i + 1 < f.ns; i++)
                for (int j = 0; j + 1 < f.nc; j++)
                {
                    int p = FI(f, 0, i, j), q = FI(f, 0, i + 1, j), r = FI(f, 0, i, j + 1);
                    float ax = f.x[q] - f.x[p], az = f.z[q] - f.z[p];
                    float bx = f.x[r] - f.x[p], bz = f.z[r] - f.z[p];
                    a += Mathf.Abs(az * bx - ax * bz);
                }
            return a;
        }
    }
}
