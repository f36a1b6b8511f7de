using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Highrise-crown shell frames. Unlike <see cref="SwingShellTowerGlass"/>'s regular
    /// office ribbon, the crown meshes (CrownTaper accelerate/taper and PointRing segments)
    /// aren't axis-aligned boxes: their frames are leaning quads or triangles. So this
    /// component owns the authored shell mesh and describes the actual window a hit lies in.
    /// It tests the hit against the material's WinMin/WinMax/Cells grid, which places pane
    /// glass on those faces, and then clips the pane from the triangles that carry it.
    /// </summary>
    public sealed class SwingTaperWindows : MonoBehaviour
    {
        /// <summary>
        /// Filled by the last successful TryRect: world-space pane vertices, normals, pane-local
        /// coords and triangles; cleared at the start of every call.
        /// </summary>
        internal readonly SwingWindowBreak.Shape Shape = new SwingWindowBreak.Shape();
        Vector3[] _v;
        Vector3[] _n;
        Vector2[] _uv;
        int[] _t;

        public SwingRoomRef LastRoom;

        /// <summary>
        /// Copies the shell arrays once at attach time; later edits to the mesh are not seen by
        /// TryRect.
        /// </summary>
        public static void Attach(GameObject go, Mesh shell)
        {
            if (go == null || shell == null) return;
            var w = go.AddComponent<SwingTaperWindows>();
            w._v = shell.vertices;
            w._n = shell.normals;
            w._uv = shell.uv;
            w._t = shell.triangles;
        }

        /// <summary>
        /// Shared scratch lists: TryRect is not reentrant and must only run on one thread at a
        /// time.
        /// </summary>
        static readonly List<Vector2> _poly = new List<Vector2>(12);
        static readonly List<Vector2> _cut = new List<Vector2>(12);
        static readonly List<Vector2Int> _pieces = new List<Vector2Int>(4);

        public bool TryRect(Vector3 worldHit, out Vector3 centre, out Vector3 right,
                            out float hw, out float hh, out Vector3 normal)
        {
            normal = right = centre = Vector3.zero;
            hw = hh = 0f;
            Shape.Clear();
            var r = GetComponent<MeshRenderer>();
            // UVs must match vertex count one to one because every barycentric lookup indexes both
            // arrays with the same triangle indices.
            if (r == null || !r.enabled || _t == null || _v == null
                || _uv == null || _uv.Length != _v.Length) return false;
            var m = r.sharedMaterial;
            if (m == null || m.shader == null || m.shader.name != "Swing/FacadeInterior") return false;
            Vector4 wmin = m.HasProperty("_WinMin") ? m.GetVector("_WinMin") : new Vector4(0.125f, 0.25f, 0f, 0f);
            Vector4 wmax = m.HasProperty("_WinMax") ? m.GetVector("_WinMax") : new Vector4(0.875f, 0.8125f, 0f, 0f);
            float u0 = wmin.x, v0 = wmin.y, u1 = wmax.x, v1 = wmax.y;
            // Panes thinner than one percent of a cell are treated as no window at all.
            if (u1 - u0 < 0.01f || v1 - v0 < 0.01f) return false;
            int cells = m.HasProperty("_Cells") ? Mathf.Max(1, Mathf.RoundToInt(m.GetFloat("_Cells"))) : 32;
            // Without per-vertex normals the pane normals are filled later with the single face
            // normal.
            bool smooth = _n != null && _n.Length == _v.Length;

            // local-space hit test
            Vector3 h = transform.InverseTransformPoint(worldHit);
            int best = -1;
            // Hits farther than 0.6 local units from every wall triangle's plane are ignored; the
            // nearest plane wins.
            float bestDist = 0.6f;
            Vector2 uvAt = Vector2.zero;
            for (int i = 0; i + 2 < _t.Length; i += 3)
            {
                Vector3 a = _v[_t[i]], b = _v[_t[i + 1]], c = _v[_t[i + 2]];
                Vector3 nn = Vector3.Cross(b - a, c - a);
                float area = nn.magnitude;
                // A triangle whose unit normal has |y| above 0.5 leans more than 60 degrees from
                // vertical and counts as roof or floor.
                if (area < 1e-8f || Mathf.Abs(nn.y) > 0.5f * area) continue; // degenerate or not a wall triangle
                float d = Mathf.Abs(Vector3.Dot(h - a, nn / area));
                if (d >= bestDist) continue;
                Bary(h - a, b - a, c - a, out float s, out float t);
                // A small negative tolerance keeps hits on a shared edge from missing both
                // neighbouring triangles.
                if (s < -1e-3f || t < -1e-3f || s + t > 1f + 1e-3f) continue;
                best = i;
                bestDist = d;
                uvAt = At(_uv, i, s, t);
            }
            if (best < 0) return false;

            // grid gate — exactly the FacadeInterior rectangle test, in UV
            float uw = uvAt.x * cells, vw = uvAt.y * cells;
            float sx = Mathf.Floor(uw), vr = Mathf.Floor(vw);
            float u = uw - sx, v = vw - vr;
            if (u < u0 || u > u1 || v < v0 || v > v1) return false;
            // The pane rectangle in mesh UV; with the defaults and column 9 it spans 9.125/32 to
            // 9.875/32.
            float U0 = (sx + u0) / cells, U1 = (sx + u1) / cells;
            float V0 = (vr + v0) / cells, V1 = (vr + v1) / cells;
            const float MinArea = 0.0001f;
            // Pieces smaller than one ten-thousandth of the pane area are dropped as clipping
            // slivers.
            float MinAcross = (U1 - U0) * (V1 - V0) * MinArea;

            // clip the pane quad to every authored fragment containing it (a 2-wide crown
            // latitude-1 quad spans two longitude faces, each carrying the same grid). Pieces
            // are stored in UV space and mapped through their own source triangle's barycentrics
            // afterwards: the two faces meet at a shared vertical edge, so boundary vertices
            // land on it exactly and weld across the seam without any world-space welding.
            _pieces.Clear();
            int anchor = -1;
            float anchorS = 0f, anchorT = 0f;
            // The pane's UV centre picks the anchor triangle whose frame defines the reported
            // centre, axes and normal.
            Vector2 anchorUv = new Vector2((U0 + U1) * 0.5f, (V0 + V1) * 0.5f);
            for (int i = 0; i + 2 < _t.Length; i += 3)
            {
                Vector2 a = _uv[_t[i]], b = _uv[_t[i + 1]], c = _uv[_t[i + 2]];
                float area = Cross(b - a, c - a);
                if (Mathf.Abs(area) < 1e-12f) continue; // degenerate UV sliver: no barycentrics to the quad
                // Bounding-box reject: triangles whose UV box does not overlap the pane open
                // interval cannot contribute.
                if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) <= U0 || Mathf.Min(a.x, Mathf.Min(b.x, c.x)) >= U1 ||
                    Mathf.Max(a.y, Mathf.Max(b.y, c.y)) <= V0 || Mathf.Min(a.y, Mathf.Min(b.y, c.y)) >= V1) continue;

                _poly.Clear();
                _poly.Add(new Vector2(U0, V0)); _poly.Add(new Vector2(U1, V0));
                _poly.Add(new Vector2(U1, V1)); _poly.Add(new Vector2(U0, V1));
                // The UV triangle's winding sign makes the clip keep the inside half-plane whether
                // the triangle is clockwise or not.
                float rot = Mathf.Sign(area);
                Clip(a, b, rot);
                Clip(b, c, rot);
                Clip(c, a, rot);
                int m3 = _poly.Count;
                if (m3 < 3 || Mathf.Abs(PolyArea(_poly)) < MinAcross) continue;
                // Each piece records its first vertex index in Shape.p and its vertex count, for
                // fanning later.
                _pieces.Add(new Vector2Int(Shape.p.Count, m3));
                for (int j = 0; j < m3; j++)
                {
                    Vector2 q = _poly[j];
                    UvBary(q, a, b, c, area, out float P, out float Q);
                    Vector3 lp = At(_v, i, P, Q);
                    Shape.p.Add(transform.TransformPoint(lp));
                    Shape.n.Add(smooth ? transform.TransformDirection(At(_n, i, P, Q)).normalized : Vector3.zero);
                    // Pane-local coordinates run from -1 to 1 across the full pane rectangle, not
                    // the clipped piece.
                    Shape.c.Add(new Vector2((q.x - U0) / (U1 - U0) * 2f - 1f, (q.y - V0) / (V1 - V0) * 2f - 1f));
                }
                if (anchor < 0)
                {
                    UvBary(anchorUv, a, b, c, area, out float as_, out float at_);
                    // float, not exact, containment: a probe exactly on the authored quad's edge
                    // must not fall through to the next face just because the barycentrics
                    // came out at -1e-7.
                    if (as_ >= -1e-4f && at_ >= -1e-4f && as_ + at_ <= 1f + 1e-4f)
                    {
                        anchor = i; anchorS = as_; anchorT = at_;
                    }
                }
            }
            // Both a visible piece and a triangle holding the pane centre are required; otherwise
            // the partial shape is discarded.
            if (_pieces.Count == 0 || anchor < 0) { Shape.Clear(); return false; }

            Vector2 uA = _uv[_t[anchor]], uB = _uv[_t[anchor + 1]], uC = _uv[_t[anchor + 2]];
            float anchorArea = Cross(uB - uA, uC - uA);
            Vector3 OnUv(Vector2 qq)
            {
                UvBary(qq, uA, uB, uC, anchorArea, out float ss, out float tt);
                return At(_v, anchor, ss, tt);
            }
            Vector3 p0 = At(_v, anchor, anchorS, anchorT);
            // Axes are measured through the anchor triangle's own mapping, so on a leaning face
            // they follow the slope.
            Vector3 hAxis = OnUv(new Vector2(U1, anchorUv.y)) - OnUv(new Vector2(U0, anchorUv.y));
            Vector3 vAxis = OnUv(new Vector2(anchorUv.x, V1)) - OnUv(new Vector2(anchorUv.x, V0));
            Vector3 fn = Vector3.Cross(_v[_t[anchor + 1]] - _v[_t[anchor]], _v[_t[anchor + 2]] - _v[_t[anchor]]).normalized;
            // Pointing away from the vertical axis through the local origin is taken as outward.
            if (Vector3.Dot(fn, new Vector3(p0.x, 0f, p0.z)) < 0f) fn = -fn; // crown faces lean outward

            centre = transform.TransformPoint(p0);
            right = transform.TransformDirection(hAxis).normalized;
            normal = transform.TransformDirection(fn).normalized;
            for (int p = 0; p < Shape.p.Count; p++)
            {
                Vector3 d = Shape.p[p] - centre;
                hw = Mathf.Max(hw, Mathf.Abs(Vector3.Dot(d, right)));
                // Half-height uses world y, not vAxis, so on a leaning face it is the vertical
                // extent of the pieces.
                hh = Mathf.Max(hh, Mathf.Abs(d.y));
            }
            if (!smooth)
            {
                // match the shell's outward orientation: it faces away from the axis
                for (int p = 0; p < Shape.n.Count; p++) Shape.n[p] = normal;
            }
            // Triangle winding is flipped when the UV axes are left-handed relative to the outward
            // normal, so the fans face outward.
            bool wind = Vector3.Dot(Vector3.Cross(hAxis, vAxis), fn) > 0f;
            foreach (var piece in _pieces)
                for (int k = 1; k + 1 < piece.y; k++)
                {
                    Shape.tris.Add(piece.x);
                    Shape.tris.Add(piece.x + (wind ? k + 1 : k));
                    Shape.tris.Add(piece.x + (wind ? k : k + 1));
                }
            Vector3 locN = smooth ? transform.TransformDirection(At(_n, anchor, anchorS, anchorT)).normalized : normal;
            // The normal's heading, split into bands of one eighth radian, separates faces that
            // share the same grid cell numbers.
            float ang = Mathf.Floor(Mathf.Atan2(locN.z, locN.x) * 8f);
            float seed = m.HasProperty("_Seed") ? m.GetFloat("_Seed") : 0f;
            Vector4 ts = m.HasProperty("_TileSize") ? m.GetVector("_TileSize") : new Vector4(52.07f, 108.88f, 0f, 0f);
            float pitch = ts.x / cells, floorPitch = ts.y / cells;
            // The face band offsets the row by 97 per band so different crown faces draw different
            // room runs.
            SwingRoomRef.Span(sx, vr + ang * 97f, seed, out float x0, out float n);
            LastRoom = new SwingRoomRef
            {
                valid = true,
                cellId = new Vector2(x0, vr) + Vector2.one * (ang * 7.13f),
                k = sx - x0, n = n, pitch = pitch,
                reveal = u0 * pitch, below = v0 * floorPitch, above = (1f - v1) * floorPitch,
                depth = m.HasProperty("_Depth") ? m.GetFloat("_Depth") : 3.4f,
                seed = seed,
                litChance = m.HasProperty("_LitChance") ? m.GetFloat("_LitChance") : 0.45f,
                office = m.HasProperty("_Office") ? m.GetFloat("_Office") : 0f,
                residential = m.HasProperty("_Residential") ? m.GetFloat("_Residential") : 0f
            };
            // recess half-extent: the full pane rectangle, not the clipped pieces
            Shape.half = new Vector2((u1 - u0) * pitch * .5f, (v1 - v0) * floorPitch * .5f);
            // Shape.half uses the full pane in tile units, which can exceed hw and hh measured
            // from clipped pieces.
            return true;
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        Vector3 At(Vector3[] a, int i, float s, float t)
        {
            return a[_t[i]] * (1f - s - t) + a[_t[i + 1]] * s + a[_t[i + 2]] * t;
        }

        Vector2 At(Vector2[] a, int i, float s, float t)
        {
            return a[_t[i]] * (1f - s - t) + a[_t[i + 1]] * s + a[_t[i + 2]] * t;
        }

        static void Bary(Vector3 p, Vector3 e1, Vector3 e2, out float s, out float t)
        {
            float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2), d11 = Vector3.Dot(e2, e2);
            float d20 = Vector3.Dot(p, e1), d21 = Vector3.Dot(p, e2);
            float den = d00 * d11 - d01 * d01;
            // A value of -1 makes the caller's containment test reject the triangle.
            if (Mathf.Abs(den) < 1e-12f) { s = t = -1f; return; } // caller already rules out degenerate triangles
            s = (d11 * d20 - d01 * d21) / den;
            t = (d00 * d21 - d01 * d20) / den;
        }

        // 2D barycentrics of q in source UV triangle (A,B,C); caller guarantees area != 0
        static void UvBary(Vector2 q, Vector2 A, Vector2 B, Vector2 C, float area, out float s, out float t)
        {
            s = Cross(q - A, C - A) / area;
            t = Cross(B - A, q - A) / area;
        }

        static float PolyArea(List<Vector2> poly)
        {
            float A = 0f;
            for (int i = 0; i < poly.Count; i++) A += Cross(poly[i], poly[(i + 1) % poly.Count]);
            return 0.5f * A;
        }

        static void Clip(Vector2 e0, Vector2 e1, float sg)
        {
            _cut.Clear();
            int n = _poly.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 c = _poly[i], d = _poly[(i + 1) % n];
                float ic = sg * Cross(e1 - e0, c - e0);
                float id = sg * Cross(e1 - e0, d - e0);
                if (ic >= 0f) _cut.Add(c);
                // Crossing point where the edge value changes sign; ic - id is non-zero here since
                // exactly one side is negative.
                if ((ic >= 0f) != (id >= 0f)) _cut.Add(c + (d - c) * (ic / (ic - id)));
            }
            _poly.Clear();
            _poly.AddRange(_cut);
        }
    }
}
