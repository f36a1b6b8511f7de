/*
 * Builds the turbine hall region under one group: walls with openings for the two doors, the roof,
 * side bays around a flooded pit, three generator units with their intakes, lamps, alarm beacons,
 * cameras, a broken walkway, stairs and a crane rail with three ropes. It then records world-space
 * points such as the rope traverse, the entry spots and the hall posts in shared static fields.
 * Hall calls BayPiece for the two floors that flank the pit and Walkway for the overhead deck. One
 * MeshB, pipes, collects the thin prisms from Hall, Walkway and both HallStair calls, and is built
 * into a single mesh only after all of them have run. The order matters in two other places: the
 * intake list must be full before PitWaterLaid runs, and Ropes is cleared before the three ropes
 * are added.
 */
using System.Collections.Generic;
using UnityEngine;
using Swing.Simulation;

namespace Swing.UnityPort
{
    // === DAM · TURBINE HALL ===
    public sealed partial class SwingDam
    {
        /// <summary>
        /// Runs every time the region is rebuilt, so it starts by resetting the hooks and then
        /// recreates every piece and recorded point.
        /// </summary>
        private static void Hall()
        {
            // Everything below is parented to g, or to groups made from it.
            var g = Group("Turbine hall", _in);
            // This runs before anything else here, so all hooks registered further down, such as
            // the dead lamps, start from the reset state.
            ForgetHallHooks(); // the region rebuilds when you come back; the hooks must repoint

            // Wall pieces are given as two opposite corners; this one spans x -28.5 to BU0, y 0 to
            // 20 and z HallN to AV0.
            Wall(g, "Hall north wall", _concWall, new Vector3(-28.5f, 0f, HallN), new Vector3(BU0, 20f, AV0));
            // Both start one unit south of the curved inner face, sampled at x = ±28 with the same
            // second argument, 8, used for every InnerAt call in this file.
            float eastZ0 = InnerAt(28f, 8f) - 1f, westZ0 = InnerAt(-28f, 8f) - 1f;
            // The east wall is split into four pieces so that an opening is left between z 4.6 and
            // AxH, from y BayTop up to BayTop + 3.6.
            Wall(g, "Hall east wall", _concWall, new Vector3(HallU, 0f, eastZ0), new Vector3(BU0, 20f, 4.6f));
            Wall(g, "Hall east wall", _concWall, new Vector3(HallU, 0f, AxH), new Vector3(BU0, 20f, HallN));
            // bay door, sliding out over the face of the hall east wall
            Wall(g, "Hall east wall", _concWall, new Vector3(HallU, BayTop + 3.6f, 4.6f), new Vector3(BU0, 20f, AxH));
            // This is the piece below the opening; the piece above it starts 3.6 higher, which
            // matches the 3.6 height of the east door.
            Wall(g, "Hall east wall", _concWall, new Vector3(HallU, 0f, 4.6f), new Vector3(BU0, BayTop, AxH));
            // The west wall repeats the same split, with its opening between z AxH and 11.8. A
            // door 3.6 wide centred at z 10 ends exactly at 11.8.
            Wall(g, "Hall west wall", _concWall, new Vector3(-28.5f, 0f, westZ0), new Vector3(-27.5f, 20f, AxH));
            Wall(g, "Hall west wall", _concWall, new Vector3(-28.5f, 0f, 11.8f), new Vector3(-27.5f, 20f, HallN));
            Wall(g, "Hall west wall", _concWall, new Vector3(-28.5f, BayTop + 3.6f, AxH), new Vector3(-27.5f, 20f, 11.8f));
            Wall(g, "Hall west wall", _concWall, new Vector3(-28.5f, 0f, AxH), new Vector3(-27.5f, BayTop, 11.8f));
            // The roof slab runs from y 19.4 to 20, and 19.4 is the ceiling height that lamps,
            // hangers and zones below hang from or stop at.
            MeshPiece(g, "Hall roof", _concDark, DamSidePoly(-28.5f, BU0, AV0, 19.4f, 20f, 7f,
                closed: true, name: "DamHallRoof"), true, true);

            // Covers the same box as the roof, starting one unit south of the face at x 0.
            FileFloor(new Vector3(-28.5f, 19.4f, InnerAt(0f, 8f) - 1f), new Vector3(BU0, 20f, AV0));

            // roof parapet & fascia, just in this truss bay
            Box(g, "Hall parapet", _concDark, new Vector3(0f, 20.35f, 24.4f), new Vector3(57f, 0.7f, ShaftT), default, true);
            // the hall's zone, in ten strips following the curved inner face
            for (int p = 0; p < PaneCracksMost; p++)
            {
                // The divisor is 10, so strip p covers one tenth of the span from -27.5 to HallU.
                float px0 = Mathf.Lerp(-27.5f, HallU, p / 10f), px1 = Mathf.Lerp(-27.5f, HallU, (p + 1) / 10f);
                // The face is sampled at both ends and at the midpoint, and the largest z is kept.
                // For example, if the samples are 8.1, 8.4 and 8.3, pz is 8.4, so no sampled point
                // of the strip lies south of the curved face.
                float pz = Mathf.Max(InnerAt(px0, 8f), InnerAt(px1, 8f), InnerAt((px0 + px1) * 0.5f, 8f));
                // Each strip runs from 2 below the bay floor up to the roof underside, and north
                // to HallN.
                AddZone("hall", new Vector3(px0, BayTop - 2f, pz), new Vector3(px1, 19.4f, HallN));
            }
            Block(-28.5f, InnerAt(0f, 8f) - 12f, BU0, AV0);
            // doors
            Door(g, 8, "Hall east door", new Vector3(28f, BayTop + 1.8f, 6.4f), new Vector3(0.35f, 3.6f, 3.6f), new Vector3(0f, 0f, -3.65f), _doorDark, true, true, false, new Vector3(28f, BayTop, 6.4f),
                1f, 0f, "TURBINE HALL", "SECTOR 4", true, true);
            // One reader sits on each side of the door plane at x 28 (28.52 and 27.48), each
            // facing away from the wall.
            Reader(g, 8, new Vector3(28.52f, BayTop + 1.2f, RecvIn), Vector3.right);
            Reader(g, 8, new Vector3(27.48f, BayTop + 1.2f, 8.9f), Vector3.left);
            // The west door uses id 12, and its third vector points along +z, the opposite way to
            // the east door.
            Door(g, 12, "Hall west door", new Vector3(-28f, BayTop + 1.8f, 10f), new Vector3(0.35f, 3.6f, 3.6f), new Vector3(0f, 0f, 3.65f), _doorDark, true, true, false, new Vector3(-28f, BayTop, 10f),
                1f, 0f, "CORE ACCESS", "TURBINE HALL", true, true);
            // The two readers of door 12 mirror those of door 8 across the wall at x -28.
            Reader(g, 12, new Vector3(-27.48f, BayTop + 1.2f, 7.5f), Vector3.right);
            Reader(g, 12, new Vector3(-28.52f, BayTop + 1.2f, 12.5f), Vector3.left);

            // the hoist pit in the near bay's floor
            float u0 = ST1, u1 = 25f, dN = 8.5f, fN = 11.5f;
            // The near bay floor runs from the pit edge at x 19.5 to the east wall, but only as
            // far north as dN. The three slabs below fill the rest of the bay around the pit
            // rectangle u0..u1 × dN..fN.
            BayPiece(g, 19.5f, HallU, dN, nearSouth: true);
            // This slab covers the full width of the near bay north of fN.
            Slab(g, "Near bay", _floor, new Vector3(19.5f, 0f, fN), new Vector3(HallU, BayTop, HallN));
            // These two slabs cover the strips west and east of the pit between dN and fN.
            Slab(g, "Near bay", _floor, new Vector3(19.5f, 0f, dN), new Vector3(u0, BayTop, fN));
            Slab(g, "Near bay", _floor, new Vector3(u1, 0f, dN), new Vector3(HallU, BayTop, fN));
            // the hoist pit's bottom deck, just below the bay floor
            Slab(g, "Hoist pit floor", _steelDark, new Vector3(u0, 0f, dN), new Vector3(u1, BayTop - 0.15f, fN));
            // The far bay has no pit and runs all the way to HallN.
            BayPiece(g, -27.5f, -19.5f, HallN, nearSouth: false);
            // Holds every thin prism queued for the hall: edge rails, cooling tubes, walkway rails
            // and stair rails.
            var pipes = new MeshB();
            // each bay's edge over the pit: hazard paint, nosing, rail and sign
            foreach (float side in new[] { -1f, 1f })
            {
                // side -1 gives the west edge at x -19.5 and side 1 the east edge at 19.5. z0
                // starts 0.3 north of the face.
                float ex = side * 19.5f, z0 = InnerAt(ex, 8f) + 0.3f;
                // The Min/Max pair orders the 0.5 strip whichever the sign. For side 1 it gives x
                // 19.0 to 19.5, and for side -1 it gives -19.5 to -19.0, both on the pit side of
                // the edge.
                FloorPaint(g, _hazard, Mathf.Min(ex, ex - side * 0.5f), z0, Mathf.Max(ex, ex - side * 0.5f), HallN, BayTop, 0.006f);
                BoxAB(g, "Bay nosing", _concDark, new Vector3(Mathf.Min(ex, ex - side * 0.5f), BayTop - 0.25f, z0),
                    new Vector3(Mathf.Max(ex, ex - side * 0.5f), BayTop, HallN), true);
                // edge rail: posts, top rail and mid rail
                for (float aa = z0 + 0.2f; aa < HallN; aa += 1.6f) Prism(pipes,
                    new Vector3(ex - side * 0.15f, BayTop, aa), new Vector3(ex - side * 0.15f, BayTop + 1.1f, aa));
                // The top rail is at 1.1, the same height as the posts queued above.
                Prism(pipes, new Vector3(ex - side * 0.15f, BayTop + 1.1f, z0),
                    new Vector3(ex - side * 0.15f, BayTop + 1.1f, HallN));
                // The mid rail at half height uses the thinner 0.025 radius.
                Prism(pipes, new Vector3(ex - side * 0.15f, BayTop + 0.55f, z0),
                    new Vector3(ex - side * 0.15f, BayTop + 0.55f, HallN), 0.025f);
                // one collider for the whole rail
                var rail = new GameObject("Bay rail").transform; rail.SetParent(g, false);
                // It is centred at mid-height 0.55 with height 1.1, so it spans the bay floor to
                // the top rail, and its length HallN - z0 matches the rail.
                rail.localPosition = new Vector3(ex - side * 0.15f, BayTop + 0.55f, (z0 + HallN) * 0.5f);
                rail.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1.1f, HallN - z0);
                // The sign faces Vector3.right * side and is set back SchAnthiasLen from the edge
                // toward the pit.
                Sign(g, new Vector3(ex - side * SchAnthiasLen, BayTop + 0.75f, 16.5f), Vector3.right * side, 0.13f, Look.Danger,
                    "DEEP WATER", "NO ACCESS TO TURBINE PIT");
            }
            // the pit water, one surface across the whole pit
            var pit = MeshPiece(g, "Turbine pit water~nomerge", PitWater(), DamSidePoly(-19.5f, 19.5f, HallN, -0.05f, 0f,
                7.7f, closed: false, name: "DamPitWater"), false, false);
            // The mesh is made between y -0.05 and 0 and then lifted by PoolY, so its top lies at
            // PoolY.
            pit.localPosition = new Vector3(0f, PoolY, 0f);
            // Gets one point per unit in the loop and must be complete before PitWaterLaid is
            // called after the loop.
            var intake = new List<Vector2>(3);
            for (int i = 0; i < 3; i++)
            {
                // each unit on its own drum plinth and gate, not a shared platform with dry land in between
                float cx = (i - 1) * 10f, intakeN = 15.6f;
                // cx is -10, 0 and 10 for i = 0, 1 and 2. The pieces stack as BayTop - 0.3 + 3.4 =
                // BayTop + 3.1 for the generator top, + 0.3 = BayTop + 3.4 for the exciter, and +
                // 1.4 = BayTop + 4.8 for the cap.
                Cyl(g, "Turbine plinth", _concDark, new Vector3(cx, 0f, intakeN), 8.6f, BayTop - 0.3f);
                Cyl(g, "Generator", _transformer, new Vector3(cx, BayTop - 0.3f, intakeN), 7f, 3.4f);
                Cyl(g, "Generator band", _steelRed, new Vector3(cx, BayTop + 2.4f, intakeN), 7.08f, 0.35f, default, false);
                Cyl(g, "Generator top", _steel, new Vector3(cx, BayTop + 3.1f, intakeN), 5f, 0.3f);
                Cyl(g, "Exciter", _transformer, new Vector3(cx, BayTop + 3.4f, intakeN), 3f, 1.4f);
                Cyl(g, "Exciter cap", _steelDark, new Vector3(cx, BayTop + 4.8f, intakeN), 2f, 0.25f, default, false);
                for (int i2 = 0; i2 < 12; i2++)
                {
                    // cooling tubes around the top, 30° apart, joined by a ring
                    float ang = i2 * 30f * Mathf.Deg2Rad;
                    // A vertical tube 1 tall at radius 3.4, from the generator top at BayTop + 3.1
                    // up to BayTop + 4.1.
                    Prism(pipes, new Vector3(cx + Mathf.Cos(ang) * 3.4f, BayTop + 3.1f, intakeN + Mathf.Sin(ang) * 3.4f),
                        new Vector3(cx + Mathf.Cos(ang) * 3.4f, BayTop + 4.1f, intakeN + Mathf.Sin(ang) * 3.4f), 0.025f);
                    // For i2 = 11, ang2 is 360°, which lands back on the first tube, so the ring
                    // closes.
                    float ang2 = (i2 + 1) * 30f * Mathf.Deg2Rad;
                    Prism(pipes, new Vector3(cx + Mathf.Cos(ang) * 3.4f, BayTop + 4.1f, intakeN + Mathf.Sin(ang) * 3.4f),
                        new Vector3(cx + Mathf.Cos(ang2) * 3.4f, BayTop + 4.1f, intakeN + Mathf.Sin(ang2) * 3.4f), 0.025f);
                }
                // The same label is placed 3.52 from the axis on the north and south sides, each
                // facing outward.
                Text(g, $"UNIT {i + 1}", new Vector3(cx, BayTop + 1.1f, intakeN + 3.52f),
                    Vector3.forward, 0.5f, Color.white, TextAnchor.MiddleCenter);
                Text(g, $"UNIT {i + 1}", new Vector3(cx, BayTop + 1.1f, intakeN - 3.52f),
                    Vector3.back, 0.5f, Color.white, TextAnchor.MiddleCenter);
                // A 7 × 7 box around the unit, reaching BayTop + 4.8, the height where the exciter
                // cap sits.
                FileWall(new Vector3(cx - 3.5f, 0f, intakeN - 3.5f), new Vector3(cx + 3.5f, BayTop + 4.8f, intakeN + 3.5f));
                // the unit's own intake: a gate, its wet approach, and the foam of what it's taking in
                float gz = InnerAt(cx, 8f) - 0.05f;
                // Placed 0.03 north of gz, with a 0.12 depth.
                Box(g, "Intake gate", _steelRed, new Vector3(cx, BayTop + 0.8f, gz + 0.03f), new Vector3(GateHalf, 3.2f, 0.12f));
                // The frame spans cx ± 2.2 and sits 0.05 north of gz.
                HazardFrame(g, cx - 2.2f, cx + 2.2f, 3.4f, gz + 0.05f, 0.04f, true, BayTop - 0.9f);
                // This is the same value as gz.
                intake.Add(new Vector2(cx, InnerAt(cx, 8f) - 0.05f));
                // Foam is added only when the pit is not sea; it lies 0.01 above the water and 1.2
                // north of the gate.
                if (!PitIsSea) Box(g, "Intake foam", _waterFoam, new Vector3(cx, PoolY + 0.01f, gz + 1.2f), new Vector3(4f, 0.01f, 2f));
            }
            // Receives the lifted pit transform and all three intake points.
            PitWaterLaid(pit, intake);
            // pX takes the values -24.5, -17.5, -10.5, -3.5, 3.5, 10.5, 17.5 and 24.5, then stops
            // at 31.5. Any value with |pX| beyond ROut is skipped.
            for (float pX = -24.5f; pX < 25f; pX += 7f)
            {
                if (Mathf.Abs(pX) > ROut) continue;
                // Spans BayTop - 1.5 to the roof at 19.4. The centre is the midpoint of those two
                // heights and the height is their difference.
                Box(g, "Hall pilaster", _concWall, new Vector3(pX, (BayTop - 1.5f + 19.4f) * 0.5f, 23.35f), new Vector3(0.9f, 19.4f - (BayTop - 1.5f), 0.5f), default, true);
            }
            // high bay lighting; the front-row lamps east of x = -10 are dead
            foreach (var sla in new[] { 11.5f, 21.5f })
            {
                // lx takes -21, -7, 7 and 21. The 21.1 bound keeps the last lamp despite float
                // steps. Two rows of four give eight lamps.
                for (float lx = -21f; lx <= 21.1f; lx += 14f)
                {
                    Bar(g, "Lamp rod", _steelDark, new Vector3(lx, 19.4f, sla), new Vector3(lx, 17.4f, sla), 0.05f);
                    Cyl(g, "High-bay lamp", _steelDark, new Vector3(lx, 17f, sla), 0.9f, 0.45f, default, false);
                    // Only the front row (11.5 < 12) can be dead, and only where lx is greater
                    // than YT4U.
                    bool dead = sla < 12f && lx > YT4U;
                    // Only dead glass gets the "~nomerge" suffix, the same suffix the pit water's
                    // name carries.
                    var glass = Cyl(g, "High-bay lamp glass" + (dead ? "~nomerge" : ""), _lampWarm, new Vector3(lx, 16.96f, sla),
                        FinSink, 0.05f, default, false);
                    // Every lamp, dead or not, gets a fitting 0.26 below its glass.
                    Fitting("hall", new Vector3(lx, 16.7f, sla), 26f, 1.6f,
                        new Color(1f, 0.93f, 0.8f));
                    // The dead lamp gets the same point as its fitting, plus the glass renderer.
                    if (dead) HallDeadLamp(W(lx, 16.7f, sla), glass.GetComponent<Renderer>());
                }
            }
            // This sign's height is ROut, and its z of 23.57 puts it just south of the pilasters'
            // 23.35 plane.
            Text(g, "TURBINE HALL", new Vector3(0f, ROut, 23.57f), Vector3.back, 1.1f, new Color(0.15f, 0.15f, 0.16f), TextAnchor.MiddleCenter);
            Text(g, "UNITS 1 – 3 · 240 MW", new Vector3(0f, 14.7f, 23.57f), Vector3.back, 0.4f, new Color(0.15f, 0.15f, 0.16f), TextAnchor.MiddleCenter);
            // one beacon on each end wall, one on the north wall
            AlarmBeacon(g, "hall", new Vector3(27.35f, BayTop + 4.5f, AxV0), Vector3.left, true);
            // This beacon sits on the west end wall at z 13.5, facing into the hall.
            AlarmBeacon(g, "hall", new Vector3(-27.35f, BayTop + 4.5f, 13.5f), Vector3.right, true);
            // This is the north-wall beacon, centred at x 0 and 12 up.
            AlarmBeacon(g, "hall", new Vector3(0f, 12f, 23.45f), Vector3.back, true);
            // The two cameras sit in the north corners, with their x direction mirrored so that
            // both look inward and down.
            Cctv(g, new Vector3(27.1f, 12f, 23.2f), new Vector3(-1f, -0.5f, -0.6f), Vector3.forward);
            Cctv(g, new Vector3(-27.1f, 12f, 23.2f), new Vector3(1f, -0.5f, -0.6f), Vector3.forward);
            // the walkway out to the units' aisle
            Walkway(g, pipes);
            // One stair is built per side, and both add their rails to pipes.
            HallStair(g, pipes, 1f);
            HallStair(g, pipes, -1f);
            // every pipe queued above, built once
            MeshPiece(g, "Hall rails", _steelYellow, pipes.Build("DamHallRails"), false, true);
            // the crane rail, with three maintenance ropes hung from it
            Ropes.Clear();
            // Ropes was cleared just before this line, so a rebuild replaces the three ropes
            // instead of adding more.
            var crane = Group("Crane rail", g);
            // The web is 0.4 tall at 14.85, spanning 14.65 to 15.05, with flanges at 14.62 and
            // 15.08. The rail is 42 long, from x -21 to 21.
            Box(crane, "Crane rail web", _steelYellow, new Vector3(0f, 14.85f, 19.5f), new Vector3(42f, 0.4f, 0.06f));
            Box(crane, "Crane rail flange", _steelYellow, new Vector3(0f, 14.62f, 19.5f), new Vector3(42f, 0.05f, 0.32f));
            Box(crane, "Crane rail flange", _steelYellow, new Vector3(0f, 15.08f, 19.5f), new Vector3(42f, 0.05f, 0.32f));
            // Nine hangers, from x -20 to 20, run from the rail top at 15.1 to the roof at 19.4.
            for (float gx = -20f; gx <= 20.1f; gx += 5f) Bar(crane, "Crane rail hanger", _steelDark, new Vector3(gx, 15.1f, 19.5f), new Vector3(gx, 19.4f, 19.5f), 0.06f);
            Box(crane, "Rail sign", _signYellow, new Vector3(0f, 14.85f, 19.55f), new Vector3(3.2f, 0.36f, 0.01f));
            Text(crane, "SWL 2 T · MAINTENANCE ONLY", new Vector3(0f, 14.85f, 19.56f), Vector3.forward, 0.14f, Ink, TextAnchor.MiddleCenter);
            // Arrays are paired by index: rope g0 hangs at mGates[g0] and lands at mTops[g0]. The
            // third lands on the walkway at x -10.4, the same point as RopeEnd.
            var mGates = new float[] { 5f, 0.4f, -4.2f };
            var mTops = new Vector3[] { new Vector3(1.6f, 11f, 19.5f), new Vector3(-3f, 11f, 19.5f),
                new Vector3(-10.4f, WalkY, 19.5f) };
            for (int g0 = 0; g0 < 3; g0++)
            {
                // Hung at 14.58, just under the bottom flange at 14.62.
                var r = MaintenanceRope(crane, new Vector3(mGates[g0], 14.58f, 19.5f), length: 3.6f, landingLocal: mTops[g0]);
                r.name = $"Maintenance rope {g0 + 1}";
                Ropes.Add(r);
                // a shackle on the rail, so each rope reads as attached
                Box(crane, "Rope shackle", _steelDark, new Vector3(mGates[g0], 14.55f, 19.5f), new Vector3(0.12f, 0.1f, 0.12f));
            }
            // the rope traverse: start, end and fall-back points on the walkway
            RopeStart = W(CableLat, WalkY, 19.5f);
            // All three traverse points share the yaw YawL(-1, 0).
            RopeStartYaw = YawL(-1, 0);
            // Lies on the far half of the walkway, past the missing span between x -7.5 and 7.5.
            RopeEnd = W(-10.4f, WalkY, 19.5f);
            RopeEndYaw = YawL(-1, 0);
            // Lies on the near half, at x 12.5.
            RopeFallBack = W(12.5f, WalkY, 19.5f);
            RopeFallBackYaw = YawL(-1, 0);
            // entry point just inside the east door
            TurbineHallEntry = W(26.4f, BayTop, 6.4f);
            // The entry point lies just inside the east door, at the door's z of 6.4, on the bay
            // floor.
            TurbineHallEntryYaw = YawL(-1, 0);
            // Receives the same pit rectangle used for the slabs and the pit floor.
            CaseHoist(g, u0, u1, dN, fN);
            _hallSound = W(0f, BayTop + 4.5f, DishR);
            for (int i = 0; i < _pitSouth.Length; i++)
            {
                // The samples are spread evenly over x -19.5 to 19.5; with five entries these are
                // -19.5, -9.75, 0, 9.75 and 19.5. The array needs at least two entries, because
                // the divisor is Length - 1.
                float zt = Mathf.Lerp(-19.5f, 19.5f, i / (float)(_pitSouth.Length - 1));
                _pitSouth[i] = InnerAt(zt, 8f);
            }
            // The world height of the pit water surface set above.
            HallWaterY = W(0f, PoolY, 0f).y;
            // Both ends sit at x ±7.5, where Walkway stops each half of the deck.
            HallWestEnd = W(-7.5f, WalkY, 19.5f);
            HallEastEnd = W(7.5f, WalkY, 19.5f);
            // 0.5 under the roof underside, on the crane rail line.
            HallBlock = W(0f, 18.9f, 19.5f);
            // Just inside the west door at its z of 10, facing YawL(1, 0), the reverse of the east
            // entry.
            HallStart = W(-25f, BayTop, 10f);
            HallStartYaw = YawL(1, 0);
            HallWestStairFoot = W(_hallStairFootW);
            // Twelve points are appended in total; this method does not clear the list first.
            _hallPosts.Add(W(-8.4f, WalkY, 19.5f)); _hallPosts.Add(W(-18.4f, WalkY, LiftBU)); _hallPosts.Add(W(8.4f, WalkY, 19.5f));
            _hallPosts.Add(W(12.5f, WalkY, 18.95f)); _hallPosts.Add(W(18.4f, WalkY, LiftBU)); _hallPosts.Add(W(25.6f, BayTop, MwY1));
            _hallPosts.Add(W(-12.5f, WalkY, 18.95f)); _hallPosts.Add(W(16.3f, WalkY, 18.95f)); _hallPosts.Add(W(AxV0, WalkY, 18.95f));
            _hallPosts.Add(W(RIn, WalkY, 18.95f));
            _hallPosts.Add(W(_hallLandingE));
            _hallPosts.Add(W(20.5f, BayTop, ROut));
        }

