/*
 * Builds a tower scene under a root transform from a dictionary-shaped plan, then returns whether
 * any plan boxes existed. The steps run in a fixed order. First it derives the storey height, the
 * served stops and the door lookups. Then a TowerBuild object, which holds the shared lists and
 * counters, emits every box, and a LightWiring object wires switches for each distinct fixture
 * height. After that come the home spawn and closet spot, lift cars, doors and lift landings, and
 * the lobby. When room flats are wanted, the storey walls are gathered and a HomeBuild delegate is
 * stored in _flatSteps, which the method does not call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Builds the tower under <paramref name="root"/> from the plan's boxes, doors and lifts. Returns false when there is no plan or it holds no boxes.
        /// </summary>
        private static bool BuildFromPlan(Transform root, Vector3 rootSrc, float apronTop)
        {
            // Reads the shared Plan property once. A null plan or an empty box list returns false
            // before any static flat state is cleared or any child object is created.
            Dictionary<string, object> plan = Plan;
            if (plan == null)
            {
                return false;
            }
            List<object> boxes = L(plan, "boxes");
            if (boxes == null || boxes.Count == 0)
            {
                return false;
            }
            // Resets the flat state left by an earlier build. Without this, rooms, openings and
            // queued work from a previous plan would mix with this one.
            _flatSteps = null;
            _roomFlats.Clear();
            _flatOpenings.Clear();
            _flatQueue.Clear();
            _flatBuilding = null;
            _flatBuildingFor = null;
            // The room-flat path needs both the _flatsWanted flag and a "home" dictionary in the
            // plan.
            bool roomTower = _flatsWanted && D(plan, "home") != null;
            List<object> planDoorList = L(plan, "doors");
            if (roomTower)
            {
                // Copies the plan's door list, or starts an empty one, so that changes made to
                // this list do not touch the plan's own list.
                planDoorList = new List<object>(planDoorList ?? new List<object>());
            }
            // Storey height in scene units: plan feet, 10.3 by default, times Ft. Every vertical
            // placement below is apronTop plus a floor index times this value.
            float story = F(plan, "storyFt", 10.3f) * Ft;
            // A missing homeFloor gives -1. That value is never added to the walked floors, and it
            // matches no real floor index in the door and lift checks below.
            int homeFloor = (int)F(plan, "homeFloor", -1f);
            int floors = Mathf.Max(1, (int)F(plan, "floors", 1f));
            var walkedFloors = new List<int>();
            List<object> stopList = L(plan, "stops");
            if (stopList != null)
            {
                foreach (object stop in stopList)
                {
                    // Each entry of "stops" is read as a number and cast to an int floor index.
                    // Fractions are truncated.
                    walkedFloors.Add((int)F(stop));
                }
            }
            if (walkedFloors.Count == 0)
            {
                // With no stops listed, floor 0 becomes the only walked floor, so the lift stop
                // arrays below are never empty.
                walkedFloors.Add(0);
            }
            if (homeFloor >= 0 && !walkedFloors.Contains(homeFloor))
            {
                // The home floor is added only when it is not already present, so no stop is
                // duplicated. Sorting then puts it in place: stops [0, 5] with homeFloor 3 become
                // [0, 3, 5].
                walkedFloors.Add(homeFloor);
            }
            walkedFloors.Sort();
            var stops = new List<int>(floors);
            // stops starts as a copy of the sorted walked floors. Lift stop indices, stop labels
            // and SwingLiftButton indices all come from this order.
            stops.AddRange(walkedFloors);
            // Rotates the whole root by PlanYaw. Positions computed in plan space below are turned
            // by YawXZ only where they feed world-space systems such as bake emitters, fixtures
            // and lift stops.
            root.localRotation = Quaternion.Euler(0f, PlanYaw, 0f);

            var doorHeads = new HashSet<string>();
            if (planDoorList != null)
            {
                foreach (object entry in planDoorList)
                {
                    var door = entry as Dictionary<string, object>;
                    if (door != null)
                    {
                        // The key joins floor index, x and z, formatted to one decimal. A door on
                        // floor 2 at x 12.34, z -5 gives "2:12.3:-5.0", so positions that match to
                        // one decimal share a key.
                        doorHeads.Add(string.Format("{0}:{1:0.0}:{2:0.0}", (int)F(door, "fi", 0f), F(door, "x", 0f), F(door, "z", 0f)));
                    }
                }
            }

            // Box geometry is placed under this child. Doors, lift parts and lobby pieces go
            // directly under root.
            Transform geo = new GameObject("PlanGeometry").transform;
            geo.SetParent(root, false);
            int solidN = 0;
            int decoN = 0;
            SwingApartmentLights lights = root.gameObject.AddComponent<SwingApartmentLights>();
            int fixtures = 0;
            int windows = 0;
            int glassPanes = 0;
            Color fixtureCol = new Color(1f, 0.92f, 0.78f);
            SwingLightBake.ClearExtraEmitters();
            Dictionary<string, object> home = D(plan, "home");
            // homeBase is NaN when the plan has no home, so only the home branch below reads it.
            float homeBase = home != null ? F(home, "y", 0f) * Ft + apronTop : float.NaN;
            var homeObstacles = new List<Vector4>();
            var homeWalls = new List<Vector4>();
            var homeFurn = new List<Vector2>();
            _homeSpawnLocal = Vector3.zero;
            HasClosetSpot = false;
            var furn = new List<(Transform, float, float, float, float, float, float)>();

            float lobbyAxisX = 0f;
            int lobbyDoors = 0;
            // lobbyAxisX is the mean x, in scene units, of the openable doors on floor 0. Two such
            // doors at x 10 and 14 ft give 12 × Ft. With none, it stays 0.
            foreach (object entry in planDoorList ?? new List<object>())
            {
                var door = entry as Dictionary<string, object>;
                if (door != null && (S(door, "k") ?? "") == "openable" && (int)F(door, "fi", 0f) == 0)
                {
                    lobbyAxisX += F(door, "x", 0f) * Ft;
                    lobbyDoors++;
                }
            }
            if (lobbyDoors > 0)
            {
                lobbyAxisX /= lobbyDoors;
            }

            int lobbyCleared = 0;
            int shelled = 0;
            var shellPanes = new List<(float, float, float, float, float, bool, float)>();
            var allPanes = new List<(float, float, float, float, float, bool, float)>();
            Dictionary<string, object> bounds = D(plan, "bounds");
            // Half the plan's footprint along each axis. With no bounds, 1e9 is used, so any
            // extent check against it passes.
            float shellHalfX = bounds != null ? (F(bounds, "maxX", 0f) - F(bounds, "minX", 0f)) * 0.5f * Ft : 1e+09f;
            float shellHalfZ = bounds != null ? (F(bounds, "maxZ", 0f) - F(bounds, "minZ", 0f)) * 0.5f * Ft : 1e+09f;
            // roofFloor defaults to floors − 2. With 12 floors and no roofFloor key, roofBaseY is
            // apronTop + 10 × story.
            float roofBaseY = apronTop + F(plan, "roofFloor", floors - 2) * story;
            int seats = 0;
            int screens = 0;
            int props = 0;
            int switches = 0;
            int breakables = 0;
            var fixtureRecs = new List<(int, Renderer, float, float, float)>();
            var windowRecs = new List<(int, float, float, float, bool)>();
            var stairSurfaces = new List<(float, float, float, float, float)>();
            foreach (object entry in boxes)
            {
                var box = entry as Dictionary<string, object>;
                // Boxes whose "c" value equals this constant are recorded as stair surfaces before
                // any box is emitted, so every stair is known while EmitBox runs.
                if (box != null && (int)F(box, "c", 0f) == 12169120)
                {
                    // Each record holds the centre x and z, the half width, the half depth and the
                    // bottom y. The bottom is centre y minus half the height, in feet, then scaled
                    // and raised by apronTop.
                    stairSurfaces.Add((F(box, "x", 0f) * Ft, F(box, "z", 0f) * Ft, F(box, "w", 0f) * Ft * 0.5f, F(box, "d", 0f) * Ft * 0.5f,
                        (F(box, "y", 0f) - F(box, "h", 0f) * 0.5f) * Ft + apronTop));
                }
            }
            int soffitTrimmed = 0;
            Transform boxParent = geo;
            RoomFlat boxFlat = null;
            var furnNow = furn;
            // TowerBuild holds the shared lists and settings for the whole pass. Its own counters
            // are the ones printed in the logs below.
            var build = new TowerBuild { root = root, geo = geo, boxParent = boxParent, rootSrc = rootSrc, plan = plan, home = home, boxes = boxes, apronTop = apronTop, story = story, homeBase = homeBase, homeFloor = homeFloor, roofBaseY = roofBaseY, shellHalfX = shellHalfX, shellHalfZ = shellHalfZ, lobbyAxisX = lobbyAxisX, roomTower = roomTower, lights = lights, fixtureCol = fixtureCol, homeObstacles = homeObstacles, homeWalls = homeWalls, homeFurn = homeFurn, furnNow = furnNow, fixtureRecs = fixtureRecs, windowRecs = windowRecs, walkedFloors = walkedFloors, doorHeads = doorHeads, stairSurfaces = stairSurfaces, shellPanes = shellPanes, allPanes = allPanes };
            foreach (object box in boxes)
            {
                // Every box goes through EmitBox, in plan order. That pass fills shellPanes,
                // allPanes, fixtureRecs and the home obstacle, wall and furniture lists used
                // later.
                build.EmitBox(box);
            }
            if (shellPanes.Count > 0)
            {
                // The shell pane mesh is built only after all boxes are emitted, because the boxes
                // are what fill shellPanes.
                BuildShellPaneMesh(geo, shellPanes, story);
            }
            BuildTowerDressing(geo, plan, apronTop, story, floors, roofBaseY, allPanes);
            // Seats are found last in this pass, over the furniture list that emission filled.
            build.FindSeats(furn);

            Action<float, RoomFlat> wireStorey = null;
            float hisBaseY = apronTop + homeFloor * story;
            List<object> storeyWalls = null;
            {
                Dictionary<string, object> planBounds = D(plan, "bounds");
                float bx0 = planBounds != null ? F(planBounds, "minX", 0f) * Ft : -145.26f;
                float bx1 = planBounds != null ? F(planBounds, "maxX", 0f) * Ft : 145.26f;
                float bz0 = planBounds != null ? F(planBounds, "minZ", 0f) * Ft : -108.945f;
                float bz1 = planBounds != null ? F(planBounds, "maxZ", 0f) * Ft : 108.945f;
                float cellS = Ft;
                // The wiring grid covers the plan bounds in one-foot cells, plus one extra cell
                // per axis. Bounds from -30 to 30 ft give 60 cells, so gw is 61.
                int gw = Mathf.CeilToInt((bx1 - bx0) / cellS) + 1;
                int gh = Mathf.CeilToInt((bz1 - bz0) / cellS) + 1;
                var fixtureYs = new List<float>();
                // Collects the distinct fixture heights. A height within 1 unit of one already
                // listed counts as the same storey, so each storey is wired only once.
                foreach (var rec in fixtureRecs)
                {
                    bool seen = false;
                    foreach (float fy in fixtureYs)
                    {
                        if (Mathf.Abs(fy - rec.Item5) < 1f)
                        {
                            seen = true;
                            break;
                        }
                    }
                    if (!seen)
                    {
                        fixtureYs.Add(rec.Item5);
                    }
                }
                Material switchMat = PlanMat(14473165, 0.5f, 0f, 1f, false);
                Material rockerMat = PlanMat(16447732, 0.45f, 0f, 1f, false);
                Material switchEdge = PlanMat(9407104, 0.4f, 0f, 1f, false);
                float wallT = F(plan, "wallTFt", 0.5f) * Ft;
                F(plan, "doorWFt", 3.5f);
                List<object> planDoors = planDoorList;
                float homeBaseY = apronTop + homeFloor * story;
                var wiring = new LightWiring { build = build, gw = gw, gh = gh, bx0 = bx0, bz0 = bz0, bx1 = bx1, bz1 = bz1, cellS = cellS, wallT = wallT, homeBaseY = homeBaseY, planDoors = planDoors, switchMat = switchMat, rockerMat = rockerMat, switchEdge = switchEdge };
                foreach (float fy in fixtureYs)
                {
                    // Wires each storey with a null flat. The same WireStorey method is kept in
                    // wireStorey for HomeBuild to call later.
                    wiring.WireStorey(fy, null);
                }
                wireStorey = wiring.WireStorey;
            }
            Debug.Log(string.Format("[SWING] apartment furniture: {0} seats, {1} screens, {2} prop candidates, {3} light switches on the walked storeys; {4} pieces in his own flat that break; {5} plan pieces kept out of the lobby walkway; {6} interior boxes skipped on shell storeys.",
                build.seats, build.screens, build.props, build.switches, build.breakables, build.lobbyCleared, build.shelled));

            if (home != null)
            {
                float hx = F(home, "x", 0f) * Ft;
                float hz = F(home, "z", 0f) * Ft;
                // Looks for a clear spawn spot near the home centre. The centre is tested first.
                var clear = new Clearance { clear = 3.8736f };
                bool found = build.IsClearOfObstacles(hx, hz, ref clear);
                float sx = hx;
                float sz = hz;
                // If the centre is blocked, the search tries rings of growing radius, WallT apart,
                // up to 33.894 units, and takes the first clear point. Each ring has max(8,
                // round(radius / WallT) × 6) points: 8 on the first ring, 12 on the second, 18 on
                // the third.
                for (float radius = WallT; !found && radius <= 33.894f; radius += WallT)
                {
                    int steps = Mathf.Max(8, Mathf.RoundToInt(radius / WallT) * 6);
                    for (int step = 0; step < steps && !found; step++)
                    {
                        float angle = step * Mathf.PI * 2f / steps;
                        float px = hx + Mathf.Cos(angle) * radius;
                        float pz = hz + Mathf.Sin(angle) * radius;
                        if (build.IsClearOfObstacles(px, pz, ref clear))
                        {
                            found = true;
                            sx = px;
                            sz = pz;
                        }
                    }
                }
                if (found)
                {
                    // Spawns 4.842 units above the home storey base. If no point is clear,
                    // _homeSpawnLocal stays at the zero value it was reset to above.
                    _homeSpawnLocal = new Vector3(sx, homeBase + 4.842f, sz);
                }
                // A NaN x in _closetSpotFt means there is no closet spot, and HasClosetSpot stays
                // false from the reset.
                if (!float.IsNaN(_closetSpotFt.x))
                {
                    float cx = _closetSpotFt.x * Ft;
                    float cz = _closetSpotFt.y * Ft;
                    YawXZ(ref cx, ref cz);
                    // The closet spot is converted from feet to units, yawed, then offset by
                    // rootSrc at home storey height and divided by U to give a world position.
                    ClosetSpotWorld = new Vector3(rootSrc.x + cx, rootSrc.y + homeBase, rootSrc.z + cz) / U;
                    float rx = -1f;
                    float rz = 0f;
                    // The roomward direction is plan-space −X turned by the same yaw.
                    YawXZ(ref rx, ref rz);
                    Vector3 roomward = new Vector3(rx, 0f, rz);
                    ClosetRoomwardWorld = roomward.normalized;
                    HasClosetSpot = true;
                }
                Debug.Log(string.Format("[SwingApartmentPlan] home spawn {0} at ({1:0.0}, {2:0.0}) ft, {3} obstacles on the home storey",
                    found ? "found" : "NOT found", sx / Ft, sz / Ft, homeObstacles.Count));
                DressHome(geo, hx, hz, homeBase, homeObstacles, homeWalls, homeFurn, lights, rootSrc);
                float homeWorldY = (rootSrc.y + homeBase) / U;
                // The sweep and the assembly both cover the home storey's world height band, from
                // its base up one story. DressHome runs first, so the pieces it adds fall inside
                // that band.
                SwingFlatSolids.Sweep(geo, homeWorldY, homeWorldY + story / U, true);
                SwingFlatSolids.Assemble(geo, homeWorldY, homeWorldY + story / U);
            }

            var lifts = new Dictionary<string, SwingApartmentLift>();
            string[] stopLabels = new string[stops.Count];
            for (int si = 0; si < stops.Count; si++)
            {
                // Labels follow the stops order, and the top floor index (floors − 1) is passed
                // along with each stop.
                stopLabels[si] = StopLabel(stops[si], floors - 1);
            }
            var lobbyLiftSpans = new List<Vector2>();
            float lobbyLiftLine = 0f;
            float lobbyFacing = 1f;
            bool lobbyAlongX = true;
            List<object> planLifts = L(plan, "lifts");
            if (planLifts != null)
            {
                foreach (object entry in planLifts)
                {
                    var liftDef = entry as Dictionary<string, object>;
                    float lx = F(liftDef, "x", 0f) * Ft;
                    float lz = F(liftDef, "z", 0f) * Ft;
                    // The car's width and depth are each one foot less than the plan's shaft size.
                    float liftW = F(liftDef, "w", 0f) * Ft - Ft;
                    float liftD = F(liftDef, "d", 0f) * Ft - Ft;
                    float[] stopY = new float[stops.Count];
                    for (int si = 0; si < stops.Count; si++)
                    {
                        // The car's stop heights are the storey bases plus CarLip, one per entry
                        // in stops. The car starts at the first (lowest) stop.
                        stopY[si] = apronTop + stops[si] * story + CarLip;
                    }
                    Transform carRoot = new GameObject("LiftCar~nomerge").transform;
                    carRoot.SetParent(root, false);
                    // Local positions here are computed in scaled units and divided by U.
                    carRoot.localPosition = new Vector3(lx, stopY[0], lz) / U;
                    float carH = 20.820599f;
                    SwingApartmentLift lift = carRoot.gameObject.AddComponent<SwingApartmentLift>();
                    Transform carLight = BuildLiftCar(carRoot, lift, S(liftDef, "side") ?? "s", liftW, liftD, carH,
                        F(plan, "doorHFt", DoorHFt) * Ft, 2f * F(plan, "cellFt", 4f) * Ft, stops, floors, stopLabels, fixtureCol);
                    lights.AddMovingFixture(carLight);
                    float ex = lx;
                    float ez = lz;
                    YawXZ(ref ex, ref ez);
                    // The bake emitter sits under the car ceiling (carH − WallT) at the first
                    // stop, at the yawed car centre.
                    SwingLightBake.AddEmitter(new Vector3(rootSrc.x + ex, rootSrc.y + stopY[0] + carH - WallT, rootSrc.z + ez), fixtureCol, 450f, 90f, 1.75f);
                    float wx = lx;
                    float wz = lz;
                    YawXZ(ref wx, ref wz);
                    // Past a 45° yaw the width and depth swap, so the footprint handed to
                    // ConfigureStops follows the rotated axes.
                    lift.ConfigureStops(rootSrc, new Vector2(wx, wz), Mathf.Abs(PlanYaw) > 45f ? liftD : liftW, Mathf.Abs(PlanYaw) > 45f ? liftW : liftD, stopY);
                    // Lifts are keyed by plan id. A repeated id replaces the earlier car in the
                    // map.
                    lifts[S(liftDef, "id")] = lift;
                }
            }

            List<object> doors = planDoorList;
            var shutLeaves = new Dictionary<Dictionary<string, object>, Transform>();
            var liftDoorGroups = new Dictionary<string, List<Dictionary<string, object>>>();
            int hinged = 0;
            int shut = 0;
            if (doors != null)
            {
                foreach (object entry in doors)
                {
                    var door = entry as Dictionary<string, object>;
                    string kind = S(door, "k") ?? "static";
                    // A static door that HerDoor picks out for the home floor is built as openable
                    // instead.
                    if (kind == "static" && HerDoor(doors, door, homeFloor))
                    {
                        kind = "openable";
                    }
                    bool alongX = F(door, "h", 0f) > 0.5f;
                    float x = F(door, "x", 0f) * Ft;
                    float y = F(door, "y", 0f) * Ft + apronTop;
                    float z = F(door, "z", 0f) * Ft;
                    // Non-lift doors are skipped when they lie outside the walked band and below
                    // the roof. Doors at or above roofBaseY are always kept.
                    if (!build.InWalkedBand(y) && y < roofBaseY && kind != "lift")
                    {
                        continue;
                    }
                    float w = F(door, "w", 3.5f) * Ft;
                    float hgt = F(door, "hgt", DoorHFt) * Ft;
                    float t = F(door, "t", 0.5f) * Ft;
                    Material mat = PlanMat((int)F(door, "c", 0f), 0.66f, 0f, 1f, false);
                    if (kind == "lift")
                    {
                        // Lift doors are only grouped here, by floor index and shaft. They are
                        // built per landing in the loop after this one.
                        string key = ((int)F(door, "fi", 0f)).ToString() + "@" + S(door, "shaft");
                        List<Dictionary<string, object>> group;
                        if (!liftDoorGroups.TryGetValue(key, out group))
                        {
                            liftDoorGroups[key] = group = new List<Dictionary<string, object>>();
                        }
                        group.Add(door);
                    }
                    else if (kind == "openable" || kind == "stair")
                    {
                        bool paired = false;
                        foreach (object otherEntry in doors)
                        {
                            var other = otherEntry as Dictionary<string, object>;
                            if (other == door)
                            {
                                continue;
                            }
                            if ((S(other, "k") ?? "") != "openable" || (int)F(other, "fi", 0f) != (int)F(door, "fi", 0f))
                            {
                                continue;
                            }
                            float ox = F(other, "x", 0f) * Ft;
                            float oz = F(other, "z", 0f) * Ft;
                            // Another openable door on the same floor counts as a pair when it
                            // lies on the same wall line (within 0.5 units across) and before this
                            // door along it, at a gap below PlanApron × cellFt feet.
                            bool inLine = alongX ? Mathf.Abs(oz - z) < 0.5f : Mathf.Abs(ox - x) < 0.5f;
                            float gap = alongX ? x - ox : z - oz;
                            if (inLine && Mathf.Abs(gap) < PlanApron * F(plan, "cellFt", 4f) * Ft && gap > 0f)
                            {
                                paired = true;
                            }
                        }
                        HingedDoor(root, kind == "stair" ? "StairDoor" : "FlatDoor", x, y, z, alongX, w, hgt, t, mat, build.InWalkedBand(y), paired);
                        hinged++;
                    }
                    else
                    {
                        // A door that does not open becomes a solid slab at 0.64 of its plan
                        // thickness.
                        Transform leaf = Solid(geo, "Door", mat, alongX ? w : t * 0.64f, hgt, alongX ? t * 0.64f : w, x, y + hgt * 0.5f, z);
                        if (roomTower && (int)F(door, "fi", 0f) == homeFloor)
                        {
                            // On the home floor of a room tower, shut leaves are kept by door
                            // entry so HomeBuild receives them.
                            shutLeaves[door] = leaf;
                        }
                        shut++;
                    }
                }
            }

            int liveLiftDoors = 0;
            int shutLiftDoors = 0;
            foreach (KeyValuePair<string, List<Dictionary<string, object>>> pair in liftDoorGroups)
            {
                List<Dictionary<string, object>> group = pair.Value;
                if (group.Count == 0)
                {
                    continue;
                }
                Dictionary<string, object> first = group[0];
                bool alongX = F(first, "h", 0f) > 0.5f;
                float y = F(first, "y", 0f) * Ft + apronTop;
                float hgt = F(first, "hgt", DoorHFt) * Ft;
                float t = F(first, "t", 0.5f) * Ft;
                int fi = (int)F(first, "fi", 0f);
                float cx = 0f;
                float cz = 0f;
                foreach (Dictionary<string, object> door in group)
                {
                    // The opening centre is the mean of the grouped doors' positions. Orientation,
                    // height, thickness and floor come from the first door only.
                    cx += F(door, "x", 0f);
                    cz += F(door, "z", 0f);
                }
                cx = cx / group.Count * Ft;
                cz = cz / group.Count * Ft;
                // The opening spans one cell per grouped door. Two doors with cellFt 4 give an 8
                // ft opening, built as two 4 ft leaves centred at cx ∓ 2 ft.
                float openW = group.Count * F(plan, "cellFt", 4f) * Ft;
                float leafW = openW * 0.5f;
                Material doorMat = PlanMat((int)F(first, "c", 0f), 0.28f, 0.85f, 1f, false);
                bool served = stops.Contains(fi);
                // Served landings get the same "~nomerge" name suffix as the car root.
                string tag = served ? "~nomerge" : "";
                Transform left;
                Transform right;
                if (alongX)
                {
                    left = Deco(root, "LiftDoorL" + tag, doorMat, leafW, hgt, 0.36315f, cx - leafW * 0.5f, y + hgt * 0.5f, cz);
                    right = Deco(root, "LiftDoorR" + tag, doorMat, leafW, hgt, 0.36315f, cx + leafW * 0.5f, y + hgt * 0.5f, cz);
                }
                else
                {
                    left = Deco(root, "LiftDoorL" + tag, doorMat, 0.36315f, hgt, leafW, cx, y + hgt * 0.5f, cz - leafW * 0.5f);
                    right = Deco(root, "LiftDoorR" + tag, doorMat, 0.36315f, hgt, leafW, cx, y + hgt * 0.5f, cz + leafW * 0.5f);
                }
                left.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                right.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                string shaft = S(first, "shaft") ?? "";
                string side = "s";
                if (planLifts != null)
                {
                    foreach (object entry in planLifts)
                    {
                        var liftDef = entry as Dictionary<string, object>;
                        // The side comes from the lift whose id matches the shaft, and the last
                        // match wins. "s" and "e" face +1 and others face −1, which sets the side
                        // of the wall where the frame and plate go.
                        if (S(liftDef, "id") == shaft)
                        {
                            side = S(liftDef, "side") ?? "s";
                        }
                    }
                }
                float facing = side == "s" || side == "e" ? 1f : -1f;
                Material frameMat = PlanMat(12172996, 0.3f, 0.8f, 1f, false);
                float jambW = 0.84735f;
                float frameOut = t * 0.5f + 0.16947f;
                float frameH = hgt + jambW;
                Material plateMat = PlanMat(1776928, 0.35f, 0.2f, 1f, false);
                Color amber = new Color(1f, 0.6f, 0.15f);
                if (alongX)
                {
                    // Two jambs flank the opening, and a head spans it plus both jambs. The
                    // indicator plate sits above the head. All are pushed out of the wall by
                    // facing × frameOut.
                    Deco(root, "LiftJamb", frameMat, jambW, frameH, 0.33894f, cx - openW * 0.5f - jambW * 0.5f, y + frameH * 0.5f, cz + facing * frameOut);
                    Deco(root, "LiftJamb", frameMat, jambW, frameH, 0.33894f, cx + openW * 0.5f + jambW * 0.5f, y + frameH * 0.5f, cz + facing * frameOut);
                    Deco(root, "LiftHead", frameMat, openW + jambW * 2f, jambW, 0.33894f, cx, y + hgt + jambW * 0.5f, cz + facing * frameOut);
                    Deco(root, "LiftIndicatorPlate", plateMat, 3.8736f, 1.4526f, 0.19368f, cx, y + hgt + jambW + 1.33155f, cz + facing * frameOut);
                    SwingApartmentLift indicated;
                    if (served && lifts.TryGetValue(shaft, out indicated))
                    {
                        // An indicator label is added only at served landings whose shaft has a
                        // built car. It is offset a further LiftRev out from the frame and turned
                        // to face outward.
                        TextMesh label = LabelMesh(root, "", cx, y + hgt + jambW + 1.33155f, cz + facing * (frameOut + LiftRev), facing > 0f ? 180f : 0f, amber);
                        if (label != null)
                        {
                            label.gameObject.AddComponent<SwingLiftIndicator>().Configure(indicated, stopLabels, label);
                        }
                    }
                }
                else
                {
                    Deco(root, "LiftJamb", frameMat, 0.33894f, frameH, jambW, cx + facing * frameOut, y + frameH * 0.5f, cz - openW * 0.5f - jambW * 0.5f);
                    Deco(root, "LiftJamb", frameMat, 0.33894f, frameH, jambW, cx + facing * frameOut, y + frameH * 0.5f, cz + openW * 0.5f + jambW * 0.5f);
                    Deco(root, "LiftHead", frameMat, 0.33894f, jambW, openW + jambW * 2f, cx + facing * frameOut, y + hgt + jambW * 0.5f, cz);
                    Deco(root, "LiftIndicatorPlate", plateMat, 0.19368f, 1.4526f, 3.8736f, cx + facing * frameOut, y + hgt + jambW + 1.33155f, cz);
                    SwingApartmentLift indicated;
                    if (served && lifts.TryGetValue(shaft, out indicated))
                    {
                        TextMesh label = LabelMesh(root, "", cx + facing * (frameOut + LiftRev), y + hgt + jambW + 1.33155f, cz, facing > 0f ? -90f : 90f, amber);
                        if (label != null)
                        {
                            label.gameObject.AddComponent<SwingLiftIndicator>().Configure(indicated, stopLabels, label);
                        }
                    }
                }
                if (fi == 0)
                {
                    // Each ground-floor landing adds its span. The line, axis and facing are taken
                    // from the last such landing.
                    lobbyLiftSpans.Add(new Vector2(alongX ? cx : cz, openW));
                    lobbyLiftLine = alongX ? cz : cx;
                    lobbyAlongX = alongX;
                    lobbyFacing = facing;
                    // The lobby spawn is set only while it is still zero: WallHFt feet out in
                    // front of the doors, 4.842 units up.
                    if (_lobbySpawnLocal == Vector3.zero)
                    {
                        _lobbySpawnLocal = alongX
                            ? new Vector3(cx, y + 4.842f, cz + facing * WallHFt * Ft)
                            : new Vector3(cx + facing * WallHFt * Ft, y + 4.842f, cz);
                    }
                }
                SwingApartmentLift car;
                // Only served landings on x-aligned walls with a matching car get a working door,
                // a call plate and a button. Any other group is counted as shut.
                if (served && alongX && lifts.TryGetValue(S(first, "shaft") ?? "", out car))
                {
                    left.gameObject.AddComponent<SwingApartmentLiftDoor>().Configure(car, apronTop + fi * story + CarLip, left, right, leafW);
                    Deco(root, "LiftCallPlate", Plaster, WallT, 1.9368f, LiftRev, cx + openW * 0.5f + Ft, y + 9.1998f, cz + facing * (t * 0.5f + 0.2421f));
                    Deco(root, "LiftCall~nomerge", Metal, SlabT, SlabT, 0.29052f, cx + openW * 0.5f + Ft, y + 9.1998f, cz + facing * (t * 0.5f + 0.4842f))
                        .gameObject.AddComponent<SwingLiftButton>().Configure(car, stops.IndexOf(fi));
                    liveLiftDoors++;
                    float fx = cx;
                    // A landing fixture is placed 5 ft out from the doors, 1.4526 units below
                    // WallH, in yawed world space. On the home floor it is made real.
                    float fz = cz + (alongX ? facing * 5f * Ft : 0f);
                    if (!alongX)
                    {
                        fx = cx + facing * 5f * Ft;
                        fz = cz;
                    }
                    YawXZ(ref fx, ref fz);
                    int fixture = lights.AddFixture(new Vector3(rootSrc.x + fx, rootSrc.y + y + WallH - 1.4526f, rootSrc.z + fz) / U);
                    if (fi == homeFloor)
                    {
                        lights.MakeReal(fixture, default(SwingApartmentLights.RealKind), default(Vector3));
                    }
                    // The continue skips the shut-door count for live landings.
                    continue;
                }
                shutLiftDoors++;
            }

            BuildLobbyFinishes(root, plan, apronTop, planLifts, lobbyLiftSpans, lobbyLiftLine, lobbyAlongX, lobbyFacing);
            BuildLobbyInterior(root, rootSrc, plan, apronTop, lights, lobbyLiftLine, lobbyFacing);
            Debug.Log(string.Format("[SWING] apartment lighting: {0} ceiling fixtures + {1} windows registered as bake emitters + pool candidates; {2} real panes open/break.", build.fixtures, build.windows, build.glassPanes));
            Debug.Log(string.Format("[SWING] apartment tower built from plan: {0} solid + {1} deco boxes, ", build.solidN, build.decoN)
                + string.Format("{0} hinged doors, {1} shut doors, {2} live + {3} shut lift doors, ", hinged, shut, liveLiftDoors, shutLiftDoors)
                + string.Format("{0} lift{1} stopping at storeys {2}; ", lifts.Count, lifts.Count == 1 ? "" : "s", string.Join("/", stops))
                + string.Format("{0} under-stair masses cut to a {1:0.0} ft soffit so the flight above no longer blocks the one below.", build.soffitTrimmed, 1f));
            // AuditStairs runs after every box and door is built, so it sees the finished
            // geometry.
            AuditStairs(geo, plan, apronTop, story, floors);

            if (roomTower)
            {
                // The storey wall list is shared with TowerBuild.
                storeyWalls = build.storeyWalls = new List<object>(1100);
                foreach (object entry in boxes)
                {
                    var box = entry as Dictionary<string, object>;
                    if (box == null)
                    {
                        continue;
                    }
                    float h = F(box, "h", 0f) * Ft;
                    float bottom = F(box, "y", 0f) * Ft + apronTop - h * 0.5f;
                    // A box counts as a storey wall when its bottom is at or below 3.6315 units
                    // above his storey base and its top reaches at least 12.105 units above it.
                    if (bottom <= hisBaseY + 3.6315f && bottom + h >= hisBaseY + 12.105f)
                    {
                        storeyWalls.Add(entry);
                    }
                }
                PrepareRoomFlats(plan, boxes, planDoorList, hisBaseY);
                _flatRunner = root.gameObject.AddComponent<SwingRoomFlats>();
                _flatRunner.Configure(lights);
                // The flat runner receives his flat's rooms, a world point 12.105 units above the
                // home centre, and the renderers of his flat.
                _flatRunner.Add(build.hisFlatRooms,
                    geo.TransformPoint(new Vector3(F(home, "x", 0f) * Ft, homeBase + 12.105f, F(home, "z", 0f) * Ft) / U),
                    HisFlatsRenderers(geo, homeBase));
                // The flat build itself is stored as a delegate over the shared state and is not
                // run here.
                _flatSteps = new HomeBuild { build = build, geo = geo, furn = furn, apronTop = apronTop, story = story, homeBase = homeBase, hisBaseY = hisBaseY, homeFloor = homeFloor, rootSrc = rootSrc, home = home, lights = lights, homeObstacles = homeObstacles, homeWalls = homeWalls, storeyWalls = storeyWalls, planDoorList = planDoorList, shutLeaves = shutLeaves, wireStorey = wireStorey }.BuildFlat;
            }
            // Reaching this point means a plan with boxes was built.
            return true;
        }
    }
}
