/*
 * Builds corridor A, its three side rooms and corridor B as static scene geometry, and records the
 * positions later code reads from static fields. CorridorA and CorridorB each create their own
 * group and place walls, slabs, blocking volumes, a blast door with readers, paint, lights, zones
 * and dressing through shared helpers of the partial class. CorridorA calls SideRoom once per
 * entry it uses from SideRooms, and CorridorB uses FloorB to give each floor segment the height of
 * its ramp. Both methods append to shared lists such as _insidePosts, _corrFile and _corrFire and
 * set start positions and yaws.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Runs along u from u0 to u1 with its floor band between AV0 and AV1, and its corridor
        /// walls on the 29.2 side. Each side-room opening in the wall must match the span that
        /// SideRoom later builds its door in, which is the SideRooms entry ±0.55.
        /// </summary>
        private static void CorridorA()
        {
            var g = Group("Corridor A", _in);

            // es is the corridor's ceiling height and the top of every full-height wall here;
            // walls, roof and the blocking volume run to u1 + 0.6 so they reach 0.6 past the far
            // end u1.
            float u0 = -13.940001f, u1 = BU1;
            float es = 3.618343f;
            float doorU = 10f;

            // Openings cut from the wall run: a 0.6-wide gap for the doorway, 9.7 to 10.3 with
            // doorU = 10, plus a 1.1-wide gap around each side-room centre.
            var gaps = new List<Vector2> { new(doorU - 0.3f, doorU + 0.3f) };
            foreach (float cr in SideRooms)
            {
                gaps.Add(new Vector2(cr - 0.55f, cr + 0.55f));
            }
            // Each returned Vector2 is used as the start and end u of one solid wall piece, so the
            // wall is rebuilt from what lies between the gaps.
            foreach (Vector2 part in Subtract(u0, u1 + 0.6f, gaps))
            {
                Wall(g, "Corridor wall", _concWall, new Vector3(part.x, 0f, AV1), new Vector3(part.y, es, 29.2f));
            }

            // the band over the doorway
            Wall(g, "Corridor wall", _concWall, new Vector3(doorU - 0.3f, 3.5183432f, AV1),
                new Vector3(doorU + 0.3f, es, 29.2f));

            // Each lintel fills its side-room gap from 2.3183432 up to es, the same top the
            // wall-skin and dado openings use further down.
            foreach (float cr in SideRooms)
            {
                Wall(g, "Door lintel", _concWall,
                    new Vector3(cr - 0.55f, 2.3183432f, AV1),
                    new Vector3(cr + 0.55f, es, 29.2f));
            }

            Wall(g, "Blast door housing", _concWall,
                new Vector3(doorU - 0.6f, 0f, 29.2f), new Vector3(doorU + 0.6f, es + ShaftT, 32.6f));
            // The roof sits on top of the walls (es to es + 0.6), and the blocking volume covers
            // the whole corridor plus the blast door housing out to z 32.6.
            Slab(g, "Corridor roof", _concDark, new Vector3(u0, es, AV0), new Vector3(u1 + 0.6f, es + 0.6f,
                29.2f));
            Block(u0, AV0, u1 + 0.6f, 32.6f);

            // blast door 1
            Wall(g, "Blast door frame", _concWall, new Vector3(doorU - 0.3f, 0f, AV0),
                new Vector3(doorU + 0.3f, es, 25.1f));
            // The three frame pieces leave an opening from z 25.1 to 28.1 under a header at
            // 3.3183432; the door below is centred at 26.6, the midpoint of that span.
            Wall(g, "Blast door frame", _concWall, new Vector3(doorU - 0.3f, 3.3183432f, 25.1f),
                new Vector3(doorU + 0.3f, es, 28.1f));
            Wall(g, "Blast door frame", _concWall, new Vector3(doorU - 0.3f, 0f, 28.1f),
                new Vector3(doorU + 0.3f, 3.3183432f, AV1));
            Door(g, 1, "Blast door 1 (corridor A)", new Vector3(doorU, 1.7683432f, 26.6f),
                new Vector3(ShaftT, 3.3f, 3.2f), new Vector3(0f, 0f, 3.4f),
                _doorDark,
                true, true, false,
                new Vector3(doorU, G, 26.6f),
                0.6f, 0f,
                "CHECKPOINT", "TURBINE HALL",
                true, true);

            // its readers sit on either side of the leaf, facing each way
            Reader(g, 1, new Vector3(doorU - 0.32f, 1.3183433f, 28.35f), Vector3.left);
            // At doorU ± 0.32 each reader clears the 0.6-thick frame (doorU ± 0.3) by 0.02, and at
            // 24.85 and 28.35 it sits 0.25 beyond either edge of the door opening.
            Reader(g, 1, new Vector3(doorU + 0.32f, 1.3183433f, 24.85f), Vector3.right);
            HazardFrame(g, 25.1f, 28.1f, 3.2f, doorU, 0.6f, false, G, 0);

            // Two 0.8-wide hazard bands, one on each face of the frame: doorU - 1.1 to doorU - 0.3
            // and doorU + 0.3 to doorU + 1.1.
            FloorPaint(g, _hazard, doorU - 1.1f, AV0, doorU - 0.3f, AV1, 0.12434319f, 0.006f);
            FloorPaint(g, _hazard, doorU + 0.3f, AV0, doorU + 1.1f, AV1, 0.12434319f, 0.006f);

            // ---------------- set dressing ----------------

            Sign(g, new Vector3(doorU - 1.3f, 2.118343f, 24.65f),
                Vector3.forward, 0.1f,
                Look.Warning, "BLAST DOOR", "KEEP CLEAR");

            // One wall is skinned as a single piece up to BU0; the other goes through Skin because
            // it has the three side-room openings.
            Deco(g, "Wall skin", _block,
                new Vector3(u0, G, AV0), new Vector3(BU0, es - 0.02f, 24.62f));
            // Each triple holds the start and end u of a side-room opening and the height it is
            // cut to, which matches the lintel underside.
            Skin(g, "Wall skin", _block, true, 28.58f, AV1, u0, u1, G, es - 0.02f,
                new Vector3(SideRooms[0] - 0.55f, SideRooms[0] + 0.55f, 2.3183432f),
                new Vector3(SideRooms[1] - 0.55f, SideRooms[1] + 0.55f, 2.3183432f),
                new Vector3(SideRooms[2] - 0.55f, SideRooms[2] + 0.55f, 2.3183432f));
            Deco(g, "Dado", _blockDado,
                new Vector3(u0, G, 24.62f), new Vector3(BU0, 1.2183433f, 24.630001f));
            // The dado openings are cut to the dado's own top, 1.2183433, so each doorway shows no
            // dado strip.
            Skin(g, "Dado", _blockDado, true, 28.57f, 28.58f, u0, u1, G, 1.2183433f,
                new Vector3(SideRooms[0] - 0.55f, SideRooms[0] + 0.55f, 1.2183433f),
                new Vector3(SideRooms[1] - 0.55f, SideRooms[1] + 0.55f, 1.2183433f),
                new Vector3(SideRooms[2] - 0.55f, SideRooms[2] + 0.55f, 1.2183433f));
            Deco(g, "Ceiling", _ceiling, new Vector3(u0, es - 0.04f, AV0),
                new Vector3(u1, es - 0.02f, AV1));

            FloorPaint(g, _floor, u0, AV0, u1, AV1, G, 0.006f);
            // The yellow and blue lines stop at u1 - 2, where the red block starts; the red block
            // spans z 24.95 to 28.25, from the yellow line's start to the blue line's end.
            FloorPaint(g, _paintYellow, u0, 24.95f, u1 - 2f,
                25.050001f, 0.12534319f, 0.006f);
            FloorPaint(g, _paintBlue, u0, 28.15f, u1 - 2f,
                28.25f, 0.12534319f, 0.006f);
            FloorPaint(g, _paintRed, u1 - 2f, 24.95f, u1 - ShaftIn, 28.25f, 0.12534319f, 0.006f);

            AddZone("corridorA", new Vector3(u0, -0.18165682f, AV0),
                new Vector3(u1, es, AV1));
            // A strip every 4 units from u0 + 2 while x stays below u1 - 1; si alternates the flag
            // true, false, true, so neighbouring strips differ. With u0 = -13.94 the first strip
            // is at -11.94.
            int si = 0;
            for (float x = u0 + 2f; x < u1 - 1f; x += 4f)
            {
                Strip(g, "corridorA", new Vector3(x, es - 0.06f, 26.6f),
                    true, si % 2 == 0, 10f, 1.25f);
                ++si;
            }

            foreach (float cx in new[] { u0 + 4f, 6f, ST1 })
            {
                Cctv(g, new Vector3(cx, es - 0.25f, 28.300001f),
                    new Vector3(1f, -0.35f, -0.25f));
            }

            foreach (float ax in new[] { u0 + 8f, 4f, CastGridU, SndPassNear })
            {
                AlarmBeacon(g, "corridorA", new Vector3(ax, 3.118343f, 28.470001f),
                    Vector3.back, true);
            }

            // The three calls use indices 0, 1 and 2, so SideRooms needs at least three entries;
            // the u ranges given here are each room's inner width.
            SideRoom(g, 0, -3.2f, 3.2f,
                "LAB 2");
            SideRoom(g, 1, 4f, 9.1f,
                "RECORDS");
            SideRoom(g, 2, 22.6f, 28.4f,
                "SERVER ROOM");

            Stencil(g, new Vector3(u0 + 6.5f, 2.0183432f, 24.640001f),
                Vector3.forward, 0.42f, _paintYellow, Ink, "SECTOR 4");
            Stencil(g, new Vector3(-3f, 2.218343f, 28.56f),
                Vector3.back, 0.18f, null, Ink, "LEVEL B3 · CLEARANCE REQUIRED");
            Sign(g, new Vector3(7.2f, 2.218343f, 24.65f),
                Vector3.forward, 0.14f,
                Look.Restricted, "NO UNESCORTED", "VISITORS");
            Sign(g, new Vector3(12.5f, 2.3183432f, 28.550001f),
                Vector3.back, 0.14f,
                Look.Restricted, "AUTHORIZED PERSONNEL ONLY");

            Stencil(g, new Vector3(20f, 2.0183432f, 24.640001f),
                Vector3.forward, 0.42f, _paintYellow, Ink, "SECTOR 4");
            Stencil(g, new Vector3(27.4f, 2.5183432f, 28.56f),
                Vector3.back, 0.2f, null, SignRed,
                "TURBINE HALL  ▶");
            Stencil(g, new Vector3(27.4f, 2.118343f, 28.56f),
                Vector3.back, 0.14f, null, Ink,
                "CORE ACCESS · AREA 7");

            // CorridorStart sits 1.6 inside the corridor's start u0, on the door's centreline z
            // 26.6.
            CorridorStart = W(u0 + 1.6f, G, 26.6f);
            CorridorStartYaw = YawL(1f, 0f);
            _insidePosts.Add(new Spot(W(doorU + 1.6f, G, 27.7f),
                YawL(-1f, 0f), "corridor A, blast door 1"));

            // Six positions in a file along z 26.6, starting 3.5 before the door (6.5 with doorU =
            // 10) and stepping YT4R toward smaller u.
            for (int i = 0; i < 6; i++)
            {
                _corrFile.Add(W(doorU - 3.5f - YT4R * i, G, 26.6f));
            }

            CorrFileYaw = YawL(1f, 0f);

            // Each fin's centre height and size put its bottom at es + 0.6, the roof's top face,
            // and its top at 20; fins repeat every 6 units from -27 while x stays below BU0.
            for (float x = -27f; x < BU0; x += 6f)
            {
                Box(g, "Hall fin", _concWall, new Vector3(x, (es + 0.6f + 20f) * 0.5f,
                    24.85f),
                    new Vector3(0.6f, 20f - es - 0.6f, 0.5f), Vector3.zero, true);
            }
            Text(g, "SECTOR 4", new Vector3(-7f, 13.5f, 24.62f),
                Vector3.forward, 2.6f, new Color(0.17f, 0.17f, 0.18f));
            Text(g, "HARBOR DAM · STATION 4", new Vector3(MegY1, 13f, 24.62f),
                Vector3.forward, 0.9f, new Color(0.17f, 0.17f, 0.18f));

            // four louvres
            for (int i = 0; i < 4; i++)
            {
                // Louvres are spaced 13 apart, at x -20, -7, 6 and 19.
                Box(g, "Hall louvre", _steelDark,
                    new Vector3(-20f + i * 13f, 17.6f, 24.65f),
                    new Vector3(2.4f, YColRank, 0.1f));
            }
        }

        /// <summary>
        /// Builds one side room behind corridor A, from z 29.2 (the corridor wall face) to n = 33,
        /// between the inner bounds u0 and u1, with its door centred on SideRooms[k]. k must be a
        /// valid SideRooms index; 0 gives the lab, 1 the records room, and any other value the
        /// server room.
        /// </summary>
        private static void SideRoom(Transform g, int k, float u0, float u1,
            string placard)
        {
            float cr = SideRooms[k];
            // The partitions, roof and blocking volume reach 0.3 beyond u0, u1 and n; the skins,
            // floor and ceiling stay inside.
            float s = 29.2f;                       // wall face
            float n = s + 3.8f;
            float h = 3.3183432f;

            // The same key is passed to Fitting and AddZone below, so the room's light and zone
            // share one name.
            string cat = k == 1 ? "records" : (k == 0 ? "lab2" : "servers");

            // west, east and north partitions
            Wall(g, "Room wall", _concWall, new Vector3(u0 - 0.3f, 0f, s),
                new Vector3(u0, h, n + 0.3f));
            Wall(g, "Room wall", _concWall, new Vector3(u1, 0f, s),
                new Vector3(u1 + 0.3f, h, n + 0.3f));
            Wall(g, "Room wall", _concWall, new Vector3(u0, 0f, n),
                new Vector3(u1, h, n + 0.3f));

            Slab(g, "Room roof", _concDark, new Vector3(u0 - 0.3f, h, s),
                new Vector3(u1 + 0.3f, h + 0.3f, n + 0.3f));

            Block(u0 - 0.3f, s, u1 + 0.3f, n + 0.3f);

            Deco(g, "Room floor", _floor,
                new Vector3(u0, G, s), new Vector3(u1, 0.12334319f, n));
            Deco(g, "Room ceiling", _ceiling,
                new Vector3(u0, h - 0.02f, s),
                new Vector3(u1, h, n));

            // the wall skins: north, west and east
            Deco(g, "Wall skin", _block,
                new Vector3(u0, G, n - 0.02f),
                new Vector3(u1, h - 0.02f, n));
            Deco(g, "Wall skin", _block,
                new Vector3(u0, G, s),
                new Vector3(u0 + 0.02f, h - 0.02f, n));
            Deco(g, "Wall skin", _block,
                new Vector3(u1 - 0.02f, G, s),
                new Vector3(u1, h - 0.02f, n));

            // The 1-wide door starts at cr - 0.5, so it fits in the 1.1-wide opening centred on cr
            // with 0.05 spare on each side.
            SwingApartmentDoor door = SwingDoor(g, placard + " door",
                new Vector3(cr - 0.5f, G, 28.9f),
                Vector3.right, Vector3.forward, 1f, 2.1f, _door, false, 0.6f);

            Box(g, "Placard", _signWhite, new Vector3(cr,
                2.5683432f,
                28.57f),
                new Vector3(1.1f, 0.26f, 0.02f));

            // The text sits 0.015 in front of the placard toward the corridor and faces back, out
            // of the room.
            Text(g, placard, new Vector3(cr,
                2.5683432f,
                28.555f),
                Vector3.back, 0.13f, Ink);

            // This box is placed under the door's transform rather than the group g.
            Box(door.transform, "Door window", _glassDark, new Vector3(FinSink, AxPadR,
                0f), new Vector3(SchBaitLen, 0.45f, 0.06f));

            // one strip per room in the ceiling
            Box(g, "Room lamp", _tube, new Vector3((u0 + u1) * 0.5f,
                h - 0.05f, (s + n) * 0.5f), new Vector3(1.2f, 0.04f, 0.14f));
            Fitting(cat, new Vector3((u0 + u1) * 0.5f, h - ShaftT, (s + n) * 0.5f),
                6f, 0.9f, new Color(0.92f, 0.96f, 1f));
            AddZone(cat, new Vector3(u0, -0.08165681f,
                s), new Vector3(u1, h, n));

            // Lab, records and server dressing are exclusive: the first two branches return, so
            // only other k values reach the server code.
            if (k == 0) // the lab
            {
                Box(g, "Lab bench", _signWhite, new Vector3(u0 + 0.45f,
                    0.56834316f, (s + n) * 0.5f + ShaftT),
                    new Vector3(0.8f, 0.9f, 2.8f), Vector3.zero, true);
                // The bench body (centre 0.56834316, height 0.9) tops out at 1.0183432, the
                // underside of this 0.04-thick top, which overhangs the body by 0.025 on each
                // side.
                Box(g, "Lab bench top", _blackPaint, new Vector3(u0 + 0.45f,
                    1.0383432f, (s + n) * 0.5f + ShaftT),
                    new Vector3(0.85f, 0.04f, 2.85f));
                Box(g, "Fume hood", _galv, new Vector3(u1 - 0.55f, 1.2183433f,
                    n - 0.6f), new Vector3(1f, 2.2f, 0.9f), Vector3.zero, true);
                Box(g, "Fume hood glass", _glassDark, new Vector3(u1 - SndBedTube, 1.4183432f,
                    n - 0.6f), new Vector3(0.02f, FinSink, 0.8f));

                // the specimen tank against the back wall
                Box(g, "Specimen tank", _galv,
                    new Vector3((u0 + u1) * 0.5f, 0.5183432f, n - 0.55f),
                    new Vector3(2f, 0.8f, 0.8f), Vector3.zero, true);
                Box(g, "Specimen water", _water,
                    new Vector3((u0 + u1) * 0.5f, 1.2683432f, n - 0.55f),
                    new Vector3(ShaftIn, FinSink, FinSink));
                Box(g, "Specimen fin", _blackPaint,
                    new Vector3((u0 + u1) * 0.5f + 0.2f, 1.4183432f, n - 0.55f),
                    new Vector3(0.03f, 0.2f, 0.16f), new Vector3(0f, 0f, 12f));

                // the whiteboard
                Box(g, "Whiteboard", _signWhite, new Vector3(u1 - 0.03f,
                    1.7183433f, s + 1.2f),
                    new Vector3(0.03f, 1f, 1.6f));
                // The board's face is at u1 - 0.045, and the text at u1 - 0.05 sits just in front
                // of it, facing into the room.
                Text(g, "TRIAL 14 · AGGRESSION +38%",
                    new Vector3(u1 - 0.05f, 1.8683432f, s + 1.2f),
                    Vector3.left, 0.075f, SignRed);
                Text(g, "RELEASE COHORT C · HARBOR",
                    new Vector3(u1 - 0.05f, BayTop, s + 1.2f),
                    Vector3.left, 0.065f, Ink);

                Box(g, "Stool", _blackPaint, new Vector3(u0 + 1.2f, 0.4683432f,
                    (s + n) * 0.5f), new Vector3(0.36f, FinSink, 0.36f));
                return;
            }

            if (k == 1) // records: boxed files, a filing cabinet, a desk
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three shelving units 1.5 apart; for RECORDS with u0 = 4 they stand at 4.6,
                    // 6.1 and 7.6, each holding four box tiers 0.52 apart that alternate blue and
                    // white.
                    float bx = u0 + 0.6f + i * 1.5f;
                    Box(g, "Shelving", _galv, new Vector3(bx, 1.2183433f,
                        n - 0.45f), new Vector3(1.2f, 2.2f, 0.6f), Vector3.zero, true);
                    for (int j = 0; j < 4; j++)
                    {
                        Box(g, "Box files", j % 2 == 0 ? _paintBlue : _signWhite,
                            new Vector3(bx, 0.4683432f + j * 0.52f, n - 0.45f),
                            new Vector3(1.1f, 0.3f, 0.5f));
                    }
                }

                Box(g, "Filing cabinet", _door, new Vector3(u1 - ShaftT, 0.7783432f,
                    s + 0.6f), new Vector3(0.6f, 1.32f, FinSink), Vector3.zero, true);
                Box(g, "Records desk", _desk, new Vector3(u0 + 0.6f, 0.49834317f,
                    s + 0.9f), new Vector3(1f, 0.76f, YColRank), Vector3.zero, true);
                return;
            }

            // server room: racks down the long wall, blinking lights, cable tray
            for (int i = 0; i < 3; i++)
            {
                // Racks are ShaftIn apart from u0 + 0.9, centred at n - 0.55 with depth 0.95, so
                // their front face is at n - 1.025.
                float rx = u0 + 0.9f + i * ShaftIn;
                Box(g, "Server rack", _blackPaint, new Vector3(rx, 1.1683432f, n - 0.55f),
                    new Vector3(FinSink, 2.1f, 0.95f), Vector3.zero, true);
                for (int j = 0; j < 7; j++)
                {
                    // Seven lights per rack, 0.24 apart in height, alternating between two x
                    // offsets; the lights are amber where (j + i) % 3 == 0, so the pattern shifts
                    // by one on each rack. At n - 1.03 with depth 0.01 they lie against the rack
                    // front at n - 1.025.
                    Box(g, "Rack lights", ((j + i) % 3 == 0) ? _amberOn : _greenOn,
                        new Vector3(rx - 0.2f + (j % 2) * ShaftT, 0.5183432f + j * 0.24f,
                        n - 1.03f),
                        new Vector3(0.12f, 0.02f, 0.01f));
                }
            }

            // The tray spans the room's width minus ShaftT, centred between u0 and u1.
            Box(g, "Cable tray", _galv, new Vector3((u0 + u1) * 0.5f,
                h - 0.35f, n - 0.55f), new Vector3(u1 - u0 - ShaftT, 0.08f, ShaftT));
            Box(g, "Cooling unit", _signWhite, new Vector3(u0 + 0.45f, 1.0183432f,
                s + 0.6f), new Vector3(FinSink, YT4R, 0.8f), Vector3.zero, true);
        }

        /// <summary>
        /// Floor height of corridor B at depth z. It is BayTop up to z = 9, G from RampB0 on, and
        /// linear in between. The first test wins, so if RampB0 ≤ 9 no division by zero is reached.
        /// At z midway between 9 and RampB0 it returns (BayTop + G) / 2.
        /// </summary>
        private static float FloorB(float z)
        {
            if (z >= RampB0) return G;
            if (z <= 9f) return BayTop;
            return Mathf.Lerp(BayTop,
                G, (z - 9f) / (RampB0 - 9f));
        }

        /// <summary>
        /// The corridor runs along z from 2.4 to AV0 between BU0 and BU1. The upper level ends at z
        /// 9 and the ramp runs down to RampB0, both matching FloorB. Blast door 2 sits across the
        /// corridor at z 23.
        /// </summary>
        private static void CorridorB()
        {
            var g = Group("Corridor B", _in);

            float h = 5.7183433f;

            // east wall, split around the blast door opening
            Wall(g, "Corridor wall", _concWall, new Vector3(BU1, 0f, 1.8000001f),
                new Vector3(33.1f, h, 22.7f));
            Wall(g, "Corridor wall", _concWall, new Vector3(BU1, 0f, 23.3f),
                new Vector3(33.1f, h, 29.2f));
            // This header closes the east wall's 22.7–23.3 gap above 3.5183432, so the opening
            // below it stays at that height.
            Wall(g, "Corridor wall", _concWall, new Vector3(BU1, 3.5183432f, 22.7f),
                new Vector3(33.1f, h, 23.3f));

            Wall(g, "Blast door housing", _concWall, new Vector3(33.1f, 0f, 22.4f),
                new Vector3(36.5f, 4.0183434f, HallN));

            Wall(g, "Corridor wall", _concWall, new Vector3(HallU, 0f, 1.8000001f),
                new Vector3(33.1f, h, 2.4f));
            Slab(g, "Corridor roof", _concDark, new Vector3(BU0, h, 1.8000001f),
                new Vector3(33.1f, h + 0.6f, AV0));
            Wall(g, "Soffit", _concWall, new Vector3(BU0, 3.618343f, 24.300001f), new Vector3(BU1, h, AV0));

            // the corridor floor drops down a ramp to the lower level
            Block(BU0, 1.8000001f, 36.5f, AV0);
            // The upper floor's top is BayTop and ends at z 9, the same values FloorB holds for z
            // ≤ 9.
            Slab(g, "Corridor B upper floor", _floor, new Vector3(BU0, 0f, 2.4f),
                new Vector3(BU1, BayTop, 9f));
            // ln is the ramp's slope length from its rise and run; ang is the tilt in degrees
            // about x, so the box of length ln spans the drop from BayTop to G.
            float ln = Mathf.Sqrt((RampB0 - 9f) * (RampB0 - 9f) + (BayTop - G) * (BayTop - G));
            float ang = Mathf.Atan2(BayTop - G, RampB0 - 9f) * Mathf.Rad2Deg;
            Box(g, "Corridor B ramp", _floor, new Vector3(RecvOffV, 0.71834326f,
                DishR), new Vector3(4f, 0.3f, ln),
                new Vector3(ang, 0f, 0f), true);
            // Six equal slices of the ramp from 9 to RampB0, each registered at the FloorB height
            // of its midpoint. For i = 0 the midpoint is 1/12 of the way down, giving BayTop + (G
            // - BayTop) / 12.
            for (int i = 0; i < 6; ++i)
            {
                float za = Mathf.Lerp(9f, RampB0, i / 6f);
                float zb = Mathf.Lerp(9f, RampB0, (i + 1) / 6f);
                FileFloor(new Vector3(BU0, G, za),
                    new Vector3(BU1, FloorB((za + zb) * 0.5f), zb));
            }
            // Lower-level floor paint, from the ramp's foot RampB0 to AV0 at height G.
            FloorPaint(g, _floor, BU0, RampB0, BU1, AV0, G, 0.006f);
            FloorPaint(g, _hazard, BU0, 20.95f, BU1, FinBV1, 0.12434319f, 0.006f);

            // the ramp's edge lines
            foreach (float bz in new[] { 28.8f, 32.1f })
            {
                // Edge lines at x 28.85 and 32.15, sharing the ramp's length ln and tilt ang so
                // they lie along its surface.
                Box(g, "Ramp line", _paintRed,
                    new Vector3(bz + 0.05f, 0.8783432f,
                    DishR), new Vector3(0.1f, 0.01f, ln), new Vector3(ang, 0f, 0f));
            }

            Deco(g, "Wall skin", _block,
                new Vector3(32.48f, G, 2.4f),
                new Vector3(BU1, h - 0.02f, AV1));
            // The skin's opening runs along z from 4.6 to AxH, the same span as the second hazard
            // frame below.
            Skin(g, "Wall skin", _block, false, BU0, 28.52f,
                2.4f, AV0, G, h - 0.02f, new Vector3(4.6f, AxH, 5.2183433f));
            Deco(g, "Ceiling", _ceiling, new Vector3(BU0, h - 0.04f, 2.4f),
                new Vector3(BU1, h - 0.02f, AV0));

            AddZone("corridorB", new Vector3(BU0, -0.18165682f, 2.4f),
                new Vector3(BU1, h, AV0));
            int si = 0;
            // With x at 4.4, 8.4, 12.4, 16.4 and 20.4 this gives five strips; 24.4 fails the test.
            // The flag alternates, starting true.
            for (float x = 4.4f; x < 24.1f; x += 4f)
            {
                Strip(g, "corridorB", new Vector3(RecvOffV, h - 0.06f, x), false, si % 2 == 0, 11f, 1.25f);
                ++si;
            }

            // The two side pieces and the header leave a door opening from Ring2 to TubeCU in x
            // and below 3.3183432, 0.6 deep from z 22.7 to 23.3; the door is centred at z 23.
            Wall(g, "Blast door frame", _concWall, new Vector3(BU0, 0f, 22.7f),
                new Vector3(Ring2, h, 23.3f));
            Wall(g, "Blast door frame", _concWall, new Vector3(TubeCU, 0f, 22.7f),
                new Vector3(BU1, h, 23.3f));
            Wall(g, "Blast door frame", _concWall, new Vector3(BU0, 3.3183432f, 22.7f),
                new Vector3(BU1, h, 23.3f));
            Door(g, 2, "Blast door 2 (corridor B)",
                new Vector3(RecvOffV, 1.7683432f, 23f),
                new Vector3(3.2f, 3.3f, ShaftT), new Vector3(3.4f, 0f, 0f), _doorDark,
                true, true, false,
                new Vector3(RecvOffV, G, 23f), 0.6f,
                0f, "TURBINE HALL", "CHECKPOINT",
                true, true);

            // its readers sit on either side of the leaf, facing each way
            Reader(g, 2, new Vector3(32.25f, 1.3183433f, 23.32f),
                Vector3.forward);
            // These readers sit 0.02 clear of each face of the 22.7–23.3 frame.
            Reader(g, 2, new Vector3(28.75f, 1.3183433f, 22.68f),
                Vector3.back);

            HazardFrame(g, Ring2, TubeCU, 3.2f, 23f, 0.6f, true, G, 0);
            HazardFrame(g, 4.6f, AxH, 3.6f, 28f, 1f, false, BayTop, 0);

            Stencil(g, new Vector3(28.54f, 5.6183434f, 6.4f), Vector3.right,
                0.3f, _paintYellow, Ink, "TURBINE HALL");
            Sign(g, new Vector3(32.46f, 2.3183432f, 19.5f),
                Vector3.left, 0.13f, Look.Warning,
                "RAMP", "WATCH YOUR STEP");
            Stencil(g, new Vector3(32.46f, 2.418343f, 25.1f) + new Vector3(0f, 0f, -0.9f),
                Vector3.left, 0.16f, null, Ink, "LEVEL B3");

            Sign(g, new Vector3(32.46f, 3.8183432f, 5.2f), Vector3.left,
                0.12f, Look.Danger, "DEEP WATER", "TURBINE PIT AHEAD");

            AlarmBeacon(g, "corridorB", new Vector3(32.37f,
                3.418343f, ROut), Vector3.left, true);
            AlarmBeacon(g, "corridorB", new Vector3(28.63f,
                3.418343f, 25.5f), Vector3.right, true);
            AlarmBeacon(g, "corridorB", new Vector3(28.63f,
                3.418343f, 20.6f), Vector3.right, true);
            // Takes whatever entry is last in _beacons at this point, so its position after the
            // beacon calls decides what _corrFoot holds; on an empty list this indexing throws.
            _corrFoot = _beacons[_beacons.Count - 1];

            Cctv(g, new Vector3(32.2f, h - 0.25f,
                24.2f), new Vector3(-0.2f, -0.4f, -1f));

            Bar(g, "Pipe", _galv, new Vector3(32.1f, h - 0.45f,
                2.7f),
                new Vector3(32.1f, h - 0.45f, 24.300001f), 0.3f);
            Box(g, "Cable tray", _galv, new Vector3(Ring2, h - 0.35f,
                13.5f), new Vector3(0.5f, 0.1f, FinBV1));
            Box(g, "Valve chamber", _concDark, new Vector3(37.2f, 1.0183432f,
                23.2f), new Vector3(1.6f, YT4R, 1.6f), Vector3.zero, true);
            // Blocking volume for the valve chamber area beyond the door housing, from x 36.4 to
            // MakoL.
            Block(36.4f, 22.4f, MakoL,
                24f);
            _insidePosts.Add(new Spot(W(RecvOffV, G,
                21.4f), YawL(0f, 1f),
                "corridor B, blast door 2"));

            // At z 6.4 the start lies on the upper floor, where FloorB gives BayTop, so it is
            // placed at BayTop rather than G.
            CorrBStart = W(RecvOffV, BayTop, 6.4f);
            CorrBStartYaw = YawL(0f, 1f);

            // two rows of three, just past blast door 2
            foreach (float z in new[] { 23.8f, 25f })
            {
                // Six positions, two rows (z 23.8 then 25, just past the door at 23) of three
                // lanes 0.9 apart in x about RecvOffV, added in row order.
                foreach (float lane in new[] { -0.9f, 0f, 0.9f })
                {
                    _corrFire.Add(W(RecvOffV + lane, G,
                        z));
                }
            }

            // The yaw's arguments have the opposite sign to CorrBStartYaw's.
            CorrFireYaw = YawL(0f, -1f);
        }
    }
}
