/*
 * Builds the light wiring for one storey. Wall boxes are rasterized onto a cell grid, then the rim
 * and every doorway are blocked too. The open cells are flood-filled into numbered rooms, and
 * rooms on either side of a doorway are linked again as edges. From the home room it then decides
 * which ceiling and window fixtures become real lights, adds portals, and places a switch plate
 * beside doorways. StoreyGrid is passed by ref through Block, RoomAt and WallAt, which all map
 * world x,z to cells through bx0, bz0, cellS, gw and gh. RoomAt only gives labels after the flood
 * fill has run.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        private sealed partial class LightWiring
        {
            // Which rooms — flooded with walls shut, then lit, linked and switched.
            internal void WireStorey(float baseY, RoomFlat only)
            {
                var grid = default(StoreyGrid);
                // Home wiring needs a home floor index, a home record, and a baseY within 1 unit
                // of homeBaseY.
                bool home = build.homeFloor >= 0 && build.home != null && Mathf.Abs(baseY - homeBaseY) < 1f;
                grid.wallAt = new bool[gw, gh];
                // With a flat given, only the storey's wall list is rasterized; otherwise every
                // box in the build is.
                foreach (var o in only != null ? build.storeyWalls : build.boxes)
                {
                    if (!(o is Dictionary<string, object> b)) continue;
                    // The box's y is its centre, so the bottom is the centre minus half the
                    // height, shifted by apronTop.
                    float hh = F(b, "h", 0) * Ft, by = F(b, "y", 0) * Ft + build.apronTop - hh * .5f;
                    // A box is kept only if it covers the whole band from baseY+3.6315 up to
                    // baseY+12.105; lower or shorter boxes never become walls.
                    if (by > baseY + 3.6315f || by + hh < baseY + 12.105f) continue;   // the standing height
                    float w = F(b, "w", 0) * Ft, d = F(b, "d", 0) * Ft, xx = F(b, "x", 0) * Ft, zz = F(b, "z", 0) * Ft;
                    var rot = L(b, "q");
                    if (rot != null && rot.Count == 4 && Mathf.Abs(Mathf.Abs(F(rot[1])) - .7071f) < .05f) { float s = w; w = d; d = s; }   // swung 90° — swap the span
                    // Converts the footprint to an inclusive cell range clamped to the grid, so a
                    // box partly outside the bounds still marks its inside cells.
                    int i0 = Mathf.Max(0, Mathf.FloorToInt((xx - w * .5f - bx0) / cellS)), i1 = Mathf.Min(gw - 1, Mathf.FloorToInt((xx + w * .5f - bx0) / cellS));
                    int j0 = Mathf.Max(0, Mathf.FloorToInt((zz - d * .5f - bz0) / cellS)), j1 = Mathf.Min(gh - 1, Mathf.FloorToInt((zz + d * .5f - bz0) / cellS));
                    for (int gi = i0; gi <= i1; gi++) for (int gj = j0; gj <= j1; gj++) grid.wallAt[gi, gj] = true;
                }
                // blocked starts as a copy, so later blocking of the rim and doorways leaves
                // wallAt holding only real walls for WallAt.
                grid.blocked = (bool[,])grid.wallAt.Clone();
                // Closes a band of width rim along all four edges of the bounds.
                float rim = 3.1473f;
                Block(bx0, bx0 + rim, bz0, bz1, ref grid);
                Block(bx1 - rim, bx1, bz0, bz1, ref grid);
                Block(bx0, bx1, bz0, bz0 + rim, ref grid);
                Block(bx0, bx1, bz1 - rim, bz1, ref grid);
                // Each cut is (x, z, horizontal, width, kind).
                var cuts = new List<(float, float, bool, float, string)>();
                if (planDoors != null) foreach (var o in planDoors)
                { if (!(o is Dictionary<string, object> d) || Mathf.Abs(build.apronTop + F(d, "fi", 0) * build.story - baseY) > 1f) continue;
                    // A missing kind counts as "static". Lift cuts take the plan's cell width
                    // (default 4 ft), and other doors take their own width (default 3.5 ft).
                    string k = S(d, "k") ?? "static"; float cw = k == "lift" ? F(build.plan, "cellFt", 4) * Ft : F(d, "w", 3.5f) * Ft;
                    cuts.Add((F(d, "x", 0) * Ft, F(d, "z", 0) * Ft, F(d, "h", 0) > .5f, cw, k)); }
                if (home)
                    cuts.Add((-130.734f, 53.262f, true, 8.4735f, "opening"));                     // on his storey his door is open
                if (home)
                    foreach (var w in _flatOpenings) cuts.Add((w.x * Ft, w.z * Ft, w.horiz, 8.4735f, "opening"));
                foreach (var (cx, cz, horiz, cw, ck) in cuts)
                {
                    // Doorways are shut, not opened, so the flood fill stops at each door and
                    // rooms stay separate. The door spans cw along its wall and the wall thickness
                    // plus a small margin across it.
                    float span = cw * .5f, half = wallT * .5f + .2421f;
                    if (horiz) Block(cx - span, cx + span, cz - half, cz + half, ref grid);
                    else Block(cx - half, cx + half, cz - span, cz + span, ref grid);
                }
                // THEN: the rooms — classes of the open cells.
                grid.room = new int[gw, gh];
                // Labels start at 1, so 0 always means a blocked cell or one with no room.
                int nr = 0; var stack = new Stack<(int, int)>();
                // Each open, unlabelled cell seeds a new room, which grows through its four
                // neighbours with an explicit stack instead of recursion.
                for (int i = 0; i < gw; i++) for (int j = 0; j < gh; j++)
                {
                    if (grid.blocked[i, j] || grid.room[i, j] != 0) continue;
                    nr++;
                    grid.room[i, j] = nr; stack.Push((i, j));
                    while (stack.Count > 0)
                    {
                        var (ci, cj) = stack.Pop();
                        foreach (var (dx, dz) in new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                        { int ni = ci + dx, nj = cj + dz;
                            if (ni < 0 || nj < 0 || ni >= gw || nj >= gh || grid.blocked[ni, nj] || grid.room[ni, nj] != 0) continue;
                            grid.room[ni, nj] = nr; stack.Push((ni, nj)); }
                    }
                }
                // Keeps the fixtures whose height is within 1 unit of baseY and, when a flat is
                // given, that lie inside it.
                var recs = new List<(int, Renderer, float, float)>();
                foreach (var (i, r, px, pz, by) in build.fixtureRecs)
                    if (Mathf.Abs(by - baseY) < 1f && (only == null || only.Holds(px / Ft, pz / Ft))) recs.Add((i, r, px, pz));
                // hi is 0 when this is not the home storey, or when the home point falls on a
                // blocked cell.
                int hi = home ? RoomAt(F(build.home, "x", 0) * Ft, F(build.home, "z", 0) * Ft, ref grid) : 0;
                // Fallback: with no home room, every kept fixture goes on one hidden switch under
                // "StoreyLights", with no rooms or portals.
                if (!home || hi == 0)
                {
                    if (home) Debug.LogWarning("[SWING] apartment lights · his flat's room not found on the plan: his storey keeps the light pool");
                    if (recs.Count == 0) return;
                    var root = new GameObject("StoreyLights").transform;
                    root.SetParent(build.geo, false);
                    root.localPosition = new Vector3(0, baseY + 12.105f, 0) / U;
                    var sw = root.gameObject.AddComponent<SwingLightSwitch>();
                    sw.Configure(build.lights, Vector3.up, null, Vector3.right);
                    sw.Hidden = true;
                    foreach (var (i, r, _, _) in recs) sw.AddFixture(i, r);
                    return;
                }
                grid.edges = new List<(int, int, float, float, bool, float, string)>();
                grid.liftSide = new HashSet<int>();
                foreach (var (cx, cz, horiz, cw, ck) in cuts)
                {
                    var along = horiz ? Vector2.up : Vector2.right;
                    // The rooms are probed 1.8 ft either side of the cut, across the door. For a
                    // horizontal cut along is (0,1), so the probes move in z.
                    int na = RoomAt(cx - along.x * 1.8f * Ft, cz - along.y * 1.8f * Ft, ref grid), nb = RoomAt(cx + along.x * 1.8f * Ft, cz + along.y * 1.8f * Ft, ref grid);
                    // A lift cut only marks the rooms beside it. Any other cut becomes an edge
                    // only when it joins two different labelled rooms.
                    if (ck == "lift") { if (na != 0) grid.liftSide.Add(na); if (nb != 0) grid.liftSide.Add(nb); }
                    else if (na != 0 && nb != 0 && na != nb) grid.edges.Add((na, nb, cx, cz, horiz, cw, ck));
                }
                // walkedRooms and flatRooms are two reach sets from his room, taken with the bool flag true
                // and false; walkedRooms decides which lights become real, flatRooms which rooms get
                // switches.
                var walkedRooms = RoomsReached(hi, true, ref grid);
                var flatRooms = RoomsReached(hi, false, ref grid);
                // In a room tower, the home flat's rooms are recorded. Each open flat, or the
                // given flat, recomputes its rooms by reaching out from its centre. A given flat's
                // rooms then replace flatRooms for the switches.
                if (build.roomTower)
                {
                    build.hisFlatRooms.Clear();
                    build.hisFlatRooms.UnionWith(flatRooms);
                    foreach (var fl in _roomFlats)
                        if (fl.state == FlatState.Open || fl == only)
                        { fl.rooms.Clear();
                            int r = RoomAt(fl.cx * Ft, fl.cz * Ft, ref grid);
                            if (r != 0) fl.rooms.UnionWith(RoomsReached(r, false, ref grid)); }
                    if (only != null) flatRooms = only.rooms;
                }
                var own = new Dictionary<int, List<(int, Renderer)>>();
                int mine = 0, others = 0, windows = 0;
                foreach (var (i, r, px, pz) in recs)
                {
                    // A fixture on an unlabelled cell that is not a wall, such as a doorway or the
                    // rim, borrows the first walked room found 1.4 ft away in one of four
                    // directions.
                    int rm = RoomAt(px, pz, ref grid);
                    if (rm == 0 && !WallAt(px, pz, ref grid)) foreach (var d in new Vector2[] { new (1, 0), new (-1, 0), new (0, 1), new (0, -1) })
                        { int near = RoomAt(px + d.x * 1.4f * Ft, pz + d.y * 1.4f * Ft, ref grid); if (near != 0 && walkedRooms.Contains(near)) { rm = near; break; } }
                    // Real ceiling lights are grouped by room in own; each switch plate later
                    // ignites only its room's group.
                    if (rm != 0 && walkedRooms.Contains(rm))
                    {
                        build.lights.MakeReal(i, SwingApartmentLights.RealKind.Ceiling, default);
                        if (!own.TryGetValue(rm, out var fs)) own[rm] = fs = new();
                        fs.Add((i, r)); mine++;
                    }
                    else { build.lights.Ignore(i); others++; }
                }
                // A window lights only when the room just inside it is his
                foreach (var (i, cx, cz, by, horiz) in build.windowRecs)
                {
                    // Keeps the windows whose height lies between one foot below baseY and one
                    // storey above it.
                    if (by < baseY - Ft || by > baseY + build.story) continue;
                    if (only != null && !only.Holds(cx / Ft, cz / Ft)) continue;
                    // Facing points back toward the origin on the window's axis. For example, a
                    // vertical window at cx = +50 faces (-1,0) and probes the room 2.5 ft inside
                    // at cx = 50 - 2.5 ft.
                    var facing = horiz ? new Vector2(0, -Mathf.Sign(cz)) : new Vector2(-Mathf.Sign(cx), 0);
                    int wr = RoomAt(cx + facing.x * 2.5f * Ft, cz + facing.y * 2.5f * Ft, ref grid);
                    if (wr != 0 && walkedRooms.Contains(wr))
                    {
                        build.lights.MakeReal(i, SwingApartmentLights.RealKind.Window, build.geo.TransformDirection(new Vector3(facing.x, 0, facing.y)));
                        windows++;
                    }
                    else build.lights.Ignore(i);
                }
                // Rewiring a single flat rebuilds the portals, so the old ones are dropped first.
                if (only != null) build.lights.ClearPortals();
                // A portal is added only where both rooms are walked. It sits at door height, and
                // the flag marks plain openings.
                foreach (var (na, nb, px, pz, _, _, ck) in grid.edges)
                    if (walkedRooms.Contains(na) && walkedRooms.Contains(nb))
                        build.lights.AddPortal(na, nb, build.geo.TransformPoint(new Vector3(px, baseY + 8.4735f, pz) / U), ck == "opening");
                // The storey's floor and ceiling are converted to world y for the lighting system.
                float storeyLo = build.geo.TransformPoint(new Vector3(0, baseY, 0) / U).y;
                float storeyHi = build.geo.TransformPoint(new Vector3(0, baseY + build.story, 0) / U).y;
                build.lights.SetHomeStorey(build.geo, grid.room, bx0, bz0, cellS, walkedRooms, storeyLo, storeyHi);
                // Only a full-storey pass ignores the rest of the storey's fixtures, so a
                // single-flat pass leaves the others as they are.
                if (only == null) build.lights.IgnoreRestOfStorey(storeyLo, storeyHi);
                int pl = 0; var desc = new StringBuilder();
                foreach (var (na, nb, cx, cz, horiz, cw, ck) in grid.edges)
                {
                    // Here along runs the length of the door, the reverse of the probe axis used
                    // for edges, and across points into the rooms.
                    Vector2 along = horiz ? Vector2.right : Vector2.up, across = horiz ? Vector2.up : Vector2.right;
                    foreach (float side in new float[] { -1, 1 })
                    {
                        // Each side of the doorway gets its own plate if that side's room is in
                        // flatRooms and owns at least one ceiling fixture.
                        int rm = RoomAt(cx + across.x * side * 1.8f * Ft, cz + across.y * side * 1.8f * Ft, ref grid);
                        if (rm == 0 || !flatRooms.Contains(rm) || !own.TryGetValue(rm, out var fix) || fix.Count == 0) continue;
                        // The plate goes just past one jamb, half the door width plus 2.1789
                        // beyond the door centre. If that cell is not a wall, the other jamb is
                        // tried; if neither is, the side is skipped and a note is logged.
                        float sgn = horiz ? 1 : -1;
                        Vector2 wall = new Vector2(cx, cz) + along * (sgn * (cw * .5f + 2.1789f));
                        if (!WallAt(wall.x, wall.y, ref grid)) { sgn = -sgn; wall = new Vector2(cx, cz) + along * (sgn * (cw * .5f + 2.1789f)); }
                        if (!WallAt(wall.x, wall.y, ref grid)) { desc.Append($" (no wall beside the doorway at {cx / Ft:0},{cz / Ft:0})"); continue; }
                        // For a flat, the cell 1.6 ft out from the plate must belong to the
                        // switched room; otherwise the opposite jamb is used if it passes the same
                        // test.
                        if (only != null && RoomAt(wall.x + across.x * side * 1.6f * Ft, wall.y + across.y * side * 1.6f * Ft, ref grid) != rm)
                        {
                            var far = new Vector2(cx, cz) + along * (-sgn * (cw * .5f + 2.1789f));
                            if (WallAt(far.x, far.y, ref grid) && RoomAt(far.x + across.x * side * 1.6f * Ft, far.y + across.y * side * 1.6f * Ft, ref grid) == rm) wall = far;
                        }
                        float jamb = wallT * .5f;   // flush with the wall's surface
                        // Finds the wall box holding the plate point and measures from the door
                        // line to that box's face on this side, never less than LiftRev. With no
                        // box found, half the wall thickness is kept.
                        foreach (var d in only != null ? build.storeyWalls : build.boxes)
                        { if (!(d is Dictionary<string, object> dd)) continue;
                            float dh2 = F(dd, "h", 0) * Ft, dy2 = F(dd, "y", 0) * Ft + build.apronTop - dh2 * .5f;
                            if (dy2 > baseY + WinSill || dy2 + dh2 < baseY + 12.105f) continue;
                            float dw = F(dd, "w", 0) * Ft, dd2 = F(dd, "d", 0) * Ft, dx = F(dd, "x", 0) * Ft, dz = F(dd, "z", 0) * Ft;
                            if (Mathf.Abs(wall.x - dx) > dw * .5f || Mathf.Abs(wall.y - dz) > dd2 * .5f) continue;
                            float half2 = horiz ? dd2 * .5f : dw * .5f, axis = horiz ? dz : dx;
                            jamb = Mathf.Max(LiftRev, horiz ? (side > 0 ? axis + half2 - cz : cz - (axis - half2)) : (side > 0 ? axis + half2 - cx : cx - (axis - half2))); break; }
                        var center = wall + across * (side * (jamb + .04842f));   // outside the wall, proud of its face
                        float plateY = baseY + 9.4419f;
                        var panel = new GameObject("LightSwitch~nomerge").transform;   // its own "wall" — no merge pass may fuse it into another box
                        panel.SetParent(build.boxParent, false);
                        panel.localPosition = new Vector3(center.x, plateY, center.y) / U;
                        bool ALONG = horiz;
                        float PL = .91998f, PH = 1.35576f, PD = .09684f;
                        // ALONG swaps the x and z sizes. The edge is slightly larger and set
                        // behind the plate, and the rocker stands out toward the room side.
                        Deco(panel, "PlateEdge", switchEdge, ALONG ? PL + .14525999f : PD * .5f, PH + .14525999f, ALONG ? PD * .5f : PL + .14525999f, ALONG ? 0 : -side * PD * .4f, 0, ALONG ? -side * PD * .4f : 0);
                        Deco(panel, "Plate", switchMat, ALONG ? PL : PD, PH, ALONG ? PD : PL, 0, 0, 0);
                        var rocker = Deco(panel, "Rocker", rockerMat, ALONG ? PL * .4f : PD * 1.6f, PH * .5f, ALONG ? PD * 1.6f : PL * .4f, ALONG ? 0 : side * PD * .8f, 0, ALONG ? side * PD * .8f : 0);
                        // The press direction points into the room side and is turned into world
                        // space for the switch.
                        var press = ALONG ? new Vector3(0, 0, side) : new Vector3(side, 0, 0);
                        var sw = panel.gameObject.AddComponent<SwingLightSwitch>();
                        sw.Configure(build.lights, build.geo.TransformDirection(press), rocker, ALONG ? Vector3.right : Vector3.forward);
                        // the circuit is the room: it ignites the room's own fixtures
                        foreach (var (i, r) in fix) sw.AddFixture(i, r);
                        build.switches++;
                        pl++;
                        desc.Append($" [{ck} {cx / Ft:0},{cz / Ft:0} → room {rm}, {fix.Count} light{(fix.Count == 1 ? "" : "s")}, plate at {center.x / Ft:0.0},{center.y / Ft:0.0}]");
                    }
                }
                // One summary log per storey gives the counts of rooms, lights, windows, doorways
                // and switches, plus the plate notes.
                Debug.Log(
                    $"[SWING] apartment lights · {(only != null ? "flat " + only.name + " on " : "")}his storey: {nr} rooms, he walks {walkedRooms.Count} ({flatRooms.Count} {(only != null ? "its" : "his")} flat); " +
                    $"{mine} ceiling lights of their own, {windows} windows, {others} fittings with no light (other flats, shafts, walls); " +
                    $"{grid.edges.Count} doorways; {pl} switches:{desc}");
            }

            /// <summary>
            /// Marks as blocked the cells covering a world rectangle, inclusive and clamped to the
            /// grid. wallAt is left untouched. A rectangle wholly outside the grid gives an empty
            /// range and marks nothing.
            /// </summary>
            internal void Block(float x0, float x1, float z0, float z1, ref StoreyGrid grid)
            {
                int i0 = Mathf.Max(0, Mathf.FloorToInt((x0 - bx0) / cellS)), i1 = Mathf.Min(gw - 1, Mathf.FloorToInt((x1 - bx0) / cellS));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((z0 - bz0) / cellS)), j1 = Mathf.Min(gh - 1, Mathf.FloorToInt((z1 - bz0) / cellS));
                for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++) grid.blocked[i, j] = true;
            }

            /// <summary>
            /// Returns 0 outside the grid or on a blocked cell. Before the flood fill, grid.room is
            /// not assigned.
            /// </summary>
            internal int RoomAt(float px, float pz, ref StoreyGrid grid)
            {
                int i = Mathf.FloorToInt((px - bx0) / cellS), j = Mathf.FloorToInt((pz - bz0) / cellS);
                return i >= 0 && j >= 0 && i < gw && j < gh ? grid.room[i, j] : 0;
            }

            /// <summary>
            /// True only on cells rasterized from wall boxes; the rim and doorway cells do not
            /// count.
            /// </summary>
            internal bool WallAt(float px, float pz, ref StoreyGrid grid)
            {
                int i = Mathf.FloorToInt((px - bx0) / cellS), j = Mathf.FloorToInt((pz - bz0) / cellS);
                return i >= 0 && j >= 0 && i < gw && j < gh && grid.wallAt[i, j];
            }
        }
    }
}
