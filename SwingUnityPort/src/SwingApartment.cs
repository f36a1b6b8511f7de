/*
 * Builds an apartment tower into the scene and answers position queries about it. Locate fixes the
 * tower centre from the city cell size and sets a footprint-plus-apron bounding box; it uses the
 * plan footprint when PlanFootprint supplies one, otherwise the fixed Width and Depth. Begin
 * places a root on the street surface and builds from the plan through BuildFromPlan. If that
 * fails, it builds a hand-written shell, roof, lobby, lift and stair core and one furnished flat,
 * then sets SpawnSource and Ready. The box helpers take source units and divide them by U for
 * Unity transforms, and Wall and FloorSlab also register collision boxes with SwingCityBoxes.
 * IsInsideTower, IsGroundStorey and TowerMetres return false until Begin has set Ready.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A fully modelled apartment tower.</summary>
    public static partial class SwingApartment
    {
        /// <summary>
        /// Divisor from source units to Unity transform units; every position and scale set here,
        /// and every TowerMetres output, is divided by it.
        /// </summary>
        private const float U = 6.76f;

        private const float RigHeightU = 13.45f;

        public const string PlanResource = "swing_apartment_plan";
        public const float PlanYaw = 90f;
        /// <summary>
        /// In feet: Begin multiplies it by Ft and adds it on each side of the plan footprint for
        /// the apron slab.
        /// </summary>
        public const float PlanApronMargin = 6f;
        /// <summary>
        /// Height in source units at which the plan build starts; it is added to the plan roof top
        /// and used as the ground-storey floor level.
        /// </summary>
        private const float PlanApron = 1.2f;

        private const float ReferenceFt = 6f;

        private const float ArchComfort = 1.08f;

        // Model dimensions in feet.
        public const float Ft = 2.421f;
        /// <summary>
        /// Feet values; the block below multiplies each by Ft, for example WallH = 10 × 2.421 =
        /// 24.21 source units.
        /// </summary>
        private const float WallHFt = 10f, WallTFt = 0.5f;
        private const float DoorWFt = 3.5f, DoorHFt = 7.5f;
        private const float WinWFt = 4f, WinHFt = 4.25f, WinSillFt = 3f;
        private const float FloorTFt = 0.3f;
        private const float StairWFt = 3.5f;

        // Build sizes in source units.
        private const float WallH = WallHFt * Ft, WallT = WallTFt * Ft;
        private const float DoorW = DoorWFt * Ft, DoorH = DoorHFt * Ft;
        private const float WinW = WinWFt * Ft, WinH = WinHFt * Ft, WinSill = WinSillFt * Ft;
        private const float SlabT = FloorTFt * Ft;
        private const float StairW = StairWFt * Ft;

        /// <summary>
        /// Rise of each stair storey in BuildFlight, and the storey height TowerMetres reports when
        /// no storey size has been read from a plan.
        /// </summary>
        private const float FloorHeight = 24.936298f;

        private const int Storeys = 48;

        /// <summary>
        /// BuildCore builds stair flights for storeys 0 through this value inclusive, so 34
        /// flights.
        /// </summary>
        private const int ApartmentStorey = 33;

        private const float WidthFt = 132f, DepthFt = 96f;
        /// <summary>
        /// Hand-built footprint: 132 × 2.421 = 319.572 wide and 96 × 2.421 = 232.416 deep; the
        /// apron margin is 16 × 2.421 = 38.736.
        /// </summary>
        private const float Width = WidthFt * Ft;
        private const float Depth = DepthFt * Ft;
        private const float ApronMargin = 16f * Ft;

        public const bool SpawnInLobby = true;
        public const bool SpawnInHome = true;
        /// <summary>
        /// Set by Begin to a point above the roof, or to a plan-supplied lobby or home point when
        /// one is set.
        /// </summary>
        public static Vector3 SpawnSource { get; private set; }
        /// <summary>
        /// Set only at the end of a successful Begin; the tower queries return false until then.
        /// </summary>
        public static bool Ready { get; private set; }

        public const bool ShellUnwalkedStoreys = true;

        public const float StairSoffitFt = 1f;

        /// <summary>
        /// Local spawn offsets in tower space; Begin treats Vector3.zero as "not set".
        /// </summary>
        private static Vector3 _lobbySpawnLocal;
        private static Vector3 _homeSpawnLocal;

        private static Dictionary<string, object> _plan;
        private static bool _planTried = false;

        private const float BedWallOld = -36f;
        private const float BedWallShift = 6f;
        private const float BathDoorX = -54f;
        private const float BathDoorZ = 22f;

        private static Material _realGlass;
        private static Material _textMat;
        private static bool _textHooked;

        /// <summary>
        /// -1 when there is no plan; otherwise the plan's "homeFloor" value truncated to an int.
        /// </summary>
        public static int HomeStorey
        {
            get
            {
                if (!HasPlan) return -1;
                return (int)F(Plan, "homeFloor", -1f);
            }
        }

        public static float StoreyFt
        {
            // Without a plan this is 10.3; otherwise the plan's "storyFt" entry read through F
            // with 10.3 passed as its default.
            get { return HasPlan ? F(Plan, "storyFt", 10.3f) : 10.3f; }
        }

        private static bool _located;
        private static Vector3 _location;
        /// <summary>
        /// Reading this runs Locate once, so the centre is available before Begin has built
        /// anything.
        /// </summary>
        public static Vector3 LocationSource
        {
            get { if (!_located) Locate(); return _location; }
        }

        /// <summary>
        /// Footprint used by IsInsideTower and TowerMetres, excluding the apron.
        /// </summary>
        private static float _planWidth, _planDepth;

        /// <summary>
        /// Stays zero until a plan build succeeds; readers then use 1196.9424 as the roof height.
        /// </summary>
        private static float _planRoofTopSrc;
        /// <summary>
        /// Filled lazily on the first storey query and cached from then on.
        /// </summary>
        private static float _storeySrc;
        /// <summary>
        /// Street surface height under the tower centre, set by Begin; the tower's height tests are
        /// relative to it.
        /// </summary>
        private static float _rootY;
        private const float BelowFlatMinX = -56.5f, BelowFlatMaxX = 4.5f;
        private const float BelowFlatMinZ = 5.5f, BelowFlatMaxZ = 42.5f;
        private const bool BelowWalked = true;
        private static bool _flatsWanted;
        private static Func<RoomFlat, IEnumerable<int>> _flatSteps;
        private static SwingRoomFlats _flatRunner;
        private static IEnumerator<int> _flatBuilding;
        private static RoomFlat _flatBuildingFor;
        private static int _flatBuildFrames;
        private const double FlatFrameBudgetMs = 2.0;
        private static Dictionary<string, object> _fittingLook;
        private static Dictionary<string, object> _doorLook;
        private static float _flatFloorFt, _flatFloorSrc;
        
        private const float LiftRev = 0.05f * Ft;
        private const float LiftProud = LiftRev * 0.6f;
        private static Material _liftReveal, _liftSteel, _liftKick, _liftStone, _liftGlass;
        private static Material _liftKey, _liftAlarm, _liftLight;
        private static Texture2D _liftGrain, _liftSpeckle;

        /// <summary>
        /// Inclusive XZ box of footprint plus apron around _location, set by Locate.
        /// </summary>
        private static float _boundsMinX, _boundsMaxX, _boundsMinZ, _boundsMaxZ;

        public static bool IsApartmentWorld(float xSource, float zSource)
        {
            // Only XZ is tested, so a point at any height over the apron counts; Ready is not
            // required.
            if (!_located) Locate();
            return xSource >= _boundsMinX && xSource <= _boundsMaxX
                && zSource >= _boundsMinZ && zSource <= _boundsMaxZ;
        }

        public static bool IsInsideTower(float xSource, float ySource, float zSource)
        {
            // Unlike IsApartmentWorld, this needs a finished build and tests the bare footprint
            // without the apron.
            if (!_located || !Ready) return false;
            float hw = _planWidth * 0.5f, hd = _planDepth * 0.5f;
            if (xSource < _location.x - hw || xSource > _location.x + hw
             || zSource < _location.z - hd || zSource > _location.z + hd) return false;
            // There is no lower bound, so any point below the roof top minus one source unit over
            // the footprint counts as inside.
            float roof = _planRoofTopSrc > 0f ? _planRoofTopSrc : 1196.9424f;
            return ySource < _rootY + roof - 1f;
        }

        /// <summary>Whether a world-source height lies on the tower's ground storey</summary>
        public static bool IsGroundStorey(float ySource)
        {
            // If the storey height is not cached yet it is computed here. With storyFt 10.3 it is
            // 10.3 × 2.421 = 24.9363, and the test becomes y < rootY + 1.2 + 24.9363 − 1.2105 =
            // rootY + 24.9258, so the top wall thickness of the first storey is excluded.
            if (!_located || !Ready || !HasPlan) return false;
            if (_storeySrc <= 0f) _storeySrc = F(Plan, "storyFt", 10.3f) * Ft;
            return ySource < _rootY + PlanApron + _storeySrc - WallT;
        }

        public static bool TowerMetres(out Vector3 centre, out Vector2 half, out float roof, out float storey)
        {
            // The out values are zeroed first so callers get defined values even when the method
            // returns false.
            centre = Vector3.zero; half = Vector2.zero; roof = storey = 0f;
            if (!_located || !Ready) return false;
            // All outputs are converted from source units to Unity units by dividing by U; the
            // centre's height is the street level, not the middle of the tower.
            centre = new Vector3(_location.x, _rootY, _location.z) / U;
            half = new Vector2(_planWidth, _planDepth) * 0.5f / U;
            roof = (_planRoofTopSrc > 0f ? _planRoofTopSrc : 1196.9424f) / U;
            if (_storeySrc <= 0f && HasPlan) _storeySrc = F(Plan, "storyFt", 10.3f) * Ft;
            // Without a plan, or with a non-positive cached value, FloorHeight is reported.
            storey = (_storeySrc > 0f ? _storeySrc : FloorHeight) / U;
            return true;
        }

        private static void Locate()
        {
            // Set first, so a later call through any query never recomputes, even if PlanFootprint
            // changes afterwards.
            _located = true;
            // The centre sits two city cells along X and one along Z, at height zero; Begin later
            // samples the real ground height there.
            _location = new Vector3(SwingCityBoxes.CellX * 2f, 0f, SwingCityBoxes.CellZ * 1f);
            float pw = Width, pd = Depth, apron = ApronMargin;
            float fw, fd;
            // A plan footprint replaces the default size and narrows the apron to 6 ft (14.526).
            // Without a plan the half-width is 159.786 + 38.736 = 198.522.
            if (PlanFootprint(out fw, out fd)) { pw = fw; pd = fd; apron = 6f * Ft; }
            _planWidth = pw; _planDepth = pd;
            float halfW = pw * 0.5f + apron, halfD = pd * 0.5f + apron;
            _boundsMinX = _location.x - halfW; _boundsMaxX = _location.x + halfW;
            _boundsMinZ = _location.z - halfD; _boundsMaxZ = _location.z + halfD;
        }

        private static Material Facade
        {
            // Each material is created on its first access and cached in a static field, so every
            // object built uses the same instance.
            get { return _facade ?? (_facade = Std("AptSiding", 0xD6D0C5, 0.88f, 0.03f)); }
        }
        private static Material Plaster
        {
            get { return _plaster ?? (_plaster = Std("AptWalls", 0xF2EFE7, 0.94f, 0.01f)); }
        }
        private static Material FloorM
        {
            get { return _floorMat ?? (_floorMat = Std("AptFloors", 0xCABFAD, 0.86f, 0.03f)); }
        }
        private static Material Wood
        {
            get { return _woodMat ?? (_woodMat = Std("AptDoors", 0x9F6B43, 0.80f, 0.02f)); }
        }
        private static Material Ceiling
        {
            get { return _ceilMat ?? (_ceilMat = Std("AptCeilings", 0xF7F6F1, 0.96f, 0.01f)); }
        }
        private static Material Found
        {
            get { return _foundMat ?? (_foundMat = Std("AptFound", 0x8E8D86, 0.92f, 0.04f)); }
        }
        private static Material Roof
        {
            get { return _roofMat ?? (_roofMat = Std("AptRoof", 0x3D4348, 0.62f, 0.08f)); }
        }
        private static Material Trim
        {
            get { return _trimMat ?? (_trimMat = Std("AptExtTrim", 0xFFFFFF, 0.70f, 0.02f)); }
        }
        private static Material Metal
        {
            get { return _metalMat ?? (_metalMat = Std("AptTrim", 0xC6A15E, 0.30f, 0.70f)); }
        }
        
        public const float PlanShellShare = 0.35f;
        private static Material _shellGlass;

        private static Material Glass
        {
            // The metallic value passed for glass is PlanShellShare, 0.35.
            get { return _glassMat ?? (_glassMat = Std("AptGlass", 0x9FB8C8, 0.14f, PlanShellShare)); }
        }
        private static Material Fabric
        {
            get { return _fabricMat ?? (_fabricMat = Std("AptFabric", 0xB9B0A2, 0.96f, 0.01f)); }
        }
        
        private static Material _facade, _plaster, _floorMat, _woodMat, _glassMat;
        private static Material _metalMat, _fabricMat, _ceilMat, _foundMat, _roofMat, _trimMat;

        /// <summary>
        /// Creates a Standard-shader material from a packed 0xRRGGBB value, for example 0xFFFFFF
        /// gives white (1, 1, 1). Roughness becomes the shader's glossiness as 1 − rough, so 0.88
        /// gives 0.12.
        /// </summary>
        private static Material Std(string name, int rgb, float rough, float metal)
        {
            var m = new Material(Shader.Find("Standard")) { name = name };
            m.color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            m.SetFloat("_Glossiness", 1f - rough); m.SetFloat("_Metallic", metal);
            return m;
        }

        /// <summary>
        /// Textured box with a collider. The transform scale carries the w × h × d size, so the
        /// collider's unit size is scaled along with it.
        /// </summary>
        private static Transform Solid(Transform p, string n, Material m, float w, float h, float d,
                                       float x, float y, float z)
        {
            var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            go.transform.SetParent(p, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(w, h, d) / U;
            go.GetComponent<BoxCollider>().size = Vector3.one;
            return go.transform;
        }

        private static Transform Furn(Transform p, string n, Material m,
                                      float w, float h, float d, float x, float y, float z,
                                      SwingBreakable.Stuff stuff = SwingBreakable.Stuff.Wood,
                                      float toughness = 0f)
        {
            // The visual box comes from Deco with the name suffix appended, and the collider is
            // then added separately.
            Transform t = Deco(p, n + "~nomerge", m, w, h, d, x, y, z);
            t.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
            Vector3 size = new Vector3(w, h, d) / U;
            // A toughness of zero or less means it is derived from the Unity-unit size and
            // material kind through SwingBreakable.Toughness.
            SwingBreakable.Mark(t, m, stuff,
                                toughness > 0f ? toughness : SwingBreakable.Toughness(size, stuff));
            return t;
        }

        /// <summary>
        /// Visual-only box with no collider and no SwingCityBoxes entry.
        /// </summary>
        private static Transform Deco(Transform p, string n, Material m,
                                      float w, float h, float d, float x, float y, float z)
        {
            var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(p, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(w, h, d) / U;
            return go.transform;
        }

        /// <summary>
        /// topLocal is the upper surface, so the box centre goes half a slab below it. The same
        /// slab is registered as walkable floor in world source units, with top at root + topLocal
        /// and bottom at SlabT lower.
        /// </summary>
        private static void FloorSlab(Transform p, string n, Material m,
                                    float w, float d, float x, float topLocal, float z, Vector3 rootSrc)
        {
            Solid(p, n, m, w, SlabT, d, x, topLocal - SlabT * 0.5f, z);

            SwingCityBoxes.AddFloor(rootSrc.x + x, rootSrc.z + z, w, d,
                                    rootSrc.y + topLocal, rootSrc.y + topLocal - SlabT);
        }

        /// <summary>
        /// y is the wall's centre height; the registered box spans from y − h/2 to y + h/2 above
        /// the root.
        /// </summary>
        private static void Wall(Transform p, string n, Material m,
                         float w, float h, float d, float x, float y, float z, Vector3 rootSrc)
        {
            Solid(p, n, m, w, h, d, x, y, z);

            SwingCityBoxes.Add(rootSrc.x + x, rootSrc.z + z, w, d,
                               rootSrc.y + y + h * .5f, rootSrc.y + y - h * .5f);
        }

        private static void Door(Transform root, string name,
                                 float x, float y, float z, float closedYawDeg, float wallT)
        {
            // Leaf thickness is at least 0.24 ft (0.58104); with WallT 1.2105 it is 1.2105 × 0.52
            // = 0.62946, so the leaf is slightly thinner than the wall.
            float halfG = Mathf.Max(0.24f * Ft, wallT * 0.52f);
            Transform hinge = new GameObject(name + "~nomerge").transform;
            hinge.SetParent(root, false);
            // The pivot sits at the door's left edge. The leaf is offset by half its width so that
            // rotating the hinge swings it about that edge.
            hinge.localPosition = new Vector3(x - DoorW * 0.5f, y, z) / U;
            Solid(hinge, "Leaf", Wood, DoorW, DoorH, halfG, DoorW * 0.5f, DoorH * 0.5f, 0f);
            // Two raised panels, at 29% and 69% of the door height, on one face only.
            foreach (float py in new float[] { DoorH * 0.29f, DoorH * 0.69f })
                Deco(hinge, "Panel", Wood, DoorW * 0.62f, DoorH * 0.26f, 0.055f * Ft,
                     DoorW * 0.53f, py, halfG * 0.55f);
            // One knob on each face, mirrored through the leaf's centre plane.
            foreach (float s in new float[] { -1f, 1f })
                Deco(hinge, "Knob", Metal, 0.16f * Ft, 0.16f * Ft, 0.16f * Ft,
                     DoorW * 0.82f, DoorH * 0.51f, s * halfG * 0.62f);
            hinge.gameObject.AddComponent<SwingApartmentDoor>().Configure(closedYawDeg, 5.2f * Ft);
        }

        /// <summary>
        /// Must run before the tower queries return true. It locates the tower, seats the root on
        /// the street height at the centre, then tries the plan build before falling back to the
        /// hand-written layout.
        /// </summary>
        public static void Begin(Transform parent)
        {
            if (!_located) Locate();
            float gy = SwingCityBoxes.StreetSurfaceHeightAt(_location.x, _location.z);
            Vector3 b = new Vector3(_location.x, gy, _location.z);
            _rootY = gy;
            var root = new GameObject("ApartmentTower").transform;
            root.SetParent(parent, false);
            root.position = b / U;
            if (HasPlan)
            {
                // Thin skirt centred at half its thickness so its base rests on the street
                // surface.
                float skirtT = 0.42528f;
                Solid(root, "Apron", Found, _planWidth + PlanApronMargin * Ft * 2f, skirtT,
                      _planDepth + PlanApronMargin * Ft * 2f, 0f, skirtT * 0.5f, 0f);

                if (BuildFromPlan(root, b, PlanApron))
                {
                    // The plan roof height in feet is converted by Ft and lifted by the same
                    // PlanApron offset the plan build started at.
                    float roofTop = PlanApron + F(Plan, "roofTopFt", 1196.9424f) * Ft;
                    _planRoofTopSrc = roofTop;
                    SpawnSource = new Vector3(b.x, b.y + roofTop + 2f * Ft, b.z);
                    // Spawn priority: above the roof, then the lobby point, then the home point.
                    // Home wins when both are set because it is applied last.
                    if (_lobbySpawnLocal != Vector3.zero)
                    {
                        // Only the horizontal offset is passed through YawXZ; the stored local
                        // height is added unchanged.
                        Vector3 t = _lobbySpawnLocal; YawXZ(ref t.x, ref t.z);
                        SpawnSource = new Vector3(b.x + t.x, b.y + _lobbySpawnLocal.y,
                                                  b.z + t.z);
                    }
                    if (_homeSpawnLocal != Vector3.zero)
                    {
                        Vector3 t = _homeSpawnLocal; YawXZ(ref t.x, ref t.z);
                        SpawnSource = new Vector3(b.x + t.x, b.y + _homeSpawnLocal.y,
                                                  b.z + t.z);
                    }
                    Ready = true;
                    return;
                }
                // An empty plan build falls through to the hand-written tower below without
                // returning.
                Debug.LogWarning("[SWING] apartment plan present but empty — "
                                 + "building the hand-written tower instead.");
            }
            // Hand-built half extents: 159.786 across and 116.208 deep.
            float hw = WidthFt * Ft * 0.5f, hd = DepthFt * Ft * 0.5f;

            // Full height of the outer shell, lift shaft and stair walls, and the level of the
            // roof slab.
            const float total = 1196.9424f;

            // Floor level of the single furnished flat; the lift, its upper doors and the flat's
            // contents are placed from it.
            const float fy = 822.8978f;

            Solid(root, "Apron", Found, WidthFt * Ft + ApronMargin * 2f, 1.2f, DepthFt * Ft
                  + ApronMargin * 2f, 0, 0.6f, 0);

            Wall(root, "Back", Facade, Width, total, WallT, 0, total * 0.5f, -hd, b);

            Wall(root, "Right", Facade, WallT, total, Depth, hw, total * 0.5f, 0, b);

            // The front wall leaves a 2 × DoorW opening at the centre. Each side segment is
            // (319.572 − 16.947) / 2 = 151.3125 long and centred at 84.12975, so it runs from
            // DoorW out to the corner at hw.
            float segLen = (Width - DoorW * 2f) * 0.5f;
            float segMid = DoorW + segLen * 0.5f;
            Wall(root, "FrontL", Facade, segLen, total, WallT, -segMid, total * 0.5f, hd, b);
            Wall(root, "FrontR", Facade, segLen, total, WallT, segMid, total * 0.5f, hd, b);

            // The header closes the front wall from door height up to the full shell height above
            // the opening.
            Wall(root, "FrontHeader", Facade, DoorW * 2f, total - DoorH,
                 WallT, 0, DoorH + (total - DoorH) * 0.5f, hd, b);

            // The left wall has one window at the flat, with its sill at fy + WinSill = 830.1608.
            // The wall is split into a part below, a part above and two piers flanking a WinW-wide
            // gap centred at z = 0.
            float pierH = fy + WinSill;
            Wall(root, "LeftBelow", Facade, WallT, pierH, Depth, -hw, pierH * 0.5f, 0, b);
            Wall(root, "LeftAbove", Facade, WallT, total - (pierH + WinH),
                 Depth, -hw, pierH + WinH + (total - pierH - WinH) * 0.5f, 0, b);
            float segDepth = (Depth - WinW) * 0.5f;
            float segZ = WinW * 0.5f + segDepth * 0.5f;
            Wall(root, "LeftPierA", Facade, WallT, WinH, segDepth, -hw, pierH + WinH * 0.5f, -segZ, b);
            Wall(root, "LeftPierB", Facade, WallT, WinH, segDepth, -hw, pierH + WinH * 0.5f, segZ, b);

            BuildRoof(root, b, hw, hd, total);

            // The lobby slab top sits at 1.2, flush with the top of the 1.2-thick apron laid just
            // above.
            FloorSlab(root, "LobbySlab", FloorM, WidthFt * Ft - WallT * 2f, DepthFt * Ft - WallT * 2f, 0, PlanApron, 0, b);

            FloorSlab(root, "AptSlab", FloorM, WidthFt * Ft - WallT * 2f, DepthFt *
                      Ft - WallT * 2f, 0, fy, 0, b);
            Solid(root, "AptCeiling", Ceiling, WidthFt * Ft - WallT * 2f, SlabT, DepthFt
                  * Ft - WallT * 2f, 0, fy + WallH, 0);

            // Lobby, core and flat are built in that order. The core takes the flat's floor height
            // to set lift travel and upper doors, and the flat takes the window sill height for
            // its window trim.
            BuildLobby(root, b, hw, hd);

            BuildCore(root, b, hw, hd, total, fy);

            BuildApartment(root, b, hw, hd, fy, pierH);
            
            // The fallback spawn is 2 ft above the registered roof top at total + WallT.
            SpawnSource = new Vector3(b.x, b.y + total + WallT + 2f * Ft, b.z);
            Ready = true;
        }

        private static void BuildRoof(Transform root, Vector3 rootSrc, float hw, float hd, float total)
        {
            const float parapetT = WallT;
            const float ceilT = SlabT;
            const float snow = 1f * Ft;
            const float jetty = 1f * Ft;
            const float copingLip = 0.4f * Ft;

            const float railH = 2.5f * Ft;

            // The visible roof is 1 ft thick, centred on the shell top and overhanging by 1 ft on
            // every side.
            Solid(root, "Roof", Roof, WidthFt * Ft + snow * 2f, Ft, DepthFt * Ft
                  + snow * 2f, 0, total, 0);
            // The walkable roof is registered separately over the bare footprint, from total −
            // WallT to total + WallT.
            SwingCityBoxes.AddFloor(rootSrc.x, rootSrc.z, WidthFt * Ft, DepthFt * Ft,
                                    rootSrc.y + total + WallT,
                                    rootSrc.y + total - WallT);

            // Parapet centre height; the parapets stand 1 ft outside the shell faces and overlap
            // at the corners.
            float paraH = total + Ft + railH * 0.5f;
            float ox = hw + jetty, oz = hd + jetty;
            Wall(root, "ParapetBack", Roof, WidthFt * Ft + jetty * 2, railH,
                 parapetT, 0, paraH, -oz, rootSrc);
            Wall(root, "ParapetFront", Roof, WidthFt * Ft + jetty * 2, railH,
                 parapetT, 0, paraH, oz, rootSrc);
            Wall(root, "ParapetLeft", Roof, parapetT, railH, DepthFt
                 * Ft + jetty * 2, -ox, paraH, 0, rootSrc);
            Wall(root, "ParapetRight", Roof, parapetT, railH, DepthFt
                 * Ft + jetty * 2, ox, paraH, 0, rootSrc);
            // The coping is a slab laid over the parapet tops, reaching copingLip wider than the
            // outer parapet line overall.
            float copingY = paraH + railH * 0.5f + ceilT * 0.5f;
            Deco(root, "ParapetCoping", Trim, WidthFt * Ft + jetty * 2 + copingLip,
                 SlabT, DepthFt * Ft + jetty * 2 + copingLip, 0, copingY, 0);

            // A decorative band 1.5 ft below the shell top on all four faces, with no collider.
            float bandY = total - 1.5f * Ft;
            float bandH = 0.6f * Ft;
            float bandT = 0.65f * Ft;
            Deco(root, "TrimBack", Trim, WidthFt * Ft + 0.3f * Ft, bandH, bandT,
                 0, bandY, -hd);
            Deco(root, "TrimFront", Trim, WidthFt * Ft + 0.3f * Ft, bandH, bandT,
                 0, bandY, hd);
            Deco(root, "TrimLeft", Trim, bandT, bandH, DepthFt * Ft
                 + 0.3f * Ft, -hw, bandY, 0);
            Deco(root, "TrimRight", Trim, bandT, bandH, DepthFt
                 * Ft + 0.3f * Ft, hw, bandY, 0);

            // Rooftop fittings are placed from existing wall and window constants: the tank is
            // inset by WallH from the back-right corner, and the vent sits 8 ft in from the
            // front-left corner.
            Deco(root, "RoofTank", Metal, 5f * Ft, 6f * Ft, 5f * Ft,
                 hw - WallH, total + WinW, -hd + WallH);
            Deco(root, "RoofTankCap", Roof, 5.6f * Ft, 0.6f * Ft, 5.6f * Ft,
                 hw - WallH, total + 7.3f * Ft, -hd + WallH);
            Deco(root, "RoofVent", Metal, 1.2f * Ft, WinSill, 1.2f * Ft, -hw
                 + 8f * Ft, total + 2.5f * Ft, hd - 8f * Ft);
        }

        private static void BuildLobby(Transform root, Vector3 rootSrc, float hw, float hd)
        {

            // Lobby fittings use Solid, so they collide, but they are not registered with
            // SwingCityBoxes; only the two columns below are.
            Solid(root, "Desk", Wood, 6f * Ft, WinSill, 2f * Ft,
                  -24.21f, 3.6315f, hd - 8f * Ft);
            Solid(root, "DeskTop", Metal, 6.5f * Ft, 0.25f * Ft, 2.4f * Ft,
                  -24.21f, 7.5051f, hd - 8f * Ft);

            Solid(root, "Mailboxes", Metal, 5f * Ft,
                  WinSill, WallT, 33.894f, WinW, hd - 1.5f * Ft);
            Solid(root, "Noticeboard", Wood, WinSill, 2.2f * Ft, 0.2f * Ft, 48.42f,
                  10.8945f, hd - 1.5f * Ft);

            Solid(root, "LobbyRad", Metal, WallT, 2f * Ft, WinW, -hw + 1.5f * Ft, 3.8736f, WinW);

            Wall(root, "ColA", Plaster, 1.5f * Ft, WallH, 1.5f * Ft, -12f * Ft,
                 WallH * 0.5f, -4f * Ft, rootSrc);
            Wall(root, "ColB", Plaster, 1.5f * Ft, WallH, 1.5f * Ft, 12f * Ft,
                 WallH * 0.5f, -4f * Ft, rootSrc);

            Solid(root, "LobbyCeiling", Ceiling, WidthFt * Ft - WallT * 2f, SlabT,
                  DepthFt * Ft - WallT * 2f, 0, WallH, 0);

            // Two leaves centred at ±DoorW/2 fill the 2 × DoorW front opening, each hinged at its
            // own left edge.
            Door(root, "StreetDoorL", -DoorW * 0.5f, 0, hd, 0f, WallT);
            Door(root, "StreetDoorR", DoorW * 0.5f, 0, hd, 0f, WallT);
        }

        private static void BuildCore(Transform root, Vector3 rootSrc, float hw, float hd,
                                      float total, float aptY)
        {

            const float shaftW = 7f * Ft;
            const float shaftD = shaftW;
            // The shaft is pushed against the back wall, with its centre half a shaft plus one
            // wall thickness in from -hd.
            float cz = -hd + shaftW * 0.5f + WallT;
            float cx = -70.30584f;

            const float stairW = 4.5f * Ft;
            float stairX = 76.69727f;

            // The shaft gets back and side walls only, leaving the front face open for the doors
            // built below.
            Wall(root, "ShaftBack", Plaster, shaftW, total, WallT, cx, total * 0.5f,
                 cz - shaftD * 0.5f, rootSrc);
            Wall(root, "ShaftL", Plaster, WallT, total, shaftD, cx - shaftW * 0.5f, total
                 * 0.5f, cz, rootSrc);
            Wall(root, "ShaftR", Plaster, WallT, total, shaftD, cx + shaftW * 0.5f, total
                 * 0.5f, cz, rootSrc);

            float carW = shaftW - Ft, carD = shaftD - Ft;
            // The car is a thin slab one foot smaller than the shaft each way. It starts 0.6 ft
            // up, and the lift is set to run between that height and the same offset above the
            // flat floor.
            var car = Solid(root, "LiftCar~nomerge", Metal, carW, SlabT, carD, cx, 0.6f * Ft, cz).gameObject;
            var lift = car.AddComponent<SwingApartmentLift>();
            lift.Configure(rootSrc, new Vector2(cx, cz), carW, carD, 0.6f * Ft, aptY + 0.6f * Ft);

            // Door pairs are built only at the ground floor and the flat floor, the two stops the
            // lift is configured for.
            foreach (float fy in new float[] { 0f, aptY })
            {
                float doorFaceZ = cz + shaftD * 0.5f;
                var doorL = Deco(root, "LiftDoorL~nomerge", Metal, shaftW * 0.44f, DoorH, WallT * 0.3f,
                                 cx - shaftW * 0.25f, fy + DoorH * 0.5f, doorFaceZ);
                var doorR = Deco(root, "LiftDoorR~nomerge", Metal, shaftW * 0.44f, DoorH, WallT * 0.3f,
                                 cx + shaftW * 0.25f, fy + DoorH * 0.5f, doorFaceZ);

                // The controller sits on the left leaf and is handed the lift, its floor height
                // and both leaves.
                var leaf = doorL.gameObject.AddComponent<SwingApartmentLiftDoor>();
                leaf.Configure(lift, fy, doorL, doorR, shaftW * 0.44f);
                Deco(root, "LiftCall", Metal, 0.4f * Ft, 0.7f * Ft, 0.12f * Ft,
                     cx + shaftW * 0.5f - Ft, fy + 3.8f * Ft, doorFaceZ + 0.2f * Ft);
            }

            Wall(root, "StairBack", Plaster, stairW, total, WallT, stairX,
                 total * 0.5f, cz - shaftD * 0.5f, rootSrc);
            Wall(root, "StairSide", Plaster, WallT, total, shaftD * 2.4f,
                 stairX - StairW * 0.5f - WallT, total * 0.5f, cz + shaftD * 0.6f, rootSrc);

            // Flights start at each multiple of FloorHeight up to ApartmentStorey and sit against
            // the open front of the core.
            for (int i = 0; i <= ApartmentStorey; i++)
                BuildFlight(root, rootSrc, stairX, cz + shaftD * 0.5f, i * FloorHeight);
        }

        /// <summary>
        /// Builds one storey of stairs as two runs of 8 steps with a landing between. Each run
        /// climbs half of FloorHeight, dropY = 12.468149, so each step rises 1.5585186. Step names
        /// include the base height formatted without decimals, which keeps them distinct per
        /// storey.
        /// </summary>
        private static void BuildFlight(Transform root, Vector3 rootSrc, float x, float z0, float baseYLocal)
        {
            const int n = 8;
            const float dropY = FloorHeight * 0.5f;
            const float landingK = dropY / n;

            const float runZ = 0.9f * Ft, landingGap = 1.6f * Ft;

            for (int i = 0; i < n; i++)
            {
                float dy = landingK * (i + 1);
                // The first run advances along +z by 2.1789 per step, so step i tops out at base +
                // 1.5585 × (i + 1).
                float z = z0 + runZ * i;
                FloorSlab(root, string.Format("Step{0:0}A{1}", baseYLocal, i), Plaster,
                      StairW, runZ, x, baseYLocal + dy, z, rootSrc);
            }

            // The landing sits past the first run plus a gap, at z0 + 17.4312 + 3.8736 = z0 +
            // 21.3048, with its top exactly at base + dropY.
            float landingZ = z0 + runZ * n + landingGap;
            FloorSlab(root, string.Format("Land{0:0}", baseYLocal), Plaster, StairW, 3.2f * Ft, x,
                  baseYLocal + dropY, landingZ, rootSrc);

            for (int i = 0; i < n; i++)
            {
                float dy = dropY + landingK * (i + 1);
                // The second run walks back toward z0, stepping −2.1789 in z per step and
                // continuing the rise from the landing height to base + FloorHeight.
                float z = landingZ - landingGap - runZ * i;
                FloorSlab(root, string.Format("Step{0:0}B{1}", baseYLocal, i), Plaster, StairW, runZ, x,
                      baseYLocal + dy, z, rootSrc);
            }
        }

        private static void BuildApartment(Transform root, Vector3 rootSrc, float hw, float hd,
                                           float y, float winY)
        {
            const float jamb = 0.25f * Ft;
            const float hallSetback = 5f * Ft;

            // A hall wall crosses the floor 14 ft in from the back, with a DoorW gap at the
            // centre. Each side piece is (319.572 − 2.421 − 8.4735) / 2 = 154.33875 long.
            float hallZ = -hd + 9f * Ft + hallSetback;
            float hallW = (Width - WallT * 2f - DoorW) * 0.5f;
            float hallOff = hallW * 0.5f + DoorW * 0.5f;
            Wall(root, "HallWallA", Plaster, hallW, WallH, WallT, -hallOff,
                 y + WallH * 0.5f, hallZ, rootSrc);
            Wall(root, "HallWallB", Plaster, hallW, WallH, WallT, hallOff,
                 y + WallH * 0.5f, hallZ, rootSrc);
            Wall(root, "HallHeader", Plaster, DoorW, WallH - DoorH, WallT, 0f,
                 y + DoorH + (WallH - DoorH) * 0.5f, hallZ, rootSrc);
            // The flat door is set 0.2 ft in front of the hall wall on its centreline; the three
            // neighbour doors further right are placed the same way.
            Door(root, "FlatDoor", 0f, y, hallZ + 0.2f * Ft, 0f, WallT);

            // The party wall at -hw + 22 ft (-106.524) walls off the flat along the left side.
            // midX = (-159.786 − 106.524) / 2 = -133.155 is the centre of that strip, and the
            // furniture is laid out from it.
            float partyX = -hw + 22f * Ft;
            Wall(root, "PartyWall", Plaster, WallT, WallH, DepthFt * Ft
                 - WallT * 2f, partyX, y + WallH * 0.5f, 0, rootSrc);
            Door(root, "NeighbourDoorA", 14f * Ft, y, hallZ + 0.2f * Ft, 0f, WallT);
            Door(root, "NeighbourDoorB", 30f * Ft, y, hallZ + 0.2f * Ft, 0f, WallT);
            Door(root, "NeighbourDoorC", 46f * Ft, y, hallZ + 0.2f * Ft, 0f, WallT);

            float midX = (-hw + partyX) * 0.5f;
            float livingZ = hallZ + 12f * Ft;
            Deco(root, "Rug", Fabric, 7f * Ft, 0.05f * Ft, 5f * Ft,
                 midX, y + 0.1f * Ft, livingZ);

            // Furniture uses Furn, so each piece collides and can break; a toughness of 0f means
            // it is derived from the piece's size.
            Furn(root, "BedFrame", Wood, 4.5f * Ft, 0.7f * Ft, 6.2f * Ft,
                 partyX - 3.5f * Ft, y + 0.35f * Ft, livingZ + 8f * Ft);
            Furn(root, "Mattress", Plaster, 4.3f * Ft, 0.6f * Ft,
                 6f * Ft, partyX - 3.5f * Ft, y + Ft,
                 livingZ + 8f * Ft, SwingBreakable.Stuff.Soft, 0f);
            Furn(root, "Crate", Wood, 1.3f * Ft, 1.4f * Ft, 1.3f * Ft, partyX - 7f * Ft,
                 y + 0.7f * Ft, livingZ + WallH);
            Furn(root, "Lamp", Metal, WallT, Ft, WallT, partyX - 7f * Ft,
                 y + 1.9f * Ft, livingZ + WallH, SwingBreakable.Stuff.Metal, 1.2f);

            Furn(root, "FutonSeat", Fabric, 5f * Ft, 1.2f * Ft, 2.2f * Ft,
                 midX, y + 0.8f * Ft, livingZ, SwingBreakable.Stuff.Soft, 0f);
            Furn(root, "FutonBack", Fabric, 5f * Ft, 1.8f * Ft, WallT,
                 midX, y + 1.9f * Ft, livingZ + Ft, SwingBreakable.Stuff.Soft, 0f);
            Furn(root, "TvCrate", Wood, 2.2f * Ft, 1.4f * Ft, 1.2f * Ft,
                 midX, y + 0.7f * Ft, livingZ - 5f * Ft);
            var screen = Furn(root, "Tv", Metal, 2.4f * Ft, 1.5f * Ft,
                              0.2f * Ft, midX, y + 2.2f * Ft, livingZ - 5f * Ft,
                              SwingBreakable.Stuff.Screen, 1.3f).gameObject;
            // The TV mesh also gets a SwingScreen component on top of its breakable setup.
            screen.AddComponent<SwingScreen>();
            Furn(root, "CoffeeTable", Wood, 2.6f * Ft, 0.15f * Ft,
                 1.6f * Ft, midX, y + 1.2f * Ft, livingZ - 2.5f * Ft);
            Furn(root, "CoffeeLegA", Wood, 0.2f * Ft, 1.1f * Ft, 0.2f * Ft, midX - 1.1f
                 * Ft, y + 0.6f * Ft, livingZ - 2.5f * Ft);
            Furn(root, "CoffeeLegB", Wood, 0.2f * Ft, 1.1f * Ft, 0.2f * Ft, midX + 1.1f
                 * Ft, y + 0.6f * Ft, livingZ - 2.5f * Ft);

            float galley = hd - 4f * Ft;
            Furn(root, "Counter", Wood, 6f * Ft, WinSill, 2f * Ft,
                 midX, y + 1.5f * Ft, galley, SwingBreakable.Stuff.Wood, 0f);
            Furn(root, "CounterTop", Metal, 6.3f * Ft, 0.15f * Ft,
                 2.2f * Ft, midX, y + 3.1f * Ft, galley, SwingBreakable.Stuff.Metal, 4f);
            Furn(root, "Sink", Metal, 1.6f * Ft, SlabT,
                 1.4f * Ft, midX - 1.6f * Ft, y + 3.2f * Ft,
                 galley, SwingBreakable.Stuff.Metal, 3f);
            Furn(root, "Hob", Metal, 1.4f * Ft, 0.12f * Ft,
                 1.2f * Ft, midX + 1.6f * Ft, y + 3.25f * Ft,
                 galley, SwingBreakable.Stuff.Appliance, 6f);
            Furn(root, "MiniFridge", Metal, 1.8f * Ft, 2.8f * Ft,
                 1.8f * Ft, midX + 4.5f * Ft, y + 1.4f * Ft, galley, SwingBreakable.Stuff.Appliance, 7f);
            Furn(root, "WallCab", Wood, WinW, 2f * Ft, Ft, midX, y
                 + 6f * Ft, galley + 0.4f * Ft, SwingBreakable.Stuff.Wood, 0f);

            // The radiator sits against the inside of the left wall at the centre of the window's
            // z range.
            Furn(root, "Radiator", Metal, WallT, 2f * Ft,
                 WinW, -hw + 1.4f * Ft, y + 1.6f * Ft,
                 0f, SwingBreakable.Stuff.Metal, 5f);

            Deco(root, "Riser", Metal, WallT, WallH, WallT,
                 partyX - 1.2f * Ft, y + WallH * 0.5f, hd - 2f * Ft);
            Deco(root, "BulbFlex", Metal, 0.08f * Ft, 2.2f * Ft, 0.08f * Ft, midX, y + WallH
                 - 1.1f * Ft, livingZ);
            Deco(root, "Bulb", Plaster, WallT, 0.6f * Ft, WallT, midX, y + WallH
                 - 2.4f * Ft, livingZ);

            // Window trim is placed on the left wall at the sill height winY, framing the WinW
            // opening left by the pier walls.
            Deco(root, "WinHead", Metal, 0.7f * Ft, SlabT, WinW,
                 -hw, winY + WinH, 0f);
            Deco(root, "WinSillTrim", Wood, 1.2f * Ft, SlabT,
                 WinW * 1.15f, -hw + 0.4f * Ft, winY, 0f);
            Deco(root, "WinJambA", Metal, 0.7f * Ft, WinH, jamb,
                 -hw, winY + WinH * 0.5f, -WinW * 0.5f);
            Deco(root, "WinJambB", Metal, 0.7f * Ft, WinH, jamb,
                 -hw, winY + WinH * 0.5f, WinW * 0.5f);

            // The openable pane occupies the -z half of the opening and is configured with travel
            // limits of -Ft and Ft. The fixed pane fills the +z half.
            var pane = Solid(root, "WindowPane~nomerge", Glass, 0.2f * Ft, WinH - 0.3f * Ft,
                             1.8f * Ft, -hw, winY + WinH * 0.5f, -Ft).gameObject;
            pane.AddComponent<SwingApartmentWindow>().Configure(-Ft, Ft);
            Deco(root, "WinFixed", Glass, 0.2f * Ft, WinH - 0.3f * Ft, 1.8f * Ft,
                 -hw + jamb, winY + WinH * 0.5f, Ft);

            // Finally SwingFlatSolids.Sweep runs over the flat's storey band, converted to Unity
            // heights, with breakable enabled.
            SwingFlatSolids.Sweep(root, (rootSrc.y + y) / U,
                                  (rootSrc.y + y + WallH) / U, breakable: true);
        }
    }
}
