using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The free-run course: an alley up the east side of the block just south of the park, the
    /// scaffold climb on that block's north tower (SwingConstructionZone), a zip line over the
    /// street and a leg through the park past the brook. The city generator reserves the block,
    /// reshapes its towers and calls the builders in its own order; the course mission reads the
    /// route back. Positions are in world metres unless a name says source units.
    /// </summary>
    public static class SwingAlleyCourse
    {
        private const float U = 6.76f;
        private const int LaneGx = -1;
        private const int LaneGz = SwingCentralPark.GZ0 - 1;
        private const float AlleyW = 8f;          // the alley between the tower and the kerb
        private const float Roof = 21.6f;         // the scaffold tower's roof, one level over L5
        private const float TowerDepth = 50f;
        private const float SkyMin = 160f;        // the lane's south tower stands at least this tall
        private const float ParkLegLength = 60f;

        private static bool _planned;
        private static float _alleyX, _parkZ0, _parkTop;
        private static readonly List<Rect> _keepClear = new List<Rect>(4);
        private static readonly List<Vector3> _laneRoute = new List<Vector3>(8);
        private static readonly List<Vector3> _climbRoute = new List<Vector3>(24);
        private static readonly List<Vector3> _parkRoute = new List<Vector3>(8);
        private static readonly List<Transform> _roots = new List<Transform>(4);
        private static Rect _brook;
        private static float _brookTop;
        private static bool _hasBrook;

        /// <summary>True once the lane block has been laid this build.</summary>
        public static bool BlockBuilt { get; private set; }
        /// <summary>The alley's mouth on the south street, at ground height.</summary>
        public static Vector3 StartPoint { get; private set; }
        /// <summary>The start circle, a few metres inside the mouth.</summary>
        public static Vector3 MissionStart { get; private set; }
        public static Transform LaneRoot { get; private set; }

        public static void ResetForRebuild()
        {
            _planned = false;
            BlockBuilt = false;
            _hasBrook = false;
            LaneRoot = null;
            StartPoint = Vector3.zero;
            MissionStart = Vector3.zero;
            _keepClear.Clear();
            _laneRoute.Clear();
            _climbRoute.Clear();
            _parkRoute.Clear();
            _roots.Clear();
            SwingConstructionZone.BigWalls.Clear();
            // The course kit files its walk blockers under 5; a rebuild lays them again.
            SwingWalkBlockers.Clear(5);
        }

        public static bool IsCourseCell(int gx, int gz) => gx == LaneGx && gz == LaneGz;

        /// <summary>The lane is laid only once the park leg it leads to has been planned.</summary>
        public static bool IsLaneCell(int gx, int gz) => _planned && IsCourseCell(gx, gz);

        /// <summary>
        /// Plans the park leg from the park's extent (source units): the alley's line is carried
        /// into the park, and a strip along it is kept clear of the park's own dressing.
        /// </summary>
        public static void PlanParkLeg(float x0, float x1, float z0, float z1, float top,
            float cellXSource, float sidewalkXSource)
        {
            float alleySource = LaneGx * cellXSource + sidewalkXSource * 0.5f - (0.6f + AlleyW * 0.5f) * U;
            _alleyX = alleySource / U;
            _parkZ0 = z0 / U;
            _parkTop = top / U;
            float half = 9f * U;
            float len = Mathf.Min(ParkLegLength * U, z1 - z0);
            _keepClear.Add(Rect.MinMaxRect(Mathf.Max(x0, alleySource - half), z0,
                Mathf.Min(x1, alleySource + half), z0 + len));
            _planned = alleySource > x0 && alleySource < x1;
        }

        /// <summary>True where the park must leave room for the course (source units).</summary>
        public static bool ParkKeepClear(float x, float z)
        {
            for (int i = 0; i < _keepClear.Count; i++)
                if (_keepClear[i].Contains(new Vector2(x, z))) return true;
            return false;
        }

        /// <summary>The park leg: the zip line's landing, the brook and the closed footbridge.</summary>
        public static void BuildParkLeg(Transform parent)
        {
            if (!_planned) return;
            SwingCourseKit.EnsurePalette();
            Transform root = Root(parent, "AlleyCourse Park Leg");
            SwingCourseKit.Frame(new Vector3(_alleyX, _parkTop, _parkZ0), 0f);
            SwingCourseKit.Jerseys(root, 8f);
            Rect r = SwingCourseKit.Brook(root, 32f, 4f, -9f, 9f, 0.6f, 0.25f, null);
            Vector3 a = SwingCourseKit.W(r.xMin, 0f, r.yMin), b = SwingCourseKit.W(r.xMax, 0f, r.yMax);
            _brook = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z));
            _brookTop = _parkTop + 1.2f;
            _hasBrook = true;
            SwingCourseKit.BrokenFootbridge(root, 32f, 14f, 2.2f, 1.7f);
            SwingCourseKit.Tree(root, -6f, 46f, 1f);
            SwingCourseKit.Tree(root, 6.5f, 50f, 0.8f);
            SwingCourseKit.BenchPair(root, 54f);
            SwingCourseKit.Sign(root, "FREE RUN\nFINISH", new Vector3(3.4f, 1.6f, ParkLegLength - 4f), 0.6f);
            SwingCourseKit.Flush(root, "Course Park");
            _parkRoute.Add(SwingCourseKit.W(0f, 0f, 19f));
            _parkRoute.Add(SwingCourseKit.W(0f, 1.7f, 26f));
            _parkRoute.Add(SwingCourseKit.W(0f, 1.7f, 38f));
            _parkRoute.Add(SwingCourseKit.W(0f, 0f, 45f));
            _parkRoute.Add(SwingCourseKit.W(0f, 0f, ParkLegLength - 6f));
        }

        /// <summary>Opens the alley: the tower keeps to the block's west side.</summary>
        public static void ShapeCourseTower(int gx, float sidewalkX, ref float width, ref float cut)
        {
            width = Mathf.Min(width, sidewalkX - 1.6f - AlleyW);
            cut = -(sidewalkX * 0.5f - 0.6f - width * 0.5f);
        }

        /// <summary>The lane block's north slot becomes the scaffold tower, sized to its decks.</summary>
        public static bool ShapeConstructionTower(int gx, int gz, int slot, ref float heightWorld, ref float depthWorld)
        {
            if (!IsLaneCell(gx, gz) || slot != 1) return false;
            heightWorld = Roof;
            depthWorld = Mathf.Min(depthWorld, TowerDepth);
            return true;
        }

        /// <summary>The lane block's south slot is raised into the tall tower that marks the course.</summary>
        public static bool ShapeSkyTower(int gx, int gz, int slot, ref float heightWorld, ref float depthWorld)
        {
            if (!IsLaneCell(gx, gz) || slot != 0) return false;
            heightWorld = Mathf.Max(heightWorld, SkyMin);
            return true;
        }

        /// <summary>Builds the scaffold climb against the tower's alley face and the zip line to the park.</summary>
        public static void ConstructionTowerBuilt(GameObject tower, float sidewalkHeight)
        {
            Bounds b = Footprint(tower);
            SwingCourseKit.EnsurePalette();
            Transform root = Root(tower.transform.parent, "AlleyCourse Scaffold");
            Vector3 o = new Vector3(_planned ? _alleyX : b.max.x + 0.4f + AlleyW * 0.5f, sidewalkHeight, b.min.z);
            SwingCourseKit.Frame(o, 0f);
            float parkZ = (_planned ? _parkZ0 : b.max.z + 30f) - o.z;
            float parkY = (_planned ? _parkTop : sidewalkHeight) - o.y;
            _climbRoute.Clear();
            SwingConstructionZone.Build(root, b.max.x - o.x, 0f, b.max.z - o.z, b.min.x - o.x,
                b.max.y - o.y, parkZ, parkY, _climbRoute);
            SwingCourseKit.Flush(root, "Course Scaffold");
        }

        /// <summary>Hangs the course's banner on the tall tower's alley face.</summary>
        public static void SkyTowerBuilt(GameObject tower)
        {
            Bounds b = Footprint(tower);
            SwingCourseKit.EnsurePalette();
            Transform root = Root(tower.transform.parent, "AlleyCourse Sky Tower");
            SwingCourseKit.Frame(new Vector3(b.max.x, b.min.y, b.center.z), 0f);
            SwingCourseKit.Sign(root, "FREE RUN\nTHIS WAY", new Vector3(0.1f, 14f, 0f), 3f, 90f);
            SwingCourseKit.Flush(root, "Course Sky Tower");
        }

        /// <summary>Lays the alley in the lane block: floor, dressing and the run to the scaffold.</summary>
        public static void BuildLane(Transform parent, int gx, float csX, float csZ,
            float sidewalkX, float sidewalkZ, float sidewalkHeight)
        {
            float x = csX + sidewalkX * 0.5f - 0.6f - AlleyW * 0.5f;
            float z0 = csZ - sidewalkZ * 0.5f;
            SwingCourseKit.EnsurePalette();
            Transform root = Root(parent, "AlleyCourse Lane");
            LaneRoot = root;
            SwingCourseKit.Frame(new Vector3(x, sidewalkHeight, z0), 0f);
            SwingCourseKit.Cube(SwingCourseKit.AlleyFloor, new Vector3(0f, 0.01f, sidewalkZ * 0.5f),
                new Vector3(AlleyW, 0.02f, sidewalkZ));
            SwingCourseKit.Chain(root, 1.2f);
            SwingCourseKit.Dumpster(root, 2.4f, 9f, SwingCourseKit.DumpGreen);
            SwingCourseKit.Crates(root, 14f, 1.1f, 1.2f, 3, 5f);
            SwingCourseKit.Dumpster(root, -2.4f, 20f, SwingCourseKit.DumpBlue);
            SwingCourseKit.FireEscape(1, -AlleyW * 0.5f - 0.4f, 12f, 18f);
            SwingCourseKit.Sign(root, "FREE RUN COURSE", new Vector3(3.2f, 2.2f, 0.6f), 0.6f, 180f);
            SwingCourseKit.Flush(root, "Course Lane");
            StartPoint = SwingCourseKit.W(0f, 0f, 0f);
            MissionStart = SwingCourseKit.W(0f, 0f, 4f);
            _laneRoute.Clear();
            _laneRoute.Add(MissionStart);
            _laneRoute.Add(SwingCourseKit.W(0f, 0f, 16f));
            _laneRoute.Add(SwingCourseKit.W(0f, 0f, sidewalkZ * 0.5f + 2f));
            BlockBuilt = true;
            Debug.Log("[SWING] alley course · lane laid at (" + gx + "," + LaneGz + "), start " + MissionStart.ToString("0"));
        }

        /// <summary>The street the zip line crosses: a marked crossing and barriers at each kerb.</summary>
        public static void BuildStreetLeg(Transform parent)
        {
            if (!BlockBuilt || !_planned || _climbRoute.Count == 0) return;
            SwingCourseKit.EnsurePalette();
            Transform root = Root(parent, "AlleyCourse Street Leg");
            float y = SwingCityBoxes.StreetSurfaceHeightAt(_alleyX * U, (_parkZ0 - 8f) * U) / U;
            SwingCourseKit.Frame(new Vector3(_alleyX, y, _parkZ0), 0f);
            for (float z = -4f; z > -26f; z -= 2f)
                SwingCourseKit.Cube(SwingCourseKit.White, new Vector3(0f, 0.01f, z), new Vector3(6f, 0.02f, 0.9f));
            SwingCourseKit.Flush(root, "Course Street");
        }

        /// <summary>Publishes the course's solid pieces as city boxes.</summary>
        public static void RegisterBoxes()
        {
            int n = 0;
            for (int i = 0; i < _roots.Count; i++)
            {
                if (!_roots[i]) continue;
                foreach (BoxCollider c in _roots[i].GetComponentsInChildren<BoxCollider>())
                {
                    if (!c.enabled || c.isTrigger || c.bounds.size.y < 0.5f) continue;
                    SwingCityBoxes.AddFromBounds(c.bounds);
                    n++;
                }
            }
            if (n > 0) Debug.Log("[SWING] alley course · " + n + " solid pieces registered");
        }

        /// <summary>The whole route, mouth to finish; false until the lane and the climb exist.</summary>
        public static bool GetRoute(List<Vector3> into)
        {
            into.Clear();
            if (!BlockBuilt || _climbRoute.Count == 0) return false;
            into.AddRange(_laneRoute);
            into.AddRange(_climbRoute);
            into.AddRange(_parkRoute);
            return into.Count >= 2;
        }

        /// <summary>In the brook's water: inside its banks and below its knee-deep top.</summary>
        public static bool InBrook(Vector3 p)
        {
            return _hasBrook && p.y < _brookTop && _brook.Contains(new Vector2(p.x, p.z));
        }

        public static void PlacePlayerAtStart()
        {
            if (!BlockBuilt) { Debug.Log("[SWING] alley course · not built in this city"); return; }
            SwingPlayerMotor motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (!motor) return;
            if (!SwingFastTravel.ToSpot(motor, MissionStart, out string why))
                Debug.Log("[SWING] alley course · could not place the player: " + why);
        }

        private static Transform Root(Transform parent, string name)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            _roots.Add(t);
            return t;
        }

        private static Bounds Footprint(GameObject go)
        {
            Renderer r = go.GetComponent<Renderer>();
            if (r) return r.bounds;
            BoxCollider c = go.GetComponent<BoxCollider>();
            return c ? c.bounds : new Bounds(go.transform.position, go.transform.lossyScale);
        }
    }
}
