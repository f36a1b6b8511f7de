/*
 * Builds a climbing course inside a scaffold tower as primitive pieces under one root transform,
 * and records the path a climber takes through it. Build places each deck, hoarding wall, ramp,
 * rope, roof prop and the zip line in climbing order, and works out every position from fx, zS,
 * zN, wx, roof and the park point. It hands each piece to the private builders below, which draw
 * through SwingCourseKit. Waypoints go into the caller's route list in the same climbing order,
 * and each hoarding wall also records its foot and top in the static BigWalls list. The swing rope
 * and zip line become SwingRope and SwingZipLine components, whose fields are set to values
 * converted through SwingCourseKit.W and FrameYaw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The construction course: a tall steel scaffold tower that you climb <b>inside</b>.
    /// A deck is one plank wide (2.4 m). Hoarding walls cross the decks, and you go up
    /// level by level with ramps, jumps, a swing rope and hurdles. You reach the roof and
    /// leave it by zip line.
    /// </summary>
    public static class SwingConstructionZone
    {
        /// <summary>
        /// Deck heights are 4.4 m apart. There is no L4 constant because the level-4 deck is laid
        /// at L3 height and the climb from it goes up a wall to L5.
        /// </summary>
        public const float L1 = 4.0f, L2 = 8.4f, L3 = 12.8f, L5 = 17.2f;
        /// <summary>
        /// This is the z of the second hoarding's north face, where the main L2 lane ends. The L3
        /// landing sits just south of this wall, from 25 - 0.4 - 2.4 = 22.2 to 24.6.
        /// </summary>
        const float SecondWallZ = 25f;
        /// <summary>
        /// Each deck box is DeckT thick and centred 0.15 m below its level, so its top face lies
        /// exactly at the level height. Decks that meet a wall start WallT past the wall's foot
        /// coordinate.
        /// </summary>
        const float DeckW = 2.4f, DeckT = 0.3f, WallT = 0.4f;

        /// <summary>
        /// Builds the course, appending route waypoint centrelines.
        /// </summary>
        public static void Build(Transform root, float fx, float zS, float zN, float wx, float roof,
            float parkZ, float parkY, List<Vector3> route)
        {
            // Each waypoint passes through SwingCourseKit.W, the same conversion used for the
            // stored wall, rope and zip positions.
            void R(float x, float y, float z) { route.Add(SwingCourseKit.W(x, y, z)); }

            // ---------- L1 -> L2: plank ramp onto a steel trestle deck ----------
            float xr = fx + 1.2f;                 // inside the west wall
            // The ramp foot is at z 29.9 and 2.2 m up, and its top meets the L1 deck edge at z
            // 35.4. A rise of 1.8 m over 5.5 m gives a pitch of about 18.1° and a plank about 5.79
            // m long.
            Ramp(root, xr, 29.9f, 2.2f, 35.4f, L1);
            Trestle(xr, 29.9f, 2.2f);
            // The L1 deck runs 13.1 m up to the first wall, with a rail on its inner edge at fx +
            // 2.4.
            DeckZ(root, xr, 35.4f, 48.5f, L1, "L1");
            RailZ(root, fx + DeckW, 35.4f, 48.5f, L1);
            // This wall fills z 48.5 to 48.9 and rises from L1 to L2. Its arrow board faces south,
            // toward the climber arriving on L1.
            WallAcrossZ(root, xr, 48.5f, L1, L2, true);
            // The deck starts at the wall's north face (48.5 + WallT) and runs 2.4 m past zN to
            // form the corner.
            DeckZ(root, xr, 48.5f + WallT, zN + DeckW, L2, "L2 corner");
            // This lane at fx + 3.6 covers x from fx + 2.4 to fx + 4.8. The xr lane covers fx to
            // fx + 2.4, so the two decks share an edge, and this one runs back south to the second
            // wall.
            DeckZ(root, fx + 3.6f, SecondWallZ, zN + DeckW, L2, "L2");
            RailX(root, fx + 4.8f, SecondWallZ, zN + DeckW, L2);
            Pallets(root, fx + 3.6f, 38f, L2, 1.0f);

            // the second hoarding leads up to the L3 landing
            WallAcrossZ(root, fx + 3.6f, SecondWallZ - WallT, L2, L3, false);
            // The preceding call sets the second wall at z 24.6 to 25. This landing fills the 2.4
            // m south of it at L3 and is centred at z 23.4, where the matching waypoint sits.
            DeckZ(root, fx + 3.6f, SecondWallZ - WallT - DeckW, SecondWallZ - WallT, L3, "L3 landing");
            // The L3 deck on the xr lane starts at the landing's south edge, so the climber steps
            // sideways onto it and heads north to 45.5.
            DeckZ(root, xr, SecondWallZ - WallT - DeckW, 45.5f, L3, "L3");
            Pallets(root, xr, 31f, L3, 1.0f);
            Pallets(root, xr, 37.5f, L3, 1.15f);
            // The rail starts at SecondWallZ, not at the deck's start, which leaves the edge
            // beside the landing open.
            RailZ(root, fx + DeckW, SecondWallZ, 45.5f, L3);

            // swing rope anchored at the corner of the L2/L3 decks
            Vector3 cAnchor = new Vector3(fx + 0.6f, 19f, zN + 0.6f);
            // The anchor sits 0.6 m out from the corner in both x and z. The davit arm joins it to
            // the point (fx, 19, zN).
            Davit(root, new Vector3(fx, 19f, zN), cAnchor);
            // Rope length is 19 - 14.7 = 4.3 m, with a 2.8 m reach. The landing point (fx - 5.5,
            // 12.85, zN + 1.2) lies 0.05 m above the L4 deck. The via point is at 13.6 m, beyond
            // zN.
            Rope(root, "Corner Rope", cAnchor, cAnchor.y - 14.7f, 2.8f,
                new Vector3(0.25f, 0, 1f),
                new Vector3(fx - 5.5f, 12.85f, zN + 1.2f), new Vector3(fx + 3.6f, 13.6f, zN + 3.6f));
            ArrowBoard(root, new Vector3(fx + DeckW + 0.7f, L3 + DeckW, 45.5f), 0f);

            // ---------- L3 -> L4: the level-4 deck ----------
            DeckX(root, zN + 1.2f, wx + DeckW + WallT, fx - 4f, L3, "L4");
            // With alongX, the pallet's 2.1 m side lies across this x-running deck.
            Pallets(root, -14f, zN + 1.2f, L3, 1.0f, true);

            // ---------- L4 -> L5 and across the runway to the L5 landing ----------
            WallAcrossX(root, zN + 1.2f, wx + DeckW, L3, L5, true);
            // Two decks, at zN + 1.2 and zN + 3.6, make a 4.8 m wide landing west of the wall. It
            // spans wx - 0.4 to wx + 2.4 and is centred at wx + 1, where the L5 waypoint sits.
            DeckX(root, zN + 1.2f, wx - WallT, wx + DeckW, L5, "L5 landing");
            DeckX(root, zN + 3.6f, wx - WallT, wx + DeckW, L5, "L5 landing");
            // The L5 runway turns back east from the landing to x = -14.8, where the roof wall
            // stands.
            DeckX(root, zN + 3.6f, wx + DeckW, -14.8f, L5, "L5");
            HurdleX(root, -20f, zN + 3.6f, L5);

            // wall up to the roof at the end of the runway
            WallAcrossX(root, zN + 3.6f, -14.8f, L5, roof, false);
            // Both roof landing decks start at the wall's east face and are 3.2 m long, centred at
            // x = -12.8, the roof waypoint.
            DeckX(root, zN + 1.2f, -14.4f, -11.2f, roof, "Roof landing");
            DeckX(root, zN + 3.6f, -14.4f, -11.2f, roof, "Roof landing");

            // ===== ROOF: crane + stair tower =====
            Crane(root, new Vector3(wx + 7f, roof, zS + 12f), fx, zN);
            StairTower(root, new Vector3(wx + 4f, roof, zS + 30f));
            Pallets(root, -18f, zS + 20f, roof, 0.8f, true);

            // ---------- ZIP LINE from the roof down toward the park ----------
            Vector3 zTop = new Vector3(-8.5f, roof + 3.3f, zN - 3f);
            // The zip line drops from 3.3 m above the roof, near zN, to 5 m above parkY and 12 m
            // past parkZ.
            Vector3 zEnd = new Vector3(0, parkY + 5f, parkZ + 12f);
            ZipLine(root, zTop, zEnd);
            // Yaw 180 turns the board's front toward +z. The board stands 2.5 m south of the zip
            // top.
            ArrowBoard(root, new Vector3(-8.5f, roof + 1.6f, zN - 5.5f), 180f);
            // scaffold standards along the outside of the tower
            for (float z = 22f; z <= zN + 2f; z += 6f)
                Standard(fx + 4.8f - 0.05f, z, 0f, L3 + 1.2f);
            // The first loop places a standard every 6 m from z = 22 to zN + 2 at x = fx + 4.75,
            // each 14 m tall (L3 + 1.2). This loop places them every 6 m from fx - 2 down to wx at
            // z = zN + 4.75, each 18.4 m tall. A loop whose start is already past its end places
            // none.
            for (float x = fx - 2f; x >= wx; x -= 6f)
                Standard(x, zN + 4.8f - 0.05f, 0f, L5 + 1.2f);

            // ---------- route waypoints ----------
            R(xr, 4f, 37f); R(xr, 4f, 47.5f);
            // The waypoints follow the climb in order and sit at the deck centres worked out
            // above: 23.4 on the L3 landing, wx + 1 on L5 and -12.8 on the roof. The last one lies
            // 1.5 m past the zip end at park height.
            R(xr, L2, zN + 1f);
            R(fx + 3.6f, L2, 39f); R(fx + 3.6f, L2, 27.5f);
            R(fx + 3.6f, L3, 23.4f);
            R(xr, L3, 33f); R(xr, L3, 44f);
            R(fx - 9f, L3, zN + 1.2f);
            R(wx + 4f, L3, zN + 1.2f);
            R(wx + 1f, L5, zN + 1.2f);
            R(-17f, L5, zN + 3.6f);
            R(-12.8f, roof, zN + 1.2f);
            R(-8.5f, roof, zN - 3.5f);
            R(0.4f, parkY, parkZ + 13.5f);
        }

        // ===== builders =====

        static void DeckZ(Transform root, float xc, float z0, float z1, float y, string label)
        {
            // The box length is z1 - z0 and its centre is their midpoint. For example, the L1 deck
            // from 35.4 to 48.5 gives L = 13.1 and zc = 41.95.
            float L = z1 - z0, zc = (z0 + z1) * 0.5f;
            SwingCourseKit.Box(root, "Scaffold Deck " + label, new Vector3(xc, y - 0.15f, zc),
                new Vector3(DeckW, DeckT, L), SwingCourseKit.Wood, true);
            // Plank stripes are laid every 0.5 m, 0.03 m above the deck top. On the L1 deck they
            // start at 35.65, and 26 fit before 48.5.
            for (float z = z0 + 0.25f; z < z1; z += 0.5f)
                SwingCourseKit.Cube(SwingCourseKit.WoodPale, new Vector3(xc, y + 0.03f, z), new Vector3(2.3f, 0.01f, 0.42f));
            // Cross tubes are placed every 3 m, starting DeckT in and hanging 0.55 m below the
            // level. The L1 deck gets five, from 35.7 to 47.7.
            for (float z = z0 + DeckT; z < z1; z += 3f)
                SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(xc, y - 0.55f, z), new Vector3(DeckW, 0.06f, 0.06f));
        }
        static void DeckX(Transform root, float zc, float x0, float x1, float y, string label)
        {
            // This is DeckZ with the axes swapped: the length runs along x and the 2.4 m width
            // along z.
            float L = x1 - x0, xc = (x0 + x1) * 0.5f;
            SwingCourseKit.Box(root, "Scaffold Deck " + label, new Vector3(xc, y - 0.15f, zc),
                new Vector3(L, DeckT, DeckW), SwingCourseKit.Wood, true);
            for (float x = x0 + 0.25f; x < x1; x += 0.5f)
                SwingCourseKit.Cube(SwingCourseKit.WoodPale, new Vector3(x, y + 0.03f, zc), new Vector3(0.42f, 0.01f, 2.3f));
            for (float x = x0 + DeckT; x < x1; x += 3f)
                SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x, y - 0.55f, zc), new Vector3(0.06f, 0.06f, DeckW));
        }
        /// <summary>
        /// The only collider is the 1 m tall solid, centred 0.04 m toward -x of x and tagged
        /// SwingNoVault. The yellow top tube, the steel mid tube and the posts are drawn as plain
        /// cubes.
        /// </summary>
        static void RailZ(Transform root, float x, float z0, float z1, float y)
        {
            // scaffold tube hand rail at 1.0 m, with a mid rail and posts every 2 m
            SwingCourseKit.Solid(root, "Scaffold Rail", new Vector3(x - 0.04f, y + 0.5f, (z0 + z1) * 0.5f),
                new Vector3(0.08f, 1f, z1 - z0), 0f).AddComponent<SwingNoVault>();
            SwingCourseKit.Cube(SwingCourseKit.Yellow, new Vector3(x - 0.04f, y + 1f, (z0 + z1) * 0.5f),
                new Vector3(0.06f, 0.06f, z1 - z0));
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x - 0.04f, y + 0.5f, (z0 + z1) * 0.5f),
                new Vector3(0.05f, 0.05f, z1 - z0));
            // Posts are placed every 2 m from z0, and the last one falls at or before z1.
            for (float z = z0; z <= z1; z += 2f)
                SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x - 0.04f, y + 0.5f, z), new Vector3(0.06f, 1f, 0.06f));
        }
        static void RailX(Transform root, float x, float z0, float z1, float y)
        {
            // RailX passes its arguments unchanged to RailZ, so the rail it draws runs along z at
            // x.
            RailZ(root, x, z0, z1, y);
        }
        static void WallAcrossZ(Transform root, float xc, float z0, float yBase, float yTop, bool faceSouth)
        {
            // hoarding: plain plank wall across the deck, with an arrow board on its face
            float h = yTop - yBase, zf = z0 + 0.2f;
            // The entry holds the foot at the wall's centre plane (z0 + 0.2) and the converted y
            // of its top. h is the climb height: L1 to L2 gives 4.4 and the name "Hoarding Wall
            // 4.4m".
            BigWalls.Add((SwingCourseKit.W(new Vector3(xc, yBase, zf)), SwingCourseKit.W(new Vector3(xc, yTop, zf)).y));
            SwingCourseKit.Box(root, "Hoarding Wall " + h.ToString("0.0") + "m", new Vector3(xc, yBase + h * 0.5f, zf),
                new Vector3(2.6f, h, WallT), SwingCourseKit.WoodPale, true);
            // Battens sit every 1.2 m above the base, just outside the face chosen by faceSouth
            // (z0 - 0.01 or z0 + 0.41). A 4.4 m wall gets three, at 1.2, 2.4 and 3.6 m.
            for (float y = yBase + 1.2f; y < yTop; y += 1.2f)
                SwingCourseKit.Cube(SwingCourseKit.Wood, new Vector3(xc, y, faceSouth ? z0 - 0.01f : z0 + WallT + 0.01f),
                    new Vector3(2.6f, 0.08f, 0.02f));
            // The arrow board is 1.7 m up and 0.04 m off the same face. Yaw 0 turns its front
            // toward -z, and yaw 180 toward +z.
            ArrowBoard(root, new Vector3(xc, yBase + 1.7f, faceSouth ? z0 - 0.04f : z0 + WallT + 0.04f), faceSouth ? 0f : 180f);
        }
        static void WallAcrossX(Transform root, float zc, float x0, float yBase, float yTop, bool faceEast)
        {
            // This mirrors WallAcrossZ along x: the wall fills x0 to x0 + 0.4, and its record uses
            // the centre plane x0 + 0.2.
            float h = yTop - yBase, xf = x0 + 0.2f;
            BigWalls.Add((SwingCourseKit.W(new Vector3(xf, yBase, zc)), SwingCourseKit.W(new Vector3(xf, yTop, zc)).y));
            SwingCourseKit.Box(root, "Hoarding Wall " + h.ToString("0.0") + "m", new Vector3(xf, yBase + h * 0.5f, zc),
                new Vector3(WallT, h, 2.6f), SwingCourseKit.WoodPale, true);
            for (float y = yBase + 1.2f; y < yTop; y += 1.2f)
                SwingCourseKit.Cube(SwingCourseKit.Wood, new Vector3(faceEast ? x0 + WallT + 0.01f : x0 - 0.01f, y, zc),
                    new Vector3(0.02f, 0.08f, 2.6f));
            // Yaw -90 turns the board's front toward +x (the east face), and yaw 90 turns it
            // toward -x.
            ArrowBoard(root, new Vector3(faceEast ? x0 + WallT + 0.04f : x0 - 0.04f, yBase + 1.7f, zc), faceEast ? -90f : 90f);
        }
        static void ArrowBoard(Transform root, Vector3 at, float yaw)
        {
            SwingCourseKit.Cube(SwingCourseKit.Orange, at, new Vector3(1.1f, 1.5f, 0.04f), yaw);
            Quaternion q = Quaternion.Euler(0, yaw, 0);
            // f moves the chevrons 0.035 m along the board's front (local -z). Since the board is
            // 0.04 m thick and the bars 0.02 m, the bars stand just proud of the face.
            Vector3 f = q * new Vector3(0, 0, -0.035f);
            for (int s = 0; s < 2; s++)
            {
                // There are two rows, 0.25 m below and above centre. Each row is a pair of bars
                // 0.4 m apart, given mirrored ±45° turns.
                Vector3 p = at + f + Vector3.up * ((s - 0.5f) * 0.5f);
                for (int k = -1; k <= 1; k += 2)
                    SwingCourseKit.Prim(root, "Chevron", PrimitiveType.Cube, SwingCourseKit.White,
                        p + q * new Vector3(k * 0.2f, -0.1f, 0), new Vector3(0.12f, 0.55f, 0.02f), yaw,
                        new Vector3(0, 0, k * 45f));
            }
        }

        static void Ramp(Transform root, float xc, float zFoot, float yFoot, float zTop, float yTop)
        {
            // The ramp is its own GameObject so it can carry a pitch. L and rise set the slope,
            // and W is the deck width.
            float L = zTop - zFoot, W = DeckW, rise = yTop - yFoot;
            System.Type[] t; t = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            GameObject g = new GameObject("Plank Ramp", t);
            g.transform.SetParent(root, false);
            // The plank is centred halfway along and 0.1 m (half its 0.2 m thickness) below the
            // foot-to-top line. This puts its top surface on that line.
            g.transform.position = SwingCourseKit.W(new Vector3(xc, (yFoot + yTop) * 0.5f - 0.1f,
                (zFoot + zTop) * 0.5f));
            // FrameYaw is applied first, then a negative pitch of atan2(rise, L) about x, which
            // raises the +z end. For the first ramp, atan2(1.8, 5.5) ≈ 18.1°.
            g.transform.rotation = Quaternion.Euler(0, SwingCourseKit.FrameYaw, 0)
                                   * Quaternion.Euler(-Mathf.Atan2(rise, L) * Mathf.Rad2Deg, 0, 0);
            // The plank length is the slope's hypotenuse: √(5.5² + 1.8²) ≈ 5.79 m for the first
            // ramp.
            g.transform.localScale = new Vector3(W, 0.2f, Mathf.Sqrt(L * L + rise * rise));
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial = SwingCourseKit.WoodPale;
            g.AddComponent<BoxCollider>(); g.AddComponent<SwingNoVault>();
            // Five cleats sit at 0.1, 0.3, 0.5, 0.7 and 0.9 of the slope, 0.03 m up, pitched like
            // the plank.
            for (float f = 0.1f; f < 1f; f += 0.2f)
                SwingCourseKit.Prim(root, "Ramp Cleat", PrimitiveType.Cube, SwingCourseKit.Wood,
                    new Vector3(xc, yFoot + rise * f + 0.03f, zFoot + L * f), new Vector3(2.2f, 0.04f, 0.08f),
                    0, new Vector3(-Mathf.Atan2(rise, L) * Mathf.Rad2Deg, 0, 0));
        }
        static void Trestle(float xc, float z, float y)
        {
            // two scaffold tube legs + brace under the ramp foot
            for (int s = -1; s <= 1; s += 2)
                SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(xc + s * 1.1f, y * 0.5f, z + DeckT),
                    new Vector3(0.08f, y, 0.08f));
            // The legs stand 1.1 m either side of xc, from the ground to y, set DeckT in from z.
            // The brace crosses 0.2 m below the top of the legs.
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(xc, y - 0.2f, z + DeckT), new Vector3(DeckW, 0.08f, 0.08f));
        }
        static void Standard(float x, float z, float y0, float y1)
        {
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x, (y0 + y1) * 0.5f, z), new Vector3(0.06f, y1 - y0, 0.06f));
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x, y0 + 0.03f, z), new Vector3(0.25f, 0.06f, 0.25f));
        }
        static void Cradle(Transform root, float xc, float z0, float z1, float y, float ropeTop)
        {
            // A steel deck with one rail on its +x edge hangs from four cables at x ±1.05, each
            // 0.1 m in from an end. The cables meet a header at ropeTop, so ropeTop must exceed y
            // for the cables to have positive height.
            float zc = (z0 + z1) * 0.5f, L = z1 - z0;
            // steel cable cradle deck hanging INSIDE the tower, hoisted on vertical cables
            SwingCourseKit.Box(root, "Hanging Cradle", new Vector3(xc, y - 0.15f, zc),
                new Vector3(2.2f, DeckT, L), SwingCourseKit.Steel, true);
            SwingCourseKit.Cube(SwingCourseKit.WoodPale, new Vector3(xc, y + 0.03f, zc), new Vector3(2.1f, 0.01f, L - 0.1f));
            // one scaffold rail on the outer edge
            SwingCourseKit.Cube(SwingCourseKit.Yellow, new Vector3(xc + 1.2f - 0.12f, y + 1f, zc),
                new Vector3(0.06f, 0.06f, L));
            SwingCourseKit.Solid(root, "Cradle Rail", new Vector3(xc + 1.2f - 0.12f, y + 0.5f, zc),
                new Vector3(0.08f, 1f, L), 0f).AddComponent<SwingNoVault>();
            foreach (float zIns in new[] { z0 + 0.1f, z1 - 0.1f })
                for (int s = -1; s <= 1; s += 2)
                    SwingCourseKit.Cube(SwingCourseKit.Dark, new Vector3(xc + s * 1.05f, (y + ropeTop) * 0.5f, zIns),
                        new Vector3(0.035f, ropeTop - y, 0.035f));
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(xc, ropeTop, zc), new Vector3(DeckW, 0.12f, 0.12f));
        }
        static void Pallets(Transform root, float a, float b, float y, float h, bool alongX = false)
        {
            Vector3 p = alongX ? new Vector3(a, y + h * 0.5f, b) : new Vector3(a, y + h * 0.5f, b);
            // alongX swaps the footprint. The 2.1 m side lies across x for z-running decks and
            // across z for x-running ones, and the box's base sits on y.
            Vector3 s = alongX ? new Vector3(1f, h, 2.1f) : new Vector3(2.1f, h, 1f);
            SwingCourseKit.Box(root, "Material Pallets " + h.ToString("0.00") + "m", p, s, SwingCourseKit.WoodPale, true);
            // Bands 0.04 m tall are laid every 0.28 m from y + 0.14, each 0.02 m wider than the
            // stack. A 1.0 m stack gets four, at 0.14, 0.42, 0.70 and 0.98 m.
            for (float q = y + 0.14f; q < y + h; q += 0.28f)
                SwingCourseKit.Cube(SwingCourseKit.Wood, p + new Vector3(0, q - p.y, 0), s + new Vector3(0.02f, -s.y + 0.04f, 0.02f));
        }
        static void HurdleX(Transform root, float x, float zc, float y)
        {
            // scaffold tube at 0.9 m, jumped along the runway
            SwingCourseKit.Box(root, "Scaffold Tube 0.90m", new Vector3(x, y + 0.9f, zc),
                new Vector3(0.08f, 0.08f, 2.2f), SwingCourseKit.Yellow, true);
            // Two 0.9 m posts stand at zc ± 1.05, just inside the ends of the 2.2 m bar.
            foreach (float s in new[] { -1f, 1f })
                SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(x, y + 0.45f, zc + s * 1.05f), new Vector3(0.06f, 0.9f, 0.06f));
        }

        /// <summary>Davit arm with a brace on the wall face, holding the rope anchor.</summary>
        static void Davit(Transform root, Vector3 onFace, Vector3 anchor)
        {
            SwingCourseKit.Pipe(root, "Davit Arm", onFace, anchor, 0.1f, SwingCourseKit.Yellow, false);
            // The brace runs from 1.8 m below the face point to a point 15% back from the anchor
            // toward the face.
            SwingCourseKit.Pipe(root, "Davit Brace", onFace + Vector3.down * 1.8f,
                anchor + (onFace - anchor) * 0.15f, 0.06f, SwingCourseKit.Yellow, false);
            SwingCourseKit.Cube(SwingCourseKit.Steel, onFace + Vector3.down * 0.9f, new Vector3(0.5f, 2.3f, 0.12f));
            SwingCourseKit.Cube(SwingCourseKit.Dark, anchor + Vector3.down * 0.15f, new Vector3(0.35f, 0.35f, 0.35f));
        }

        static void Rope(Transform root, string name, Vector3 anchorLocal, float length, float reach,
            Vector3 assistLocal, Vector3 landingLocal, Vector3 viaLocal)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(root, false);
            SwingRope swing = go.AddComponent<SwingRope>();
            // The anchor, landing and via points are converted through W, while length and reach
            // are stored as given.
            swing.top = SwingCourseKit.W(anchorLocal); swing.length = length; swing.reach = reach;
            // Assist is a direction, so it gets only the FrameYaw turn and not W. It is not
            // normalised here.
            swing.assist = Quaternion.Euler(0, SwingCourseKit.FrameYaw, 0) * assistLocal;
            swing.landing = SwingCourseKit.W(landingLocal); swing.swingVia = SwingCourseKit.W(viaLocal);
            System.Type[] t; t = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            // The line and the grip share the cylinder mesh and differ only in material. SwingRope
            // receives them as visual and handle.
            GameObject visual = new GameObject("Rope Line~nomerge", t);
            visual.transform.SetParent(go.transform, false);
            visual.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            visual.GetComponent<MeshRenderer>().sharedMaterial = SwingCourseKit.Orange;
            swing.visual = visual.transform;
            GameObject grip = new GameObject("Rope Grip~nomerge", t);
            grip.transform.SetParent(go.transform, false);
            grip.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            grip.GetComponent<MeshRenderer>().sharedMaterial = SwingCourseKit.Yellow;
            swing.handle = grip.transform;
        }

        /// <summary>
        /// Tower crane on the roof: a lattice mast, an operator's cabin at its head, a jib
        /// running out toward the tower corner with a counterweight on the far side, and a
        /// hook hanging from the jib end.
        /// </summary>
        static void Crane(Transform root, Vector3 baseLocal, float fx, float zN)
        {
            Material y = SwingCourseKit.Yellow;
            // mast: 1.4 m square scaffold-tube column, 12 m above the roof
            SwingCourseKit.Solid(root, "Crane Mast", baseLocal + Vector3.up * 6f, new Vector3(1.4f, 12f, 1.4f));
            // The mast collider above is 1.4 m square and 12 m tall, centred 6 m up. These yellow
            // chords mark its four corners at ±0.7 m.
            for (int s = -1; s <= 1; s += 2)
                for (int e = -1; e <= 1; e += 2)
                    SwingCourseKit.Cube(y, baseLocal + new Vector3(s * 1.4f * 0.5f, 6f, e * 1.4f * 0.5f), new Vector3(0.12f, 12f, 0.12f));
            // Bracing rings are placed every 1.4 m from 0.6 m: nine in all, the last at 11.8 m.
            for (float h = 0.6f; h < 12f; h += 1.4f)
            {
                SwingCourseKit.Cube(y, baseLocal + new Vector3(0, h, 0.7f), new Vector3(1.4f, 0.08f, 0.08f));
                SwingCourseKit.Cube(y, baseLocal + new Vector3(0, h, -0.7f), new Vector3(1.4f, 0.08f, 0.08f));
                SwingCourseKit.Cube(y, baseLocal + new Vector3(0.7f, h, 0), new Vector3(0.08f, 0.08f, 1.4f));
                SwingCourseKit.Cube(y, baseLocal + new Vector3(-0.7f, h, 0), new Vector3(0.08f, 0.08f, 1.4f));
            }
            // operator's cabin at the head, glazed on one face
            Vector3 head = baseLocal + Vector3.up * 12f;
            SwingCourseKit.Cube(y, head + new Vector3(0, 0.9f, 0), new Vector3(2.2f, 1.8f, 2.2f));
            SwingCourseKit.Cube(SwingCourseKit.Glass, head + new Vector3(1.12f, 1.1f, 0), new Vector3(0.04f, 1f, 1.6f));
            // The jib end is at the same height as the jib root, so span is horizontal. lineYaw =
            // atan2(x, z) turns a piece's local z onto that span.
            Vector3 lineEnd = new Vector3(fx + 2f, head.y + 2.2f, zN + 3f);
            Vector3 span = lineEnd - (head + Vector3.up * 2.2f);
            float len = span.magnitude, lineYaw = Mathf.Atan2(span.x, span.z) * Mathf.Rad2Deg;
            Quaternion lq = Quaternion.Euler(0, lineYaw, 0);
            // jib: two bottom chords and a top chord in 2 m segments, with a cross-brace in each
            for (float s = 1.5f; s < len; s += 2f)
            {
                // Segments are placed every 2 m from 1.5 m while shorter than len. The 2.05 m
                // chords overlap a little and sit 0.5 m to each side and 0.9 m up.
                Vector3 at = head + Vector3.up * 2.2f + span.normalized * s;
                SwingCourseKit.Cube(y, at + lq * new Vector3(0.5f, 0, 0), new Vector3(0.1f, 0.1f, 2.05f), lineYaw);
                SwingCourseKit.Cube(y, at + lq * new Vector3(-0.5f, 0, 0), new Vector3(0.1f, 0.1f, 2.05f), lineYaw);
                SwingCourseKit.Cube(y, at + Vector3.up * 0.9f, new Vector3(0.1f, 0.1f, 2.05f), lineYaw);
                SwingCourseKit.Cube(y, at + Vector3.up * 0.45f, new Vector3(1f, 0.06f, 0.06f), lineYaw);
            }
            // counter-jib with its counterweight block
            Vector3 los = head + Vector3.up * 2.2f - span.normalized * 7f;
            // The counter-jib runs 7 m the opposite way, with segments at 1.5, 3.5 and 5.5 m. The
            // counterweight hangs 0.9 m below its end.
            for (float s = 1.5f; s < 7f; s += 2f)
                SwingCourseKit.Cube(y, head + Vector3.up * 2.2f - span.normalized * s, new Vector3(1.1f, 0.25f, 2.05f), lineYaw);
            SwingCourseKit.Cube(SwingCourseKit.Concrete, los + Vector3.down * 0.9f, new Vector3(1.6f, 1.6f, 1.2f), lineYaw);
            // peak above the cabin
            SwingCourseKit.Cube(y, head + new Vector3(0, 4.6f, 0), new Vector3(0.5f, 3.2f, 0.5f));
            // hook wire hanging from the jib end, and the hook block
            SwingCourseKit.Cube(SwingCourseKit.Dark, lineEnd + Vector3.down * 5f, new Vector3(0.04f, 10f, 0.04f));
            // The 10 m wire is centred 5 m below the jib end. The 0.4 m hook block is centred 10.2
            // m down, so its top meets the wire's end.
            SwingCourseKit.Cube(y, lineEnd + Vector3.down * 10.2f, new Vector3(0.5f, 0.4f, 0.5f));
        }

        /// <summary>Stair tower housing on the roof, with a door and a lamp on top.</summary>
        static void StairTower(Transform root, Vector3 at)
        {
            // The housing is 3.6 m square and 3.2 m tall. The door sits 0.01 m out from its +x
            // face, with a lamp above it and an orange beacon on the top.
            SwingCourseKit.Box(root, "Stair Tower", at + new Vector3(0, 1.6f, 0), new Vector3(3.6f, 3.2f, 3.6f), SwingCourseKit.Concrete, true);
            SwingCourseKit.Cube(SwingCourseKit.Cream, at + new Vector3(1.81f, 1.1f, 0), new Vector3(0.04f, 2.1f, 1f));
            SwingCourseKit.Cube(SwingCourseKit.Cream, at + new Vector3(1.9f, 2.5f, 0), new Vector3(0.18f, 0.12f, 0.3f));
            SwingCourseKit.Cube(SwingCourseKit.Orange, at + new Vector3(0, 3.3f, 0), new Vector3(0.12f, 0.2f, 0.12f));
        }

        static void ZipLine(Transform root, Vector3 top, Vector3 end)
        {
            // The top mast reaches from 4.1 m below the cable top up to it, 0.4 m toward -z, with
            // a cap plate at the top. The Solid after it is its slightly wider collider.
            SwingCourseKit.Cube(SwingCourseKit.Steel, top + new Vector3(0, -2.05f, -0.4f), new Vector3(0.2f, 4.1f, 0.2f));
            SwingCourseKit.Cube(SwingCourseKit.Yellow, top + new Vector3(0, 0.05f, -0.2f), new Vector3(0.6f, 0.15f, 0.6f));
            SwingCourseKit.Solid(root, "Zip Mast", top + new Vector3(0, -2.05f, -0.4f), new Vector3(0.25f, 4.1f, 0.25f));
            // The foot mast stands 1.6 m along +x and 0.6 m along +z from the cable end. It rises
            // from y = 0 to 0.6 m above the end.
            Vector3 lf = end + new Vector3(1.6f, 0, 0.6f);
            float fh = end.y + 0.6f;
            SwingCourseKit.Cube(SwingCourseKit.Steel, new Vector3(lf.x, fh * 0.5f, lf.z), new Vector3(0.25f, fh, 0.25f));
            SwingCourseKit.Solid(root, "Zip Mast", new Vector3(lf.x, fh * 0.5f, lf.z), new Vector3(0.3f, fh, 0.3f));
            // A 1.8 m bar spans the 1.6 m x gap between the foot mast and the cable end.
            SwingCourseKit.Cube(SwingCourseKit.Steel, (new Vector3(lf.x, end.y + 0.3f, lf.z) + end) * 0.5f,
                new Vector3(1.8f, 0.08f, 0.08f));
            // The cable is drawn between the unconverted points, and SwingZipLine gets the same
            // ends converted through W as a and b.
            SwingCourseKit.Pipe(root, "Zip Cable", top, end, 0.025f, SwingCourseKit.Iron, false);
            GameObject go = new GameObject("Zip Line"); go.transform.SetParent(root, false);
            SwingZipLine zl = go.AddComponent<SwingZipLine>();
            zl.a = SwingCourseKit.W(top); zl.b = SwingCourseKit.W(end);
        }

        /// <summary>
        /// Holds the foot point and top height of each hoarding wall. WallAcrossZ and WallAcrossX
        /// each add one entry per call, and Build makes four such calls. Nothing in this class
        /// removes entries.
        /// </summary>
        public static readonly List<(Vector3 foot, float top)> BigWalls = new List<(Vector3, float)>(4);
    }
}
