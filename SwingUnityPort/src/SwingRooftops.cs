/*
 * Dresses building roofs with seeded gear (gravel, stair bulkheads, water tanks, A/C units, ducts,
 * vents, hatches, aerials, dishes) and dresses the Empire State's crown, merging the pieces into
 * one mesh per material and giving solid pieces box colliders. Calls run in order: Begin resets
 * state, ForBuilding and ForEmpire append geometry into per-material batches, and Finish turns
 * each batch into an object and allocates the per-spot arrays. Each piece of gear is recorded as a
 * spot with known vertex and collider ranges. Stream can then swap nearby spots for live
 * SwingStreetProp objects by collapsing their vertices in the merged mesh, and puts them back on
 * release. Blocks answers ray queries against the recorded bounds through a coarse grid.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// All state is static, so one city's rooftops exist at a time; ForBuilding, ForEmpire, Finish
    /// and Stream return early until Begin has created the root.
    /// </summary>
    public static class SwingRooftops
    {
        /// <summary>
        /// Scale divisor: positions and sizes handed to Box, Cyl, Cone and Open are divided by U,
        /// so stored vertices, Seen bounds and spot feet are in the smaller unit; ForEmpire's
        /// inputs are already in that unit and are multiplied by U first.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// One vertex list and one index list per material; every roof in the city appends into the
        /// same batch until Finish turns each batch into one mesh.
        /// </summary>
        private static readonly Dictionary<Material, Batch> _batches = new Dictionary<Material, Batch>();
        /// <summary>
        /// Bounds, in the divided unit, of every box taller than 2.2 before scaling and of every
        /// cylinder whatever its height; cones and rods never enter it. Blocks tests rays against
        /// these.
        /// </summary>
        public static readonly List<Bounds> Seen = new List<Bounds>(8192);
        /// <summary>
        /// Parallel to Seen: the spot open when each bound was added, or -1 for pieces placed
        /// outside Open and Close, so Blocks can skip bounds of spots whose live props were moved.
        /// </summary>
        private static readonly List<int> _seenSpot = new List<int>(8192);
        /// <summary>
        /// Spots whose live props were touched in the last Walk; Moved trims it to those still
        /// live.
        /// </summary>
        private static readonly List<int> _movedSpots = new List<int>(32);
        /// <summary>
        /// Renderer bounds of those moved props, which Blocks tests one by one in place of their
        /// original Seen entries.
        /// </summary>
        private static readonly List<Bounds> _movedSeen = new List<Bounds>(64);
        /// <summary>
        /// Reusable list for GetComponentsInChildren in Moved, cleared after each prop.
        /// </summary>
        private static readonly List<MeshRenderer> _movedParts = new List<MeshRenderer>(16);
        /// <summary>
        /// Every placed piece of gear in placement order; a spot's index is the key into every
        /// per-spot array made in SettleGear and into roofSpot on live props.
        /// </summary>
        private static readonly List<Spot> _spots = new List<Spot>(8192);
        /// <summary>
        /// Named sub-ranges of the material batches; each spot's parts sit contiguously from its
        /// p0.
        /// </summary>
        private static readonly List<Part> _parts = new List<Part>(16384);
        /// <summary>
        /// Box colliders made while a named part was open, each tagged with the part it belongs to.
        /// </summary>
        private static readonly List<Col> _cols = new List<Col>(16384);
        /// <summary>
        /// Index of the spot between Open and Close, or -1; geometry and colliders are attributed
        /// to a spot only while this is non-negative.
        /// </summary>
        private static int _open = -1;
        /// <summary>
        /// Meshes registered from outside through Made; ForgetGear destroys them.
        /// </summary>
        private static readonly List<Mesh> _made = new List<Mesh>(32);
        /// <summary>
        /// Spot counts indexed by the numeric Gear value; the log in Stream reads slots 0 to 6 in
        /// the enum's order, so reordering Gear changes what that log labels.
        /// </summary>
        private static readonly int[] _byKind = new int[7];
        /// <summary>
        /// Scratch buffer for collapsing a part's vertices, grown to the next power of two when a
        /// part needs more.
        /// </summary>
        private static Vector3[] _fold = new Vector3[512];
        /// <summary>
        /// Most spots Walk will want live at once, taken nearest first; touched props are left out
        /// of this count when Stream builds.
        /// </summary>
        public static int Cap = 160;
        private static readonly List<int> _near = new List<int>(512);
        private static readonly List<int> _queue = new List<int>(256);
        /// <summary>
        /// Orders spot indices by their squared distance in _d2; made once and reused by every sort
        /// in Walk.
        /// </summary>
        private static readonly System.Comparison<int> _byD2 = (a, b) => _d2[a].CompareTo(_d2[b]);
        /// <summary>
        /// The numeric values double as indices into _byKind.
        /// </summary>
        public enum Gear : byte { Tank, Unit, Duct, Vent, Hatch, Aerial, Dish }
        /// <summary>
        /// A named piece of a spot inside one material batch: mat indexes _mats, v0 and vn give the
        /// vertex range and t0 and tn the index range in that batch.
        /// </summary>
        private struct Part { public string name; public byte mat; public int v0, vn, t0, tn; }
        /// <summary>
        /// A collider made for a spot and the _parts index it belongs to, so Build can re-create it
        /// on the matching child.
        /// </summary>
        private struct Col { public BoxCollider col; public int part; }
        /// <summary>
        /// Xorshift32 generator seeded from a roof centre and the city seed, so the same seed
        /// dresses each roof the same way on every run.
        /// </summary>
        private struct Rng
        {
            private uint s;
            public Rng(float x, float z, uint seed)
            {
                // The rounded coordinates are multiplied by two constants and combined with XOR;
                // the products wrap on overflow in C#'s default unchecked arithmetic.
                s = (uint)(Mathf.RoundToInt(x) * 73856093 ^ Mathf.RoundToInt(z) * 19349663) ^ seed;
                // A xorshift state of zero stays zero forever, so a zero seed is replaced with a
                // fixed non-zero value.
                if (s == 0) s = 0x9E3779B9;
            }
            /// <summary>
            /// Keeps the low 24 bits and divides by 2^24, giving a float in [0, 1) that a float
            /// holds exactly.
            /// </summary>
            public float Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s & 0xFFFFFF) / 16777216f; }
            /// <summary>
            /// Uniform in [a, b); Range(20, 46) with a draw of 0.5 gives 33.
            /// </summary>
            public float Range(float a, float b) { return a + (b - a) * Next(); }
            /// <summary>
            /// Returns 0 to n-1, the Min guarding the top should the float product round up to n;
            /// Index(3) with a draw of 0.7 gives 2.
            /// </summary>
            public int Index(int n) { return Mathf.Min(n - 1, (int)(Next() * n)); }
            /// <summary>
            /// True for draws below p, so Chance(.78f) holds for roughly 78 draws in 100.
            /// </summary>
            public bool Chance(float p) { return Next() < p; }
        }
        /// <summary>
        /// Holds references to its two lists, so the copy For returns appends into the same lists
        /// that _batches keeps.
        /// </summary>
        private struct Batch { public List<Vector3> v; public List<int> t; }
        /// <summary>
        /// Parent of every rooftop object; it stays null until Begin creates it.
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// Holds one RoofSolids child per dressed roof or crown; created by the first caller that
        /// needs colliders.
        /// </summary>
        private static Transform _colliders;
        private static GameObject _roofSolids; // the parent GameObject this batch adds BoxColliders to
        /// <summary>
        /// _well is left out of _mats and is reached only through WellMat.
        /// </summary>
        private static Material _tar, _metal, _duct, _tank, _wood, _brick, _grate, _dish, _well;
        /// <summary>
        /// The order here fixes the material index stored in Part.mat and used by _far, _farV,
        /// _farT, _anchor and _gearMat; eight entries, so Part's byte holds it.
        /// </summary>
        private static Material[] _mats;
        /// <summary>
        /// City seed mixed with a fixed constant; only Rng reads it.
        /// </summary>
        private static uint _seed;
        /// <summary>
        /// Counters for the summary logs.
        /// </summary>
        private static int _roofs, _tanks, _plant, _bulkheads;

        /// <summary>
        /// While its x extent is above zero, spots inside it and within LiveRadius count as
        /// distance zero in Walk and are built first; a default Bounds has zero extents, which
        /// switches this off.
        /// </summary>
        public static Bounds Favour;
        /// <summary>
        /// Cell key to indices in Seen, built lazily by Blocks.
        /// </summary>
        private static Dictionary<long, List<int>> _grid;
        /// <summary>
        /// Seen.Count when _grid was built; any other count makes Blocks rebuild it.
        /// </summary>
        private static int _gridCount;
        /// <summary>
        /// Grid cell side, in the divided unit.
        /// </summary>
        private const float Cell = 40f;
        /// <summary>
        /// Per spot: set while its live prop is touched, so Blocks ignores that spot's original
        /// bounds.
        /// </summary>
        private static bool[] _moved;

        /// <summary>
        /// Part names, set through Named; Build names child objects with them and OriginalPart
        /// looks parts up by them.
        /// </summary>
        public const string PStand = "Stand";
        public const string PTank = "Tank";
        public const string PBands = "Bands";
        public const string PCap = "Cap";
        public const string PCasing = "Casing";
        public const string PFan = "Fan";
        public const string PRun = "Run";
        public const string PLegs = "Legs";
        public const string PElbow = "Elbow";
        public const string PPipe = "Pipe";
        public const string PCowl = "Cowl";
        public const string PLid = "Lid";
        public const string PMast = "Mast";
        public const string PPole = "Pole";
        public const string PDish = "Dish";

        /// <summary>
        /// The part name Note attaches geometry to; Open and Close reset it to null, so pieces
        /// drawn before the first Named in a spot are not recorded.
        /// </summary>
        private static string _part;
        /// <summary>
        /// Per material index, filled only for materials that carry gear: the far mesh, its saved
        /// positions and indices (used for collapsing and cutting out parts), and its light-probe
        /// anchor.
        /// </summary>
        private static Mesh[] _far;
        private static Vector3[][] _farV;
        private static int[][] _farT;
        private static Transform[] _anchor;
        /// <summary>
        /// Per material index: set when any part was recorded in it, which makes EmitMesh build
        /// that mesh with separate streams.
        /// </summary>
        private static bool[] _gearMat;
        /// <summary>
        /// Per part, built on first use and shared by every live prop made for that spot.
        /// </summary>
        private static Mesh[] _partMesh;
        /// <summary>
        /// Per spot: its live prop, or null while the far copy is shown.
        /// </summary>
        private static SwingStreetProp[] _liveProp;
        /// <summary>
        /// Per spot, refreshed by each Walk: whether it should be live, its squared XZ distance,
        /// and its rank among the spots inside KeepRadius.
        /// </summary>
        private static bool[] _want;
        private static float[] _d2;
        private static int[] _rank;
        /// <summary>
        /// Parent of the live props.
        /// </summary>
        private static Transform _liveRoot;
        /// <summary>
        /// Flags for the collapsing writes: no index validation and no bounds recalculation, so a
        /// far mesh keeps the bounds EmitMesh gave it whether parts are hidden or not.
        /// </summary>
        private const MeshUpdateFlags Quiet =
            MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds;
        /// <summary>
        /// Hysteresis: spots are built within LiveRadius, untouched props are kept out to
        /// KeepRadius, and touched ones are let go past GoneRadius or out of sight. A prop at 185
        /// would not be built, but once live it stays.
        /// </summary>
        public const float LiveRadius = 170f;
        public const float KeepRadius = 200f;
        public const float GoneRadius = 260f;
        /// <summary>
        /// Limit on Build calls per Stream call, spreading object creation over frames.
        /// </summary>
        public const int BuildsPerFrame = 4;
        /// <summary>
        /// Live props marked touched in the last Walk; Stream subtracts these from LiveCount before
        /// comparing with Cap.
        /// </summary>
        private static int _touchedLive;
        /// <summary>
        /// Next entry of _queue to read.
        /// </summary>
        private static int _queueAt;
        /// <summary>
        /// Time.time at which Stream next walks, so Walk runs at most every 0.25 s.
        /// </summary>
        private static float _tick;
        /// <summary>
        /// Whether the one-time summary log has been written since the last ForgetGear.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Starts a new city: creates the Rooftops root under parent, derives the seed, clears
        /// batches, bounds and gear records, and makes the materials on first use. Must precede
        /// ForBuilding, ForEmpire and Finish.
        /// </summary>
        public static void Begin(Transform parent, int citySeed)
        {
            // Dropping the grid makes Blocks rebuild it from the new Seen.
            Seen.Clear(); _seenSpot.Clear(); _grid = null;
            _root = new GameObject("Rooftops").transform;
            _root.SetParent(parent, false);
            // Left null so the first roof that needs colliders creates it under the new root.
            _colliders = null;
            _seed = (uint)citySeed ^ 0x524F4F46;
            _bulkheads = _plant = _tanks = _roofs = 0;
            _batches.Clear();
            EnsureMaterials();
            // Also destroys the part meshes and registered meshes of the previous city.
            ForgetGear();
        }

        /// <summary>
        /// Turns every batch into a mesh object and prepares gear streaming; runs once, after all
        /// roofs have been added.
        /// </summary>
        public static void Finish()
        {
            if (_root == null) return;
            // Flags the materials used by any recorded part; this has to come before EmitMesh,
            // which reads it to pick the split-stream layout.
            _gearMat = new bool[_mats.Length];
            for (int i = 0; i < _parts.Count; i++) _gearMat[_parts[i].mat] = true;
            // Sized to all materials but filled by EmitMesh only for the ones that carry gear.
            _far = new Mesh[_mats.Length];
            _farV = new Vector3[_mats.Length][];
            _farT = new int[_mats.Length][];
            _anchor = new Transform[_mats.Length];
            int meshes = 0, verts = 0;
            foreach (var kv in _batches)
            {
                verts += kv.Value.v.Count;
                EmitMesh("Roof_" + kv.Key.name, kv.Value.v, kv.Value.t, kv.Key);
                meshes++;
            }
            // EmitMesh has emptied each batch's lists; clearing the dictionary lets For start
            // fresh ones.
            _batches.Clear();
            int cols = 0;
            // Counts the BoxColliders on each direct child of RoofColliders, that is, the
            // RoofSolids objects.
            if (_colliders)
                foreach (Transform t in _colliders) cols += t.GetComponents<BoxCollider>().Length;
            Debug.Log(
                "[SWING] rooftops · " + _roofs + " roofs dressed · " + _tanks + " water tanks, " + _plant + " plant units, " +
                _bulkheads + " bulkheads · merged into " + meshes + " meshes (" + verts + " verts) + " + cols + " colliders (every piece solid, for the free run).");
            // Allocates the per-spot arrays now that the spot and part lists are final.
            SettleGear();
        }

        private static void EnsureMaterials()
        {
            // The materials are made once; later Begins reuse them because _tar is then set.
            if (_tar != null) return;
            _tar = Std("RoofTar", 0x2F3134, 0.98f, 0); _metal = Std("RoofMetal", 0x8B9096, 0.55f, 0.55f);
            _duct = Std("RoofDuct", 0xA2A6A9, 0.6f, 0.45f); _tank = Std("RoofTank", 0x6B4F38, 0.92f, 0);
            _wood = Std("RoofWood", 0x55452F, 0.95f, 0); _brick = Std("RoofBrick", 0x7D6D61, 0.95f, 0);
            _grate = Std("RoofGrate", 0x3A3F44, 0.8f, 0.35f); _dish = Std("RoofDish", 0xC6C9CB, 0.45f, 0.25f);
            _well = Std("RoofHatchWell", 0x0B0C0D, 1f, 0);
            _mats = new[] { _tar, _metal, _duct, _tank, _wood, _brick, _grate, _dish };
        }

        private static Material Std(string name, int rgb, float roughness, float metallic)
        {
            // HideFlags.DontSave keeps these runtime materials out of saved scenes.
            var m = new Material(Shader.Find("Standard")) { name = name, hideFlags = HideFlags.DontSave };
            // Splits the packed 0xRRGGBB value into channels: 0x804020 gives 128/255, 64/255 and
            // 32/255.
            float r = ((rgb >> 16) & 255) / 255f, g = ((rgb >> 8) & 255) / 255f, b = (rgb & 255) / 255f;
            Color c = SwingCityLook.Unify(new Color(r, g, b), 0.18f);
            m.color = c;
            // The Standard shader's _Glossiness is smoothness, so roughness is inverted;
            // HasProperty skips shaders without these properties.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1 - roughness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        /// <summary>
        /// Dresses one flat roof of w by d centred on (cx, cz) at height topY, with heightSource
        /// choosing how much plant goes up. Every random choice comes from one Rng seeded by the
        /// centre, so adding, removing or reordering a draw changes every later placement on that
        /// roof.
        /// </summary>
        public static void ForBuilding(float cx, float cz, float w, float d, float topY, float heightSource)
        {
            if (_root == null) return;
            // a lot too small to carry anything
            if (w < 60 || d < 60) return;
            var rng = new Rng(cx, cz, _seed);
            _roofs++;
            float hw = w * .5f, hd = d * .5f;
            // Half-extents less 16 bound where gear may stand; every centre below is offset by a
            // fraction of ex or ez, so centres stay inside that zone.
            float ex = hw - 16, ez = hd - 16; // keep back from the parapet line
            if (ex < 12 || ez < 12) return;
            // The first roof makes the shared RoofColliders parent; each roof then gets its own
            // RoofSolids child for its colliders.
            if (_colliders == null) { _colliders = new GameObject("RoofColliders").transform; _colliders.SetParent(_root, false); }
            _roofSolids = new GameObject("RoofSolids");
            _roofSolids.transform.SetParent(_colliders, false);

            // the gravel bed
            Box(_tar, w - 4, 1.5f, d - 4, cx, topY + .75f, cz, true);
            // low gravel drifts (bare benches so it isn't flat)
            int drifts = rng.Index(3);
            // Index(3) gives 0 to 2 drifts; at 1.4 high they stay out of Seen and get no collider.
            for (int i = 0; i < drifts; i++)
                Box(_tar, rng.Range(20, 46), 1.4f, rng.Range(20, 46),
                    cx + rng.Range(-ex * .7f, ex * .7f), topY + 1.2f, cz + rng.Range(-ez * .7f, ez * .7f), false);

            // Gear stands on top of the 1.5-high gravel bed.
            float baseY = topY + 1.5f;
            // A heightSource of 600 counts as mid but not tall.
            bool tall = heightSource > 900; // an occupied crown – real plant up here
            bool mid = heightSource > 480;

            // the bulkhead over the stair, with its door
            {
                // The bulkhead is placed outside Open and Close, so it never becomes a spot, stays
                // in the merged mesh, and its Seen entries carry spot -1.
                float bw = rng.Range(34, 52), bd = rng.Range(30, 44);
                float bh = tall ? rng.Range(46, 68) : rng.Range(30, 44);
                float bx = cx + rng.Range(-ex * .45f, ex * .45f), bz = cz + rng.Range(-ez * .45f, ez * .45f);
                Box(_brick, bw, bh, bd, bx, baseY + bh * .5f, bz, true);
                Box(_metal, bw + 4, 1.6f, bd + 4, bx, baseY + bh + .8f, bz, true); // flat little roof
                // the door in its east face
                Box(_metal, 1.2f, 12, 9, bx + bw * .5f + .6f, baseY + 6, bz, true);
                _bulkheads++;
            }

            // a wooden water tank on stilts – the roof's icon
            if (rng.Chance(tall ? .55f : .78f))
            {
                // The tank's height scales with its radius: r 15 with a factor of 2 gives h 30.
                float r = rng.Range(13, 19), stand = rng.Range(16, 26), h = r * rng.Range(1.7f, 2.2f);
                float tx = cx + rng.Range(-ex * .6f, ex * .6f), tz = cz + rng.Range(-ez * .6f, ez * .6f);
                // The size (r, stand, h) reaches the live prop through RoofConfigure; the foot is
                // the base of the stand.
                Open(Gear.Tank, tx, baseY, tz, new Vector4(r, stand, h, 0));
                Named(PStand);
                // Bits 0 and 1 of i pick the sign on x and z, giving four legs at ±0.62 r.
                for (int i = 0; i < 4; i++)
                {
                    float ox = (i & 1) == 0 ? -r * .62f : r * .62f, oz = (i & 2) == 0 ? -r * .62f : r * .62f;
                    Box(_wood, 2.4f, stand, 2.4f, tx + ox, baseY + stand * .5f, tz + oz, true);
                }
                // The 1.6-thick deck the tank sits on, which is why the tank starts at stand +
                // 1.6.
                Box(_wood, r * 1.5f, 1.6f, r * 1.5f, tx, baseY + stand, tz, true);
                Named(PTank);
                Cyl(_tank, r, h, tx, baseY + stand + 1.6f, tz, 10, true);
                // Both bands fall under one Named call and lie next to each other in the metal
                // batch, so Note merges them into one part.
                Named(PBands);
                Cyl(_metal, r * 1.02f, 1.4f, tx, baseY + stand + 1.6f + h * .3f, tz, 10);
                Cyl(_metal, r * 1.02f, 1.4f, tx, baseY + stand + 1.6f + h * .7f, tz, 10);
                Named(PCap);
                // A cone adds no Seen bound and no collider.
                Cone(_tar, r * 1.08f, r * .55f, tx, baseY + stand + 1.6f + h, tz, 10);
                Close();
                _tanks++;
            }

            // an A/C plant: a row of condensers on a pad
            int units = tall ? 3 + rng.Index(3) : mid ? 1 + rng.Index(3) : rng.Index(2);
            // Tall roofs get 3 to 5 units, mid ones 1 to 3, the rest 0 or 1.
            if (units > 0)
            {
                float ax = cx + rng.Range(-ex * .5f, ex * .5f), az = cz + rng.Range(-ez * .5f, ez * .5f);
                bool along = rng.Chance(.5f);
                float pitch = 30;
                // The pad runs along the row: 3 units give 3 × 30 + 12 = 102 by 34.
                Box(_tar, along ? units * pitch + 12 : 34, 1.6f, along ? 34 : units * pitch + 12, ax, baseY + .8f, az, true);
                for (int i = 0; i < units; i++)
                {
                    // Centres the row on the pad: for 3 units the offsets are -30, 0 and 30.
                    float off = (i - (units - 1) * .5f) * pitch;
                    float px = along ? ax + off : ax, pz = along ? az : az + off;
                    float ch = rng.Range(13, 20);
                    Open(Gear.Unit, px, baseY + 1.6f, pz, new Vector4(24, ch, 24, 0));
                    Named(PCasing);
                    Box(_metal, 24, ch, 24, px, baseY + 1.6f + ch * .5f, pz, true);
                    Named(PFan);
                    // The 1.2-high fan grate adds no Seen bound and no collider.
                    Box(_grate, 19, 1.2f, 19, px, baseY + 1.6f + ch + .6f, pz);
                    Close();
                    _plant++;
                }
            }

            // the odd duct run bridging part of the roof
            if (mid && rng.Chance(.7f))
            {
                bool along = rng.Chance(.5f);
                float len = (along ? ex : ez) * rng.Range(.8f, 1.4f);
                float dx = cx + rng.Range(-ex * .4f, ex * .4f), dz = cz + rng.Range(-ez * .4f, ez * .4f);
                float lift = rng.Range(9, 13);
                // The size carries the run's length, lift, a 1 or 0 axis flag and the duct's
                // section.
                Open(Gear.Duct, dx, baseY, dz, new Vector4(len, lift, along ? 1 : 0, 11));
                Named(PRun);
                Box(_duct, along ? len : 11, 11, along ? 11 : len, dx, baseY + lift, dz, true);
                Named(PLegs);
                for (int i = 0; i < 3; i++)
                {
                    // Legs at -0.35, 0 and 0.35 of the length from the run's centre.
                    float o = (i - 1) * len * .35f;
                    Box(_metal, 2, lift, 2, along ? dx + o : dx, baseY + lift * .5f, along ? dz : dz + o, true);
                }
                Named(PElbow);
                // The elbow caps the positive end of the run.
                Box(_duct, 11, 11, 11, along ? dx + len * .5f : dx, baseY + lift, along ? dz : dz + len * .5f, true);
                Close();
            }

            // vent stacks
            int vents = 2 + rng.Index(4);
            // Index(4) gives 2 to 5 stacks, each its own spot.
            for (int i = 0; i < vents; i++)
            {
                float vx = cx + rng.Range(-ex * .85f, ex * .85f), vz = cz + rng.Range(-ez * .85f, ez * .85f);
                float vh = rng.Range(7, 16), vr = rng.Range(1.6f, 2.8f);
                Open(Gear.Vent, vx, baseY, vz, new Vector4(vr, vh, 0, 0));
                Named(PPipe);
                Cyl(_metal, vr, vh, vx, baseY, vz, 6, true);
                Named(PCowl);
                // Named runs even when the cowl is skipped; with no geometry, nothing is recorded
                // under Cowl.
                if (rng.Chance(.4f)) Cyl(_metal, 4, 1.4f, vx, baseY + vh, vz, 6);
                Close();
            }

            // a roof hatch
            {
                float hx = cx + rng.Range(-ex * .7f, ex * .7f), hz = cz + rng.Range(-ez * .7f, ez * .7f);
                // The 1.6-high lid stays out of Seen but gets a collider.
                Open(Gear.Hatch, hx, baseY, hz, new Vector4(12, 1.6f, 10, 0));
                Named(PLid);
                Box(_metal, 12, 1.6f, 10, hx, baseY + .8f, hz, true);
                Close();
            }

            // the aerial mast on the tall ones
            if (tall)
            {
                float fx = cx + rng.Range(-ex * .7f, ex * .7f), fz = cz + rng.Range(-ez * .7f, ez * .7f);
                float mh = rng.Range(40, 90);
                Open(Gear.Aerial, fx, baseY, fz, new Vector4(mh, 1.4f, 0, 0));
                Named(PMast);
                Cyl(_metal, 1.4f, mh, fx, baseY, fz, 6, true);
                // Crossbars at 55, 70 and 85 per cent of the height; they follow the pole in the
                // metal batch under the same name, so Note folds them into the Mast part.
                for (int i = 0; i < 3; i++) Box(_metal, 9, .8f, .8f, fx, baseY + mh * (.55f + i * .15f), fz);
                Close();
                // Dishes appear only on tall roofs, on 60 per cent of them.
                if (rng.Chance(.6f))
                {
                    float dx = cx + rng.Range(-ex * .7f, ex * .7f), dz = cz + rng.Range(-ez * .7f, ez * .7f);
                    Open(Gear.Dish, dx, baseY, dz, new Vector4(12, 1.6f, 14, 2.4f));
                    Named(PPole);
                    Cyl(_metal, 1.6f, 12, dx, baseY, dz, 6, true);
                    Named(PDish);
                    // The dish face is a flat solid box 14 by 14 by 2.4.
                    Box(_dish, 14, 14, 2.4f, dx, baseY + 14, dz, true);
                    Close();
                }
            }
        }

        /// <summary>
        /// The Empire State's crown, for standing on: ladders and a beacon on the mast, broadcast arrays, guyed antennas,
        /// dishes and floodlights on the top deck; railings, binocular stands and a water tank on the deck below it;
        /// floodlights and a dish on the lowest deck.
        /// </summary>
        public static void ForEmpire(List<Bounds> tiers, Vector3 mastFoot, float mastR0, float mastR1, float mastH)
        {
            // Local helpers take positions and sizes in the tiers' unit and multiply by U, undoing
            // the division inside Box, Cyl and Open; the size vectors given to O are scaled by U
            // at each call.
            void B(Material mat, float w, float h, float d, Vector3 at, bool solid = false)
                => Box(mat, w * U, h * U, d * U, at.x * U, at.y * U, at.z * U, solid);
            void C(Material mat, float r, float h, Vector3 at, int sides, bool solid = false)
                => Cyl(mat, r * U, h * U, at.x * U, at.y * U, at.z * U, sides, solid);
            void O(Gear kind, Vector3 foot, Vector4 size) => Open(kind, foot.x * U, foot.y * U, foot.z * U, size);

            // Needs at least five tiers; only 2, 3 and 4 are read, as the lowest deck, the
            // observatory deck and the top deck.
            if (_root == null || tiers == null || tiers.Count < 5) return;
            if (_colliders == null)
            {
                _colliders = new GameObject("RoofColliders").transform;
                _colliders.SetParent(_root, false);
            }
            // Its own RoofSolids parent, so all the crown's colliders sit under one child.
            _roofSolids = new GameObject("RoofSolids (the Empire State's crown)");
            _roofSolids.transform.SetParent(_colliders, false);

            var top = tiers[4];
            var upper = tiers[3];
            var lower = tiers[2];
            float deckY = top.max.y, subY = upper.max.y, obsY = lower.max.y;
            // The mast foot lifted to the top deck's height, the base for the ladders and the
            // beacon.
            var face = mastFoot;
            face.y = deckY;
            int pieces = 0;
            // Mast radius at a height up the mast, interpolated from mastR0 at its foot to mastR1
            // at mastH, with Max(1, …) keeping the divisor non-zero; with mastH 28, up 14 gives
            // the midpoint.
            float MastR(float up) => Mathf.Lerp(mastR0, mastR1, Mathf.Clamp01(up / Mathf.Max(1, mastH)));

            // a ladder up the mast, two rails and rungs
            void Ladder(float side, float from, float to)
            {
                // 0.18 outside the mast's surface at the flight's foot, on the side of z that
                // side's sign picks.
                float r = MastR(from) + 0.18f;
                var p = face + new Vector3(0, from, side * r);
                // Each flight is its own Aerial spot; the rails are solid and tall enough for
                // Seen, the rungs are neither.
                O(Gear.Aerial, p, new Vector4(to * U, 0.12f * U, 0, 0)); Named(PMast);
                for (int j = -1; j <= 1; j += 2) B(_metal, 0.11f, to, 0.11f, p + new Vector3(j * 0.3f, to * 0.5f, 0), true);
                Named("Rungs");
                // Rungs every 0.5 from 0.4 while below to - 0.2: a 10-high flight gets 19 rungs.
                for (float y = 0.4f; y < to - 0.2f; y += 0.5f) B(_metal, 0.6f, 0.06f, 0.06f, p + new Vector3(0, y, 0));
                Close(); pieces++;
            }
            // a floodlight: a casing with a grate on top
            void Lamp(Vector3 at)
            {
                // A Unit spot: the casing is solid and enters Seen, while the grate, 0.08 × U
                // high, is below Seen's threshold.
                O(Gear.Unit, at, new Vector4(1.1f * U, 0.8f * U, 1.1f * U, 0)); Named(PCasing);
                B(_metal, 1.1f, 0.8f, 1.1f, at + Vector3.up * 0.4f, true);
                Named(PFan); B(_grate, 0.9f, 0.08f, 0.9f, at + Vector3.up * 0.84f);
                Close(); pieces++;
            }
            // a railing from a to b: top bar, posts, and an end post
            void Rail(Vector3 a, Vector3 b)
            {
                var mid = (a + b) * 0.5f;
                float len = (b - a).magnitude;
                // The run's axis follows whichever horizontal span is larger; the flag goes into
                // the size vector as it does for duct runs.
                bool alongX = Mathf.Abs(b.x - a.x) > Mathf.Abs(b.z - a.z);
                O(Gear.Duct, mid, new Vector4(len * U, 1.15f * U, alongX ? 1 : 0, 0.09f * U)); Named(PRun);
                B(_metal, alongX ? len : 0.09f, 0.09f, alongX ? 0.09f : len, mid + Vector3.up * 1.15f, true);
                Named(PLegs);
                // About one interval per 2.3, never fewer than 2, and the loop includes both ends:
                // len 10 gives round(4.35) = 4 intervals and 5 posts.
                int posts = Mathf.Max(2, Mathf.RoundToInt(len / 2.3f));
                for (int k = 0; k <= posts; k++)
                    B(_metal, 0.07f, 1.15f, 0.07f, Vector3.Lerp(a, b, (float)k / posts) + Vector3.up * 0.575f, true);
                Named(PElbow);
                // A slightly taller post at the rail's b end.
                B(_metal, 0.12f, 1.25f, 0.12f, b + Vector3.up * 0.625f, true);
                Close(); pieces++;
            }
            // a binocular stand
            void Viewer(Vector3 at, bool alongX)
            {
                // Uses the Vent kind: the pipe is the post and the cowl the viewer head, whose
                // footprint alongX turns.
                O(Gear.Vent, at, new Vector4(0.07f * U, 1.05f * U, 0, 0)); Named(PPipe);
                C(_metal, 0.07f, 1.05f, at, 6, true); Named(PCowl);
                B(_grate, alongX ? 0.25f : 0.55f, 0.25f, alongX ? 0.55f : 0.25f, at + Vector3.up * 1.15f);
                Close(); pieces++;
            }

            // ladders up the mast, on both sides, and a second flight above on one
            Ladder(-1, 0, 10f);
            Ladder(1, 0, 10f);
            // A second flight from 10.2, just above the first, on the -1 side only.
            Ladder(-1, 10.2f, 9f);

            // the mast's beacon
            {
                // The beacon sits at height 14, just outside the mast's radius there, along x.
                var p = face + new Vector3(MastR(14) + 0.35f, 14, 0);
                O(Gear.Vent, p, new Vector4(0.45f * U, 0.7f * U, 0, 0)); Named(PPipe);
                B(_metal, 0.7f, 0.14f, 0.14f, p + new Vector3(-0.3f, 0f, 0), true); Named(PCowl);
                C(_dish, 0.45f, 0.7f, p + new Vector3(0.25f, .07f, 0), 8, true); Named("Lamp");
                B(_grate, 0.5f, 0.1f, 0.5f, p + new Vector3(.25f, .82f, 0));
                Close(); pieces++;
            }

            // broadcast arrays on two corners of the top deck
            var h = top.extents.x; var d = top.extents.z;
            // Centre of the top deck at deck height; h and d are its half-extents along x and z.
            var c = new Vector3(top.center.x, deckY, top.center.z);
            // One diagonal pair of corners, (+x, -z) and (-x, +z); the antennas below take the
            // other.
            foreach (var p2 in new[] { new Vector2(1, -1), new Vector2(-1, 1) })
            {
                // x sits 1.1 inside the edge; z is at most 2.4 off centre, or 45 per cent of the
                // half-depth on a narrow deck.
                var at = c + new Vector3(p2.x * (h - 1.1f), 0, p2.y * Mathf.Min(2.4f, 0.45f * d));
                O(Gear.Aerial, at, new Vector4(6.5f * U, 0.12f * U, 0, 0)); Named(PMast);
                C(_metal, 0.12f, 6.5f, at, 6, true); Named("Panels");
                // Three panels around the pole at 4.4 to 4.6 up; each is tall enough for Seen but
                // has no collider.
                B(_dish, 0.18f, 2.4f, 0.5f, at + new Vector3(p2.x * 0.32f, 4.6f, 0));
                B(_dish, 0.5f, 2.4f, 0.18f, at + new Vector3(0, 4.6f, p2.y * 0.32f));
                B(_dish, 0.18f, 2.4f, 0.5f, at + new Vector3(-p2.x * 0.32f, 4.4f, 0));
                Close(); pieces++;
            }
            // antennas with crossbars on the other two, held by guy wires
            foreach (var p2 in new[] { new Vector2(1, 1), new Vector2(-1, -1) })
            {
                var at = c + new Vector3(p2.x * (h - 1.2f), 0, p2.y * Mathf.Min(2.4f, 0.45f * d));
                O(Gear.Aerial, at, new Vector4(8.5f * U, 0.1f * U, 0, 0)); Named(PMast);
                C(_metal, 0.1f, 8.5f, at, 6, true);
                for (int i = 0; i < 3; i++) B(_metal, 1.5f, 0.06f, 0.06f, at + new Vector3(0, 8.5f * (0.55f + i * 0.15f), 0));
                Named("Guys");
                // the guy wires, from high on the mast down to the deck, kept inside its edge
                var h2 = at + Vector3.up * 6.8f;
                // Three directions leading back toward the deck's centre in x: one straight, two
                // splayed by ±0.8 in z.
                foreach (var dir in new[] { new Vector3(-p2.x, 0, 0), new Vector3(-p2.x * 0.6f, 0, 0.8f), new Vector3(-p2.x * 0.6f, 0, -0.8f) })
                {
                    // Anchor 2.4 along the direction, then clamped to 0.2 inside the deck's edges.
                    var w = at + dir * 2.4f; w.x = Mathf.Clamp(w.x, c.x - h + .2f, c.x + h - .2f); w.z = Mathf.Clamp(w.z, c.z - d + .2f, c.z + d - .2f);
                    // Rods are recorded under Guys but add no Seen bound and no collider.
                    Rod(_metal, h2, w, 0.035f);
                }
                Close(); pieces++;
            }

            // two dishes on poles
            foreach (var p2 in new[] { 1f, -1f })
            {
                // One dish each side of centre: x at ±1.9, z on the opposite side, at most 3.6 off
                // centre or the half-depth less 1.6.
                var at = c + new Vector3(p2 * 1.9f, 0, -p2 * Mathf.Min(3.6f, d - 1.6f));
                O(Gear.Dish, at, new Vector4(1.6f * U, 0.12f * U, 1.9f * U, 0.3f * U)); Named(PPole);
                C(_metal, 0.12f, 1.6f, at, 6, true); Named(PDish);
                B(_dish, 0.3f, 1.9f, 1.9f, at + new Vector3(p2 * 0.2f, 2.4f, 0), true);
                Close(); pieces++;
            }

            // floodlights at the middle of each edge of the top deck
            Lamp(c + new Vector3(0, 0, -(d - .65f))); Lamp(c + new Vector3(0, 0, d - .65f));
            // 0.65 in from each edge, so each 1.1-wide casing ends 0.1 inside it.
            Lamp(c + new Vector3(h - .65f, 0, 0)); Lamp(c + new Vector3(-(h - .65f), 0, 0));

            // the observatory deck below: railings round its edge and binocular stands
            var h3 = upper.extents.x; var d3 = upper.extents.z;
            // Observatory deck: centre at its top height, h3 and d3 its half-extents.
            var c3 = new Vector3(upper.center.x, subY, upper.center.z);
            // The rails run 0.3 inside the deck's edge.
            float px2 = h3 - 0.3f, pz2 = d3 - 0.3f;
            // Each rail is shortened by 0.4 at both ends so rails do not cross at the corners, and
            // the four run round the deck in one turning direction, so each corner gets exactly
            // one taller end post.
            Rail(c3 + new Vector3(-px2 + 0.4f, 0, -pz2), c3 + new Vector3(px2 - 0.4f, 0, -pz2));
            Rail(c3 + new Vector3(px2 - 0.4f, 0, pz2), c3 + new Vector3(-px2 + 0.4f, 0, pz2));
            Rail(c3 + new Vector3(px2, 0, -pz2 + 0.4f), c3 + new Vector3(px2, 0, pz2 - 0.4f));
            Rail(c3 + new Vector3(-px2, 0, pz2 - 0.4f), c3 + new Vector3(-px2, 0, -pz2 + 0.4f));
            // Two viewers near the -z edge and one each near the +x and -x edges, 0.9 in; the
            // alongX flag swaps the head's 0.25 by 0.55 footprint.
            Viewer(c3 + new Vector3(-2.5f, 0, -(d3 - 0.9f)), true);
            Viewer(c3 + new Vector3(2.5f, 0, -(d3 - 0.9f)), true);
            Viewer(c3 + new Vector3(h3 - 0.9f, 0, 3), false);
            Viewer(c3 + new Vector3(-(h3 - 0.9f), 0, -3), false);

            // a water tank on that deck
            {
                // z is the mean of the observatory's and top deck's half-depths, from the
                // observatory's centre: 10 and 6 give 8.
                var at = c3 + new Vector3(3, 0, .5f * (d3 + top.extents.z));
                // The roof-tank layout at a fixed size: radius 0.9, stand 1.2, height 1.7.
                O(Gear.Tank, at, new Vector4(0.9f * U, 1.2f * U, 1.7f * U, 0)); Named(PStand);
                // Leg offsets of 0.558 are 0.62 × 0.9, the ratio roof tanks use.
                for (int i = 0; i < 4; i++)
                    B(_wood, 0.2f, 1.2f, 0.2f, at + new Vector3((i & 1) == 0 ? -0.558f : 0.558f, 0.6f, (i & 2) == 0 ? -.558f : .558f), true);
                B(_wood, 1.35f, 0.15f, 1.35f, at + Vector3.up * 1.2f, true);
                Named(PTank);
                C(_tank, .9f, 1.7f, at + Vector3.up * (1.2f + 0.15f), 10, true);
                Named(PBands);
                C(_metal, .918f, 0.12f, at + Vector3.up * (1.2f + 0.15f + 1.7f * .3f), 10);
                C(_metal, .918f, 0.12f, at + Vector3.up * (1.2f + 0.15f + 1.7f * .7f), 10);
                Named(PCap);
                // Cone has no scaling helper, so its arguments are multiplied by U here.
                Cone(_tar, .9f * 1.08f * U, .9f * .55f * U, at.x * U, (at.y + 1.2f + 0.15f + 1.7f) * U, at.z * U, 10);
                Close(); pieces++;
            }

            // the lowest deck: floodlights midway between its edge and the deck above, and a dish
            var hl = lower.extents.x; var dl = lower.extents.z;
            // Halfway between the lowest deck's half-extent and the observatory's: 20 and 10 give
            // 15.
            float rx = 0.5f * (hl + h3), rz = 0.5f * (dl + d3);
            var c4 = new Vector3(lower.center.x, obsY, lower.center.z);
            Lamp(c4 + new Vector3(0, 0, rz));
            Lamp(c4 + new Vector3(0, 0, -rz));
            Lamp(c4 + new Vector3(rx, 0, 0));
            Lamp(c4 + new Vector3(-rx, 0, 0));
            {
                // The dish stands at rx in x and at half the observatory's half-depth in z.
                var at = c4 + new Vector3(rx, 0, 0.5f * d3);
                O(Gear.Dish, at, new Vector4(1.6f * U, 0.12f * U, 1.9f * U, 0.3f * U)); Named(PPole);
                C(_metal, 0.12f, 1.6f, at, 6, true); Named(PDish);
                B(_dish, 0.3f, 1.9f, 1.9f, at + new Vector3(0.2f, 2.4f, 0), true);
                Close(); pieces++;
            }
            _roofSolids = null; // nobody else adds into that parent after this
            Debug.Log("[SWING] rooftops · the Empire State's crown dressed: " + pieces + " pieces (the mast's ladder and beacon, broadcast arrays, antennas on their guy wires, dishes, floodlights; the deck's railings, binocular stands and water tank)");
        }

        /// <summary>
        /// A thin square rod from a to b, for guy wires.
        /// </summary>
        private static void Rod(Material mat, Vector3 a, Vector3 b, float t = 0.05f)
        {
            // Builds a box of side t centred between a and b with its long axis along a to b;
            // lengths under 0.001 add nothing.
            var dir = b - a;
            float len = dir.magnitude;
            if (len < 0.001f) return;
            var B = For(mat);
            int v0 = B.v.Count, t0 = B.t.Count;
            var axis = dir / len;
            var dl = axis;
            // A side axis perpendicular to the rod, crossed with right when the rod is near
            // vertical so the cross product cannot vanish.
            var r = Vector3.Cross(dl, Mathf.Abs(dl.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            // The third axis; as a cross of two perpendicular unit vectors it is unit length too.
            var u = Vector3.Cross(axis, r);
            var mid = (a + b) * 0.5f;
            // Half-extents along the three axes; each corner is mid plus or minus each of these.
            var ax = r * (0.5f * t); var ay = u * (0.5f * t); var az = axis * (0.5f * len);
            // Twelve entries per face: four corners of three signs each, for the side, third and
            // long axes.
            var sgn = new[]
            {
                -1, -1, 1, 1, -1, 1, 1, 1, 1, -1, 1, 1,
                1, -1, -1, -1, -1, -1, -1, 1, -1, 1, 1, -1,
                1, -1, 1, 1, -1, -1, 1, 1, -1, 1, 1, 1,
                -1, -1, -1, -1, -1, 1, -1, 1, 1, -1, 1, -1,
                -1, 1, 1, 1, 1, 1, 1, 1, -1, -1, 1, -1,
                -1, -1, -1, 1, -1, -1, 1, -1, 1, -1, -1, 1,
            };
            for (int f = 0; f < 6; f++)
            {
                int bi = B.v.Count;
                for (int vi = 0; vi < 4; vi++)
                    B.v.Add(mid + ax * sgn[f * 12 + vi * 3 + 0] + ay * sgn[f * 12 + vi * 3 + 1] + az * sgn[f * 12 + vi * 3 + 2]);
                // Two triangles over each face's four unshared corners: 24 vertices and 36 indices
                // in all.
                B.t.Add(bi); B.t.Add(bi + 1); B.t.Add(bi + 2); B.t.Add(bi); B.t.Add(bi + 2); B.t.Add(bi + 3);
            }
            // Recorded like Box and Cyl, so a wire joins the open spot's current part.
            Note(mat, v0, B.v.Count - v0, t0, B.t.Count - t0);
        }

        /// <summary>
        /// x in the high 32 bits, z in the low; the uint cast stops a negative z from
        /// sign-extending over x. Cell (1, -1) gives 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
        /// <summary>
        /// True when the ray hits a recorded piece within len. Bounds are bucketed into 40-unit XZ
        /// cells, the ray is sampled every 20 units, and only bounds in the cells it lands in are
        /// tested, plus every moved prop's bounds.
        /// </summary>
        public static bool Blocks(Ray ray, float len)
        {
            if (Seen.Count == 0) return false;
            // Rebuilt whenever Seen's count differs from the last build, so pieces added later are
            // found.
            if (_grid == null || _gridCount != Seen.Count)
            {
                _grid = new Dictionary<long, List<int>>();
                _gridCount = Seen.Count;
                for (int i = 0; i < Seen.Count; i++)
                {
                    var b = Seen[i];
                    // A bound goes into every cell it overlaps, so one ray may test it more than
                    // once.
                    int x0 = Mathf.FloorToInt(b.min.x / Cell), x1 = Mathf.FloorToInt(b.max.x / Cell);
                    int z0 = Mathf.FloorToInt(b.min.z / Cell), z1 = Mathf.FloorToInt(b.max.z / Cell);
                    for (int x = x0; x <= x1; x++)
                        for (int z = z0; z <= z1; z++)
                        {
                            long k = Key(x, z);
                            if (!_grid.TryGetValue(k, out var L)) _grid[k] = L = new List<int>(8);
                            L.Add(i);
                        }
                }
            }
            long last = long.MinValue;
            // Samples at 0, 20, 40 … and one at len: len 50 samples 0, 20, 40 and 50, the 60 being
            // clamped. Only the XZ cell is used; IntersectRay handles height.
            for (float s = 0; s <= len + 20f; s += 20f)
            {
                var p = ray.GetPoint(Mathf.Min(s, len));
                long k = Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
                // Consecutive samples in the same cell test it once.
                if (k == last) continue;
                last = k;
                if (!_grid.TryGetValue(k, out var L)) continue;
                foreach (int i in L)
                {
                    // Bounds of a spot whose live prop was moved are skipped; the prop's current
                    // bounds are checked below instead.
                    if (_moved != null && i < _seenSpot.Count && _seenSpot[i] >= 0 && _moved[_seenSpot[i]])
                        continue;
                    var b = Seen[i];
                    // t is a distance, since Unity normalises a Ray's direction.
                    if (b.IntersectRay(ray, out float t) && t < len) return true;
                }
            }
            // Moved props' bounds are few and are tested without the grid.
            for (int i = 0; i < _movedSeen.Count; i++)
            {
                var b = _movedSeen[i];
                if (b.IntersectRay(ray, out float t) && t < len) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an axis-aligned box centred on (x, y, z), in the undivided unit, with an optional
        /// collider.
        /// </summary>
        private static void Box(Material mat, float w, float h, float d, float x, float y, float z, bool solid = false)
        {
            // Only boxes taller than 2.2 count as occluders; Seen stores the divided centre and
            // size.
            if (h > 2.2f)
            {
                Seen.Add(new Bounds(new Vector3(x, y, z) / U, new Vector3(w, h, d) / U));
                _seenSpot.Add(_open); // the spot it belongs to, so Blocks can skip it once its live prop has moved
            }
            var B = For(mat);
            int v0 = B.v.Count, t0 = B.t.Count;
            AddCube(B.v, B.t, new Vector3(x, y, z) / U,
                new Vector3(w, h, d) / U);
            // Note follows the geometry so it knows the ranges, and Solid follows Note so the
            // collider can be tied to the part just recorded.
            Note(mat, v0, B.v.Count - v0, t0, B.t.Count - t0);
            if (solid) Solid(new Vector3(x, y, z), new Vector3(w, h, d));
        }
        /// <summary>
        /// Adds a BoxCollider to the current RoofSolids parent, creating RoofColliders and a
        /// RoofSolids first when none is set, as after ForEmpire.
        /// </summary>
        private static void Solid(Vector3 centre, Vector3 size)
        {
            if (_roofSolids == null)
            {
                if (_colliders == null)
                {
                    _colliders = new GameObject("RoofColliders").transform;
                    _colliders.SetParent(_root, false);
                }
                _roofSolids = new GameObject("RoofSolids");
                _roofSolids.transform.SetParent(_colliders, false);
            }
            var bc = _roofSolids.AddComponent<BoxCollider>();
            bc.center = centre / U;
            bc.size = size / U;
            // Tied to the latest part, which the preceding Note has just added or extended;
            // colliders outside a named part belong to the merged world only.
            if (_open >= 0 && _part != null) _cols.Add(new Col { col = bc, part = _parts.Count - 1 });
        }
        /// <summary>
        /// A cylinder standing on yBase; every cylinder enters Seen, whatever its height.
        /// </summary>
        private static void Cyl(Material mat, float rad, float h, float x, float yBase, float z, int sides, bool solid = false)
        {
            Seen.Add(new Bounds(new Vector3(x, yBase + h * .5f, z) / U, new Vector3(rad * 2, h, rad * 2) / U));
            _seenSpot.Add(_open);
            var B = For(mat);
            int v0 = B.v.Count, t0 = B.t.Count;
            AddPrism(B.v, B.t, new Vector3(x, yBase, z) / U, rad / U, rad / U, h / U, sides);
            Note(mat, v0, B.v.Count - v0, t0, B.t.Count - t0);
            // The collider is a square box 1.8 × rad wide, a little inside the round surface.
            if (solid) Solid(new Vector3(x, yBase + h * .5f, z), new Vector3(rad * 1.8f, h, rad * 1.8f));
        }

        /// <summary>
        /// A cone tapering from rad at yBase to a 0.05-radius tip at the top; no Seen bound and no
        /// collider.
        /// </summary>
        private static void Cone(Material mat, float rad, float h, float x, float yBase, float z, int sides)
        {
            var B = For(mat);
            int v0 = B.v.Count, t0 = B.t.Count;
            AddPrism(B.v, B.t, new Vector3(x, yBase, z) / U, 0.05f / U, rad / U, h / U, sides);
            Note(mat, v0, B.v.Count - v0, t0, B.t.Count - t0);
        }

        /// <summary>
        /// Returns a material's batch, creating it on first use with room for 4096 vertices.
        /// </summary>
        private static Batch For(Material mat)
        {
            if (_batches.TryGetValue(mat, out var b)) return b;
            b = new Batch { v = new List<Vector3>(4096), t = new List<int>(6144) };
            _batches[mat] = b;
            return b;
        }
        /// <summary>
        /// 24 unshared vertices, four per face, so recalculated normals stay flat; each face adds
        /// two triangles.
        /// </summary>
        private static void AddCube(List<Vector3> v, List<int> t, Vector3 c, Vector3 s)
        {
            var h = s * .5f;
            var faces = new[]
            {
                new[]{new Vector3(-1,-1,1),new Vector3(1,-1,1),new Vector3(1,1,1),new Vector3(-1,1,1)},
                new[]{new Vector3(1,-1,-1),new Vector3(-1,-1,-1),new Vector3(-1,1,-1),new Vector3(1,1,-1)},
                new[]{new Vector3(1,-1,1),new Vector3(1,-1,-1),new Vector3(1,1,-1),new Vector3(1,1,1)},
                new[]{new Vector3(-1,-1,-1),new Vector3(-1,-1,1),new Vector3(-1,1,1),new Vector3(-1,1,-1)},
                new[]{new Vector3(-1,1,1),new Vector3(1,1,1),new Vector3(1,1,-1),new Vector3(-1,1,-1)},
                new[]{new Vector3(-1,-1,-1),new Vector3(1,-1,-1),new Vector3(1,-1,1),new Vector3(-1,-1,1)},
            };
            for (int f = 0; f < 6; f++)
            {
                int b = v.Count;
                for (int i = 0; i < 4; i++) v.Add(c + Vector3.Scale(faces[f][i], h));
                t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
            }
        }

        /// <summary>
        /// Side wall from sides + 1 vertex pairs, the seam duplicated so the last quad closes, then
        /// a top cap fanned from a centre vertex; there is no bottom cap. Ten sides give 22 + 12 =
        /// 34 vertices and 60 + 30 = 90 indices.
        /// </summary>
        private static void AddPrism(List<Vector3> v, List<int> t, Vector3 baseC, float rTop, float rBot, float h, int sides)
        {
            int baseI = v.Count;
            for (int i = 0; i <= sides; i++)
            {
                float a = (float)i / sides * Mathf.PI * 2;
                float s = Mathf.Sin(a), cx = Mathf.Cos(a);
                // Top ring vertex first, then bottom, so pair i sits at baseI + 2i.
                v.Add(baseC + new Vector3(rTop * s, h, rTop * cx));
                v.Add(baseC + new Vector3(rBot * s, 0, rBot * cx));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = baseI + i * 2, b = a + 1, c = a + 2, d = a + 3;
                t.Add(a); t.Add(b); t.Add(c); t.Add(c); t.Add(b); t.Add(d);
            }
            int cap = v.Count;
            v.Add(baseC + new Vector3(0, h, 0));
            for (int i = 0; i <= sides; i++)
            {
                float a = (float)i / sides * Mathf.PI * 2;
                v.Add(baseC + new Vector3(rTop * Mathf.Sin(a), h, rTop * Mathf.Cos(a)));
            }
            for (int i = 0; i < sides; i++) { t.Add(cap); t.Add(cap + 1 + i); t.Add(cap + 2 + i); }
        }

        /// <summary>
        /// Makes the object for one batch. Materials without gear get a plain merged mesh; gear
        /// materials keep position and normal in separate streams and keep their arrays, so ShowFar
        /// can rewrite positions alone and PartMesh can cut parts out.
        /// </summary>
        private static void EmitMesh(string name, List<Vector3> v, List<int> tri, Material mat)
        {
            if (v.Count == 0) return;
            int mi = MatIndex(mat);
            bool gear = mi >= 0 && _gearMat != null && _gearMat[mi];
            // 32-bit indices, since one batch across a city can pass 65,535 vertices.
            var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            if (!gear)
            {
                // an ordinary merged roof piece
                m.SetVertices(v);
                m.SetTriangles(tri, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
            }
            else
            {
                // a material that carries gear: positions and normals in separate streams, so a spot's vertices can be
                // folded away and put back while its live prop stands in for it
                var tmp = new Mesh { indexFormat = IndexFormat.UInt32 };
                // Normals are computed on a throwaway mesh and copied; collapsing later rewrites
                // only the position stream, so these normals stay as computed here.
                tmp.SetVertices(v);
                tmp.SetTriangles(tri, 0);
                tmp.RecalculateNormals();
                var normals = tmp.normals;
                Kill(tmp);
                var verts = v.ToArray();
                var tris = tri.ToArray();
                m.SetVertexBufferParams(verts.Length,
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                    new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1));
                m.SetVertexBufferData(verts, 0, 0, verts.Length, 0, MeshUpdateFlags.Default);
                m.SetVertexBufferData(normals, 0, 0, normals.Length, 1, MeshUpdateFlags.Default);
                m.SetIndexBufferParams(tris.Length, IndexFormat.UInt32);
                m.SetIndexBufferData(tris, 0, 0, tris.Length, MeshUpdateFlags.Default);
                m.subMeshCount = 1;
                m.SetSubMesh(0, new SubMeshDescriptor(0, tris.Length, MeshTopology.Triangles), MeshUpdateFlags.Default);
                m.RecalculateBounds();
                // Kept for ShowFar, PartMesh and Build, each indexed by material.
                _far[mi] = m; _farV[mi] = verts; _farT[mi] = tris;
                name += "~nomerge";
            }
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = m;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            if (gear)
            {
                // one light-probe anchor per material, at the merged mesh's centre, shared by its live props
                var a = new GameObject(mat.name + " probe point").transform; a.SetParent(_root, false);
                // At the merged mesh's bounds centre; Build sets it as probeAnchor on every live
                // part in that material.
                a.position = mr.bounds.center; _anchor[mi] = a;
            }
            // The batch lists are emptied once their mesh is built.
            v.Clear(); tri.Clear();
        }

        /// <summary>
        /// Object.Destroy is not allowed outside play mode, so DestroyImmediate is used there.
        /// </summary>
        private static void Kill(Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Starts a spot with its foot divided by U and its size as given; parts and colliders
        /// added until Close belong to it, and Named must follow before any geometry is recorded.
        /// </summary>
        private static void Open(Gear kind, float x, float y, float z, Vector4 size)
        {
            _spots.Add(new Spot { kind = kind, foot = new Vector3(x, y, z) / U, size = size, p0 = _parts.Count, c0 = _cols.Count });
            _open = _spots.Count - 1;
            _part = null;
        }

        private static void Named(string part)
        {
            _part = part;
        }

        /// <summary>
        /// Spot is a struct, so the changed copy has to be written back into the list.
        /// </summary>
        private static void Close()
        {
            var s = _spots[_open];
            s.pn = _parts.Count - s.p0;
            s.cn = _cols.Count - s.c0;
            _spots[_open] = s;
            _byKind[(int)s.kind]++;
            _open = -1;
            _part = null;
        }

        /// <summary>
        /// Records the vertex and index range just appended for the open spot's current part. When
        /// the spot's last part has the same name and material and ends where this range begins, it
        /// is extended instead: two bands of 34 vertices become one part of 68.
        /// </summary>
        private static void Note(Material mat, int v0, int vn, int t0, int tn)
        {
            if (_open < 0 || _part == null) return;
            int mi = MatIndex(mat);
            if (mi < 0) return;
            int last = _parts.Count - 1;
            // Only parts of the open spot qualify, so a part never spans two spots.
            if (last >= _spots[_open].p0)
            {
                var p = _parts[last];
                if (p.name == _part && p.mat == mi && p.v0 + p.vn == v0 && p.t0 + p.tn == t0)
                {
                    p.vn += vn;
                    p.tn += tn;
                    _parts[last] = p;
                    return;
                }
            }
            _parts.Add(new Part { name = _part, mat = (byte)mi, v0 = v0, vn = vn, t0 = t0, tn = tn });
        }

        /// <summary>
        /// Linear reference match over _mats; any other material gives -1 and is not recorded.
        /// </summary>
        private static int MatIndex(Material m)
        {
            if (_mats == null) return -1;
            for (int i = 0; i < _mats.Length; i++)
                if (ReferenceEquals(_mats[i], m)) return i;
            return -1;
        }

        private static void ForgetGear()
        {
            _spots.Clear();
            _parts.Clear();
            _cols.Clear();
            _open = -1;
            _part = null;
            // Destroys the meshes built for live parts and those registered through Made; the
            // arrays are dropped for SettleGear to re-create.
            if (_partMesh != null)
                foreach (var pm in _partMesh) Kill(pm);
            foreach (var mm in _made) Kill(mm);
            _made.Clear();
            _partMesh = null;
            _far = null;
            _farV = null;
            _farT = null;
            _anchor = null;
            _gearMat = null;
            _liveProp = null;
            _want = null;
            _d2 = null;
            _rank = null;
            _liveRoot = null;
            _moved = null;
            _movedSpots.Clear();
            _movedSeen.Clear();
            Built = PeakLive = LiveCount = 0;
            _near.Clear();
            _queue.Clear();
            _queueAt = 0;
            _tick = 0f;
            _logged = false;
            System.Array.Clear(_byKind, 0, _byKind.Length);
        }

        /// <summary>
        /// Per-part mesh cache and per-spot arrays sized to the final lists; Stream does nothing
        /// until _liveProp exists.
        /// </summary>
        private static void SettleGear()
        {
            _partMesh = new Mesh[_parts.Count];
            _liveProp = new SwingStreetProp[_spots.Count];
            _want = new bool[_spots.Count];
            _d2 = new float[_spots.Count];
            _rank = new int[_spots.Count];
            _moved = new bool[_spots.Count];
            _liveRoot = new GameObject("RoofGearLive").transform;
            _liveRoot.SetParent(_root, false);
        }

        // shows or folds away a spot's pieces in the merged meshes, and its colliders with them
        private static void ShowFar(int i, bool show)
        {
            var s = _spots[i];
            for (int k = s.p0; k < s.p0 + s.pn; k++)
            {
                var p = _parts[k];
                var mesh = _far != null ? _far[p.mat] : null;
                var src = _farV != null ? _farV[p.mat] : null;
                // Skips parts whose material has no far mesh or whose range runs past the saved
                // positions.
                if (mesh == null || src == null || p.v0 + p.vn > src.Length) continue;
                // Showing copies the saved positions back; hiding sets every vertex of the part to
                // its first vertex, so its triangles have no area and vanish. The mesh bounds are
                // not recalculated either way.
                if (show)
                {
                    mesh.SetVertexBufferData(src, p.v0, p.v0, p.vn, 0, Quiet);
                }
                else
                {
                    // Grows the scratch buffer: a part of 300 vertices makes it 512.
                    if (_fold.Length < p.vn) _fold = new Vector3[Mathf.NextPowerOfTwo(p.vn)];
                    var at = src[p.v0];
                    for (int j = 0; j < p.vn; j++) _fold[j] = at;
                    mesh.SetVertexBufferData(_fold, 0, p.v0, p.vn, 0, Quiet);
                }
            }
            for (int k = s.c0; k < s.c0 + s.cn; k++)
            {
                var col = _cols[k].col;
                if (col != null) col.enabled = show;
            }
        }

        /// <summary>
        /// Cuts part k out of its material's saved arrays, positions made relative to the spot's
        /// foot and indices shifted by -v0 to start at zero; cached and shared by later live props
        /// of the spot.
        /// </summary>
        private static Mesh PartMesh(int k, Vector3 foot)
        {
            if (_partMesh[k] != null) return _partMesh[k];
            var p = _parts[k];
            var src = _farV[p.mat];
            var srcT = _farT[p.mat];
            var verts = new Vector3[p.vn];
            for (int i = 0; i < p.vn; i++) verts[i] = src[p.v0 + i] - foot;
            var tris = new int[p.tn];
            // The shift holds because each recorded range comes from appends whose indices point
            // only at their own vertices.
            for (int i = 0; i < p.tn; i++) tris[i] = srcT[p.t0 + i] - p.v0;
            var m = new Mesh { name = "RoofGear " + p.name };
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            _partMesh[k] = m;
            return m;
        }

        /// <summary>
        /// The first part of that name in the spot, or null before SettleGear, for a spot out of
        /// range, or when no part has the name.
        /// </summary>
        internal static Mesh OriginalPart(int spot, string name)
        {
            if (_partMesh == null || spot < 0 || spot >= _spots.Count) return null;
            var s = _spots[spot];
            for (int k = s.p0; k < s.p0 + s.pn; k++)
                if (_parts[k].name == name) return PartMesh(k, s.foot);
            return null;
        }

        /// <summary>
        /// Registers a mesh built elsewhere so ForgetGear destroys it.
        /// </summary>
        internal static void Made(Mesh m)
        {
            if (m != null) _made.Add(m);
        }

        internal static Material MetalMat { get { return _metal; } }
        internal static Material GrateMat { get { return _grate; } }
        internal static Material WellMat { get { return _well; } }

        /// <summary>
        /// Dish is the fallback for any value not listed.
        /// </summary>
        private static SwingStreetProp.Kind KindOf(Gear g)
        {
            switch (g)
            {
                case Gear.Aerial: return SwingStreetProp.Kind.Aerial;
                case Gear.Hatch: return SwingStreetProp.Kind.Hatch;
                case Gear.Vent: return SwingStreetProp.Kind.Vent;
                case Gear.Duct: return SwingStreetProp.Kind.Duct;
                case Gear.Unit: return SwingStreetProp.Kind.AcUnit;
                case Gear.Tank: return SwingStreetProp.Kind.WaterTank;
            }
            return SwingStreetProp.Kind.Dish;
        }

        // turns a spot into a live prop: its parts as child meshes, its colliders on them, and the far copy folded away
        private static void Build(int i)
        {
            var s = _spots[i];
            var go = new GameObject("Roof" + s.kind);
            // Kept inactive while assembled, so the prop's Awake and OnEnable run only after
            // RoofConfigure.
            go.SetActive(false);
            var tr = go.transform;
            tr.SetParent(_liveRoot, false);
            // The foot is in the root's local space; the prop takes the root's rotation so its
            // foot-relative part meshes line up.
            tr.SetPositionAndRotation(_root.TransformPoint(s.foot), _root.rotation);
            var prop = go.AddComponent<SwingStreetProp>();
            prop.onRoof = true;
            prop.roofSpot = i;
            for (int k = s.p0; k < s.p0 + s.pn; k++)
            {
                var p = _parts[k];
                // A second part of the same name gets its part index appended, because Find
                // returns only the first.
                var child = new GameObject(tr.Find(p.name) == null ? p.name : p.name + k, typeof(MeshFilter), typeof(MeshRenderer));
                child.transform.SetParent(tr, false);
                child.GetComponent<MeshFilter>().sharedMesh = PartMesh(k, s.foot);
                var mr = child.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _mats[p.mat];
                mr.probeAnchor = _anchor[p.mat];
            }
            for (int k = s.c0; k < s.c0 + s.cn; k++)
            {
                var c = _cols[k];
                // Colliders go onto the first child with the part's name, so a duplicate-named
                // part's colliders land there too.
                var holder = tr.Find(_parts[c.part].name);
                if (holder == null || c.col == null) continue;
                var bc = holder.gameObject.AddComponent<BoxCollider>();
                // Collider centres were stored in the root's divided space and are shifted by the
                // foot, like the part meshes.
                bc.center = c.col.center - s.foot;
                bc.size = c.col.size;
            }
            prop.RoofConfigure(KindOf(s.kind), s.size);
            go.SetActive(true);
            _liveProp[i] = prop;
            // The far copy is hidden only once the live prop is ready; this also disables the
            // spot's original colliders.
            ShowFar(i, false);
            LiveCount++;
            Built++;
            if (LiveCount > PeakLive) PeakLive = LiveCount;
        }

        /// <summary>
        /// Releases every live prop, restoring the far meshes, and returns how many it released;
        /// the queue is emptied, so nothing is rebuilt until the next Walk.
        /// </summary>
        public static int ResetAll()
        {
            if (_liveProp == null) return 0;
            int n = 0;
            for (int i = 0; i < _liveProp.Length; i++)
            {
                // ReferenceEquals also finds entries whose prop was destroyed elsewhere, so their
                // far copies come back too.
                if (!ReferenceEquals(_liveProp[i], null))
                {
                    Release(i);
                    n++;
                }
            }
            _touchedLive = 0;
            _queue.Clear();
            _queueAt = 0;
            _tick = 0f;
            Unmoved();
            return n;
        }

        /// <summary>
        /// Destroys the prop if it still exists and shows the far copy again.
        /// </summary>
        private static void Release(int i)
        {
            var prop = _liveProp[i];
            _liveProp[i] = null;
            if (prop != null) Object.Destroy(prop.gameObject);
            ShowFar(i, true);
            LiveCount--;
        }

        public static int LiveCount { get; private set; }
        public static int PeakLive { get; private set; }
        public static int Built { get; private set; }
        public static int SpotCount { get { return _spots.Count; } }

        /// <summary>
        /// How many spots of a kind of gear were placed (water tanks, A/C units, duct runs, vent stacks, hatches, aerials, dishes).
        /// </summary>
        public static int CountOf(Gear g)
        {
            return _byKind[(int)g];
        }

        /// <summary>
        /// Call each frame with the viewer's position in the spot unit; walks at most every 0.25 s,
        /// then builds up to BuildsPerFrame queued spots.
        /// </summary>
        public static void Stream(Vector3 at)
        {
            if (_root == null || _liveProp == null || _spots.Count == 0) return;
            if (!_logged)
            {
                _logged = true;
                Debug.Log(
                    string.Format("[SWING] roof gear · {0} pieces on {1} roofs ({2} water tanks, {3} AC units, ", _spots.Count, _roofs, _byKind[0], _byKind[1]) +
                    string.Format("{0} duct runs, {1} vent stacks, {2} hatches, {3} aerials, {4} dishes) · ", _byKind[2], _byKind[3], _byKind[4], _byKind[5], _byKind[6]) +
                    string.Format("live within {0:0} m, the nearest {1} at most, let go past {2:0} m · far, the merged mesh", LiveRadius, Cap, KeepRadius));
            }
            if (Time.time >= _tick)
            {
                _tick = Time.time + 0.25f;
                Walk(at);
            }
            int built = 0;
            // Touched props do not use up Cap here; a queued entry skipped as already live or no
            // longer wanted does not count toward the per-frame limit.
            while (built < BuildsPerFrame && _queueAt < _queue.Count)
            {
                int i = _queue[_queueAt++];
                if (ReferenceEquals(_liveProp[i], null) && _want[i] && LiveCount - _touchedLive < Cap)
                {
                    Build(i);
                    built++;
                }
            }
        }

        private static void Walk(Vector3 at)
        {
            // Distances are squared and taken in XZ only, so height is ignored.
            const float live2 = LiveRadius * LiveRadius, keep2 = KeepRadius * KeepRadius, gone2 = GoneRadius * GoneRadius;
            _near.Clear();
            for (int i = 0; i < _spots.Count; i++)
            {
                var foot = _spots[i].foot;
                float dx = foot.x - at.x, dz = foot.z - at.z;
                float d2 = dx * dx + dz * dz;
                _want[i] = false;
                // Favoured spots jump to the front of the sort.
                if (Favour.extents.x > 0 && d2 < live2 && Favour.Contains(foot)) d2 = 0;
                _d2[i] = d2;
                if (d2 < keep2) _near.Add(i);
            }
            _near.Sort(_byD2);
            for (int r = 0; r < _near.Count; r++)
            {
                int i = _near[r];
                _rank[i] = r;
                // Wanted means among the Cap nearest and within LiveRadius; _rank is refreshed
                // only for spots inside KeepRadius.
                if (r < Cap && _d2[i] < live2) _want[i] = true;
            }
            _touchedLive = 0;
            // Moved flags from the last Walk are cleared before this walk collects them again.
            Unmoved();
            for (int i = 0; i < _liveProp.Length; i++)
            {
                var prop = _liveProp[i];
                if (ReferenceEquals(prop, null)) continue;
                // A prop destroyed elsewhere compares equal to null under Unity's rules though the
                // reference remains; releasing it brings the far copy back.
                if (prop == null) { Release(i); continue; }
                prop.RoofTick();
                if (prop.roofTouched)
                {
                    _touchedLive++;
                    _movedSpots.Add(i);
                }
                // Wanted props stay live.
                if (_want[i]) continue;
                float d2 = _d2[i];
                if (!prop.roofTouched)
                {
                    // Untouched props go once past KeepRadius or pushed out of the Cap nearest.
                    if (d2 >= keep2 || _rank[i] >= Cap) Release(i);
                }
                else if (!SwingPieces.Stay && d2 > keep2)
                {
                    // a prop that was played with is only let go out of sight, or far away, and once it has come to rest
                    if ((d2 > gone2 || SwingBystanders.OutOfSight(prop.transform.position * U, 2f)) && prop.RoofAtRest)
                    {
                        // A touched prop goes only once at rest and either past GoneRadius or out
                        // of sight, its position scaled by U for the sight check; it was counted
                        // in _touchedLive above, so it comes back off.
                        Release(i);
                        _touchedLive--;
                    }
                }
            }
            // Collects the bounds of the touched props still live, for Blocks.
            Moved();
            _queue.Clear();
            _queueAt = 0;
            // Queued in rank order, so the nearest missing spots are built first.
            for (int r = 0; r < _near.Count && r < Cap; r++)
            {
                int i = _near[r];
                if (_want[i] && ReferenceEquals(_liveProp[i], null)) _queue.Add(i);
            }
        }

        // spots whose live props were moved: their original bounds are skipped by Blocks, the props' own bounds used instead
        private static void Moved()
        {
            if (_moved == null || _liveProp == null)
            {
                _movedSpots.Clear();
                return;
            }
            // Compacts _movedSpots in place, dropping spots released during the walk.
            int kept = 0;
            for (int k = 0; k < _movedSpots.Count; k++)
            {
                int i = _movedSpots[k];
                var prop = _liveProp[i];
                if (prop == null) continue;
                _moved[i] = true;
                _movedSpots[kept++] = i;
                // includeInactive is false, so renderers on inactive objects are skipped.
                prop.GetComponentsInChildren(false, _movedParts);
                for (int j = 0; j < _movedParts.Count; j++)
                {
                    var mr = _movedParts[j];
                    if (mr == null || !mr.enabled) continue;
                    var b = mr.bounds;
                    // The same 2.2 threshold as Box, in the divided unit.
                    if (b.size.y > 2.2f / U) _movedSeen.Add(b);
                }
                _movedParts.Clear();
            }
            _movedSpots.RemoveRange(kept, _movedSpots.Count - kept);
        }

        /// <summary>
        /// Clears the moved flags of the listed spots and empties both lists, so Blocks uses the
        /// original bounds again.
        /// </summary>
        private static void Unmoved()
        {
            if (_moved != null)
            {
                for (int k = 0; k < _movedSpots.Count; k++)
                {
                    int i = _movedSpots[k];
                    if (i >= 0 && i < _moved.Length) _moved[i] = false;
                }
            }
            _movedSpots.Clear();
            _movedSeen.Clear();
        }

        /// <summary>
        /// Index of the nearest spot of that kind by full 3D distance to at, in the spot unit, or
        /// -1 when there is none.
        /// </summary>
        public static int NearestSpot(Vector3 at, Gear kind)
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < _spots.Count; i++)
            {
                if (_spots[i].kind != kind) continue;
                float d = (_spots[i].foot - at).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// World position of a spot's foot; without a root, the stored value is returned unchanged.
        /// </summary>
        public static Vector3 FootOf(int i)
        {
            return _root != null ? _root.TransformPoint(_spots[i].foot) : _spots[i].foot;
        }

        public static Gear KindAt(int i)
        {
            return _spots[i].kind;
        }

        /// <summary>
        /// Null for an index out of range or before SettleGear.
        /// </summary>
        public static SwingStreetProp LiveAt(int i)
        {
            if (_liveProp == null || i < 0 || i >= _liveProp.Length) return null;
            return _liveProp[i];
        }

        // one placed piece of gear: its kind, foot, size, and the ranges of its parts and colliders
        private struct Spot { public Gear kind; public Vector3 foot; public Vector4 size; public int p0, pn, c0, cn; }
    }
}
