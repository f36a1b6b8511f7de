/*
 * Builds a procedural city under a child object named "Generated": road ground, a shore band,
 * sidewalks, box towers, podiums and wedge buildings along one diagonal road, while driving many
 * static district, prop, signage and lighting systems through begin, per-cell and finish calls.
 * Rebuild controls the whole flow. It tears down the previous output, configures ocean, shoreline
 * and subway, lays the ground, walks every grid cell in x-then-z order drawing from one seeded
 * random stream, and ends by publishing sizes and collision boxes. Positions are kept in world
 * units and multiplied by U whenever a value is handed to a helper system. Every runtime mesh,
 * material and texture is tracked so that the next rebuild can destroy it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingCityGenerator : MonoBehaviour
    {
        /// <summary>
        /// Scale between world units and the source units the helper systems take. World values are
        /// multiplied by U on the way out and source values divided by U on the way back; for
        /// example, a 1000-unit source height becomes 1000 / 6.76 ≈ 147.9 world units.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// First and last grid rows (gz) that the Broadway tests accept. Any cell outside rows
        /// -2..-1 is rejected before its corners are projected.
        /// </summary>
        private const int BroadwayGz0 = -2;
        private const int BroadwayGz1 = -1;
        /// <summary>
        /// Broadway's heading in radians (about 19.5°). Its direction is (sin, cos) and its normal
        /// is (cos, -sin) in the x/z plane, and the crossing object is rotated by the same angle
        /// converted to degrees.
        /// </summary>
        private const float BroadwayAngle = 0.34f;
        /// <summary>
        /// Facade tile size in source units. A wall's tile repeat is its source-unit length divided
        /// by these values, snapped to 1/FacadeCellCount by WholeCells.
        /// </summary>
        private const float FacadeTileWidthSource = 352f;
        private const float FacadeTileHeightSource = 736f;
        /// <summary>
        /// Window cells per facade tile. Repeats snap to multiples of 1/32 and StableFacadeOffset
        /// picks offsets in 1/32 steps, so window rows and columns start and end on whole cells.
        /// </summary>
        private const int FacadeCellCount = 32;

        [Header("Editor-assigned shared materials")]
        public Material roadMaterial;
        public Material sidewalkMaterial;
        public Material laneGuideMaterial;
        public Material roofMaterial;
        public Material[] buildingMaterials;

        [Header("Source city dimensions — converted from browser units")]
        [Range(1, 12)]
        public int cityRadius = 8;

        [NonSerialized]
        public int cityRadiusOverride = 10;
        /// <summary>
        /// Grid pitch in world units: cell (gx, gz) is centred at (gx·cellX, gz·cellZ), and each
        /// cell is one block plus one street width.
        /// </summary>
        public float cellX = 56.213017f;
        public float cellZ = 140.53255f;
        /// <summary>
        /// Street widths. A block is what is left of a cell, so with these defaults SidewalkX =
        /// 56.213 − 20.710 ≈ 35.50 and SidewalkZ = 140.533 − 28.107 ≈ 112.43.
        /// </summary>
        public float streetX = 20.710058f;
        public float streetZ = 28.106508f;
        /// <summary>
        /// Top of every sidewalk slab. Box buildings stand on it, so their centre y is
        /// sidewalkHeight plus half their height.
        /// </summary>
        public float sidewalkHeight = 0.11834319f;
        /// <summary>
        /// Seeds the shared random stream, the per-cell street-prop generators, the facade offsets,
        /// the per-tower hash and many helper systems. The same seed with the same settings
        /// reproduces the same city.
        /// </summary>
        public int seed = 8122026;

        [Header("Generation")]
        public bool addPodiums = true;
        public bool addLaneGuides = true;
        public bool addBroadway = true;
        [Tooltip("Debug aid: open on the street beside the incident. FALSE = the source's rooftop spawn, which is what 1:1 requires.")]
        public bool openOnTheIncident = false;

        [SerializeField]
        private Vector3 spawnPoint;

        [SerializeField]
        private Vector3 roofSpawnPoint;
        [SerializeField]
        private int generatedBuildings;
        [SerializeField]
        private int generatedFlatirons;

        /// <summary>
        /// Root of the current output. Every generated object is parented here, so ClearGenerated
        /// can remove the whole hierarchy in one step.
        /// </summary>
        private Transform _generated;
        /// <summary>
        /// Every building from CreateBuilding and CreatePolygonBuilding, in creation order.
        /// PublishCityBoxes walks this list to register collision boxes.
        /// </summary>
        private readonly List<GameObject> _buildings = new List<GameObject>(512);
        /// <summary>
        /// Footprints (world units) and roof heights of the wedge buildings. PublishCityBoxes uses
        /// them to fill each outline with slabs instead of using its render bounds.
        /// </summary>
        private readonly Dictionary<GameObject, (List<Vector2> pts, float roofTop)> _wedges
            = new Dictionary<GameObject, (List<Vector2> pts, float roofTop)>(64);
        /// <summary>
        /// World-unit roof beacon positions, added by EmitBeacons. The same list instance is handed
        /// to SwingLandmarks.Init, so both systems append to it.
        /// </summary>
        private readonly List<Vector3> _beaconPoints = new List<Vector3>(256);
        /// <summary>
        /// Meshes created here, and by helper systems given this list. ClearGenerated destroys them
        /// all before the next build.
        /// </summary>
        private readonly List<Mesh> _ownedMeshes = new List<Mesh>(16);
        /// <summary>
        /// Runtime copies of roadMaterial and the textures generated for them. DestroyRoadSurface
        /// releases all of these.
        /// </summary>
        private Material _roadSurface;
        private Texture2D _roadTexture;
        private Material _bwaySurface;
        private Texture2D _bwayTexture;
        private Material _bwayCrossMat;
        private Texture2D _bwayCrossTex;
        /// <summary>
        /// Strip thickness, in world units, used by Slabs when filling a wedge outline; a 30-unit
        /// span gives 20 strips.
        /// </summary>
        private const float WedgeSlab = 1.5f;
        /// <summary>
        /// Set by CreatePunchedGround when junction surfaces were cut into the ground. When it is
        /// set, BuildBroadwayRoad lays no separate crossing.
        /// </summary>
        private bool _joinsLaid;
        /// <summary>
        /// The four junction materials and their textures. Index i belongs to ground label i + 2.
        /// </summary>
        private Material[] _joinMats;
        private Texture2D[] _joinTex;
        /// <summary>
        /// Static scratch lists refilled by every Slabs call. They are shared by all instances, and
        /// AddInside reads one of them immediately after filling both.
        /// </summary>
        private static readonly List<Vector4> _slabX = new List<Vector4>(64);
        private static readonly List<Vector4> _slabZ = new List<Vector4>(64);

        /// <summary>
        /// Materials that mirror _roadSurface. Each keeps its own texture and detail-map scale,
        /// while SyncTwins copies everything else from the road surface.
        /// </summary>
        private readonly List<(Material mat, Texture tex, Vector2 detailScale)> _twins
            = new List<(Material, Texture, Vector2)>(8);
        /// <summary>
        /// Signature of the road surface at the last sync. Unforced syncs are skipped while it
        /// still matches.
        /// </summary>
        private int _twinSig = int.MinValue;

        /// <summary>
        /// Row bounds of the grid; z uses the same radius as x, so the grid is square in cells.
        /// </summary>
        public int GridZMin => -cityRadius;
        public int GridZMax => cityRadius;
        public Vector3 SpawnPoint => spawnPoint;
        public Vector3 RoofSpawnPoint => roofSpawnPoint;
        public int GeneratedBuildings => generatedBuildings;
        public int GeneratedFlatirons => generatedFlatirons;
        /// <summary>
        /// Block size in world units, centred on each cell centre.
        /// </summary>
        public float SidewalkX => cellX - streetX;
        public float SidewalkZ => cellZ - streetZ;
        public IReadOnlyList<Vector3> BeaconPoints => _beaconPoints;
        /// <summary>
        /// Null until BuildRoadSurface has run with a roadMaterial assigned.
        /// </summary>
        public Material RoadSurfaceMaterial => _roadSurface;

        /// <summary>
        /// Predicate handed to SwingSubway.Configure. It answers whether a grid cell is an ordinary
        /// block: inside the grid, on land, and not claimed by the warehouse district, apartments,
        /// a landmark or Broadway. It follows the same order of checks as Rebuild's cell loop. Park
        /// cells answer true before the district checks run.
        /// </summary>
        private bool MouthCellIsOrdinary(int gx, int gz)
        {
            if (gx < -cityRadius || gx > cityRadius || gz < GridZMin || gz > GridZMax) return false;
            float csX = gx * cellX;
            float csZ = gz * cellZ;
            // Same land test and arguments as the cell loop: block centre and half extents, all in
            // source units.
            if (!SwingShoreline.CellIsLand(csX * U, csZ * U,
                    SidewalkX * U * 0.5f, SidewalkZ * U * 0.5f))
                return false;
            if (SwingCentralPark.IsParkCell(gx, gz)) return true;
            if (SwingWarehouseDistrict.IsWarehouseWorld(csX * U, csZ * U))
                return false;
            if (SwingApartment.IsApartmentWorld(csX * U, csZ * U))
                return false;
            if (SwingLandmarks.IsLandmarkCell(gx, gz)) return false;
            if (addBroadway && BroadwayCrossesCell(gx, gz)) return false;
            return true;
        }

        /// <summary>
        /// Tests whether the diagonal band crosses a cell's block. It projects the four corners
        /// onto the band's normal and compares that interval with ±halfPerp. Cell (0, -1) is
        /// centred on the band's reference point: its corners project to ±(0.943·17.75 +
        /// 0.333·56.21) ≈ ±35.5, which overlaps ±10.36, so it crosses. Cell (1, -1) shifts the
        /// interval by 0.943·56.21 ≈ 53.0 to about [17.5, 88.5], so it does not.
        /// </summary>
        private bool BroadwayCrossesCell(int gx, int gz)
        {
            if (gz < BroadwayGz0 || gz > BroadwayGz1) return false;
            float csX = gx * cellX;
            float csZ = gz * cellZ;
            float sin = Mathf.Sin(BroadwayAngle);
            float cos = Mathf.Cos(BroadwayAngle);
            Vector2 normal = new Vector2(cos, -sin);
            // A point on the centreline projected onto the normal. Subtracting it makes 0 the
            // centreline's position along the normal.
            float midPerp = Vector2.Dot(new Vector2(0f, -140.53255f), normal);
            // Half-width of the band in world units, measured along the normal; the band is about
            // 20.7 units wide.
            float halfPerp = 10.355029f;
            List<Vector2> corners = Rectangle(csX, csZ, SidewalkX * 0.5f, SidewalkZ * 0.5f);
            float lo = float.PositiveInfinity;
            float hi = float.NegativeInfinity;
            for (int i = 0; i < corners.Count; i++)
            {
                float p = Vector2.Dot(corners[i], normal) - midPerp;
                lo = Mathf.Min(lo, p);
                hi = Mathf.Max(hi, p);
            }
            // The block misses only when its whole projected interval lies on one side of the
            // band.
            return !(lo > halfPerp || hi < -halfPerp);
        }

        /// <summary>
        /// Rebuilds the whole city from the current settings. Each call first destroys the previous
        /// output and empties the static registries, so later steps start from empty state. Within
        /// a call the order matters: shoreline and subway are configured before any land or slab
        /// query, runtime surfaces exist before the ground is cut, and boxes are published last.
        /// </summary>
        public void Rebuild()
        {
            // The overrides apply before anything reads cityRadius. The web-lab value is checked
            // second, so it wins when both are positive.
            if (cityRadiusOverride > 0) cityRadius = cityRadiusOverride;
            if (SwingWebLab.RadiusOverride > 0) cityRadius = SwingWebLab.RadiusOverride;
            // Destroys the old root, the runtime surfaces and all owned meshes before anything new
            // is created.
            ClearGenerated();
            // Each call passes the field's current value. A second Rebuild in play mode therefore
            // hands the helper the material it returned the first time.
            if (Application.isPlaying)
            {
                sidewalkMaterial = SwingSurfaceGrain.Paving(sidewalkMaterial);
                roofMaterial = SwingSurfaceGrain.Roofing(roofMaterial);
            }
            // Registries filled by the previous build are emptied here, so boxes, course state and
            // glow points don't pile up across rebuilds.
            SwingCityBoxes.Clear();
            SwingAlleyCourse.ResetForRebuild();
            SwingLightBake.ClearWindowGlow();
            _buildings.Clear();
            _wedges.Clear();
            _beaconPoints.Clear();
            generatedBuildings = 0;
            generatedFlatirons = 0;

            GameObject generated = new GameObject("Generated");
            generated.transform.SetParent(transform, false);
            _generated = generated.transform;

            // Ocean and shoreline are configured in source units before any land test. The cell
            // loop, the lane guides and MouthCellIsOrdinary all query SwingShoreline.
            SwingOcean.Configure(cellX * U, cellZ * U, cityRadius);
            SwingShoreline.Configure(seed, SwingOcean.ShoreX, SwingOcean.ShoreZ,
                cellX * U, cellZ * U);
            // The subway receives the grid's row range and the MouthCellIsOrdinary predicate. Its
            // layout then drives the ground pieces, the slab pieces, the holes and the building
            // carves used below.
            SwingSubway.Configure(0f, -950f,
                cellX * U, cellZ * U, GridZMin, GridZMax,
                MouthCellIsOrdinary);
            SwingTimeOfDay astro = FindAnyObjectByType<SwingTimeOfDay>();
            // Passes the distance from the origin to the shore corner, √(ShoreX² + ShoreZ²); for
            // example, 3000 and 4000 give 5000.
            if (astro)
                astro.EnsureReachForIsland(Mathf.Sqrt(
                    SwingOcean.ShoreX * SwingOcean.ShoreX +
                    SwingOcean.ShoreZ * SwingOcean.ShoreZ));
            // Ground extents in world units. They define the planar UV frame shared by the road
            // ground and the shore band, and the span of every lane guide.
            float worldX = SwingOcean.GroundX / U;
            float worldZ = SwingOcean.GroundZ / U;
            Material roadSurface = BuildRoadSurface(worldX, worldZ);
            SwingShoreline.InnerRect(out float innerHalfX, out float innerHalfZ);
            float innerPlayX = innerHalfX * 2f / U;
            float innerPlayZ = innerHalfZ * 2f / U;
            // Ground rectangles in source units, split around subway openings. When null, one
            // rectangle covers the inner area; it is also in source units, because
            // CreatePunchedGround divides every piece by U.
            List<SwingSubway.Rect2> pieces = SwingSubway.GroundPieces(innerPlayX * U, innerPlayZ * U);
            if (pieces == null)
                pieces = new List<SwingSubway.Rect2>
                {
                    new SwingSubway.Rect2 { x0 = -innerHalfX, x1 = innerHalfX,
                                             z0 = -innerHalfZ, z1 = innerHalfZ }
                };
            // The Broadway and junction surfaces are built before the ground, because
            // CreatePunchedGround carves a label only when its material exists.
            Material bwaySurface = addBroadway ? BuildBroadwaySurface(140f) : null;
            Material[] joinSurfaces = addBroadway ? BuildJoinSurfaces() : null;
            CreatePunchedGround(pieces, worldX, worldZ, roadSurface, bwaySurface, joinSurfaces);
            CreateShoreBand(innerHalfX, innerHalfZ, worldX, worldZ, roadSurface);
            SwingWaterfront.Build(_generated, sidewalkHeight, sidewalkMaterial, _ownedMeshes);
            // Each district system starts with the generated root as parent; the fallback to this
            // transform applies if the root is missing.
            SwingWarehouseDistrict.Begin(_generated ? _generated : transform);
            SwingDam.Begin(_generated ? _generated : transform);
            SwingRock.Begin(_generated ? _generated : transform);
            SwingApartment.Begin(_generated ? _generated : transform);
            SwingCentralPark.Build(_generated, seed, cellX * U, cellZ * U, SidewalkX * U, SidewalkZ * U,
                sidewalkHeight * U, _ownedMeshes);
            SwingAlleyCourse.BuildParkLeg(_generated ? _generated : transform);
            SwingZooLand.Begin(_generated ? _generated : transform, sidewalkMaterial, _ownedMeshes);

            // Tracks the highest roof found in the loop, which becomes roofSpawnPoint.
            float tallestRoofTop = float.NegativeInfinity;
            Vector3 tallestRoofCenter = Vector3.zero;
            // The single shared stream. Its draws happen in a fixed order (cells in loop order,
            // then slots, towers and podiums within a cell), so adding or removing one draw
            // anywhere shifts every later height, material, podium and beacon.
            SourceRandom rng = new SourceRandom((uint)(seed ^ unchecked((int)0x9E3779B9u)));

            // Runs after the ground is laid, so _joinsLaid already says whether junction surfaces
            // were cut.
            if (addBroadway) BuildBroadwayRoad();
            SwingLandmarks.Init(_generated ? _generated : transform, buildingMaterials, roofMaterial,
                _beaconPoints, CreateFacadeBox);
            // Signage draws from the same stream through this closure, so its draws interleave
            // with the loop's.
            SwingSignage.Begin(_generated ? _generated : transform,
                () => rng.Next01(), (uint)seed);
            SwingConstructionSite.Begin(_generated ? _generated : transform, _ownedMeshes);
            SwingGunRange.Begin();
            SwingPocketPlaza.Begin(_generated ? _generated : transform, seed,
                buildingMaterials, CreateFacadeBox);
            SwingLotFill.Begin(_generated ? _generated : transform, seed);
            SwingRooftops.Begin(_generated ? _generated : transform, seed);
            SwingRock.CityRoofs();
            // Sidewalk props are collected between BeginBatch here and EndBatch after the loop.
            SwingSidewalkProps.BeginBatch();

            for (int gx = -cityRadius; gx <= cityRadius; gx++)
            {
                for (int gz = GridZMin; gz <= GridZMax; gz++)
                {
                    float csX = gx * cellX;
                    float csZ = gz * cellZ;

                    // A water cell may get a quay block and nothing else.
                    if (!SwingShoreline.CellIsLand(csX * U, csZ * U,
                                                    SidewalkX * U * 0.5f,
                                                    SidewalkZ * U * 0.5f))
                    {
                        SwingWaterfront.TryBuildQuayBlock(_generated, seed, gx, gz, csX * U, csZ * U,
                            SidewalkX * U, SidewalkZ * U, sidewalkHeight, sidewalkMaterial, buildingMaterials);
                        continue;
                    }
                    // Park, warehouse and apartment cells get nothing from this loop; their own
                    // systems, started above, build them.
                    if (SwingCentralPark.IsParkCell(gx, gz)) continue;
                    if (SwingWarehouseDistrict.IsWarehouseWorld(csX * U, csZ * U)) continue;
                    if (SwingApartment.IsApartmentWorld(csX * U, csZ * U)) continue;
                    // Cells on the alley course still get sidewalks and towers, but no props,
                    // plaza infill, lot fill or podiums.
                    bool onAlley = SwingAlleyCourse.IsCourseCell(gx, gz);
                    if (SwingLandmarks.IsLandmarkCell(gx, gz))
                    {
                        SwingLandmarks.Spawn(gx, gz, csX * U, csZ * U, BroadwayAngle);
                        continue;
                    }

                    // Non-null when a subway station cuts the block. The pieces are in source
                    // units and replace the single slab.
                    List<SwingSubway.Rect2> sidewalkPieces =
                        SwingSubway.SlabPieces(csX * U, csZ * U, SidewalkX * U, SidewalkZ * U);
                    // Only when there is no subway cut. Broadway cells get two half-slabs; cells
                    // the band misses return false and fall through to the single slab.
                    if (sidewalkPieces == null && addBroadway
                        && TryBuildBroadwayPavement(gx, gz, csX, csZ))
                    {
                        // two half-slabs flank the diagonal instead of one box
                    }
                    else if (sidewalkPieces == null)
                    {
                        CreateBox(string.Format("Sidewalk_{0}_{1}", gx, gz),
                                  new Vector3(csX, sidewalkHeight * 0.5f, csZ),
                                  new Vector3(SidewalkX, sidewalkHeight, SidewalkZ),
                                  sidewalkMaterial, collider: true, _generated);
                        if (!onAlley)
                            SwingSidewalkProps.ScatterForCell(
                                new Vector3(csX, sidewalkHeight, csZ),
                                SidewalkX, SidewalkZ, () => rng.Next01());
                        if (!onAlley)
                        {
                            // Per-cell generator seeded from the grid position, so street props
                            // draw nothing from the shared stream. For seed 8122026 and cell (1,
                            // 2) the seed is 251782806 + 1000003 + 15838 = 252798647.
                            System.Random srng = new System.Random(seed * 31 + gx * 1000003 + gz * 7919);
                            SwingStreetProps.ScatterForCell(
                                SwingStreetProps.RootFor(this),
                                new Vector3(csX, sidewalkHeight, csZ),
                                SidewalkX, SidewalkZ,
                                () => (float)srng.NextDouble());
                        }
                    }
                    else
                    {
                        // Each subway piece becomes its own slab, converted from source units to
                        // world units by dividing by U.
                        for (int si = 0; si < sidewalkPieces.Count; si++)
                        {
                            SwingSubway.Rect2 pc = sidewalkPieces[si];
                            float pw = pc.x1 - pc.x0, pd = pc.z1 - pc.z0;
                            CreateBox(string.Format("Sidewalk_{0}_{1}_{2}", gx, gz, si),
                                      new Vector3((pc.x0 + pc.x1) * 0.5f / U,
                                                   sidewalkHeight * 0.5f,
                                                   (pc.z0 + pc.z1) * 0.5f / U),
                                      new Vector3(pw / U, sidewalkHeight, pd / U),
                                      sidewalkMaterial, collider: true, _generated);
                        }
                    }

                    // A Broadway cell gets wedge buildings instead of towers. The continue also
                    // skips the density roll, the towers and the lane step for that cell.
                    if (addBroadway && TryBuildBroadwayCell(gx, gz, rng,
                                                            ref tallestRoofTop,
                                                            ref tallestRoofCenter))
                        continue;

                    // Ring distance from the centre; for example, cell (3, -5) is in ring 5.
                    int dist = Mathf.Max(Mathf.Abs(gx), Mathf.Abs(gz));
                    // Cells in ring 5 and beyond are replaced 14% of the time, inner cells 3%.
                    float density = dist >= 5 ? 0.14f : 0.03f;
                    // A block carrying a subway stair or the alley course is never replaced
                    // by a construction site or a gun range.
                    bool plaza = SwingSubway.TouchesStation(csX * U, csZ * U, SidewalkX * U, SidewalkZ * U);
                    if (Next01(rng) < density)
                    {
                        // This draw happens before the stair and course check, so the stream
                        // advances the same way whether or not the cell may be replaced.
                        float spotRoll = Next01(rng);
                        if (plaza || onAlley)
                        {
                            Debug.Log(string.Format(
                                "[SWING] subway · block ({0},{1}) drew a plaza/site ", gx, gz)
                                + (onAlley ? "but carries the course" : "but carries a stair")
                                + " — built as an ordinary block instead.");
                        }
                        else if (spotRoll < 0.65f)
                        {
                            SwingConstructionSite.Build(csX * U, csZ * U, () => Next01(rng));
                            continue;
                        }
                        else
                        {
                            SwingGunRange.Offer(gx, gz, csX * U, csZ * U);
                            continue;
                        }
                    }

                    // The block is split into two tower slots along z. With the defaults,
                    // towerSlotX = max(6, 35.50 − 3.85) ≈ 31.66 and towerSlotZ = (112.43 − 4.44) /
                    // 2 ≈ 53.99.
                    float towerSlotX = Mathf.Max(6f, SidewalkX - 3.8461537f);
                    float towerSlotZ = (SidewalkZ - 4.4378695f) / 2f;
                    for (int slot = 0; slot < 2; slot++)
                    {
                        // 6% of slots off the course become pocket-plaza infill. The roll is drawn
                        // even on course cells.
                        if (Next01(rng) < 0.06f && !onAlley)
                        {
                            // Slot centre along z. With the defaults it is csZ − 56.21 + 2.22 +
                            // 54.0·(slot + 0.5) = csZ ∓ 27.0, so slots 0 and 1 sit symmetrically
                            // about the cell centre.
                            float sZ = csZ - SidewalkZ * 0.5f
                                     + 2.2189348f
                                     + towerSlotZ * (slot + 0.5f);
                            SwingPocketPlaza.BuildInfill(gx, gz, slot, csX * U, sZ * U,
                                towerSlotX * U, towerSlotZ * U);
                            continue;
                        }
                        // Height in source units, by ring: rings 0–2 get 760–1500, rings 3–5 get
                        // 520–1000, and the rest get 340–660. A Times Square position redraws
                        // 380–760, which costs a second draw.
                        float heightSource = dist <= 2 ? Range(rng, 760f, 1500f)
                                           : dist <= 5 ? Range(rng, 520f, 1000f)
                                           : Range(rng, 340f, 660f);
                        if (SwingSignage.InTimesSquare(gx * cellX * U, csZ * U))
                            heightSource = Range(rng, 380f, 760f);
                        // Converted to world units; for example, 1000 source units become 147.9.
                        float heightWorld = heightSource / U;
                        // Depth runs from 32.54 to depthLimit; with the defaults the limit is
                        // 53.99 − 2.66 ≈ 51.33. If the limit falls below 32.54, Range returns
                        // 32.54 without drawing and Min cuts the result to the limit, so the
                        // stream advances one step fewer.
                        float depthFloor = 22.189348f;
                        float depthLimit = Mathf.Max(depthFloor, towerSlotZ - 2.6627219f);
                        float depthWorld = Mathf.Max(depthFloor, Mathf.Min(depthLimit,
                            Range(rng, 32.544376f, depthLimit)));
                        // Width is 78–100% of the slot, which is 24.69–31.66 with the defaults.
                        float width = Range(rng, towerSlotX * 0.78f, towerSlotX);
                        float towerZ = csZ - SidewalkZ * 0.5f + 2.2189348f + towerSlotZ * (slot + 0.5f);
                        // Sideways play in x that keeps a 0.59 margin from the block edge. A width
                        // of 24.69 gives 17.75 − 12.35 − 0.59 ≈ 4.81; a width of 31.66 gives about
                        // 1.33.
                        float freedom = Mathf.Max(0f, SidewalkX * 0.5f - width * 0.5f - 0.59171593f);
                        // Sum of two uniform draws, at most ±2.66, clamped to ±freedom. Both draws
                        // happen even when freedom is 0.
                        float cut = Mathf.Clamp(
                            Range(rng, -1.1834319f, 1.1834319f) + Range(rng, -1.4792899f, 1.4792899f),
                            -freedom, freedom);
                        // The course hooks change width, cut, height and depth through ref, so
                        // they must run before the tower is created.
                        if (SwingAlleyCourse.IsLaneCell(gx, gz))
                            SwingAlleyCourse.ShapeCourseTower(gx, SidewalkX,
                                ref width, ref cut);
                        bool construction = SwingAlleyCourse.ShapeConstructionTower(gx, gz, slot,
                                                                                     ref heightWorld,
                                                                                     ref depthWorld);
                        bool skyOwn = SwingAlleyCourse.ShapeSkyTower(gx, gz, slot,
                                                                      ref heightWorld, ref depthWorld);
                        float towerX = csX + cut;
                        GameObject tower = CreateBuilding(
                            string.Format("Tower_{0}_{1}_{2}", gx, gz, slot),
                            new Vector3(towerX, sidewalkHeight + heightWorld * 0.5f, towerZ),
                            new Vector3(width, heightWorld, depthWorld),
                            PickBuildingMaterial(rng));
                        // CreateBuilding returns null when the subway skips this footprint. The
                        // slot then gets no glow, rooftops, beacons, podium or signage, and none
                        // of their draws.
                        if (tower == null) continue;
                        if (construction)
                            SwingAlleyCourse.ConstructionTowerBuilt(tower, sidewalkHeight);
                        if (skyOwn) SwingAlleyCourse.SkyTowerBuilt(tower);
                        float tCenterX = towerX;
                        float tWidthX = width;
                        // After a subway trim, the collider holds the real centre and width, which
                        // are used instead of the drawn ones.
                        var towerCollider = tower.GetComponent<BoxCollider>();
                        if (towerCollider)
                        {
                            tCenterX = tower.transform.position.x;
                            tWidthX = towerCollider.size.x;
                        }
                        if (!onAlley)
                            SwingLotFill.ForSlot(gx, gz, slot, csX * U, towerZ * U,
                                                 SidewalkX * U, towerSlotZ * U,
                                                 tCenterX * U, towerZ * U, tWidthX * U,
                                                 depthWorld * U);
                        if (!construction)
                            SwingRooftops.ForBuilding(tCenterX * U, towerZ * U, tWidthX * U,
                                                      depthWorld * U,
                                                      (sidewalkHeight + heightWorld) * U,
                                                      heightSource);
                        // Four glow points sit 3 units outside each face and 6 units above the
                        // tower's base, in source units. Each strength is the face width divided
                        // by 30, clamped to 0.5–1.5; for example, a width of 24.7 gives 0.82 and a
                        // width of 60 gives 1.5.
                        BoxCollider tb = tower.GetComponent<BoxCollider>();
                        Vector3 tSize = tb ? tb.size : new Vector3(width, heightWorld, depthWorld);
                        Vector3 tPos = tower.transform.position;
                        float capSrc = (tPos.y - tSize.y * 0.5f + 6f) * U;
                        SwingLightBake.AddWindowGlow(new Vector3(tPos.x * U, capSrc,
                            (tPos.z + tSize.z * 0.5f + 3f) * U),
                            Mathf.Clamp(tSize.x / 30f, 0.5f, 1.5f));
                        SwingLightBake.AddWindowGlow(new Vector3(tPos.x * U, capSrc,
                            (tPos.z - tSize.z * 0.5f - 3f) * U),
                            Mathf.Clamp(tSize.x / 30f, 0.5f, 1.5f));
                        SwingLightBake.AddWindowGlow(new Vector3(
                            (tPos.x + tSize.x * 0.5f + 3f) * U,
                            capSrc, tPos.z * U),
                            Mathf.Clamp(tSize.z / 30f, 0.5f, 1.5f));
                        SwingLightBake.AddWindowGlow(new Vector3(
                            (tPos.x - tSize.x * 0.5f - 3f) * U,
                            capSrc, tPos.z * U),
                            Mathf.Clamp(tSize.z / 30f, 0.5f, 1.5f));
                        // Per-tower hash built from the seed and grid position; it doesn't touch
                        // the shared stream. 35 of the 100 residues get an apartment plan shell,
                        // but only when the tower isn't a construction tower and its collider
                        // width still equals the drawn width, meaning it wasn't trimmed.
                        uint tseed = (uint)(seed ^ gx * 73856093 ^ gz * 19349663 ^ slot * 83492791);
                        tseed ^= tseed >> 16;
                        if (!construction && tseed % 100u < 35u
                            && Mathf.Approximately(tower.GetComponent<BoxCollider>().size.x, width))
                            SwingApartment.BuildPlanShell(tower, tseed, _ownedMeshes);
                        // Height of the untrimmed tower's roof; its centre becomes the roof spawn
                        // when this is the tallest so far.
                        float roofTop = sidewalkHeight + heightWorld;
                        if (roofTop > tallestRoofTop)
                        {
                            tallestRoofTop = roofTop;
                            tallestRoofCenter = new Vector3(towerX, roofTop, towerZ);
                        }
                        // 34% of towers off the course get a podium; the roll is drawn even on
                        // course cells.
                        if (addPodiums && Next01(rng) < 0.34f && !onAlley)
                        {
                            // Podium depth is capped at the slot depth minus 3.55, which is about
                            // 50.44 with the defaults, so the 8.88–16.27 draw stands.
                            float podiumWidth = Range(rng, 7.3964496f, 12.426035f);
                            float podiumDepth = Mathf.Min(
                                towerSlotZ - 3.5502958f,
                                Range(rng, 8.875739f, 16.272188f));
                            float side = Next01(rng) < 0.5f ? 1f : -1f;
                            // The podium is placed beside the tower: its offset from the cell
                            // centre is the tower's offset ± (half tower + half podium + 0.30),
                            // clamped to the slack. For example, cut 0, width 28, podium 10 and
                            // side +1 give 14 + 5 + 0.30 = 19.30, which is clamped to 17.75 − 5 −
                            // 0.59 = 12.16.
                            float podiumSlack = Mathf.Max(0f,
                                SidewalkX * 0.5f - podiumWidth * 0.5f - 0.59171593f);
                            float podiumX = csX + Mathf.Clamp(
                                towerX - csX + side * (width * 0.5f + podiumWidth * 0.5f
                                    + 0.29585797f),
                                -podiumSlack, podiumSlack);
                            // At least 48.82 world units tall; otherwise 26–46% of the tower's
                            // height.
                            float podiumHeight = Mathf.Max(48.816566f,
                                heightWorld * Range(rng, 0.26f, 0.46f));
                            float podiumZ = towerZ + Range(rng, -2.0710058f, 2.0710058f);
                            CreateBuilding(
                                string.Format("Podium_{0}_{1}_{2}", gx, gz, slot),
                                new Vector3(podiumX, sidewalkHeight + podiumHeight * 0.5f, podiumZ),
                                new Vector3(podiumWidth, podiumHeight, Mathf.Max(4f, podiumDepth)),
                                PickBuildingMaterial(rng));
                            SwingRooftops.ForBuilding(podiumX * U, podiumZ * U,
                                podiumWidth * U,
                                Mathf.Max(4f, podiumDepth) * U,
                                (sidewalkHeight + podiumHeight) * U, podiumHeight * U);
                            // Podium beacons take the height in source units, so the 250, 340 and
                            // 430 thresholds in EmitBeacons apply to podium height × U.
                            EmitBeacons(rng, podiumX, podiumZ, podiumWidth * U,
                                Mathf.Max(4f, podiumDepth) * U,
                                podiumHeight * U, sidewalkHeight + podiumHeight);
                            SwingSignage.ForBuilding(podiumX * U, podiumZ * U,
                                podiumWidth * U,
                                Mathf.Max(4f, podiumDepth) * U,
                                podiumHeight * U,
                                (sidewalkHeight + podiumHeight) * U);
                        }
                        // Uses the source height drawn above, not heightWorld after the course
                        // hooks reshaped it.
                        EmitBeacons(rng, towerX, towerZ, width * U, depthWorld * U, heightSource,
                            sidewalkHeight + heightWorld);
                        if (!construction)
                            SwingSignage.ForBuilding(towerX * U, towerZ * U, width * U,
                                                     depthWorld * U, heightSource,
                                                     (sidewalkHeight + heightWorld) * U);
                    }

                    // The course lane is built after the cell's towers, for every lane cell that
                    // reaches this point.
                    if (SwingAlleyCourse.IsLaneCell(gx, gz))
                        SwingAlleyCourse.BuildLane(_generated ? _generated : transform,
                                                   gx, csX, csZ,
                                                   SidewalkX, SidewalkZ, sidewalkHeight);
                }
            }

            // Lane guides go after the loop, once Broadway and its junctions exist to be avoided.
            if (addLaneGuides)
                BuildLaneGuides(worldX, worldZ);

            // Spawns on the tallest roof found; if no roof rose above 0, it spawns at the origin
            // on the sidewalk top.
            roofSpawnPoint = tallestRoofTop > 0f
                ? tallestRoofCenter
                : new Vector3(0f, sidewalkHeight, 0f);
            if (openOnTheIncident)
            {
                // Incident point in source units. Its height is taken from the street surface plus
                // 8, then the whole point is converted to world units.
                float incX = 0f, incZ = -820f;
                float incY = SwingCityBoxes.StreetSurfaceHeightAt(incX, incZ) + 8f;
                spawnPoint = new Vector3(incX, incY, incZ) / U;
            }
            else spawnPoint = roofSpawnPoint;
            SwingSignage.Finish();
            SwingSidewalkProps.EndBatch(_generated ? _generated : transform, _ownedMeshes);
            // Facades are refreshed after every building exists.
            SwingTimeOfDay tod = FindAnyObjectByType<SwingTimeOfDay>();
            if (tod) tod.RefreshCityFacades();
            // Runs last, because it registers boxes for everything the loop built.
            PublishCityBoxes();
        }

        /// <summary>
        /// Adds beacon points on a roof, chosen by source height: at 250 or below none; up to 340
        /// one at the centre; up to 430 two at ±hx; above that four at the corners. hx is max(4,
        /// width/2 − 3.5) in source units, so a 200-unit roof gives 96.5. Each point draws its own
        /// rise of 1.6–3.6 source units, so the number of draws equals the number of beacons.
        /// </summary>
        private void EmitBeacons(SwingCityGenerator.SourceRandom rng, float centreX, float centreZ,
                                 float wSource, float dSource, float hSource, float roofTopWorld)
        {
            if (hSource <= 250f) return;
            float hx = Mathf.Max(4f, wSource * 0.5f - 3.5f);
            float hz = Mathf.Max(4f, dSource * 0.5f - 3.5f);
            Vector2[] plan = hSource > 430f
                ? new[] { new Vector2(-hx, -hz), new Vector2(hx, -hz),
                          new Vector2(-hx, hz), new Vector2(hx, hz) }
                : hSource > 340f
                    ? new[] { new Vector2(-hx, 0f), new Vector2(hx, 0f) }
                    : new[] { Vector2.zero };
            for (int i = 0; i < plan.Length; i++)
            {
                float riseSource = Range(rng, 1.6f, 3.6f);
                _beaconPoints.Add(new Vector3(
                    centreX + plan[i].x / U,
                    roofTopWorld + riseSource / U,
                    centreZ + plan[i].y / U));
            }
        }

        /// <summary>
        /// Publishes the grid sizes, in source units, and finishes the build. It places the gun
        /// range, finishes lot fill and rooftops, merges static meshes, requests a light bake, then
        /// registers a collision box for every surviving building and lets the course add its own.
        /// </summary>
        private void PublishCityBoxes()
        {
            SwingCityBoxes.CellX = cellX * U;
            SwingCityBoxes.CellZ = cellZ * U;
            SwingCityBoxes.SidewalkX = SidewalkX * U;
            SwingCityBoxes.SidewalkZ = SidewalkZ * U;
            SwingCityBoxes.SidewalkTop = sidewalkHeight * U;
            SwingCityBoxes.CityRadius = cityRadius;
            SwingCityBoxes.GridZMin = GridZMin;
            SwingCityBoxes.GridZMax = GridZMax;
            // Reconfigures the ocean with the same arguments as at the start of Rebuild.
            SwingOcean.Configure(cellX * U, cellZ * U, cityRadius);
            // The gun range is placed relative to the course's mission start when the course block
            // was built, otherwise relative to the origin.
            SwingGunRange.Place(_generated ? _generated : transform,
                                SwingAlleyCourse.BlockBuilt
                                    ? SwingAlleyCourse.MissionStart : Vector3.zero);
            SwingLotFill.Finish();
            SwingRooftops.Finish();
            // The merge runs before the box pass. The pass below skips entries in _buildings that
            // no longer exist.
            SwingStaticMerge.Merge(_generated, "city");
            SwingLightBake.RequestBake();
            int wedges = 0, wedgeBoxes = 0;
            for (int i = 0; i < _buildings.Count; i++)
            {
                GameObject b = _buildings[i];
                if (!b) continue;
                // A wedge's slabs go in source units, from the ground up to its roof.
                if (_wedges.TryGetValue(b, out var w))
                {
                    // Solid inside its walls: the bounding box would stand out over the road.
                    wedgeBoxes += AddInside(w.pts, w.roofTop * U);
                    wedges++;
                    continue;
                }
                // Every other building registers its render bounds.
                Renderer r = b.GetComponent<Renderer>();
                if (r) SwingCityBoxes.AddFromBounds(r.bounds);
            }
            if (wedges > 0)
                Debug.Log("[SWING] broadway · " + wedges
                    + " wedge buildings solid as " + wedgeBoxes
                    + " slabs inside their walls, not their bounding boxes (which stood out over the road)");
            SwingAlleyCourse.BuildStreetLeg(_generated ? _generated : transform);
            SwingAlleyCourse.RegisterBoxes();
            // Invalidated last, after every box has been added.
            SwingCityBoxes.InvalidateObstacleCache();
        }

        /// <summary>
        /// Lays the separate crossing only when the ground carries no junction surfaces.
        /// </summary>
        private void BuildBroadwayRoad()
        {
            if (_joinsLaid) return;
            BuildBroadwayCrossing(0f, -140.53255f,
                Mathf.Sin(BroadwayAngle), Mathf.Cos(BroadwayAngle),
                140f);
        }

        /// Lays Broadway's hatched crossing one and a half blocks down the road from
        /// (timesX, timesZ), across the road's full width.
        private void BuildBroadwayCrossing(float timesX, float timesZ, float sin, float cos, float widthSource)
        {
            // Without a Broadway surface (no roadMaterial) no crossing is laid.
            if (!_bwaySurface) return;
            // Distance along the road from (timesX, timesZ) to the row z = −1.5·cellZ. With timesZ
            // = −140.53 and cos ≈ 0.943: (−210.80 + 140.53) / 0.943 ≈ −74.5, which puts the
            // crossing at x ≈ −24.9, z = −210.80.
            float standOff = (-1.5f * cellZ - timesZ) / cos;
            Vector3 crossingPosition = new Vector3(
                timesX + standOff * sin, 0.006f, timesZ + standOff * cos);
            _bwayCrossTex = SwingRoadTexture.BuildBroadwayCrossing();
            // Falls back to Sprites/Default when Unlit/Transparent can't be found.
            Shader trans = Shader.Find("Unlit/Transparent");
            _bwayCrossMat = new Material(trans ? trans : Shader.Find("Sprites/Default")){ name = "BroadwayCrossing (runtime)", mainTexture = _bwayCrossTex };
            // 96% of the road width in world units: 140 × 0.96 / 6.76 ≈ 19.88.
            float cW = widthSource * 0.96f / U;
            float cD = 6.2130175f;
            GameObject cross = CreateBox("Broadway_Crossing~nomerge", crossingPosition,
                new Vector3(cW, 0.010f, cD), _bwayCrossMat, collider: false, _generated);
            // Rotated by Broadway's heading so the crossing's width lies across the road.
            cross.transform.rotation = Quaternion.Euler(0f, BroadwayAngle * Mathf.Rad2Deg, 0f);
        }

        /// <summary>
        /// Same band test as BroadwayCrossesCell. For a crossed cell it builds two slabs instead of
        /// one: half A keeps corners whose projection is at least +halfPerp, and half B, clipped
        /// with the reversed normal, keeps those at or below −halfPerp, so the band itself gets no
        /// pavement.
        /// </summary>
        private bool TryBuildBroadwayPavement(int gx, int gz, float cx, float cz)
        {
            if (gz < BroadwayGz0 || gz > BroadwayGz1) return false;
            float sin = Mathf.Sin(BroadwayAngle);
            float cos = Mathf.Cos(BroadwayAngle);
            Vector2 normal = new Vector2(cos, -sin);
            float midPerp = Vector2.Dot(new Vector2(0f, -140.53255f), normal);
            float halfPerp = 10.355029f;
            List<Vector2> corners = Rectangle(cx, cz, SidewalkX * 0.5f, SidewalkZ * 0.5f);
            float lo = float.PositiveInfinity;
            float hi = float.NegativeInfinity;
            for (int i = 0; i < corners.Count; i++)
            {
                float p = Vector2.Dot(corners[i], normal) - midPerp;
                lo = Mathf.Min(lo, p);
                hi = Mathf.Max(hi, p);
            }
            if (lo > halfPerp || hi < -halfPerp) return false;
            // CleanPolygon removes the near-duplicate points clipping can leave;
            // CreateSidewalkPolygon then drops tiny or degenerate halves.
            CreateSidewalkPolygon(
                string.Format("Sidewalk_{0}_{1}_BwayA", gx, gz),
                CleanPolygon(ClipHalf(corners, normal, midPerp + halfPerp)));
            CreateSidewalkPolygon(
                string.Format("Sidewalk_{0}_{1}_BwayB", gx, gz),
                CleanPolygon(ClipHalf(corners, -normal, halfPerp - midPerp)));
            return true;
        }

        /// <summary>
        /// Extrudes a convex footprint into a slab from y 0 to sidewalkHeight. Footprints with
        /// fewer than 3 points or an area of 10.94 or less are skipped. The mesh is centred on the
        /// vertex average. Top UVs use absolute x/z, so the texture lines up with neighbouring
        /// slabs; each wall maps u to edge length and v to height.
        /// </summary>
        private void CreateSidewalkPolygon(string name, List<Vector2> polygon)
        {
            if (polygon == null || polygon.Count < 3) return;
            if (PolygonArea(polygon) <= 10.941493f) return;
            EnsureCounterClockwise(polygon);
            Vector2 center = PolygonCentroid(polygon);
            int n = polygon.Count;
            float topY = sidewalkHeight;
            List<Vector3> vertices = new List<Vector3>(n * 5);
            List<Vector2> uvs = new List<Vector2>(n * 5);
            List<int> tris = new List<int>(n * 9);
            int top = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = polygon[i] - center;
                vertices.Add(new Vector3(p.x, topY, p.y));
                uvs.Add(new Vector2(polygon[i].x, polygon[i].y));
            }
            // Fan from the first vertex, which covers the top only for a convex outline; clipped
            // rectangles are convex.
            for (int i = 1; i < n - 1; i++)
            {
                tris.Add(top);
                tris.Add(top + i + 1);
                tris.Add(top + i);
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 a = polygon[i] - center;
                Vector2 b = polygon[(i + 1) % n] - center;
                int q = vertices.Count;
                vertices.Add(new Vector3(a.x, 0f, a.y));
                vertices.Add(new Vector3(a.x, topY, a.y));
                vertices.Add(new Vector3(b.x, topY, b.y));
                vertices.Add(new Vector3(b.x, 0f, b.y));
                float length = Vector2.Distance(a, b);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, topY));
                uvs.Add(new Vector2(length, topY));
                uvs.Add(new Vector2(length, 0f));
                Vector2 mid = (a + b) * 0.5f;
                Vector2 fromCenter = b - a;
                // The sign of the midpoint (relative to the centre) crossed with the edge
                // direction picks the winding, so each wall faces away from the centre.
                bool outward = mid.x * -fromCenter.y + mid.y * fromCenter.x >= 0f;
                if (outward)
                {
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q); tris.Add(q + 3); tris.Add(q + 2);
                }
                else
                {
                    tris.Add(q); tris.Add(q + 1); tris.Add(q + 2);
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 3);
                }
            }
            Mesh mesh = new Mesh { name = name + "_Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _ownedMeshes.Add(mesh);
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer),
                                           typeof(MeshCollider));
            go.transform.SetParent(_generated, false);
            // The object sits at the footprint's centre, with vertices relative to it and the slab
            // rising from y 0.
            go.transform.position = new Vector3(center.x, 0f, center.y);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (sidewalkMaterial) go.GetComponent<MeshRenderer>().sharedMaterial = sidewalkMaterial;
            go.GetComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// For crossed cells this builds one wedge building on each side of the band and returns
        /// true, even if both wedges turn out too small. Rebuild then builds no towers in that
        /// cell.
        /// </summary>
        private bool TryBuildBroadwayCell(int gx, int gz, SourceRandom rng,
                                           ref float tallestTop, ref Vector3 tallestCenter)
        {
            if (gz < BroadwayGz0 || gz > BroadwayGz1) return false;
            float csX = gx * cellX;
            float csZ = gz * cellZ;
            float sin = Mathf.Sin(BroadwayAngle);
            float cos = Mathf.Cos(BroadwayAngle);
            Vector2 normal = new Vector2(cos, -sin);
            float midPerp = Vector2.Dot(new Vector2(0f, -140.53255f), normal);
            float halfPerp = 10.355029f;
            List<Vector2> box = Rectangle(csX, csZ, SidewalkX * 0.5f, SidewalkZ * 0.5f);
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            for (int i = 0; i < box.Count; i++)
            {
                float p = Vector2.Dot(box[i], normal) - midPerp;
                lo = Mathf.Min(lo, p);
                hi = Mathf.Max(hi, p);
            }
            if (lo > halfPerp || hi < -halfPerp) return false;

            // One wedge building on each side of the diagonal, set back from the road
            // and with its sharp corners chamfered.
            float jAcross = SidewalkX * 0.5f - 2.3668637f;
            float jAlong = SidewalkZ * 0.5f - 2.3668637f;
            List<Vector2> cell = Rectangle(csX, csZ, jAcross, jAlong);
            // Each wedge stops 1.78 beyond the band edge; sharp corners are then cut back 3.85.
            float meetFloor = 1.7751479f;
            List<Vector2> a = ChamferSharp(CleanPolygon(
                ClipHalf(cell, normal, midPerp + halfPerp + meetFloor)), 3.8461537f);
            List<Vector2> b = ChamferSharp(CleanPolygon(
                ClipHalf(cell, -normal, halfPerp + meetFloor - midPerp)), 3.8461537f);
            SpawnFlatironIfValid($"Flatiron_{gx}_{gz}_A", a, rng, ref tallestTop, ref tallestCenter);
            SpawnFlatironIfValid($"Flatiron_{gx}_{gz}_B", b, rng, ref tallestTop, ref tallestCenter);
            return true;
        }

        /// <summary>
        /// Builds one wedge when its polygon is large enough. A rejected wedge consumes no draws;
        /// an accepted one draws its height first, then its material.
        /// </summary>
        private void SpawnFlatironIfValid(string name, List<Vector2> polygon, SourceRandom rng,
                                          ref float tallestTop, ref Vector3 tallestCenter)
        {
            if (polygon.Count < 3 || PolygonArea(polygon) <= 10.941493f) return;
            // Height is 47.3–82.8 world units above the sidewalk top.
            float height = Range(rng, 47.337276f, 82.84023f);
            Vector2 center = PolygonCentroid(polygon);
            CreatePolygonBuilding(name, polygon, height,
                PickBuildingMaterial(rng), timesSquareFacade: true);
            SwingSignage.ForPolygon(polygon, height * U, sidewalkHeight * U);
            float top = sidewalkHeight + height;
            if (top <= tallestTop) return;
            tallestTop = top;
            tallestCenter = new Vector3(center.x, top, center.y);
        }

        /// Extruded 2D polygon building for Broadway wedge blocks. Walls carry the same
        /// whole-cell facade tiling as CreateFacadeBox; the top and bottom caps use the
        /// roof material.
        private GameObject CreatePolygonBuilding(string name, List<Vector2> polygon, float height,
                                                  Material material, bool timesSquareFacade = false)
        {
            // Reverses the caller's list in place when it is clockwise, so the copy stored in
            // _wedges is counter-clockwise too.
            EnsureCounterClockwise(polygon);
            Vector2 center = PolygonCentroid(polygon);
            StableFacadeOffset(name);
            int n = polygon.Count;
            List<Vector3> vertices = new List<Vector3>(n * 6);
            List<Vector2> uvs = new List<Vector2>(n * 6);
            List<Vector2> uv2s = new List<Vector2>(n * 6);
            List<int> facadeTris = new List<int>(n * 6);
            List<int> roofTris = new List<int>((n - 2) * 6);

            // Bounding box of the footprint, so roof and bottom UVs run from 0 to 1 across it.
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = polygon[i] - center;
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }
            float spanX = Mathf.Max(0.001f, maxX - minX);
            float spanZ = Mathf.Max(0.001f, maxZ - minZ);

            int roofStart = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = polygon[i] - center;
                vertices.Add(new Vector3(p.x, height, p.y));
                uvs.Add(new Vector2((p.x - minX) / spanX, (p.y - minZ) / spanZ));
                uv2s.Add(Vector2.zero);
            }
            // The roof fans one way; the bottom cap below fans in the opposite order so it faces
            // the other way.
            for (int i = 1; i < n - 1; i++)
            {
                roofTris.Add(roofStart);
                roofTris.Add(roofStart + i + 1);
                roofTris.Add(roofStart + i);
            }

            int bottomStart = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = polygon[i] - center;
                vertices.Add(new Vector3(p.x, 0f, p.y));
                uvs.Add(new Vector2((p.x - minX) / spanX, (p.y - minZ) / spanZ));
                uv2s.Add(Vector2.zero);
            }
            for (int i = 1; i < n - 1; i++)
            {
                roofTris.Add(bottomStart);
                roofTris.Add(bottomStart + i);
                roofTris.Add(bottomStart + i + 1);
            }

            // Whole-cell vertical repeat. For example, a height of 60 gives 405.6 source units,
            // 405.6 / 736 = 0.551, 17.6 cells, rounded to 18/32 = 0.5625.
            float vRepeat = WholeCells(height * U / FacadeTileHeightSource);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                int q = vertices.Count;
                Vector2 a = polygon[i] - center;
                Vector2 b = polygon[j] - center;
                vertices.Add(new Vector3(a.x, 0f, a.y));
                vertices.Add(new Vector3(a.x, height, a.y));
                vertices.Add(new Vector3(b.x, height, b.y));
                vertices.Add(new Vector3(b.x, 0f, b.y));

                // Each wall's length in tiles. u is snapped to whole cells while UV2.y carries the
                // unsnapped length; UV2.x is 0, as no offset is applied here.
                float lengthSource = Vector2.Distance(a, b) * U / FacadeTileWidthSource;
                float uRepeat = WholeCells(lengthSource);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, vRepeat));
                uvs.Add(new Vector2(uRepeat, vRepeat));
                uvs.Add(new Vector2(uRepeat, 0f));
                Vector2 uv2 = new Vector2(0f, lengthSource);
                uv2s.Add(uv2); uv2s.Add(uv2); uv2s.Add(uv2); uv2s.Add(uv2);

                Vector2 mid = (a + b) * 0.5f;
                Vector2 fromCenter = b - a;
                bool outward = (mid.x * -fromCenter.y + mid.y * fromCenter.x) >= 0f;
                if (outward)
                {
                    facadeTris.Add(q);
                    facadeTris.Add(q + 2);
                    facadeTris.Add(q + 1);
                    facadeTris.Add(q);
                    facadeTris.Add(q + 3);
                    facadeTris.Add(q + 2);
                }
                else
                {
                    facadeTris.Add(q);
                    facadeTris.Add(q + 1);
                    facadeTris.Add(q + 2);
                    facadeTris.Add(q);
                    facadeTris.Add(q + 2);
                    facadeTris.Add(q + 3);
                }
            }

            Mesh mesh = new Mesh { name = name + "_Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uv2s);
            // Submesh 0 holds the walls and submesh 1 the roof and bottom, matching the two-entry
            // material array below.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(facadeTris, 0);
            mesh.SetTriangles(roofTris, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _ownedMeshes.Add(mesh);

            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer),
                                           typeof(MeshCollider));
            go.transform.SetParent(_generated, false);
            go.transform.position = new Vector3(center.x, sidewalkHeight, center.y);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;

            // With no material the walls fall back to the roof material, and with no roof material
            // the caps fall back to the walls'.
            Material wall = material ? material : roofMaterial;
            Material roof = roofMaterial ? roofMaterial : wall;
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { wall, roof };
            go.GetComponent<MeshCollider>().sharedMesh = mesh;

            if (timesSquareFacade) go.AddComponent<SwingTimesSquareFacade>();

            _buildings.Add(go);
            // A copy of the footprint with the roof height above the ground. PublishCityBoxes
            // converts both to source units.
            _wedges[go] = (new List<Vector2>(polygon), sidewalkHeight + height);
            generatedBuildings++;
            generatedFlatirons++;
            return go;
        }

        /// <summary>
        /// Fills a polygon with axis-aligned slabs, cut along whichever axis covers more area
        /// (Slabs returns covered area, not span). Each slab is added to SwingCityBoxes in source
        /// units with its bottom at 0 and its top at topSrc. Returns the number of slabs.
        /// </summary>
        private static int AddInside(List<Vector2> poly, float topSrc)
        {
            float spanX = Slabs(poly, false, _slabX);
            float spanZ = Slabs(poly, true, _slabZ);
            List<Vector4> cuts = spanX >= spanZ ? _slabX : _slabZ;
            for (int i = 0; i < cuts.Count; i++)
            {
                Vector4 c = cuts[i];
                SwingCityBoxes.Add((c.x + c.z) * 0.5f * U, (c.y + c.w) * 0.5f * U,
                    (c.z - c.x) * U, (c.w - c.y) * U, topSrc, 0f);
            }
            return cuts.Count;
        }

        /// <summary>
        /// Splits the polygon's extent along one axis into strips of about WedgeSlab, at most 64.
        /// Each strip keeps the overlap of the chords at its two edges, so for a convex outline
        /// every strip stays inside it. A 30-unit span gives 20 strips of 1.5; 200 is capped at 64
        /// strips of 3.125. A span of 0.02 or less yields nothing.
        /// </summary>
        private static float Slabs(List<Vector2> poly, bool alongZ, List<Vector4> into)
        {
            into.Clear();
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            for (int i = 0; i < poly.Count; i++)
            {
                float v = alongZ ? poly[i].y : poly[i].x;
                lo = Mathf.Min(lo, v);
                hi = Mathf.Max(hi, v);
            }
            float span = hi - lo;
            if (span <= 0.02f) return 0f;
            int count = Mathf.Clamp(Mathf.CeilToInt(span / WedgeSlab), 1, 64);
            float step = span / count;
            float area = 0f;
            for (int i = 0; i < count; i++)
            {
                // The outermost scan lines move 0.01 inward so they don't pass exactly through an
                // extreme vertex.
                float t0 = Mathf.Max(lo + i * step, lo + 0.01f);
                float t1 = Mathf.Min(lo + (i + 1) * step, hi - 0.01f);
                if (!Across(poly, alongZ, t0, out float a, out float b)) continue;
                if (!Across(poly, alongZ, t1, out float c, out float d)) continue;
                float l = Mathf.Max(a, c), r = Mathf.Min(b, d);
                // Strips narrower than 0.05 are dropped.
                if (r - l < 0.05f) continue;
                // Packed as (xMin, zMin, xMax, zMax) whichever axis was cut.
                into.Add(alongZ ? new Vector4(l, t0, r, t1) : new Vector4(t0, l, t1, r));
                area += (r - l) * (t1 - t0);
            }
            return area;
        }

        /// <summary>
        /// Intersects the scan line at t with every edge it spans and returns the lowest and
        /// highest crossing. An edge lying along the line adds both ends. Returns false when there
        /// is no chord of positive width.
        /// </summary>
        private static bool Across(List<Vector2> poly, bool alongZ, float t,
            out float l, out float r)
        {
            l = float.PositiveInfinity;
            r = float.NegativeInfinity;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p = poly[i];
                Vector2 q = poly[(i + 1) % poly.Count];
                float tp = alongZ ? p.y : p.x;
                float tq = alongZ ? q.y : q.x;
                float op = alongZ ? p.x : p.y;
                float oq = alongZ ? q.x : q.y;
                if (t < Mathf.Min(tp, tq) || t > Mathf.Max(tp, tq)) continue;
                if (Mathf.Abs(tq - tp) < 1e-5f)
                {
                    l = Mathf.Min(l, Mathf.Min(op, oq));
                    r = Mathf.Max(r, Mathf.Max(op, oq));
                    continue;
                }
                float x = Mathf.Lerp(op, oq, (t - tp) / (tq - tp));
                l = Mathf.Min(l, x);
                r = Mathf.Max(r, x);
            }
            return r > l;
        }

        /// <summary>
        /// Corners in counter-clockwise order in the x/z plane, starting at the (−, −) corner.
        /// </summary>
        private static List<Vector2> Rectangle(float cx, float cz, float halfX, float halfZ)
        {
            List<Vector2> p = new List<Vector2>();
            p.Add(new Vector2(cx - halfX, cz - halfZ));
            p.Add(new Vector2(cx + halfX, cz - halfZ));
            p.Add(new Vector2(cx + halfX, cz + halfZ));
            p.Add(new Vector2(cx - halfX, cz + halfZ));
            return p;
        }

        /// <summary>
        /// Keeps the part of a polygon where Dot(p, normal) ≥ offset and adds a point wherever an
        /// edge crosses that line; the result may be empty. The square (0,0)-(2,2) with normal
        /// (1,0) and offset 1 becomes (1,0), (2,0), (2,2), (1,2).
        /// </summary>
        private static List<Vector2> ClipHalf(List<Vector2> polygon, Vector2 normal, float offset)
        {
            List<Vector2> result = new List<Vector2>(polygon.Count + 2);
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                float da = Vector2.Dot(a, normal) - offset;
                float db = Vector2.Dot(b, normal) - offset;
                if (da >= 0f) result.Add(a);
                if ((da >= 0f) != (db >= 0f))
                {
                    float t = da / (da - db);
                    result.Add(Vector2.LerpUnclamped(a, b, t));
                }
            }
            return result;
        }

        /// <summary>
        /// Drops every point within 0.444 of the last kept one, then drops the last point if it
        /// lies within 0.444 of the first.
        /// </summary>
        private static List<Vector2> CleanPolygon(List<Vector2> polygon)
        {
            List<Vector2> result = new List<Vector2>(polygon.Count);
            float minimumSeparation = 0.44378698f;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 p = polygon[i];
                if (result.Count == 0
                    || Vector2.Distance(p, result[result.Count - 1]) > minimumSeparation)
                    result.Add(p);
            }
            if (result.Count > 2
                && Vector2.Distance(result[0], result[result.Count - 1]) < minimumSeparation)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        // Cuts back every corner sharper than the threshold angle by `cut` along both of
        // its edges, when both edges are long enough to spare it.
        private static List<Vector2> ChamferSharp(List<Vector2> polygon, float cut)
        {
            if (polygon.Count < 3) return polygon;
            // 1.131 radians is about 64.8°. With a cut of 3.85, both edges must be longer than
            // 6.15 for a corner to be chamfered.
            float sharpThreshold = 1.1309735f;
            List<Vector2> result = new List<Vector2>(polygon.Count + 2);
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 prev = polygon[(i - 1 + polygon.Count) % polygon.Count];
                Vector2 next = polygon[(i + 1) % polygon.Count];
                Vector2 toPrev = prev - a;
                Vector2 toNext = next - a;
                float lp = toPrev.magnitude, ln = toNext.magnitude;
                // Edges shorter than 0.148 leave the vertex as it is.
                if (lp < 0.14792898f || ln < 0.14792898f)
                {
                    result.Add(a);
                    continue;
                }
                // Cosine of the interior angle between the two outgoing rays.
                float c = Vector2.Dot(toPrev / lp, toNext / ln);
                float angle = Mathf.Acos(Mathf.Clamp(c, -1f, 1f));
                if (angle < sharpThreshold && lp > cut * 1.6f && ln > cut * 1.6f)
                {
                    // The vertex becomes two points, the one toward the previous vertex first, so
                    // the polygon's winding is kept.
                    result.Add(a + (toPrev / lp) * cut);
                    result.Add(a + (toNext / ln) * cut);
                }
                else result.Add(a);
            }
            return result;
        }

        /// <summary>
        /// Shoelace formula, returning the unsigned area.
        /// </summary>
        private static float PolygonArea(List<Vector2> polygon)
        {
            float area = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return Mathf.Abs(area) * 0.5f;
        }

        /// <summary>
        /// Positive for a counter-clockwise outline in the x/z plane; EnsureCounterClockwise
        /// reverses the list when it is negative.
        /// </summary>
        private static float SignedPolygonArea(List<Vector2> polygon)
        {
            float area = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return area * 0.5f;
        }

        private static void EnsureCounterClockwise(List<Vector2> polygon)
        {
            if (SignedPolygonArea(polygon) < 0f) polygon.Reverse();
        }

        /// <summary>
        /// Average of the vertices, not the area centroid. An empty list returns zero because the
        /// divisor is at least 1.
        /// </summary>
        private static Vector2 PolygonCentroid(List<Vector2> polygon)
        {
            Vector2 sum = Vector2.zero;
            for (int i = 0; i < polygon.Count; i++) sum += polygon[i];
            return sum / Mathf.Max(1, polygon.Count);
        }

        /// <summary>
        /// Asks the subway whether a box footprint (in source units) collides with it. Skip returns
        /// null and builds nothing; Trim replaces the x centre and width but keeps z and height;
        /// any other result leaves the box unchanged. Only boxes that are built are counted and
        /// listed.
        /// </summary>
        private GameObject CreateBuilding(string name, Vector3 position, Vector3 size,
                                          Material material)
        {
            float cf = position.x * U, sf = size.x * U;
            switch (SwingSubway.CarveBox(position.x * U, position.z * U,
                                         size.x * U, size.z * U, out cf, out sf))
            {
                case SwingSubway.Carve.Skip:
                    return null;
                case SwingSubway.Carve.Trim:
                    position = new Vector3(cf / U, position.y, position.z);
                    size = new Vector3(sf / U, size.y, size.z);
                    break;
            }
            GameObject go = CreateFacadeBox(name, position, size, material);
            _buildings.Add(go);
            generatedBuildings++;
            return go;
        }

        /// <summary>
        /// Builds a six-face box mesh centred on its position. The four walls go into submesh 0
        /// with whole-cell tiling and a per-name offset; the roof and bottom go into submesh 1. The
        /// collider matches the size, and a SwingFacadeWindows component receives the repeats.
        /// Landmarks and pocket plazas also call this directly, which bypasses the building list
        /// and counters.
        /// </summary>
        private GameObject CreateFacadeBox(string name, Vector3 position, Vector3 size,
                                           Material material)
        {
            float halfX = size.x * 0.5f;
            float halfY = size.y * 0.5f;
            float halfZ = size.z * 0.5f;
            float uRepeatX = size.x * U / FacadeTileWidthSource;
            float uRepeatZ = size.z * U / FacadeTileWidthSource;
            // Snapped repeats for the x-facing and z-facing walls. The unsnapped values go to UV2
            // and to the windows component as spans.
            float uRepeat = WholeCells(uRepeatX);
            float uRepeatSide = WholeCells(uRepeatZ);
            float vRepeat = WholeCells(size.y * U / FacadeTileHeightSource);
            Vector2 offset = StableFacadeOffset(name);

            List<Vector3> vertices = new List<Vector3>(24);
            List<Vector2> uvs = new List<Vector2>(24);
            List<Vector2> uv2s = new List<Vector2>(24);
            List<int> facadeTris = new List<int>(24);
            List<int> roofTris = new List<int>(12);
            // UV2.y = the wall's true width in tiles (UV0 only wraps whole cells).
            AddFace(vertices, uvs, uv2s, facadeTris, new Vector3(-halfX, -halfY, -halfZ), new Vector3(-halfX, halfY, -halfZ),
                    new Vector3(halfX, halfY, -halfZ), new Vector3(halfX, -halfY, -halfZ),
                    uRepeat, vRepeat, offset, uRepeatX);
            AddFace(vertices, uvs, uv2s, facadeTris, new Vector3(halfX, -halfY, halfZ), new Vector3(halfX, halfY, halfZ),
                    new Vector3(-halfX, halfY, halfZ), new Vector3(-halfX, -halfY, halfZ),
                    uRepeat, vRepeat, offset, uRepeatX);
            AddFace(vertices, uvs, uv2s, facadeTris, new Vector3(-halfX, -halfY, halfZ), new Vector3(-halfX, halfY, halfZ),
                    new Vector3(-halfX, halfY, -halfZ), new Vector3(-halfX, -halfY, -halfZ),
                    uRepeatSide, vRepeat, offset, uRepeatZ);
            AddFace(vertices, uvs, uv2s, facadeTris, new Vector3(halfX, -halfY, -halfZ), new Vector3(halfX, halfY, -halfZ),
                    new Vector3(halfX, halfY, halfZ), new Vector3(halfX, -halfY, halfZ),
                    uRepeatSide, vRepeat, offset, uRepeatZ);
            // Roof and bottom map one whole texture with no offset; uTrue of −1 makes UV2.y fall
            // back to the repeat of 1.
            AddFace(vertices, uvs, uv2s, roofTris, new Vector3(-halfX, halfY, -halfZ), new Vector3(-halfX, halfY, halfZ),
                    new Vector3(halfX, halfY, halfZ), new Vector3(halfX, halfY, -halfZ),
                    1f, 1f, Vector2.zero, -1f);
            AddFace(vertices, uvs, uv2s, roofTris, new Vector3(-halfX, -halfY, halfZ), new Vector3(-halfX, -halfY, -halfZ),
                    new Vector3(halfX, -halfY, -halfZ), new Vector3(halfX, -halfY, halfZ),
                    1f, 1f, Vector2.zero, -1f);

            Mesh mesh = new Mesh {name = name + "_Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uv2s);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(facadeTris, 0);
            mesh.SetTriangles(roofTris, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _ownedMeshes.Add(mesh);

            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer),
                                           typeof(BoxCollider));
            go.transform.SetParent(_generated, false);
            go.transform.position = position;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Same material fallbacks as CreatePolygonBuilding.
            Material wall = material ? material : roofMaterial;
            Material roof = roofMaterial ? roofMaterial : wall;
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { wall, roof };
            go.GetComponent<BoxCollider>().size = size;
            SwingFacadeWindows facade = go.AddComponent<SwingFacadeWindows>();
            facade.size = size;
            facade.offset = offset;
            facade.widthRepeat = uRepeat;
            facade.depthRepeat = uRepeatSide;
            facade.heightRepeat = vRepeat;
            facade.widthSpan = uRepeatX;
            facade.depthSpan = uRepeatZ;
            return go;
        }

        /// <summary>
        /// Snaps a repeat to the nearest multiple of 1/32. Under 0.75 cells it returns 0.0015625
        /// instead of 0. For example, 0.4742 is 15.17 cells, which rounds to 15/32 = 0.46875; 0.02
        /// is 0.64 cells and gives 0.0015625.
        /// </summary>
        private static float WholeCells(float repeat)
        {
            float cells = repeat * FacadeCellCount;
            if (cells < 0.75f) return 0.0015625f;
            return Mathf.Floor(cells + 0.5f) / FacadeCellCount;
        }

        /// <summary>
        /// Appends one quad as two triangles (0,1,2) and (0,2,3), so the vertex order the caller
        /// passes decides which way it faces. UVs span from offset to offset plus the repeats; UV2
        /// holds the offset's x and the face's width in tiles.
        /// </summary>
        private static void AddFace(List<Vector3> vertices, List<Vector2> uvs, List<Vector2> uv2s,
                                    List<int> triangles, Vector3 bottomLeft,
                                    Vector3 topLeft, Vector3 topRight, Vector3 bottomRight,
                                    float uRepeat, float vRepeat, Vector2 offset,
                                    float uTrue = -1f)
        {
            int start = vertices.Count;
            vertices.Add(bottomLeft); vertices.Add(topLeft);
            vertices.Add(topRight); vertices.Add(bottomRight);
            uvs.Add(offset);
            uvs.Add(offset + new Vector2(0f, vRepeat));
            uvs.Add(offset + new Vector2(uRepeat, vRepeat));
            uvs.Add(offset + new Vector2(uRepeat, 0f));
            // UV2.y = the face's true width when the caller has one, else the tile repeat.
            Vector2 width = new Vector2(offset.x, uTrue >= 0f ? uTrue : uRepeat);
            uv2s.Add(width); uv2s.Add(width); uv2s.Add(width); uv2s.Add(width);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        /// <summary>
        /// Hashes the seed and the building name into two 5-bit values divided by 32, so each
        /// offset is one of 0, 1/32, …, 31/32. The same name and seed always give the same offset,
        /// and the shared stream is not touched.
        /// </summary>
        private Vector2 StableFacadeOffset(string buildingName)
        {
            uint hash = (uint)seed ^ 2166136261u;
            for (int i = 0; i < buildingName.Length; i++)
                hash = (hash ^ buildingName[i]) * 16777619u;
            // Final mixing spreads the influence of every character into the low bits used below.
            hash ^= hash >> 16;
            hash *= 0x7feb352du;
            hash ^= hash >> 15;
            hash *= 0x846ca68bu;
            hash ^= hash >> 16;
            return new Vector2((hash & 31u) / (float)FacadeCellCount,
                               ((hash >> 5) & 31u) / (float)FacadeCellCount);
        }

        /// <summary>
        /// Lays thin stripes along the lines midway between adjacent cell centres. gx and gz run
        /// from −cityRadius−1 to cityRadius, giving 2·cityRadius + 2 lines in each direction, and
        /// each line is split into runs over land.
        /// </summary>
        private void BuildLaneGuides(float worldX, float worldZ)
        {
            Material guideMat = laneGuideMaterial ? laneGuideMaterial : sidewalkMaterial;
            float guideH = 0.012f;
            float guideW = 0.07f;
            // Each line spans the full ground extent in the other axis; EmitLandRuns keeps only
            // the stretches over land.
            for (int gx = -cityRadius - 1; gx <= cityRadius; gx++)
            {
                float fixedX = (gx + 0.5f) * cellX;
                EmitLandRuns($"LaneGuide_Z_{gx}", guideMat, guideH, guideW, fixedX,
                             alongZ: true, span: worldZ);
            }
            for (int gz = -cityRadius - 1; gz <= cityRadius; gz++)
            {
                float fixedZ = (gz + 0.5f) * cellZ;
                EmitLandRuns($"LaneGuide_X_{gz}", guideMat, guideH, guideW, fixedZ,
                             alongZ: false, span: worldX);
            }
        }

        /// True where a point (source units) lies on Broadway's street or inside one of
        /// its junctions.
        private static bool OnBroadwayJoin(float x, float z)
        {
            // Takes source-unit coordinates.
            if (SwingRoads.OnBroadwayStreet(x, z, 0f))
                return true;
            var joins = SwingBroadwayJoins.Joins;
            for (int i = 0; i < joins.Count; i++)
                if (SwingBroadwayJoins.Inside(joins[i], new Vector2(x, z)))
                    return true;
            return false;
        }

        /// <summary>
        /// Samples evenly spaced probes along a line. A run opens at the first probe over land,
        /// outside the park and off Broadway, and closes at the next probe that fails. The last
        /// probe always counts as a failure, so a run reaching the end still closes. For example, a
        /// span of 1000 gives ceil(450.7) = 451 probes about 2.22 apart. Runs no longer than one
        /// probe step are dropped.
        /// </summary>
        private void EmitLandRuns(string name, Material mat, float guideH, float guideW,
                                  float fixedCoord, bool alongZ, float span)
        {
            float halfSpan = span * 0.5f;
            float probeStep = 2.2189348f;
            int probes = Mathf.Max(2, Mathf.CeilToInt(span / probeStep));
            int runOpen = -1;
            int runIndex = 0;
            for (int i = 0; i <= probes; i++)
            {
                float t = -halfSpan + span * (i / (float)probes);
                float px = alongZ ? fixedCoord : t;
                float pz = alongZ ? t : fixedCoord;
                bool land = i < probes
                            && SwingShoreline.IsCityLand(px * U, pz * U)
                            && !SwingCentralPark.IsParkWorld(px * U, pz * U)
                            && (addBroadway == false || !OnBroadwayJoin(px * U, pz * U));
                if (land && runOpen < 0) runOpen = i;
                else if (!land && runOpen >= 0)
                {
                    float a = -halfSpan + span * (runOpen / (float)probes);
                    float c = -halfSpan + span * (i / (float)probes);
                    float length = c - a;
                    float mid = (a + c) * 0.5f;
                    if (length > probeStep)
                    {
                        GameObject stripe = CreateBox($"{name}_{runIndex++}",
                            alongZ ? new Vector3(fixedCoord, guideH, mid)
                                    : new Vector3(mid, guideH, fixedCoord),
                            alongZ ? new Vector3(guideW, guideH, length)
                                    : new Vector3(length, guideH, guideW),
                            mat, collider: false, _generated);
                        StripCollider(stripe);
                    }
                    runOpen = -1;
                }
            }
        }

        /// <summary>
        /// Draws once from the stream only when building materials exist; otherwise it returns the
        /// roof material without drawing, which shifts nothing. A draw of exactly 1.0 is clamped to
        /// the last index.
        /// </summary>
        private Material PickBuildingMaterial(SourceRandom rng)
        {
            if (buildingMaterials == null || buildingMaterials.Length == 0) return roofMaterial;
            int index = Mathf.Clamp((int)(Next01(rng) * buildingMaterials.Length),
                                    0, buildingMaterials.Length - 1);
            return buildingMaterials[index];
        }

        /// <summary>
        /// Builds the ring between the shoreline, sampled as 512 points in source units, and the
        /// inner play rectangle. Each outline step gives a top quad at y 0 and a second quad of
        /// opposite winding 0.0325 lower. The UVs use the same planar frame as the road ground, and
        /// the ring gets a mesh collider.
        /// </summary>
        private void CreateShoreBand(float innerHalfX, float innerHalfZ,
                                     float worldX, float worldZ, Material mat)
        {
            Vector2[] p = SwingShoreline.BoundaryPolygon(512);
            int n = p.Length;
            const float skirtDrop = 0.03254438f;
            List<Vector3> verts = new List<Vector3>(n * 8);
            List<Vector2> uvs = new List<Vector2>(n * 8);
            List<int> tris = new List<int>(n * 12);
            // Moves a point toward the origin onto the inner rectangle's edge. For example, (1000,
            // 200) with half sizes 600 × 400 gives s = min(0.6, 2) = 0.6, so (600, 120). The
            // origin itself maps to (innerHalfX, 0).
            Vector2 ToInner(Vector2 q)
            {
                float ax = Mathf.Abs(q.x), az = Mathf.Abs(q.y);
                if (ax < 1e-4f && az < 1e-4f)
                    return new Vector2(innerHalfX, 0f);
                float s = Mathf.Min(ax > 1e-4f ? innerHalfX / ax : float.MaxValue,
                                    az > 1e-4f ? innerHalfZ / az : float.MaxValue);
                return q * s;
            }
            void Quad(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3)
            {
                int b = verts.Count;
                verts.Add(v0); verts.Add(v1); verts.Add(v2); verts.Add(v3);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 v = verts[b + k];
                    // Same planar mapping as label 0 of the ground, so the road texture carries on
                    // across the seam.
                    uvs.Add(new Vector2((v.x + worldX * 0.5f) / worldX,
                                        (v.z + worldZ * 0.5f) / worldZ));
                }
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 o0 = p[i], o1 = p[(i + 1) % n];
                Vector2 i0 = ToInner(o0), i1 = ToInner(o1);
                Vector3 oo0 = new Vector3(o0.x, 0f, o0.y) / U, oo1 = new Vector3(o1.x, 0f, o1.y) / U;
                Vector3 ii0 = new Vector3(i0.x, 0f, i0.y) / U, ii1 = new Vector3(i1.x, 0f, i1.y) / U;
                Quad(ii1, oo1, oo0, ii0);
                Vector3 d = Vector3.up * -skirtDrop;
                Quad(oo0 + d, oo1 + d, ii1 + d, ii0 + d);
            }
            Mesh mesh = new Mesh { name = "RoadShore_Mesh" };
            // 32-bit indices lift the default 16-bit limit of 65,535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _ownedMeshes.Add(mesh);
            GameObject shore = new GameObject("RoadShore", typeof(MeshFilter), typeof(MeshRenderer));
            shore.transform.SetParent(_generated, false);
            shore.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (mat) shore.GetComponent<MeshRenderer>().sharedMaterial = mat;
            shore.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Lays the road ground as one mesh. Each subway piece is cut into cells, and each cell is
        /// split into road, Broadway and junction regions by carving with Broadway's convex pieces.
        /// Shared edges are then welded so neighbours share vertices, and each region is fanned
        /// into the submesh of its label. A flat under-layer and skirts around subway holes are
        /// added too. Submeshes without triangles or a material fold into the road.
        /// </summary>
        private void CreatePunchedGround(List<SwingSubway.Rect2> pieces, float worldX, float worldZ,
                                         Material mat, Material bwayMat = null,
                                         Material[] joinMats = null)
        {
            bool cutBroadway = bwayMat && addBroadway;
            // Junction labels are carved only when all four junction materials exist.
            bool cutJoins = cutBroadway && joinMats != null && joinMats.Length >= 4
                            && joinMats[0] && joinMats[1] && joinMats[2] && joinMats[3];
            // Broadway's pieces (and, when their materials exist, its junctions' pieces)
            // in world units, each with a bounding rect for a quick overlap test.
            var bwayFrags = new List<(List<Vector2> poly, int label, Rect box)>(512);
            if (cutBroadway)
            {
                var inner = new List<(List<Vector2> poly, int label)>(512);
                SwingBroadwayJoins.Pieces(inner);
                for (int f = 0; f < inner.Count; f++)
                {
                    // Broadway's own pieces (label 1) are always carved when cutting; junction
                    // pieces only with cutJoins.
                    if (inner[f].label != 1 && !cutJoins) continue;
                    List<Vector2> poly = new List<Vector2>(inner[f].poly.Count);
                    for (int v = 0; v < inner[f].poly.Count; v++)
                    {
                        // Source units become world units, and consecutive points within 1e-4 of
                        // each other collapse into one.
                        Vector2 w = inner[f].poly[v] / U;
                        if (poly.Count == 0 || (w - poly[poly.Count - 1]).sqrMagnitude > 1e-8f)
                            poly.Add(w);
                    }
                    // Closing points that repeat the first point are removed.
                    while (poly.Count > 1 && (poly[0] - poly[poly.Count - 1]).sqrMagnitude <= 1e-8f)
                        poly.RemoveAt(poly.Count - 1);
                    if (poly.Count < 3 || Mathf.Abs(SwingBroadwayJoins.Area(poly)) < 1e-6f)
                        continue;
                    bwayFrags.Add((poly, inner[f].label, Box2(poly)));
                }
            }
            _joinsLaid = cutJoins;
            // The union of the fragments' rects: cells outside it skip the per-fragment test.
            Rect bwayEnvelope = bwayFrags.Count > 0
                ? bwayFrags[0].box
                : default;
            for (int i = 1; i < bwayFrags.Count; i++)
                bwayEnvelope = Rect.MinMaxRect(
                    Mathf.Min(bwayEnvelope.xMin, bwayFrags[i].box.xMin),
                    Mathf.Min(bwayEnvelope.yMin, bwayFrags[i].box.yMin),
                    Mathf.Max(bwayEnvelope.xMax, bwayFrags[i].box.xMax),
                    Mathf.Max(bwayEnvelope.yMax, bwayFrags[i].box.yMax));
            // Broadway's UV frame: across the road, and along it in whole texture tiles.
            float bTile = 82.84023f, jTile = 37.475346f;
            float bNormalX, bNormalY, bDirX, bDirY, bPerpMid, bAlongMid, bHalf;
            float bwayCos = Mathf.Cos(BroadwayAngle), bwaySin = Mathf.Sin(BroadwayAngle);
            bNormalX = bwayCos; bNormalY = -bwaySin;
            bDirX = bwaySin; bDirY = bwayCos;
            Vector2 bwayMid = new Vector2(0f, -140.53255f);
            bPerpMid = Vector2.Dot(bwayMid, new Vector2(bNormalX, bNormalY));
            bAlongMid = Vector2.Dot(bwayMid, new Vector2(bDirX, bDirY));
            bHalf = 10.355029f;

            List<Vector3> verts = new List<Vector3>(pieces.Count * 8);
            List<Vector2> uvs = new List<Vector2>(pieces.Count * 8);
            // tris[k] collects the triangles of label k; k selects the UV frame and, at the end,
            // the material.
            List<int>[] tris = new List<int>[6];             // 0 road 1 bway 2..5 joins

            // Label 0 maps over the whole ground extent. Label 1 maps u across the road, so a
            // centreline point gives 0.5 and the band edges give 0 and 1, and v along the road
            // from the reference point. Every other label tiles in plain x/z.
            Vector2 UV(Vector2 q, int label)
            {
                if (label == 0)
                    return new Vector2((q.x + worldX * 0.5f) / worldX, (q.y + worldZ * 0.5f) / worldZ);
                if (label == 1)
                    return new Vector2((Vector2.Dot(q, new Vector2(bNormalX, bNormalY)) - bPerpMid + bHalf)
                                       / (bHalf * 2f),
                                       (Vector2.Dot(q, new Vector2(bDirX, bDirY)) - bAlongMid) / bTile);
                return new Vector2(q.x / jTile, q.y / jTile);
            }

            // Always uses the road's UVs and the road submesh.
            void Quad(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3)
            {
                int b = verts.Count;
                verts.Add(v0); verts.Add(v1); verts.Add(v2); verts.Add(v3);
                for (int k = 0; k < 4; k++)
                    uvs.Add(UV(new Vector2(verts[b + k].x, verts[b + k].z), 0));
                tris[0].Add(b); tris[0].Add(b + 1); tris[0].Add(b + 2);
                tris[0].Add(b); tris[0].Add(b + 2); tris[0].Add(b + 3);
            }

            for (int k = 0; k < 6; k++)
                tris[k] = new List<int>(k == 0 ? pieces.Count * 12 : 256);

            // Every region with its label, collected for welding and triangulation.
            var allPolys = new List<List<Vector2>>(pieces.Count * 8);
            var allLabels = new List<int>(pieces.Count * 8);
            var frags = new List<(List<Vector2> poly, int label)>(16);

            int carvedPieces = 0;
            for (int k = 0; k < pieces.Count; k++)
            {
                SwingSubway.Rect2 pc = pieces[k];
                float px0 = pc.x0 / U, px1 = pc.x1 / U;
                float pz0 = pc.z0 / U, pz1 = pc.z1 / U;
                // The under-layer and the hole skirts both reach down to this depth.
                float y = -0.03254438f;

                // Cells of at most 50 units a side; each is carved by every Broadway
                // piece it overlaps.
                int nx = Mathf.Max(1, Mathf.CeilToInt((px1 - px0) / 50f));
                int nz = Mathf.Max(1, Mathf.CeilToInt((pz1 - pz0) / 50f));
                for (int i = 0; i < nx; i++)
                {
                    float x0 = Mathf.Lerp(px0, px1, i / (float)nx);
                    float x1 = Mathf.Lerp(px0, px1, (i + 1) / (float)nx);
                    for (int j = 0; j < nz; j++)
                    {
                        float z0 = Mathf.Lerp(pz0, pz1, j / (float)nz);
                        float z1 = Mathf.Lerp(pz0, pz1, (j + 1) / (float)nz);
                        frags.Clear();
                        frags.Add((new List<Vector2> {
                                new Vector2(x0, z0), new Vector2(x0, z1),
                                new Vector2(x1, z1), new Vector2(x1, z0) }, 0));
                        Rect box = Rect.MinMaxRect(x0, z0, x1, z1);
                        // A cell first has to meet the envelope, then each piece's own bounding
                        // box, before it is carved.
                        if (bwayFrags.Count > 0 && bwayEnvelope.Overlaps(box))
                            for (int f = 0; f < bwayFrags.Count; f++)
                                if (bwayFrags[f].box.Overlaps(box))
                                {
                                    Carve(frags, bwayFrags[f].poly, bwayFrags[f].label);
                                    carvedPieces++;
                                }

                        for (int f = 0; f < frags.Count; f++)
                        {
                            allPolys.Add(frags[f].poly);
                            allLabels.Add(frags[f].label);
                        }
                        // A flat quad under each cell, just below the surface.
                        Quad(new Vector3(x0, y, z0), new Vector3(x1, y, z0),
                             new Vector3(x1, y, z1), new Vector3(x0, y, z1));
                    }
                }
            }
            // Welds across all regions at once, so edges from different cells and pieces share the
            // same vertices.
            int welded = WeldTJunctions(allPolys);

            // Triangulate every welded region as a fan around its centroid; degenerate
            // regions are skipped.
            int groundPolys = 0;
            for (int i = 0; i < allPolys.Count; i++)
            {
                List<Vector2> poly = allPolys[i];
                if (poly.Count < 3) continue;
                float a = SwingBroadwayJoins.Area(poly);
                if (Mathf.Abs(a) < 1e-12f) continue;
                // Reversed so every region's fan has the same negative signed area, and therefore
                // the same facing.
                if (a > 0f) poly.Reverse();
                int label = allLabels[i];
                List<int> triList = tris[label < 6 ? label : 0];  // unknown labels: road grain
                Vector2 centroid = Vector2.zero;
                for (int v = 0; v < poly.Count; v++) centroid += poly[v];
                centroid /= poly.Count;
                int center = verts.Count;
                verts.Add(new Vector3(centroid.x, 0f, centroid.y));
                uvs.Add(UV(centroid, label));
                for (int v = 0; v < poly.Count; v++)
                {
                    verts.Add(new Vector3(poly[v].x, 0f, poly[v].y));
                    uvs.Add(UV(poly[v], label));
                }
                for (int v = 0; v < poly.Count; v++)
                {
                    triList.Add(center);
                    triList.Add(center + 1 + v);
                    triList.Add(center + 1 + (v + 1) % poly.Count);
                }
                groundPolys++;
            }

            // Skirts around every subway hole.
            var holes = SwingSubway.Holes;
            // Each hole gets four vertical quads from the surface down to the under-layer.
            for (int h = 0; h < holes.Count; h++)
            {
                float hx0 = holes[h].x0 / U, hx1 = holes[h].x1 / U;
                float hz0 = holes[h].z0 / U, hz1 = holes[h].z1 / U;
                float ty = -0.03254438f;
                Quad(new Vector3(hx0, 0f, hz0), new Vector3(hx1, 0f, hz0),
                     new Vector3(hx1, ty, hz0), new Vector3(hx0, ty, hz0));
                Quad(new Vector3(hx1, 0f, hz1), new Vector3(hx0, 0f, hz1),
                     new Vector3(hx0, ty, hz1), new Vector3(hx1, ty, hz1));
                Quad(new Vector3(hx0, 0f, hz1), new Vector3(hx0, 0f, hz0),
                     new Vector3(hx0, ty, hz0), new Vector3(hx0, ty, hz1));
                Quad(new Vector3(hx1, 0f, hz0), new Vector3(hx1, 0f, hz1),
                     new Vector3(hx1, ty, hz1), new Vector3(hx1, ty, hz0));
            }

            Mesh mesh = new Mesh { name = "RoadGround_Mesh" };
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // Indexed by label: road, Broadway, then the four junction materials when they were
            // cut.
            Material[] mats = new[] { mat, bwayMat, cutJoins ? joinMats[0] : null,
                                       cutJoins ? joinMats[1] : null, cutJoins ? joinMats[2] : null,
                                       cutJoins ? joinMats[3] : null };
            // Labels without triangles or a material fold into the road submesh.
            List<int> alive = new List<int>(6);
            // Label 0 is always kept. Any other label with triangles but no material has those
            // triangles drawn with the road material.
            for (int k = 0; k < 6; k++)
                if (k == 0 || (tris[k].Count > 0 && mats[k])) alive.Add(k);
            for (int k = 1; k < 6; k++)
                if (!alive.Contains(k) && tris[k].Count > 0) tris[0].AddRange(tris[k]);
            mesh.subMeshCount = alive.Count;
            Material[] sub = new Material[alive.Count];
            for (int s = 0; s < alive.Count; s++)
            {
                mesh.SetTriangles(tris[alive[s]], s);
                sub[s] = mats[alive[s]];
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _ownedMeshes.Add(mesh);
            GameObject ground = new GameObject("RoadGround", typeof(MeshFilter), typeof(MeshRenderer));
            ground.transform.SetParent(_generated, false);
            ground.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rend = ground.GetComponent<MeshRenderer>();
            // With a single submesh only the road material is assigned.
            if (sub.Length > 1) rend.sharedMaterials = sub;
            else if (mat) rend.sharedMaterial = mat;
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            var junctions = SwingBroadwayJoins.Joins;
            Debug.Log($"[SWING] broadway · the ground: {groundPolys} pieces ({carvedPieces} carvings), "
                      + $"{welded} T-junction points welded; "
                      + $"Broadway {tris[1].Count / 3} triangles, its {(cutJoins ? junctions.Count : 0)} junctions {tris[2].Count / 3} + paint {(tris[3].Count + tris[4].Count + tris[5].Count) / 3}"
                      + (cutBroadway ? "" : " — NOT CUT (no material)"));
            if (cutJoins)
                for (int i = 0; i < junctions.Count; i++)
                {
                    // Logs each junction's legs and the distance of their stop bars from its
                    // middle, in world units.
                    SwingBroadwayJoins.Join j = junctions[i];
                    System.Text.StringBuilder legs = new System.Text.StringBuilder();
                    for (int k = 0; k < j.legs.Count; k++)
                    {
                        SwingBroadwayJoins.Leg l = j.legs[k];
                        legs.Append(l.diagonal
                            ? (l.side > 0f ? " Broadway NE" : " Broadway SW")
                            : l.alongZ ? (l.side > 0f ? " N" : " S") : (l.side > 0f ? " E" : " W"));
                        legs.Append($" {l.bar1 / U:0.0} m");
                    }
                    Debug.Log($"[SWING] broadway · junction {i} at "
                              + $"({j.centre.x / U:0.0}, {j.centre.y / U:0.0}) m: "
                              + "stop bars from its middle:"
                              + legs);
                }
        }

        /// <summary>
        /// Axis-aligned bounds of a polygon, with z stored as the rectangle's y.
        /// </summary>
        private static Rect Box2(List<Vector2> p)
        {
            float x0 = float.PositiveInfinity, x1 = float.NegativeInfinity;
            float z0 = float.PositiveInfinity, z1 = float.NegativeInfinity;
            for (int v = 0; v < p.Count; v++)
            {
                x0 = Mathf.Min(x0, p[v].x); x1 = Mathf.Max(x1, p[v].x);
                z0 = Mathf.Min(z0, p[v].y); z1 = Mathf.Max(z1, p[v].y);
            }
            return Rect.MinMaxRect(x0, z0, x1, z1);
        }

        /// Carves a convex piece out of every fragment in the list: the part inside the
        /// piece takes the piece's label, and the parts outside it keep their own label.
        /// Fragments lying wholly outside one of the piece's edges are left alone.
        private static void Carve(List<(List<Vector2> poly, int label)> frags,
                                  List<Vector2> piece, int label)
        {
            int k = piece.Count;
            // The sign of the area flips the normals so they point inward whatever the piece's
            // winding.
            float sign = SwingBroadwayJoins.Area(piece) >= 0f ? 1f : -1f;
            // Inward normal of edge i and its offset: a point is inside the piece
            // iff Dot(p, n) >= off for every edge.
            Vector2[] n = new Vector2[k];
            float[] off = new float[k];
            for (int i = 0; i < k; i++)
            {
                Vector2 e = piece[(i + 1) % k] - piece[i];
                float m = e.magnitude;
                // A zero-length edge gets a zero normal with offset −1, so every point counts as
                // inside it and it never separates or clips anything.
                if (m < 1e-6f) { n[i] = Vector2.zero; off[i] = -1f; continue; }
                n[i] = new Vector2(-e.y, e.x) * (sign / m);
                off[i] = Vector2.Dot(n[i], piece[i]);
            }
            // Iterates backwards, so the fragments appended below are never visited again in this
            // call.
            for (int f = frags.Count - 1; f >= 0; f--)
            {
                var frag = frags[f];
                // Fragments that already carry this label are left alone.
                if (frag.label == label) continue;
                bool separated = false;
                for (int i = 0; i < k && !separated; i++)
                {
                    bool outside = true;
                    for (int v = 0; v < frag.poly.Count && outside; v++)
                        if (Vector2.Dot(frag.poly[v], n[i]) - off[i] > 1e-7f)
                            outside = false;
                    separated = outside;
                }
                // A fragment with every vertex outside one edge can't overlap the piece.
                if (separated) continue;
                List<Vector2> result = frag.poly;
                for (int i = 0; i < k && result.Count >= 3; i++)
                    result = ClipHalf(result, n[i], off[i]);
                // An empty or zero-area intersection leaves the fragment unchanged.
                if (result.Count < 3 || Mathf.Abs(SwingBroadwayJoins.Area(result)) < 1e-12f) continue;
                frags.RemoveAt(f);
                frags.Add((result, label));
                // The outside is peeled edge by edge: each step keeps the part beyond edge i as a
                // fragment with the old label, then continues with the part inside it. The pieces
                // don't overlap and together cover the fragment minus the piece.
                List<Vector2> rest = frag.poly;
                for (int i = 0; i < k && rest.Count >= 3; i++)
                {
                    List<Vector2> part = ClipHalf(rest, -n[i], -off[i]);
                    if (part.Count >= 3 && Mathf.Abs(SwingBroadwayJoins.Area(part)) > 1e-12f)
                        frags.Add((part, frag.label));
                    rest = ClipHalf(rest, n[i], off[i]);
                }
            }
        }

        /// Inserts into every polygon edge each other polygon's vertex that lies strictly
        /// inside that edge, in order along it, so neighbouring regions share their
        /// vertices and no T-junction seams remain. A spatial hash keeps the scan to
        /// nearby vertices. Returns the number of points inserted.
        private static int WeldTJunctions(List<List<Vector2>> polys)
        {
            // Hash cells of 2 units.
            const int HashShift = 1; // cell = 1 << HashShift
            // EndTol keeps edge ends from being inserted; LineTol is the largest perpendicular
            // distance at which a vertex still counts as lying on the edge.
            const float EndTol = 1e-5f, PointTol = 0.0001f, LineTol = 0.0001f;
            // Packs the cell's x into the high 32 bits and z into the low 32 bits.
            long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
            var index = new Dictionary<long, List<Vector2>>(polys.Count * 2);
            for (int p = 0; p < polys.Count; p++)
                for (int k = 0; k < polys[p].Count; k++)
                {
                    Vector2 v = polys[p][k];
                    long key = Key(Mathf.FloorToInt(v.x / (1 << HashShift)),
                                   Mathf.FloorToInt(v.y / (1 << HashShift)));
                    List<Vector2> cell;
                    if (!index.TryGetValue(key, out cell)) index[key] = cell = new List<Vector2>(4);
                    cell.Add(v);
                }
            int inserted = 0;
            var cuts = new List<(float t, Vector2 p)>(8);
            for (int pi = 0; pi < polys.Count; pi++)
            {
                List<Vector2> poly = polys[pi];
                int n = poly.Count;
                if (n < 3) continue;
                List<Vector2> welded = null;
                for (int e = 0; e < n; e++)
                {
                    Vector2 a = poly[e], b = poly[(e + 1) % n];
                    Vector2 d = b - a;
                    float len2 = d.sqrMagnitude;
                    cuts.Clear();
                    if (len2 > 1e-10f)
                    {
                        float len = Mathf.Sqrt(len2);
                        // Only the hash cells under the edge's bounds, widened by PointTol, are
                        // searched.
                        int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - PointTol) / (1 << HashShift));
                        int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + PointTol) / (1 << HashShift));
                        int z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - PointTol) / (1 << HashShift));
                        int z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + PointTol) / (1 << HashShift));
                        for (int gx = x0; gx <= x1; gx++)
                            for (int gz = z0; gz <= z1; gz++)
                            {
                                List<Vector2> cell;
                                if (!index.TryGetValue(Key(gx, gz), out cell)) continue;
                                for (int i = 0; i < cell.Count; i++)
                                {
                                    Vector2 p = cell[i];
                                    Vector2 ap = p - a;
                                    float t = Vector2.Dot(ap, d) / len2;
                                    // Points at or within EndTol of either end are skipped, so
                                    // existing corners aren't inserted again.
                                    if (t * len <= EndTol || (1f - t) * len <= EndTol) continue;
                                    if (Mathf.Abs(ap.x * d.y - ap.y * d.x) / len > LineTol) continue;
                                    cuts.Add((t, p));
                                }
                            }
                    }
                    // The welded copy starts only at the first edge that gains a point; the
                    // vertices before that edge are copied unchanged.
                    if (cuts.Count > 0 && welded == null)
                    {
                        welded = new List<Vector2>(n + 4);
                        for (int k = 0; k < e; k++) welded.Add(polys[pi][k]);
                    }
                    if (welded == null) continue;
                    welded.Add(a);
                    // Inserted points are ordered by their position along the edge so the outline
                    // keeps its order.
                    if (cuts.Count > 1) cuts.Sort((x, y) => x.t.CompareTo(y.t));
                    Vector2 last = a;
                    for (int c = 0; c < cuts.Count; c++)
                    {
                        Vector2 p = cuts[c].p;
                        if ((p - last).sqrMagnitude <= 1e-10f) continue;
                        welded.Add(p);
                        last = p;
                        inserted++;
                    }
                }
                if (welded != null) polys[pi] = welded;
            }
            return inserted;
        }

        /// <summary>
        /// Builds Broadway's runtime material: a copy of roadMaterial with a generated texture, a
        /// white tint and zero smoothness, registered as a twin of the road surface. Returns null
        /// without roadMaterial. Any earlier Broadway surface and texture are destroyed first.
        /// </summary>
        private Material BuildBroadwaySurface(float widthSource)
        {
            if (!roadMaterial) return null;
            DestroyOwned(_bwaySurface);
            DestroyOwned(_bwayTexture);
            _bwayTexture = SwingRoadTexture.BuildBroadway(widthSource, seed);
            _bwaySurface = new Material(roadMaterial) { name = "Broadway (runtime)" };
            Vector2 scale = Vector2.one;
            _bwaySurface.mainTexture = _bwayTexture;
            _bwaySurface.mainTextureScale = scale;
            _bwaySurface.mainTextureOffset = Vector2.zero;
            if (_bwaySurface.HasProperty("_BaseMap"))
            {
                _bwaySurface.SetTexture("_BaseMap", _bwayTexture);
                _bwaySurface.SetTextureScale("_BaseMap", scale);
                _bwaySurface.SetTextureOffset("_BaseMap", Vector2.zero);
            }
            if (_bwaySurface.HasProperty("_BaseColor"))
                _bwaySurface.SetColor("_BaseColor", Color.white);
            if (_bwaySurface.HasProperty("_Color")) _bwaySurface.SetColor("_Color", Color.white);
            if (_bwaySurface.HasProperty("_Smoothness")) _bwaySurface.SetFloat("_Smoothness", 0f);
            if (_bwaySurface.HasProperty("_Glossiness")) _bwaySurface.SetFloat("_Glossiness", 0f);
            // Twinned to the road surface so it follows the road's look, with its own
            // detail-map scale.
            _twins.RemoveAll(t => !t.mat);
            _twins.Add((_bwaySurface, _bwayTexture,
                        new Vector2(widthSource / U / 1.6f, 51.775146f)));
            // A forced sync applies immediately, even if the signature is unchanged. Nothing is
            // copied when _roadSurface doesn't exist.
            SyncTwins(force: true);
            return _bwaySurface;
        }

        /// The four junction surfaces (base, paint, edge line, gutter), each a copy of the
        /// road material with its own texture, twinned to the road surface like Broadway.
        private Material[] BuildJoinSurfaces()
        {
            // Needs _roadSurface, so BuildRoadSurface must run first; otherwise this returns null
            // and CreatePunchedGround cuts no junctions.
            if (!roadMaterial || !_roadSurface) return null;
            DestroyJoinSurfaces();
            float phaseTile = 23.42209f;
            _joinTex = SwingRoadTexture.BuildJunctionSurfaces(seed);
            string[] names =
            {
                "BroadwayJunction", "BroadwayJunctionPaint",
                "BroadwayJunctionEdgeLine", "BroadwayJunctionGutter",
            };
            _joinMats = new Material[4];
            _twins.RemoveAll(t => !t.mat);
            for (int i = 0; i < 4; i++)
            {
                _joinMats[i] = new Material(roadMaterial) { name = names[i] + " (runtime)" };
                // The index order of the names is the order of ground labels 2..5.
                _twins.Add((_joinMats[i], _joinTex[i],
                            new Vector2(phaseTile, phaseTile)));
            }
            SyncTwins(force: true);
            return _joinMats;
        }

        private void DestroyJoinSurfaces()
        {
            if (_joinMats != null)
                for (int i = 0; i < _joinMats.Length; i++) DestroyOwned(_joinMats[i]);
            if (_joinTex != null)
                for (int i = 0; i < _joinTex.Length; i++) DestroyOwned(_joinTex[i]);
            _joinMats = null;
            _joinTex = null;
        }

        // Keeps the twinned surfaces in step with the road surface when its properties
        // change at runtime; a cheap signature skips the work when nothing changed.
        private void LateUpdate()
        {
            // Runs every frame, but SyncTwins does work only when the road surface's signature
            // changes.
            if (_twins.Count > 0) SyncTwins(force: false);
        }

        /// <summary>
        /// Copies the road surface's shader, properties and keywords into every twin, then restores
        /// each twin's own texture at unit scale and zero offset, and its own detail scale.
        /// </summary>
        private void SyncTwins(bool force)
        {
            Material src = _roadSurface;
            if (!src) return;
            int sig = TwinSignature(src);
            if (!force && sig == _twinSig) return;
            _twinSig = sig;
            for (int i = 0; i < _twins.Count; i++)
            {
                var t = _twins[i];
                Material dst = t.mat;
                Texture tex = t.tex;
                Vector2 detailScale = t.detailScale;
                if (!dst) continue;
                if (dst.shader != src.shader) dst.shader = src.shader;
                dst.CopyPropertiesFromMaterial(src);
                dst.shaderKeywords = src.shaderKeywords;
                dst.mainTexture = tex;
                dst.mainTextureScale = Vector2.one;
                dst.mainTextureOffset = Vector2.zero;
                if (dst.HasProperty("_BaseMap"))
                {
                    dst.SetTexture("_BaseMap", tex);
                    dst.SetTextureScale("_BaseMap", Vector2.one);
                    dst.SetTextureOffset("_BaseMap", Vector2.zero);
                }
                if (dst.HasProperty("_DetailAlbedoMap"))
                    dst.SetTextureScale("_DetailAlbedoMap", detailScale);
            }
        }

        /// <summary>
        /// Folds the shader, colour, glossiness, smoothness, detail normal scale and two keywords
        /// into one value. Changes to any other property go unseen until one of these changes or a
        /// forced sync runs.
        /// </summary>
        private static int TwinSignature(Material m)
        {
            int s = m.shader ? m.shader.GetInstanceID() : 0;
            if (m.HasProperty("_Color")) s = s * 31 + m.color.GetHashCode();
            if (m.HasProperty("_Glossiness")) s = s * 31 + m.GetFloat("_Glossiness").GetHashCode();
            if (m.HasProperty("_Smoothness")) s = s * 31 + m.GetFloat("_Smoothness").GetHashCode();
            if (m.HasProperty("_DetailNormalMapScale"))
                s = s * 31 + m.GetFloat("_DetailNormalMapScale").GetHashCode();
            s = s * 31 + (m.IsKeywordEnabled("_NORMALMAP") ? 1 : 0)
                       + (m.IsKeywordEnabled("_DETAIL_MULX2") ? 2 : 0);
            return s;
        }

        /// <summary>
        /// Builds the runtime road material with a generated grid texture tiled over the ground
        /// extent. It first destroys every runtime surface, including Broadway and junction ones,
        /// and clears the twins, so it has to run before BuildBroadwaySurface and
        /// BuildJoinSurfaces. The texture uses a fixed seed of 12345, so it doesn't change with the
        /// seed field.
        /// </summary>
        private Material BuildRoadSurface(float groundX, float groundZ)
        {
            DestroyRoadSurface();
            if (!roadMaterial) return null;
            _roadTexture = SwingRoadTexture.Build(cellX * U, cellZ * U,
                                                  streetX * U, streetZ * U, 12345);
            _roadSurface = new Material(roadMaterial) { name = "RoadGround (runtime)" };
            Vector2 scale, offset;
            SwingRoadTexture.Tiling(groundX, groundZ, cellX, cellZ, out scale, out offset);
            _roadSurface.mainTexture = _roadTexture;
            _roadSurface.mainTextureScale = scale;
            _roadSurface.mainTextureOffset = offset;
            if (_roadSurface.HasProperty("_BaseMap"))
            {
                _roadSurface.SetTexture("_BaseMap", _roadTexture);
                _roadSurface.SetTextureScale("_BaseMap", scale);
                _roadSurface.SetTextureOffset("_BaseMap", offset);
            }
            if (_roadSurface.HasProperty("_BaseColor"))
                _roadSurface.SetColor("_BaseColor", Color.white);
            if (_roadSurface.HasProperty("_Color")) _roadSurface.SetColor("_Color", Color.white);
            if (_roadSurface.HasProperty("_Smoothness")) _roadSurface.SetFloat("_Smoothness", 0f);
            if (_roadSurface.HasProperty("_Glossiness")) _roadSurface.SetFloat("_Glossiness", 0f);
            SwingRoadTexture.Grain(_roadSurface, groundX, groundZ, 1.6f, 0.4f);
            return _roadSurface;
        }

        private void DestroyRoadSurface()
        {
            DestroyOwned(_roadSurface); _roadSurface = null;
            DestroyOwned(_roadTexture); _roadTexture = null;
            DestroyOwned(_bwaySurface); _bwaySurface = null;
            DestroyOwned(_bwayTexture); _bwayTexture = null;
            DestroyOwned(_bwayCrossMat); _bwayCrossMat = null;
            DestroyOwned(_bwayCrossTex); _bwayCrossTex = null;
            DestroyJoinSurfaces();
            _twins.Clear();
            _twinSig = int.MinValue;
            _joinsLaid = false;
        }

        /// <summary>
        /// In play mode Destroy is deferred to the end of the frame, so the object still exists
        /// until then. Outside play mode the object is destroyed immediately.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object o)
        {
            // Unity's null check also catches objects already destroyed.
            if (!o) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Makes a Unity cube primitive. Its unit size means the scale equals the full extents, and
        /// the world position is set after parenting.
        /// </summary>
        private static GameObject CreateBox(string name, Vector3 position, Vector3 size,
                                            Material material, bool collider, Transform parent)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.localScale = size;
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer && material) renderer.sharedMaterial = material;
            if (!collider) StripCollider(go);
            return go;
        }

        /// <summary>
        /// Removes the cube's collider; in play mode it goes at the end of the frame.
        /// </summary>
        private static void StripCollider(GameObject go)
        {
            Collider collider = go.GetComponent<Collider>();
            if (!collider) return;
            DestroyOwned(collider);
        }

        /// <summary>
        /// The old hierarchy is deactivated before its destruction (deferred in play mode) so it stops rendering
        /// and colliding in the same frame the new one is built.
        /// </summary>
        private void ClearGenerated()
        {
            // Meshes are destroyed before the hierarchy that uses them; a list instance that was
            // cleared is reused by the next build.
            DestroyRoadSurface();
            for (int i = 0; i < _ownedMeshes.Count; i++)
            {
                Mesh m = _ownedMeshes[i];
                DestroyOwned(m);
            }
            _ownedMeshes.Clear();
            Transform existing = transform.Find("Generated");
            // Only the first child named "Generated" is removed.
            if (!existing) return;
            existing.gameObject.SetActive(false);
            DestroyOwned(existing.gameObject);
        }

        private static float Next01(SourceRandom rng)
        {
            return rng.Next01();
        }

        /// <summary>
        /// Returns min without drawing when max ≤ min, so the stream does not advance in that case.
        /// </summary>
        private static float Range(SourceRandom rng, float min, float max)
        {
            if (max <= min) return min;
            return min + (max - min) * Next01(rng);
        }

        /// <summary>
        /// Small deterministic generator whose whole state is one 32-bit value, so the same seed
        /// always yields the same sequence.
        /// </summary>
        private sealed class SourceRandom
        {
            private uint _state;

            public SourceRandom(uint seed)
            {
                _state = seed;
            }

            public float Next01()
            {
                unchecked
                {
                    uint a = _state;
                    // Xor-shift and multiply steps, with wrap-around allowed by unchecked; the
                    // mixed value becomes the next state.
                    a = (a ^ (a >> 15)) * (1u | a);
                    a = (a + ((a ^ (a >> 7)) * (61u | a))) ^ a;
                    _state = a;
                    // Divided by 2³² as a double, so the value is below 1, but the cast to float
                    // can round the largest values up to exactly 1.0.
                    return (float)((a ^ (a >> 14)) / 4294967296.0);
                }
            }
        }
    }
}
