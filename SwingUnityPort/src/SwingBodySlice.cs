using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Cutting bodies along a laser's blade: a mesh is clipped by the blade's plane into the half
    /// that stays and the half that goes, the cut's outline is handed back for the flesh faces,
    /// and a split can be taken back.
    public static class SwingBodySlice
    {
        /// Slicing at all, and slicing through a trunk.
        public static bool On = true;
        public static bool Trunks = true;
        /// How long the last slice took, in milliseconds (set by Took).
        public static float LastMs;

        /// The laser's sweep: a flat fan from the eye between the directions d0 and d1, out to
        /// reach; n is the normal of its plane.
        public struct Blade
        {
            public bool ok;
            public Vector3 eye, n, d0, d1;
            public float reach;

            public Plane Plane { get { return new Plane(n, eye); } }

            /// Signed distance of p from the blade's plane.
            public float Side(Vector3 p) { return Vector3.Dot(n, p - eye); }

            /// True when p (on or near the plane) lies inside the fan, give or take pad.
            public bool Reaches(Vector3 p, float pad)
            {
                Vector3 v = p - eye;
                if (v.magnitude > reach + pad) return false;
                return Vector3.Dot(Vector3.Cross(d0.normalized, v), n) >= -pad
                    && Vector3.Dot(Vector3.Cross(v, d1.normalized), n) >= -pad;
            }

            /// True when the fan passes through the segment a-b; at is where, along its fraction.
            public bool Crosses(Vector3 a, Vector3 b, float pad, out Vector3 at, out float along)
            {
                float sa = Side(a), sb = Side(b);
                at = default(Vector3); along = 0f;
                if (sa * sb > 0f && Mathf.Abs(sa) > pad && Mathf.Abs(sb) > pad) return false;
                along = Mathf.Abs(sa - sb) > 1e-6f ? Mathf.Clamp01(sa / (sa - sb)) : 0.5f;
                at = Vector3.Lerp(a, b, along);
                return Reaches(at, pad);
            }

            /// True when the fan passes through a mesh's local box under t; at is the point of
            /// the plane nearest the box's middle.
            public bool Cuts(Transform t, Bounds local, out Vector3 at)
            {
                at = default(Vector3);
                if (t == null) return false;
                Matrix4x4 m = t.localToWorldMatrix;
                bool front = false, back = false;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    if (Side(m.MultiplyPoint3x4(c)) >= 0f) front = true; else back = true;
                }
                if (!(front && back)) return false;
                Vector3 mid = m.MultiplyPoint3x4(local.center);
                at = mid - n * Side(mid);
                float r = m.MultiplyVector(local.extents).magnitude;
                return Reaches(at, r);
            }
        }

        /// One mesh split in two: kept is the renderer that stays (now drawing keptMesh), other
        /// the new object holding the rest; edge is the cut's outline in world space, round in
        /// order, and edgeN the outward direction at each of its points.
        public sealed class Halves
        {
            public MeshRenderer kept;
            public GameObject other;
            public Mesh keptMesh;
            public readonly List<Vector3> edge = new List<Vector3>(64);
            public readonly List<Vector3> edgeN = new List<Vector3>(64);
            internal MeshFilter filter;
            internal Mesh was;
        }

        /// Splits a renderer's mesh by the plane. The renderer keeps the front side when
        /// stayFront, else the back; the other side goes to a new object under otherParent that
        /// keeps the same place in the world. Null when the plane does not divide the mesh.
        public static Halves Split(MeshRenderer mr, Plane plane, bool stayFront, Transform otherParent)
        {
            if (mr == null) return null;
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return null;
            var h = new Halves();
            var rest = new Mesh { name = mf.sharedMesh.name + " (cut off)" };
            Mesh kept = Clip(mf.sharedMesh, mr.transform.localToWorldMatrix, plane, stayFront, rest, h.edge, h.edgeN);
            if (kept == null || rest.triangles.Length == 0)
            {
                if (kept != null) Object.Destroy(kept);
                Object.Destroy(rest);
                return null;
            }
            var go = new GameObject(mr.name + " (cut off)", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
            go.transform.localScale = mr.transform.lossyScale;
            go.transform.SetParent(otherParent, true);
            go.GetComponent<MeshFilter>().sharedMesh = rest;
            go.GetComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            h.kept = mr;
            h.other = go;
            h.keptMesh = kept;
            h.filter = mf;
            h.was = mf.sharedMesh;
            mf.sharedMesh = kept;
            return h;
        }

        /// Takes a split back: the renderer draws its whole mesh again and the cut-off half,
        /// unless it was handed away (other set to null), is destroyed.
        public static void Unsplit(Halves h)
        {
            if (h == null) return;
            if (h.filter != null && h.was != null) h.filter.sharedMesh = h.was;
            if (h.other != null) Object.Destroy(h.other);
            if (h.keptMesh != null) Object.Destroy(h.keptMesh);
            h.other = null;
            h.keptMesh = null;
        }

        /// Clips a mesh (placed in the world by toWorld) to one side of the plane: the front when
        /// keepFront, else the back. The triangles of the other side go into rest when it is
        /// given. rim and rimN take the cut's outline and its outward directions. Null when the
        /// plane does not cross the mesh.
        public static Mesh Clip(Mesh mesh, Matrix4x4 toWorld, Plane plane, bool keepFront, Mesh rest, List<Vector3> rim, List<Vector3> rimN)
        {
            if (mesh == null) return null;
            var v = mesh.vertices;
            if (v.Length == 0) return null;
            var nrm = mesh.normals;
            var uv = mesh.uv;
            var col = mesh.colors;
            bool hasN = nrm.Length == v.Length, hasUv = uv.Length == v.Length, hasC = col.Length == v.Length;
            var d = new float[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                float s = plane.GetDistanceToPoint(toWorld.MultiplyPoint3x4(v[i]));
                d[i] = keepFront ? s : -s;
            }
            int subs = Mathf.Max(1, mesh.subMeshCount);
            var keep = new Part(subs, hasN, hasUv, hasC);
            var gone = new Part(subs, hasN, hasUv, hasC);
            var segs = new List<Vector3>(128);
            bool anyKept = false, anyGone = false;
            for (int s = 0; s < subs; s++)
            {
                var tri = mesh.GetTriangles(s);
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                    bool ia = d[a] >= 0f, ib = d[b] >= 0f, ic = d[c] >= 0f;
                    if (ia && ib && ic) { keep.Whole(s, v, nrm, uv, col, a, b, c); anyKept = true; continue; }
                    if (!ia && !ib && !ic) { gone.Whole(s, v, nrm, uv, col, a, b, c); anyGone = true; continue; }
                    anyKept = anyGone = true;
                    // Rotate so the lone vertex (the one on its own side) comes first.
                    int lone, p, q;
                    if (ia != ib && ia != ic) { lone = a; p = b; q = c; }
                    else if (ib != ia && ib != ic) { lone = b; p = c; q = a; }
                    else { lone = c; p = a; q = b; }
                    float tp = d[lone] / (d[lone] - d[p]), tq = d[lone] / (d[lone] - d[q]);
                    Vert xp = Vert.Lerp(v, nrm, uv, col, lone, p, tp), xq = Vert.Lerp(v, nrm, uv, col, lone, q, tq);
                    Part single = d[lone] >= 0f ? keep : gone, pair = d[lone] >= 0f ? gone : keep;
                    single.Tri(s, Vert.Of(v, nrm, uv, col, lone), xp, xq);
                    pair.Tri(s, xp, Vert.Of(v, nrm, uv, col, p), Vert.Of(v, nrm, uv, col, q));
                    pair.Tri(s, xp, Vert.Of(v, nrm, uv, col, q), xq);
                    segs.Add(toWorld.MultiplyPoint3x4(xp.p));
                    segs.Add(toWorld.MultiplyPoint3x4(xq.p));
                }
            }
            if (!anyKept || !anyGone) return null;
            if (rest != null) gone.Into(rest);
            var made = new Mesh { name = mesh.name + " (cut)" };
            keep.Into(made);
            if (rim != null) Outline(segs, plane.normal, rim, rimN);
            return made;
        }

        /// The cut's points, each once, in order round their middle.
        private static void Outline(List<Vector3> segs, Vector3 n, List<Vector3> rim, List<Vector3> rimN)
        {
            rim.Clear();
            if (rimN != null) rimN.Clear();
            for (int i = 0; i < segs.Count; i++)
            {
                bool seen = false;
                for (int j = 0; j < rim.Count && !seen; j++) seen = (rim[j] - segs[i]).sqrMagnitude < 1e-8f;
                if (!seen) rim.Add(segs[i]);
            }
            if (rim.Count == 0) return;
            Vector3 mid = Middle(rim);
            Vector3 ax = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 ay = Vector3.Cross(n, ax);
            rim.Sort((x, y) =>
                Mathf.Atan2(Vector3.Dot(x - mid, ay), Vector3.Dot(x - mid, ax))
                    .CompareTo(Mathf.Atan2(Vector3.Dot(y - mid, ay), Vector3.Dot(y - mid, ax))));
            if (rimN == null) return;
            for (int i = 0; i < rim.Count; i++)
            {
                Vector3 o = rim[i] - mid;
                o -= n * Vector3.Dot(o, n);
                rimN.Add(o.sqrMagnitude > 1e-10f ? o.normalized : ax);
            }
        }

        /// The average of a set of points.
        public static Vector3 Middle(List<Vector3> pts)
        {
            if (pts == null || pts.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < pts.Count; i++) sum += pts[i];
            return sum / pts.Count;
        }

        /// For each split, whether its cut lies inside another one of the same swing (a body
        /// under its clothes): its outline's middle is within a wider outline.
        public static bool[] Under(List<Halves> all)
        {
            var under = new bool[all != null ? all.Count : 0];
            for (int i = 0; i < under.Length; i++)
            {
                var a = all[i];
                if (a == null || a.edge.Count == 0) continue;
                Vector3 ma = Middle(a.edge);
                float ra = Spread(a.edge, ma);
                for (int j = 0; j < under.Length && !under[i]; j++)
                {
                    var b = all[j];
                    if (j == i || b == null || b.edge.Count == 0) continue;
                    Vector3 mb = Middle(b.edge);
                    float rb = Spread(b.edge, mb);
                    under[i] = rb > ra && (ma - mb).magnitude + ra <= rb * 1.05f;
                }
            }
            return under;
        }

        private static float Spread(List<Vector3> pts, Vector3 mid)
        {
            float r = 0f;
            for (int i = 0; i < pts.Count; i++) r = Mathf.Max(r, (pts[i] - mid).magnitude);
            return r;
        }

        /// Lets a cut-off piece fall free: out of its body, with a box to collide with (not with
        /// the body it left) and the velocity and kick given.
        public static void Loose(GameObject piece, Vector3 velocity, Vector3 kick, Transform from)
        {
            if (piece == null) return;
            piece.transform.SetParent(null, true);
            var mf = piece.GetComponent<MeshFilter>();
            var box = piece.GetComponent<BoxCollider>() ?? piece.AddComponent<BoxCollider>();
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds b = mf.sharedMesh.bounds;
                box.center = b.center;
                box.size = Vector3.Max(b.size, Vector3.one * 0.02f);
            }
            var rb = piece.GetComponent<Rigidbody>() ?? piece.AddComponent<Rigidbody>();
            Vector3 s = box.size;
            Vector3 ws = piece.transform.lossyScale;
            // Flesh at about 1000 kg per cubic metre, never under 0.2 kg.
            rb.mass = Mathf.Max(0.2f, Mathf.Abs(s.x * ws.x * s.y * ws.y * s.z * ws.z) * 1000f);
            rb.linearVelocity = velocity + kick;
            if (from != null)
                foreach (var c in from.GetComponentsInChildren<Collider>())
                    if (c != null && c != box) Physics.IgnoreCollision(box, c, true);
        }

        /// The cut glows where the beam burned it: a short-lived ember light at the middle of
        /// the outline, on each side of the cut (a and b), as large as size.
        public static void Sear(List<Vector3> edge, Vector3 n, Transform a, Transform b, float size)
        {
            if (edge == null || edge.Count == 0) return;
            Vector3 mid = Middle(edge);
            Ember(a, mid + n * 0.01f, size);
            Ember(b, mid - n * 0.01f, size);
        }

        private static void Ember(Transform onto, Vector3 at, float size)
        {
            if (onto == null) return;
            var go = new GameObject("Seared cut");
            go.transform.position = at;
            go.transform.SetParent(onto, true);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.45f, 0.15f);
            l.range = Mathf.Max(0.1f, size);
            l.intensity = 2f;
            // An ember fades out within a second.
            Object.Destroy(go, 0.8f);
        }

        /// Gives a collider the mesh of what is left of its part.
        public static void CookLater(MeshCollider c, Mesh mesh)
        {
            if (c != null && mesh != null) c.sharedMesh = mesh;
        }

        /// Notes how long a slice took since the timestamp t0 (Stopwatch ticks).
        public static void Took(long t0)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            LastMs = (float)((now - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        private struct Vert
        {
            public Vector3 p, n;
            public Vector2 uv;
            public Color c;

            public static Vert Of(Vector3[] v, Vector3[] n, Vector2[] uv, Color[] c, int i)
            {
                return new Vert
                {
                    p = v[i],
                    n = n.Length == v.Length ? n[i] : Vector3.zero,
                    uv = uv.Length == v.Length ? uv[i] : Vector2.zero,
                    c = c.Length == v.Length ? c[i] : Color.white
                };
            }

            public static Vert Lerp(Vector3[] v, Vector3[] n, Vector2[] uv, Color[] c, int a, int b, float t)
            {
                Vert x = Of(v, n, uv, c, a), y = Of(v, n, uv, c, b);
                return new Vert
                {
                    p = Vector3.Lerp(x.p, y.p, t),
                    n = Vector3.Lerp(x.n, y.n, t).normalized,
                    uv = Vector2.Lerp(x.uv, y.uv, t),
                    c = Color.Lerp(x.c, y.c, t)
                };
            }
        }

        /// One side of a clip, built up triangle by triangle.
        private sealed class Part
        {
            private readonly List<Vector3> _v = new List<Vector3>(256), _n = new List<Vector3>(256);
            private readonly List<Vector2> _uv = new List<Vector2>(256);
            private readonly List<Color> _c = new List<Color>(256);
            private readonly List<int>[] _tri;
            private readonly bool _hasN, _hasUv, _hasC;

            public Part(int subs, bool hasN, bool hasUv, bool hasC)
            {
                _tri = new List<int>[subs];
                for (int i = 0; i < subs; i++) _tri[i] = new List<int>(256);
                _hasN = hasN; _hasUv = hasUv; _hasC = hasC;
            }

            public void Whole(int s, Vector3[] v, Vector3[] n, Vector2[] uv, Color[] c, int a, int b, int d)
            {
                Tri(s, Vert.Of(v, n, uv, c, a), Vert.Of(v, n, uv, c, b), Vert.Of(v, n, uv, c, d));
            }

            public void Tri(int s, Vert a, Vert b, Vert c)
            {
                Add(s, a); Add(s, b); Add(s, c);
            }

            private void Add(int s, Vert x)
            {
                _tri[s].Add(_v.Count);
                _v.Add(x.p); _n.Add(x.n); _uv.Add(x.uv); _c.Add(x.c);
            }

            public void Into(Mesh m)
            {
                if (_v.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(_v);
                if (_hasN) m.SetNormals(_n);
                if (_hasUv) m.SetUVs(0, _uv);
                if (_hasC) m.SetColors(_c);
                m.subMeshCount = _tri.Length;
                for (int s = 0; s < _tri.Length; s++) m.SetTriangles(_tri[s], s);
                if (!_hasN) m.RecalculateNormals();
                m.RecalculateBounds();
            }
        }
    }
}
