/*
 * Kit3 collects vertex, normal, UV and index lists, and Build turns them into one Mesh. Every
 * shape helper (Face, Box, Prism, Card, FloorTile) ends in Quad or Tri, which place points through
 * P and pick triangle winding from the given normal. Bake appends an existing mesh re-expressed in
 * another transform's space. Lamp and Dest record in _dir the span of vertices they just wrote.
 * The remaining nested types only hold state for the outer behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSubwayTrain : MonoBehaviour
    {

        private enum Phase { Docked, Chime, Closing, Depart, Transit, Arrive, Opening, Halt, Resume, Held }

    #region Mesh kit

        internal sealed partial class Kit3
        {
            /// <summary>
            /// Each point added by Quad and Tri passes through here, shifted by o and then divided
            /// by U; Bake does not use it.
            /// </summary>
            private Vector3 P(Vector3 p) { return (o + p) / U; }
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nrm, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {   int i = _v.Count; Vector3 A = P(a), B = P(b), C = P(c), D = P(d);
                _v.Add(A); _v.Add(B); _v.Add(C); _v.Add(D); _n.Add(nrm); _n.Add(nrm); _n.Add(nrm); _n.Add(nrm);
                _uv.Add(ua); _uv.Add(ub); _uv.Add(uc); _uv.Add(ud);
                // Winding is chosen after P so the triangle's cross-product normal points along
                // nrm. For example, A=(0,0,0), B=(1,0,0), C=(1,1,0) give a cross of (0,0,1), so
                // nrm=(0,0,1) keeps the order i,i+1,i+2 and nrm=(0,0,-1) swaps it.
                if (Vector3.Dot(Vector3.Cross(B - A, C - A), nrm) >= 0f) { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3); }
                else                                                     { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); _t.Add(i); _t.Add(i + 3); _t.Add(i + 2); } }
            public void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nrm, int cell)
            {   Vector2 u = Sw.Uv(cell);            // a plain face never has to repeat
                Quad(a, b, c, d, nrm, u, u, u, u); }
            public void Box(Vector3 c, Vector3 size, int cell) { Box(c, size, Quaternion.identity, cell); }
            public void Box(Vector3 c, Vector3 size, Quaternion q, int cell)
            {   Vector3 x = q * new Vector3(size.x * 0.5f, 0, 0), y = q * new Vector3(0, size.y * 0.5f, 0), z = q * new Vector3(0, 0, size.z * 0.5f);
                Side(c + x, y, z, x, cell); Side(c - x, y, z, -x, cell); Side(c + y, x, z, y, cell);
                Side(c - y, x, z, -y, cell); Side(c + z, x, y, z, cell); Side(c - z, x, y, -z, cell); }
            /// <summary>
            /// Because of this check, a box of size (2,0,2) keeps only its two ±y faces: the ±x and
            /// ±z faces would each span a zero y vector and are skipped.
            /// </summary>
            private void Side(Vector3 m, Vector3 u, Vector3 w, Vector3 outward, int cell)
            {   if (u.sqrMagnitude < 1e-10f || w.sqrMagnitude < 1e-10f) return;        // a multiplication can leave something tiny where a 0 was
                Face(m - u - w, m + u - w, m + u + w, m - u + w, outward.normalized, cell); }

            public void Prism(Vector3 a, Vector3 b, float r, int sides, int cell, bool caps)
            {   Vector3 d = b - a; if (d.sqrMagnitude < 1e-8f) return;
                // Right is used once the axis is within about 26 degrees of vertical (|y| > 0.9),
                // so the cross product never nears zero; u and w come out unit length and
                // perpendicular, so corners lie at radius r.
                Vector3 axis = d.normalized, u = Vector3.Cross(axis, Mathf.Abs(axis.y) > .9f ? Vector3.right : Vector3.up).normalized, w = Vector3.Cross(axis, u);
                Vector2 uv = Sw.Uv(cell);
                for (int i = 0; i < sides; i++)
                {   float p0 = i * Mathf.PI * 2 / sides, p1 = (i + 1) * Mathf.PI * 2 / sides, pm = (p0 + p1) * 0.5f;
                    Vector3 o0 = (u * Mathf.Cos(p0) + w * Mathf.Sin(p0)) * r, o1 = (u * Mathf.Cos(p1) + w * Mathf.Sin(p1)) * r;
                    Vector3 nrm = u * Mathf.Cos(pm) + w * Mathf.Sin(pm);
                    Quad(a + o0, a + o1, b + o1, b + o0, nrm, uv, uv, uv, uv);
                    // Each cap triangle fans from the centre point; Tri fixes the winding whatever
                    // the corner order.
                    if (caps) { Tri(a, a + o1, a + o0, -axis, uv); Tri(b, b + o0, b + o1, axis, uv); } } }
            private void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 nrm, Vector2 u)
            {   int i = _v.Count; Vector3 A = P(a), B = P(b), C = P(c);
                _v.Add(A); _v.Add(B); _v.Add(C); _n.Add(nrm); _n.Add(nrm); _n.Add(nrm); _uv.Add(u); _uv.Add(u); _uv.Add(u);
                if (Vector3.Dot(Vector3.Cross(B - A, C - A), nrm) >= 0f) { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); }
                else                                                     { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); } }
            public void Card(Vector3 c, Vector3 nrm, Vector3 upDir, float halfW, float halfH, Rect uv)
            {   Vector3 n = nrm.normalized, up = (upDir - Vector3.Dot(upDir, n) * n).normalized;
                Vector3 e = Vector3.Cross(n, up).normalized * halfW, v = up * halfH;
                Quad(c - e - v, c + e - v, c + e + v, c - e + v, n,
                    new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin), new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMin, uv.yMax)); }
            /// <summary>
            /// The quad lies at height a.y between a.xz and b.xz, and b.y is ignored; U follows x
            /// and V follows z.
            /// </summary>
            public void FloorTile(Vector3 a, Vector3 b, Rect uv)                                      // y is HEIGHT here
            {   Quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, a.y, a.z),
                    Vector3.up, new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin)); }
            public void Lamp(Vector3 c, Vector3 size, int cab, int lead, int trail)
            {   int b = _v.Count; Box(c, size, lead); _dir.Add((b, _v.Count - b, cab, lead, trail, false)); }
            public void Dest(Vector3 c, Vector3 nrm, float halfW, float halfH)
            {   int b = _v.Count; Card(c, nrm, Vector3.up, halfW, halfH, Atlas.Uptown); _dir.Add((b, _v.Count - b, 0, 0, 0, true)); }
            public void Bake(Mesh m, Transform src, Transform into, Vector4 st)
            {   var sv = m.vertices; var sn = m.normals; var sU = m.uv; var tris = m.triangles; int b = _v.Count;
                for (int i = 0; i < sv.Length; i++)
                {   _v.Add(into.InverseTransformPoint(src.TransformPoint(sv[i])));
                    _n.Add(into.InverseTransformDirection(src.TransformDirection(sn[i])).normalized);
                    Vector2 u = i < sU.Length ? sU[i] : Vector2.zero;
                    // st scales and then offsets: u=(0.5,0.5) with st=(0.5,0.5,0.25,0) gives
                    // (0.5,0.25); vertices without a UV get zero.
                    _uv.Add(new Vector2(u.x * st.x + st.z, u.y * st.y + st.w)); }
                // The source indices start at zero, so each one is shifted by b, the first vertex
                // appended here.
                for (int i = 0; i < tris.Length; i++) _t.Add(b + tris[i]);
            }
            public Mesh Build(string name, bool keepReadable = false)
            {   var m = new Mesh { name = name }; if (_v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(_v); m.SetNormals(_n); m.SetUVs(0, _uv); m.SetTriangles(_t, 0);
                // UploadMeshData(true) drops the CPU copy, leaving the mesh unreadable; the lists
                // are not cleared, so a second Build includes everything again.
                m.RecalculateBounds(); if (!keepReadable) m.UploadMeshData(true); return m; } }

    #endregion

        public struct Leaf { public Transform t; public int sign; }

        private struct Spring { public float x; public float v; }

        private sealed class Crew
        {
            /// <summary>
            /// cab starts at 1, and riders is sized for three seats.
            /// </summary>
            public SwingCabCrew.Seat driver; public int cab = 1;
            public readonly List<SwingCabCrew.Seat> riders = new List<SwingCabCrew.Seat>(3);
        }

        private sealed class CarCut
        {   public Rig rig; public Car car; public Transform frame; public float cz, halfLen, halfWide;
            public bool cut; public readonly List<Renderer> hid = new List<Renderer>(32);
            public readonly List<Collider> off = new List<Collider>(16); }

        private sealed class Rig
        {
            public int index;
            public Transform root; public Rigidbody body;
            public Vector3 anchorLocal;
            public List<Leaf> leaves;
            public float builtSlide;

            public Vector3 origin;
            public float hallHalfW, hallHalfD, ceilY;
            public float runOut;
            public float floorY, topY, halfLen, halfWide, innerHalf;
            public Crew crew;
            public Kit kit;
        }
    }
}
