using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The street-furniture kit: builders register spots, each holding one or more props made of
    /// boxes. On Emit the far-drawn boxes of every spot are merged into one mesh per material;
    /// on Settle each spot is handed to SwingStreetProps as a furniture recipe, which later builds
    /// the spot live (BuildLive) and hides or shows its slice of the merged mesh (ShowFar).
    /// Positions are in the same units as the street-prop recipes.
    /// </summary>
    public static class SwingStreetFurniture
    {
        /// <summary>Who registered the furniture; each source is begun and emitted on its own.</summary>
        public enum Source { Lots }

        /// <summary>Where a box shows: only on the live prop, only in the merged far mesh, or both.</summary>
        public enum Drawn { Near, Far, Both }

        private sealed class BoxRec
        {
            public string name;
            public Material mat;
            public Vector3 pos, size;
            public float yaw;
            public bool collide;
            public Drawn drawn;
        }

        private sealed class PropRec
        {
            public SwingStreetProp.Kind kind;
            public string name;
            public Vector3 pos;
            public float yaw, kg, radius;
            public bool bolted;
            public float lowCentre = -1f;
            public bool burns;
            public SwingBreakable.Stuff burnStuff;
            public string burnPart;
            public readonly List<BoxRec> boxes = new List<BoxRec>();
        }

        private struct Slice
        {
            public int mesh, v0, vn;
        }

        private sealed class SpotRec
        {
            public Source source;
            public Transform group;
            public Vector3 pos;
            public readonly List<PropRec> props = new List<PropRec>();
            public readonly List<Slice> slices = new List<Slice>();
            public readonly List<SwingStreetProp> live = new List<SwingStreetProp>();
            public bool placed;
        }

        private sealed class FarMesh
        {
            public Mesh mesh;
            public Vector3[] built, shown;
        }

        private static readonly List<SpotRec> _spots = new List<SpotRec>();
        private static readonly Dictionary<Source, Transform> _roots = new Dictionary<Source, Transform>();
        private static readonly List<FarMesh> _far = new List<FarMesh>();
        private static readonly HashSet<SwingStreetProp> _liveProps = new HashSet<SwingStreetProp>();
        private static SpotRec _spot;
        private static PropRec _prop;
        private static bool _unplaced;

        /// <summary>Starts a new batch for a source: its old spots are dropped and new far meshes
        /// will go under root.</summary>
        public static void Begin(Source source, Transform root)
        {
            for (int i = 0; i < _spots.Count; i++)
            {
                if (_spots[i].source != source) continue;
                // A dropped spot's slices point into far meshes of the old batch; their vertex
                // arrays are cleared so ShowFar on a stale id does nothing.
                foreach (var s in _spots[i].slices)
                    if (s.mesh < _far.Count) _far[s.mesh] = null;
                _spots[i].slices.Clear();
                _spots[i].props.Clear();
                _spots[i].live.Clear();
                _spots[i].placed = true;
            }
            _roots[source] = root;
            _spot = null;
            _prop = null;
        }

        /// <summary>Opens a new spot at pos; the props and boxes that follow belong to it.
        /// group is where its far boxes are merged (null: the source's root).</summary>
        public static void Spot(Source source, Transform group, Vector3 pos)
        {
            _spot = new SpotRec { source = source, group = group, pos = pos };
            _spots.Add(_spot);
            _prop = null;
        }

        /// <summary>Opens a new prop in the current spot; the boxes that follow are its parts.</summary>
        public static void Prop(SwingStreetProp.Kind kind, string name, Vector3 pos, float yawDeg,
            float kg, float radius, bool bolted)
        {
            if (_spot == null) return;
            _prop = new PropRec { kind = kind, name = name, pos = pos, yaw = yawDeg, kg = kg, radius = radius, bolted = bolted };
            _spot.props.Add(_prop);
        }

        /// <summary>The current prop's centre of mass, as a height above its foot. It is kept with
        /// the prop's recipe; the engine stand-in's Rigidbody has no settable centre of mass yet,
        /// so BuildLive cannot hand it on.</summary>
        public static void LowCentre(float height)
        {
            if (_prop != null) _prop.lowCentre = height;
        }

        /// <summary>The current prop can burn as the given stuff; part names the piece that
        /// burns (null: the whole prop).</summary>
        public static void Burns(SwingBreakable.Stuff stuff, string part)
        {
            if (_prop == null) return;
            _prop.burns = true;
            _prop.burnStuff = stuff;
            _prop.burnPart = part;
        }

        /// <summary>A box of the current prop. A name with a slash is built under the part named
        /// before it.</summary>
        public static void Box(string name, Material mat, Vector3 pos, Vector3 size, float yawDeg, bool collide, Drawn drawn)
        {
            if (_prop == null) return;
            _prop.boxes.Add(new BoxRec { name = name, mat = mat, pos = pos, size = size, yaw = yawDeg, collide = collide, drawn = drawn });
        }

        /// <summary>Merges the far-drawn boxes of the source's spots into one mesh per material.</summary>
        public static void Emit(Source source)
        {
            _roots.TryGetValue(source, out Transform root);
            var groups = new Dictionary<(Transform, Material), int>();
            var verts = new List<List<Vector3>>();
            var tris = new List<List<int>>();
            var keys = new List<(Transform, Material)>();
            foreach (var s in _spots)
            {
                if (s.source != source || s.placed || s.slices.Count > 0) continue;
                Transform parent = s.group != null ? s.group : root;
                foreach (var b in FarBoxes(s))
                {
                    var key = (parent, b.mat);
                    if (!groups.TryGetValue(key, out int g))
                    {
                        g = verts.Count;
                        groups[key] = g;
                        verts.Add(new List<Vector3>());
                        tris.Add(new List<int>());
                        keys.Add(key);
                    }
                    int v0 = verts[g].Count;
                    AddBox(verts[g], tris[g], b.pos, b.size, b.yaw);
                    // Slices of one spot and mesh are merged when contiguous.
                    int last = s.slices.Count - 1;
                    if (last >= 0 && s.slices[last].mesh == _far.Count + g
                        && s.slices[last].v0 + s.slices[last].vn == v0)
                    {
                        var sl = s.slices[last];
                        sl.vn += 24;
                        s.slices[last] = sl;
                    }
                    else s.slices.Add(new Slice { mesh = _far.Count + g, v0 = v0, vn = 24 });
                }
                _unplaced = true;
            }
            for (int g = 0; g < verts.Count; g++)
            {
                var mesh = new Mesh { name = "Furniture_" + source + "_" + g };
                mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(verts[g]);
                mesh.SetTriangles(tris[g], 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                mesh.MarkDynamic();
                var go = new GameObject("Furniture_" + source + "~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(keys[g].Item1, false);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                go.GetComponent<MeshRenderer>().sharedMaterial = keys[g].Item2;
                _far.Add(new FarMesh { mesh = mesh, built = verts[g].ToArray(), shown = verts[g].ToArray() });
            }
        }

        private static IEnumerable<BoxRec> FarBoxes(SpotRec s)
        {
            foreach (var p in s.props)
                foreach (var b in p.boxes)
                    if (b.drawn != Drawn.Near) yield return b;
        }

        /// <summary>Hands every emitted spot not yet placed to SwingStreetProps as a furniture
        /// recipe; the spot's index is the id that comes back to BuildLive and ShowFar.</summary>
        public static void Settle()
        {
            if (!_unplaced) return;
            _unplaced = false;
            for (int i = 0; i < _spots.Count; i++)
            {
                var s = _spots[i];
                if (s.placed || (s.slices.Count == 0 && s.props.Count == 0)) continue;
                s.placed = true;
                SwingStreetProps.PlaceFurniture(i, s.pos);
            }
        }

        /// <summary>True when a furniture spot stands within radius (horizontal) of pos.</summary>
        public static bool Blocks(Vector3 pos, float radius)
        {
            float r2 = radius * radius;
            foreach (var s in _spots)
            {
                if (s.props.Count == 0) continue;
                float dx = s.pos.x - pos.x, dz = s.pos.z - pos.z;
                if (dx * dx + dz * dz < r2) return true;
            }
            return false;
        }

        /// <summary>The build cost of a spot: one per prop it holds.</summary>
        public static int Weight(int id)
        {
            if (id < 0 || id >= _spots.Count) return 1;
            return Mathf.Max(1, _spots[id].props.Count);
        }

        /// <summary>Shows or hides a spot's slice of the far meshes. Hiding collapses the slice
        /// onto its first vertex; showing puts back the built positions. Showing also forgets the
        /// spot's live props, which go when this is called.</summary>
        public static void ShowFar(int id, bool show)
        {
            if (id < 0 || id >= _spots.Count) return;
            var s = _spots[id];
            if (show)
            {
                foreach (var p in s.live) _liveProps.Remove(p);
                s.live.Clear();
            }
            foreach (var sl in s.slices)
            {
                if (sl.mesh >= _far.Count) continue;
                var f = _far[sl.mesh];
                if (f == null || f.mesh == null || sl.v0 + sl.vn > f.built.Length) continue;
                for (int i = sl.v0; i < sl.v0 + sl.vn; i++) f.shown[i] = show ? f.built[i] : f.built[sl.v0];
                f.mesh.SetVertices(f.shown, 0, f.shown.Length, MeshUpdateFlags.DontRecalculateBounds
                                                              | MeshUpdateFlags.DontValidateIndices);
            }
        }

        /// <summary>Builds a spot's props as live street props under parent and hides its far slice.</summary>
        public static void BuildLive(Transform parent, int id)
        {
            if (id < 0 || id >= _spots.Count) return;
            var s = _spots[id];
            foreach (var p in s.props)
            {
                var go = new GameObject(p.name);
                go.transform.SetParent(parent, false);
                var rot = Quaternion.Euler(0f, p.yaw, 0f);
                go.transform.SetPositionAndRotation(p.pos, rot);
                foreach (var b in p.boxes)
                {
                    if (b.drawn == Drawn.Far) continue;
                    Transform under = go.transform;
                    string leaf = b.name;
                    int slash = b.name.LastIndexOf('/');
                    if (slash > 0)
                    {
                        var found = go.transform.Find(b.name.Substring(0, slash));
                        if (found != null) under = found;
                        leaf = b.name.Substring(slash + 1);
                    }
                    var t = SwingPrimitives.Create(under, leaf, PrimitiveType.Cube, b.mat);
                    // Box positions and turns are given in the same frame as the prop's, so the
                    // part goes where the far mesh drew it.
                    t.SetPositionAndRotation(b.pos, Quaternion.Euler(0f, b.yaw, 0f));
                    // The cube mesh is one unit; scale is set in the prop's frame so nesting under
                    // a scaled part does not stretch it twice.
                    Vector3 ps = under.lossyScale;
                    t.localScale = new Vector3(b.size.x / ps.x, b.size.y / ps.y, b.size.z / ps.z);
                    if (b.collide) t.gameObject.AddComponent<BoxCollider>();
                }
                var prop = go.AddComponent<SwingStreetProp>();
                prop.Configure(p.kind, p.kg, p.radius, p.bolted);
                if (p.burns)
                {
                    prop.burnable = p.burnPart != null ? go.transform.Find(p.burnPart) : go.transform;
                    prop.burnStuff = p.burnStuff;
                }
                s.live.Add(prop);
                _liveProps.Add(prop);
            }
            ShowFar(id, false);
        }

        /// <summary>The sound surface of a live furniture part that burns, by what it is made
        /// of; false for anything else, which then sounds as its prop's kind.</summary>
        public static bool Surface(Collider col, out SwingSfx.Surface surface)
        {
            surface = SwingSfx.Surface.SheetMetal;
            if (col == null) return false;
            var prop = col.GetComponentInParent<SwingStreetProp>();
            if (prop == null || !_liveProps.Contains(prop) || prop.burnable == null) return false;
            if (!col.transform.IsChildOf(prop.burnable)) return false;
            switch (prop.burnStuff)
            {
                case SwingBreakable.Stuff.Wood: surface = SwingSfx.Surface.Wood; return true;
                case SwingBreakable.Stuff.Soft: surface = SwingSfx.Surface.Fabric; return true;
                case SwingBreakable.Stuff.Foliage: surface = SwingSfx.Surface.Foliage; return true;
                case SwingBreakable.Stuff.Stone: surface = SwingSfx.Surface.Concrete; return true;
                case SwingBreakable.Stuff.Metal: surface = SwingSfx.Surface.Steel; return true;
                default: return false;
            }
        }

        /// <summary>Eight corners and twelve triangles of a box turned by yaw degrees about its
        /// centre; each box adds 24 vertices (4 a face) so faces light flat.</summary>
        private static void AddBox(List<Vector3> v, List<int> t, Vector3 c, Vector3 s, float yawDeg)
        {
            var q = Quaternion.Euler(0f, yawDeg, 0f);
            Vector3 h = s * 0.5f;
            Vector3[] corner = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corner[i] = c + q * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            int[][] faces =
            {
                new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
            };
            foreach (var f in faces)
            {
                int b = v.Count;
                for (int k = 0; k < 4; k++) v.Add(corner[f[k]]);
                t.Add(b); t.Add(b + 1); t.Add(b + 2);
                t.Add(b); t.Add(b + 2); t.Add(b + 3);
            }
        }
    }
}
