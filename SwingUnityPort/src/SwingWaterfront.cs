using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The island's edge: a quay wall and promenade round the coast with a rail along its lip,
    /// piers run out to sea along the straight stretches, bollards on them, the marina in the
    /// deepest bay, and the police ferry's landing stage. Rebuilt with the city; each build bumps
    /// <see cref="Builds"/> so the readers can tell. Coast and rail points are in source units,
    /// the rest in world metres.
    /// </summary>
    public static class SwingWaterfront
    {
        const float U = 6.76f;
        const float RailIn = 0.6f;       // metres the rail stands in from the quay's edge
        const float RailH = 1.1f;
        const float FloorY = -8f;        // the quay wall's foot, world metres

        public struct PierDeck
        {
            public Vector3 centre, along, across;   // along points out to sea
            public float length, width;
        }

        public static int Builds { get; private set; }
        public static Vector2[] Coast { get; private set; }
        public static float PromenadeTop { get; private set; }
        public static float RailTop => PromenadeTop + RailH;
        public static readonly List<PierDeck> Piers = new List<PierDeck>();
        public static readonly List<Vector3> BollardTops = new List<Vector3>();
        public static bool HasMarina { get; private set; }
        public static Vector2 MarinaMouth { get; private set; }
        public static Vector2 MarinaSeaward { get; private set; }

        static Material _wood, _steel;

        /// <summary>The whole front under the parent: wall, rail, piers, marina and the ferry's stage.</summary>
        public static void Build(Transform parent, float sidewalkHeight, Material sidewalk, List<Mesh> owned)
        {
            Piers.Clear();
            BollardTops.Clear();
            PromenadeTop = sidewalkHeight;
            Coast = SwingShoreline.BoundaryPolygon(256);
            var root = new GameObject("Waterfront").transform;
            root.SetParent(parent, false);
            Shore(root, Coast, sidewalkHeight, owned);
            if (_wood == null) _wood = new Material(Shader.Find("Standard")) { name = "Pier boards", color = new Color(0.42f, 0.33f, 0.24f) };
            if (_steel == null) _steel = new Material(Shader.Find("Standard")) { name = "Rail steel", color = new Color(0.2f, 0.22f, 0.24f) };

            // The marina sits in the deepest bay the shoreline cut.
            HasMarina = false;
            float deepest = 0f;
            foreach ((Vector2 at, Vector2 outward) in SwingShoreline.Notches())
            {
                float depth = Mathf.Abs(Vector2.Dot(at, outward));
                if (HasMarina && depth >= deepest) continue;
                deepest = depth;
                HasMarina = true;
                MarinaMouth = at / U;
                MarinaSeaward = outward;
            }

            // A pier every 32 coast points where the coast runs straight, clear of the marina.
            int n = Coast.Length;
            for (int i = 8; i < n; i += 32)
            {
                Vector2 t = (Coast[(i + 2) % n] - Coast[(i - 2 + n) % n]).normalized;
                Vector2 o = Outward(i);
                Vector2 before = (Coast[i] - Coast[(i - 2 + n) % n]).normalized, after = (Coast[(i + 2) % n] - Coast[i]).normalized;
                if (Vector2.Dot(before, after) < 0.97f) continue;
                Vector2 edge = Coast[i] / U;
                if (HasMarina && Vector2.Distance(edge, MarinaMouth) < 150f) continue;
                Pier(root, edge, o, t, 40f, 12f, owned);
            }
            SwingPoliceFerry.Lay(root, sidewalk, sidewalk, _wood, _steel, PromenadeTop);
            Builds++;
            Debug.Log($"[SWING] waterfront · {n} coast points, {Piers.Count} piers, {BollardTops.Count} bollards"
                + (HasMarina ? $", the marina at ({MarinaMouth.x:0}, {MarinaMouth.y:0})" : ", no bay for a marina"));
        }

        // The seaward normal at coast point i.
        static Vector2 Outward(int i)
        {
            int n = Coast.Length;
            Vector2 t = Coast[(i + 1) % n] - Coast[(i - 1 + n) % n];
            Vector2 o = t.sqrMagnitude > 1e-8f ? new Vector2(t.y, -t.x).normalized : Coast[i].normalized;
            return Vector2.Dot(o, Coast[i]) < 0f ? -o : o;
        }

        /// <summary>The rail's foot at coast point i, source units: RailIn metres in from the edge.</summary>
        public static Vector2 RailAt(int i)
        {
            if (Coast == null || Coast.Length == 0) return Vector2.zero;
            i = ((i % Coast.Length) + Coast.Length) % Coast.Length;
            return Coast[i] - Outward(i) * (RailIn * U);
        }

        /// <summary>True where the rail runs at this world point: everywhere but the gaps left for the piers and the marina's mouth.</summary>
        public static bool RailStands(Vector3 q)
        {
            if (Coast == null) return false;
            foreach (PierDeck p in Piers)
            {
                Vector3 foot = p.centre - p.along * (p.length * 0.5f), d = q - foot; d.y = 0f;
                if (Mathf.Abs(Vector3.Dot(d, p.across)) < p.width * 0.5f + 1f && Mathf.Abs(Vector3.Dot(d, p.along)) < 3f) return false;
            }
            return !(HasMarina && Vector2.Distance(new Vector2(q.x, q.z), MarinaMouth) < 30f);
        }

        /// <summary>A quay wall round a ring (source units): from the sea floor up to the ground, with a rail along it.</summary>
        public static void Shore(Transform root, Vector2[] ringSource, float ground, List<Mesh> owned)
        {
            if (ringSource == null || ringSource.Length < 3) return;
            int n = ringSource.Length;
            var v = new List<Vector3>(n * 4);
            var t = new List<int>(n * 12);
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = ringSource[i % n] / U;
                v.Add(new Vector3(p.x, FloorY, p.y)); v.Add(new Vector3(p.x, ground, p.y));
                if (i == 0) continue;
                int a = (i - 1) * 2, b = i * 2;
                t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1, a, b, a + 1, b, b + 1, a + 1 });
            }
            Mesh wall = Made("Quay wall", v, t, owned);
            var go = new GameObject("Quay wall", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = wall;
            go.AddComponent<MeshCollider>().sharedMesh = wall;
        }

        /// <summary>A water cell behind the coast's line gets a quay slab at pavement height; true when one was laid.</summary>
        public static bool TryBuildQuayBlock(Transform parent, int seed, int gx, int gz, float cxSource, float czSource,
            float sidewalkXSource, float sidewalkZSource, float sidewalkHeight, Material sidewalk, Material[] buildings)
        {
            if (!SwingShoreline.UnderQuay(cxSource, czSource)) return false;
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = $"Quay block {gx},{gz}";
            slab.transform.SetParent(parent, false);
            float top = sidewalkHeight, h = top - FloorY;
            slab.transform.localPosition = new Vector3(cxSource / U, top - h * 0.5f, czSource / U);
            slab.transform.localScale = new Vector3(sidewalkXSource / U, h, sidewalkZSource / U);
            if (sidewalk != null) slab.GetComponent<Renderer>().sharedMaterial = sidewalk;
            return true;
        }

        static void Pier(Transform root, Vector2 edge, Vector2 outward, Vector2 tangent, float length, float width, List<Mesh> owned)
        {
            Vector3 along = new Vector3(outward.x, 0f, outward.y), across = new Vector3(tangent.x, 0f, tangent.y);
            var d = new PierDeck
            {
                centre = new Vector3(edge.x, PromenadeTop, edge.y) + along * (length * 0.5f),
                along = along, across = across, length = length, width = width,
            };
            var deck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            deck.name = "Pier " + Piers.Count;
            deck.transform.SetParent(root, false);
            deck.transform.SetPositionAndRotation(d.centre - Vector3.up * 0.2f, Quaternion.LookRotation(along));
            deck.transform.localScale = new Vector3(width, 0.4f, length);
            deck.GetComponent<Renderer>().sharedMaterial = _wood;
            for (int s = -1; s <= 1; s += 2)
                for (int k = 0; k < 2; k++)
                    BollardTops.Add(d.centre + across * (s * (width * 0.5f - 0.5f)) + along * (length * (k == 0 ? 0.1f : 0.45f)) + Vector3.up * 0.6f);
            Piers.Add(d);
        }

        static Mesh Made(string name, List<Vector3> v, List<int> t, List<Mesh> owned)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            owned?.Add(m);
            return m;
        }
    }
}