        /// <summary>
        /// The floor runs from x a to b and from the face to zN, up to BayTop. The edge box goes on
        /// a for the near bay and on b for the far bay, which for both calls is the side at x ±19.5
        /// next to the pit.
        /// </summary>
        private static void BayPiece(Transform g, float a, float b, float zN, bool nearSouth)
        {
            MeshPiece(g, nearSouth ? "Near bay (south)" : "Far bay", _floor, DamSidePoly(a, b, zN, 0f, BayTop,
                7.7f, closed: false, name: "DamBay"), true, true);
            float wall = nearSouth ? a : b;
            // The box is 0.06 thick, BayTop tall, and as long as zN minus the face, centred
            // between the two.
            Box(g, "Bay edge", _concDark, new Vector3(wall, BayTop * 0.5f, (InnerAt(wall, 8f) + zN) * 0.5f),
                new Vector3(0.06f, BayTop, zN - InnerAt(wall, 8f)));
            // Starts at the more southerly of the two face samples, so the filed box reaches the
            // face at both ends.
            FileFloor(new Vector3(a, 0f, Mathf.Min(InnerAt(a, 8f), InnerAt(b, 8f))), new Vector3(b, BayTop, zN));
        }

        /// <summary>
        /// Builds two half decks, from x ±7.5 out to ±Ring1, 2.2 wide about z 19.5. The gap between
        /// -7.5 and 7.5 is where the fallen pieces hang. Its rails are queued into the caller's
        /// MeshB.
        /// </summary>
        private static void Walkway(Transform g, MeshB rails)
        {
            foreach (float side in new[] { 1f, -1f })
            {
                float x0 = side * 7.5f, x1 = side * Ring1, z0 = 19.5f - 1.1f, z1 = 19.5f + 1.1f;
                // Min/Max are needed because for side -1, x0 lies east of x1.
                Slab(g, "Walkway deck", _grating, new Vector3(Mathf.Min(x0, x1), WalkY - 0.1f, z0), new Vector3(Mathf.Max(x0, x1), WalkY, z1));
                // One stringer sits under each long edge, at z0 and z1.
                Box(g, "Walkway stringer", _steelYellow, new Vector3((x0 + x1) * 0.5f, WalkY - 0.2f, z0),
                    new Vector3(Mathf.Abs(x1 - x0), 0.2f, 0.1f));
                Box(g, "Walkway stringer", _steelYellow, new Vector3((x0 + x1) * 0.5f, WalkY - 0.2f, z1),
                    new Vector3(Mathf.Abs(x1 - x0), 0.2f, 0.1f));
                // The rails sit at ±1.05, just inside the deck's ±1.1 edges.
                foreach (float fz in new[] { 19.5f - 1.05f, 19.5f + 1.05f })
                {
                    // Posts are placed every 1.5; the 0.01 slack keeps a post at the far end when
                    // the span divides evenly.
                    for (float fx = Mathf.Min(x0, x1); fx <= Mathf.Max(x0, x1) + 0.01f; fx += 1.5f)
                        Prism(rails, new Vector3(fx, WalkY, fz),
                            new Vector3(fx, WalkY + 1.1f, fz));
                    Prism(rails, new Vector3(x0, WalkY + 1.1f, fz),
                        new Vector3(x1, WalkY + 1.1f, fz));
                    Prism(rails, new Vector3(x0, WalkY + 0.55f, fz),
                        new Vector3(x1, WalkY + 0.55f, fz), 0.025f);
                    // one collider per rail, not one per post
                    var rail = new GameObject("Walkway rail").transform; rail.SetParent(g, false);
                    // The collider is centred at mid-height with height 1.1, covering posts to top
                    // rail over the whole length.
                    rail.localPosition = new Vector3((x0 + x1) * 0.5f, WalkY + 0.55f, fz);
                    rail.gameObject.AddComponent<BoxCollider>().size =
                        new Vector3(Mathf.Abs(x1 - x0), 1.1f, 0.08f);
                }
                // Hangers at 9.5, 13 and 16.5, mirrored by side, run from both deck edges to the
                // roof.
                foreach (float hx in new[] { side * 9.5f, side * 13f, side * 16.5f })
                    foreach (float hz in new[] { z0, z1 })
                        Bar(g, "Walkway hanger", _steelDark, new Vector3(hx, WalkY, hz), new Vector3(hx, 19.4f, hz), 0.04f);
                // hazard-taped ends at the missing span
                for (int i = 0; i < 6; i++)
                {
                    // Six alternating red and white strips, each 2.2 / 6 long, cover the full deck
                    // width just inboard of the cut end.
                    Box(g, "Warning tape", i % 2 == 0 ? _signRed : _signWhite,
                        new Vector3(x0 + side * 0.2f, WalkY + 0.95f, z0 + (i + 0.5f) * 2.2f / 6f),
                        new Vector3(0.02f, 0.08f, 2.2f / 6f));
                }
                // This piece hangs 0.3 past the cut end, toward the gap, with its tilt mirrored by
                // side.
                Box(g, "Torn grating", _grating, new Vector3(x0 - side * 0.3f, WalkY - 0.25f, 19.9f), new Vector3(0.7f, 0.04f, 0.9f),
                    new Vector3(0f, 12f * side, -30f * side));
                // The stubs stop at 15.6, short of the walkway, and lean 0.4 outward.
                foreach (float hz in new[] { z0, z1 })
                    Bar(g, "Snapped hanger", _steelDark, new Vector3(side * 4f, 15.6f, hz), new Vector3(side * 4f + side * 0.4f, 19.4f, hz), 0.04f);
            }

            // the fallen spans
            var fall = new GameObject("Fallen span (near)").transform;
            // The near fallen span is pivoted at the cut end, x 7.5.
            fall.SetParent(g, false);
            // The pieces below are laid along -x from this pivot.
            fall.localPosition = new Vector3(7.5f, WalkY, 19.5f);
            // Rotating +68° about z turns the -x direction downward, so the free end drops into
            // the gap.
            fall.localRotation = Quaternion.Euler(0, 0, 68);
            // The deck and the far stump's deck are the only fallen pieces built with the final
            // flag set.
            Box(fall, "Fallen deck", _grating, new Vector3(-3.5f, -0.05f, 0), new Vector3(7f, 0.1f, 2.2f), default, true);
            Box(fall, "Fallen stringer", _steelYellow, new Vector3(-3.5f, -0.15f, -1.1f), new Vector3(7f, 0.2f, 0.1f));
            Box(fall, "Fallen stringer", _steelYellow, new Vector3(-3.5f, -0.15f, 1.1f), new Vector3(7f, 0.2f, 0.1f));
            Box(fall, "Fallen rail", _steelYellow, new Vector3(-3f, 0.6f, 1.1f), new Vector3(6f, 0.05f, 0.05f), new Vector3(8f, 0, 6));
            Box(fall, "Fallen rail", _steelYellow, new Vector3(-4.2f, 0.4f, -1.1f), new Vector3(4.4f, 0.05f, 0.05f), new Vector3(-6f, 0, -12));
            // The stump mirrors the near span: pivoted at x -7.5, laid along +x, and turned -62°
            // so its free end also drops.
            var far = new GameObject("Fallen span (far stump)").transform;
            far.SetParent(g, false);
            far.localPosition = new Vector3(-7.5f, WalkY, 19.5f);
            far.localRotation = Quaternion.Euler(0, 0, -62);
            // At 6 long, this deck is shorter than the near span's 7.
            Box(far, "Fallen deck", _grating, new Vector3(3f, -0.05f, 0), new Vector3(6f, 0.1f, 2.2f), default, true);
            Box(far, "Fallen stringer", _steelYellow, new Vector3(3f, -0.15f, 1.1f), new Vector3(6f, 0.2f, 0.1f));
            Box(far, "Fallen rail", _steelYellow, new Vector3(2.6f, 0.55f, -1.1f), new Vector3(5f, 0.05f, 0.05f), new Vector3(0, 0, 9));
            // Loose debris, placed by hand between the two fallen spans.
            Box(g, "Debris plate", _grating, new Vector3(0.6f, BayTop + 5f, 19.5f - 3.1f), new Vector3(2.2f, 0.06f, 1f), new Vector3(4, 25, -8));
            Box(g, "Debris", _steelYellow, new Vector3(-1.4f, BayTop - 0.75f, 19.5f + 0.1f), new Vector3(2.4f, 0.12f, 0.1f), new Vector3(0, RecvV, 3));
            Box(g, "Debris", _grating, new Vector3(3.5f, BayTop - 0.78f, 19.5f + 1.7f), new Vector3(1f, 0.04f, 0.8f), new Vector3(2, -20, 0));
        }
    }
}
