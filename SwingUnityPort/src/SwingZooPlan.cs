using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Constructed payload of the zoo. Every u coordinate is measured along the
    /// sloped bank from that part's own waterline, so nothing here depends on the
    /// actual water level or shore shape. Points are (u, v) and resolve through
    /// SwingZooLand.W, which also reports what the land holds at that spot.
    /// </summary>
    public static partial class SwingZooPlan
    {
        // Main promenade: runs east off the plaza, dips under the skyway arch by
        // the aquarium pair, the big hubs form the left-hand wall, and it closes on
        // itself again east of the lake.
        public const float PlazaU0 = -40f, PlazaU1 = 46f, PlazaHalf = 24f;
        public const float ArchU = 46f, ArchHalf = 9f;     // skyway mounting beam
        public const float FenceU = 48f;                   // exit-walk fence, out of deck light
        public const float HubU1 = 98f, HubHalf = 12f;
        public const float LoopU0 = 98f, LoopU1 = 202f, LoopV0 = -87f, LoopV1 = 72f, LoopR = 26f;
        public const float LoopHalf = 3.5f;
        // Every spur and plank is one walkway width.
        public const float BranchHalf = 2.5f;
        public const float LakeRU = 34f, LakeRV = 48f;
        public const float IslandR = 14f;
        public const float RoadHalf = 4f;                  // tour truck clears a visitor pair
        public const float EastRoadU = 278f;               // east road
        public const float NorthRoadU0 = 92f;              // north gate, a straight run by the west edge
        public const float MoatU0 = 207f, MoatU1 = 213f;   // sunk gap between the two bear halves

        // Animal payload, coordinates in metres from the habitat origin.
        public const float AviaryR = 17f;
        public const float BearFloor = -3.5f;              // pool floors, on the 25 cm step grid
        public const float WolfFloor = -3f;
        public const float ElephantFloor = -3.5f;
        public const float BearGalleryY = -3.3f;
        public const float BearWindowV = -95.2f, BearWindowU0 = 206f, BearWindowU1 = 220f;
        public const float BearTunnelRampU0 = 223f, BearTunnelRampU1 = 237.5f;
        public const float BearPoolV = -100.6f;
        /// <summary>
        /// This sits 0.2 m above WolfFloor and follows it if the floor changes.
        /// </summary>
        public const float WolfHideY = WolfFloor + 0.2f;   // the floor slope just above the corral
        public const float WolfStairU1 = 131f;
        public const float WolfWindowU0 = 131.6f, WolfWindowU1 = 144.4f;
        public const float WolfRampU0 = 139f, WolfRampU1 = 153.5f;
        public const float WaterTowerTank = 19f;           // tank mass, 3 m above the ligusters
        public const float SkywayY = 4.9f, SkywayV = -102.6f, SkywayU0 = 160.6f, SkywayU1 = 186.2f;

        // Every shoreline landmark is located from the sea's own maths, so the buildings,
        // paths, banks and birds follow wherever the coast element is placed instead of
        // assuming the plaza sits at the map origin.
        public static float SouthRoadV { get { return -SwingCityBoxes.CellZ / 6.76f; } }
        public static float NorthRoadV { get { return SwingZooLand.NorthV - 10f; } }
        /// <summary>
        /// The wolf corral's back wall is set 4 m for the road and then 3 m further off NorthRoadV,
        /// so Wolves and WolfRamp move with the north edge.
        /// </summary>
        public static float WolfV1 { get { return NorthRoadV - 4f - 3f; } }   // back wall, 3 m off the path
        public static Rect Wolves { get { return Rect.MinMaxRect(100f, 80f, 172f, WolfV1); } }
        public static Rect WolfRamp { get { return Rect.MinMaxRect(134f, WolfV1 + 0.2f, 154f, WolfV1 + 2.8f); } }

        static int _pathsFor = -1;
        static List<Path> _paths;
        public static List<Path> Paths
        {
            get
            {
                // The cache is keyed on the shoreline version, so a moved coast rebuilds every
                // path; the list is shared, and callers that modify it change what later callers
                // see until the version changes.
                if (_paths != null && _pathsFor == SwingShoreline.Version) return _paths;
                _pathsFor = SwingShoreline.Version;
                _paths = new List<Path>(24);
                _paths.Add(new Path { pts = LoopLine(), half = LoopHalf, closed = true });
                void P(float half, params float[] uv)
                {
                    var p = new Vector2[uv.Length / 2];
                    for (int i = 0; i < p.Length; i++) p[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
                    _paths.Add(new Path { pts = p, half = half });
                }
                // hubs to the lake
                P(3f, LoopV1, HubHalf, LoopV1, 32f);
                // reptiles to terrace to atrium
                P(3f, LoopV1, -12f, LoopV1, -32f);
                // hubs ring
                P(BranchHalf, 98f, -12f, 106f, -12f);
                // reptiles north spur
                P(BranchHalf, 125f, LoopV0, 125f, -76f);
                // monkeys spur
                P(BranchHalf, 166f, LoopV1, 166f, 64f);
                // above the wolves
                P(BranchHalf, 121f, LoopV0, 121f, -136.5f);
                // bear tunnel
                P(BranchHalf, 179f, LoopV0, 179f, -136.5f);
                // aviary spur
                P(BranchHalf, 194.4f, 64.4f, 214f, 80f);
                P(BranchHalf, 92f, 40f, 98f, 46f);
                P(BranchHalf, 92f, PlazaU0, 98f, -46f);
                // ring road: south side, east side, north side
                { float v0 = SouthRoadV; _paths.Add(new Path { pts = new[] { new Vector2(Mathf.Min(SwingZooLand.CoastU(v0) - 2f, PlazaU0), v0), new Vector2(EastRoadU, v0), new Vector2(EastRoadU, NorthRoadV), new Vector2(NorthRoadU0, NorthRoadV) }, half = 4f, road = true }); }
                _paths.Add(new Path { pts = new[] { new Vector2(EastRoadU, 2f), new Vector2(274f, 2f) }, half = 3f, road = true });
                _paths.Add(new Path { pts = new[] { new Vector2(214f, NorthRoadV), new Vector2(214f, 115f) }, half = 2f, road = true });
                // parking spur, off the plaza axis so the 4 m truck line never crosses a visitor pair
                _paths.Add(new Path { pts = new[] { new Vector2(239.5f, SouthRoadV), new Vector2(239.5f, -134.7f) }, half = BranchHalf, road = true });
                // west drive from the shoreline down to the wolf gate
                _paths.Add(new Path { pts = new[] { new Vector2(156f, NorthRoadV), new Vector2(156f, WolfV1 + 1.5f) }, half = 2f, road = true });
                return _paths;
            }
        }

        /// Centre line of the closed promenade loop: four straight sides joined by
        /// rounded corners.
        static Vector2[] LoopLine()
        {
            var pts = new List<Vector2>(128);
            void Side(Vector2 a, Vector2 b)
            {
                // Each side is cut into steps of at most 3 m, with at least one step. The end
                // point is left out because the next arc or side starts there, so no point is
                // duplicated.
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 3f));
                for (int i = 0; i < n; i++) pts.Add(Vector2.Lerp(a, b, i / (float)n));
            }
            void Arc(Vector2 c, float a0)
            {
                // Ten samples cover a quarter turn with the end angle left out. The following side
                // supplies that point; after the last arc, the closed flag joins back to the first
                // point.
                for (int i = 0; i < 10; i++)
                {
                    float a = a0 + i / 10f * Mathf.PI * 0.5f;
                    pts.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * LoopR);
                }
            }
            // The sides and arcs must keep this order, since each piece starts where the one
            // before it ended. The order is north, then the corners going clockwise in (u, v),
            // ending with the west-to-north corner.
            Side(new Vector2(LoopU0 + LoopR, LoopV0), new Vector2(LoopU1 - LoopR, LoopV0));                   // north
            Arc(new Vector2(LoopU1 - LoopR, LoopV0 + LoopR), -Mathf.PI / 2f);
            Side(new Vector2(LoopU1, LoopV0 + LoopR), new Vector2(LoopU1, LoopV1 - LoopR));                   // east
            Arc(new Vector2(LoopU1 - LoopR, LoopV1 - LoopR), 0f);
            Side(new Vector2(LoopU1 - LoopR, LoopV1), new Vector2(LoopU0 + LoopR, LoopV1));                   // south
            Arc(new Vector2(LoopU0 + LoopR, LoopV1 - LoopR), Mathf.PI / 2f);
            Side(new Vector2(LoopU0, LoopV1 - LoopR), new Vector2(LoopU0, LoopV0 + LoopR));                   // west
            Arc(new Vector2(LoopU0 + LoopR, LoopV0 + LoopR), Mathf.PI);
            return pts.ToArray();
        }

        internal static void Stamp()
        {
            void R(Rect r, byte k)
            {
                // Only two opposite corners are mapped through W2. Both StampRect and the corner
                // order assume that mapping keeps u/v axis-aligned and does not flip the order of
                // the two corners.
                var a = W2(r.xMin, r.yMin); var b = W2(r.xMax, r.yMax);
                SwingZooLand.StampRect(a.x, a.y, b.x, b.y, k);
            }
            // The plaza stamp starts at u -100, well past PlazaU0, so it reaches whatever lies
            // seaward of the plaza start.
            R(Rect.MinMaxRect(-100f, -PlazaHalf, PlazaU1, PlazaHalf), 3);
            R(Rect.MinMaxRect(PlazaU1, -HubHalf, HubU1, HubHalf), 2);
            foreach (var p in Paths)
            {
                int n = p.pts.Length;
                // A closed path also stamps the segment from its last point back to the first,
                // using the index wrap (i + 1) % n.
                int segs = p.closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                    SwingZooLand.StampLine(W2(p.pts[i].x, p.pts[i].y), W2(p.pts[(i + 1) % n].x, p.pts[(i + 1) % n].y), p.half, 2);
            }
            // Every habitat footprint is sealed as soon as it exists, so nothing later
            // (the aviary, the fountain) can bleed paving or scenery into an arena.
            foreach (var r in new[] { TicketHall, Shop, Aquarium, Reptiles, Keepers, MonkeyHouse, Barn, Cafe, CatGallery, BearTerrace, WolfHide, Deck })
                R(r, 2);
            R(Rect.MinMaxRect(CatsO.x - 21f, CatsO.y - 18f, CatsO.x + 21f, CatsO.y + 17.3f), 2);
        }

        public static readonly Rect TicketHall = Rect.MinMaxRect(10f, -24f, 40f, -14f);
        public static readonly Rect Shop = Rect.MinMaxRect(10f, 14f, 40f, 24f);
        public static readonly Rect Aquarium = Rect.MinMaxRect(52f, 32f, 92f, 72f);
        public static readonly Rect Reptiles = Rect.MinMaxRect(52f, -72f, 92f, -32f);
        public static readonly Rect Keepers = Rect.MinMaxRect(58f, -131f, 96f, -112f);
        public static readonly Vector2 CatsO = new Vector2(150f, -116.5f);
        public static readonly Rect Bears = Rect.MinMaxRect(186f, -133f, 244f, -95f);
        /// Outer courts running the full width of each corral.
        public static readonly Rect BearTerrace = Rect.MinMaxRect(188f, -95f, 242f, -89f);
        public static readonly Rect ElephantYard = Rect.MinMaxRect(214f, -70f, 272f, 64f);
        public static readonly Rect Barn = Rect.MinMaxRect(252f, -16f, 274f, 20f);
        public static readonly Vector2 ElephantPool = new Vector2(226f, 8f);
        public static readonly Rect MonkeyHouse = Rect.MinMaxRect(150f, 46f, 182f, 64f);
        public static readonly Rect WolfHide = Rect.MinMaxRect(128f, 75f, 144f, 80f);
        public static readonly Vector2 Aviary = new Vector2(214f, 97f);
        public static readonly Vector2 Fountain = new Vector2(72f, 0f);
        public static readonly Vector2 Lake = new Vector2(148f, -12f);
        public static readonly Rect Deck = Rect.MinMaxRect(104f, -20f, 116f, -4f);
        public static readonly Rect Cafe = Rect.MinMaxRect(114f, -76f, 136f, -64f);
        /// Long axis along u about v -99, which keeps the sweep of the retaining walls.
        public static readonly Rect CatGallery = Rect.MinMaxRect(126f, -99f, 174f, -90.5f);
        public static readonly Rect BearGallery = Rect.MinMaxRect(199f, BearWindowV, 221f, BearWindowV + 4f);
        public static readonly Rect BearStair = Rect.MinMaxRect(199f, BearWindowV, 205f, BearWindowV + 4f);
        public static readonly Rect BearTunnel = Rect.MinMaxRect(BearTunnelRampU0 - 10f, -136.3f, BearTunnelRampU1 + 0.5f, -133.1f);
        public static readonly Vector2 BearPool = new Vector2(213f, BearPoolV);
        public static readonly Vector2 BearPoolR = new Vector2(6f, 2.8f);
        public static readonly Rect WolfBunker = Rect.MinMaxRect(125.5f, 76f, 145.5f, 80f);
        public static readonly Vector2 WaterTower = new Vector2(101f, -104f);
        public static readonly Vector2[] LightTowers =
        {
            new Vector2(126f, -135.2f), new Vector2(174f, -135.2f), new Vector2(125.8f, -95.5f), new Vector2(174.2f, -95.5f)
        };
        public static readonly Rect Corridor = Rect.MinMaxRect(182.2f, -136.4f, 185.8f, -100.2f);
        public static readonly Rect SkywayStair = Rect.MinMaxRect(182.2f, -99.6f, 185.8f, -91f);
        public static readonly Vector2 BridgeW = new Vector2(126.6f, -50f);
        public static readonly Vector2 BridgeE = new Vector2(169.4f, -50f);
        public static readonly Rect Thicket = Rect.MinMaxRect(212f, -93f, 272f, -73f);

        public static bool Ready { get { return SwingZooLand.Ready; } }
        public static Vector3 W(float u, float y, float v) { return SwingZooLand.W(u, y, v); }
        /// <summary>
        /// The ground height passed to W is discarded, leaving only the plan position x and z.
        /// </summary>
        static Vector2 W2(float u, float v) { var w = SwingZooLand.W(u, 0f, v); return new Vector2(w.x, w.z); }
        /// <summary>
        /// The gate height is the sidewalk top scaled by the same 6.76 divisor used for SouthRoadV.
        /// </summary>
        public static Vector3 Gate { get { return Ready ? W(32f, SwingCityBoxes.SidewalkTop / 6.76f, 0f) : Vector3.zero; } }

        public static bool CatFrame(out Vector3 o, out Vector3 n)
        {
            // The outputs are zeroed first so that a false return still leaves them defined.
            o = n = default(Vector3);
            if (!Ready) return false;
            o = W(CatsO.x, 0f, CatsO.y);
            n = Vector3.back;
            return true;
        }

        /// Route of the delivery truck from the cat house out past the coast.
        public static void TruckWay(List<Vector3> into)
        {
            into.Clear();
            if (!Ready) return;
            float v0 = SouthRoadV;
            // The truck drives 1.8 m off the road line, and its first point sits 0.5 m off it.
            float v = v0 + 1.8f;
            into.Add(W(CatsO.x - 3f, 0f, v0 + 0.5f));
            into.Add(W(CatsO.x - 14f, 0f, v));
            // Waypoints run every 20 m from CatsO.x - 30 (120, 100, 80, 60, 40) and stop before u
            // 38. Past that point, the coast-relative points take over.
            for (float u = CatsO.x - 30f; u > 38f; u -= 20f) into.Add(W(u, 0f, v));
            float coast = SwingZooLand.CoastU(v0);
            // The last inland point is capped at u 18, so a coast lying far inland cannot push it
            // beyond the plaza gate.
            into.Add(W(Mathf.Min(18f, coast + 6f), 0f, v));
            // The final three points lie on the sea side of the coast, so the truck leaves past
            // the shoreline.
            into.Add(W(coast - 4f, 0f, v));
            into.Add(W(coast - 25f, 0f, v));
            into.Add(W(coast - 45f, 0f, v));
        }

        /// Escape route from the cat house eastwards.
        public static void FleeWay(List<Vector3> into)
        {
            into.Clear();
            if (!Ready) return;
            float v0 = SouthRoadV;
            into.Add(W(CatsO.x + 24f, 0f, v0));
            into.Add(W(256f, 0f, v0 - 8f));
            into.Add(W(272f, 0f, v0 - 16f));
        }

        static Vector3 F(float u, float v) { return W(u, 0f, v); }
        static Vector2[] Box(Rect r)
        {
            return new[] { W2(r.xMin, r.yMin), W2(r.xMax, r.yMin), W2(r.xMax, r.yMax), W2(r.xMin, r.yMax) };
        }
        /// World bounds, so lapping is measured the same way the enclosure tests do.
        static Bounds B(Rect r, float y0, float y1)
        {
            var a = W(r.xMin, y0, r.yMin);
            var b = W(r.xMax, y1, r.yMax);
            // Bounds is built from the centre and b - a. If W reverses an axis, that size
            // component goes negative.
            return new Bounds((a + b) * 0.5f, b - a);
        }

        public const float LampHead = 4.1f;

        /// One column every 22 m along walkways, every 18 m along narrow ones and
        /// every 36 m along roads; spacing carries over from one segment to the next.
        static int _lampsFor = -1;
        static List<Vector3> _lamps;

        /// Every switchable lamp head in the zoo, plan-only.
        public static List<Vector3> Lamps
        {
            get
            {
                if (_lamps != null && _lampsFor == SwingShoreline.Version) return _lamps;
                _lampsFor = SwingShoreline.Version;
                _lamps = new List<Vector3>(160);
                foreach (var p in Paths)
                {
                    float spacing = p.road ? 36f : 22f;
                    float off = p.half + (p.road ? 1.2f : 0.9f);
                    // This applies only to walks under 3 m half-width. The 3 m hub spurs keep the
                    // 22 m spacing.
                    if (p.half < 3f && !p.road) spacing = 18f;
                    // Roads narrower than the loop walk get no lamps at all. This covers the 2 m
                    // and the BranchHalf road entries but not the 3 m spur, so the skip depends on
                    // LoopHalf staying above those widths.
                    if (p.road && p.half < LoopHalf) continue;   // north gate and west drive run in the dark
                    int n = p.pts.Length;
                    int segs = p.closed ? n : n - 1;
                    // The first lamp sits half a spacing in from the start, and whatever distance
                    // a segment leaves over carries into the next. With 22 m spacing on a 30 m
                    // segment, lamps fall at 11 m, then again at 3 m on the next segment.
                    float credit = spacing * 0.5f;
                    int side = 0;
                    for (int i = 0; i < segs; i++)
                    {
                        Vector2 a = p.pts[i];
                        Vector2 ab = p.pts[(i + 1) % n] - a;
                        float len = ab.magnitude;
                        if (len < 0.01f) continue;
                        Vector2 d = ab / len, nor = new Vector2(-d.y, d.x);
                        float t = credit;
                        for (; t < len; t += spacing)
                        {
                            Vector2 w = a + d * t;
                            // roads light both verges; walks alternate
                            float s = p.road ? 1f : (side++ % 2 == 0 ? 1f : -1f);
                            Vector2 c = w + nor * off * s;
                            if (Clear(c)) _lamps.Add(new Vector3(c.x, 0f, c.y));
                        }
                        // t stops at the first step past len, so t - len is the distance still
                        // owed on the next segment. On the 30 m example, t ends at 33, so the next
                        // lamp sits 3 m along the following segment.
                        credit = t - len;
                    }
                }
                // Two rows along the plaza, either side of the centre line.
                for (float v = 2f; v < 43f; v += 14f)
                {
                    _lamps.Add(new Vector3(v, 0f, 22.5f));
                    _lamps.Add(new Vector3(v, 0f, -22.5f));
                }
                // Drops lamps that land within 2 m inland of the coast, or seaward of it, on the
                // plaza end (u below 30). For example, with the coast at u 25, a lamp at u 26 goes
                // because 25 > 24, while one at u 28 stays.
                _lamps.RemoveAll(l => SwingZooLand.CoastU(l.z) > l.x - 2f && l.x < 30f);
                return _lamps;
            }
        }
        public static bool InLake(Vector2 f, float m)
        {
            // The lake is an ellipse with radii 34 by 48; m widens both radii. At m = 0 a point 34
            // m east of Lake is on the edge, so it is not inside.
            float dx = (f.x - Lake.x) / (LakeRU + m), dy = (f.y - Lake.y) / (LakeRV + m);
            return dx * dx + dy * dy < 1f;
        }

        public enum Kind { BigCats, Elephants, Monkeys, Bears, Wolves, Raptors, Reptiles, Aquarium }

        public struct Path
        {
            public Vector2[] pts;
            public float half;
            public bool closed;
            public bool road;
        }

        public struct Enclosure
        {
            public Kind kind;
            public string name;
            public Bounds habitat;      // allowed area, plan extent, run at floor height
            public Vector2[] edge;      // inner border, clockwise
            public float floor;
            public Vector3 keeperDoor;  // the outer wall door from the feeding alley
            public Vector3 house;       // night heaps and shade rock
            public Vector3[] views;     // prominent stance points only, no route
            public Vector3[] spawns;
            public Vector3 water;
            public float waterR;
        }

        public static void Visitors(System.Collections.Generic.List<UnityEngine.Vector3> feet, System.Collections.Generic.List<float> yaws)
        {
            feet.Clear(); yaws.Clear();
            if (!Ready) return;
            void P(float u, float v, float lookU, float lookV)
            {
                feet.Add(F(u, v));
                // The yaw is atan2 of the u offset over the v offset, in degrees, measured from +v
                // toward +u. For example, looking along +u gives 90, and looking along -v gives
                // 180 or -180.
                yaws.Add(Mathf.Atan2(lookU - u, lookV - v) * Mathf.Rad2Deg);
            }
            // cat gallery pair, under the stair
            P(124f, -103f, 132f, -103f); P(124.6f, -112f, 132f, -112f);
            P(176f, -106f, 168f, -106f); P(175.4f, -115f, 168f, -114f);
            // wolf gallery pair
            P(142f, -96f, 142f, -101f); P(156f, -95.4f, 157f, -101f);
            // by the elephants: north, mid, south of the yard edge
            P(204f, -30f, ElephantYard.xMin, -30f);
            P(204.4f, 8f, ElephantYard.xMin, 6f);
            P(203.8f, 36f, ElephantYard.xMin, 38f);
            // bear mound landing and watch gallery edge, both bunched under the mound
            P(198f, -91f, 200f, -100f); P(222f, -91.5f, 222f, -100f);
            // by the complex: aviary, aquarium and monkey approaches, clear of the doors
            P(121f, 77.4f, 121f, 84f);
            P(151f, 77.6f, 152f, 84f);
            P(214f, 77f, Aviary.x, 86f);
            // cafe court, clear of the lake and its island
            P(110f, -14f, 140f, -12f); P(112f, -8f, 140f, -10f);
            // plaza, along the centre line between fountain and arch, clear of the walkway
            P(70f, 6f, 72f, 0f); P(76f, -5f, 72f, 0f);
            // walk strips, some facing in, some out, all just inside their fences
            P(72f, 27f, 72f, 33f);
            P(70f, -27f, 72f, -33f);
            // promenade between plaza and lake, along the south of the loop half
            P(30f, -8f, 46f, 0f); P(24f, 9f, 46f, 2f);
            // aquarium entrance court and shop entrance, facing the main promenade
            P(20f, -12f, 25f, -16f);
        }
    }
}
