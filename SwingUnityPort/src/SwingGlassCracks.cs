using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Crack webs on glass: a star of jagged spokes and broken rings laid flat on the pane at the
    /// point struck, its size and spoke count set by what struck it and kept inside the pane.
    /// </summary>
    public static class SwingGlassCracks
    {
        /// <summary>What made the hole; heavier rounds spread a wider, busier web.</summary>
        public enum Round { Pistol, Rifle, Sniper, Pellet, Shotgun, Autocannon, Magnum, Hammer, Heavy, Light }

        const float Line = 0.0025f;   // half width of a crack line, metres
        static Material _mat;

        static void Shape(Round r, out float radius, out int spokes, out int rings)
        {
            switch (r)
            {
                case Round.Pellet: radius = 0.07f; spokes = 5; rings = 1; break;
                case Round.Pistol: radius = 0.12f; spokes = 7; rings = 1; break;
                case Round.Light: radius = 0.14f; spokes = 6; rings = 1; break;
                case Round.Shotgun: radius = 0.15f; spokes = 8; rings = 2; break;
                case Round.Rifle: radius = 0.17f; spokes = 9; rings = 2; break;
                case Round.Magnum: radius = 0.2f; spokes = 10; rings = 2; break;
                case Round.Sniper: radius = 0.24f; spokes = 12; rings = 2; break;
                case Round.Hammer: radius = 0.28f; spokes = 11; rings = 3; break;
                case Round.Autocannon: radius = 0.32f; spokes = 13; rings = 3; break;
                default: radius = 0.36f; spokes = 14; rings = 3; break;   // Heavy
            }
        }

        /// <summary>
        /// Lays a web at <paramref name="at"/> facing <paramref name="normal"/>, parented to
        /// <paramref name="parent"/>, no wider than the pane's box allows. Null when the pane
        /// leaves no room for one.
        /// </summary>
        public static GameObject Hole(Transform parent, Bounds pane, Vector3 normal, Vector3 at, Round round)
        {
            Vector3 n = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.forward;
            Shape(round, out float radius, out int spokes, out int rings);
            // The web is kept within the pane: no wider than the pane's largest side across the normal.
            Vector3 e = pane.extents;
            float across = Mathf.Max(
                new Vector3(e.x * (1f - Mathf.Abs(n.x)), e.y * (1f - Mathf.Abs(n.y)), e.z * (1f - Mathf.Abs(n.z))).magnitude,
                0.01f);
            radius = Mathf.Min(radius, across);
            if (radius < 0.005f) return null;

            Vector3 right = Vector3.Cross(Mathf.Abs(n.y) < 0.95f ? Vector3.up : Vector3.forward, n).normalized;
            Vector3 up = Vector3.Cross(n, right);
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var ends = new Vector3[spokes, rings + 1];
            for (int s = 0; s < spokes; s++)
            {
                float a = (s + Random.Range(-0.3f, 0.3f)) / spokes * Mathf.PI * 2f;
                float len = radius * Random.Range(0.6f, 1f);
                Vector3 prev = Vector3.zero;
                for (int k = 1; k <= rings + 1; k++)
                {
                    float d = len * k / (rings + 1);
                    float bend = a + Random.Range(-0.12f, 0.12f);
                    Vector3 p = new Vector3(Mathf.Cos(bend), Mathf.Sin(bend), 0f) * d;
                    Segment(verts, tris, prev, p);
                    if (k <= rings) ends[s, k] = p;
                    prev = p;
                }
            }
            // Broken rings: most neighbouring spokes are joined at each ring, a few gaps left.
            for (int k = 1; k <= rings; k++)
                for (int s = 0; s < spokes; s++)
                    if (Random.value < 0.75f) Segment(verts, tris, ends[s, k], ends[(s + 1) % spokes, k]);

            var mesh = new Mesh { name = "Glass crack" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("Glass crack");
            go.transform.SetParent(parent, false);
            go.transform.position = at + n * 0.001f;
            go.transform.rotation = Quaternion.LookRotation(-n, up);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (_mat == null)
                _mat = new Material(Shader.Find("Sprites/Default")) { name = "Glass crack", color = new Color(1f, 1f, 1f, 0.75f) };
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>A thin flat quad from a to b in the web's plane, seen from both sides.</summary>
        static void Segment(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            if (d.sqrMagnitude < 1e-10f) return;
            Vector3 side = new Vector3(-d.y, d.x, 0f).normalized * Line;
            int i = verts.Count;
            verts.Add(a - side); verts.Add(a + side); verts.Add(b + side); verts.Add(b - side);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
        }
    }
}
