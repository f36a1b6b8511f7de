using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The builders' shapes. The engine's primitive meshes are shared one per type (Cube, Sphere,
    /// Cylinder two units tall, Capsule, Quad), pieces made from them carry a filter and a
    /// renderer but no collider (each caller adds the one it wants), and the rounded box and the
    /// taper are built as new meshes to the size asked for.
    public static class SwingPrimitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _shared = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Cube => Of(PrimitiveType.Cube);
        public static Mesh Sphere => Of(PrimitiveType.Sphere);
        public static Mesh Cylinder => Of(PrimitiveType.Cylinder);
        public static Mesh Capsule => Of(PrimitiveType.Capsule);
        public static Mesh Quad => Of(PrimitiveType.Quad);

        /// The engine's own mesh for a primitive type, taken once from a throwaway object.
        public static Mesh Of(PrimitiveType type)
        {
            if (_shared.TryGetValue(type, out Mesh m) && m != null) return m;
            GameObject tmp = GameObject.CreatePrimitive(type);
            m = tmp.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(tmp);
            _shared[type] = m;
            return m;
        }

        /// A piece of the given primitive under a parent (null: at the top), with the material.
        public static Transform Create(Transform parent, string name, PrimitiveType type, Material m)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = Of(type);
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }

        /// A box of the given size centred on its origin, its edges and corners rounded to the
        /// radius. `rings` bands run pole to pole and `segments` around, split evenly between
        /// the two halves and the four quarters so the flat faces stay flat.
        public static Mesh RoundedBox(Vector3 size, float radius, int rings, int segments)
        {
            Vector3 half = size * 0.5f;
            float r = Mathf.Clamp(radius, 0f, Mathf.Min(half.x, Mathf.Min(half.y, half.z)));
            Vector3 core = half - Vector3.one * r;
            int q = Mathf.Max(1, rings / 2), s = Mathf.Max(1, segments / 4);
            int cols = 4 * (s + 1);
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            for (int h = 0; h < 2; h++)
            {
                for (int i = 0; i <= q; i++)
                {
                    float phi = (h + (float)i / q) * Mathf.PI * 0.5f;
                    float sy = h == 0 ? 1f : -1f;
                    for (int c = 0; c < 4; c++)
                    {
                        for (int j = 0; j <= s; j++)
                        {
                            float th = (c + (float)j / s) * Mathf.PI * 0.5f;
                            float mid = (c + 0.5f) * Mathf.PI * 0.5f;
                            Vector3 d = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                            Vector3 o = new Vector3(Mathf.Sign(Mathf.Cos(mid)) * core.x, sy * core.y, Mathf.Sign(Mathf.Sin(mid)) * core.z);
                            v.Add(o + d * r);
                            n.Add(d);
                            uv.Add(new Vector2((c + (float)j / s) / 4f, 1f - (h + (float)i / q) / 2f));
                        }
                    }
                }
            }
            var tri = new List<int>();
            int rows = 2 * (q + 1);
            for (int i = 0; i < rows - 1; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    int a = i * cols + j, b = i * cols + (j + 1) % cols;
                    int c = a + cols, d = b + cols;
                    tri.Add(a); tri.Add(b); tri.Add(c);
                    tri.Add(b); tri.Add(d); tri.Add(c);
                }
            }
            // The flat top and bottom between the four corner poles.
            int last = (rows - 1) * cols;
            tri.AddRange(new[] { 0, 3 * (s + 1), 2 * (s + 1), 0, 2 * (s + 1), s + 1 });
            tri.AddRange(new[] { last, last + s + 1, last + 2 * (s + 1), last, last + 2 * (s + 1), last + 3 * (s + 1) });
            var m = new Mesh { name = "RoundedBox" };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        /// A frustum along y: the base is size.x by size.z at -size.y/2, the top is topX by topZ
        /// at +size.y/2 and moved shiftZ along z. Each of its six faces has its own four corners.
        public static Mesh Taper(Vector3 size, float topX, float topZ, float shiftZ)
        {
            float hy = size.y * 0.5f;
            Vector3[] c =
            {
                new Vector3(-size.x * 0.5f, -hy, -size.z * 0.5f), new Vector3(size.x * 0.5f, -hy, -size.z * 0.5f),
                new Vector3(size.x * 0.5f, -hy, size.z * 0.5f), new Vector3(-size.x * 0.5f, -hy, size.z * 0.5f),
                new Vector3(-topX * 0.5f, hy, shiftZ - topZ * 0.5f), new Vector3(topX * 0.5f, hy, shiftZ - topZ * 0.5f),
                new Vector3(topX * 0.5f, hy, shiftZ + topZ * 0.5f), new Vector3(-topX * 0.5f, hy, shiftZ + topZ * 0.5f),
            };
            int[][] faces =
            {
                new[] { 0, 1, 2, 3 }, new[] { 4, 7, 6, 5 }, new[] { 0, 4, 5, 1 },
                new[] { 1, 5, 6, 2 }, new[] { 2, 6, 7, 3 }, new[] { 3, 7, 4, 0 },
            };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            foreach (int[] f in faces)
            {
                int b = v.Count;
                foreach (int k in f) v.Add(c[k]);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var m = new Mesh { name = "Taper" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
