/*
 * Collects vertex positions, per-vertex colours and triangle indices in three lists, then packs
 * them into one Unity Mesh. Blob, Box and Strut each add new vertices and index them from the
 * vertex count at entry, so shapes never share vertices. Box and Strut build their faces through
 * Quad, and Blob builds its triangles through Tri. Both helpers choose the winding so that
 * triangles face outward, because Make derives normals from that winding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // ParkShape: an incremental triangle builder. Vertices carry a colour each,
    // indices are wound consistently, and Make turns the lot into one Mesh.
    internal sealed class ParkShape
    {
        /// <summary>
        /// Positions and colours stay index-aligned: every add to _v is matched by one add to _c,
        /// so SetColors gets one colour per vertex.
        /// </summary>
        private readonly List<Vector3> _v = new List<Vector3>(512);
        private readonly List<Color> _c = new List<Color>(512);
        private readonly List<int> _t = new List<int>(1536);
        /// <summary>
        /// A latitude x longitude sphere, outward wound whatever the axis scales.
        /// </summary>
        public void Blob(Vector3 at, Vector3 r, Color col, int lat = 5, int lon = 8)
        {
            // The rings are stored row by row from this base index, with lon vertices per ring and
            // lat+1 rings: lat 5 and lon 8 give 48 vertices.
            int a = _v.Count;
            for (int i = 0; i <= lat; i++)
            {
                // v runs from 0 to PI, so rings 0 and lat collapse to a single pole point repeated
                // lon times.
                float v = Mathf.PI * i / lat;
                for (int j = 0; j < lon; j++)
                {
                    float u = Mathf.PI * 2 * j / lon;
                    _v.Add(at + new Vector3(Mathf.Sin(v) * Mathf.Cos(u) * r.x, Mathf.Cos(v) * r.y,
                        Mathf.Sin(v) * Mathf.Sin(u) * r.z));
                    _c.Add(col);
                }
            }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    // p and q lie on ring i, and w and s on ring i+1. The modulo wraps the last
                    // column to the first: with lon 8, j 7 pairs with column 0.
                    int p = a + i * lon + j, q = a + i * lon + (j + 1) % lon;
                    int w = a + (i + 1) * lon + (j + 1) % lon, s = a + (i + 1) * lon + j;
                    // Each cell is split into two triangles; next to a pole one of them is
                    // degenerate, and Tri drops it.
                    Tri(p, q, w, at);
                    Tri(p, w, s, at);
                }
        }

        // One triangle, its winding judged OUTWARD from the blob's centre.
        private void Tri(int a, int b, int c, Vector3 centre)
        {
            Vector3 n = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
            if (n.sqrMagnitude < 1e-14f) return;                                // the three sites of a pole
            Vector3 outward = (_v[a] + _v[b] + _v[c]) / 3f - centre;
            if (Vector3.Dot(n, outward) < 0f) { _t.Add(a); _t.Add(c); _t.Add(b); }
            else { _t.Add(a); _t.Add(b); _t.Add(c); }
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Color col)
        {
            // If a, b, c turn against the normal n, swapping b and d reverses the order, so both
            // fan triangles (a,b,c) and (a,c,d) face n.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f) { Vector3 s = b; b = d; d = s; }
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            _c.Add(col); _c.Add(col); _c.Add(col); _c.Add(col);
            _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
        }

        public void Box(Vector3 at, Vector3 size, Quaternion rot, Color col)
        {
            // P maps corner signs of plus or minus one to points along the rotated axes;
            // P(1,-1,-1) is the right, bottom, back corner.
            Vector3 ex = rot * Vector3.right, ey = rot * Vector3.up, ez = rot * Vector3.forward;
            float hx = size.x * .5f, hy = size.y * .5f, hz = size.z * .5f;
            Vector3 P(float a, float b, float d) => at + ex * (a * hx) + ey * (b * hy) + ez * (d * hz);
            // Quad enforces each face's winding against the normal given here, so the corner order
            // only needs to go around the face.
            Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), ex, col);
            Quad(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), -ex, col);
            Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), ey, col);
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), -ey, col);
            Quad(P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), ez, col);
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), -ez, col);
        }

        // A square-section bar between two points.
        public void Strut(Vector3 a, Vector3 b, float thick, Color col)
        {
            Vector3 d = b - a; float len = d.magnitude;
            if (len < 1e-5f) return;
            d /= len;
            // The helper axis is switched when d is nearly vertical, which keeps the cross product
            // away from zero. s1 and s2 are perpendicular half-thickness offsets.
            Vector3 s1 = Vector3.Cross(Mathf.Abs(d.y) > .95f ? Vector3.right : Vector3.up, d).normalized * (thick * .5f);
            Vector3 s2 = Vector3.Cross(d, s1).normalized * (thick * .5f);
            Vector3 p0 = a - s1 - s2, p1 = a + s1 - s2, p2 = a + s1 + s2, p3 = a - s1 + s2;
            Vector3 q0 = b - s1 - s2, q1 = b + s1 - s2, q2 = b + s1 + s2, q3 = b - s1 + s2;
            Quad(p0, p1, q1, q0, -s2, col); Quad(p1, p2, q2, q1, s1, col);
            Quad(p2, p3, q3, q2, s2, col); Quad(p3, p0, q0, q3, -s1, col);
            // These are the end caps, facing back along the bar at a and forward at b.
            Quad(p0, p3, p2, p1, -d, col); Quad(q0, q1, q2, q3, d, col);
        }

        public Mesh Make(string name)
        {
            Mesh m = new Mesh { name = name };
            // Past this count, indices switch to 32 bits, since 16-bit indices stop at 65535.
            if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(_v); m.SetColors(_c); m.SetTriangles(_t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
