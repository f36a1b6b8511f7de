/*
 * Lays out small plazas on city blocks: a paved slab, two planted trees with benches, two lamp
 * posts and, on deep enough plots, a facade building across the back. Begin must run first,
 * because it creates the parent object, clears the plot and lamp lists and the plaza posts in
 * SwingLampImpacts, and makes the shared materials once. Build and BuildInfill both go through
 * Lay, which records the plot in source units and builds everything in world metres by dividing by
 * U. A lamp's index in _lamps is the key it is registered under with SwingLampImpacts, so FellLamp
 * and StandLamps use that same index to take a lamp down and put it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Pocket plazas: a paved open square with planted trees, benches and two lamp posts, and a
    /// low infill building across its back. They fill a tower slot the city left open
    /// (BuildInfill) or a whole free block the job sites did not take (Build). Plots are kept in
    /// source units; the scene gets world metres (source / U).
    /// </summary>
    public static class SwingPocketPlaza
    {
        /// <summary>
        /// Converts source units to world metres (world = source / U); lamp sizes are multiplied by
        /// U to go back to source units.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// LampR is the post's cube width, and it is passed, times U, to the impact code as the
        /// post's radius.
        /// </summary>
        private const float LampH = 5.2f, LampR = 0.22f;   // metres

        /// <summary>One built plaza: its centre and size in source units.</summary>
        public struct Plot
        {
            public int gx, gz;
            public float cx, cz, w, d;
        }

        private static Transform _root;
        private static int _seed;
        private static Material[] _facades;
        private static SwingLandmarks.FacadeBoxBuilder _facadeBox;
        private static Material _paving, _planter, _leaf, _bark, _wood, _iron;
        private static readonly List<Plot> _plots = new List<Plot>(32);
        /// <summary>
        /// Lamps in creation order. A felled lamp leaves a null slot rather than being removed, so
        /// the indices of later lamps stay valid.
        /// </summary>
        private static readonly List<Transform> _lamps = new List<Transform>(64);
        /// <summary>
        /// Holds felled lamps by index until StandLamps; the null check in FellLamp stops a second
        /// fell of the same index.
        /// </summary>
        private static readonly Dictionary<int, Transform> _lampsFelled = new Dictionary<int, Transform>();

        public static IReadOnlyList<Plot> Plots => _plots;

        public static void Begin(Transform parent, int seed, Material[] facades,
            SwingLandmarks.FacadeBoxBuilder facadeBox)
        {
            _root = new GameObject("PocketPlazas").transform;
            _root.SetParent(parent, false);
            _seed = seed;
            _facades = facades;
            _facadeBox = facadeBox;
            _plots.Clear();
            _lamps.Clear();
            _lampsFelled.Clear();
            SwingLampImpacts.ClearPosts(SwingLampImpacts.PostKind.Plaza);
            // The six materials are made together, so a non-null _paving means all of them exist
            // and are reused.
            if (_paving) return;
            _paving = Mat("Plaza Paving", new Color(0.62f, 0.60f, 0.56f));
            _planter = Mat("Plaza Planter", new Color(0.45f, 0.44f, 0.42f));
            _leaf = Mat("Plaza Leaves", new Color(0.22f, 0.42f, 0.17f));
            _bark = Mat("Plaza Bark", new Color(0.32f, 0.24f, 0.16f));
            _wood = Mat("Plaza Bench", new Color(0.50f, 0.34f, 0.20f));
            _iron = Mat("Plaza Iron", new Color(0.12f, 0.12f, 0.13f));
        }

        /// <summary>A plaza in the tower slot the city left open (source units).</summary>
        public static void BuildInfill(int gx, int gz, int slot, float cxSource, float czSource,
            float slotXSource, float slotZSource)
        {
            // The slot is offset by one, which leaves 0 for whole blocks built by Build; it feeds
            // Lay's random seed and object names.
            Lay(gx, gz, 1 + slot, cxSource, czSource, slotXSource, slotZSource);
        }

        /// <summary>A whole free block; nothing is built where WouldBeBuilt says no.</summary>
        public static void Build(int gx, int gz, float cxSource, float czSource)
        {
            if (!WouldBeBuilt(gx, gz)) return;
            // A whole block's plaza is the sidewalk extent less 26 by 30 source units.
            Lay(gx, gz, 0, cxSource, czSource, SwingCityBoxes.SidewalkX - 26f, SwingCityBoxes.SidewalkZ - 30f);
        }

        /// <summary>A free block takes a plaza when it stands wholly on land and no subway stair opens on it.</summary>
        public static bool WouldBeBuilt(int gx, int gz)
        {
            // The block centre is the grid index times the cell size. The land test uses
            // half-extents, while the station test is given the full extents.
            float cx = gx * SwingCityBoxes.CellX, cz = gz * SwingCityBoxes.CellZ;
            float sx = SwingCityBoxes.SidewalkX, sz = SwingCityBoxes.SidewalkZ;
            return SwingShoreline.CellIsLand(cx, cz, sx * 0.5f, sz * 0.5f)
                && !SwingSubway.TouchesStation(cx, cz, sx, sz);
        }

        /// <summary>Fells lamp <paramref name="k"/>: its pieces are hidden and a loose copy tips over.</summary>
        public static void FellLamp(int k, float nx, float nz, float speed)
        {
            // An out-of-range index or an already felled lamp (null slot) does nothing.
            if (k < 0 || k >= _lamps.Count || _lamps[k] == null) return;
            Transform lamp = _lamps[k];
            _lamps[k] = null;
            _lampsFelled[k] = lamp;
            var kids = new List<Transform>(2);
            // Iron is the fallback for a piece with no renderer; otherwise the last renderer's
            // material is carried on, so the loose copy matches.
            Material m = _iron;
            foreach (Transform t in lamp)
            {
                SwingReplay.Touch(t);
                Renderer r = t.GetComponent<Renderer>(); if (r) { r.enabled = false; m = r.sharedMaterial; }
                Collider c = t.GetComponent<Collider>(); if (c) c.enabled = false;
                SwingReplay.Touch(t);
                // The copy has no parent and takes the piece's world position and world scale, so
                // it starts exactly where the standing piece was.
                Transform loose = SwingPrimitives.Create(null, "Fallen" + t.name, PrimitiveType.Cube, m);
                loose.position = t.position;
                loose.localScale = t.lossyScale;
                kids.Add(loose);
            }
            SwingLampImpacts.DarkenBulb(SwingLampImpacts.PostKind.Plaza, SwingStreetLamps.PlazaBulb(k));
            // Height and radius go back to source units here, matching what Lamp registered with
            // AddPost.
            SwingLampImpacts.SpawnPostFaller(SwingLampImpacts.PostKind.Plaza, null, null, lamp.position,
                LampH * U, LampR * U, nx, nz, speed, kids);
        }

        /// <summary>Stands every felled plaza lamp up again; returns how many.</summary>
        public static int StandLamps()
        {
            int stood = 0;
            foreach (var kv in _lampsFelled)
            {
                // Null or out-of-range entries are skipped and not counted in the return value.
                if (kv.Value == null || kv.Key < 0 || kv.Key >= _lamps.Count) continue;
                foreach (Transform t in kv.Value)
                {
                    SwingReplay.Touch(t);
                    Renderer r = t.GetComponent<Renderer>(); if (r) r.enabled = true;
                    Collider c = t.GetComponent<Collider>(); if (c) c.enabled = true;
                    SwingReplay.Touch(t);
                }
                _lamps[kv.Key] = kv.Value;
                stood++;
            }
            // The dictionary is cleared only after the loop, since it cannot be changed while it
            // is being enumerated.
            _lampsFelled.Clear();
            SwingLampImpacts.StandPosts(SwingLampImpacts.PostKind.Plaza);
            if (stood > 0) Debug.Log("[SWING] plazas · " + stood + " lamp" + (stood == 1 ? "" : "s") + " stood up again");
            return stood;
        }

        // The square, its dressing and the building across its back, in world metres.
        private static void Lay(int gx, int gz, int slot, float cxS, float czS, float wS, float dS)
        {
            if (_root == null) return;
            _plots.Add(new Plot { gx = gx, gz = gz, cx = cxS, cz = czS, w = wS, d = dS });
            // Large multipliers mix the cell and slot into the seed, so each plot gets its own
            // repeatable random stream; unchecked lets the products wrap around.
            var rng = new System.Random(unchecked(_seed ^ (gx * 73856093) ^ (gz * 19349663) ^ (slot * 83492791)));
            float x = cxS / U, z = czS / U, w = wS / U, d = dS / U;
            float top = SwingCityBoxes.SidewalkTop / U;
            Transform g = new GameObject("Plaza_" + gx + "_" + gz + "_" + slot).transform;
            g.SetParent(_root, false);
            // The slab is centred at top/2 + 0.01 with height top + 0.02, so it runs from 0 to
            // 0.02 above the sidewalk top.
            Piece(g, "Paving", PrimitiveType.Cube, _paving, new Vector3(x, top * 0.5f + 0.01f, z), new Vector3(w, top + 0.02f, d), true);

            // The building takes the back 40 % of the plot, when that leaves it 8 m deep.
            float back = d * 0.4f, open = d - back;
            // For example, a 30 m deep plot gives back = 12 and open = 18; a 15 m plot gives back
            // = 6, which is under 8, so there is no building and the whole depth stays open.
            if (back >= 8f && _facades != null && _facades.Length > 0)
            {
                float h = 12f + (float)rng.NextDouble() * 18f;
                // The building is centred half its depth in from the +z edge, so it fills the back
                // strip.
                Vector3 at = new Vector3(x, top + h * 0.5f, z + d * 0.5f - back * 0.5f);
                // It is 1 m in from each side, and its depth is 1 m short of the strip.
                Vector3 size = new Vector3(w - 2f, h, back - 1f);
                Material m = _facades[rng.Next(_facades.Length)];
                GameObject b = _facadeBox != null ? _facadeBox("PlazaInfill_" + gx + "_" + gz + "_" + slot, at, size, m)
                    : SwingPrimitives.Create(g, "PlazaInfill", PrimitiveType.Cube, m).gameObject;
                // A plain cube is placed and given a collider here; a facade-builder object is
                // reparented while keeping its world pose.
                if (_facadeBox == null) { b.transform.position = at; b.transform.localScale = size; b.AddComponent<BoxCollider>(); }
                else b.transform.SetParent(g, true);
                Renderer br = b.GetComponent<Renderer>();
                // The building's bounds are registered with SwingCityBoxes.
                if (br) SwingCityBoxes.AddFromBounds(br.bounds);
            }
            else open = d;

            // Two planted trees, a bench facing each, and a lamp post on each side of the square.
            float oz = z - d * 0.5f + open * 0.5f;
            // s takes only the values -1 and 1, one for each side of the square.
            for (int s = -1; s <= 1; s += 2)
            {
                // Trees stand a quarter of the width out from the centre, and their z is jittered
                // by up to ±15 % of the open depth.
                float tx = x + s * w * 0.25f, tz = oz + ((float)rng.NextDouble() - 0.5f) * open * 0.3f;
                Piece(g, "Planter", PrimitiveType.Cube, _planter, new Vector3(tx, top + 0.3f, tz), new Vector3(2.4f, 0.6f, 2.4f), true);
                Piece(g, "Trunk", PrimitiveType.Cylinder, _bark, new Vector3(tx, top + 2f, tz), new Vector3(0.3f, 1.4f, 0.3f), false);
                float crown = 2.4f + (float)rng.NextDouble() * 1.2f;
                // The crown's centre rises with its size, so larger crowns stay clear of the
                // trunk.
                Piece(g, "Crown", PrimitiveType.Sphere, _leaf, new Vector3(tx, top + 3.4f + crown * 0.4f, tz), Vector3.one * crown, false);
                Piece(g, "Bench", PrimitiveType.Cube, _wood, new Vector3(tx, top + 0.45f, tz - 2.4f), new Vector3(1.8f, 0.1f, 0.5f), true);
                // Each lamp stands 1 m in from its side edge and 1 m in from the front (-z) edge.
                Lamp(g, new Vector3(x + s * (w * 0.5f - 1f), top, z - d * 0.5f + 1f), top);
            }
        }

        private static void Lamp(Transform g, Vector3 foot, float top)
        {
            Transform lamp = new GameObject("PlazaLamp").transform;
            lamp.SetParent(g, false);
            lamp.position = foot;
            Transform post = Piece(lamp, "PlazaLampPost", PrimitiveType.Cube, _iron,
                foot + Vector3.up * (LampH * 0.5f), new Vector3(LampR, LampH, LampR), true);
            Piece(lamp, "PlazaLampHead", PrimitiveType.Cube, _iron, foot + Vector3.up * LampH, new Vector3(0.6f, 0.25f, 0.6f), false);
            _lamps.Add(lamp);
            // Count - 1 is the index just added, which is the k that FellLamp later receives.
            SwingLampImpacts.AddPost(SwingLampImpacts.PostKind.Plaza, foot * U, LampR * U, LampH * U,
                _lamps.Count - 1, post.GetComponent<Collider>());
        }

        private static Transform Piece(Transform parent, string name, PrimitiveType type, Material m,
            Vector3 at, Vector3 size, bool collider)
        {
            Transform t = SwingPrimitives.Create(parent, name, type, m);
            t.position = at;
            t.localScale = size;
            // A box collider is added only when the primitive has no collider of its own.
            if (collider && !t.GetComponent<Collider>()) t.gameObject.AddComponent<BoxCollider>();
            return t;
        }

        private static Material Mat(string name, Color c)
        {
            return new Material(Shader.Find("Standard")) { name = name, color = c };
        }
    }
}
