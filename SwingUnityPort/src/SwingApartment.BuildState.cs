using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>A lounge group in the lobby hall, centred at (x, z) in plan feet.</summary>
        private static void LobbyLounge(float x, float z, ref LobbyKit kit) => Lounge(x, z, ref kit);

        /// <summary>A planter at (x, z) in plan feet.</summary>
        private static void LobbyPlanter(float x, float z, ref LobbyKit kit) => Planter(x, z, ref kit);

        // The flat being dressed: its geometry root, floor height and world origin, set at the
        // start of DressApartment for the dressing helpers below.
        private static Transform _dressGeo;
        private static float _dressBase;
        private static Vector3 _dressSrc;

        /// <summary>The dressing RNG: one xorshift draw in [0, 1), advancing seed.</summary>
        private static float PlanR(ref uint seed)
        {
            var r = new LayoutRolls { seed = seed };
            float v = LRand(ref r);
            seed = r.seed;
            return v;
        }

        private static float PlanR(float lo, float hi, ref uint seed)
            => lo + (hi - lo) * PlanR(ref seed);

        /// <summary>True when no obstacle (centre and half extents) lies within marginFt of the spot.</summary>
        private static bool FreeClear(float x, float z, float marginFt, List<Vector4> obstacles)
        {
            var a = new LayoutRolls { obstacles = obstacles };
            return LHits(x, z, marginFt, ref a);
        }

        /// <summary>True when the spot lies within the walls' overall extent and inside no wall.</summary>
        private static bool PlanFloorSolid(float x, float z, List<Vector4> walls)
        {
            if (walls.Count == 0) return false;
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var w in walls)
            {
                x0 = Mathf.Min(x0, w.x - w.z * .5f); x1 = Mathf.Max(x1, w.x + w.z * .5f);
                z0 = Mathf.Min(z0, w.y - w.w * .5f); z1 = Mathf.Max(z1, w.y + w.w * .5f);
            }
            if (x < x0 || x > x1 || z < z0 || z > z1) return false;
            var a = new LayoutRolls { walls = walls };
            return !LInWall(x, z, ref a);
        }

        /// <summary>True when a wall lies within 1.5 ft of the spot on either axis.</summary>
        private static bool PlanAgainstWall(float x, float z, List<Vector4> walls)
        {
            var a = new LayoutRolls { walls = walls };
            float m = 1.5f * Ft;
            return LInWall(x + m, z, ref a) || LInWall(x - m, z, ref a)
                || LInWall(x, z + m, ref a) || LInWall(x, z - m, ref a);
        }

        /// <summary>
        /// True when the spot lines up with the closet along x or z, within 3 ft, so the lamp
        /// stands along the closet's wall rather than out in front of it (3 ft chosen).
        /// </summary>
        private static bool PlanTatami(float x, float z, float closetX, float closetZ)
            => Mathf.Abs(x - closetX) < 3f * Ft || Mathf.Abs(z - closetZ) < 3f * Ft;

        /// <summary>A cylinder piece under the flat being dressed (radius, height, centre).</summary>
        private static Transform SwingDeco(string n, Material m, float rad, float h, float x, float y, float z, bool solid)
        {
            var a = new LayoutRolls { geo = _dressGeo };
            return LPart(n, m, rad, h, x, y, z, solid, ref a);
        }

        /// <summary>An ellipsoid of foliage under the flat being dressed.</summary>
        private static Transform PlantBlob(string n, Material m, float rx, float ry, float x, float y, float z)
        {
            var a = new LayoutRolls { geo = _dressGeo };
            return LSphere(n, m, rx, ry, x, y, z, ref a);
        }

        /// <summary>A standing lamp at the spot, counted into lamps.</summary>
        private static void PlanFloorLampAt(float x, float z, List<Vector4> walls, Material pole, Material bowl,
            Material glow, SwingApartmentLights lights, ref uint seed, ref int lamps)
        {
            var a = new LayoutRolls
            {
                seed = seed, geo = _dressGeo, rootSrc = _dressSrc, homeBase = _dressBase, lights = lights,
                lampPole = pole, lampGlass = bowl, lampGlow = glow,
                walls = walls, taken = new List<Vector2>(1),
            };
            LLamp(x, z, ref a);
            lamps += a.lamps;
            seed = a.seed;
        }

        /// <summary>Queues one plan box for a flat's build and counts it.</summary>
        private static void AddFlatBox(List<object> into, RoomFlat fl, Dictionary<string, object> box)
        {
            // A new gathering (an empty list) starts the flat's items afresh.
            if (into.Count == 0) fl.data.items.Clear();
            into.Add(box);
            fl.data.items.Add(box);
            fl.boxes++;
        }

        /// <summary>What a room flat's build gathers: its own light records, furniture and boxes.</summary>
        internal sealed partial class RoomFlat
        {
            public Vector3 src;
            public SwingApartmentLights lights;
            /// <summary>How many boxes BuildFlatBoxes makes for the flat: the count it settled on.</summary>
            public int boxesToMake => generatedBoxCount;
            public int generatedBoxCount;
            public float storeyH;
            /// <summary>The local height the plan's y = 0 sits at when the flat is built.</summary>
            public float runtimeFloor;
            /// <summary>The flat's own boxes, as queued for its build.</summary>
            public readonly FlatData data = new FlatData();
            public readonly List<GameObject> madeBoxes = new List<GameObject>();
            public readonly List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> furnNow = new List<(Transform, float, float, float, float, float, float)>();
            public readonly List<(int i, Renderer r, float x, float z, float baseY)> fixtureRecs = new List<(int, Renderer, float, float, float)>();
            public readonly List<(int i, float x, float z, float y, bool horiz)> windowRecs = new List<(int, float, float, float, bool)>();
        }

        /// <summary>Clearance, in plan units, kept around a spot tested against obstacles.</summary>
        private struct Clearance
        {
            public float clear;
        }

        /// <summary>Materials for a flat's generated boxes and its doors.</summary>
        private struct FlatMats
        {
            public Material wallMat, furnMat, doorMat;
        }

        private static void PickFlatMats(ref FlatMats a)
        {
            a.doorMat = _doorLook == null ? Wood : PlanMat((int)F(_doorLook, "c", 0f), 0.66f, 0f, 1f);
            a.wallMat = PlanMat(0xD8D2C6, 0.8f, 0f, 1f);   // chosen: pale wall plaster
            a.furnMat = PlanMat(0x8A7A66, 0.7f, 0f, 1f);  // chosen: darker wood trim
        }

        /// <summary>State of the flat-building pass, sharing the plan's box state in build.</summary>
        private sealed partial class HomeBuild
        {
            internal TowerBuild build = new TowerBuild();
            internal Transform geo;
            internal Transform boxParent;
            internal RoomFlat boxFlat;
            internal List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> furn
                = new List<(Transform, float, float, float, float, float, float)>();
            internal List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> furnNow;
            internal float apronTop, story, homeBase, hisBaseY;
            internal int homeFloor = -1;
            internal Vector3 rootSrc;
            internal Dictionary<string, object> home;
            internal SwingApartmentLights lights;
            internal List<Vector4> homeObstacles = new List<Vector4>();
            internal List<Vector4> homeWalls = new List<Vector4>();
            internal List<object> storeyWalls = new List<object>();
            internal List<object> planDoorList = new List<object>();
            internal Dictionary<Dictionary<string, object>, Transform> shutLeaves = new Dictionary<Dictionary<string, object>, Transform>();
            internal Action<float, RoomFlat> wireStorey = (y, fl) => { };

            /// <summary>Emits one plan box into the current target (the home, or the flat being built).</summary>
            internal void AddBox(object box)
            {
                build.boxParent = boxParent;
                build.boxFlat = boxFlat;
                if (furnNow != null) build.furnNow = furnNow;
                build.EmitBox(box);
            }

            /// <summary>Turns the furniture queued for this flat into seats where they fit.</summary>
            internal void FlushFurniture(List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> queued)
                => build.FindSeats(queued);

            /// <summary>Copies the home's boxes lying within padFt of the flat being built into the list.</summary>
            internal void MergeBoxes(List<Vector4> from, List<Vector4> into, float padFt)
            {
                if (boxFlat == null) return;
                var a = new FlatPlacement { fl = boxFlat, obstacles = into };
                CopyNear(from, into, padFt, ref a);
            }

            /// <summary>
            /// Drops obstacles whose footprint covers a spot within 2 ft of a doorway (plan feet),
            /// so nothing merged in can stand in it (2 ft chosen).
            /// </summary>
            internal void ClearDoorway(float xFt, float zFt)
            {
                float x = xFt * Ft, z = zFt * Ft, m = 2f * Ft;
                homeObstacles.RemoveAll(o => Mathf.Abs(o.x - x) < o.z + m && Mathf.Abs(o.y - z) < o.w + m);
                if (boxFlat != null)
                    boxFlat.obstacles.RemoveAll(o => Mathf.Abs(o.x - x) < o.z + m && Mathf.Abs(o.y - z) < o.w + m);
            }

            /// <summary>Hangs an openable door from a plan door entry at (xFt, zFt).</summary>
            internal void HangDoor(Dictionary<string, object> look, float xFt, float zFt, bool horiz)
            {
                var a = new FlatMats();
                PickFlatMats(ref a);
                build.root = geo;
                build.apronTop = apronTop;
                build.AddFlatDoor(look, xFt, zFt, horiz, ref a);
            }
        }

        /// <summary>True when the box is a full-height shell wall on the outer edge of the bounds (plan feet).</summary>
        private static bool PlanOuter(Dictionary<string, object> b, ref float minX, ref float maxX, ref float minZ, ref float maxZ)
        {
            // The bounds are kept for IsWindowTrim, which the same pass calls right after.
            _outerArea = new ApartmentAreaData { minX = minX, maxX = maxX, minZ = minZ, maxZ = maxZ };
            return IsShellPlane(b, ref _outerArea);
        }

        /// <summary>The storey index holding the box, for a storey height in plan feet.</summary>
        private static int BoxFloor(Dictionary<string, object> b, ref float story)
        {
            var a = new ApartmentAreaData { story = story };
            return StoryOf(b, ref a);
        }

        private static ApartmentAreaData _outerArea;

        /// <summary>True when the box is low white window trim in the edge band of the bounds last given to PlanOuter.</summary>
        private static bool IsWindowTrim(Dictionary<string, object> b, ref float story)
        {
            _outerArea.story = story;
            return IsShellTile(b, ref _outerArea);
        }

        /// <summary>A plain white trim box at the given centre and size (plan feet).</summary>
        private static Dictionary<string, object> CutGlassSlab(float x, float y, float z, float w, float h, float d, ref float story)
        {
            var a = new ApartmentAreaData { story = story };
            return ShellTrim(x, y, z, w, h, d, ref a);
        }

        /// <summary>The label shown for a lift stop: L for the ground storey, PH for the top one (chosen), else the storey number.</summary>
        private static string StopLabel(int stop, int topFloor)
        {
            if (stop == 0) return "L";
            if (stop == topFloor) return "PH";
            return stop.ToString();
        }

        private static readonly Dictionary<string, Material> _glowMats = new Dictionary<string, Material>();
        private static readonly Dictionary<Font, Material> _textMats = new Dictionary<Font, Material>();

        /// <summary>A self-lit material of the colour, its emission scaled by strength.</summary>
        private static Material Glow(int rgb, float strength)
        {
            string key = rgb + "|" + strength;
            if (_glowMats.TryGetValue(key, out var m)) return m;
            var col = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
            m = new Material(PlanMat(rgb, 0.5f, 0f, 1f, true)) { name = "Glow" + rgb.ToString("x6") };
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", col * strength);
            return _glowMats[key] = m;
        }

        /// <summary>The material text of the font is drawn with, one per font.</summary>
        private static Material TextMat(Font font)
        {
            if (_textMats.TryGetValue(font, out var m)) return m;
            var sh = Shader.Find("GUI/Text Shader");
            m = sh != null ? new Material(sh) { name = "Text_" + font.name, mainTexture = font.material.mainTexture } : font.material;
            return _textMats[font] = m;
        }

        /// <summary>A centred line of text at (x, y, z) in plan units, turned yawDeg; null when it cannot be made.</summary>
        private static TextMesh LabelMesh(Transform parent, string text, float x, float y, float z, float yawDeg, Color colour)
        {
            // Label makes the text as the last child of parent, or nothing when it cannot.
            Label(parent, text, x, y, z, yawDeg);
            Transform last = parent.childCount > 0 ? parent.GetChild(parent.childCount - 1) : null;
            TextMesh tm = last != null && last.name == "Label" ? last.GetComponent<TextMesh>() : null;
            if (tm != null)
            {
                tm.alignment = TextAlignment.Center;
                tm.color = colour;
            }
            return tm;
        }

        /// <summary>A cylinder of radius r and length thick (plan units), its axis along x or z.</summary>
        private static Transform DecoCylinder(Transform p, string n, Material m, float r, float thick,
            float x, float y, float z, bool axisX)
        {
            var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(p, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            // The primitive's axis is y and its height 2, so it is turned onto x or z and its y
            // scale halved.
            go.transform.localRotation = axisX ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = new Vector3(r * 2f, thick * 0.5f, r * 2f) / U;
            return go.transform;
        }

        /// <summary>
        /// Merges the flat panes that stand in for glass on unwalked storeys into one mesh under
        /// geo, each pane a quad facing out along its normal, in the shell's glass.
        /// </summary>
        private static void BuildShellPaneMesh(Transform geo,
            List<(float x, float y, float z, float w, float h, bool alongX, float normal)> panes, float story)
        {
            var verts = new List<Vector3>(panes.Count * 4);
            var normals = new List<Vector3>(panes.Count * 4);
            var uvs = new List<Vector2>(panes.Count * 4);
            var tris = new List<int>(panes.Count * 6);
            foreach (var p in panes)
            {
                Vector3 n = p.alongX ? new Vector3(0f, 0f, p.normal) : new Vector3(p.normal, 0f, 0f);
                // Right as seen from outside, so the quad winds clockwise toward the viewer.
                Vector3 r = Vector3.Cross(n, Vector3.up);
                Vector3 c = new Vector3(p.x, p.y, p.z);
                Vector3 hr = r * (p.w * 0.5f), hu = Vector3.up * (p.h * 0.5f);
                int b = verts.Count;
                verts.Add((c - hr - hu) / U); verts.Add((c - hr + hu) / U);
                verts.Add((c + hr + hu) / U); verts.Add((c + hr - hu) / U);
                // One texture tile per storey height in both directions.
                float u0 = (Vector3.Dot(c, r) - p.w * 0.5f) / story, u1 = u0 + p.w / story;
                float v0 = (p.y - p.h * 0.5f) / story, v1 = v0 + p.h / story;
                uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u0, v1));
                uvs.Add(new Vector2(u1, v1)); uvs.Add(new Vector2(u1, v0));
                for (int k = 0; k < 4; k++) normals.Add(n);
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }
            var mesh = new Mesh { name = "ShellPanes", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var go = new GameObject("ShellPanes~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(geo, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = ShellGlass;
        }

        /// <summary>
        /// Counts the plan's stair surfaces (colour 12169120) per storey and logs the storeys
        /// below the top that have none, since those cannot be climbed out of.
        /// </summary>
        private static void AuditStairs(Transform geo, Dictionary<string, object> plan, float apronTop, float story, int floors)
        {
            var boxes = L(plan, "boxes");
            if (boxes == null || story <= 0f) return;
            var perStorey = new int[Mathf.Max(1, floors)];
            foreach (object entry in boxes)
            {
                if (!(entry is Dictionary<string, object> b) || (int)F(b, "c", 0f) != 12169120) continue;
                // Plan heights are in feet and story in units, so the bottom is scaled by Ft; the
                // 0.05 bias keeps a tread resting on a storey line in that storey.
                float bottom = (F(b, "y", 0f) - F(b, "h", 0f) * 0.5f) * Ft;
                int k = Mathf.FloorToInt(bottom / story + 0.05f);
                if (k >= 0 && k < perStorey.Length) perStorey[k]++;
            }
            var missing = new List<int>();
            for (int k = 0; k < perStorey.Length - 1; k++)
                if (perStorey[k] == 0) missing.Add(k);
            Debug.Log("[SWING] apartment stairs under " + (geo != null ? geo.name : "?") + ": "
                + string.Join("/", perStorey) + " stair surfaces per storey"
                + (missing.Count > 0 ? "; no flight up from storey " + string.Join(", ", missing) : ""));
        }

        /// <summary>Build state of one apartment plan: where boxes go and what they gathered.</summary>
        private sealed partial class TowerBuild
        {
            internal Transform root;
            internal Transform geo;
            internal Transform boxParent;
            internal Vector3 rootSrc;
            internal Dictionary<string, object> plan;
            internal Dictionary<string, object> home;
            internal List<object> boxes = new List<object>();
            internal List<object> storeyWalls = new List<object>();
            internal float apronTop;
            internal float story;
            internal float homeBase = float.NaN;
            internal int homeFloor = -1;
            internal float roofBaseY = float.PositiveInfinity;
            internal float shellHalfX;
            internal float shellHalfZ;
            internal float lobbyAxisX;
            internal bool roomTower;
            internal RoomFlat boxFlat;
            internal SwingApartmentLights lights;
            internal Color fixtureCol = new Color(1f, 0.92f, 0.78f);
            internal List<int> walkedFloors = new List<int>();
            internal HashSet<string> doorHeads = new HashSet<string>();
            internal readonly HashSet<int> hisFlatRooms = new HashSet<int>();
            internal List<(float x, float z, float halfX, float halfZ, float contactY)> stairSurfaces = new List<(float, float, float, float, float)>();
            internal List<(float x, float y, float z, float w, float h, bool alongX, float normal)> shellPanes = new List<(float, float, float, float, float, bool, float)>();
            internal List<(float x, float y, float z, float w, float h, bool alongX, float normal)> allPanes = new List<(float, float, float, float, float, bool, float)>();
            internal List<Vector4> homeObstacles = new List<Vector4>();
            internal List<Vector4> homeWalls = new List<Vector4>();
            internal List<Vector2> homeFurn = new List<Vector2>();
            internal List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> furnNow = new List<(Transform, float, float, float, float, float, float)>();
            internal List<(int i, Renderer r, float x, float z, float baseY)> fixtureRecs = new List<(int, Renderer, float, float, float)>();
            internal List<(int i, float x, float z, float y, bool horiz)> windowRecs = new List<(int, float, float, float, bool)>();
            internal int soffitTrimmed, lobbyCleared, shelled, breakables, props, screens, glassPanes;
            internal int fixtures, windows, solidN, decoN, seats, switches;
        }

        /// <summary>One storey rasterised into plan cells: walls, blocked cells, rooms and doorways.</summary>
        private struct StoreyGrid
        {
            public bool[,] wallAt;
            public bool[,] blocked;
            public int[,] room;
            public List<(int a, int b, float x, float z, bool horiz, float w, string kind)> edges;
            public HashSet<int> liftSide;
        }

        private sealed partial class LightWiring
        {
            internal TowerBuild build = new TowerBuild();
            internal int gw, gh;
            internal float bx0, bz0, bx1, bz1;
            internal float cellS = Ft;   // one plan foot per cell, as the plan build uses
            internal float wallT = 0.5f * Ft;
            internal float homeBaseY;
            internal List<object> planDoors;
            internal Material switchMat, rockerMat, switchEdge;

            /// <summary>
            /// Rooms reached from <paramref name="start"/> across the grid's doorways. With
            /// <paramref name="walk"/> every doorway but a fixed shut ("static") one is crossed;
            /// without it only open "opening" edges are, which keeps to one flat.
            /// </summary>
            internal HashSet<int> RoomsReached(int start, bool walk, ref StoreyGrid grid)
            {
                var seen = new HashSet<int> { start };
                var todo = new Stack<int>();
                todo.Push(start);
                while (todo.Count > 0)
                {
                    int r = todo.Pop();
                    foreach (var e in grid.edges)
                    {
                        if (walk ? e.kind == "static" : e.kind != "opening") continue;
                        int other = e.a == r ? e.b : e.b == r ? e.a : 0;
                        if (other != 0 && seen.Add(other)) todo.Push(other);
                    }
                }
                return seen;
            }
        }

        /// <summary>Working state of one plan-derived tower shell while its faces are batched.</summary>
        private struct FacadeBatch
        {
            public GameObject tower;
            public Vector3 size;
            public float ft, cellW, sh, sill, glazeH, y0, top, proud, bandT, pierT, mullT, glassT;
            public int storeys, pierCells, windowCells, course, balconyFace, doorFaceIndex, faceIndex;
            public uint rs;
            public bool fins, retail, doorsOnZ;
            public Vector3 dn, sideAx;
            public Material siding, trimMat, foundationMat, bandMat, awningMat, fasciaMat, glassMat;
            public Dictionary<Material, List<CombineInstance>> groups;
            public List<Vector3> sheetsC, sheetsS, blanksC, blanksS;
        }

        /// <summary>Outer bounds and storey height of one plan area, in plan feet.</summary>
        private struct ApartmentAreaData
        {
            public float minX, maxX, minZ, maxZ;
            public float story;
            public Dictionary<string, object> trimLook;
        }

        /// <summary>Furnishing pass state: the layout RNG and what placements must keep clear of.</summary>
        private struct LayoutRolls
        {
            public uint seed;
            public Transform geo;
            public Vector3 rootSrc;
            public float homeBase;
            public SwingApartmentLights lights;
            public Material lampPole, lampGlow, lampGlass;
            public List<Vector4> obstacles;
            public List<Vector4> walls;
            public List<Vector2> furn;
            public List<Vector2> taken;
            public int lamps;
        }

        /// <summary>Rooms of one storey and the doorways joining them.</summary>
        private struct RoomGraph
        {
            public List<(int, int, float, float, bool, float, string)> edges;
            public HashSet<int> liftSide;
        }

        /// <summary>One flat being furnished and the obstacles gathered around it.</summary>
        private struct FlatPlacement
        {
            public RoomFlat fl;
            public List<Vector4> obstacles;
        }

        /// <summary>Plinth boxes batched per material around a footprint (x0..x1, z0..z1).</summary>
        private struct PlinthBatch
        {
            public Dictionary<Material, List<CombineInstance>> groups;
            public Material plinth;
            public float apronTop;
            public float x0, x1, z0, z1, cx, cz, W, Dd;
            public float pp, ph;
            public float dx, dz;
        }

        /// <summary>A room flat's plan items: the boxes queued for its build.</summary>
        internal sealed class FlatData
        {
            public readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
        }

        /// <summary>Makes box i of the boxes generated for the flat's data.</summary>
        private static GameObject MakeGeneratedFlatBox(Transform parent, FlatData data, int i, Material wallMat, Material furnMat, float floor)
            => MakeFlatBox(parent, data, SwingPublicCityMaterials.GeneratedFlatBoxes(data)[i], wallMat, furnMat, 0f, floor);

        /// <summary>
        /// One plan box of a flat (plan feet), set with its plan y on the given floor: solid
        /// boxes and furniture collide, the rest is drawn only. A height above fh (the flat's
        /// storey height, when given) is cut to it so nothing pokes into the storey above.
        /// </summary>
        private static GameObject MakeFlatBox(Transform parent, FlatData data, Dictionary<string, object> item,
            Material wallMat, Material furnMat, float fh, float floor)
        {
            float w = F(item, "w", 0f) * Ft, h = F(item, "h", 0f) * Ft, d = F(item, "d", 0f) * Ft;
            if (fh > 0f) h = Mathf.Min(h, fh);
            float x = F(item, "x", 0f) * Ft, y = F(item, "y", 0f) * Ft + floor, z = F(item, "z", 0f) * Ft;
            bool furn = F(item, "f", 0f) > 0.5f, solid = F(item, "s", 0f) > 0.5f;
            Material m = furn ? furnMat : wallMat;
            Transform t = furn || solid ? Solid(parent, furn ? "Furn" : "B", m, w, h, d, x, y, z)
                                        : Deco(parent, "D", m, w, h, d, x, y, z);
            return t.gameObject;
        }

        /// <summary>
        /// The tower's outside dressing: a stone sill under every outward pane, a string
        /// course round the plan bounds at each storey line below the roof, and a cornice at
        /// the roof line.
        /// </summary>
        private static void BuildTowerDressing(Transform geo, Dictionary<string, object> plan, float apronTop, float story,
            int floors, float roofBaseY, List<(float x, float y, float z, float w, float h, bool alongX, float normal)> panes)
        {
            Transform dress = new GameObject("TowerDressing").transform;
            dress.SetParent(geo, false);
            Material stone = PlanMat(0xCFC6B4, 0.85f, 0f, 1f);   // chosen: pale limestone
            const float Proud = 0.6f, SillT = 0.35f;             // chosen
            foreach (var p in panes)
            {
                float y = p.y - p.h * 0.5f - SillT * 0.5f;
                if (p.alongX) Deco(dress, "Sill", stone, p.w + 0.6f, SillT, Proud, p.x, y, p.z + p.normal * Proud * 0.5f);
                else Deco(dress, "Sill", stone, Proud, SillT, p.w + 0.6f, p.x + p.normal * Proud * 0.5f, y, p.z);
            }
            Dictionary<string, object> b = D(plan, "bounds");
            if (b == null) return;
            float x0 = F(b, "minX", 0f) * Ft, x1 = F(b, "maxX", 0f) * Ft, z0 = F(b, "minZ", 0f) * Ft, z1 = F(b, "maxZ", 0f) * Ft;
            float cx = (x0 + x1) * 0.5f, cz = (z0 + z1) * 0.5f;
            void Band(float y, float h, float o)
            {
                float w = x1 - x0 + 2f * o, d = z1 - z0;
                Deco(dress, "Band", stone, w, h, o, cx, y, z0 - o * 0.5f);
                Deco(dress, "Band", stone, w, h, o, cx, y, z1 + o * 0.5f);
                Deco(dress, "Band", stone, o, h, d, x0 - o * 0.5f, y, cz);
                Deco(dress, "Band", stone, o, h, d, x1 + o * 0.5f, y, cz);
            }
            for (int f = 1; f < floors; f++)
            {
                float y = apronTop + f * story;
                if (y >= roofBaseY) break;
                Band(y, 0.5f, 0.4f);
            }
            Band(roofBaseY, 1.2f, 0.9f);
        }
    }
}
