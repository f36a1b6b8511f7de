/*
 * Builds the static geometry for Corridor C, its control stair with the upper corridor into the
 * control room, and the core tower with the block beside it. Each piece is added under a named
 * group, and collision boxes are filed beside it. Zones, lamps, landing paths, door spots and
 * tower dimensions go into the class's shared static lists and fields. The tower dimensions are
 * stored in _towerC, _towerR and _towerTop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ----------------------------------------------------- Corridor C

        private static void CorridorC()
        {
            // The corridor runs along x from x0 at the chamber end to x1 = -28.5. Its walls fill z
            // 7.4 to 8 and z 12 to 12.6, so the clear width is z 8 to 12.
            var g = Group("Corridor C", _in);
            float top = 5.7183433f;
            float x0 = CEnd - 0.3f;
            float x1 = -28.5f;
            float stairDoorX0 = -32f;
            float stairDoorX1 = -30.2f;
            float stairDoorH = 2.5f;

            Wall(g, "Corridor wall", _concWall, new Vector3(x0, 0f, 7.4f), new Vector3(x1, top, 8f));
            // The north wall is built in two runs that leave a gap from stairDoorX0 to stairDoorX1
            // for the stair door; the lintel closes the gap above BayTop + stairDoorH.
            Wall(g, "Corridor wall", _concWall, new Vector3(x0, 0f, 12f), new Vector3(stairDoorX0, top, 12.6f));
            Wall(g, "Corridor wall", _concWall, new Vector3(stairDoorX1, 0f, 12f), new Vector3(x1, top, 12.6f));
            Wall(g, "Corridor lintel", _concWall, new Vector3(stairDoorX0, BayTop + stairDoorH, 12f), new Vector3(stairDoorX1, top, 12.6f));
            Slab(g, "Corridor roof", _concDark, new Vector3(x0, top, 7.4f), new Vector3(x1, top + 0.6f, 12.6f));
            Block(x0, 7.4f, x1, 12.6f);
            // The upper floor level sits at BayTop and reaches from RampC0 to the corridor's x1
            // end.
            Slab(g, "Corridor C upper floor", _floor, new Vector3(RampC0, 0f, 8f), new Vector3(x1, BayTop, 12f));

            // The ramp between the two floor levels.
            float rampLen = Mathf.Sqrt(146.25f);
            // The ramp rises 1.5 over a run of 12, so its length is sqrt(12² + 1.5²) =
            // sqrt(146.25) ≈ 12.09. Its pitch is atan2(1.5, 12) ≈ 7.1 degrees, applied as a roll
            // about z.
            float rampPitch = Mathf.Atan2(1.5f, 12f) * Mathf.Rad2Deg;
            Box(g, "Corridor C ramp", _floor, new Vector3(-39f, 0.71834326f, 10f), new Vector3(rampLen, 0.3f, 4f),
                new Vector3(0f, 0f, rampPitch), true);
            // The sloped ramp is filed as six flat collision steps from RampC1 to RampC0, each one
            // a sixth of the span. Each step's top is FloorC at its midpoint; for i = 0 the step
            // spans RampC1 to one sixth of the way to RampC0.
            for (int i = 0; i < 6; i++)
            {
                float from = Mathf.Lerp(RampC1, RampC0, i / 6f);
                float to = Mathf.Lerp(RampC1, RampC0, (i + 1) / 6f);
                FileFloor(new Vector3(from, G, 8f), new Vector3(to, FloorC((from + to) * 0.5f), 12f));
            }
            FloorPaint(g, _floor, x0, 8f, RampC1, 12f, G, 0.006f);
            FloorPaint(g, _hazard, -45.6f, 8f, -44.95f, 12f, 0.12434319f, 0.006f);
            foreach (var z in new[] { 8.35f, 11.55f })
            {
                // The lines are 0.16 above the ramp's centre height: half the 0.3 ramp thickness
                // plus 0.01, so they lie on its top face. Each line is centred at z + 0.05, so it
                // covers z to z + 0.1.
                Box(g, "Ramp line", _paintRed, new Vector3(-39f, 0.8783432f, z + 0.05f), new Vector3(rampLen, 0.01f, 0.1f),
                    new Vector3(0f, 0f, rampPitch), false);
            }

            Deco(g, "Wall skin", _block, new Vector3(x0, G, 8f), new Vector3(x1, top - 0.02f, 8.02f));
            // The north wall's skin is given the stair door gap as one Vector3 holding the door's
            // two x ends and its top height.
            Skin(g, "Wall skin", _block, true, 11.98f, 12f, x0, x1, G, top - 0.02f,
                new[] { new Vector3(stairDoorX0, stairDoorX1, BayTop + stairDoorH) });
            Deco(g, "Ceiling", _ceiling, new Vector3(x0, top - 0.04f, 8f), new Vector3(x1, top - 0.02f, 12f));
            AddZone("corridorC", new Vector3(x0, -0.18165682f, 8f), new Vector3(x1, top, 12f));

            // Strip lights start 2 in from x1 and step 4 toward x0 while more than 1 from it, so
            // they go -30.5, -34.5 and so on. The boolean passed flips on each light, starting
            // true.
            int lampIndex = 0;
            float lampX = x1 - 2f;
            while (lampX > x0 + 1f)
            {
                Strip(g, "corridorC", new Vector3(lampX, top - 0.06f, 10f), true, lampIndex % 2 == 0, 11f, 1.25f);
                lampX -= 4f;
                lampIndex++;
            }
            HazardFrame(g, 8.2f, 11.8f, 3.6f, -28f, 1f, false, BayTop, 0);
            // The two beacons sit on opposite walls, each facing into the corridor.
            AlarmBeacon(g, "corridorC", new Vector3(-36f, 3.718343f, 8.13f), Vector3.forward, true);
            AlarmBeacon(g, "corridorC", new Vector3(-43.5f, 3.718343f, 11.87f), Vector3.back, true);
            Cctv(g, new Vector3(x1 - 0.4f, top - 0.3f, 11.7f), new Vector3(-1f, -0.4f, -0.2f));
            Stencil(g, new Vector3(-38f, 2.5183432f, 11.96f), Vector3.back, 0.22f, _paintYellow, Ink, "CORE ACCESS · AREA 7");
            Sign(g, new Vector3(-41.5f, 2.418343f, 8.05f), Vector3.forward, 0.13f, Look.Restricted,
                new[] { "LEVEL 5 CLEARANCE", "REQUIRED BEYOND THIS POINT" });
            Sign(g, new Vector3(-35f, 3.6183434f, 8.05f), Vector3.forward, 0.12f, Look.Warning, new[] { "RAMP" });
            Sign(g, new Vector3(-44.6f, 3.3183432f, 11.95f), Vector3.back, 0.12f, Look.Danger,
                new[] { "HIGH VOLTAGE", "BEYOND THIS POINT" });

            // The core door position and facing are stored in shared fields rather than built
            // here.
            CoreDoor = W(CEnd + 1.7f, G, 10f);
            CoreDoorYaw = YawL(-1f, 0f);
            _insidePosts.Add(new Spot(W(CEnd + 2.4f, G, 11.2f), YawL(1f, 0f), "corridor C, the chamber door"));

            // ----------------------------------------------- The control stair
            var stair = Group("Control stair", _in);
            // The stair door is 1.8 wide and 2.45 tall, centred in the wall gap at z 12.3. The
            // offset passed after its size is the door width plus 0.05, along -x. The 7 here
            // matches the 7 given to both readers below.
            Door(stair, 7, "Control room stair door",
                new Vector3((stairDoorX0 + stairDoorX1) * 0.5f, BayTop + (stairDoorH - 0.05f) * 0.5f, 12.3f),
                new Vector3(stairDoorX1 - stairDoorX0, stairDoorH - 0.05f, 0.1f),
                new Vector3(-(stairDoorX1 - stairDoorX0) - 0.05f, 0f, 0f),
                _door, false, false, false,
                new Vector3((stairDoorX0 + stairDoorX1) * 0.5f, BayTop, 12.3f), 0.6f, 0f, "AREA 7", "CONTROL", true, true);
            HazardFrame(stair, stairDoorX0, stairDoorX1, stairDoorH, 12.3f, 0.6f, true, BayTop, 0);
            // One reader sits on the corridor face of the wall, past the door's east end. The
            // other sits on the stair face, past its west end, facing the other way.
            Reader(stair, 7, new Vector3(stairDoorX1 + 0.4f, 2.7683432f, 11.98f), Vector3.back);
            Reader(stair, 7, new Vector3(stairDoorX0 - 0.4f, 2.7683432f, 12.62f), Vector3.forward);
            Sign(stair, new Vector3((stairDoorX0 + stairDoorX1) * 0.5f, BayTop + stairDoorH + 0.46f, 11.93f), Vector3.back, 0.1f,
                Look.Restricted, new[] { "CONTROL ROOM", "STAFF ONLY" });

            float wellX0 = StairWellW;
            float wellX1 = -29.8f;
            float wellZ1 = 24f;
            float wellTop = 13.7f;
            float innerX0 = wellX0 + ShaftT;
            float innerX1 = wellX1 - ShaftT;
            float wellZ0 = 12.6f;
            float innerZ1 = wellZ1 - ShaftT;
            float lowerX = innerX1 - 1.15f;
            float upperX = innerX0 + 1.15f;
            float lowerStartZ = wellZ0 + 1.2f;
            float landingZ = innerZ1 - 2.3f;
            float headZ = 13.4f;
            // Both flights climb 7.901657 in total, shared over their combined horizontal run. The
            // lower flight runs landingZ - lowerStartZ, north to the landing. The upper flight
            // runs landingZ - headZ, back south. Using one rise per metre gives the two flights
            // the same slope.
            float risePerMetre = 7.901657f / (landingZ - lowerStartZ + (landingZ - headZ));
            // The landing height is the lower flight's share of the rise.
            float landingY = BayTop + risePerMetre * (landingZ - lowerStartZ);
            float upperX0 = -39.8f;
            float upperX1 = upperX + 1.15f;
            float upperZ0 = 11.6f;
            float upperZ1 = headZ;
            float upperCeiling = 12.4f;
            float upperBase = 9.120001f;
            float upperRoofTop = upperCeiling + ShaftT;

            Slab(stair, "Stair door sill", _floor, new Vector3(stairDoorX0 - 0.05f, 0f, 11.98f), new Vector3(stairDoorX1 + 0.05f, BayTop, wellZ0));
            Slab(stair, "Stair well floor", _floor, new Vector3(innerX0, 0f, wellZ0), new Vector3(innerX1, BayTop, innerZ1));
            // The west well wall is split into three pieces. One runs full height north of
            // upperZ1. One stays below upperBase south of it. One sits above upperRoofTop.
            // Together they leave an opening where the upper corridor passes through.
            Wall(stair, "Stair well", _concWall, new Vector3(wellX0, 0f, upperZ1), new Vector3(innerX0, wellTop, wellZ1));
            Wall(stair, "Stair well", _concWall, new Vector3(wellX0, 0f, wellZ0), new Vector3(innerX0, upperBase, upperZ1));
            Wall(stair, "Stair well", _concWall, new Vector3(wellX0, upperRoofTop, upperZ0 - 0.3f), new Vector3(innerX0, wellTop, upperZ1));
            Wall(stair, "Stair well", _concWall, new Vector3(innerX1, 0f, wellZ0), new Vector3(wellX1, wellTop, wellZ1));
            Wall(stair, "Stair well", _concWall, new Vector3(wellX0, 0f, innerZ1), new Vector3(wellX1, wellTop, wellZ1));
            // The south side of the well only needs wall above the corridor roof at top + 0.6,
            // because the corridor itself closes it below.
            Wall(stair, "Stair well", _concWall, new Vector3(upperX1, top + 0.6f, upperZ0), new Vector3(wellX1, wellTop, wellZ0));
            Wall(stair, "Stair well", _concWall, new Vector3(innerX0, top + 0.6f, 12f), new Vector3(upperX1, upperBase, wellZ0));
            Wall(stair, "Stair well", _concWall, new Vector3(innerX0, top + 0.6f, upperZ0 - 0.3f), new Vector3(wellX1, wellTop, upperZ0));
            Slab(stair, "Stair well roof", _concDark, new Vector3(wellX0, wellTop, upperZ0 - 0.3f), new Vector3(wellX1, wellTop + ShaftT, wellZ1));

            // Both flights and the edge rail add to one mesh builder, which is built into a single
            // rail mesh afterwards. The flights and the edge rail must run before Build.
            var rails = new MeshB();
            Flight(stair, rails, new Vector3(lowerX, BayTop, lowerStartZ), new Vector3(lowerX, landingY, landingZ), 2.3f,
                "control stair, lower flight", -1, true);
            Slab(stair, "Stair landing", _floor, new Vector3(innerX0, landingY - 0.15f, landingZ), new Vector3(innerX1, landingY, innerZ1));
            Flight(stair, rails, new Vector3(upperX, landingY, landingZ), new Vector3(upperX, CtrlFloor, headZ), 2.3f,
                "control stair, upper flight", -1, false);
            EdgeRail(stair, rails, new Vector3(upperX1, CtrlFloor, wellZ0), new Vector3(upperX1, CtrlFloor, headZ));
            MeshPiece(stair, "Stair rails", _steelYellow, rails.Build("DamCtrlStairRails"), false, true);

            // Each landing entry is a named walk segment from one point to the next. The door,
            // landing and head segments join end to start. The gaps between them are covered by
            // the two flights.
            _landings.Add(("control stair, inside its door", new Vector3(lowerX, BayTop, 11.4f), new Vector3(lowerX, BayTop, lowerStartZ)));
            _landings.Add(("control stair, its landing", new Vector3(lowerX, landingY, landingZ), new Vector3(lowerX, landingY, landingZ + 0.9f)));
            _landings.Add(("control stair, its landing", new Vector3(lowerX, landingY, landingZ + 0.9f), new Vector3(upperX, landingY, landingZ + 0.9f)));
            _landings.Add(("control stair, its landing", new Vector3(upperX, landingY, landingZ + 0.9f), new Vector3(upperX, landingY, landingZ)));
            // headZ (13.4) is north of upperZ0 + 0.9 (12.5). The head path therefore steps south
            // first, then turns west along the upper corridor to upperX0 + 1.2.
            _landings.Add(("control stair, its head", new Vector3(upperX, CtrlFloor, headZ), new Vector3(upperX, CtrlFloor, upperZ0 + 0.9f)));
            _landings.Add(("control stair, its head", new Vector3(upperX, CtrlFloor, upperZ0 + 0.9f), new Vector3(upperX0 + 1.2f, CtrlFloor, upperZ0 + 0.9f)));

            var stairLamps = new (Vector3 pos, Vector3 face)[]
            {
                (new Vector3(innerX1 - 0.04f, 4.6183434f, wellZ0 + 0.9f), Vector3.left),
                (new Vector3(0.5f * (innerX0 + innerX1), landingY + 3f, innerZ1 - 0.04f), Vector3.back),
                (new Vector3(innerX0 + 0.04f, 12.42f, headZ + 1.6f), Vector3.right),
            };
            foreach (var (pos, face) in stairLamps)
            {
                // A lamp facing along x is mounted on an x wall, so its long 1.2 side runs along
                // z; otherwise the long side runs along x.
                Box(stair, "Stair lamp", _tube, pos,
                    face.x != 0f ? new Vector3(0.05f, 0.14f, 1.2f) : new Vector3(1.2f, 0.14f, 0.05f), default, false);
                // The light fitting sits 0.5 out from the lamp along its facing direction.
                Fitting("control", pos + face * 0.5f, 9f, 0.9f, new Color(0.9f, 0.95f, 1f), false, default);
            }
            AddZone("control", new Vector3(innerX0, 1.3183432f, wellZ0), new Vector3(innerX1, wellTop, innerZ1));

            // The upper corridor into the control room.
            Slab(stair, "Upper corridor floor", _floor, new Vector3(upperX0, upperBase, upperZ0), new Vector3(upperX1, CtrlFloor, upperZ1));
            Wall(stair, "Upper corridor wall", _concWall, new Vector3(upperX0, top + 0.6f, upperZ0 - 0.3f), new Vector3(innerX0, upperRoofTop, upperZ0));
            Wall(stair, "Upper corridor wall", _concWall, new Vector3(upperX0, upperBase, upperZ1), new Vector3(wellX0, upperRoofTop, upperZ1 + 0.3f));
            Slab(stair, "Upper corridor roof", _concDark, new Vector3(upperX0, upperCeiling, upperZ0 - 0.3f), new Vector3(wellX0, upperRoofTop, upperZ1 + 0.3f));
            Deco(stair, "Ceiling", _ceiling, new Vector3(upperX0, upperCeiling - 0.03f, upperZ0), new Vector3(wellX0, upperCeiling - 0.01f, upperZ1));
            Box(stair, "Upper corridor lamp", _tube, new Vector3(-37f, upperCeiling - 0.06f, (upperZ0 + upperZ1) * 0.5f),
                new Vector3(1.2f, 0.04f, 0.12f), default, false);
            Fitting("control", new Vector3(-37f, upperCeiling - 0.4f, (upperZ0 + upperZ1) * 0.5f), 7f, 0.8f,
                new Color(0.9f, 0.95f, 1f), false, default);
            AddZone("control", new Vector3(upperX0, 9.320001f, upperZ0), new Vector3(upperX1, wellTop, upperZ1));
        }

        // ----------------------------------------------------- The tower (core)

        private static void Tower()
        {
            var g = Group("Core tower", _in);
            var cut = new List<Opening> { DoorOpening, EscapeOpening, ControlOpening };
            // The wall, roof and parapet share the same opening list, so their cuts line up. The
            // roof ring starts at radius 2, and the parapet is a thin band from 15.6 out to ROut.
            MeshPiece(g, "Tower wall", _concTower,
                RingWall(Tc.x, Tc.y, RIn, ROut, -0.5f, 44.6f, cut, 7.5f, "DamTowerWall", false, false),
                true, true);
            MeshPiece(g, "Tower roof", _concDark,
                RingWall(Tc.x, Tc.y, 2f, ROut, 44.6f, TowerTop, cut, 7.5f,
                    "DamTowerRoof", true, true),
                true, true);
            MeshPiece(g, "Tower parapet", _concDark,
                RingWall(Tc.x, Tc.y, 15.6f, ROut, TowerTop, 47.1f, cut, 7.5f,
                    "DamTowerParapet", true, false),
                true, true);
            // These fields keep the tower's centre, inner radius and wall top for use outside this
            // method.
            _towerC = Tc; _towerR = RIn; _towerTop = 44.6f;

            // Collision for the ring wall, in ten-degree pieces; those over a door start above it.
            for (int seg = 0; seg < 36; seg++)
            {
                float a0 = seg * 10f;
                float a1 = a0 + 10f;
                float mid = a0 + 5f;
                var min = Vector3.positiveInfinity;
                var max = Vector3.negativeInfinity;
                foreach (var deg in new[] { a0, a1 })
                {
                    foreach (var r in new[] { RIn, ROut })
                    {
                        var p = new Vector3(Tc.x + Mathf.Cos(deg * Mathf.Deg2Rad) * r, 0f, Tc.y + Mathf.Sin(deg * Mathf.Deg2Rad) * r);
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                }
                // Only the door and escape openings lift a piece above a door. Their collision
                // starts at 4.7183433 so the opening below stays passable.
                bool overDoor = AngleIn(mid, DoorOpening.a0, DoorOpening.a1) || AngleIn(mid, EscapeOpening.a0, EscapeOpening.a1);
                min.y = overDoor ? 4.7183433f : 0f;
                max.y = TowerTop;
                FileWall(min, max);
            }
            BlockRound(Tc.x, Tc.y, ROut);

            // The fins: 24 around the upper half, one per 15 degrees.
            var ringFins = new MeshB();
            // The fins sit at 7.5, 22.5 … 352.5 degrees, halfway between 15-degree marks, on
            // radius 16.25. They rise from 21 to TowerTop.
            for (int k = 0; k < 24; k++)
            {
                float a = (k * 15f + 7.5f) * Mathf.Deg2Rad;
                var foot = new Vector3(Tc.x + Mathf.Cos(a) * 16.25f, 0f, Tc.y + Mathf.Sin(a) * 16.25f);
                Prism(ringFins, foot + Vector3.up * 21f, foot + Vector3.up * TowerTop, 0.3f);
            }
            MeshPiece(g, "Tower fins", _concTower, ringFins.Build("DamTowerFins"), false, true);
            // The band is an uncut ring from ROut to 16.35 between heights 20.6 and 21.4, just
            // below where the fins start at 21.
            MeshPiece(g, "Tower band", _concDark,
                RingWall(Tc.x, Tc.y, ROut, 16.35f, 20.6f, 21.4f, null, 7.5f, "DamTowerBand", true, false),
                false, true);
            // The lettering is placed 0.05 proud of the outer wall on two faces, the +z side and
            // the -x side.
            Text(g, "AREA 7", new Vector3(Tc.x, FirstLightTo, Tc.y + ROut + 0.05f), Vector3.forward, 3.2f,
                new Color(0.16f, 0.16f, 0.17f), TextAnchor.MiddleCenter);
            Text(g, "AREA 7", new Vector3(Tc.x - ROut - 0.05f, FirstLightTo, Tc.y), Vector3.left, 3.2f,
                new Color(0.16f, 0.16f, 0.17f), TextAnchor.MiddleCenter);
            foreach (var deg in new[] { PierU, 135f, 225f, 315f })
            {
                float a = deg * Mathf.Deg2Rad;
                // Kept apart from merging so each aviation light stays its own instance.
                var lamp = Ball(g, "Tower top light~nomerge", _aviationOff,
                    new Vector3(Tc.x + Mathf.Cos(a) * 15.8f, 47.3f, Tc.y + Mathf.Sin(a) * 15.8f), 0.3f);
                // The renderers are collected in _aviationLamps so the four lights can be reached
                // after building; they start with the off material.
                _aviationLamps.Add(lamp.GetComponent<Renderer>());
            }

            // The block beside the tower: an arc of the ring, the inner run south, then square to the back.
            float arcFrom = 1.0646509f;
            float arcTo = -0.6981317f;
            var outline = new List<Vector2>();
            // Seventeen points sweep the arc from arcFrom to arcTo radians on radius 15.7,
            // including both ends.
            for (int i = 0; i <= 16; i++)
            {
                float a = Mathf.Lerp(arcFrom, arcTo, i / 16f);
                outline.Add(new Vector2(Tc.x + Mathf.Cos(a) * 15.7f, Tc.y + Mathf.Sin(a) * 15.7f));
            }
            float arcEndX = outline[outline.Count - 1].x;
            var south = InnerRun(arcEndX, -28.5f, 16, 7.5f);
            outline.AddRange(south);
            // Two square corners at z = 24 close the outline, first at x = -28.5 and then back at
            // the arc's starting x.
            outline.Add(new Vector2(-28.5f, 24f));
            outline.Add(new Vector2(outline[0].x, 24f));
            int count = outline.Count;
            // count is taken after the outline is complete, so the predicate marks the last two
            // points, the corners added at z = 24.
            var shell = PolySlab(outline, 0f, 20f, false, i => i == count - 2 || i == count - 1, "DamBlockShell", 1f);
            MeshPiece(g, "Block beside the tower", _concWall, shell, true, true);
            // The parapet is centred halfway between the outline's first x and -28.5, and its
            // width is the distance between them. It spans z 23.6 to 24 and sits on the 20-high
            // block.
            Box(g, "Block parapet", _concDark, new Vector3((outline[0].x - 27.5f - 1f) * 0.5f, 20.35f, 23.800001f),
                new Vector3(Mathf.Abs(outline[0].x + 27.5f + 1f), 0.7f, 0.4f), default, true);
            // Collision for the block is filed as the north part from HallN to 24, and the south
            // part from the inner run back to the corridor wall at 7.4.
            FileWall(new Vector3(outline[0].x, 0f, HallN), new Vector3(-28.5f, 20f, 24f));
            FileWall(new Vector3(arcEndX, 0f, InnerAt(arcEndX, 8f) - 0.5f), new Vector3(-28.5f, 20f, 7.4f));
            // A roof collision layer from 19.6 to 20 covers the block's top.
            FileFloor(new Vector3(outline[0].x, 19.6f, InnerAt(arcEndX, 8f)), new Vector3(-28.5f, 20f, 24f));
            Block(arcEndX, InnerAt(arcEndX, 8f), -28.5f, 24f);
        }
        /// <summary>
        /// Returns the point at angle deg and radius r around the tower centre, at height y. Tc.y
        /// is used as the z coordinate.
        /// </summary>
        private static Vector3 OnRing(float deg, float r, float y)
        {
            var a = deg * Mathf.Deg2Rad; return new Vector3(Tc.x + Mathf.Cos(a) * r, y, Tc.y + Mathf.Sin(a) * r);
        }
        /// <summary>
        /// Returns the horizontal unit vector pointing from angle deg on the ring toward the tower
        /// centre.
        /// </summary>
        private static Vector3 Inward(float deg)
        {
            var a = deg * Mathf.Deg2Rad; return new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a));
        }
    }
}
