/*
 * Builds triangle meshes for procedural parts by appending vertices and triangles to parallel
 * lists: boxes, rounded boxes, lathed and swept solids, lofts, extruded 2D outlines and copies of
 * existing meshes. Every primitive ends up calling Vert, which applies the current frame matrix
 * and colour swatch, and then Tri, which picks the winding that agrees with the vertex normals.
 * Callers set Frame and Col before adding shapes, and those settings apply to every vertex until
 * changed. ToMesh or Bake first welds duplicate vertices in place and then exports the lists, to a
 * Unity Mesh or to plain arrays that Make can turn into a Mesh later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class AnatomyMesh
    {
        /// <summary>
        /// Vertex positions, already transformed by the current frame. N and UV are parallel lists
        /// with one entry per vertex at the same index.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>(4096);
        public readonly List<Vector3> N = new List<Vector3>(4096);
        public readonly List<Vector2> UV = new List<Vector2>(4096);
        /// <summary>
        /// Triangle vertex indices into V, three per triangle, with winding chosen by Tri.
        /// </summary>
        public readonly List<int> T = new List<int>(8192);
        /// <summary>
        /// Current local-to-mesh transform applied in Vert, and its inverse transpose, which keeps
        /// normals perpendicular to surfaces under non-uniform scale.
        /// </summary>
        Matrix4x4 _m = Matrix4x4.identity, _nm = Matrix4x4.identity;
        /// <summary>
        /// Swatch UV stamped on every new vertex, so colour comes from where the UV points rather
        /// than from vertex colours.
        /// </summary>
        Vector2 _uv = SwingAnatomyKit.Swatch(Tone.Steel);
        /// <summary>
        /// Values below 1 make Seg and RBox use coarser tessellation.
        /// </summary>
        public int Detail = 1;
        /// <summary>
        /// Resets the geometry and the frame, but keeps the current swatch and Detail.
        /// </summary>
        public void Clear() { V.Clear(); N.Clear(); UV.Clear(); T.Clear();
            _m = _nm = Matrix4x4.identity; }
        public void Frame(Matrix4x4 m) { _m = m; _nm = m.inverse.transpose; }
        public Matrix4x4 CurrentFrame => _m;
        public AnatomyMesh Col(Tone t) { _uv = SwingAnatomyKit.Swatch(t); return this; }
        /// <summary>
        /// At full detail the count passes through. Below it the count is a third with a floor of
        /// 4, so 16 becomes 5 and 6 becomes 4.
        /// </summary>
        public int Seg(int full) { return Detail < 1 ? Mathf.Max(4, full / 3) : full; }
        /// <summary>
        /// Returns the index of the new vertex. A normal that collapses to zero length after
        /// transformation is replaced by up so it can still be normalized.
        /// </summary>
        public int Vert(Vector3 p, Vector3 n)
        {
            V.Add(_m.MultiplyPoint3x4(p));
            var wn = _nm.MultiplyVector(n);
            N.Add(wn.sqrMagnitude > 1e-12f ? wn.normalized : Vector3.up);
            UV.Add(_uv);
            return V.Count - 1;
        }
        /// <summary>
        /// Keeps the winding whose geometric normal points the same way as the summed vertex
        /// normals. Callers can pass corners in either order, and flipping the normals flips the
        /// faces.
        /// </summary>
        public void Tri(int a, int b, int c)
        {
            var geo = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
            var avg = N[a] + N[b] + N[c];
            if (Vector3.Dot(geo, avg) < 0f) { T.Add(a); T.Add(c); T.Add(b); }
            else { T.Add(a); T.Add(b); T.Add(c); }
        }
        /// <summary>
        /// Creates four new vertices that share one normal, which gives flat shading. Weld later
        /// merges corners that also share position, normal and UV.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            var ia = Vert(a, n); var ib = Vert(b, n); var ic = Vert(c, n); var id = Vert(d, n);
            Tri(ia, ib, ic); Tri(ia, ic, id);
        }
        public void QuadS(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd)
        {
            var ia = Vert(a, na); var ib = Vert(b, nb); var ic = Vert(c, nc); var id = Vert(d, nd);
            Tri(ia, ib, ic); Tri(ia, ic, id);
        }
        public void TriF(Vector3 a, Vector3 b, Vector3 c, Vector3 n) => Tri(Vert(a, n), Vert(b, n), Vert(c, n));
        /// <summary>
        /// Triangle fan from the first point, so the result is only correct for loops that are
        /// convex as seen from that point. Loops with fewer than three points add nothing.
        /// </summary>
        public void Fan(IList<Vector3> loop, Vector3 n)
        {
            if (loop.Count < 3) return;
            var ip = Vert(loop[0], n);
            var ic = Vert(loop[1], n);
            for (int i = 2; i < loop.Count; i++) { var ib = Vert(loop[i], n); Tri(ip, ic, ib); ic = ib; }
        }
        /// <summary>
        /// Scratch buffers reused by Box and Prism on every call, so those methods overwrite each
        /// other's contents.
        /// </summary>
        readonly Vector3[] _c8 = new Vector3[8];
        readonly List<Vector2> _pts = new List<Vector2>(512);
        readonly List<int> _tri = new List<int>(1536);
        public void Box(Vector3 c, Vector3 size) { Box(c, size, Quaternion.identity); }
        public void Box(Vector3 c, Vector3 size, Quaternion r)
        {
            Vector3 h = size * 0.5f;
            // Bit 0 of the corner index picks the x side, bit 1 the y side and bit 2 the z side.
            // For example, corner 5 is (+x, -y, +z), rotated by r and offset by c.
            for (int i = 0; i < 8; i++)
                _c8[i] = c + r * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var vx = r * Vector3.right; var vy = r * Vector3.up; var vz = r * Vector3.forward;
            // One quad per face, in the order +x, -x, +y, -y, +z, -z. The normals are the rotated
            // axes, and Tri fixes the winding from them.
            Quad(_c8[1], _c8[3], _c8[7], _c8[5], vx);
            Quad(_c8[0], _c8[4], _c8[6], _c8[2], -vx);
            Quad(_c8[2], _c8[6], _c8[7], _c8[3], vy);
            Quad(_c8[0], _c8[1], _c8[5], _c8[4], -vy);
            Quad(_c8[4], _c8[5], _c8[7], _c8[6], vz);
            Quad(_c8[0], _c8[2], _c8[3], _c8[1], -vz);
        }
        public void BoxMM(Vector3 mn, Vector3 mx) { Box((mn + mx) * 0.5f, mx - mn); }
        public void RBox(Vector3 c, Vector3 size, float rad, Quaternion r, int seg = 3) => RBox(c, size, rad, r, seg, false);
        /// <summary>
        /// Outer rounded box plus an inward-facing inner one, shrunk by the wall thickness on each
        /// side. The inner box is skipped when any of its dimensions would drop to 0.01 or less.
        /// </summary>
        public void Shell(Vector3 c, Vector3 size, float rad, float wall, Quaternion r, int seg = 3)
        {
            RBox(c, size, rad, r, seg, false);
            var inner = size - Vector3.one * (wall * 2f);
            if (inner.x > 0.01f && inner.y > 0.01f && inner.z > 0.01f)
                RBox(c, inner, Mathf.Max(0.002f, rad - wall), r, seg, true);
        }
        /// <summary>
        /// Each face is a ln by ln grid of points. Each point is clamped into the inner box (half
        /// minus rad) and pushed out along the clamp direction by rad, so edge and corner rows bend
        /// into quarter-round fillets.
        /// </summary>
        public void RBox(Vector3 c, Vector3 size, float rad, Quaternion r, int seg, bool inward)
        {
            // Grid coordinate along one axis. Indices 0..seg run from -half to -inn and
            // seg+1..2seg+1 run from inn to half. With seg=1 that gives -half, -inn, inn, half.
            float Line(int a, float half, float inn)
            {
                if (a <= seg) return Mathf.Lerp(-half, -inn, a / (float)seg);
                int off = a - (seg + 1);
                return Mathf.Lerp(inn, half, off / (float)seg);
            }
            // At low detail every fillet gets a single step, which produces plain bevels.
            seg = Detail >= 1 ? Mathf.Max(1, seg) : 1;
            float sgn = inward ? -1f : 1f;
            var half = size * 0.5f;
            // The radius is kept just below the smallest half extent so the inner box never
            // inverts.
            rad = Mathf.Clamp(rad, 0.001f, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.999f);
            var inn = half - Vector3.one * rad;
            int ln = seg * 2 + 2;
            // The loop runs faces in pairs per axis: f>>1 is the axis, even f is the positive
            // side, odd f the negative side. au and av are the two other axes, in cyclic order.
            for (int f = 0; f < 6; f++)
            {
                int ax = f >> 1;
                float sign = ((f & 1) == 0) ? 1f : -1f;
                int au = (ax + 1) % 3, av = (ax + 2) % 3;
                var grid = new int[ln * ln];
                for (int i = 0; i < ln; i++)
                    for (int j = 0; j < ln; j++)
                    {
                        var o = Vector3.zero;
                        o[ax] = sign * half[ax]; o[au] = Line(i, half[au], inn[au]); o[av] = Line(j, half[av], inn[av]);
                        var q = new Vector3(Mathf.Clamp(o.x, -inn.x, inn.x), Mathf.Clamp(o.y, -inn.y, inn.y), Mathf.Clamp(o.z, -inn.z, inn.z));
                        var dir = o - q;
                        Vector3 nn = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.zero;
                        // Points inside the flat part of a face clamp to themselves and have no
                        // direction, so they take the face axis as their normal.
                        if (nn == Vector3.zero) nn[ax] = sign;
                        var p = q + nn * rad;
                        // When inward is set, sgn reverses the normal, and Tri then reverses the
                        // winding so the surface faces into the box.
                        grid[i * ln + j] = Vert(c + r * p, r * nn * sgn);
                    }
                for (int i = 0; i + 1 < ln; i++)
                    for (int j = 0; j + 1 < ln; j++)
                    {
                        int ia = grid[i * ln + j], ib = grid[(i + 1) * ln + j], ic = grid[(i + 1) * ln + j + 1], id = grid[i * ln + j + 1];
                        Tri(ia, ib, ic); Tri(ia, ic, id);
                    }
            }
        }
        public void RBox(Vector3 c, Vector3 size, float rad, int seg = 3) => RBox(c, size, rad, Quaternion.identity, seg);
        /// <summary>
        /// Thickens the quad a,b,c,d by thick around its own plane. Half the thickness goes to each
        /// side, and the plane normal comes from edges a to b and a to d.
        /// </summary>
        public void Plate(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float thick)
        {
            var nrm = Vector3.Cross(b - a, d - a).normalized;
            var off = nrm * (thick * 0.5f);
            var p0 = a + off; var p1 = b + off; var p2 = c + off; var p3 = d + off;
            Quad(p0, p1, p2, p3, nrm);
            // The back face lists the corners in reverse order and uses the opposite normal.
            Quad(a - off, d - off, c - off, b - off, -nrm);
            Vector3 cen = (a + b + c + d) * 0.25f;
            // Side normals point from the plate centre toward the midpoint of each edge.
            Quad(p0, a - off, b - off, p1, ((a + b) * 0.5f - cen).normalized);
            Quad(p1, b - off, c - off, p2, ((b + c) * 0.5f - cen).normalized);
            Quad(p2, c - off, d - off, p3, ((c + d) * 0.5f - cen).normalized);
            Quad(p3, d - off, a - off, p0, ((d + a) * 0.5f - cen).normalized);
        }
        /// <summary>
        /// Builds unit vectors u and v perpendicular to axis and to each other. The helper switches
        /// from up to right when the axis is close to vertical, so the cross product does not
        /// vanish.
        /// </summary>
        static void Basis(Vector3 axis, out Vector3 u, out Vector3 v)
        {
            axis = axis.normalized;
            Vector3 helper = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
            u = Vector3.Cross(helper, axis).normalized;
            v = Vector3.Cross(axis, u);
        }
        /// <summary>
        /// Revolves a profile of (radius, height) points around axis, from angle a0 to a1. The
        /// angle is measured from u toward w. Each profile edge gives one ring of seg quads.
        /// </summary>
        public void Lathe(Vector3 o, Vector3 axis, IList<Vector2> prof, int seg, bool smooth = false, float a0 = 0f, float a1 = Mathf.PI * 2f)
        {
            seg = Seg(seg);
            Vector3 u, w; Basis(axis, out u, out w);
            Vector3 ax = axis.normalized;
            int m = prof.Count;
            var outn = new Vector2[m - 1];
            // Edge normal in profile space, rotated clockwise from the edge direction. For an edge
            // going up, (0,1), the normal is (1,0), pointing away from the axis.
            for (int i = 0; i + 1 < m; i++) { var d = prof[i + 1] - prof[i]; outn[i] = new Vector2(d.y, -d.x).normalized; }
            for (int i = 0; i + 1 < m; i++)
            {
                var p0 = prof[i]; var p1 = prof[i + 1];
                Vector2 na = outn[i], nb = outn[i];
                if (smooth)
                {
                    // Smooth mode averages the normals of neighbouring edges at shared profile
                    // points. The first and last points keep their own edge normal.
                    if (i > 0) na = (outn[i - 1] + outn[i]).normalized;
                    if (i + 2 < m) nb = (outn[i] + outn[i + 1]).normalized;
                }
                for (int k = 0; k < seg; k++)
                {
                    float t0 = Mathf.Lerp(a0, a1, k / (float)seg);
                    float t1 = Mathf.Lerp(a0, a1, (k + 1) / (float)seg);
                    Vector3 r0 = u * Mathf.Cos(t0) + w * Mathf.Sin(t0);
                    Vector3 r1 = u * Mathf.Cos(t1) + w * Mathf.Sin(t1);
                    Vector3 pa = o + r0 * p0.x + ax * p0.y, pb = o + r1 * p0.x + ax * p0.y;
                    Vector3 pc = o + r1 * p1.x + ax * p1.y, pd = o + r0 * p1.x + ax * p1.y;
                    Vector3 na0 = r0 * na.x + ax * na.y, na1 = r1 * na.x + ax * na.y;
                    Vector3 nb1 = r1 * nb.x + ax * nb.y, nb0 = r0 * nb.x + ax * nb.y;
                    // A profile point on the axis collapses its two ring corners into one, so that
                    // side becomes a single triangle instead of a degenerate quad.
                    if (p0.x < 1e-5f) { int ia = Vert(pa, na0), ic = Vert(pc, nb1), id = Vert(pd, nb0); Tri(ia, ic, id); }
                    else if (p1.x < 1e-5f) { int ia = Vert(pa, na0), ib = Vert(pb, na1), ic = Vert(pc, nb1); Tri(ia, ib, ic); }
                    else QuadS(pa, pb, pc, pd, na0, na1, nb1, nb0);
                }
            }
        }
        /// <summary>
        /// A cylinder is a cone with equal radii.
        /// </summary>
        public void Cyl(Vector3 a, Vector3 b, float r, int seg = 16, bool caps = true) { Cone(a, b, r, r, seg, caps); }
        public void Cone(Vector3 a, Vector3 b, float ra, float rb, int seg = 16, bool caps = true)
        {
            // A zero-length axis adds nothing.
            Vector3 axis = b - a; float len = axis.magnitude; if (len < 1e-6f) return;
            // With caps, the profile starts and ends on the axis, so Lathe closes both ends with
            // triangle fans.
            var prof = caps
                ? new[] { new Vector2(0f, 0f), new Vector2(ra, 0f), new Vector2(rb, len), new Vector2(0f, len) }
                : new[] { new Vector2(ra, 0f), new Vector2(rb, len) };
            Lathe(a, axis / len, prof, seg, false);
        }
        public void Tube(Vector3 a, Vector3 b, float ro, float ri, int seg = 16)
        {
            Vector3 axis = b - a; float len = axis.magnitude; if (len < 1e-6f) return;
            // A closed rectangular profile: inner to outer at the base, up the outside, back in at
            // the top, and down the bore.
            Lathe(a, axis / len, new[] { new Vector2(ri, 0f), new Vector2(ro, 0f), new Vector2(ro, len), new Vector2(ri, len), new Vector2(ri, 0f) }, seg);
        }
        /// <summary>
        /// Revolves a circle of radius r, centred at distance R from the axis. The profile repeats
        /// its first point as its last point, so the tube closes.
        /// </summary>
        public void Torus(Vector3 c, Vector3 axis, float R, float r, int segR = 24, int segr = 10)
        {
            segr = Mathf.Max(4, Seg(segr));
            var prof = new Vector2[segr + 1];
            for (int i = 0; i <= segr; i++) { float t = i / (float)segr * Mathf.PI * 2f; prof[i] = new Vector2(R + Mathf.Cos(t) * r, Mathf.Sin(t) * r); }
            Lathe(c, axis, prof, segR, true);
        }
        /// <summary>
        /// Sweeps a unit circle of seg points along path, scaled by r, or by radii[i] at each path
        /// point when radii is given.
        /// </summary>
        public void Sweep(IList<Vector3> path, float r, int seg = 10, bool caps = true, IList<float> radii = null)
        {
            if (path.Count < 2) return;
            seg = Mathf.Max(4, Seg(seg));
            var shape = new Vector2[seg];
            for (int i = 0; i < seg; i++) { float t = i / (float)seg * Mathf.PI * 2f; shape[i] = new Vector2(Mathf.Cos(t), Mathf.Sin(t)); }
            SweepShape(path, shape, radii, r, caps, true);
        }
        /// <summary>
        /// Extrudes a closed 2D shape along path. Each path point gets a frame (tangent, U, W), and
        /// the shape's x and y are placed along U and W. radii, when given, needs one entry per
        /// path point. Shapes wound counterclockwise get outward normals.
        /// </summary>
        public void SweepShape(IList<Vector3> path, IList<Vector2> shape, IList<float> radii,
                               float r, bool caps, bool smooth, Vector3? upHint = null)
        {
            int n = path.Count, s = shape.Count;
            if (n < 2 || s < 3) return;
            var T0 = new Vector3[n]; var U = new Vector3[n]; var W = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // End points use their single segment. Interior points add the two unit segment
                // directions, which gives the bisector of the turn.
                Vector3 d = (i == 0) ? path[1] - path[0] : (i == n - 1) ? path[n - 1] - path[n - 2] : (path[i + 1] - path[i]).normalized + (path[i] - path[i - 1]).normalized;
                T0[i] = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.forward;
            }
            Vector3 h = upHint ?? (Mathf.Abs(T0[0].y) < 0.9f ? Vector3.up : Vector3.right);
            U[0] = Vector3.Cross(h, T0[0]).normalized;
            if (U[0].sqrMagnitude < 1e-6f) U[0] = Vector3.right;
            W[0] = Vector3.Cross(T0[0], U[0]);
            // With an up hint, U is recomputed from the hint at every point and falls back to the
            // previous U where the tangent is parallel to the hint. Without a hint, U is carried
            // by the rotation between successive tangents, which avoids sudden twists.
            for (int i = 1; i < n; i++)
            {
                if (upHint.HasValue) { U[i] = Vector3.Cross(h, T0[i]); if (U[i].sqrMagnitude < 1e-6f) U[i] = U[i - 1]; U[i].Normalize(); }
                else { var rot = Quaternion.FromToRotation(T0[i - 1], T0[i]); U[i] = (rot * U[i - 1]).normalized; }
                W[i] = Vector3.Cross(T0[i], U[i]);
            }
            var outn = new Vector2[s];
            // Outward normal of each shape edge. Smooth mode averages the normals of the two edges
            // meeting at a vertex.
            for (int i = 0; i < s; i++) { var e = shape[(i + 1) % s] - shape[i]; outn[i] = new Vector2(e.y, -e.x).normalized; }
            for (int i = 0; i + 1 < n; i++)
            {
                float ra = radii != null ? radii[i] : r, rb = radii != null ? radii[i + 1] : r;
                for (int j = 0; j < s; j++)
                {
                    int j1 = (j + 1) % s;
                    Vector2 a2 = shape[j], b2 = shape[j1];
                    Vector2 nA = smooth ? (outn[(j - 1 + s) % s] + outn[j]).normalized : outn[j];
                    Vector2 nB = smooth ? (outn[j] + outn[j1]).normalized : outn[j];
                    Vector3 p0 = path[i] + (U[i] * a2.x + W[i] * a2.y) * ra;
                    Vector3 p1 = path[i] + (U[i] * b2.x + W[i] * b2.y) * ra;
                    Vector3 p2 = path[i + 1] + (U[i + 1] * b2.x + W[i + 1] * b2.y) * rb;
                    Vector3 p3 = path[i + 1] + (U[i + 1] * a2.x + W[i + 1] * a2.y) * rb;
                    QuadS(p0, p1, p2, p3,
                          U[i] * nA.x + W[i] * nA.y, U[i] * nB.x + W[i] * nB.y, U[i + 1] * nB.x + W[i + 1] * nB.y, U[i + 1] * nA.x + W[i + 1] * nA.y);
                }
            }
            // End caps are convex fans facing back along the first tangent and forward along the
            // last.
            if (!caps) return;
            for (int e = 0; e < 2; e++)
            {
                int i = (e == 0) ? 0 : n - 1; float rr = radii != null ? radii[i] : r;
                Vector3 nrm = (e == 0) ? -T0[0] : T0[n - 1];
                var ring = new Vector3[s];
                for (int j = 0; j < s; j++) ring[j] = path[i] + (U[i] * shape[j].x + W[i] * shape[j].y) * rr;
                Fan(ring, nrm);
            }
        }
        public void Coil(Vector3 c, Vector3 axis, float R, float wire, float turns, float h, int segPerTurn = 14)
        {
            Vector3 u, w; Basis(axis, out u, out w);
            Vector3 ax = axis.normalized;
            // At least 8 path samples in total. For example, 2.5 turns at 14 per turn gives 35
            // samples.
            int n = Mathf.Max(8, Mathf.CeilToInt(turns * Seg(segPerTurn)));
            var path = new List<Vector3>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                float f = i / (float)n;
                float t = f * turns * Mathf.PI * 2f;
                // Helix: angle from u toward w, with height rising linearly to h along the axis.
                path.Add(c + (u * Mathf.Cos(t) + w * Mathf.Sin(t)) * R + ax * (f * h));
            }
            Sweep(path, wire, 6, true);
        }
        public void SweepTube(IList<Vector3> path, float ro, float ri, int seg = 12)
        {
            seg = Mathf.Max(5, Seg(seg));
            var outer = new Vector2[seg]; var inner = new Vector2[seg];
            for (int i = 0; i < seg; i++)
            {
                float t = i / (float)seg * Mathf.PI * 2f;
                outer[i] = new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * ro;
                inner[i] = new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * ri;
            }
            SweepHollow(path, outer, inner, null, true);
        }
        /// <summary>
        /// Builds a hollow sweep from an outer wall, an inner wall and annular end caps. outer and
        /// inner must have the same point count, and corresponding points are joined at the ends.
        /// The shapes carry their own size, so r is 1 here.
        /// </summary>
        public void SweepHollow(IList<Vector3> path, IList<Vector2> outer, IList<Vector2> inner,
                                IList<float> radii, bool smooth, Vector3? upHint = null)
        {
            int s = outer.Count;
            if (s != inner.Count || path.Count < 2) return;
            var hReverse = new Vector2[s];
            // Reversing the inner loop flips its edge normals so they point into the bore.
            for (int i = 0; i < s; i++) hReverse[i] = inner[s - 1 - i];
            SweepShape(path, outer, radii, 1f, false, smooth, upHint);
            SweepShape(path, hReverse, radii, 1f, false, smooth, upHint);
            // Recomputes the same frames SweepShape used, so the cap rings line up exactly with
            // the wall ends.
            Frames(path, upHint, out var T, out var U0, out var W0);
            int n = path.Count;
            for (int e = 0; e < 2; e++)
            {
                int i = (e == 0) ? 0 : n - 1;
                float rr = radii != null ? radii[i] : 1f;
                Vector3 nrm = (e == 0) ? -T[0] : T[n - 1];
                for (int j = 0; j < s; j++)
                {
                    int j1 = (j + 1) % s;
                    var p0 = path[i] + (U0[i] * outer[j].x + W0[i] * outer[j].y) * rr;
                    var p1 = path[i] + (U0[i] * outer[j1].x + W0[i] * outer[j1].y) * rr;
                    var p2 = path[i] + (U0[i] * inner[j1].x + W0[i] * inner[j1].y) * rr;
                    var p3 = path[i] + (U0[i] * inner[j].x + W0[i] * inner[j].y) * rr;
                    Quad(p0, p1, p2, p3, nrm);
                }
            }
        }
        /// <summary>
        /// Same frame construction as inside SweepShape: bisector tangents, then U either from
        /// upHint or carried along by parallel transport, and W = T × U. The path needs at least
        /// two points.
        /// </summary>
        public static void Frames(IList<Vector3> path, Vector3? upHint, out Vector3[] T0, out Vector3[] U0, out Vector3[] W0)
        {
            int n = path.Count;
            T0 = new Vector3[n]; U0 = new Vector3[n]; W0 = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (i == 0) ? path[1] - path[0] : (i == n - 1) ? path[n - 1] - path[n - 2] : (path[i + 1] - path[i]).normalized + (path[i] - path[i - 1]).normalized;
                T0[i] = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.forward;
            }
            Vector3 h = upHint ?? (Mathf.Abs(T0[0].y) < 0.9f ? Vector3.up : Vector3.right);
            U0[0] = Vector3.Cross(h, T0[0]).normalized;
            if (U0[0].sqrMagnitude < 1e-6f) U0[0] = Vector3.right;
            W0[0] = Vector3.Cross(T0[0], U0[0]);
            for (int i = 1; i < n; i++)
            {
                if (upHint.HasValue) { U0[i] = Vector3.Cross(h, T0[i]); if (U0[i].sqrMagnitude < 1e-6f) U0[i] = U0[i - 1]; U0[i].Normalize(); }
                else { var rot = Quaternion.FromToRotation(T0[i - 1], T0[i]); U0[i] = (rot * U0[i - 1]).normalized; }
                W0[i] = Vector3.Cross(T0[i], U0[i]);
            }
        }
        /// <summary>
        /// Convex hull by the monotone chain method. Points are sorted by x and then y, and a lower
        /// and an upper chain are built. A point on a non-left turn (cross product ≤ 0) is dropped,
        /// so collinear points are removed.
        /// </summary>
        public static List<Vector2> Hull(List<Vector2> pts)
        {
            var p = new List<Vector2>(pts);
            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var h = new List<Vector2>(p.Count * 2);
            for (int pass = 0; pass < 2; pass++)
            {
                int lo = h.Count;
                for (int i = 0; i < p.Count; i++)
                {
                    Vector2 q = pass == 0 ? p[i] : p[p.Count - 1 - i];
                    while (h.Count >= lo + 2)
                    {
                        Vector2 a = h[h.Count - 2], b = h[h.Count - 1];
                        if ((b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x) > 0f) break;
                        h.RemoveAt(h.Count - 1);
                    }
                    h.Add(q);
                }
                // Each chain's last point is the first point of the other chain, so it is removed
                // before the next pass and before returning.
                h.RemoveAt(h.Count - 1);
            }
            return h;
        }
        /// <summary>
        /// Skins a series of rings of equal point count, joining point k of one ring to point k of
        /// the next. mid holds each ring's centroid, which is used for normal orientation and caps.
        /// </summary>
        public void Loft(IList<Vector3[]> rings, bool capStart, bool capEnd, bool smooth = true)
        {
            int n = rings.Count;
            if (n < 2) return;
            int m = rings[0].Length;
            var mid = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 mm = Vector3.zero;
                foreach (var v in rings[i]) mm += v;
                mid[i] = mm / m;
            }
            for (int i = 0; i + 1 < n; i++)
                for (int k = 0; k < m; k++)
                {
                    int k1 = (k + 1) % m;
                    Vector3 a = rings[i][k], b = rings[i][k1], c = rings[i + 1][k1], d = rings[i + 1][k];
                    if (smooth)
                        QuadS(a, b, c, d, Out(rings, mid, i, k), Out(rings, mid, i, k1), Out(rings, mid, i + 1, k1), Out(rings, mid, i + 1, k));
                    else
                    {
                        // Flat mode uses the quad's own face normal, turned to agree with the
                        // averaged smooth normals.
                        var gn = Vector3.Cross(b - a, d - a);
                        var nr = Out(rings, mid, i, k) + Out(rings, mid, i, k1) + Out(rings, mid, i + 1, k1) + Out(rings, mid, i + 1, k);
                        if (Vector3.Dot(gn, nr) < 0f) gn = -gn;
                        Quad(a, b, c, d, gn.normalized);
                    }
                }
            // Cap normals point away from the neighbouring ring, outward from the loft.
            if (capStart) Cap(rings[0], (mid[0] - mid[1]).normalized);
            if (capEnd) Cap(rings[n - 1], (mid[n - 1] - mid[n - 2]).normalized);
        }
        /// <summary>
        /// Projects the ring onto the plane perpendicular to n and ear-clips it, so concave rings
        /// are handled. If triangulation fails, it falls back to a fan.
        /// </summary>
        public void Cap(Vector3[] ring, Vector3 n)
        {
            Basis(n, out Vector3 u, out Vector3 w);
            var flat = new List<Vector2>(ring.Length);
            var map = new List<int>(ring.Length);
            // map holds plain indices 0..count-1, so the earcut output indexes ring and vi
            // directly.
            foreach (var p in ring) { map.Add(flat.Count); flat.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, w))); }
            var ix = new List<int>(ring.Length * 3);
            if (!SwingEarcut.Triangulate(flat, map, null, ix)) { Fan(ring, n); return; }
            var vi = new int[ring.Length];
            for (int i = 0; i < ring.Length; i++) vi[i] = Vert(ring[i], n);
            for (int i = 0; i + 2 < ix.Count; i += 3) Tri(vi[ix[i]], vi[ix[i + 1]], vi[ix[i + 2]]);
        }
        /// <summary>
        /// Vertex normal for point k of ring i: around the ring cross along the loft, with central
        /// differences and one-sided differences at the end rings. The sign comes from comparing
        /// the ring's area vector with the loft direction, so either ring winding gives outward
        /// normals.
        /// </summary>
        static Vector3 Out(IList<Vector3[]> rings, Vector3[] mid, int i, int k)
        {
            int m = rings[i].Length, n = rings.Count;
            Vector3 ring = (i + 1 < n ? mid[i + 1] : mid[i]) - (i > 0 ? mid[i - 1] : mid[i]);
            Vector3 along = (i + 1 < n ? rings[i + 1][k] : rings[i][k]) - (i > 0 ? rings[i - 1][k] : rings[i][k]);
            Vector3 around = rings[i][(k + 1) % m] - rings[i][(k - 1 + m) % m];
            Vector3 area = Vector3.zero;
            var r = rings[i];
            // Newell's method: the summed terms form a vector along the ring's plane normal, and
            // its direction follows the ring's winding.
            for (int j = 0; j < m; j++) { Vector3 pa = r[j], pb = r[(j + 1) % m]; area += new Vector3((pa.y - pb.y) * (pa.z + pb.z), (pa.z - pb.z) * (pa.x + pb.x), (pa.x - pb.x) * (pa.y + pb.y)); }
            float s = Vector3.Dot(area, ring) >= 0f ? 1f : -1f;
            Vector3 n2 = Vector3.Cross(around, along.sqrMagnitude > 1e-12f ? along : ring) * s;
            // Degenerate tangents fall back to the direction from the centroid to the point.
            if (n2.sqrMagnitude < 1e-12f) n2 = r[k] - mid[i];
            return n2.normalized;
        }
        /// <summary>
        /// Extrudes a 2D outline with holes. Points are mapped to o + ax·x + ay·y and extruded by
        /// depth along the normalized az. The outer loop and the holes share one point list and are
        /// triangulated once for both faces. If triangulation fails, nothing is added.
        /// </summary>
        public void Prism(IList<Vector2> outer, IList<IList<Vector2>> holes, Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, float depth)
        {
            _pts.Clear(); _tri.Clear();
            var loops = new List<int>[1 + (holes != null ? holes.Count : 0)];
            loops[0] = new List<int>(outer.Count);
            foreach (var p in outer) { loops[0].Add(_pts.Count); _pts.Add(p); }
            if (holes != null)
                for (int h = 0; h < holes.Count; h++)
                {
                    loops[h + 1] = new List<int>(holes[h].Count);
                    foreach (var p in holes[h]) { loops[h + 1].Add(_pts.Count); _pts.Add(p); }
                }
            var hh = new List<List<int>>();
            for (int h = 1; h < loops.Length; h++) hh.Add(loops[h]);
            if (!SwingEarcut.Triangulate(_pts, loops[0], hh, _tri)) return;
            Vector3 nrm = Vector3.Cross(ax, ay).normalized;
            // The face normal is made to agree with the extrusion direction, so the back face
            // (front == 0) looks away from it.
            if (Vector3.Dot(nrm, az) < 0f) nrm = -nrm;
            Vector3 off = az.normalized * depth;
            for (int front = 0; front < 2; front++)
            {
                Vector3 sh = front == 0 ? Vector3.zero : off;
                Vector3 Nn = front == 0 ? -nrm : nrm;
                int[] vi = new int[_pts.Count];
                for (int i = 0; i < _pts.Count; i++) vi[i] = Vert(o + ax * _pts[i].x + ay * _pts[i].y + sh, Nn);
                for (int i = 0; i + 2 < _tri.Count; i += 3) Tri(vi[_tri[i]], vi[_tri[i + 1]], vi[_tri[i + 2]]);
            }
            // Side walls: one quad per loop edge.
            for (int b = 0; b < loops.Length; b++)
            {
                var lp = loops[b];
                float ar = SwingEarcut.Area(_pts, lp);
                bool isOuter = (b == 0);
                for (int i = 0; i < lp.Count; i++)
                {
                    Vector2 a = _pts[lp[i]], c = _pts[lp[(i + 1) % lp.Count]];
                    Vector2 e = c - a; Vector2 en = new Vector2(e.y, -e.x);
                    // The edge normal is flipped for clockwise loops (negative area) so it faces
                    // outward, and flipped again for holes so hole walls face into the hole.
                    if (ar < 0f) en = -en; if (!isOuter) en = -en;
                    Vector3 wn = (ax * en.x + ay * en.y).normalized;
                    Vector3 p1 = o + ax * a.x + ay * a.y, p2 = o + ax * c.x + ay * c.y;
                    Quad(p1, p2, p2 + off, p1 + off, wn);
                }
            }
        }
        /// <summary>
        /// n points evenly spaced around centre c, starting at angle 0, counterclockwise unless
        /// clockwise is set.
        /// </summary>
        public static Vector2[] Circle(Vector2 c, float r, int n, bool clockwise = false)
        {
            var rim = new Vector2[n];
            for (int i = 0; i < n; i++) { float t = (clockwise ? -i : i) / (float)n * Mathf.PI * 2f; rim[i] = c + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * r; }
            return rim;
        }
        /// <summary>
        /// Counterclockwise rounded rectangle: four quarter arcs of seg+1 points each, so 4(seg+1)
        /// points, and straight edges join neighbouring arcs. The radius is capped just below the
        /// smaller half extent.
        /// </summary>
        public static Vector2[] RoundRect(Vector2 c, Vector2 size, float rad, int seg)
        {
            seg = Mathf.Max(1, seg);
            Vector2 h = size * 0.5f; rad = Mathf.Min(rad, Mathf.Min(h.x, h.y) * 0.999f);
            var pts = new List<Vector2>(seg * 4 + 4);
            var cc = new[] { new Vector2(h.x - rad, -h.y + rad), new Vector2(h.x - rad, h.y - rad), new Vector2(-h.x + rad, h.y - rad), new Vector2(-h.x + rad, -h.y + rad) };
            for (int q = 0; q < 4; q++)
                for (int i = 0; i <= seg; i++)
                {
                    // Corner q sweeps from (q-1)·90° to q·90°, so corner 0 is bottom right (from
                    // -90° to 0°), then top right, top left and bottom left.
                    float a = (q - 1) * Mathf.PI * 0.5f + i / (float)seg * Mathf.PI * 0.5f;
                    pts.Add(c + cc[q] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad);
                }
            return pts.ToArray();
        }
        /// <summary>
        /// Welds the builder's own lists in place before copying, so building can continue
        /// afterwards on the welded data.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            Weld();
            var mesh = new Mesh { name = name };
            // Above 65000 vertices the 32-bit index format is used, because the default 16-bit
            // indices stop at 65535.
            if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(V); mesh.SetNormals(N); mesh.SetUVs(0, UV); mesh.SetTriangles(T, 0, true);
            return mesh;
        }
        /// <summary>
        /// Plain array copy of a finished mesh, which can be stored and replayed through Make or
        /// Add without the builder.
        /// </summary>
        public sealed class Baked { public Vector3[] v, n; public Vector2[] uv; public int[] t; }
        public Baked Bake()
        {
            Weld();
            return new Baked { v = V.ToArray(), n = N.ToArray(), uv = UV.ToArray(), t = T.ToArray() };
        }
        /// <summary>
        /// Builds a Mesh directly from the arrays, without welding.
        /// </summary>
        public static Mesh Make(Baked b, string name)
        {
            var mesh = new Mesh { name = name };
            if (b.v.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(b.v); mesh.SetNormals(b.n); mesh.SetUVs(0, b.uv); mesh.SetTriangles(b.t, 0, true);
            return mesh;
        }
        /// <summary>
        /// Appends a baked mesh transformed by m, ignoring the current frame and swatch. Normals
        /// use the inverse transpose of m, and missing normals or UVs fall back to up and zero.
        /// </summary>
        public void Add(Baked mesh, Matrix4x4 m)
        {
            var nm = m.inverse.transpose;
            int b = V.Count;
            for (int i = 0; i < mesh.v.Length; i++)
            {
                V.Add(m.MultiplyPoint3x4(mesh.v[i]));
                N.Add(i < mesh.n.Length ? nm.MultiplyVector(mesh.n[i]).normalized : Vector3.up);
                UV.Add(i < mesh.uv.Length ? mesh.uv[i] : Vector2.zero);
            }
            // A negative determinant means m mirrors the geometry, so each triangle's last two
            // indices are swapped to keep the faces pointing outward.
            bool flip = m.determinant < 0f;
            for (int i = 0; i + 2 < mesh.t.Length; i += 3)
            {
                T.Add(b + mesh.t[i]);
                if (flip) { T.Add(b + mesh.t[i + 2]); T.Add(b + mesh.t[i + 1]); }
                else { T.Add(b + mesh.t[i + 1]); T.Add(b + mesh.t[i + 2]); }
            }
        }
        /// <summary>
        /// Key: position quantized to 1/20000, normal to 1/500, and UV packed into one number in
        /// steps of 1/64.
        /// </summary>
        readonly Dictionary<(int, int, int, int, int, int, int), int> _weld = new Dictionary<(int, int, int, int, int, int, int), int>(8192);
        readonly List<int> _remap = new List<int>(8192);
        /// <summary>
        /// Merges vertices whose quantized position, normal and UV match. Kept vertices are
        /// compacted to the front of the lists in first-seen order, and T is remapped through
        /// _remap.
        /// </summary>
        void Weld()
        {
            _weld.Clear(); _remap.Clear();
            int src = V.Count, dst = 0;
            for (int i = 0; i < src; i++)
            {
                Vector3 v = V[i], n = N[i]; Vector2 u = UV[i];
                var key = (Mathf.RoundToInt(v.x * 20000f), Mathf.RoundToInt(v.y * 20000f), Mathf.RoundToInt(v.z * 20000f),
                           Mathf.RoundToInt(n.x * 500f), Mathf.RoundToInt(n.y * 500f), Mathf.RoundToInt(n.z * 500f),
                           Mathf.RoundToInt(u.x * 64f) * 64 + Mathf.RoundToInt(u.y * 64f));
                // A duplicate maps to the index of the first vertex that had the same key.
                if (_weld.TryGetValue(key, out int j)) { _remap.Add(j); continue; }
                _weld[key] = dst; _remap.Add(dst);
                // dst never exceeds i, so compacting in place only overwrites entries that have
                // already been read.
                V[dst] = v; N[dst] = n; UV[dst] = u; dst++;
            }
            V.RemoveRange(dst, src - dst); N.RemoveRange(dst, src - dst); UV.RemoveRange(dst, src - dst);
            for (int i = 0; i < T.Count; i++) T[i] = _remap[T[i]];
            _weld.Clear(); _remap.Clear();
        }
        /// <summary>
        /// Same as the Baked overload, but reads arrays from a Unity Mesh. mesh.triangles combines
        /// the indices of all submeshes.
        /// </summary>
        public void Add(Mesh mesh, Matrix4x4 m)
        {
            var mv = mesh.vertices; var mn = mesh.normals; var mu = mesh.uv; var mt = mesh.triangles;
            var nm = m.inverse.transpose;
            int b = V.Count;
            for (int i = 0; i < mv.Length; i++)
            {
                V.Add(m.MultiplyPoint3x4(mv[i]));
                N.Add(i < mn.Length ? nm.MultiplyVector(mn[i]).normalized : Vector3.up);
                UV.Add(i < mu.Length ? mu[i] : Vector2.zero);
            }
            bool flip = m.determinant < 0f;
            for (int i = 0; i + 2 < mt.Length; i += 3)
            {
                T.Add(b + mt[i]);
                if (flip) { T.Add(b + mt[i + 2]); T.Add(b + mt[i + 1]); }
                else { T.Add(b + mt[i + 1]); T.Add(b + mt[i + 2]); }
            }
        }
    }
}
