/*
 * Builds the geometry that closes a cut. For machine anatomy parts, Cap fans each cut outline into
 * a flat face on one or both halves, using one cached Standard material per section kind. For
 * bodies, Flesh builds a single vertex-coloured mesh of concentric layer rings, with bone and
 * organ discs laid on top. Note and Cap record in the static Crossed and CrossedAt which anatomy
 * kinds a plane went through and where fluid-bearing parts were cut; only Fresh empties them here.
 * Carry copies the section mark and Piece onto new halves so that later cuts still recognise them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The faces shown where a cut goes through something: the section of a machine part (its
    /// material by the part's section kind) and the flesh of a body (coat, skin, fat, bones,
    /// organs, in rings and discs on the cut plane).
    public static class SwingAnatomySection
    {
        public enum FleshKind { Creature, Head, Neck, Chest, Belly, Trunk, Limb, Hand, Solid }
        public enum Organ { Lung, Heart, Liver, Stomach, Kidney }

        public struct FleshBone { public Vector3 at; public float r; public bool hollow; }
        public struct FleshOrgan { public Vector3 at; public float r; public Organ organ; }

        /// What a flesh face shows: the layers from the outside in and what lies inside.
        public sealed class FleshLook
        {
            public FleshKind kind;
            public Color outer = new Color(0.35f, 0.28f, 0.22f), skin = new Color(0.82f, 0.6f, 0.55f);
            /// <summary>
            /// outerThick and fat are world-space depths that Flesh uses to place its rings inward
            /// from the outline.
            /// </summary>
            public float outerThick = 0.005f, fat = 0.006f, wall = 0.02f, skull = 0.01f;
            /// <summary>
            /// skinUnder decides whether the skin band gets its own width and colour in Flesh.
            /// </summary>
            public bool skinUnder = true, under;
            public Vector3 back = Vector3.up;
            public readonly List<FleshBone> bones = new List<FleshBone>();
            public readonly List<FleshOrgan> organs = new List<FleshOrgan>();

            /// <summary>
            /// Colours and thicknesses are kept, so a look can be cleared and refilled for the next
            /// cut.
            /// </summary>
            public void Clear() { bones.Clear(); organs.Clear(); under = false; }
            public void Bone(Vector3 at, float r, bool hollow) { bones.Add(new FleshBone { at = at, r = r, hollow = hollow }); }
            public void Organ(Vector3 at, float r, Organ organ) { organs.Add(new FleshOrgan { at = at, r = r, organ = organ }); }
        }

        /// Marks a machine part's section face, with the time it was cut.
        public sealed class SectionFace : MonoBehaviour { public float born; }
        /// Marks a flesh face, so cuts and decals pass over it.
        public sealed class FleshFace : MonoBehaviour { }

        /// The parts the last cut went through, and where fluids were crossed.
        public static readonly HashSet<SwingAnatomy.Kind> Crossed = new HashSet<SwingAnatomy.Kind>();
        public static readonly List<Vector3> CrossedAt = new List<Vector3>();

        /// <summary>
        /// Keyed by the section's integer value; every face of the same section shares one
        /// material.
        /// </summary>
        static readonly Dictionary<int, Material> _mats = new Dictionary<int, Material>();
        static Material _flesh;

        /// <summary>
        /// Runs before scene load and empties all static state. With domain reload disabled,
        /// materials and crossings would otherwise carry over from the previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Crossed.Clear(); CrossedAt.Clear(); _mats.Clear(); _flesh = null; }

        public static FleshLook LookFor(FleshKind kind)
        {
            var look = new FleshLook { kind = kind };
            // Creatures get a thicker coat and fat layer: 0.01 and 0.008 instead of the defaults
            // 0.005 and 0.006.
            if (kind == FleshKind.Creature) { look.outerThick = 0.01f; look.fat = 0.008f; }
            return look;
        }

        static Color SectionColor(SwingAnatomy.Section s)
        {
            switch (s)
            {
                case SwingAnatomy.Section.Foam: case SwingAnatomy.Section.Honeycomb: return new Color(0.85f, 0.8f, 0.55f);
                case SwingAnatomy.Section.Block: case SwingAnatomy.Section.Head: return new Color(0.55f, 0.56f, 0.58f);
                case SwingAnatomy.Section.Radiator: case SwingAnatomy.Section.Copper: return new Color(0.72f, 0.45f, 0.25f);
                case SwingAnatomy.Section.Battery: return new Color(0.2f, 0.2f, 0.22f);
                case SwingAnatomy.Section.Fuel: case SwingAnatomy.Section.Oil: return new Color(0.3f, 0.22f, 0.08f);
                case SwingAnatomy.Section.Coolant: case SwingAnatomy.Section.Water: return new Color(0.2f, 0.6f, 0.35f);
                case SwingAnatomy.Section.Tyre: case SwingAnatomy.Section.Rubber: return new Color(0.08f, 0.08f, 0.08f);
                case SwingAnatomy.Section.Glass: return new Color(0.6f, 0.75f, 0.75f);
                case SwingAnatomy.Section.Carpet: return new Color(0.25f, 0.24f, 0.22f);
                case SwingAnatomy.Section.Wood: case SwingAnatomy.Section.Cargo: return new Color(0.6f, 0.45f, 0.28f);
                case SwingAnatomy.Section.Plastic: case SwingAnatomy.Section.Dash: case SwingAnatomy.Section.Loom: return new Color(0.18f, 0.18f, 0.2f);
                // Any section not listed above falls back to this grey.
                default: return new Color(0.62f, 0.63f, 0.66f);
            }
        }

        static Material MatFor(int section)
        {
            // The first request for a section creates its material; every later request returns
            // that same instance.
            if (_mats.TryGetValue(section, out Material m)) return m;
            m = new Material(Shader.Find("Standard")) { name = "Section " + (SwingAnatomy.Section)section, color = SectionColor((SwingAnatomy.Section)section) };
            _mats[section] = m;
            return m;
        }

        /// Makes the section materials ahead of the first cut, for at most `ms` milliseconds.
        public static void WarmSome(float ms)
        {
            // Converts the budget to Stopwatch ticks. For example, 2 ms at a frequency of
            // 10,000,000 gives 20,000 ticks. The deadline is checked before each material, so one
            // creation can overrun it. Sections already cached cost only a lookup, so calls on
            // later frames effectively pick up where the previous one ran out of time.
            long until = Stopwatch.GetTimestamp() + (long)(ms * Stopwatch.Frequency / 1000.0);
            foreach (SwingAnatomy.Section s in System.Enum.GetValues(typeof(SwingAnatomy.Section)))
            {
                if (Stopwatch.GetTimestamp() >= until) return;
                MatFor((int)s);
            }
        }

        /// Keeps what a cut half came from: its section mark and its anatomy part.
        public static void Carry(Renderer from, GameObject to)
        {
            if (from == null || to == null) return;
            var face = from.GetComponent<SectionFace>();
            // A mark is added only when the target has none, and it keeps the original cut time
            // rather than the current one.
            if (face != null && to.GetComponent<SectionFace>() == null) to.AddComponent<SectionFace>().born = face.born;
            var piece = from.GetComponent<SwingAnatomy.Piece>();
            if (piece != null && to.GetComponent<SwingAnatomy.Piece>() == null)
            {
                var p = to.AddComponent<SwingAnatomy.Piece>();
                // The copy refers to the same def and body as the source piece.
                p.def = piece.def; p.body = piece.body;
            }
        }

        /// Records that the plane went through an anatomy part; fluid parts note where.
        public static void Note(Renderer mr, Plane plane)
        {
            var piece = mr != null ? mr.GetComponent<SwingAnatomy.Piece>() : null;
            // Renderers without a Piece or a def are ignored.
            if (piece == null || piece.def == null) return;
            Crossed.Add(piece.def.kind);
            SwingAnatomy.Section s = piece.def.section;
            // Only the four fluid sections record a point: the renderer's bounds centre projected
            // onto the cut plane. Each call appends, so the same part can add several points.
            if (s == SwingAnatomy.Section.Fuel || s == SwingAnatomy.Section.Oil || s == SwingAnatomy.Section.Coolant || s == SwingAnatomy.Section.Water)
                CrossedAt.Add(plane.ClosestPointOnPlane(mr.bounds.center));
        }

        /// Closes an anatomy part's cut with a face of its section's material, on half a (facing
        /// -normal) and/or half b (facing +normal): side 0 both, 1 a only, 2 b only. The segment
        /// points (pairs, from..to) are in a's space. False when the renderer is no anatomy part.
        public static bool Cap(Renderer r, List<Vector3> seg, List<Vector3> segN, int from, int to, Vector3 normal,
            Transform a, Transform b, Vector3 inside, bool note, int side)
        {
            var piece = r != null ? r.GetComponent<SwingAnatomy.Piece>() : null;
            // Fewer than six points means fewer than three segment pairs. In that case, or when
            // seg or a is null, nothing is drawn and false is returned.
            if (piece == null || piece.def == null || seg == null || to - from < 6 || a == null) return false;
            // A kind is noted only once. The plane passes through the first segment point,
            // converted to world space.
            if (note && !Crossed.Contains(piece.def.kind)) Note(r, new Plane(normal, a.TransformPoint(seg[from])));
            Material mat = MatFor((int)piece.def.section);
            if (side != 2) Face(seg, from, to, a, a, -normal, mat);
            // If b is null, the +normal face is skipped even when side is 0.
            if (side != 1 && b != null) Face(seg, from, to, a, b, normal, mat);
            return true;
        }

        /// <summary>
        /// Fans the segments around their centroid: each from..to pair forms one triangle with the
        /// centre vertex at index 0. Points are converted from space into onto's local space.
        /// </summary>
        static void Face(List<Vector3> seg, int from, int to, Transform space, Transform onto, Vector3 facing, Material mat)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            Vector3 mid = Vector3.zero;
            // Points shared by neighbouring segments are counted twice, so the centroid is
            // weighted by segment ends. Cap guarantees at least six points, so the division below
            // never divides by zero.
            for (int i = from; i < to; i++) mid += space.TransformPoint(seg[i]);
            mid /= to - from;
            v.Add(onto.InverseTransformPoint(mid));
            Vector3 n = onto.InverseTransformDirection(facing);
            for (int i = from; i + 1 < to; i += 2)
            {
                int k = v.Count;
                v.Add(onto.InverseTransformPoint(space.TransformPoint(seg[i])));
                v.Add(onto.InverseTransformPoint(space.TransformPoint(seg[i + 1])));
                // If the triangle's normal points away from facing in onto's space, k and k+1 are
                // swapped. This way every triangle faces the same side whatever order the segment
                // came in.
                bool ok = Vector3.Dot(Vector3.Cross(v[k] - v[0], v[k + 1] - v[0]), n) >= 0f;
                // With an odd point count, the final unpaired point is left out by the i + 1 < to
                // test.
                tri.Add(0); tri.Add(ok ? k : k + 1); tri.Add(ok ? k + 1 : k);
            }
            var mesh = new Mesh { name = "Section face" };
            mesh.SetVertices(v); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("Section face");
            // worldPositionStays is false because the vertices are already in onto's local space;
            // the face then moves with that half.
            go.transform.SetParent(onto, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // born marks when this face was made, using the same clock that Carry passes on to
            // halves.
            go.AddComponent<SectionFace>().born = Time.time;
        }

        static Color OrganColor(Organ o)
        {
            switch (o)
            {
                case Organ.Lung: return new Color(0.85f, 0.5f, 0.52f);
                case Organ.Heart: return new Color(0.55f, 0.12f, 0.12f);
                case Organ.Liver: return new Color(0.42f, 0.14f, 0.1f);
                case Organ.Stomach: return new Color(0.8f, 0.62f, 0.55f);
                default: return new Color(0.5f, 0.18f, 0.16f);
            }
        }

        /// A flesh face on a body's cut: the outline (world points, edge normals pointing out) is
        /// filled with meat and ringed by fat, skin and coat; bones and organs are discs on it.
        public static GameObject Flesh(List<Vector3> edge, List<Vector3> edgeN, Vector3 facing, Transform onto, FleshLook look)
        {
            // Returns null without building anything when the outline has fewer than six points or
            // an input is missing.
            if (edge == null || edge.Count < 6 || onto == null || look == null) return null;
            var v = new List<Vector3>(); var c = new List<Color>(); var tri = new List<int>();
            Vector3 mid = Vector3.zero;
            foreach (var p in edge) mid += p;
            mid /= edge.Count;
            // The face is lifted 0.5 mm toward facing to keep it off the cut surface, and the
            // discs are lifted twice as far so they sit above the meat.
            Vector3 lift = facing.normalized * 0.0005f;
            Color meat = look.kind == FleshKind.Solid ? new Color(0.9f, 0.85f, 0.8f) : new Color(0.6f, 0.12f, 0.1f);
            // rings from the outline inward: coat, skin (if shown), fat, then meat to the middle
            float[] depth = { 0f, look.outerThick, look.outerThick + (look.skinUnder ? 0.002f : 0f), look.outerThick + 0.002f + look.fat };
            Color[] col = { look.outer, look.skinUnder ? look.skin : look.outer, new Color(0.95f, 0.88f, 0.6f), meat };
            // Ring r, point i is stored at index r * n + i; the triangle loops below depend on
            // this layout.
            int n = edge.Count;
            for (int ring = 0; ring < depth.Length; ring++)
                for (int i = 0; i < n; i++)
                {
                    // Uses the negated edge normal when one exists for this index, and otherwise
                    // the direction toward the centroid.
                    Vector3 inward = edgeN != null && i < edgeN.Count ? -edgeN[i] : (mid - edge[i]).normalized;
                    float most = (mid - edge[i]).magnitude;
                    // Depth is capped at 0.9 of the distance to the centre so that thick layers on
                    // a small outline cannot cross it. For example, a point 0.01 from the centre
                    // with a depth of 0.013 moves only 0.009.
                    v.Add(edge[i] + inward * Mathf.Min(depth[ring], 0.9f * most) + lift); c.Add(col[ring]);
                }
            int centre = v.Count; v.Add(mid + lift); c.Add(meat);
            for (int ring = 0; ring + 1 < depth.Length; ring++)
                for (int i = 0; i < n; i++)
                {
                    // Two triangles join each ring to the next one inward; (i + 1) % n closes the
                    // loop from the last point back to the first.
                    int a0 = ring * n + i, a1 = ring * n + (i + 1) % n, b0 = a0 + n, b1 = a1 + n;
                    tri.Add(a0); tri.Add(b0); tri.Add(a1); tri.Add(a1); tri.Add(b0); tri.Add(b1);
                }
            int last = (depth.Length - 1) * n;
            // The innermost ring is fanned to the centre vertex to fill the meat area.
            for (int i = 0; i < n; i++) { tri.Add(last + i); tri.Add(centre); tri.Add(last + (i + 1) % n); }
            // Bone and organ positions are world points, in the same space as the outline.
            foreach (var b in look.bones) Disc(v, c, tri, b.at + lift * 2f, b.r, facing, b.hollow ? new Color(0.85f, 0.75f, 0.7f) : new Color(0.93f, 0.9f, 0.82f));
            foreach (var o in look.organs) Disc(v, c, tri, o.at + lift * 2f, o.r, facing, OrganColor(o.organ));
            // every triangle is turned to face out of the cut
            for (int i = 0; i + 2 < tri.Count; i += 3)
                if (Vector3.Dot(Vector3.Cross(v[tri[i + 1]] - v[tri[i]], v[tri[i + 2]] - v[tri[i]]), facing) < 0f)
                { int t = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = t; }
            var go = new GameObject("Flesh face (" + look.kind + ")");
            go.transform.SetParent(onto, false);
            // Vertices are converted into onto's space only after the winding pass, because facing
            // is given in world space.
            for (int i = 0; i < v.Count; i++) v[i] = onto.InverseTransformPoint(v[i]);
            var mesh = new Mesh { name = "Flesh face" };
            mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // A single material is created on first use and shared by all flesh faces; the layer
            // colours live in the mesh's vertex colours.
            if (_flesh == null) _flesh = new Material(Shader.Find("Standard")) { name = "Flesh face" };
            go.AddComponent<MeshRenderer>().sharedMaterial = _flesh;
            go.AddComponent<FleshFace>();
            return go;
        }

        static void Disc(List<Vector3> v, List<Color> c, List<int> tri, Vector3 at, float r, Vector3 facing, Color col)
        {
            // u and w span the plane perpendicular to facing. When facing is nearly vertical,
            // right is used instead of up so the cross product does not vanish.
            Vector3 u = Vector3.Cross(facing, Mathf.Abs(facing.y) < 0.9f ? Vector3.up : Vector3.right).normalized, w = Vector3.Cross(facing, u).normalized;
            int k = v.Count; v.Add(at); c.Add(col);
            // Twelve 30-degree slices: vertex k is the centre, k+1 to k+12 are the rim, and the
            // last triangle wraps back to k+1. Their winding is corrected afterwards by Flesh's
            // loop.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f;
                v.Add(at + (u * Mathf.Cos(a) + w * Mathf.Sin(a)) * r); c.Add(col);
                tri.Add(k); tri.Add(k + 1 + i); tri.Add(k + 1 + (i + 1) % 12);
            }
        }
    }
}
