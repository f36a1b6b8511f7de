using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Breaks the windows drawn on building shells. A hit is looked up in the shell's pane grid
    /// (authored panes, box facades or crown tapers); the pane it lies in is knocked out once,
    /// leaving a dark opening over the pane and a fall of shards, and every later hit on that
    /// pane goes through the open hole. The sweep home mends them all.
    /// </summary>
    public static class SwingWindowBreak
    {
        /// <summary>A pane's outline in world space, for panes that are not plain rectangles.</summary>
        public sealed class Shape
        {
            public readonly List<Vector3> p = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> c = new List<Vector2>();
            public readonly List<int> tris = new List<int>();
            public Vector2 half;

            public void Clear()
            {
                p.Clear(); n.Clear(); c.Clear(); tris.Clear();
                half = Vector2.zero;
            }
        }

        /// <summary>The last TryBreak that broke found the pane already open.</summary>
        public static bool LastWasOpen { get; private set; }

        static readonly Dictionary<(int, Vector3Int), GameObject> _open = new Dictionary<(int, Vector3Int), GameObject>();
        static Material _dark;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _open.Clear(); LastWasOpen = false; }

        /// <summary>
        /// Breaks the window the hit lies in. True when the hit was on a window, new or already
        /// open (then LastWasOpen is set); false when it struck wall.
        /// </summary>
        public static bool TryBreak(RaycastHit hit, Vector3 dir)
        {
            LastWasOpen = false;
            Collider col = hit.collider;
            if (col == null) return false;
            Vector3 centre, right, normal;
            float hw, hh;
            Shape shape = null;
            bool found = false;
            var panes = col.GetComponent<SwingShellPanes>();
            var tower = col.GetComponent<SwingShellTowerGlass>();
            var facade = col.GetComponent<SwingFacadeWindows>();
            if (panes != null) found = panes.TryRect(panes.FindAt(hit.point), out centre, out right, out hw, out hh, out normal);
            else if (tower != null) found = tower.TryRect(hit.point, hit.normal, out centre, out right, out hw, out hh, out normal);
            else if (facade != null) found = facade.TryRect(hit.point, hit.normal, out centre, out right, out hw, out hh, out normal);
            else
            {
                var taper = col.GetComponent<SwingTaperWindows>();
                if (taper != null && taper.TryRect(hit.point, out centre, out right, out hw, out hh, out normal))
                {
                    found = true;
                    shape = taper.Shape;
                }
                else { centre = right = normal = Vector3.zero; hw = hh = 0f; }
            }
            if (!found || hw <= 0f || hh <= 0f) return false;
            Vector3 d = hit.point - centre;
            // The rects are upright: the height is measured on world y.
            if (Mathf.Abs(Vector3.Dot(d, right)) > hw || Mathf.Abs(d.y) > hh) return false;

            var key = (col.GetInstanceID(), new Vector3Int(Mathf.RoundToInt(centre.x * 20f), Mathf.RoundToInt(centre.y * 20f), Mathf.RoundToInt(centre.z * 20f)));
            if (_open.TryGetValue(key, out GameObject was) && was != null)
            {
                LastWasOpen = true;
                return true;
            }
            Vector3 up = Vector3.Cross(normal, right).normalized;
            _open[key] = Opening(col.transform, centre, right, up, normal, hw, hh, shape);
            var box = new Bounds(centre, Vector3.zero);
            for (int k = 0; k < 4; k++)
                box.Encapsulate(centre + right * ((k & 1) == 0 ? -hw : hw) + up * ((k & 2) == 0 ? -hh : hh));
            box.Expand(normal * 0.02f);
            SwingGlassShards.Break(box, hit.point, dir, 0.1f, false);
            return true;
        }

        /// <summary>The dark opening left where the pane was, laid just proud of the shell.</summary>
        static GameObject Opening(Transform shell, Vector3 centre, Vector3 right, Vector3 up, Vector3 normal,
            float hw, float hh, Shape shape)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Vector3 lift = normal * 0.01f;
            if (shape != null && shape.tris.Count > 0)
            {
                for (int i = 0; i < shape.p.Count; i++) verts.Add(shape.p[i] - centre + lift);
                tris.AddRange(shape.tris);
            }
            else
            {
                verts.Add(-right * hw - up * hh + lift);
                verts.Add(right * hw - up * hh + lift);
                verts.Add(right * hw + up * hh + lift);
                verts.Add(-right * hw + up * hh + lift);
                // Wound to face along the normal.
                bool outward = Vector3.Dot(Vector3.Cross(right, up), normal) < 0f;
                tris.AddRange(outward ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 });
            }
            var mesh = new Mesh { name = "Broken window" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("Broken window~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.position = centre;
            go.transform.SetParent(shell, true);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (_dark == null) _dark = new Material(Shader.Find("Unlit/Color")) { name = "Broken window", color = new Color(0.03f, 0.03f, 0.035f) };
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _dark;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Breaks the windows a blow reaches: a fan of rays from <paramref name="at"/> along the
        /// heading <paramref name="yawDeg"/>, out to <paramref name="reach"/> metres.
        /// </summary>
        public static void BreakInFront(Vector3 at, float yawDeg, float reach, LayerMask mask)
        {
            if (reach <= 0f) return;
            for (int i = -2; i <= 2; i++)
                for (int j = -1; j <= 1; j++)
                {
                    Vector3 d = Quaternion.Euler(j * 15f, yawDeg + i * 15f, 0f) * Vector3.forward;
                    if (Physics.Raycast(at, d, out RaycastHit h, reach, mask, QueryTriggerInteraction.Ignore)
                        && TryBreak(h, d) && !LastWasOpen)
                        SwingSfx.WindowShatter(h.point);
                }
        }

        /// <summary>Mends every broken window; the count mended.</summary>
        public static int ClearAll()
        {
            int n = 0;
            foreach (GameObject go in _open.Values)
                if (go != null) { Object.Destroy(go); n++; }
            _open.Clear();
            return n;
        }
    }
}
