/*
 * Builds the furnished ground-floor lobby and its finishes in Unity, and holds small helpers for
 * labels, hinged doors and the night glow on the shell glass. BuildLobbyInterior and
 * BuildLobbyFinishes both read "bounds" from the plan dictionary and return without building
 * anything if it is missing. The interior works in plan feet and hands every piece to the
 * LobbyBox-style helpers through one LobbyKit passed by ref. That kit carries the parent
 * transform, the shared materials and the lights. The finishes scale plan values by Ft, except for
 * the ceiling tiling, which is cut in plan feet. PullShellNight always sets the global night
 * value, but it only drives emission once ShellGlass has created the cached material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Shared state for the lobby helpers, passed by ref so each call sees the one kit whose
        /// parent, height and materials are filled in before the first helper runs.
        /// </summary>
        private struct LobbyKit
        {
            /// <summary>
            /// Added to every height when a piece is placed, as for the concierge spot below.
            /// </summary>
            public float apronTop;
            public Vector3 rootSrc;
            public SwingApartmentLights lights;
            public float H;
            /// <summary>
            /// Parent of every piece the helpers create; it must be set before the first helper
            /// call.
            /// </summary>
            public Transform lob;
            public Material darkStone;
            public Material rug;
            public Material bronze;
            public Material leather;
            public Material leatherLt;
            public Material pot;
            public Material leaf;
            public Material glassTop;
            public Material shade;
            public Material cove;
            /// <summary>
            /// Colour shared by the lamps that the helpers add.
            /// </summary>
            public Color fixtureCol;
        }

        // Furnished lobby hall, laid out in plan feet between the entry wall
        // and the lift bank.
        private static void BuildLobbyInterior(
            Transform root, Vector3 rootSrc, Dictionary<string, object> plan,
            float apronTop, SwingApartmentLights lights, float bankZ, float bankSign)
        {
            // Only these three fields are known at construction; H, lob and the materials are
            // assigned below, before any helper is called.
            var kit = new LobbyKit { apronTop = apronTop, rootSrc = rootSrc, lights = lights };
            var bounds = D(plan, "bounds");
            if (bounds == null) return;
            float wallT = F(plan, "wallTFt", 0.5f);
            // Pulls furnishings 0.12 ft clear of the wall's full thickness; with the default wallT
            // of 0.5 the inset is 0.62 ft.
            float inset = wallT + 0.12f;
            float minX = F(bounds, "minX", 0f) + inset;
            float maxX = F(bounds, "maxX", 0f) - inset;
            float maxZ = F(bounds, "maxZ", 0f) - inset;
            // Bank-side end of the hall: bankZ divided by Ft, pushed off the wall by half its
            // thickness plus 0.17 toward bankSign. For example, bankZ/Ft = -20 with sign +1 and
            // wallT 0.5 gives -19.58.
            float zA = bankZ / Ft + bankSign * (wallT * 0.5f + 0.17f);
            float zB = maxZ;
            // With a negative sign the hall runs from -maxZ to the bank face, so the two ends
            // swap; minZ is never read here.
            if (bankSign < 0f)
            {
                float swap = zA;
                zA = -maxZ;
                zB = swap;
            }
            float x0 = minX;
            float x1 = maxX;
            // Whatever the bank side, z0 is the lower end and z1 the upper, and every layout below
            // relies on that order.
            float z0 = Mathf.Min(zA, zB);
            float z1 = Mathf.Max(zA, zB);
            // Vertical positions of the columns, coves, slats and ceiling pieces are all taken
            // from H.
            kit.H = WallHFt;
            kit.lob = new GameObject("LobbyInterior").transform;
            kit.lob.SetParent(root, false);

            // Materials used only in this method stay local; the ones the helpers also need go
            // into kit.
            Material tile = PlanMat(0xD8D0C2, 0.3f, 0.02f, 1f, false);
            kit.darkStone = PlanMat(0x3A3634, 0.25f, 0.05f, 1f, false);
            Material column = PlanMat(0x4B4643, 0.3f, 0.05f, 1f, false);
            Material runner = PlanMat(0x2A2E39, 0.95f, 0f, 1f, false);
            kit.rug = PlanMat(0x6D5F55, 0.95f, 0f, 1f, false);
            Material beam = PlanMat(0xE9E4D8, 0.9f, 0f, 1f, false);
            kit.bronze = PlanMat(0x6B5A3E, 0.35f, 0.6f, 1f, false);
            Material brass = PlanMat(0xA88A4F, 0.3f, 0.8f, 1f, false);
            Material walnut = PlanMat(0x3A2A1F, 0.55f, 0f, 1f, false);
            Material marble = PlanMat(0xE6DFD3, 0.2f, 0.02f, 1f, false);
            kit.leather = PlanMat(0x2C2826, 0.5f, 0.05f, 1f, false);
            kit.leatherLt = PlanMat(0x3A3532, 0.55f, 0.05f, 1f, false);
            Material black = PlanMat(0x222222, 0.5f, 0.4f, 1f, false);
            Material steel = PlanMat(0x8A8A8A, 0.5f, 0.3f, 1f, false);
            kit.pot = PlanMat(0x3D3A37, 0.7f, 0f, 1f, false);
            kit.leaf = PlanMat(0x3F6B3A, 0.8f, 0f, 1f, false);
            kit.glassTop = PlanMat(0xA8C4CC, 0.1f, 0f, 0.45f, false);
            Material downlight = PlanMat(0xFFFFFF, 0.5f, 0f, 1f, true);
            Material screen = Glow(0x9FC4EA, 0.75f);
            Material directory = Glow(0xD9E4EE, 0.55f);
            kit.shade = Glow(0xFFE0B8, 0.7f);
            kit.cove = Glow(0xFFD8A8, 0.85f);
            kit.fixtureCol = new Color(1f, 0.92f, 0.78f);

            // Centred 4-ft tile field with a dark stone border.
            float margin = 2f;
            float gx0 = x0 + margin;
            float gx1 = x1 - margin;
            // Counts the whole 4-ft tiles that fit between the margins and centres them in x. For
            // x0 = -40 and x1 = 40 the field is 76 ft wide, giving 19 columns that start at tx0 =
            // -38.
            int cols = Mathf.FloorToInt((gx1 - gx0) / 4f);
            float tx0 = (gx0 + gx1) * 0.5f - cols * 2f;
            float gz1 = z1 - margin;
            // Rows are packed against gz1 and leave at least 2 ft extra at the z0 end. For z0 = 0
            // and z1 = 60, gz1 is 58, rows is 14 and tz0 is 2; each 3.88-ft tile leaves a 0.12-ft
            // joint.
            int rows = Mathf.FloorToInt((gz1 - z0 - 2f) / 4f);
            float tz0 = gz1 - rows * 4f;
            for (int cx = 0; cx < cols; cx++)
                for (int cz = 0; cz < rows; cz++)
                    LobbyBox("Tile", tile, 3.88f, 0.05f, 3.88f, tx0 + 2f + cx * 4f, 0.06f, tz0 + 2f + cz * 4f, ref kit);
            // The four stone strips fill whatever the tile field leaves inside x0..x1 by z0..z1:
            // one band past gz1, one band before tz0, and one band on each side of the columns.
            LobbyBox("Border", kit.darkStone, x1 - x0, 0.05f, z1 - gz1, (x0 + x1) * 0.5f, 0.06f, (gz1 + z1) * 0.5f, ref kit);
            LobbyBox("Border", kit.darkStone, x1 - x0, 0.05f, tz0 - z0, (x0 + x1) * 0.5f, 0.06f, (z0 + tz0) * 0.5f, ref kit);
            LobbyBox("Border", kit.darkStone, tx0 - x0, 0.05f, gz1 - tz0, (x0 + tx0) * 0.5f, 0.06f, (tz0 + gz1) * 0.5f, ref kit);
            LobbyBox("Border", kit.darkStone, x1 - (tx0 + cols * 4f), 0.05f, gz1 - tz0, (tx0 + cols * 4f + x1) * 0.5f, 0.06f, (tz0 + gz1) * 0.5f, ref kit);

            // The runner sits on the x = 0 aisle and stops 6.5 ft short of z1, where the 6-ft
            // entry mat centred at z1 - 3.1 takes over.
            float aisle = 0f;
            LobbyBox("Runner", runner, 8f, 0.04f, z1 - 6.5f - (z0 + 0.25f), aisle, 0.11f, (z0 + 0.25f + z1 - 6.5f) * 0.5f, ref kit);
            LobbyBox("EntryMat", PlanMat(0x1E1E1E, 0.98f, 0f, 1f, false), 12f, 0.055f, 6f, aisle, 0.06f, z1 - 3.1f, ref kit);

            // Coffered ceiling: beams both ways, downlights in the bays.
            float beamD = 0.8f;
            float beamW = 0.5f;
            float ceil = kit.H - 0.06f;
            // Cross beams every 8 ft start 5.5 ft from z0. Long beams start at tx0 + 4, which is a
            // tile joint, so they fall on every second joint.
            for (float bz = z0 + 5.5f; bz < z1 - 2f; bz += 8f)
                LobbyBox("Beam", beam, x1 - x0, beamD, beamW, (x0 + x1) * 0.5f, ceil - beamD, bz, ref kit);
            for (float bx = tx0 + 4f; bx < x1 - 2f; bx += 8f)
                LobbyBox("Beam", beam, beamW, beamD, z1 - z0, bx, ceil - beamD, (z0 + z1) * 0.5f, ref kit);
            // Used only in the summary log at the end.
            int downlights = 0;
            // Lamps sit at the bay centres, 4 ft from the nearest beam each way: lx starts at tx0
            // + 8 between beams at tx0 + 4 and tx0 + 12, and lz starts at z0 + 9.5 between beams
            // at z0 + 5.5 and z0 + 13.5.
            for (float lx = tx0 + 8f; lx < x1 - 4f; lx += 8f)
            {
                for (float lz = z0 + 9.5f; lz < z1 - 4f; lz += 8f)
                {
                    LobbyBox("Downlight", downlight, 1.2f, 0.05f, 1.2f, lx, ceil - 0.06f, lz, ref kit);
                    LobbyLamp(lx, ceil - 0.5f, lz, 330f, 110f, ref kit);
                    downlights++;
                }
            }
            // Coves run along the z1 wall and both side walls; the bank-side wall gets none.
            LobbyCove(x1 - x0, 0.3f, (x0 + x1) * 0.5f, z1 - 0.15f, ref kit);
            LobbyCove(0.3f, z1 - z0, x0 + 0.15f, (z0 + z1) * 0.5f, ref kit);
            LobbyCove(0.3f, z1 - z0, x1 - 0.15f, (z0 + z1) * 0.5f, ref kit);

            // Skirting on the z1 wall breaks around the aisle by door width plus 1.2 ft; with the
            // default width of 3.5 the gap runs from -4.7 to 4.7.
            float doorGap = F(plan, "doorWFt", 3.5f) + 1.2f;
            LobbySkirting(aisle - doorGap - x0, 0.08f, (x0 + aisle - doorGap) * 0.5f, z1 - 0.04f, ref kit);
            LobbySkirting(x1 - (aisle + doorGap), 0.08f, (aisle + doorGap + x1) * 0.5f, z1 - 0.04f, ref kit);
            LobbySkirting(0.08f, z1 - z0, x0 + 0.04f, (z0 + z1) * 0.5f, ref kit);
            LobbySkirting(0.08f, z1 - z0, x1 - 0.04f, (z0 + z1) * 0.5f, ref kit);

            // Column positions are fixed plan coordinates and do not scale with the hall width.
            foreach (float colX in new[] { -28f, 28f })
            {
                foreach (float colZ in new[] { z0 + 16f, z0 + 40f })
                {
                    LobbySolid("Column", column, 2f, kit.H, 2f, colX, 0f, colZ, ref kit);
                    LobbySolid("ColumnBase", kit.bronze, 2.5f, 0.6f, 2.5f, colX, 0f, colZ, ref kit);
                    LobbyBox("ColumnCap", kit.bronze, 2.5f, 0.5f, 2.5f, colX, kit.H - 0.6f, colZ, ref kit);
                }
            }

            // Concierge desk facing the hall.
            float deskX = -32f;
            float deskZ = z0 + 8f;
            // Every desk depth offset is multiplied by face, so changing its sign mirrors the
            // whole desk group in z.
            float face = 1f;
            LobbySolid("DeskFront", walnut, 12f, 3.6f, 0.3f, deskX, 0f, deskZ + face * 1.1f, ref kit);
            LobbySolid("DeskSide", walnut, 0.3f, 3.6f, 2.5f, deskX - 5.85f, 0f, deskZ, ref kit);
            LobbySolid("DeskSide", walnut, 0.3f, 3.6f, 2.5f, deskX + 5.85f, 0f, deskZ, ref kit);
            LobbySolid("DeskTop", marble, 12.6f, 0.15f, 1.4f, deskX, 3.6f, deskZ + face * 0.8f, ref kit);
            LobbyBox("DeskRail", brass, 12.6f, 0.08f, 0.08f, deskX, 3.75f, deskZ + face * 1.45f, ref kit);
            LobbySolid("DeskWork", walnut, 11.4f, 0.1f, 1.6f, deskX, 2.45f, deskZ - face * 0.5f, ref kit);
            LobbyBox("DeskModesty", walnut, 11.4f, 2.4f, 0.1f, deskX, 0f, deskZ - face * 1.25f, ref kit);
            foreach (float mx in new[] { deskX - 2.4f, deskX + 2.4f })
            {
                LobbyBox("MonitorBase", black, 0.8f, 0.05f, 0.55f, mx, 2.55f, deskZ - face * 0.15f, ref kit);
                LobbyBox("MonitorNeck", black, 0.14f, 0.9f, 0.08f, mx, 2.6f, deskZ - face * 0.15f, ref kit);
                LobbyBox("MonitorBezel", black, 1.9f, 1.15f, 0.06f, mx, 3.25f, deskZ - face * 0.2f, ref kit);
                LobbyBox("Screen", screen, 1.76f, 1.02f, 0.02f, mx, 3.315f, deskZ - face * 0.24f, ref kit);
                LobbyBox("Keyboard", steel, 1.4f, 0.06f, 0.5f, mx, 2.55f, deskZ - face * 0.85f, ref kit);
                LobbyBox("Mouse", black, 0.22f, 0.08f, 0.35f, mx + 1f, 2.55f, deskZ - face * 0.85f, ref kit);
            }
            LobbyBox("Phone", black, 0.7f, 0.18f, 0.8f, deskX, 2.55f, deskZ - face * 0.5f, ref kit);
            LobbyBox("Handset", black, 0.18f, 0.1f, 0.75f, deskX - 0.25f, 2.73f, deskZ - face * 0.5f, ref kit);

            // Marker placed 1.8 ft behind the desk centre and turned toward face; apronTop is
            // added before dividing by U, like the helpers' heights.
            var spot = new GameObject("ConciergeSpot").transform;
            spot.SetParent(kit.lob, false);
            spot.localPosition = new Vector3(deskX * Ft, apronTop, (deskZ - face * 1.8f) * Ft) / U;
            spot.localRotation = Quaternion.LookRotation(new Vector3(0f, 0f, face));
            spot.gameObject.AddComponent<SwingConcierge>();

            float chairZ = deskZ - face * 2.4f;
            LobbyDisc("ChairBase", black, 1.05f, 0.08f, deskX, 0.02f, chairZ, false, ref kit);
            LobbyDisc("ChairPost", steel, 0.09f, 1.35f, deskX, 0.1f, chairZ, false, ref kit);
            // The seat faces the same way as the desk.
            LobbySolid("ChairSeat", kit.leather, 1.6f, 0.25f, 1.6f, deskX, 1.45f, chairZ, ref kit)
                .gameObject.AddComponent<SwingSeat>().Configure(new Vector3(0f, 0f, face));
            LobbySolid("ChairBack", kit.leather, 1.6f, 1.7f, 0.2f, deskX, 1.7f, chairZ - face * 0.8f, ref kit);

            // Slatted feature wall behind the desk with the building's name.
            float wallZ = deskZ - face * 4.6f;
            LobbySolid("FeatureWall", PlanMat(0x2F2C2A, 0.3f, 0.05f, 1f, false), 16f, kit.H - 0.8f, 0.6f, deskX, 0f, wallZ, ref kit);
            // Steps 1 ft from -7.5 to +7.5 around the desk; the 0.01 tolerance keeps float drift
            // from dropping the last slat, so 16 slats are made.
            for (float sx = deskX - 7.5f; sx <= deskX + 7.5f + 0.01f; sx++)
                LobbyBox("Slat", kit.bronze, 0.15f, kit.H - 1.2f, 0.7f, sx, 0.2f, wallZ + face * 0.05f, ref kit);
            LobbyBox("FeatureGlow", kit.cove, 15.6f, 0.1f, 0.4f, deskX, kit.H - 0.85f, wallZ + face * 0.35f, ref kit);
            LobbyLamp(deskX, kit.H - 1.2f, wallZ + face * 1.5f, 220f, 60f, ref kit);
            LobbyBox("NamePlate", kit.darkStone, 8.4f, 1.5f, 0.1f, deskX, 5.4f, wallZ + face * 0.4f, ref kit);
            // Any failure while making the name text is swallowed, so the rest of the lobby still
            // builds; the text gets a yaw of 180 when face is positive.
            try
            {
                TextMesh nameText = LabelMesh(kit.lob, "THE SWING", deskX * Ft, apronTop + 6.15f * Ft,
                    (wallZ + face * 0.47f) * Ft, face > 0f ? 180f : 0f, new Color(0.9f, 0.78f, 0.5f));
                if (nameText != null)
                    nameText.transform.localScale = Vector3.one * 2.4f;
            }
            catch (Exception)
            {
            }

            // Lounge x positions are fixed; the two planters flank the entry mat on either side of
            // the aisle.
            LobbyLounge(38f, z0 + 34f, ref kit);
            LobbyLounge(-40f, z0 + 34f, ref kit);
            LobbyPlanter(aisle - 9f, z1 - 2.2f, ref kit);
            LobbyPlanter(aisle + 9f, z1 - 2.2f, ref kit);

            // Mailbox wall: 6 rows x 20 doors.
            float mailZ = z0 + 27.5f;
            // Doors step 0.59 ft from mailZ - 5.6 to mailZ + 5.61, inside the 11.8-ft backer,
            // which spans ±5.9. Rows step 0.82 ft from 1.55, so the top door ends at 6.35, under
            // the plate at 6.6.
            LobbySolid("MailBacker", kit.bronze, 0.25f, 5.2f, 11.8f, x1 - 0.13f, 1.4f, mailZ, ref kit);
            for (int row = 0; row < 6; row++)
            {
                for (int col = 0; col < 20; col++)
                {
                    LobbyBox("MailDoor", brass, 0.05f, 0.7f, 0.5f, x1 - 0.28f, 1.55f + row * 0.82f, mailZ - 5.6f + col * 0.59f, ref kit);
                    LobbyBox("MailLock", black, 0.03f, 0.1f, 0.1f, x1 - 0.31f, 1.85f + row * 0.82f, mailZ - 5.6f + col * 0.59f + 0.15f, ref kit);
                }
            }
            LobbyBox("MailPlate", kit.darkStone, 0.05f, 0.6f, 11.8f, x1 - 0.28f, 6.6f, mailZ, ref kit);

            // Same bank face as zA but 0.15 ft off the wall; the directory screens and their lamps
            // step further toward the hall by bankSign.
            float bankFace = bankZ / Ft + bankSign * (wallT * 0.5f + 0.15f);
            foreach (float dirX in new[] { -18f, 22f })
            {
                LobbyBox("DirectoryBezel", black, 3.2f, 5.2f, 0.15f, dirX, 3f, bankFace + bankSign * 0.08f, ref kit);
                LobbyBox("DirectoryScreen", directory, 3f, 5f, 0.02f, dirX, 3.1f, bankFace + bankSign * 0.165f, ref kit);
                LobbyLamp(dirX, 5.5f, bankFace + bankSign * 1.2f, 70f, 20f, ref kit);
            }

            // The artwork hangs just off the x0 wall, and its layers step outward in x.
            float artX = x0 + 0.12f;
            float artZ = z0 + 30f;
            LobbyBox("ArtFrame", walnut, 0.15f, 5.4f, 8.4f, artX, 2.5f, artZ, ref kit);
            LobbyBox("ArtCanvas", PlanMat(0xE8E3D8, 0.9f, 0f, 1f, false), 0.05f, 5f, 8f, artX + 0.1f, 2.7f, artZ, ref kit);
            LobbyBox("Art", PlanMat(0xB3432B, 0.85f, 0f, 1f, false), 0.03f, 3.2f, 2.6f, artX + 0.14f, 3.4f, artZ - 2.2f, ref kit);
            LobbyBox("Art", PlanMat(0x1F3A5F, 0.85f, 0f, 1f, false), 0.03f, 2.2f, 4.2f, artX + 0.14f, 4.6f, artZ + 1.4f, ref kit);
            LobbyBox("Art", PlanMat(0xD9A441, 0.85f, 0f, 1f, false), 0.03f, 1.4f, 2.4f, artX + 0.14f, 3f, artZ + 1.2f, ref kit);
            LobbyBox("ArtLight", kit.bronze, 0.6f, 0.12f, 2.6f, artX + 0.4f, 8.1f, artZ, ref kit);
            LobbyLamp(artX + 1.2f, 7.8f, artZ, 120f, 25f, ref kit);

            // Summary of hall extent and counts, for checking the layout in the console.
            Debug.Log(string.Format("[SWING] lobby interior: hall x {0:0}..{1:0} z {2:0}..{3:0} ft, {4}x{5} tiles, {6} downlights.",
                x0, x1, z0, z1, cols, rows, downlights));
        }

        // Stone floor, ceiling tiled around the stair and lift holes, bronze
        // lift-bank panels and the entrance canopy.
        private static void BuildLobbyFinishes(
            Transform root, Dictionary<string, object> plan, float apronTop,
            List<object> lifts, List<Vector2> openings, float bankZ, bool bankHoriz, float bankSign)
        {
            var bounds = D(plan, "bounds");
            if (bounds == null) return;
            // Unlike the interior, these sizes and positions are scaled by Ft.
            float minX = F(bounds, "minX", 0f) * Ft;
            float maxX = F(bounds, "maxX", 0f) * Ft;
            float minZ = F(bounds, "minZ", 0f) * Ft;
            float maxZ = F(bounds, "maxZ", 0f) * Ft;
            float wallT = F(plan, "wallTFt", 0.5f) * Ft;
            float cell = F(plan, "cellFt", 4f) * Ft;
            // Floor and ceiling cover the room less one wall thickness on each side, centred on
            // the bounds.
            float innerW = maxX - minX - wallT * 2f;
            float innerD = maxZ - minZ - wallT * 2f;
            float midX = (minX + maxX) * 0.5f;
            float midZ = (minZ + maxZ) * 0.5f;
            Material stone = PlanMat(0x5D5A55, 0.22f, 0.05f, 1f, false);
            Material plaster = PlanMat(0xF7F6F1, 0.9f, 0f, 1f, false);
            Material bronze = PlanMat(0x4A3F36, 0.45f, 0.35f, 1f, false);
            Transform lobby = new GameObject("LobbyFinishes").transform;
            lobby.SetParent(root, false);
            Deco(lobby, "StoneFloor", stone, innerW, 0.06f * Ft, innerD, midX, apronTop + LiftProud, midZ);

            // Holes stay in plan feet, because box and lift values are not scaled.
            var holes = new List<Rect>();
            float sMinX = float.MaxValue;
            float sMaxX = float.MinValue;
            float sMinZ = float.MaxValue;
            float sMaxZ = float.MinValue;
            float story = F(plan, "storyFt", 10.3f);
            // Boxes with that colour code whose y lies between -1 and 1.5 stories are merged into
            // one bounding rectangle, grown by 0.5 ft on every side.
            foreach (object o in L(plan, "boxes") ?? new List<object>())
            {
                var box = o as Dictionary<string, object>;
                if (box == null || (int)F(box, "c", 0f) != 0xB9AFA0) continue;
                float by = F(box, "y", 0f);
                if (by < -1f || by > story * 1.5f) continue;
                sMinX = Mathf.Min(sMinX, F(box, "x", 0f) - F(box, "w", 0f) * 0.5f);
                sMaxX = Mathf.Max(sMaxX, F(box, "x", 0f) + F(box, "w", 0f) * 0.5f);
                sMinZ = Mathf.Min(sMinZ, F(box, "z", 0f) - F(box, "d", 0f) * 0.5f);
                sMaxZ = Mathf.Max(sMaxZ, F(box, "z", 0f) + F(box, "d", 0f) * 0.5f);
            }
            // Only true if at least one box matched, because the min and max start at opposite
            // extremes.
            if (sMaxX > sMinX)
                holes.Add(Rect.MinMaxRect(sMinX - 0.5f, sMinZ - 0.5f, sMaxX + 0.5f, sMaxZ + 0.5f));
            if (lifts != null)
            {
                foreach (object o in lifts)
                {
                    var lift = o as Dictionary<string, object>;
                    holes.Add(Rect.MinMaxRect(
                        F(lift, "x", 0f) - F(lift, "w", 0f) * 0.5f, F(lift, "z", 0f) - F(lift, "d", 0f) * 0.5f,
                        F(lift, "x", 0f) + F(lift, "w", 0f) * 0.5f, F(lift, "z", 0f) + F(lift, "d", 0f) * 0.5f));
                }
            }

            // Room edges go back to plan feet so they match the holes.
            float fx0 = (midX - innerW * 0.5f) / Ft;
            float fx1 = (midX + innerW * 0.5f) / Ft;
            float fz0 = (midZ - innerD * 0.5f) / Ft;
            float fz1 = (midZ + innerD * 0.5f) / Ft;
            // The ceiling is cut into strips at every clamped hole edge in z. Each strip is then
            // cut in x at the edges of the holes that span its midline, and a plaster tile is
            // placed in each cell whose centre lies outside every hole. For a room 0..10 with one
            // hole at x 2..6, z 3..5, the middle strip is cut at 0, 2, 6 and 10, and the cell
            // centred at (4, 4) is skipped.
            var zCuts = new List<float> { fz0, fz1 };
            foreach (Rect hole in holes)
            {
                zCuts.Add(Mathf.Clamp(hole.yMin, fz0, fz1));
                zCuts.Add(Mathf.Clamp(hole.yMax, fz0, fz1));
            }
            zCuts.Sort();
            for (int zi = 0; zi + 1 < zCuts.Count; zi++)
            {
                float za = zCuts[zi];
                float zb = zCuts[zi + 1];
                // Slivers under 0.05 ft, such as duplicate cuts, get no tile.
                if (zb - za < 0.05f) continue;
                float zm = (za + zb) * 0.5f;
                var xCuts = new List<float> { fx0, fx1 };
                foreach (Rect hole in holes)
                {
                    if (zm > hole.yMin && zm < hole.yMax)
                    {
                        xCuts.Add(Mathf.Clamp(hole.xMin, fx0, fx1));
                        xCuts.Add(Mathf.Clamp(hole.xMax, fx0, fx1));
                    }
                }
                xCuts.Sort();
                for (int xi = 0; xi + 1 < xCuts.Count; xi++)
                {
                    float xa = xCuts[xi];
                    float xb = xCuts[xi + 1];
                    if (xb - xa < 0.05f) continue;
                    float xm = (xa + xb) * 0.5f;
                    bool covered = false;
                    foreach (Rect hole in holes)
                    {
                        if (hole.Contains(new Vector2(xm, zm)))
                        {
                            covered = true;
                            break;
                        }
                    }
                    if (!covered)
                        Deco(lobby, "Ceiling", plaster, (xb - xa) * Ft, LiftRev, (zb - za) * Ft,
                             xm * Ft, apronTop + WallH - 0.06f * Ft, zm * Ft);
                }
            }

            // Runs only when there are lifts and door openings. Each opening's x is read as its
            // centre along the bank and y as its width.
            if (lifts != null && lifts.Count > 0 && openings.Count > 0)
            {
                float runMin = float.MaxValue;
                float runMax = float.MinValue;
                foreach (object o in lifts)
                {
                    var lift = o as Dictionary<string, object>;
                    float along = (bankHoriz ? F(lift, "x", 0f) : F(lift, "z", 0f)) * Ft;
                    float half = (bankHoriz ? F(lift, "w", 0f) : F(lift, "d", 0f)) * Ft * 0.5f;
                    // The panel run reaches one cell beyond the outermost lift edges along the
                    // bank axis.
                    runMin = Mathf.Min(runMin, along - half - cell);
                    runMax = Mathf.Max(runMax, along + half + cell);
                }
                // Sorts the caller's list in place so the cursor below walks the openings in
                // order.
                openings.Sort((p, q) => p.x.CompareTo(q.x));
                float plane = bankZ + bankSign * (wallT * 0.5f + LiftRev);
                float th = 0.1f * Ft;
                // Places one bronze panel between positions a and b along the bank, lying along x
                // when bankHoriz is true and along z otherwise; gaps under 0.05 are ignored.
                void Panel(float a, float b, float yBot, float yTop)
                {
                    if (b - a < 0.05f) return;
                    float mid = (a + b) * 0.5f;
                    float len = b - a;
                    float hgt = yTop - yBot;
                    float cy = apronTop + (yBot + yTop) * 0.5f;
                    if (bankHoriz)
                    {
                        Deco(lobby, "BankPanel", bronze, len, hgt, th, mid, cy, plane);
                        return;
                    }
                    Deco(lobby, "BankPanel", bronze, th, hgt, len, plane, cy, mid);
                }
                // Full-height panels fill the space between openings, each opening padded by 0.35
                // ft on each side, and a header fills the space from 1.1 ft above doorTop up to
                // WallH. If openings overlap, the negative gap is dropped by the guard in Panel.
                float cursor = runMin;
                float doorTop = F(plan, "doorHFt", DoorHFt) * Ft + 0.35f * Ft;
                foreach (Vector2 op in openings)
                {
                    float oa = op.x - op.y * 0.5f - 0.35f * Ft;
                    float ob = op.x + op.y * 0.5f + 0.35f * Ft;
                    Panel(cursor, oa, 0f, WallH);
                    Panel(oa, ob, doorTop + 1.1f * Ft, WallH);
                    cursor = ob;
                }
                Panel(cursor, runMax, 0f, WallH);
            }

            // Canopy over the street door(s) on the ground floor.
            List<object> doors = L(plan, "doors");
            if (doors == null) return;
            float dx = 0f;
            float dz = 0f;
            int count = 0;
            bool horiz = true;
            foreach (object o in doors)
            {
                var door = o as Dictionary<string, object>;
                if ((S(door, "k") ?? "") != "openable" || (int)F(door, "fi", 0f) != 0) continue;
                dx += F(door, "x", 0f);
                dz += F(door, "z", 0f);
                count++;
                horiz = F(door, "h", 0f) > 0.5f;
            }
            if (count == 0) return;
            // Sums are taken in plan units and divided by the count before scaling.
            dx = dx / count * Ft;
            dz = dz / count * Ft;
            // Mathf.Sign returns 1 for zero, so a door exactly on the room centre puts the canopy
            // on the positive side.
            float outward = horiz ? Mathf.Sign(dz - midZ) : Mathf.Sign(dx - midX);
            float depth = 5f * Ft;
            float width = 14f * Ft;
            float top = apronTop + F(plan, "doorHFt", DoorHFt) * Ft + 1.2f * Ft;
            Material canopy = PlanMat(0x2F3336, 0.4f, 0.5f, 1f, false);
            if (horiz)
            {
                // The canopy projects outside the wall by half its depth plus half the wall. The
                // posts stand at its outer corners, inset by SlabT.
                Deco(lobby, "Canopy", canopy, width, 0.35f * Ft, depth, dx, top, dz + outward * (depth * 0.5f + wallT * 0.5f));
                foreach (float side in new[] { -1f, 1f })
                    Deco(lobby, "CanopyPost", canopy, 0.4f * Ft, top - apronTop, 0.4f * Ft,
                         dx + side * (width * 0.5f - SlabT), apronTop + (top - apronTop) * 0.5f,
                         dz + outward * (depth + wallT * 0.5f - SlabT));
                return;
            }
            Deco(lobby, "Canopy", canopy, depth, 0.35f * Ft, width, dx + outward * (depth * 0.5f + wallT * 0.5f), top, dz);
            foreach (float side in new[] { -1f, 1f })
                Deco(lobby, "CanopyPost", canopy, 0.4f * Ft, top - apronTop, 0.4f * Ft,
                     dx + outward * (depth + wallT * 0.5f - SlabT), apronTop + (top - apronTop) * 0.5f,
                     dz + side * (width * 0.5f - SlabT));
        }

        /// <summary>
        /// Builds a flat dark TextMesh yawed about y; the text material is set only when the
        /// built-in font loads, and any exception leaves the label unfinished.
        /// </summary>
        private static void Label(Transform parent, string text, float x, float y, float z, float yawDeg)
        {
            try
            {
                var go = new GameObject("Label", typeof(MeshRenderer), typeof(TextMesh));
                go.transform.SetParent(parent, false);
                go.transform.localPosition = new Vector3(x, y, z) / U;
                go.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
                var tm = go.GetComponent<TextMesh>();
                Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                tm.font = font;
                tm.text = text;
                tm.fontSize = 48;
                tm.characterSize = 0.012f * Ft;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.color = new Color(0.12f, 0.12f, 0.12f);
                if (font != null)
                    go.GetComponent<MeshRenderer>().sharedMaterial = TextMat(font);
            }
            catch (Exception)
            {
            }
        }

        // ---------- OPENABLE DOORS: hinged leaves ----------
        // The leaf is a solid rectangle on a hinge post and pivots with it.
        private static void HingedDoor(
            Transform root, string name, float x, float y, float z,
            bool horizontal, float dw, float dh, float wallT,
            Material mat, bool register, bool mirror = false)
        {
            // Slim leaf, thinner than the wall.
            float tk = Mathf.Max(0.24f * Ft, wallT * 0.52f);
            // Mirroring moves the hinge to the other jamb and flips every sideways offset of the
            // leaf.
            float sg = mirror ? -1f : 1f;
            // Pivot post: hidden inside the jamb, tucks the leaf's hinge
            // edge to the opening line.
            var p = new GameObject(name + "~nomerge").transform;
            // The post sits on the hinge edge of the opening, and the leaf is centred half a width
            // from it, so rotating the post swings the whole leaf.
            p.SetParent(root, false);
            p.localPosition = (horizontal
                ? new Vector3(x - sg * dw * 0.5f, y, z)
                : new Vector3(x, y, z + sg * dw * 0.5f)) / U;
            Solid(p, "Leaf", mat, dw, dh, tk, sg * dw * 0.5f, dh * 0.5f, 0f);
            // Two sunk panels on the face.
            foreach (float f in new[] { 0.29f, 0.69f })
                Deco(p, "Panel", mat, dw * 0.62f, dh * 0.26f, 0.055f * Ft,
                     sg * dw * 0.53f, dh * f, tk * 0.55f);
            // A knob on each face.
            foreach (float off in new[] { -1f, 1f })
                Deco(p, "Knob", Metal, 0.16f * Ft, 0.16f * Ft, 0.16f * Ft,
                     sg * dw * 0.82f, dh * 0.51f, off * tk * 0.62f);
            // The yaw is 0 for horizontal doors and PlanYaw otherwise; sg is passed along so a
            // mirrored leaf is configured for the opposite hinge side.
            var pivot = p.gameObject.AddComponent<SwingApartmentDoor>();
            pivot.ConfigureAuto(horizontal ? 0f : PlanYaw, 8.5f * Ft, sg);
        }

        /// <summary>
        /// Created on first read and cached in _shellGlass, so every caller shares one material.
        /// </summary>
        private static Material ShellGlass =>
            _shellGlass ?? (_shellGlass = PlanMat(0x4F6A7C, 0.2f, 0.4f, 1f, false));

        /// <summary>
        /// The global night value is always set, clamped to 0..1. Emission is then scaled by 0.55
        /// times night, or set to zero when DarkSource reports true for LocationSource; for
        /// example, night 0.5 gives 0.275 times the warm colour.
        /// </summary>
        public static void PullShellNight(float night)
        {
            Shader.SetGlobalFloat("_SwingNight", Mathf.Clamp01(night));
            if (_shellGlass == null) return;
            if (!_shellGlass.IsKeywordEnabled("_EMISSION")) _shellGlass.EnableKeyword("_EMISSION");
            float listed = SwingJobPowerGrid.DarkSource(LocationSource) ? 0f : 1f;
            _shellGlass.SetColor("_EmissionColor", new Color(1f, 0.86f, 0.62f) * (0.55f * listed * Mathf.Clamp01(night)));
        }
    }
}
