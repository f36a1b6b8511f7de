/*
 * Turns the ground left between the towers of each street-grid slot into ground-level dressing:
 * car parks, kerb-side furniture, fenced vacant plots and planted beds. Begin must run first: it
 * makes a fresh root, resets counters, batches and pad lists, and seeds the generator from the
 * city seed. ForSlot is then called once per slot. It cuts four strips around the tower footprint,
 * and StripWhole sizes each strip and picks a builder with a per-slot Rng. The builders append
 * boxes to per-material batches and tree or leaf lists, add walk blockers and colliders, and
 * register street-furniture props. Finish turns the batches into merged meshes and publishes the
 * car-park pads to PadTop. Car-park light poles are indexed so FellPole can knock them down and
 * StandPoles can restore them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The ground between the towers, worked out inside every cell of the street grid.
    /// Strips the towers left that are wide enough become a surface car park, a kerb strip
    /// (sidewalk shed, cafe tables or bike racks, with parking meters on the street side),
    /// a fenced vacant plot, or a raised planting bed with shrubs and trees.
    /// Everything static and ground-level, merged per material.
    /// </summary>
    public static class SwingLotFill
    {
        /// <summary>
        /// Every position here is in game metres and is divided by U just before it reaches a
        /// transform, mesh or collider. For example, 67.6 game metres becomes 10 Unity units.
        /// </summary>
        private const float U = 6.76f;            // game metres per Unity unit
        /// <summary>
        /// StripWhole drops any strip whose width or depth is under 38 game metres, before the area
        /// and aspect tests are applied.
        /// </summary>
        private const float MinStrip = 38f;       // narrower scraps are left bare
        /// <summary>
        /// A car park also needs the long side to be at least 110, and then it is picked with a 0.7
        /// chance.
        /// </summary>
        private const float ParkStrip = 66f;      // the narrow side a car park needs
        /// <summary>
        /// Begin sets this. While it is null, ForSlot and Finish return without doing anything.
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// EnsureMaterials creates these materials once, and every later city reuses them.
        /// </summary>
        private static Material _asphalt, _bay, _kerb, _grass, _hedge;
        private static Material _trunk, _leafA, _leafB, _leafC, _chain, _sign;
        private static Material _mulch, _bench, _gravel, _rubble, _hoard, _scaff, _ply, _table, _canvas, _bike;
        /// <summary>
        /// Holds one material per CarHues entry, in the same order, so an index into CarHues also
        /// picks the matching material.
        /// </summary>
        private static Material[] _car;
        /// <summary>
        /// This is the city seed XORed with a fixed constant. Every per-slot Rng and every KindFor
        /// hash mixes it in, so the same city seed gives the same layout.
        /// </summary>
        private static uint _seed;
        /// <summary>
        /// Begin zeroes these tallies and Finish only logs them.
        /// </summary>
        private static int _lots, _bays, _beds, _trees, _shrubs, _vacant, _sheds, _cafes, _racks, _parked;
        // Trunks and crowns go into merged meshes: one for the trunks, one per leaf shade.
        private static readonly List<Vector3> _trunkV = new(4096), _leafV0 = new(4096), _leafV1 = new(4096), _leafV2 = new(4096);
        /// <summary>
        /// Each index list pairs with the vertex list of the same position above. EmitMesh clears
        /// both lists together after it uploads them.
        /// </summary>
        private static readonly List<int> _trunkI = new(8192), _leafI0 = new(8192), _leafI1 = new(8192), _leafI2 = new(8192);
        /// <summary>
        /// Records each material's colour and gloss the first time SetWet touches it. Every later
        /// call scales from these dry values, so repeated calls do not compound the darkening.
        /// </summary>
        private static readonly Dictionary<Material, (Color c, float g)> _dry = new();
        /// <summary>
        /// These are packed 0xRRGGBB integers. Std unpacks them into material colours, and Car
        /// unpacks them again into Spot.paint.
        /// </summary>
        private static readonly int[] CarHues = { 0x8C9096, 0x2F3438, 0x6D3B32, 0x2F4258, 0x7A7468, 0xA9A49C };
        // The car parks' light poles. Each index matches the post registered with
        // SwingLampImpacts; a felled pole is kept aside so it can be stood up again.
        private const float PoleH = 34f, PoleHeadH = 1.6f, PoleReach = 1.45f, PlanterLen = 20f;
        /// <summary>
        /// A pole's list position is the index it was registered under with SwingLampImpacts. The
        /// slot becomes null while that pole is felled.
        /// </summary>
        private static readonly List<Transform> _poles = new(8);
        /// <summary>
        /// Uses the same index keys as _poles and holds the original pole transform until
        /// StandPoles puts it back.
        /// </summary>
        private static readonly Dictionary<int, Transform> _polesFelled = new();

        /// <summary>Stands every felled lot pole up again and returns how many were stood.</summary>
        public static int StandPoles()
        {
            // Walks every felled pole, turns the renderers and colliders of its post and head back
            // on, and returns the pole to its old slot in _poles.
            var stood = 0;
            foreach (var kv in _polesFelled)
            {
                var src = kv.Value;
                // Skips entries whose transform has been destroyed or whose index no longer fits
                // the current pole list.
                if (src == null || kv.Key < 0 || kv.Key >= _poles.Count) continue;
                foreach (var t in new[] { src.Find("LotPolePost"), src.Find("LotPoleHead") })
                {
                    if (t == null) continue;
                    // SwingReplay.Touch is called on each piece both before and after its
                    // components are switched, matching the bracketing in FellPole.
                    SwingReplay.Touch(t);
                    var rend = t.GetComponent<Renderer>();
                    if (rend != null) rend.enabled = true;
                    var col = t.GetComponent<Collider>();
                    if (col != null) col.enabled = true;
                    SwingReplay.Touch(t);
                }
                // Putting the pole back at its index lets FellPole knock it down again.
                _poles[kv.Key] = src;
                stood++;
            }
            // The dictionary is cleared after the loop and not during it, because changing a
            // Dictionary while enumerating it throws.
            _polesFelled.Clear();
            // The lot posts held by SwingLampImpacts are stood up as well, so they stay in step
            // with the restored meshes.
            SwingLampImpacts.StandPosts(SwingLampImpacts.PostKind.Lot);
            // Logs only when at least one pole came back, with a singular or plural noun.
            if (stood > 0) Debug.Log($"[SWING] lots · {stood} knocked-down pole{(stood == 1 ? "" : "s")} stood up again");
            return stood;
        }

        /// <summary>How many leftover lots got furnished this city.</summary>
        public static int LotsThisCity => _lots;

        /// <summary>
        /// Must run before any ForSlot call for a city. It puts a new LotFill root under the parent
        /// and resets all per-city state.
        /// </summary>
        public static void Begin(Transform parent, int citySeed)
        {
            _root = new GameObject("LotFill").transform;
            _root.SetParent(parent, false);
            // The unchecked cast lets negative city seeds through as large unsigned values before
            // the XOR.
            _seed = unchecked((uint)citySeed ^ 0x4C4F5446u);
            _lots = _bays = _beds = _trees = _shrubs = _vacant = _sheds = _cafes = _racks = _parked = 0;
            // Drops the previous city's unflushed batches and its collider parent, so Box creates
            // new ones under the new root.
            _batches.Clear();
            _colliders = null;
            // Clearing _pads here means PadTop finds nothing until this city's Finish publishes
            // its slabs.
            _parkingLots.Clear(); _pads.Clear(); _padsLaid.Clear(); _lot = null;
            // Consumers that cache ParkingLots can compare Generation to tell that the lots were
            // rebuilt.
            _generation++;
            // Every walk blocker in this code uses group 1, so this clears the previous city's lot
            // blockers.
            SwingWalkBlockers.Clear(1);
            EnsureMaterials();
            // The furniture kit collects the FSpot, FProp and FBox calls made by the builders
            // until Finish calls Emit.
            SwingStreetFurniture.Begin(SwingStreetFurniture.Source.Lots, _root);   // the meters, the tables, the board, the bikes
            // Pole indices restart at zero, so the SwingLampImpacts lot posts are cleared at the
            // same time to keep the two lists aligned.
            _poles.Clear(); _polesFelled.Clear(); SwingLampImpacts.ClearPosts(SwingLampImpacts.PostKind.Lot);
        }

        /// <summary>
        /// Call once after every ForSlot call for the city. This flushes all accumulated geometry
        /// and makes the car-park pads queryable.
        /// </summary>
        public static void Finish()
        {
            if (_root == null) return;
            // Trunks from every tree share one mesh with the trunk material.
            EmitMesh("LotTrunks", _trunkV, _trunkI, _trunk);
            // Leaf shade i is filled by species i in Tree and Shrub, and each shade gets its own
            // crown mesh.
            for (var i = 0; i < 3; i++)
            {
                var v = i switch { 0 => _leafV0, 1 => _leafV1, _ => _leafV2 };
                var t = i switch { 0 => _leafI0, 1 => _leafI1, _ => _leafI2 };
                EmitMesh($"LotCrowns{i}", v, t, i switch { 0 => _leafA, 1 => _leafB, _ => _leafC });
            }
            var merged = 0; var tris = 0;
            foreach (var g in _batches)
            {
                // The vertex count has to be read before EmitMesh runs, because EmitMesh clears
                // the lists. The total counts vertices, not triangles.
                tris += g.Value.v.Count;
                EmitMesh("Lot_" + g.Key.name, g.Value.v, g.Value.t, g.Key);
                merged++;
            }
            // Each batch's lists were already emptied by EmitMesh, so dropping the entries lets
            // the next city start with none.
            _batches.Clear();
            // Counts the collider-only LotSolid objects that Box made for solid boxes.
            var colliders = _colliders != null ? _colliders.childCount : 0;
            SwingStreetFurniture.Emit(SwingStreetFurniture.Source.Lots);   // the meters, the tables, the board, the bikes
            // Slabs laid during the build become visible to PadTop only from this point on.
            _pads.AddRange(_padsLaid); _padsLaid.Clear();
            // The +4 adds the trunk mesh and the three crown meshes to the per-material batch
            // meshes.
            Debug.Log($"[SWING] lot fill · merged into {merged + 4} meshes ({tris} verts) + {colliders} collider-only objects " +
                      "— was ~5,000 renderers, now a handful.");
            Debug.Log($"[SWING] lot fill · {_lots} leftover lots dressed · {_bays} parking bays, {_sheds} sidewalk sheds, " +
                      $"{_cafes} cafés, {_racks} bike ranks, {_beds} planting beds, {_vacant} vacant lots, " +
                      $"{_trees} trees, {_shrubs} shrubs — the ground the towers left over is no longer bare.");
            Debug.Log($"[SWING] lot fill · {_parked} parked cars in {_parkingLots.Count} surface lots — real cars near him, " +
                      "their boxes far off (SwingParkedCars, the lots' cars)");
        }

        /// <summary>
        /// Builds one mesh from accumulated vertex and index lists and places it under the root
        /// with the given shared material.
        /// </summary>
        private static void EmitMesh(string name, List<Vector3> v, List<int> tri, Material mat)
        {
            // An empty list makes no object at all, so a city without trees gets no trunk or crown
            // meshes.
            if (v.Count == 0) return;
            // 32-bit indices let a merged batch go past 65,535 vertices.
            var m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(v);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = m;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            // The lists are cleared after the upload so the same static lists can fill up again
            // for the next city.
            v.Clear();
            tri.Clear();
        }

        /// <summary>
        /// Adds one tree to the merged lists. The species is drawn from 0 to 2: 0 and 1 get
        /// icosphere crowns in the A and B shades, and 2 gets a conifer in the C shade. Take s = 1
        /// and species 0: the trunk is 26 to 42 tall, the crown radius is 15, its centre sits 8.25
        /// above the trunk top, and its height is 12.9. For species 2 the radius is 9, the height
        /// is 13.5, and the centre is 8.1 above the trunk top.
        /// </summary>
        private static void Tree(ref Rng r, float x, float z, float ground, float s)
        {
            var species = r.Index(3);
            var trunk = (26f + 16f * r.Next()) * s;
            // The trunk tapers from a base radius of 2.5·s to a top radius of 1.5·s.
            SwingCentralPark.AddTaper(_trunkV, _trunkI, new Vector3(x, ground, z) / U, new Vector3(x, ground + trunk, z) / U, 2.5f * s / U, 1.5f * s / U, 6);
            // Only the trunk blocks walkers. Crowns add no blocker.
            SwingWalkBlockers.Round(1, x, ground, z, 2.5f * s, trunk);
            var rad = (species == 1 ? 11f : species == 0 ? 15f : 9f) * s;
            var centre = ground + trunk + (species == 2 ? rad * 0.9f : rad * 0.55f);
            var h = species == 1 ? rad * 1.24f : species == 0 ? rad * 0.86f : rad * 1.5f;
            var spin = r.Next() * Mathf.PI * 2f;
            if (species == 2)
            {
                // For the conifer, the crown is passed a point half its height below the computed
                // centre.
                SwingCentralPark.AddConifer(_leafV2, _leafI2, new Vector3(x, centre - h * 0.5f, z) / U, rad / U, h / U, 8, spin);
            }
            else
            {
                // AddIco receives the crown's height divided by its radius as a ratio, along with
                // a random spin.
                SwingCentralPark.AddIco(species == 0 ? _leafV0 : _leafV1, species == 0 ? _leafI0 : _leafI1, new Vector3(x, centre, z) / U, rad / U, h / rad, spin);
            }
            _trees++;
        }

        /// <summary>
        /// Adds a cluster of two or three icosphere blobs. Each blob has a radius of 62 to 100
        /// percent of rad and is offset up to 0.55·rad in x and z. Its centre is raised to 0.72 of
        /// its own radius, and it takes a random leaf shade. The shrub counter goes up once per
        /// cluster, not once per blob.
        /// </summary>
        private static void Shrub(ref Rng r, float x, float z, float ground, float rad)
        {
            var n = 2 + r.Index(2);
            for (var i = 0; i < n; i++)
            {
                var blob = rad * r.Range(0.62f, 1f);
                var ox = r.Range(-rad * 0.55f, rad * 0.55f);
                var oz = r.Range(-rad * 0.55f, rad * 0.55f);
                var species = r.Index(3);
                SwingCentralPark.AddIco(species == 0 ? _leafV0 : species == 1 ? _leafV1 : _leafV2, species == 0 ? _leafI0 : species == 1 ? _leafI1 : _leafI2, new Vector3(x + ox, ground + blob * 0.72f, z + oz) / U, blob / U, 0.78f, r.Next() * 6.28f);
            }
            _shrubs++;
        }

        /// <summary>Rain darkens the lot surfaces and raises their gloss: asphalt, gravel and
        /// kerb darken most, and asphalt takes the highest gloss.</summary>
        public static void SetWet(float wet)
        {
            // Only these materials change with rain. The bay lines, rubble, hoarding, signs, car
            // paints and others keep their look.
            foreach (var m in new[] { _grass, _hedge, _leafA, _leafB, _leafC, _mulch, _asphalt, _gravel, _kerb, _trunk, _bench })
            {
                if (m == null) continue;
                // The first call on a material stores its colour and its gloss, with 0 used as the
                // gloss when the shader lacks _Glossiness.
                if (!_dry.TryGetValue(m, out var d)) _dry[m] = d = (m.color, m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0f);
                // At wet = 1, asphalt, gravel and kerb drop to 0.55 of their dry colour and the
                // rest to 0.72. At wet = 0.5, asphalt is at 0.775.
                var k = m == _asphalt || m == _gravel || m == _kerb ? 0.55f : 0.72f;
                m.color = d.c * Mathf.Lerp(1f, k, wet);
                // Gloss moves from the dry value toward 0.85 for asphalt and 0.55 for the others.
                // Mathf.Lerp clamps wet into the range 0 to 1.
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Lerp(d.g, m == _asphalt ? 0.85f : 0.55f, wet));
            }
        }

        /// <summary>
        /// Creates every lot material on the first call. Later calls return at once because
        /// _asphalt already exists.
        /// </summary>
        private static void EnsureMaterials()
        {
            // This uses Unity's object truthiness, so a destroyed material also counts as missing
            // and the whole set is rebuilt.
            if (_asphalt) return;
            _asphalt = Std("LotAsphalt", 0x35373A, 0.96f, 0f);
            _bay = Std("LotBayLine", 0xC8C2AD, 0.9f, 0f);
            _kerb = Std("LotKerb", 0x8D8578, 0.95f, 0f);
            _grass = Std("LotGrass", 0x4F7A3D, 1f, 0f);
            _hedge = Std("LotHedge", 0x3F6636, 1f, 0f);
            _trunk = Std("LotTrunk", 0x67513D, 1f, 0f);
            _leafA = Std("LotLeafA", 0x416D3D, 1f, 0f);
            _leafB = Std("LotLeafB", 0x4D7A43, 1f, 0f);
            _leafC = Std("LotLeafC", 0x5A874A, 1f, 0f);
            _mulch = Std("LotMulch", 0x3B2F24, 1f, 0f);
            _bench = Std("LotBench", 0x6B4A2F, 0.9f, 0f);
            _gravel = Std("LotGravel", 0x6F6A60, 1f, 0f);
            _rubble = Std("LotRubble", 0x8A8177, 1f, 0f);
            _hoard = Std("LotHoarding", 0x54606B, 0.85f, 0f);
            _chain = Std("LotChain", 0x4A4F55, 0.7f, 0.35f);
            _sign = Std("LotSign", 0x9AA3AD, 0.6f, 0.3f);
            _scaff = Std("LotScaffold", 0x8B9299, 0.55f, 0.45f);
            _ply = Std("LotPlywood", 0x2E6B3F, 0.9f, 0f);
            _table = Std("LotTable", 0x2B2F33, 0.6f, 0.4f);
            _canvas = Std("LotCanvas", 0xB8433A, 0.9f, 0f);
            _bike = Std("LotBike", 0x202326, 0.6f, 0.3f);
            _car = new Material[CarHues.Length];
            // Car material i gets the colour of CarHues[i].
            for (var i = 0; i < CarHues.Length; i++) _car[i] = Std("LotCar" + i, CarHues[i], 0.42f, 0.3f);
        }

        /// <summary>
        /// Makes a Standard-shader material from a packed RGB value. Gloss is set to 1 − roughness,
        /// and metallic is set as given. Both are set only if the shader exposes the property.
        /// </summary>
        private static Material Std(string name, int rgb, float roughness, float metallic)
        {
            // DontSave keeps these runtime materials out of saved scenes.
            var m = new Material(Shader.Find("Standard")) { name = name, hideFlags = HideFlags.DontSave };
            // For example, the high byte of a packed hue becomes red: a value of 255 in that byte
            // gives red = 1.
            m.color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
            // A roughness of 0.96, as for asphalt, gives a gloss of 0.04.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - roughness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        /// <summary>One parked car in a surface lot.</summary>
        public sealed class Spot
        {
            /// <summary>
            /// Holds the car's base point at ground level in game metres, not its body centre.
            /// </summary>
            public Vector3 at;            // centre, game metres
            /// <summary>
            /// Car sets this to 0 or 180 for cars on one axis and to 90 or −90 for the other,
            /// depending on which side the nose faces.
            /// </summary>
            public float yaw;             // facing, degrees Unity space
            public bool alongZ;
            /// <summary>
            /// Car stores the negative of the nose side it was given, so this is either −1 or 1.
            /// </summary>
            public float dir;
            /// <summary>
            /// Comes from KindFor, which is a weighted, seed-stable pick that excludes taxis.
            /// </summary>
            public string kind;
            public Color paint;
            /// <summary>
            /// ShowBoxes toggles this root, which holds the body and glass pieces.
            /// </summary>
            public GameObject boxes;      // the proxy meshes standing in for the car
            public SwingTraffic.Car car;
            public bool owned, taken;
        }

        /// <summary>A furnished surface lot and its parked cars; <see cref="view"/> bounds
        /// them in Unity space.</summary>
        public sealed class Lot
        {
            /// <summary>
            /// Close sets this to the mean of the spots' base points.
            /// </summary>
            public Vector3 centre;        // game metres
            public Bounds view;           // Unity space
            public bool real, full;
            public readonly List<Spot> spots = new(8);
            /// <summary>
            /// Computes the mean centre and a view box covering every spot's car footprint, up to
            /// 17 above its base. For a single spot with alongZ set at (100, 5, 200), the box runs
            /// from (87, 5, 174) to (113, 22, 226). The view then has centre (100, 13.5, 200)/U and
            /// size (26, 17, 52)/U.
            /// </summary>
            public void Close()
            {
                var c = Vector3.zero;
                var lo = Vector3.one * float.MaxValue;
                var hi = Vector3.one * float.MinValue;
                for (var i = 0; i < spots.Count; i++)
                {
                    var s = spots[i];
                    c += s.at;
                    // Half extents of 13 by 26 swap axes with alongZ, so the longer reach follows
                    // the car's length.
                    var half = new Vector3(s.alongZ ? 13f : 26f, 0f, s.alongZ ? 26f : 13f);   // the body's reach, turned
                    lo = Vector3.Min(lo, s.at - half); hi = Vector3.Max(hi, s.at + half + Vector3.up * 17f);
                }
                // Dividing by at least 1 avoids a divide by zero. Parking only calls Close when
                // there is at least one spot anyway.
                centre = c / Mathf.Max(1, spots.Count);
                view = new Bounds((lo + hi) * 0.5f / U, (hi - lo) / U);   // game metres to Unity space
            }
        }
        /// <summary>
        /// Only car parks that received at least one car are listed here. Begin clears the list.
        /// </summary>
        private static readonly List<Lot> _parkingLots = new(8);
        /// <summary>
        /// This is non-null only while Parking builds its bays. Car adds its spot here, so Car may
        /// only be called from within that window.
        /// </summary>
        private static Lot _lot;

        /// <summary>Bumped at every Begin(), so consumers can tell when the city was rebuilt.</summary>
        private static int _generation;
        /// <summary>
        /// A read-only view of the live list. Its contents are replaced after each Begin.
        /// </summary>
        public static IReadOnlyList<Lot> ParkingLots => _parkingLots;
        public static int Generation => _generation;

        /// <summary>The lot fill exists and is active in the hierarchy.</summary>
        public static bool Live => _root != null && _root.gameObject.activeInHierarchy;

        /// <summary>The root the lot fill emitted under.</summary>
        public static Transform Root => _root;

        /// <summary>Show/hide a spot's proxy geometry.</summary>
        public static void ShowBoxes(Spot s, bool on)
        {
            // Null-safe, and it only calls SetActive when the state actually changes.
            if (s != null && s.boxes != null && s.boxes.activeSelf != on) s.boxes.SetActive(on);
        }
        /// <summary>
        /// Created on the first solid Box of a city. Begin sets it back to null so the next city
        /// gets a fresh one.
        /// </summary>
        private static Transform _colliders;

        /// <summary>The asphalt slabs laid under the car parks, published at Finish().</summary>
        private struct Pad { public float x0, x1, z0, z1, top; }
        /// <summary>
        /// Parking appends to _padsLaid during the build, and Finish moves those slabs into _pads,
        /// which PadTop searches.
        /// </summary>
        private static readonly List<Pad> _pads = new(8), _padsLaid = new(8);
        /// <summary>
        /// One batch per material. All boxes sharing a material are merged into a single mesh at
        /// Finish.
        /// </summary>
        private static readonly Dictionary<Material, Batch> _batches = new();

        /// <summary>Is there a laid car-park slab under this point, and how high is its top?</summary>
        public static bool PadTop(float x, float z, out float top)
        {
            for (var i = 0; i < _pads.Count; i++)
            {
                var p = _pads[i];
                if (x >= p.x0 && x <= p.x1 && z >= p.z0 && z <= p.z1)
                {
                    top = p.top;
                    return true;
                }
            }
            top = 0f;
            return false;
        }
        /// <summary>
        /// A struct holding list references, so a copy taken from the dictionary still appends into
        /// the same lists.
        /// </summary>
        private struct Batch { public List<Vector3> v; public List<int> t; }

        // ---- per slot: the four strips around the tower footprint ----
        public static void ForSlot(int gx, int gz, int slotIndex,
                                   float slotCx, float slotCz, float slotW, float slotD,
                                   float towerCx, float towerCz, float towerW, float towerD)
        {
            // Does nothing before Begin has made the root.
            if (_root == null) return;
            // The generator is seeded from the cell, the slot and the city seed, so a slot is
            // dressed the same way whenever it is rebuilt with the same seed.
            var r = new Rng(gx * 31 + slotIndex, gz, _seed);
            var x0 = slotCx - slotW * 0.5f; var x1 = slotCx + slotW * 0.5f;
            var z0 = slotCz - slotD * 0.5f; var z1 = slotCz + slotD * 0.5f;
            // The tower footprint is grown by 8 game metres on every side before the strips are
            // cut, leaving a margin around the tower.
            float tx0 = towerCx - towerW * 0.5f - 8f, tx1 = towerCx + towerW * 0.5f + 8f;
            float tz0 = towerCz - towerD * 0.5f - 8f, tz1 = towerCz + towerD * 0.5f + 8f;
            // Shared by all four strips. StripWhole creates it only when the first strip passes
            // the size tests, so an undressed slot leaves no empty object.
            Transform t = null;
            // The strips north and south of the footprint run the slot's full width; the
            // east and west ones fill what is left between them.
            Strip(ref t, ref r, gx, gz, slotIndex, x0, x1, z0, Mathf.Min(z1, tz0));
            // Take a slot spanning z from 0 to 200 and a grown footprint spanning 60 to 140. The
            // first strip covers 0 to 60, this one covers 140 to 200, and the side strips below
            // cover 60 to 140.
            Strip(ref t, ref r, gx, gz, slotIndex, x0, x1, Mathf.Max(z0, tz1), z1);
            // If the footprint reaches past the slot, floor meets or passes ceil. That gives a
            // zero or negative depth, which MinStrip then rejects.
            var floor = Mathf.Max(z0, tz0); var ceil = Mathf.Min(z1, tz1);
            Strip(ref t, ref r, gx, gz, slotIndex, x0, Mathf.Min(x1, tx0), floor, ceil);
            Strip(ref t, ref r, gx, gz, slotIndex, Mathf.Max(x0, tx1), x1, floor, ceil);
        }

        /// <summary>
        /// Asks SwingSubway whether the strip has to be split. Null means the strip is dressed
        /// whole. Otherwise each returned piece is dressed as a separate strip with the same
        /// generator.
        /// </summary>
        private static void Strip(ref Transform g, ref Rng r, int gx, int gz, int slotIndex, float x0, float x1, float z0, float z1)
        {
            var pieces = SwingSubway.LotPieces((x0 + x1) * 0.5f, (z0 + z1) * 0.5f, x1 - x0, z1 - z0);
            if (pieces == null)
            {
                StripWhole(ref g, ref r, gx, gz, slotIndex, x0, x1, z0, z1);
                return;
            }
            for (var i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                StripWhole(ref g, ref r, gx, gz, slotIndex, p.x0, p.x1, p.z0, p.z1);
            }
        }

        /// <summary>
        /// Filters out unusable strips, then picks one dressing. Each random draw happens only when
        /// its size test passes, because &amp;&amp; short-circuits. Reordering these tests or their
        /// conditions therefore shifts every later draw in the slot.
        /// </summary>
        private static void StripWhole(ref Transform g, ref Rng r, int gx, int gz, int slotIndex, float x0, float x1, float z0, float z1)
        {
            var w = x1 - x0; var d = z1 - z0;
            if (w < MinStrip || d < MinStrip) return;
            // A 38 by 38 square passes MinStrip but fails here. A 40 by 57 strip (area 2280) is
            // dropped, while 40 by 58 (area 2320) is kept.
            if (w * d < 2310.4001f) return;                                                    // a sliver, left bare
            // A 40 by 380 strip has a ratio of 9.5 and is dropped. Max(1, …) guards the division.
            if (Mathf.Max(w, d) / Mathf.Max(1f, Mathf.Min(w, d)) > 9f) return;                 // too thin to furnish
            // Only strips that pass every test create the slot's group object.
            if (g == null) { g = new GameObject($"Lot_{gx}_{gz}_{slotIndex}").transform; g.SetParent(_root, false); }
            _lots++;

            var cx = (x0 + x1) * 0.5f; var cz = (z0 + z1) * 0.5f;
            var top = SwingCityBoxes.SidewalkTop;
            var small = Mathf.Min(w, d); var large = Mathf.Max(w, d);
            // Wide and long enough for a surface car park.
            if (small >= ParkStrip && large >= 110f && r.Next() < 0.7f) { Parking(g, ref r, cx, cz, w, d, top); return; }
            // A long strip: shed, cafe or bike racks along the kerb.
            if (small >= 30f && large >= 130f && r.Next() < 0.58f) { KerbStrip(g, ref r, gx, gz, cx, cz, w, d, top); return; }
            // Some of the deeper scraps are fenced vacant plots; the rest are planted.
            if (small >= 44f && r.Next() < 0.3f) { Vacant(g, ref r, cx, cz, w, d, top); return; }
            // This is the fallback for every strip that passed the size tests but won no earlier
            // draw.
            Landscape(g, ref r, cx, cz, w, d, top);
        }

        /// <summary>A surface car park: asphalt slab inside kerbs, bay lines, parked cars,
        /// kerb islands, a planter in larger lots, a light pole and a lot sign.</summary>
        private static void Parking(Transform g, ref Rng r, float cx, float cz, float w, float d, float top)
        {
            // When set, the bays march along x and each bay line stretches 52 in z. Otherwise the
            // two axes swap.
            var alongZ = w >= d;
            // The inset from the strip edge is at most 6. For example, a short side of 70 gives
            // 4.2.
            var inset = Mathf.Min(6f, Mathf.Min(w, d) * 0.06f);
            var bw = w - inset * 2f; var bd = d - inset * 2f;
            // The slab is 1.2 thick and centred 0.6 above the sidewalk, so its surface is at top +
            // 1.2, matching the pad's top and the cars' ground.
            Box(g, _asphalt, bw, 1.2f, bd, cx, top + 0.6f, cz, solid: false);
            // The slab is recorded for PadTop, but it only becomes visible there after Finish.
            _padsLaid.Add(new Pad { x0 = cx - bw * 0.5f, x1 = cx + bw * 0.5f, z0 = cz - bd * 0.5f, z1 = cz + bd * 0.5f, top = top + 1.2f });
            // The lot is opened before any Car call, since each Car adds a spot to it.
            _lot = new Lot();
            // Each kerb is 2.4 thick and centred 1.2 outside the slab edge. The two x-running
            // kerbs are 4.8 longer than the slab so they cover the corners.
            Box(g, _kerb, bw + 4.8f, 2.2f, 2.4f, cx, top + 1.1f, cz - bd * 0.5f - 1.2f, solid: true);   // kerbs proud of the asphalt
            Box(g, _kerb, bw + 4.8f, 2.2f, 2.4f, cx, top + 1.1f, cz + bd * 0.5f + 1.2f, solid: true);
            Box(g, _kerb, 2.4f, 2.2f, bd, cx - bw * 0.5f - 1.2f, top + 1.1f, cz, solid: true);
            Box(g, _kerb, 2.4f, 2.2f, bd, cx + bw * 0.5f + 1.2f, top + 1.1f, cz, solid: true);

            var run = alongZ ? bw : bd;      // the aisle axis
            var depth = alongZ ? bd : bw;
            // Two facing rows need a depth of at least 128. Anything shallower gets a single row.
            var rows = depth >= 128f ? 2 : 1;
            // At least one slot. A run of 110 gives 4 slots at a pitch of 27.5.
            var slots = Mathf.Max(1, Mathf.FloorToInt(run / 26f));
            var pitch = run / slots;
            // Bay lines sit 0.05 above the asphalt surface.
            var band = top + 1.25f;

            for (var lane = 0; lane < rows; lane++)
            {
                var off = rows == 1 ? -depth * 0.5f + 26f + 4f : (lane == 0 ? -1f : 1f) * 29f;
                // Running k up to slots inclusive draws slots + 1 lines, so every bay is closed at
                // both ends.
                for (var k = 0; k <= slots; k++)
                {                  // a bay line at every slot boundary
                    var at = -run * 0.5f + pitch * k;
                    var x = alongZ ? cx + at : cx + off;
                    var z = alongZ ? cz + off : cz + at;
                    Box(g, _bay, alongZ ? 0.9f : 52f, 0.2f, alongZ ? 52f : 0.9f, x, band, z, solid: false);
                    _bays++;
                    // cars in about half the slots
                    if (k == slots || r.Next() > 0.52f) continue;
                    // The car's nose side is −1 for a single row or the first lane and +1 for the
                    // second, so the two rows face opposite ways.
                    var cside = rows == 1 || lane == 0 ? -1f : 1f;
                    var cbayz = alongZ ? cz + off : cz + at + pitch * 0.5f;
                    // A car is centred half a pitch past its bay line, on the row's offset. The
                    // last line (k == slots) is skipped before the draw, so it consumes no random
                    // number.
                    Car(g, ref r, alongZ ? cx + at + pitch * 0.5f : cx + off, alongZ ? cbayz : cz + at + pitch * 0.5f,
                        top + 1.2f, alongZ, cside);
				}
			}

			// A lot is closed and published only if at least one car was parked in it.
			if (_lot.spots.Count > 0) { _lot.Close(); _parkingLots.Add(_lot); }
			// Cleared so that no later Car call can add to a finished lot.
			_lot = null;
			// Kerb islands along one edge, one per slot.
			for (var k = 0; k < slots; k++)
            {
                // Islands sit at each bay's middle, 10 in from the near edge, and are not solid.
                var at = -run * 0.5f + pitch * (k + 0.5f);
                var off = -depth * 0.5f + 10f;
                var x = alongZ ? cx + at : cx + off;
                var z = alongZ ? cz + off : cz + at;
                Box(g, _kerb, alongZ ? 16f : 3f, 1.8f, alongZ ? 3f : 16f, x, top + 2f, z, false);
            }
            // A planter with a tree and a shrub in one corner of a large lot.
            if (Mathf.Min(bw, bd) > 90f)
            {
                // Each of the two signs is a separate draw, so the planter can land in any of the
                // four corners.
                var ix = r.Next() < 0.5f ? -1f : 1f;
                var jz = r.Next() < 0.5f ? -1f : 1f;
                // The planter centre sits 20 in from the slab edges on both axes.
                var ax = cx + ix * (bw * 0.5f - PlanterLen);
                var az = cz + jz * (bd * 0.5f - PlanterLen);
                // The kerb box tops out at top + 2.4 and the mulch inside it at top + 2.8. The
                // tree and shrub stand at top + 2.6.
                Box(g, _kerb, 26f, 2.4f, 26f, ax, top + 1.2f, az, true);
                Box(g, _mulch, 22f, 2.8f, 22f, ax, top + 1.4f, az, false);
                Tree(ref r, ax, az, top + 2.6f, r.Range(0.7f, 1f));
                Shrub(ref r, ax + 8f, az + 8f, top + 2.6f, 6f);
            }
            // A light pole near the middle of the lot; with a single row and an odd number of
            // bays it moves half a bay along to stand on a bay line, between the parked cars.
            var poleAt = rows == 1 && (slots & 1) == 1 ? pitch * 0.5f : 0f;
            // Take three slots at a pitch of 30: the lines sit at −45, −15, 15 and 45, so the
            // centre (0) is mid-bay and the pole moves to 15. With an even slot count the centre
            // is already on a line. With two rows the pole stays in the middle between the lanes.
            LotPole(g, alongZ ? cx + poleAt : cx, alongZ ? cz : cz + poleAt, top);
            // A lot sign near the lot's near end.
            var sx = cx + (alongZ ? -bw * 0.5f + 10f : 0f);
            var sz = cz + (alongZ ? 0f : -bd * 0.5f + 10f);
            // Each furniture item follows the same sequence: FSpot first, then the FProp that
            // describes it, then the FBox pieces that draw it.
            FSpot(sx, top, sz);
            FProp(SwingStreetProp.Kind.Sign, "LotSign", sx, top, sz, 30f, 0.25f, bolted: true);
            FBox("Post", _sign, 1.2f, 14f, 1.2f, sx, top + 7f, sz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
            FBox("Panel", _sign, 9f, 6f, 0.6f, sx, top + 16f, sz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
        }

        /// <summary>A 34 m light pole with a head bar on top. The post's collider is registered
        /// with SwingLampImpacts under this pole's index, so a hit can fell it.</summary>
        private static void LotPole(Transform g, float x, float z, float top)
        {
            // Each pole gets its own group so FellPole and StandPoles can find its two pieces by
            // name.
            var go = new GameObject("LotPole"); go.transform.SetParent(g, false);
            var post = SwingPrimitives.Create(go.transform, "LotPolePost", PrimitiveType.Cube, _chain);
            // The post is centred at half its height so its base rests on the sidewalk top.
            post.localPosition = new Vector3(x, top + PoleH / 2f, z) / U;
            post.localScale = new Vector3(2f, PoleH, 2f) / U;
            // Only the post carries a collider. That collider is handed to SwingLampImpacts with
            // the pole's index.
            var bc = post.gameObject.AddComponent<BoxCollider>();
            var head = SwingPrimitives.Create(go.transform, "LotPoleHead", PrimitiveType.Cube, _chain);
            // The head bar is centred on the post's top, so its upper face is at top + 34.8. That
            // is the height passed to AddPost and SpawnPostFaller.
            head.localPosition = new Vector3(x, top + PoleH, z) / U;
            head.localScale = new Vector3(7f, PoleHeadH, 3.4f) / U;
            SwingWalkBlockers.Box(1, x, top + PoleH / 2f, z, 2f, PoleH, 2f);
            SwingWalkBlockers.Box(1, x, top + PoleH, z, 7f, PoleHeadH, 3.4f);
            _poles.Add(go.transform);
            // After the Add, Count − 1 is this pole's position in _poles, so the registered index
            // and the list slot agree.
            SwingLampImpacts.AddPost(SwingLampImpacts.PostKind.Lot, new Vector3(x, top, z), PoleReach, 34.8f, _poles.Count - 1, bc);
        }

        /// <summary>Fells lot pole <paramref name="k"/>: its pieces are hidden and their colliders
        /// disabled, loose copies are made, and SwingLampImpacts tips them over around the
        /// pole's base in the hit direction.</summary>
        public static void FellPole(int k, float nx, float nz, float speed)
        {
            // An out-of-range index or a pole that is already down is ignored.
            if (k < 0 || k >= _poles.Count || _poles[k] == null) return;
            var prev = _poles[k];
            // The pole is marked felled before the piece lookup, so it counts as felled even if
            // the post piece is missing.
            _poles[k] = null;
            _polesFelled[k] = prev;
            var post = prev.Find("LotPolePost");
            if (post == null) return;
            // The world-space base of the post: its centre minus half its world height. This is
            // the point the fall pivots around.
            var bottom = post.position - Vector3.up * (post.lossyScale.y * 0.5f);   // ground level, the pivot's base
            var kids = new List<Transform>(2);
            // Each piece is hidden and its collider switched off, and a free copy is made at the
            // piece's world position and world scale with no parent.
            foreach (var t in new[] { post, prev.Find("LotPoleHead") })
            {
                if (t == null) continue;
                SwingReplay.Touch(t);
                var r = t.GetComponent<Renderer>(); if (r != null) r.enabled = false;
                var cc = t.GetComponent<Collider>(); if (cc != null) cc.enabled = false;
                SwingReplay.Touch(t);
                // The copy takes the piece's own material, or the chain material when the piece
                // has no renderer.
                var fk = SwingPrimitives.Create(null, "Fallen" + t.name, PrimitiveType.Cube,
                    r != null ? r.sharedMaterial : _chain);
                fk.position = t.position;
                fk.localScale = t.lossyScale;
                kids.Add(fk);
            }
            // The copies are passed along with the base point, the 34.8 height, the reach, the hit
            // direction and the speed.
            SwingLampImpacts.SpawnPostFaller(SwingLampImpacts.PostKind.Lot, null, null, bottom,
                34.8f, PoleReach, nx, nz, speed, kids);
        }

        /// <summary>Registers a street-furniture spot at a point given in game metres.</summary>
        private static void FSpot(float x, float y, float z) => SwingStreetFurniture.Spot(SwingStreetFurniture.Source.Lots, null, new Vector3(x, y, z) / U);
        /// <summary>A furniture prop registered with the street-furniture kit by its kind,
        /// mass and radius.</summary>
        private static void FProp(SwingStreetProp.Kind kind, string name, float x, float y, float z,
            float kg, float radiusM, bool bolted) =>
            SwingStreetFurniture.Prop(kind, name, new Vector3(x, y, z) / U, 0f, kg, radiusM, bolted);

        /// <summary>
        /// Sends a furniture box to the kit in Unity units. With walkers set, it also adds a walk
        /// blocker in game metres. Trough, hedge and table-leg pieces pass false and stay walkable.
        /// </summary>
        private static void FBox(string name, Material mat, float w, float h, float d,
            float x, float y, float z, bool walkers = true,
            SwingStreetFurniture.Drawn drawn = SwingStreetFurniture.Drawn.Both)
        {
            SwingStreetFurniture.Box(name, mat, new Vector3(x, y, z) / U, new Vector3(w, h, d) / U, 0f, true, drawn);
            if (walkers) SwingWalkBlockers.Box(1, x, y, z, w, h, d);
        }

        // ---- the street-facing furniture of a long strip ----

        private static void KerbStrip(Transform g, ref Rng r, int gx, int gz, float cx, float cz, float w, float d, float top)
        {
            // Uses the same axis rule as Parking: the long run lies along x when w ≥ d.
            var alongZ = w >= d;
            // The run is the long side minus 8, and the depth is the short side minus 6.
            float kerbRun = (alongZ ? w : d) - 8f;
            var kerbDepth = (alongZ ? d : w) - 6f;
            // One draw picks the dressing: below 0.4 is a shed (40 percent), up to 0.72 is a café
            // (32 percent), and the rest are bike racks (28 percent).
            var pick = r.Next();
            if (pick < 0.4f) Shed(g, ref r, cx, cz, alongZ, kerbRun, kerbDepth, top);
            else if (pick < 0.72f) Cafe(g, ref r, cx, cz, alongZ, kerbRun, kerbDepth, top);
            else BikeRacks(g, ref r, cx, cz, alongZ, kerbRun, kerbDepth, top);
            // Meters are tried on every kerb strip, whichever furniture it got, and are placed
            // only where a strip side lies on the cell's sidewalk edge.
            StreetMeters(g, gx, gz, cx, cz, w, d, top);
        }

        /// <summary>A sidewalk shed: posts on both sides, a plywood roof with side boards,
        /// work lights hung under the eave, and rails along both sides.</summary>
        private static void Shed(Transform g, ref Rng r, float cx, float cz, bool ax, float run, float depth, float top)
        {
            // The posts stand 1.5 inside each long edge of the depth.
            var span = depth * 0.5f - 1.5f;
            const float Eave = 24f;
            // At least two bays. A run of 150 gives 150 / 42 = 3.57, rounded to 4 bays of 37.5,
            // which means 5 post lines.
            var bays = Mathf.Max(2, Mathf.RoundToInt(run / 42f));
            var bay = run / bays;
            for (var i = 0; i <= bays; i++)
            {
                var a = -run * 0.5f + bay * i;
                // Each post line registers one furniture spot on the run's centre line, and then
                // two posts.
                FSpot(ax ? cx + a : cx, top, ax ? cz : cz + a);
                foreach (var side in new[] { -span, span })
                {
                    var px = ax ? cx + a : cx + side; var pz = ax ? cz + side : cz + a;
                    FProp(SwingStreetProp.Kind.ShedPost, "ShedPost", px, top, pz, 25f, 0.2f, bolted: true);
                    FBox("Post", _scaff, 2f, Eave, 2f, px, top + Eave / 2f, pz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
                // A work light at every other post line.
                if ((i & 1) == 1 && i < bays)
                {
                    var lx = ax ? cx + a : cx; var lz = ax ? cz : cz + a;
                    FProp(SwingStreetProp.Kind.WorkLight, "WorkLight", lx, top + Eave - 2f, lz, 3f, 0.25f, bolted: true);
                    FBox("Lamp", _sign, 3f, 1.2f, 3f, lx, top + Eave - 1.4f, lz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
                // A cross girder between the posts.
                Box(g, _scaff, ax ? 1.2f : depth - 3f, 1.2f, ax ? depth - 3f : 1.2f,
                    ax ? cx + a : cx, top + 14f, ax ? cz : cz + a, solid: false);
            }
            // The roof deck and its side boards.
            Box(g, _ply, ax ? run + 2f : depth, 1.6f, ax ? depth : run + 2f, cx, top + Eave + 0.8f, cz, solid: true);
            // The boards sit on the outer edges of the depth. Their centre at Eave + 5.1 puts
            // their lower edge at Eave + 1.6, which is the roof deck's surface.
            foreach (var side in new[] { -depth * 0.5f, depth * 0.5f })
            {
                Box(g, _ply, ax ? run + 2f : 1f, 7f, ax ? 1f : run + 2f,
                    ax ? cx : cx + side, top + Eave + 1.6f + 3.5f, ax ? cz + side : cz, solid: false);
            }
            // Rails along both post lines.
            foreach (var side in new[] { -span, span })
            {
                // One rail runs along each post line at a height of 7.
                Box(g, _scaff, ax ? run : 1f, 1f, ax ? 1f : run, ax ? cx : cx + side, top + 7f, ax ? cz + side : cz, solid: false);
            }
            _sheds++;
        }

        /// <summary>A cafe strip: a rail with a hedge and planters along each side, tables with
        /// chairs and an umbrella at every other one, and a sandwich board at one end.</summary>
        private static void Cafe(Transform g, ref Rng r, float cx, float cz, bool ax, float run, float depth, float top)
        {
            // The rail line runs 2 inside each long edge.
            var rail = depth * 0.5f - 2f;
            foreach (var side in new[] { -rail, rail })
            {
                var ox = ax ? cx : cx + side; var oz = ax ? cz + side : cz;
                // Each side registers one spot, at the centre of its rail.
                FSpot(ox, top, oz);
                // Planters along the rail, one per planter length.
                var beds = Mathf.Max(1, Mathf.RoundToInt(run / PlanterLen));
                var pitch = run / beds;
                for (var p = 0; p < beds; p++)
                {
                    var s = -run * 0.5f + pitch * p;
                    var e = s + pitch;
                    var mid = (s + e) * 0.5f;
                    // the hedge stops a metre short of each end
                    var clip = Mathf.Max(s, -run * 0.5f + 1f);
                    var cend = Mathf.Min(e, run * 0.5f - 1f);
                    var hcx = (clip + cend) * 0.5f;
                    var px = ax ? cx + mid : cx + side; var pz = ax ? cz + side : cz + mid;
                    // The prop radius is 0.35 of the pitch in Unity units, capped at 1.1. A pitch
                    // of 20.3 gives about 1.05.
                    FProp(SwingStreetProp.Kind.Planter, "Planter", px, top, pz, 300f, Mathf.Min(1.1f, 0.35f * pitch / U), bolted: false);
                    SwingStreetFurniture.Burns(SwingBreakable.Stuff.Foliage, "Hedge");
                    // The trough and hedge of each planter are marked Drawn.Near, while the single
                    // rail and rail hedge spanning the whole side below are marked Drawn.Far.
                    FBox("Trough", _kerb, ax ? pitch : 4f, 4f, ax ? 4f : pitch, px, top + 2f, pz, walkers: false, drawn: SwingStreetFurniture.Drawn.Near);
                    FBox("Hedge", _hedge, ax ? cend - clip : 3f, 5f, ax ? 3f : cend - clip,
                        ax ? cx + hcx : cx + side, top + 4f + 2.5f, ax ? cz + side : cz + hcx, walkers: false, drawn: SwingStreetFurniture.Drawn.Near);
                }
                FBox("Rail", _kerb, ax ? run : 4f, 4f, ax ? 4f : run, ox, top + 2f, oz, walkers: true, drawn: SwingStreetFurniture.Drawn.Far);
                FBox("RailHedge", _hedge, ax ? run - 2f : 3f, 5f, ax ? 3f : run - 2f,
                    ox, top + 4f + 2.5f, oz, walkers: true, drawn: SwingStreetFurniture.Drawn.Far);
            }
            // Clamped to between 2 and 10 tables. A run of 142 gives 6 tables at a pitch of about
            // 23.7.
            var tables = Mathf.Clamp(Mathf.FloorToInt(run / 22f), 2, 10);
            var pitchT = run / tables;
            for (var i = 0; i < tables; i++)
            {
                // A skipped slot still advances i, so the umbrella parity below follows the slot
                // index, not the count of tables placed.
                if (r.Next() < 0.12f) continue;                 // the odd empty slot
                // Tables sit at slot centres, jittered by up to 2 along the run.
                var a = -run * 0.5f + pitchT * (i + 0.5f) + r.Range(-2f, 2f);
                var x = ax ? cx + a : cx; var z = ax ? cz : cz + a;
                FSpot(x, top, z);
                FProp(SwingStreetProp.Kind.CafeTable, "CafeTable", x, top, z, 18f, 0.5f, bolted: false);
                FBox("Base", _table, 4f, 0.4f, 4f, x, top + 0.2f, z, walkers: false, drawn: SwingStreetFurniture.Drawn.Near);
                FBox("Pedestal", _table, 1f, 6.5f, 1f, x, top + 3.25f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                FBox("Top", _table, 6.5f, 0.6f, 6.5f, x, top + 6.8f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                // Two chairs per table sit 5.5 to either side of it, across the run.
                foreach (var side in new[] { -5.5f, 5.5f })
                {
                    var sx = ax ? x : x + side; var sz = ax ? z + side : z;
                    // The chair back is pushed 1.4 further out on the chair's own side, away from
                    // the table.
                    var seat = Mathf.Sign(side) * 1.4f;
                    FProp(SwingStreetProp.Kind.CafeChair, "CafeChair", sx, top, sz, 5f, 0.3f, bolted: false);
                    foreach (var lx in new[] { -1.2f, 1.2f })
                    {
                        foreach (var lz in new[] { -1.2f, 1.2f })
                        {
                            // The legs are 3.95 tall and centred at half that height, so they meet
                            // the underside of the 0.5-thick seat centred at 4.2.
                            FBox("Leg", _table, 0.3f, 3.95f, 0.3f, sx + lx, top + 1.975f, sz + lz, walkers: false, drawn: SwingStreetFurniture.Drawn.Near);
                        }
                    }
                    FBox("Seat", _table, 3f, 0.5f, 3f, sx, top + 4.2f, sz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                    FBox("Back", _table, ax ? 3f : 0.5f, 3.4f, ax ? 0.5f : 3f,
                        ax ? sx : sx + seat, top + 6.1f, ax ? sz + seat : sz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
                // Only even-indexed slots get an umbrella.
                if ((i & 1) == 0)
                {
                    FProp(SwingStreetProp.Kind.Umbrella, "Umbrella", x, top, z, 12f, 0.15f, bolted: false);
                    SwingStreetFurniture.LowCentre(0.15f);
                    SwingStreetFurniture.Burns(SwingBreakable.Stuff.Soft, "Canopy");
                    // The pole reaches 17, the canopy is centred there, and the crown sits on the
                    // canopy.
                    FBox("Pole", _scaff, 0.7f, 17f, 0.7f, x, top + 8.5f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                    FBox("Canopy", _canvas, 13f, 0.7f, 13f, x, top + 17f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                    FBox("Canopy/Crown", _canvas, 9f, 1.6f, 9f, x, top + 18.1f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
            }
            // The sandwich board stands 3 in from the run's low end.
            var bx = ax ? cx - run * 0.5f + 3f : cx;
            var bz = ax ? cz : cz - run * 0.5f + 3f;
            FSpot(bx, top, bz);
            FProp(SwingStreetProp.Kind.Board, "SandwichBoard", bx, top, bz, 8f, 0.35f, bolted: false);
            SwingStreetFurniture.Burns(SwingBreakable.Stuff.Wood, null);
            FBox("Board", _hoard, ax ? 1.2f : 4f, 7f, ax ? 4f : 1.2f, bx, top + 3.5f, bz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
            _cafes++;
        }

        /// <summary>A row of bike hoops along one side of the strip, some with a bike beside them.</summary>
        private static void BikeRacks(Transform g, ref Rng r, float cx, float cz, bool ax, float run, float depth, float top)
        {
            // One side is picked at random, and the row sits 7 inside that edge. For depths under
            // 14, Max keeps it on the centre line.
            var off = (r.Next() < 0.5f ? -1f : 1f) * Mathf.Max(0f, depth * 0.5f - 7f);
            // Clamped to between 2 and 14 hoops. A run of 90 gives 6 hoops at a pitch of 15.
            var n = Mathf.Clamp(Mathf.FloorToInt(run / 15f), 2, 14);
            var pitch = run / n;
            for (var i = 0; i < n; i++)
            {
                var a = -run * 0.5f + pitch * (i + 0.5f);
                var x = ax ? cx + a : cx + off; var z = ax ? cz + off : cz + a;
                FSpot(x, top, z);
                FProp(SwingStreetProp.Kind.Hoop, "BikeHoop", x, top, z, 10f, 0.4f, bolted: true);
                // The two legs stand 2.5 either side of the hoop centre, across the run. The
                // 5.9-long bar spans their outer faces.
                foreach (var lz in new[] { -2.5f, 2.5f })
                {
                    FBox("Leg", _scaff, 0.9f, 6.5f, 0.9f, ax ? x : x + lz, top + 3.25f, ax ? z + lz : z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
                FBox("Bar", _scaff, ax ? 0.9f : 5.9f, 0.9f, ax ? 5.9f : 0.9f, x, top + 6.5f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                // 60 percent of hoops get a bike. Each bike stands 1.6 along the run from its hoop
                // and is jittered up to 1.2 across.
                if (r.Next() < 0.6f)
                {
                    var o = r.Range(-1.2f, 1.2f);
                    var px = ax ? x + 1.6f : x + o; var pz = ax ? z + o : z + 1.6f;
                    FProp(SwingStreetProp.Kind.Bike, "Bike", px, top, pz, 12f, 0.6f, bolted: false);
                    FBox("Frame", _bike, ax ? 0.5f : 9f, 3.2f, ax ? 9f : 0.5f, px, top + 4.6f, pz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                    // The wheels sit 3.6 either side of the bike centre along its 9-long frame.
                    foreach (var lz in new[] { -3.6f, 3.6f })
                    {
                        FBox("Wheel", _bike, ax ? 0.4f : 5f, 5f, ax ? 5f : 0.4f,
                            ax ? px : px + lz, top + 2.5f, ax ? pz + lz : pz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                    }
                    FBox("Saddle", _bike, ax ? 1.2f : 2.4f, 0.6f, ax ? 2.4f : 1.2f, px, top + 6.5f, pz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                }
            }
            _racks++;
        }

        /// <summary>Parking meters, up to four, along the side of a strip that lies on the
        /// cell's sidewalk edge; strips that touch no edge get none.</summary>
        private static void StreetMeters(Transform g, int gx, int gz, float cx, float cz, float w, float d, float top)
        {
            // Builds the four edge lines of the cell from the cell index and SwingCityBoxes' cell
            // and sidewalk sizes. A strip side lying within 2.5 of a line counts as touching that
            // edge.
            var wx = gx * SwingCityBoxes.CellX - SwingCityBoxes.SidewalkX * 0.5f;
            var ex = wx + SwingCityBoxes.SidewalkX;
            var nz = gz * SwingCityBoxes.CellZ - SwingCityBoxes.SidewalkZ * 0.5f;
            var sz = nz + SwingCityBoxes.SidewalkZ;
            var onW = Mathf.Abs(cx - w * 0.5f - wx) < 2.5f; var onE = Mathf.Abs(cx + w * 0.5f - ex) < 2.5f;
            var onN = Mathf.Abs(cz - d * 0.5f - nz) < 2.5f; var onS = Mathf.Abs(cz + d * 0.5f - sz) < 2.5f;
            // A strip that touches no edge gets no meters.
            if (!(onW || onE || onN || onS)) return;
            // Works out as follows: touching only north or south puts the row along x, touching
            // only east or west puts it along z, and a corner strip follows its longer side, with
            // ties going to x.
            var alongZ = (onN || onS) && !(onW || onE) || (!(onW || onE) || onN || onS) && w >= d;
            // The row is kept 6 clear of each end.
            var run = (alongZ ? w : d) - 12f;
            // Meters stand 2 inside the touched edge: the south edge if it is touched, else the
            // north, and likewise east before west for rows along z.
            var off = alongZ ? onS ? cz + d * 0.5f - 2f : cz - d * 0.5f + 2f
                             : onE ? cx + w * 0.5f - 2f : cx - w * 0.5f + 2f;
            // Between 1 and 4 meters. A run of 138 gives 3.
            var spots = Mathf.Clamp(Mathf.FloorToInt(run / 40f), 1, 4);
            for (var k = 0; k < spots; k++)
            {
                // Meters sit at the centres of equal shares of the run. With 3 meters, the first
                // is at −run/2 + run/6.
                var a = -run * 0.5f + run * ((k + 0.5f) / spots);
                var x = alongZ ? cx + a : off; var z = alongZ ? off : cz + a;
                FSpot(x, top, z);
                FProp(SwingStreetProp.Kind.Meter, "ParkingMeter", x, top, z, 25f, 0.15f, bolted: true);
                FBox("Post", _sign, 1.1f, 11f, 1.1f, x, top + 5.5f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                FBox("Head", _sign, 2.6f, 3.4f, 1.8f, x, top + 12.2f, z, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
            }
        }

        /// <summary>A parked car: a body-and-cabin proxy mesh in one of the car hues, a glass
        /// proxy, a box collider on the body and walk blockers, recorded as a Spot of the
        /// current lot.</summary>
        private static void Car(Transform g, ref Rng r, float x, float z, float ground, bool alongZ, float nose)
        {
            // One draw picks both the material and the CarHues entry used for the spot's paint.
            var i = r.Index(_car.Length);
            var mat = _car[i];
            ProxySizes(alongZ, out var bw, out var bd, out var cw, out var cd, out var gw, out var gd);
            // The blockers are stacked by height: the body covers 0 to 9, the cabin 8.5 to 14.5,
            // and the windows 8.9 to 14.3.
            SwingWalkBlockers.Box(1, x, ground + 4.5f, z, bw, 9f, bd);      // body
            SwingWalkBlockers.Box(1, x, ground + 11.5f, z, cw, 6f, cd);     // cabin
            SwingWalkBlockers.Box(1, x, ground + 11.6f, z, gw, 5.4f, gd);   // windows
            var root = new GameObject("LotCar").transform;
            root.SetParent(g, false); root.localPosition = new Vector3(x, ground, z) / U;
            // The body and cabin mesh is shared by every car on the same axis and is built on
            // first use.
            var body = Piece(root, "LotCarBody", ProxyBody(alongZ), mat);
            // Only the body gets a collider, sized to the body box and not to the cabin.
            var col = body.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 4.5f, 0f) / U;
            col.size = new Vector3(bw, 9f, bd) / U;
            Piece(root, "LotCarGlass", ProxyGlass(alongZ), _chain);
            // A car on one axis faces 180 degrees when nose < 0 and 0 otherwise. A car on the
            // other axis faces −90 or 90. The root object becomes the spot's boxes, for use with
            // ShowBoxes.
            _lot.spots.Add(new Spot { at = new Vector3(x, ground, z), alongZ = alongZ, yaw = alongZ ? nose < 0 ? 180f : 0f : nose < 0 ? -90f : 90f, dir = -nose,
                kind = KindFor(x, z), paint = new Color(((CarHues[i] >> 16) & 255) / 255f, ((CarHues[i] >> 8) & 255) / 255f, (CarHues[i] & 255) / 255f),
                boxes = root.gameObject });
            _parked++;
        }

        /// <summary>The vehicle kind of the car at this spot, drawn from the traffic kinds'
        /// weights without taxis. Hashed from the position and city seed, so it is stable.</summary>
        private static string KindFor(float x, float z)
        {
            // The position is rounded to quarter metres before hashing, so tiny float differences
            // in x or z give the same kind.
            var h = unchecked((uint)(Mathf.RoundToInt(x * 4f) * 73856093 ^ Mathf.RoundToInt(z * 4f) * 19349663) ^ _seed);
            // A zero state is replaced because xorshift leaves zero at zero.
            if (h == 0) h = 0x9E3779B9u; h ^= h << 13; h ^= h >> 17; h ^= h << 5;   // xorshift32
            var kinds = SwingTraffic.Kinds;
            var total = 0f;
            // Taxi weights are left out of the total, so taxis are never picked.
            for (var i = 0; i < kinds.Length; i++) if (kinds[i].k != "taxi") total += kinds[i].p;
            // The low 24 bits scale the roll into the range 0 to the total. With non-taxi weights
            // of 3 and 1, a roll of 3.5 passes the first kind (3.5 − 3 = 0.5) and lands on the
            // second (0.5 − 1 < 0).
            var roll = (h & 0xFFFFFF) / 16777216f * total;
            for (var i = 0; i < kinds.Length; i++)
            {
                if (kinds[i].k == "taxi" || kinds[i].p <= 0f) continue;
                roll -= kinds[i].p; if (roll <= 0f) return kinds[i].k;
            }
            // Reached when the loop ends without a pick, for example when every non-taxi weight is
            // zero.
            return "sedan";
        }

        // ---- centred proxy meshes, one per axis ----

        /// <summary>Body, cabin and window box sizes of the car proxy, in game metres,
        /// turned to the car's axis.</summary>
        private static void ProxySizes(bool alongZ, out float bw, out float bd, out float cw, out float cd,
            out float gw, out float gd)
        {
            // The body covers 17 by 40, the cabin 12.24 by 20.8, and the glass 12.58 by 21.6. The
            // pairs swap with alongZ.
            bw = alongZ ? 17f : 40f;
            bd = alongZ ? 40f : 17f;
            cw = alongZ ? 12.240001f : 20.8f;
            cd = alongZ ? 20.8f : 12.240001f;
            // The glass footprint is 0.34 wider and 0.8 longer than the cabin, while its height
            // stays inside the cabin's.
            gw = alongZ ? 12.58f : 21.6f;
            gd = alongZ ? 21.6f : 12.58f;
        }

        /// <summary>
        /// These meshes are built once per axis and shared by all cars. They are static and are not
        /// reset by Begin, so they carry over between cities.
        /// </summary>
        private static Mesh _bodyZ, _bodyX, _glassZ, _glassX;

        private static Mesh ProxyBody(bool alongZ)
        {
            // Returns the cached mesh for the requested axis if it already exists.
            if (alongZ ? _bodyZ != null : _bodyX != null) return alongZ ? _bodyZ : _bodyX;
            ProxySizes(alongZ, out var bw, out var bd, out var cw, out var cd, out _, out _);
            var v = new List<Vector3>(48); var t = new List<int>(72);
            // The cabin box (8.5 to 14.5) overlaps the top 0.5 of the body box (0 to 9), so the
            // two cubes leave no gap.
            AddCube(v, t, new Vector3(0f, 4.5f, 0f) / U, new Vector3(bw, 9f, bd) / U);   // body
            AddCube(v, t, new Vector3(0f, 11.5f, 0f) / U, new Vector3(cw, 6f, cd) / U);   // cabin
            var mesh = Small(alongZ ? "LotCarBodyZ" : "LotCarBodyX", v, t);
            if (alongZ) _bodyZ = mesh; else _bodyX = mesh;
            return mesh;
        }

        private static Mesh ProxyGlass(bool alongZ)
        {
            if (alongZ ? _glassZ != null : _glassX != null) return alongZ ? _glassZ : _glassX;
            ProxySizes(alongZ, out var bw, out var bd, out _, out _, out var gw, out var gd);
            var v = new List<Vector3>(24); var t = new List<int>(36);
            AddCube(v, t, new Vector3(0f, 11.6f, 0f) / U, new Vector3(gw, 5.4f, gd) / U);   // window, just proud of the cabin
            var mesh = Small(alongZ ? "LotCarGlassZ" : "LotCarGlassX", v, t);
            if (alongZ) _glassZ = mesh; else _glassX = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds a small standalone mesh marked DontSave, for the shared car proxies.
        /// </summary>
        private static Mesh Small(string name, List<Vector3> v, List<int> t)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            m.SetVertices(v); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Adds a renderer object under the parent that uses the shared mesh and material.
        /// </summary>
        private static GameObject Piece(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // ---- a planted bed ----

        private static void Landscape(Transform g, ref Rng r, float cx, float cz, float w, float d, float top)
        {
            // A raised kerb bed with a lawn on top.
            var innerW = w - 8f; var innerD = d - 8f;
            // The kerb ring is 1.3 wider than the inner area on each side and tops out at top +
            // 2.6. Shrubs and trees stand on banked.
            Box(g, _kerb, innerW + 2.6f, 2.6f, innerD + 2.6f, cx, top + 1.3f, cz, solid: true);
            Box(g, _grass, innerW - 2.6f, 3.1999998f, innerD - 2.6f, cx, top + 1.5999999f, cz, solid: false);
            var banked = top + 2.6f + 0.3f;   // kerb height + grass
            _beds++;

            // A row of shrubs along the bed's long axis, then a few trees on mulch.
            var along = innerW >= innerD; var run0 = (along ? innerW : innerD) - 16f;
            {
                // Between 1 and 5 shrubs are spread evenly along the long axis of the bed. An
                // inner length of 100 gives run0 = 84 and two shrubs at −42 and +42.
                var n = Mathf.Clamp(Mathf.FloorToInt(run0 / 34f), 1, 5);
                for (var i = 0; i < n; i++)
                {
                    // With one shrub it goes at the middle, which also avoids dividing by n − 1 =
                    // 0.
                    var a = -run0 * 0.5f + run0 * (n == 1 ? 0.5f : i / (float)(n - 1));
                    var across = r.Range(-6f, 6f);
                    var x = along ? cx + a : cx + across; var z = along ? cz + across : cz + a;
                    Shrub(ref r, x, z, banked, r.Range(7f, 12f));
                }
            }
            {
                // One tree per 26,000 square units of inner area, clamped to between 1 and 3. A
                // 100 by 60 bed has an area of 6,000, which rounds down to 0 and is raised to 1.
                var n = Mathf.Clamp(Mathf.FloorToInt(innerW * innerD / 26000f), 1, 3);
                for (var i = 0; i < n; i++)
                {
                    // Trees land within the middle 60 percent of each inner side, each on its own
                    // 15-square mulch patch.
                    var x = cx + r.Range(-innerW * 0.3f, innerW * 0.3f); var z = cz + r.Range(-innerD * 0.3f, innerD * 0.3f);
                    Box(g, _mulch, 15f, 0.5f, 15f, x, banked + 0.25f, z, solid: false);
                    Tree(ref r, x, z, banked, r.Range(0.75f, 1.15f));
                }
            }

            // A bench beside the bed with a bin next to it.
            if (run0 > 40f && r.Next() < 0.6f)
            {
                // The bench sits 5 beyond the inner edge on a randomly chosen side, at a random
                // point in the middle 60 percent of run0.
                var off = (along ? innerD : innerW) * 0.5f + 5f;              // just outside the bed
                var side = r.Next() < 0.5f ? -1f : 1f;
                var bx = along ? cx + r.Range(-run0 * 0.3f, run0 * 0.3f) : cx + side * off;
                var bz = along ? cz + side * off : cz + r.Range(-run0 * 0.3f, run0 * 0.3f);
                // The bench length runs along the bed's long axis.
                var len = along ? 22f : 6f; var width = along ? 6f : 22f;
                FSpot(bx, top, bz);
                FProp(SwingStreetProp.Kind.Bench, "LotBench", bx, top, bz, 70f, 1.3f, bolted: false);
                SwingStreetFurniture.Burns(SwingBreakable.Stuff.Wood, null);
                FBox("Seat", _bench, len, 1.2f, width, bx, top + 5.2f, bz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                // The back is shifted 2.4 toward the bed from the seat centre.
                FBox("Back", _bench, along ? len : 1.2f, 5f, along ? 1.2f : width,
                    bx - (along ? 0 : side * 2.4f), top + 7.6f, bz - (along ? side * 2.4f : 0), walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                // The two legs sit 0.4 of the length either side of the bench centre along the
                // bench.
                FBox("Leg", _chain, along ? 1.4f : width * 0.5f, 5f, along ? width * 0.5f : 1.4f,
                    bx - (along ? len * 0.4f : 0), top + 2.5f, bz - (along ? 0 : width * 0.4f), walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                FBox("Leg", _chain, along ? 1.4f : width * 0.5f, 5f, along ? width * 0.5f : 1.4f,
                    bx + (along ? len * 0.4f : 0), top + 2.5f, bz + (along ? 0 : width * 0.4f), walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                // The bin stands 18 beyond the bench along the bed.
                var pbx = bx + (along ? 18f : 0); var pbz = bz + (along ? 0 : 18f);
                FSpot(pbx, top, pbz);
                FProp(SwingStreetProp.Kind.TrashCan, "LotBin", pbx, top, pbz, 40f, 0.55f, bolted: false);
                FBox("Can", _chain, 7f, 11f, 7f, pbx, top + 5.5f, pbz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
                FBox("Rim", _kerb, 8f, 1f, 8f, pbx, top + 11.3f, pbz, walkers: true, drawn: SwingStreetFurniture.Drawn.Both);
            }
        }

        // ---- a fenced vacant plot ----

        private static void Vacant(Transform g, ref Rng r, float cx, float cz, float w, float d, float top)
        {
            // Counted before any geometry is built, since this dressing always completes.
            _vacant++;
            // A gravel pad.
            float pw = w - 6f, pd = d - 6f;
            // A 1-thick gravel pad is inset 3 from each edge.
            Box(g, _gravel, pw, 1f, pd, cx, top + 0.5f, cz, solid: false);
            // Hoarding panels along each edge between posts, some carrying a bill.
            var billed = new bool[64];
            for (var i = 0; i < billed.Length; i++) billed[i] = r.Next() < 0.2f;
            // One counter is shared by all four Run calls and wraps modulo 64, so each panel takes
            // the next flag.
            var bill0 = 0;
            // Lays one side of the hoarding along x or z at the given offset. Panels sit at bay
            // centres, and posts sit at every bay boundary.
            void Run(bool alongX, float off)
            {
                var run = alongX ? pw : pd;
                // At least two panels per side. A side of 90 gives 2 panels at a pitch of 45, with
                // 3 posts.
                var n = Mathf.Max(2, Mathf.FloorToInt(run / 34f));
                var pitch = run / n;
                for (var i = 0; i < n; i++)
                {
                    var a = -run * 0.5f + pitch * (i + 0.5f);
                    var x = alongX ? cx + a : cx + off; var z = alongX ? cz + off : cz + a;
                    // Each panel is 2 shorter than the pitch, which leaves a gap at each post. The
                    // panels are solid, so they get colliders.
                    Box(g, _hoard, alongX ? pitch - 2f : 1.2f, 16f, alongX ? 1.2f : pitch - 2f, x, top + 8f, z, solid: true);
                    if (billed[bill0++ % billed.Length]) Box(g, _sign, alongX ? pitch * 0.4f : 1.5f, 7f, alongX ? 1.5f : pitch * 0.4f, x, top + 8.8f, z, solid: false);
                }
                for (var i = 0; i <= n; i++)
                {
                    var a = -run * 0.5f + pitch * i;
                    var x = alongX ? cx + a : cx + off; var z = alongX ? cz + off : cz + a;
                    // Posts are 18 tall, 2 above the 16-tall panels, and have no collider.
                    Box(g, _chain, 2.2f, 18f, 2.2f, x, top + 9f, z, solid: false);
                }
            }
            Run(true, -pd * 0.5f); Run(true, pd * 0.5f); Run(false, -pw * 0.5f); Run(false, pw * 0.5f);
            // One to three rubble piles.
            {
                // There are 1 to 3 piles, each placed within the middle 64 percent of the pad.
                var piles = 1 + r.Index(3);
                for (var i = 0; i < piles; i++)
                {
                    var rx = cx + r.Range(-pw * 0.32f, pw * 0.32f);
                    var rz = cz + r.Range(-pd * 0.32f, pd * 0.32f);
                    var h = r.Range(7f, 16f);
                    // For h = 10, the base box is 20 by 5.5 by 17 centred at 3. A 12 by 5 by 11
                    // box centred at 6 sits on top of it, shifted sideways.
                    Box(g, _rubble, h * 2f, h * 0.55f, h * 1.7f, rx, top + h * 0.3f, rz, solid: false);
                    Box(g, _rubble, h * 1.2f, h * 0.5f, h * 1.1f, rx + h * 0.3f, top + h * 0.6f, rz - h * 0.2f, solid: false);
                }
            }

            // Scrub growing back, and sometimes a young tree.
            {
                // There are 2 to 5 small shrubs on the gravel, each with a radius of 3.5 to 7.
                var n = 2 + r.Index(4);
                for (var i = 0; i < n; i++) Shrub(ref r, cx + r.Range(-pw * 0.4f, pw * 0.4f), cz + r.Range(-pd * 0.4f, pd * 0.4f), top + 1f, r.Range(3.5f, 7f));
            }
            // A 35 percent chance of one young tree at 0.45 to 0.7 scale.
            if (r.Next() < 0.35f) Tree(ref r, cx + r.Range(-pw * 0.3f, pw * 0.3f), cz + r.Range(-pd * 0.3f, pd * 0.3f), top + 1f, r.Range(0.45f, 0.7f));
        }

        /// <summary>Adds a box to its material's merged batch and to the walk blockers; a solid
        /// box also gets a collider-only object.</summary>
        private static void Box(Transform parent, Material mat, float w, float h, float d, float x, float y, float z, bool solid)
        {
            // Copying the struct out of the dictionary still appends into the shared lists, so a
            // newly made batch only needs storing once.
            if (!_batches.TryGetValue(mat, out var b))
            {
                b = new Batch { v = new List<Vector3>(2048), t = new List<int>(3072) };
                _batches[mat] = b;
            }
            AddCube(b.v, b.t, new Vector3(x, y, z) / U, new Vector3(w, h, d) / U);
            // Every box blocks walkers, solid or not. Only solid boxes also get a physics
            // collider.
            SwingWalkBlockers.Box(1, x, y, z, w, h, d);
            if (!solid) return;
            // The collider parent is made under the root on the first solid box of a city.
            if (_colliders == null)
            {
                _colliders = new GameObject("LotColliders").transform;
                _colliders.SetParent(_root, false);
            }
            var go = new GameObject("LotSolid");
            go.transform.SetParent(_colliders, false);
            go.transform.localPosition = new Vector3(x, y, z) / U;
            // The object carries only a box collider, with no renderer, since its visible geometry
            // lives in the merged batch.
            go.AddComponent<BoxCollider>().size = new Vector3(w, h, d) / U;
        }

        /// <summary>
        /// Each face lists its four corners on a unit cube running from −1 to +1. AddCube scales
        /// them by half the size. Separate corners per face give flat normals: 24 vertices and 36
        /// indices per cube.
        /// </summary>
        private static readonly Vector3[][] CubeFaces =
        {
            new[] { new Vector3(-1f, -1f, 1f), new Vector3(1f, -1f, 1f), new Vector3(1f, 1f, 1f), new Vector3(-1f, 1f, 1f) },
            new[] { new Vector3(1f, -1f, -1f), new Vector3(-1f, -1f, -1f), new Vector3(-1f, 1f, -1f), new Vector3(1f, 1f, -1f) },
            new[] { new Vector3(1f, -1f, 1f), new Vector3(1f, -1f, -1f), new Vector3(1f, 1f, -1f), new Vector3(1f, 1f, 1f) },
            new[] { new Vector3(-1f, -1f, -1f), new Vector3(-1f, -1f, 1f), new Vector3(-1f, 1f, 1f), new Vector3(-1f, 1f, -1f) },
            new[] { new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, 1f), new Vector3(1f, 1f, -1f), new Vector3(-1f, 1f, -1f) },
            new[] { new Vector3(-1f, -1f, -1f), new Vector3(1f, -1f, -1f), new Vector3(1f, -1f, 1f), new Vector3(-1f, -1f, 1f) },
        };

        /// <summary>Appends an axis-aligned box of size <paramref name="s"/> centred at <paramref name="c"/>.</summary>
        private static void AddCube(List<Vector3> v, List<int> t, Vector3 c, Vector3 s)
        {
            // Each face adds four vertices and two triangles, (0, 1, 2) and (0, 2, 3), offset by
            // the list's count before the face.
            var half = s * 0.5f;
            foreach (var face in CubeFaces)
            {
                var b = v.Count;
                foreach (var corner in face) v.Add(c + Vector3.Scale(corner, half));
                t.Add(b); t.Add(b + 1); t.Add(b + 2);
                t.Add(b); t.Add(b + 2); t.Add(b + 3);
            }
        }

        /// <summary>A small xorshift32 generator seeded from the cell and the city seed.</summary>
        private struct Rng
        {
            /// <summary>
            /// The state must never be zero, since xorshift stays at zero from there.
            /// </summary>
            private uint _s;

            public Rng(int a, int b, uint seed)
            {
                // The two ints are mixed with two large multipliers, wrapping in unchecked
                // arithmetic, then XORed with the city-derived seed.
                _s = unchecked((uint)(a * 73856093 ^ b * 19349663)) ^ seed;
                if (_s == 0) _s = 0x9E3779B9u;
            }

            public float Next()
            {
                // A 13/17/5 xorshift step, which cycles through every non-zero 32-bit state.
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                // The low 24 bits divided by 2^24 give a value from 0 up to, but never reaching,
                // 1.
                return (_s & 0xFFFFFF) / 16777216f;
            }

            /// <summary>
            /// Returns a value from a up to, but not including, b.
            /// </summary>
            public float Range(float a, float b) => a + (b - a) * Next();

            /// <summary>
            /// Returns 0 to n − 1. For n = 3, a draw of 0.7 gives 2. The Min keeps the result in
            /// range if float rounding ever reaches n.
            /// </summary>
            public int Index(int n) => Mathf.Min(n - 1, (int)(Next() * n));
        }
	}
}
