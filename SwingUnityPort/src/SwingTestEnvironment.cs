/*
 * Builds a walkable test level at runtime out of boxes, cylinders and spheres: an alley, a service
 * street and a park laid out south to north along +z. Activate is the only entry point. It hides
 * the city generator and its simulation, builds the material palette, creates a root object,
 * resets the shared collision world, then runs the section builders in order. It calls Flush,
 * spawns a dummy and moves the player to the spawn. Solid pieces are separate GameObjects with
 * colliders; purely visual boxes go through Cube into the static _batches table until Flush turns
 * each material's batch into one mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// Static test level: an ALLEY that opens onto a PARK.
    /// A long narrow walkway between brick walls with vaultable obstacles,
    /// then the park — a lawn with scattered trees, park shrubs and walks,
    /// and the flower bed to vault or wall-run past. Every traversal feature in
    /// the kit appears at least once and can be repeated freely.
    public static class SwingTestEnvironment
    {
        /// <summary>
        /// Name of the root object; Activate looks it up by this name and returns early if it
        /// exists, so calling Activate twice does not build a second level.
        /// </summary>
        const string RootName = "SWING_TEST_ENVIRONMENT";
        /// <summary>
        /// Half-width of the alley: the walls stand at x = ±3.75, so the alley is 7.5 m wide, and
        /// pieces spanning it use AlleyHalf * 2 for their width.
        /// </summary>
        const float AlleyHalf = 3.75f;
        /// <summary>
        /// AlleyZ1 is also where the street begins, and the street blocks' front faces (windows,
        /// cornice, storefront) sit at AlleyZ1 + a few centimetres.
        /// </summary>
        const float AlleyZ0 = -45f, AlleyZ1 = 168f;
        /// <summary>
        /// Street runs z 168..192; sidewalks are centred 1.75 m inside each edge (169.75 and
        /// 190.25) and lamps 0.6 m inside.
        /// </summary>
        const float StreetZ1 = 192f;           // service street between alley and park
        /// <summary>
        /// The park starts half a metre north of the street's edge; ParkZ0 is where the entrance
        /// railing and gate stand. ParkHalf = 45 places the west and east railings at x = ±45. Two
        /// pond benches are placed at ParkZ1 - 43 = 302 and ParkZ1 - 27 = 318.
        /// </summary>
        const float ParkZ0 = 192.5f, ParkZ1 = 345f, ParkHalf = 45f;
        /// <summary>
        /// Spawn sits between the south yard gate (z -42) and the first obstacle, the chain at z
        /// -24.
        /// </summary>
        const float SpawnZ = -36f;
        /// <summary>
        /// Used both as the kerb height and as a small thickness for stripes, caps, arms and wheel
        /// widths.
        /// </summary>
        const float KerbH = 0.12f;

        /// <summary>
        /// Materials shared by all builders, filled by BuildPalette; they also serve as the keys of
        /// _batches, so each one ends up as a single merged mesh after Flush.
        /// </summary>
        static Material _asphalt, _alleyFloor, _concrete, _kerb;
        static Material _brickA, _brickB, _brickC, _block, _glass;
        static Material _iron, _steel, _rust, _white, _yellow, _orange;
        static Material _wood, _woodPale, _dumpGreen, _dumpBlue, _vanWhite;
        static Material _grass, _grassDark, _leafA, _leafB, _leafC, _bark;
        static Material _path, _stone, _water, _hedge, _flowerA, _flowerB;
        static Material _contRust, _contBlue;
        static Material _carRed, _carSilver, _carBlack, _carBlue, _tyre;
        static Material _dark, _cream, _trim, _roofFelt;
        /// <summary>
        /// Copied from the city generator when one exists and may stay null; callers fall back to
        /// _dark, and BuildPalette falls back to generated materials for road and kerb.
        /// </summary>
        static Material _roofMat, _cityRoad, _cityWalk;

        public static void Activate()
        {
            // Unity's implicit bool on the found object: a live root means the level is already
            // built.
            if (GameObject.Find(RootName)) return;

            // Road material preference: the city's RoadSurfaceMaterial if the city exists and that
            // is set, otherwise its roadMaterial, otherwise null. These must be read before
            // BuildPalette, which reads _cityRoad and _cityWalk.
            var city = Object.FindFirstObjectByType<SwingCityGenerator>();
            _cityRoad = city && city.RoadSurfaceMaterial ? city.RoadSurfaceMaterial
                : city ? city.roadMaterial : null;
            _cityWalk = city ? city.sidewalkMaterial : null;
            _roofMat = city ? city.roofMaterial : null;
            if (city)
            {
                // Only the child named Generated is hidden and the generator component disabled;
                // the city object itself stays active.
                var generated = city.transform.Find("Generated");
                if (generated) generated.gameObject.SetActive(false);
                city.enabled = false;
            }
            // Turns off traffic, pedestrians and other city systems so nothing else moves through
            // the test level.
            DisableCitySimulation();

            // Must run before any builder: Box and Pipe assign these materials and Cube uses them
            // as dictionary keys.
            BuildPalette();
            // Every piece, collider and merged mesh is parented here, so the level is one
            // hierarchy under RootName.
            var root = new GameObject(RootName).transform;

            // Clears the shared box list before the builders register buildings through
            // SwingCityBoxes.AddFromBounds; running it after them would wipe those entries.
            PublishCollisionWorld();
            // Builders run south to north; each creates collider objects directly and appends
            // visual boxes to _batches.
            BuildAlley(root);
            BuildAlleyObstacles(root);
            BuildDockAndVan(root);
            BuildGarages(root);
            BuildScaffold(root);
            BuildLoadingYard(root);
            BuildStreet(root);
            BuildPark(root);
            BuildParkObstacles(root);
            BuildPond(root);
            // Must come after the last builder: visual boxes only become meshes here, and _batches
            // is emptied afterwards.
            Flush(root);

            // A live flesh dummy near the spawn.
            SwingFleshDummy.Build(root, new Vector3(1.4f, 0f, -29f), 180f, false, 23, -1);

            // Runs once the floor and obstacles exist, so the player is dropped onto built
            // geometry.
            PlacePlayer();
            // The z values in this message are the approximate positions of the obstacles placed
            // by the builders below.
            Debug.Log("[SWING] TEST environment ready — ALLEY TO THE PARK. "
                + "Hold RT and go north: 8 alley vaults (z -24..25), loading dock "
                + "1.6 m (36), cargo van 2.2 m (45), garages: run-up 3.2 m (58) "
                + "then roofs 3.2/3.2/2.6/2.0 with gaps 2.5/3.5/4.5, 2 m drop "
                + "(99), scaffold bars at 3.1 m (119/124/129), loading yard 1.7 m "
                + "with two 7 m truck passages to wall-run (133..166), street "
                + "works and the park railing 1.3 m (192.5), flower bed rim (205), "
                + "hedge (216), picnic table (224), terrace 1.6 m (232), boundary "
                + "wall 1.3 m (248), bandstand 2.2 m (256), pergola bars "
                + "(284/289/294), boathouse boardwalk wall runs on the LEFT "
                + "(298..333), north gate at 340.");
        }

        // ---- THE ALLEY -----------------------------------------------------
        static void BuildAlley(Transform root)
        {
            // The floor box is centred at y -0.15 with height 0.3, so its top is at y 0, the
            // ground level every other piece is placed on.
            float depth = (AlleyZ1 - AlleyZ0);        // 213
            float zc = (AlleyZ0 + AlleyZ1) * 0.5f;    // 61.5
            // Sunken floor + crack lines so it reads as an alley, not a corridor.
            Box(root, "Alley Floor", new Vector3(0, -0.15f, zc),
                new Vector3(AlleyHalf * 2 + 0.2f, 0.3f, depth), _alleyFloor, true);
            // A 0.45 m dark strip along the alley's centre line, 4 mm above the floor top; the
            // puddles sit at 7 mm so the two decals lie on different planes.
            Cube(_dark, new Vector3(0f, 0.004f, zc), new Vector3(0.45f, 0.008f, depth));
            // Puddle z positions; side, offset and size below are derived from the index.
            float[] puddles = { -33f, -20f, 8f, 29f, 55f, 104f, 112f, 150f };
            for (int i = 0; i < puddles.Length; i++)             // puddles
            {
                float pz = puddles[i];
                // Even indices go west, odd east; offset is 0.5 + (i%3)*0.6 and size 1.4 +
                // (i%3)*0.8 by 1.0 + (i%2)*0.8. For i = 1: x = +1.1, size 2.2 by 1.8; for i = 0: x
                // = -0.5, size 1.4 by 1.0.
                Cube(_water, new Vector3((i % 2 == 0 ? -1 : 1) * (0.5f + (i % 3) * 0.6f),
                    0.007f, pz), new Vector3(1.4f + (i % 3) * 0.8f, 0.006f,
                    1.0f + (i % 2) * 0.8f));
            }

            // Brick walls in three segments, each with its own building so the
            // rooflines break up; every building gets a fire escape.
            float[] seg = { AlleyZ0, 25f, 100f, AlleyZ1 };
            // Roof heights per segment (z -45..25, 25..100, 100..168), west side in hL and east
            // side in hR.
            float[] hL = { 20f, 26f, 17f }, hR = { 23f, 18f, 27f };
            // West uses brick s and east brick (s+2)%3, so the two sides of one segment never
            // match: s=0 gives A/C, s=1 B/A, s=2 C/B.
            var brA = new[] { _brickA, _brickB, _brickC };
            for (int s = 0; s < 3; s++)
            {
                Building(root, -1, seg[s], seg[s + 1], hL[s], brA[s]);
                Building(root, 1, seg[s], seg[s + 1], hR[s], brA[(s + 2) % 3]);
            }

            // Street blocks beside the alley mouth, facing the street.
            for (int side = -1; side <= 1; side += 2)
            {
                // Blocks centred at x = ±29.75 and 24 m wide span 17.75..41.75, starting exactly
                // where the 14 m alley buildings end (3.75 + 14). Their z range 132..168 puts the
                // front face on the street edge.
                float bx = side * (AlleyHalf + 26f);
                // The block gets a BoxCollider and its renderer bounds are also registered with
                // SwingCityBoxes; both are needed wherever a building must count in that shared
                // list.
                SwingCityBoxes.AddFromBounds(Box(root, "Street Block " + (side < 0 ? "W" : "E"),
                    new Vector3(bx, 11f, 150f), new Vector3(24f, 22f, 36f),
                    side < 0 ? _block : _brickB, true).GetComponent<Renderer>().bounds);
                // The cap sits on the 22 m block top; falls back to _dark when the city supplied
                // no roof material.
                Cube(_roofMat ? _roofMat : _dark,
                    new Vector3(bx, 22.15f, 150f),
                    new Vector3(24.3f, 0.3f, 36.3f));   // mansard cap
                // Columns from bx-10 stepping 3.5 m while ≤ bx+10 give six columns (offsets -10,
                // -6.5, -3, 0.5, 4, 7.5), each with six floors from y 2.6 to 18.6.
                for (float wx = bx - 10f; wx <= bx + 10f; wx += 3.5f)   // lit windows
                    for (int lv = 0; lv < 6; lv++)
                        Cube(_glass, new Vector3(wx, 2.6f + lv * 3.2f, AlleyZ1 + 0.03f),
                            new Vector3(1.3f, 1.7f, 0.06f));
                // Cornice and storefront are laid on the street face at AlleyZ1, slightly proud of
                // it.
                Cube(_trim, new Vector3(bx, 3.6f, AlleyZ1 + 0.15f),      // cornice
                    new Vector3(23f, 0.5f, 0.3f));
                Cube(_glass, new Vector3(bx, 1.7f, AlleyZ1 + 0.03f),      // storefront
                    new Vector3(20f, 2.6f, 0.06f));
            }

            // Cables strung across the alley (not collidable).
            foreach (float wz in new[] { -12f, 34f, 108f, 156f })
                Pipe(root, "Wire", new Vector3(-AlleyHalf, 9.5f, wz),
                    new Vector3(AlleyHalf, 8.9f, wz + 0.4f), 0.015f, _dark, false);

            // Iron plates set in the floor.
            Cube(_iron, new Vector3(1.6f, 0.02f, 63f), new Vector3(0.9f, 0.04f, 0.9f));
            // Floor plates are visual only; they are 4 cm tall on the y-0 floor top.
            Cube(_iron, new Vector3(-2.2f, 0.02f, 142f), new Vector3(0.9f, 0.04f, 0.9f));

            // A 2.2 m chain-link yard gate closes the south end of the alley.
            ChainLink(root, AlleyZ0 + 3f, -AlleyHalf, AlleyHalf, 2.2f, "Yard Gate 2.20m");
            // The sign stands 0.1 m north of the yard fence at AlleyZ0 + 3, turned 180°.
            Sign(root, "PRIVATE PROPERTY\nNO THRU TRAFFIC", new Vector3(0, 1.5f, AlleyZ0 + 3.1f), 0.55f, 180f);

            // Two trash cans by the spawn.
            TrashCan(root, -3.2f, -30f, "Trash Can");
            // Both cans get their own BoxCollider in TrashCan.
            TrashCan(root, -2.6f, -29.4f, "Trash Can");

            // A pallet stack midway.
            Cube(_woodPale, new Vector3(3f, 0.4f, 33f), new Vector3(1.2f, 0.8f, 1f));
            // Visual pallet stack with no collider.
            Cube(_woodPale, new Vector3(3f, 1.0f, 33f), new Vector3(1f, 0.4f, 0.8f));

            // A utility box and its lower flap against the west wall.
            Cube(_dark, new Vector3(-AlleyHalf + 0.65f, 0.5f, 104f), new Vector3(1.2f, 1f, 0.9f));    // box body
            // The flap is offset 0.7 m from the body toward the alley and 0.8 m north of it;
            // neither part has a collider.
            Cube(_dark, new Vector3(-AlleyHalf + 1.35f, 0.35f, 104.8f), new Vector3(0.9f, 0.7f, 0.8f)); // flap

            // A tall orange crate against the east wall.
            Cube(_orange, new Vector3(AlleyHalf - 0.55f, 0.9f, 54f),
                new Vector3(0.6f, 1.8f, 0.4f));
        }

        /// <summary>
        /// side is -1 for the west wall and +1 for the east. The 14 m deep box is centred at x =
        /// ±10.75, so its inner face lands exactly on the alley wall at ±3.75. The mansard cap,
        /// parapet, windows, downspout and fire escape are all batched visuals; only the main box
        /// collides.
        /// </summary>
        static void Building(Transform root, int side, float z0, float z1, float h, Material brick)
        {
            // AlleyHalf + 7 is the wall line plus half the 14 m building depth.
            float x = side * (AlleyHalf + 7f);
            float zc = (z0 + z1) * 0.5f;
            // Named by side and rounded start z, e.g. "West Building -45"; registered with
            // SwingCityBoxes like the street blocks.
            SwingCityBoxes.AddFromBounds(Box(root,
                (side < 0 ? "West" : "East") + " Building " + z0.ToString("0"),
                new Vector3(x, h * 0.5f, zc), new Vector3(14f, h, z1 - z0), brick, true).GetComponent<Renderer>().bounds);
            // The cap sits KerbH above the roof line.
            Cube(_roofMat ? _roofMat : _dark,
                new Vector3(x, h + KerbH, zc),
                new Vector3(14.3f, 0.25f, z1 - z0 + 0.3f));       // mansard cap
            // Parapet + coping along the alley edge of the roof.
            Cube(brick, new Vector3(side * (AlleyHalf + 0.25f), h + 0.45f, zc),
                new Vector3(0.5f, 0.9f, z1 - z0 + 0.3f));
            // Coping on top of the 0.9 m parapet, 6 cm thick and slightly wider and longer than
            // it.
            Cube(_concrete, new Vector3(side * (AlleyHalf + 0.25f), h + 0.93f, zc),
                new Vector3(0.6f, 0.06f, z1 - z0 + 0.4f));
            // A chimney + HVAC box on the roof of the taller buildings.
            if (h > 22f)
            {
                // Only buildings above 22 m get this: of the six heights (20, 26, 17 west; 23, 18,
                // 27 east) that is 26, 23 and 27.
                Cube(_wood, new Vector3(x + side * 2f, h + 2.4f, zc + 5f), new Vector3(3.2f, 3.6f, 3.2f));
                Cube(_dark, new Vector3(x + side * 2f, h + 4.5f, zc + 5f), new Vector3(3.6f, 0.6f, 3.6f));
            }
            // Floors of 3.2 m above a 1.8 m base, rounded down: h = 20 gives 5, h = 27 gives 7, h
            // = 17 gives 4.
            int floors = Mathf.FloorToInt((h - 1.8f) / 3.2f);
            // 3 cm inside the wall face so the glass sits just in front of the brick on the alley
            // side.
            float px = side * (AlleyHalf - 0.03f);    // window plane toward the alley
            for (int f = 0; f < floors; f++)
            {
                float wy = 2.4f + f * 3.2f;
                // Window columns every 3.6 m from 2.4 m past the segment start, stopping 1.6 m
                // before its end.
                for (float wz = z0 + 2.4f; wz < z1 - 1.6f; wz += 3.6f)
                {
                    Cube(_glass, new Vector3(px, wy, wz), new Vector3(0.06f, 1.6f, 1.2f));
                    Cube(_concrete, new Vector3(px, wy - 0.85f, wz), new Vector3(0.14f, 0.1f, 1.4f)); // sill
                    // Bars sit 5 cm further into the alley than the glass (px - side*0.05 moves
                    // toward x = 0 on both sides).
                    if (f == 0)   // ground-floor windows get bars
                        Cube(_iron, new Vector3(px - side * 0.05f, wy, wz), new Vector3(0.04f, 1.6f, 0.05f));
                }
            }
            // A downspout run on the alley wall.
            Cube(_iron, new Vector3(side * (AlleyHalf - 0.1f), h * 0.5f, z0 + 0.9f),
                new Vector3(0.14f, h, 0.14f));
            // The fire escape is centred on the building's mid z.
            FireEscape(side, zc, h);
        }

        // Classic zigzag fire escape on the alley-facing wall of one building.
        static void FireEscape(int side, float zc, float h)
        {
            // Landing centre 0.55 m in from the wall; with its 1.1 m width it spans from the wall
            // face to 1.1 m into the alley.
            float x = side * (AlleyHalf - 0.55f);
            for (int lv = 1; lv <= 3; lv++)
            {
                // Landings at 6.4, 9.6 and 12.8 m. The break applies when a landing would come
                // within 2 m of the roof, i.e. for buildings under 14.8 m; the alley heights here
                // (17 to 27) all get three.
                float ly = 3.2f + lv * 3.2f;
                if (ly > h - 2f) break;
                Cube(_iron, new Vector3(x, ly, zc), new Vector3(1.1f, 0.07f, 3.2f));   // landing
                // The guard rail runs along the alley-side edge of the landing, 1.1 m from the
                // wall.
                Cube(_iron, new Vector3(side * (AlleyHalf - 1.1f), ly + 0.5f, zc),    // guard rail
                    new Vector3(0.04f, 1.0f, 3.2f));
                Cube(_iron, new Vector3(x, ly + 0.5f, zc - 1.6f), new Vector3(1.1f, 1.0f, 0.04f));
                Cube(_iron, new Vector3(x, ly + 0.5f, zc + 1.6f), new Vector3(1.1f, 1.0f, 0.04f));
                // Six treads rising 0.5 m and stepping 0.4 m toward -z, from ly+0.5 at zc+1.2 up
                // to ly+3.0 at zc-0.8.
                for (int s = 0; s < 6; s++)     // zigzag stair flight
                    Cube(_iron, new Vector3(x, ly + 0.5f + s * 0.5f,
                        zc + 1.2f - s * 0.4f), new Vector3(0.9f, 0.05f, 0.25f));
            }
            // Ladder to the bottom landing.
            Cube(_iron, new Vector3(x - side * 0.3f, 5f, zc - 1),
                new Vector3(0.05f, 2.8f, 0.05f));
            // The second ladder rail; the two rails are 0.5 m apart in z and span y 3.6..6.4,
            // ending at the first landing (6.4 m).
            Cube(_iron, new Vector3(x - side * 0.3f, 5f, zc - 0.5f),
                new Vector3(0.05f, 2.8f, 0.05f));
            // Seven rungs from 3.8 to 6.2 m, centred between the rails at zc - 0.75.
            for (int r = 0; r < 7; r++)
                Cube(_iron, new Vector3(x - side * 0.3f, 3.8f + r * 0.4f, zc - 0.75f),
                    new Vector3(0.04f, 0.04f, 0.5f));
        }

        // ---- alley obstacle course -------------------------------------------
        static void BuildAlleyObstacles(Transform root)
        {
            // Obstacles south to north: chain, jersey barriers, crates, dumpsters, can row, fence,
            // pipe rail and knee wall.
            Chain(root, -24f);
            Jerseys(root, -17f);
            Crates(root, -10f, 0.55f, 0.5f, 5);
            // Dumpsters 2.4 m wide at x ±1.55 cover -2.75..-0.35 and 0.35..2.75, leaving a 0.7 m
            // gap in the middle and 1 m at each wall.
            Dumpster(root, -1.55f, -3f, _dumpGreen);         // left lane
            Dumpster(root, 1.55f, -3f, _dumpBlue);           // right lane
            // Seven cans one metre apart, x -3..3, each 0.6 m wide with a collider.
            for (int i = 0; i < 7; i++)  // a row of 0.90 m trash cans
                TrashCan(root, -3f + i * 1f, 4f, "Trash Can 0.90m");
            // The fence spans x -3.75..2.1, leaving the eastern 1.65 m of the alley open.
            ChainLink(root, 11f, -AlleyHalf, 2.1f, 1.15f, "Chain-link Fence 1.15m");  // open on the right lane
            // With posts every 2.4 m from -3.75 the post loop stops at 1.05 for this span, so this
            // cube stands at the fence's open end at x 2.1.
            Cube(_steel, new Vector3(2.1f, 0.575f, 11f),
                new Vector3(0.09f, 1.15f, 0.09f));          // end post
            // The rolled sign and its top bar lean in the open lane just north of the fence;
            // neither collides.
            Cube(_dark, new Vector3(2.16f, 0.575f, 11.8f),
                new Vector3(0.03f, 1.1f, 1.55f));            // rolled sign leaning
            Cube(_steel, new Vector3(2.16f, 1.12f, 11.8f),
                new Vector3(0.05f, 0.05f, 1.6f));             // top bar
            // The railing at z 18 sits between the fence (11) and the knee wall (25).
            PipeRail(root, 18f);                             // pipe railing
            KneeWall(root, 25f);                             // low brick wall (centre line)
        }

        /// <summary>
        /// Two bollards at x ±3.0 joined by a two-segment collidable chain.
        /// </summary>
        static void Chain(Transform root, float z)
        {
            // Bollards are 0.75 m in from each wall.
            for (int side = -1; side <= 1; side += 2)        // bollards at the walls
            {
                // Cylinder scaled 0.475 in y; with the 2-unit-tall cylinder that Pipe also
                // assumes, that is 0.95 m tall with its top just under the cap at 0.97.
                var b = SwingPrimitives.Create(root, "Bollard", PrimitiveType.Cylinder, _iron);
                b.position = new Vector3(side * (AlleyHalf - 0.75f), 0.475f, z);
                b.localScale = new Vector3(0.2f, 0.475f, 0.2f);
                // The bollard needs its own collider; the cap above is batched and has none.
                b.gameObject.AddComponent<CapsuleCollider>();
                Cube(_iron, new Vector3(side * (AlleyHalf - 0.75f), 0.97f, z),
                    new Vector3(0.26f, 0.06f, 0.26f));
            }
            // chain sags from 0.78 m at the bollards to 0.66 m in the middle
            Pipe(root, "Chain 0.70m", new Vector3(-2.95f, 0.78f, z), new Vector3(0, 0.66f, z), 0.03f, _iron, true);
            // Each half runs from a bollard to the centre; both are collidable capsules via Pipe.
            Pipe(root, "Chain 0.70m", new Vector3(0, 0.66f, z), new Vector3(2.95f, 0.78f, z), 0.03f, _iron, true);
        }

        /// <summary>
        /// Two barriers at x ±1.6, each 3 m long, covering -3.1..-0.1 and 0.1..3.1 with a 0.2 m gap
        /// between them.
        /// </summary>
        static void Jerseys(Transform root, float z)
        {
            // Two 0.85 m concrete jersey barriers with painted stripes.
            for (int side = -1; side <= 1; side += 2)
            {
                // Used for both barrier centres; the stripes on the south face below use the same
                // x.
                float x = side * 1.6f;
                Box(root, "Jersey Barrier 0.85m", new Vector3(x, 0.425f, z),
                    new Vector3(3.0f, 0.85f, 0.55f), _concrete, true);
                // Stripes sit on the south face (z - 0.29, just outside the 0.55 m depth's face at
                // z - 0.275), at 0.72 and 0.55 m.
                Cube(_orange, new Vector3(x, 0.72f, z - 0.29f), new Vector3(3.02f, KerbH, 0.02f));
                Cube(_white, new Vector3(x, 0.55f, z - 0.29f), new Vector3(3.02f, KerbH, 0.02f));
            }
            // Two visual cones on opposite sides of the barriers and a steel plate 2.2 m north of
            // them.
            Cube(_orange, new Vector3(-2.9f, 0.35f, z - 1.2f), new Vector3(0.35f, 0.7f, 0.35f));
            Cube(_orange, new Vector3(3.1f, 0.35f, z + 1.1f), new Vector3(0.35f, 0.7f, 0.35f));
            Cube(_steel, new Vector3(0, 0.015f, z + 2.2f), new Vector3(2.4f, 0.03f, 2.4f));  // steel plate
        }

        /// <summary>
        /// Splits the 6 m from x -3 to 3 into count equal crates, each 8 cm narrower than its slot.
        /// count = 5 gives cw = 1.2 and centres -2.4, -1.2, 0, 1.2, 2.4; count = 3 gives cw = 2 and
        /// centres -2, 0, 2.
        /// </summary>
        static void Crates(Transform root, float z, float h, float depth, int count)
        {
            // count must be above zero; it divides the 6 m span.
            float cw = 6f / count;
            for (int i = 0; i < count; i++)
            {
                float x = -3f + cw * (i + 0.5f);
                // The name embeds the height to two decimals, e.g. "Crates 0.55m"; pale and dark
                // wood alternate by index.
                Box(root, "Crates " + h.ToString("0.00") + "m", new Vector3(x, h * 0.5f, z),
                    new Vector3(cw - 0.08f, h, depth), i % 2 == 0 ? _woodPale : _wood, true);
                // The stencil stripe sits 5 mm in front of the crate's south face.
                Cube(_dark, new Vector3(x, h * 0.5f, z - depth * 0.5f - 0.005f),
                    new Vector3(cw - 0.3f, 0.06f, 0.01f));                             // stencil stripe
            }
        }

        /// <summary>
        /// The collidable body is 1.25 m tall and 2.4 by 1.6 m; lid and wheels are batched visuals.
        /// </summary>
        static void Dumpster(Transform root, float x, float z, Material m)
        {
            // Centre at half the height so the body stands on y 0.
            Box(root, "Dumpster 1.25m", new Vector3(x, 0.625f, z), new Vector3(2.4f, 1.25f, 1.6f), m, true);
            Cube(_dark, new Vector3(x, 1.28f, z), new Vector3(2.5f, 0.06f, 1.7f));   // lid
            Cube(_dark, new Vector3(x - 0.8f, KerbH, z), new Vector3(0.3f, 0.24f, 0.3f));            // wheels
            Cube(_dark, new Vector3(x + 0.8f, KerbH, z), new Vector3(0.3f, 0.24f, 0.3f));
        }

        /// <summary>
        /// A 0.9 m can with a box collider.
        /// </summary>
        static void TrashCan(Transform root, float x, float z,
            string name = "Trash Can")
        {
            // Cylinder scaled 0.6, 0.45, 0.6: 0.6 m across and 0.9 m tall.
            var can = SwingPrimitives.Create(root, name, PrimitiveType.Cylinder, _steel);
            can.position = new Vector3(x, 0.45f, z);
            can.localScale = new Vector3(0.6f, 0.45f, 0.6f);
            // Collider size is in local units; 1 by 2 by 1 matches the unit cylinder's bounding
            // box, so in the world it is 0.6 by 0.9 by 0.6.
            can.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            // The lid sits on the 0.9 m can top.
            Cube(_dark, new Vector3(x, 0.92f, z), new Vector3(0.64f, 0.05f, 0.64f));  // lid
        }

        // Chain-link fence across the alley at z; the gate variant adds gate
        // posts and a padlock in the middle.
        static void ChainLink(Transform root, float z, float x0, float x1,
            float h, string name, bool gate = false)
        {
            // Posts every 2.4 m from x0; Min only clamps a post that lands within 1 cm past x1.
            // For x0 = -3.75 and x1 = 3.75 the posts are at -3.75, -1.35, 1.05 and 3.45.
            for (float x = x0; x <= x1 + 0.01f; x += 2.4f)   // posts every 2.4 m
                Cube(_steel, new Vector3(Mathf.Min(x, x1), h * 0.5f, z),
                    new Vector3(0.07f, h, 0.07f));
            Cube(_steel, new Vector3((x0 + x1) * 0.5f, h - 0.02f, z),
                new Vector3(x1 - x0, 0.04f, 0.04f));                    // top tension wire
            // One collidable 3 cm slab stands in for the whole fence fabric, full height and span.
            Box(root, name, new Vector3((x0 + x1) * 0.5f, h * 0.5f, z),
                new Vector3(x1 - x0, h, 0.03f), _dark, true);           // fence fabric
            // Gate extras are visual cubes: a centre post, two leaf edges at x ±1.5 and a padlock
            // at 0.9 m.
            if (gate)
            {
                Cube(_steel, new Vector3(0, h * 0.5f, z), new Vector3(0.09f, h, 0.09f)); // gate post pair
                Cube(_steel, new Vector3(-1.5f, h * 0.5f, z - 0.03f), new Vector3(0.05f, h - 0.1f, 0.05f));
                Cube(_steel, new Vector3(1.5f, h * 0.5f, z - 0.03f), new Vector3(0.05f, h - 0.1f, 0.05f));
                Cube(_steel, new Vector3(0, 0.9f, z - 0.05f), new Vector3(0.2f, 0.16f, 0.06f));        // padlock
            }
        }

        // Horizontal pipe railing across the alley at z.
        static void PipeRail(Transform root, float z)
        {
            // Four visual posts, 1 m tall.
            foreach (float x in new[] { -2.6f, -0.9f, 0.9f, 2.6f })  // 4 posts
                Cube(_steel, new Vector3(x, 0.5f, z), new Vector3(0.08f, 1f, 0.08f));
            // Two collidable rails at 0.98 m and 0.5 m, each 5.4 m long.
            Pipe(root, "Pipe Rail 1.00m", new Vector3(-2.7f, 0.98f, z), new Vector3(2.7f, 0.98f, z), 0.035f, _steel, true);
            Pipe(root, "Pipe Rail Low", new Vector3(-2.7f, 0.5f, z), new Vector3(2.7f, 0.5f, z), 0.03f, _steel, true);
            // Two dark bags on the far side.
            Cube(_dark, new Vector3(-3.2f, 0.7f, z + 0.5f), new Vector3(0.5f, 0.6f, 0.4f));
            Cube(_dark, new Vector3(-3.2f, 0.7f, z + 1.2f), new Vector3(0.5f, 0.6f, 0.4f));
        }

        // Low brick wall with a concrete cap — a wall you VAULT over.
        static void KneeWall(Transform root, float z)
        {
            // The 6.4 m wall centred at x 0 leaves about 0.55 m at each alley wall.
            Box(root, "Brick Knee Wall 1.30m", new Vector3(0, 0.65f, z),
                new Vector3(6.4f, 1.3f, 0.35f), _brickC, true);
            // The cap brings the top to about 1.345 m.
            Cube(_concrete, new Vector3(0, 1.32f, z), new Vector3(6.5f, 0.05f, 0.45f)); // cap
            // Stain and the leaning bicycle bar lie north of the wall and have no colliders.
            Cube(_dark, new Vector3(-1.8f, 0.005f, z + 1.2f), new Vector3(2.2f, 0.01f, 1.6f)); // ground stain
            Cube(_iron, new Vector3(-0.6f, 0.5f, z + 1.2f), new Vector3(0.05f, 1f, 1.6f));     // bicycle lean
        }

        // ---- the dock: a 1.6 m loading platform + a cargo van ---------------
        static void BuildDockAndVan(Transform root)
        {
            // Loading dock across the alley: 1.6 m platform.
            Box(root, "Loading Dock 1.60m", new Vector3(0, 0.8f, 39f),
                new Vector3(AlleyHalf * 2f, 1.6f, 6f), _concrete, true);
            // The dock's south face is at z 36 (39 - 3); bumpers sit 2 cm in front of it.
            Cube(_dark, new Vector3(0, 1.3f, 39f - 3.02f),           // rubber bumpers
                new Vector3(7.5f, 0.3f, 0.06f));
            // The paint strip lies on the 1.6 m top along the south edge.
            Cube(_yellow, new Vector3(0, 1.61f, 39f - 2.85f),        // edge paint
                new Vector3(7.5f, 0.01f, 0.3f));
            // The overhead door on the east wall beside the dock.
            Cube(_steel, new Vector3(AlleyHalf - 0.03f, 3.2f, 39f),
                new Vector3(0.06f, 3.2f, 3.6f));
            // Eight slats from 1.8 to 4.6 m over the door, which spans y 1.6..4.8.
            for (int r = 0; r < 8; r++)
                Cube(_dark, new Vector3(AlleyHalf - 0.07f, 1.8f + r * 0.4f, 39f),
                    new Vector3(0.02f, 0.03f, 3.6f));

            // Cargo van parked in the alley: 2.2 m roof you can run across.
            float vx = -AlleyHalf + 2.2f, vz = 48.4f;
            // The van is centred at x -1.55 and spans -2.65..-0.45. Its body spans y 0.65..2.2,
            // giving the 2.2 m roof in the name. The 0.72 m wheels reach up to that 0.65 m
            // underside.
            Box(root, "Cargo Van 2.20m", new Vector3(vx, 1.425f, vz),
                new Vector3(2.2f, 1.55f, 5.8f), _vanWhite, true);
            // The windshield sits on the north face (vz + 2.9) and the side windows on the x faces
            // toward the front.
            Cube(_glass, new Vector3(vx, 1.75f, vz + 2.91f), new Vector3(1.9f, 0.7f, 0.04f)); // windshield
            Cube(_glass, new Vector3(vx - 1.11f, 1.75f, vz + 1.9f),
                new Vector3(0.04f, 0.6f, 0.9f));
            Cube(_glass, new Vector3(vx + 1.11f, 1.75f, vz + 1.9f),
                new Vector3(0.04f, 0.6f, 0.9f));
            // The rear details sit on the south face at vz - 2.9.
            Cube(_dark, new Vector3(vx, 1.2f, vz - 2.91f), new Vector3(0.04f, 1f, 0.04f)); // barn doors gap
            Cube(_dark, new Vector3(vx, 0.6f, vz - 2.95f), new Vector3(2f, 0.2f, 0.1f));
            // Wheels 1.9 m before and after the van's centre, on both sides at x ±0.95.
            foreach (float wz in new float[] { vz - 1.9f, vz + 1.9f })      // tyres
                for (int s = -1; s <= 1; s += 2)
                {
                    // Wheels are visual only; the van body's box collider covers the van.
                    var t = SwingPrimitives.Create(root, "Wheel", PrimitiveType.Cylinder, _tyre);
                    t.position = new Vector3(vx + s * 0.95f, 0.36f, wz);
                    t.rotation = Quaternion.Euler(0, 0, 90);   // axle along world X
                    // Once the cylinder is laid along X, its y scale (KerbH) becomes the tyre
                    // width and 0.72 the diameter.
                    t.localScale = new Vector3(0.72f, KerbH, 0.72f);
                }
        }

        // ---- garages ---------------------------------------------------------
        // Three lock-ups between the dock and the scaffold with roofs at
        // 3.2/3.2/2.6 m and a 2.5 m then a 3.5 m gap between them.
        static void BuildGarages(Transform root)
        {
            // zStart, zEnd, roof height; gaps: (66..68.5) 2.5 m, (76..79.5) 3.5 m
            float[,] g = { { 58f, 66f, 3.2f }, { 68.5f, 76f, 3.2f }, { 79.5f, 87f, 2.6f } };
            // Wall material per lock-up, in the same order as the rows of g.
            Material[] brick = { _brickB, _block, _steel };
            for (int i = 0; i < g.GetLength(0); i++)
            {
                // Each row holds z start, z end and roof height; a lock-up fills the full alley
                // width.
                float z0 = g[i, 0], z1 = g[i, 1], h = g[i, 2];
                // Named with the index and roof height, e.g. "Lock-up 1 3.20m", and registered
                // with SwingCityBoxes like the buildings.
                SwingCityBoxes.AddFromBounds(Box(root, "Lock-up " + (i + 1).ToString() + " " + h.ToString("0.00") + "m",
                    new Vector3(0, h * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(AlleyHalf * 2f, h, z1 - z0), brick[i], true).GetComponent<Renderer>().bounds);
                // The roof felt lies 1 cm above the roof, 10 cm in from each edge.
                Cube(_roofFelt, new Vector3(0, h + 0.01f, (z0 + z1) * 0.5f),
                    new Vector3(AlleyHalf * 2f - 0.2f, 0.02f, z1 - z0 - 0.2f));
                // Roll-up doors on the south face of each lock-up.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Two doors at x ±1.9, each 2.8 m wide (0.5..3.3 from centre), spanning y 0.15
                    // to h - 0.35 on the south face.
                    Cube(_steel, new Vector3(side * 1.9f,
                        h * 0.5f - 0.1f, z0 - 0.03f),
                        new Vector3(2.8f, h - 0.5f, 0.06f));
                    // Six slats from 0.4 m, stepping (h - 0.8)/6: for h = 3.2 the step is 0.4 and
                    // they run 0.4..2.4.
                    for (int r = 0; r < 6; r++)
                        Cube(_dark, new Vector3(side * 1.9f, 0.4f + r * (h - 0.8f) / 6f,
                            z0 - 0.07f), new Vector3(2.8f, 0.03f, 0.02f));
                }
                // Each lock-up gets a visual roof hatch near its east edge, 1.5 m past its south
                // face.
                Cube(_steel, new Vector3(AlleyHalf - 1.15f, h + 0.3f, z0 + 1.5f), // roof hatch
                    new Vector3(0.5f, 0.6f, 0.5f));
            }
            // z 72.5 is the middle of lock-up 2 (68.5..76); g[0,2] is used for its height because
            // roofs 1 and 2 are both 3.2 m. The unit is collidable.
            Box(root, "AC Unit 0.80m", new Vector3(0, g[0, 2] + 0.4f, 72.5f),
                new Vector3(1.6f, 0.8f, 1.2f), _steel, true);   // on roof 2
            Cube(_dark, new Vector3(0, g[0, 2] + 0.82f, 72.5f), new Vector3(1f, 0.04f, 1f));
            // Visual hatch on roof 3 (2.6 m), spanning y 2.6..3.4.
            Cube(_steel, new Vector3(-AlleyHalf + 1.15f, 3f, 83f),  // hatch on roof 3
                new Vector3(1.2f, 0.8f, 0.9f));
            // Two roll-off containers in the yard between garages and scaffold.
            for (int side = -1; side <= 1; side += 2)
            {
                // Containers at x ±1.25, 2.4 m wide, touching at the centre (-2.45..-0.05 and
                // 0.05..2.45) and running z 91.5..99.
                float x = side * 1.25f;
                Box(root, "Roll-off Container 2.00m", new Vector3(x, 1f, 95.25f),
                    new Vector3(2.4f, 2f, 7.5f), side < 0 ? _contRust : _contBlue, true);
                // Five ribs on each container's outer long face, 1.5 m apart from z 92.2.
                for (int r = 0; r < 5; r++)
                    Cube(side < 0 ? _rust : _dark,
                        new Vector3(x + side * 1.21f, 1f, 92.2f + r * 1.5f),
                        new Vector3(0.04f, 1.8f, KerbH));     // corrugation ribs
                // Feet are a single batched block under each container.
                Cube(_dark, new Vector3(x, 0.2f, 95.25f), new Vector3(2f, 0.4f, 7.3f)); // feet
            }
            // Clutter: dumpster in the first gap, crates in the second, dumpster past the last lock-up.
            Dumpster(root, 0f, 67.25f, _dumpGreen);
            // Dumpster, crates and dumpster sit at the centres of the first gap (66..68.5), the
            // second gap (76..79.5) and just past the last lock-up (87).
            Crates(root, 77.75f, 0.95f, 1f, 3);
            Dumpster(root, 0f, 89.25f, _dumpBlue);
        }

        // ---- scaffold: three bays, hang bars at 3.1 m -------------------------
        static void BuildScaffold(Transform root)
        {
            // Bay positions; ledgers and braces link each bay to the next one in this list.
            float[] zs = { 119f, 124f, 129f };
            for (int b = 0; b < zs.Length; b++)
            {
                float z = zs[b];
                // Uprights stand 0.2 m in from each wall, at x ±3.55.
                for (int side = -1; side <= 1; side += 2)    // uprights to 5.8 m
                {
                    float x = side * (AlleyHalf - 0.2f);
                    Pipe(root, "Scaffold Standard", new Vector3(x, 0f, z),
                        new Vector3(x, 5.8f, z), 0.05f, _steel, true);
                    Cube(_steel, new Vector3(x, 0.03f, z), new Vector3(0.3f, 0.06f, 0.3f)); // base plate
                    // ledgers + diagonal brace between this bay and the next
                    if (b < zs.Length - 1)
                    {
                        // Ledgers and braces are visual pipes without colliders.
                        Pipe(root, "Scaffold Ledger", new Vector3(x, 5.5f, z),
                            new Vector3(x, 5.5f, zs[b + 1]), 0.04f, _steel, false);
                        Pipe(root, "Scaffold Brace", new Vector3(x, 0.3f, z),
                            new Vector3(x, 5.3f, zs[b + 1]), 0.03f, _steel, false);
                    }
                }
                // The 3.1 m transom is a collidable pipe with a SwingHangBar. The bar's endpoints
                // and radius are written out again because Pipe stores them only as a transform;
                // they match the Pipe arguments exactly.
                var tr = Pipe(root, "Scaffold Transom 3.10m", new Vector3(-AlleyHalf + 0.2f, 3.1f, z),
                    new Vector3(AlleyHalf - 0.2f, 3.1f, z), 0.04f, _steel, true).AddComponent<SwingHangBar>();
                tr.a = new Vector3(-AlleyHalf + 0.2f, 3.1f, z);
                tr.b = new Vector3(AlleyHalf - 0.2f, 3.1f, z);
                tr.radius = 0.04f;
                // The high transom at the deck level is visual only.
                Pipe(root, "Scaffold Transom High", new Vector3(-AlleyHalf + 0.2f, 5.5f, z),
                    new Vector3(AlleyHalf - 0.2f, 5.5f, z), 0.04f, _steel, false);
            }
            // Boards every 0.5 m from x -3.3 while below 3.45 give 14 boards (-3.3..3.2). At 10.4
            // m long around z 124 they cover 118.8..129.2, all three bays. They sit on the 5.5 m
            // transoms and are visual only.
            for (float kx = -AlleyHalf + 0.45f; kx < AlleyHalf - 0.3f; kx += 0.5f) // walk boards
                Cube(_woodPale, new Vector3(kx, 5.55f, 124f),
                    new Vector3(0.44f, 0.05f, 10.4f));
            // The net hangs against the east uprights across the bays.
            Cube(_dumpGreen, new Vector3(AlleyHalf - 0.28f, 3.4f, 124f),            // safety net drape
                new Vector3(0.02f, 4.4f, 10f));
        }

        // ---- loading yard: three 1.7 m pads --------------------------------
        // Three 1.7 m pads across the alley with 7 m passages between them;
        // a parked box truck fills the first passage and three bins the second.
        static void BuildLoadingYard(Transform root)
        {
            // Pads z 133..139, 146..153 and 160..166, leaving the two 7 m passages 139..146 and
            // 153..160.
            float[,] pads = { { 133f, 139f }, { 146f, 153f }, { 160f, 166f } };
            for (int i = 0; i < 3; i++)
            {
                float z0 = pads[i, 0], z1 = pads[i, 1];
                // Each pad spans the alley width and is 1.7 m tall.
                Box(root, "Loading Yard 1.70m", new Vector3(0, 0.85f, (z0 + z1) * 0.5f),
                    new Vector3(AlleyHalf * 2f, 1.7f, z1 - z0), _concrete, true);
                // Bumpers on both the south and north faces, with edge paint along the north edge
                // on top.
                Cube(_dark, new Vector3(0, 1.4f, z0 - 0.03f), new Vector3(7.5f, 0.3f, 0.06f)); // bumper
                Cube(_dark, new Vector3(0, 1.4f, z1 + 0.03f), new Vector3(7.5f, 0.3f, 0.06f));
                Cube(_yellow, new Vector3(0, 1.71f, z1 - 0.15f), new Vector3(7.5f, 0.01f, 0.3f));
            }
            // Steel panels on both walls above each pad.
            foreach (float ty in new float[] { 136f, 149.5f, 163f })
            {
                // The panels hang on both walls centred over each pad; they have no colliders.
                Cube(_steel, new Vector3(AlleyHalf - 0.03f, 3.4f, ty), new Vector3(0.06f, 3.2f, 3.4f));
                Cube(_steel, new Vector3(-AlleyHalf + 0.03f, 3.4f, ty), new Vector3(0.06f, 3.2f, 3.4f));
            }
            // The body spans y 0.7..3.3 and z 139.3..143.9. The cab spans y 0.7..2.6 and z
            // 143.9..145.9, so the truck fills the first passage up to 0.1 m from pad 2.
            Box(root, "Box Truck 3.30m", new Vector3(0, 2.0f, 141.6f),
                new Vector3(2.5f, 2.6f, 4.6f), _vanWhite, true);            // the passage obstacle
            Box(root, "Truck Cab 2.60m", new Vector3(0, 1.65f, 144.9f),
                new Vector3(2.3f, 1.9f, 2f), _carRed, true);                // the cab nose to vault
            // The windshield is on the cab's north face.
            Cube(_glass, new Vector3(0, 2.1f, 145.91f), new Vector3(2f, 0.7f, 0.04f));   // windshield
            // The tailgate slats sit on the body's south face at 139.3.
            Cube(_dark, new Vector3(0, 0.55f, 139.28f), new Vector3(2.4f, 0.25f, 0.1f)); // tailgate slats
            // Break lines just outside both x faces of the 2.5 m body.
            Cube(_trim, new Vector3(1.26f, 2f, 141.6f), new Vector3(0.02f, 1.2f, 3.6f));// body break line
            Cube(_trim, new Vector3(-1.26f, 2f, 141.6f), new Vector3(0.02f, 1.2f, 3.6f));
            // Wheels at three z positions under body and cab, at x ±1; visual only.
            foreach (float wz in new float[] { 140.2f, 142.6f, 145.2f })         // single wheels
                for (int s = -1; s <= 1; s += 2)
                {
                    var t = SwingPrimitives.Create(root, "Wheel", PrimitiveType.Cylinder, _tyre);
                    t.position = new Vector3(s * 1f, 0.42f, wz);
                    t.rotation = Quaternion.Euler(0, 0, 90);
                    t.localScale = new Vector3(0.84f, 0.14f, 0.84f);
                }
            // Three bins in the second passage.
            Dumpster(root, 0f, 154.4f, _dumpGreen);
            // Three dumpsters 1.6 m deep at 154.4, 156.4 and 158.4 span 153.6..159.2, inside the
            // 153..160 passage.
            Dumpster(root, 0f, 156.4f, _dumpBlue);
            Dumpster(root, 0f, 158.4f, _dumpGreen);
            // Pad "steps": three slab heights down to the street.
            for (int s = 0; s < 3; s++)
            {
                // Step tops at 1.275, 0.85 and 0.425 m, stepping down northward from pad 3. They
                // sit at z 166.3, 166.9 and 167.5, the last ending at 167.8, just before the
                // street.
                float top = 1.7f - (s + 1) * 0.425f;
                Box(root, "Yard Step", new Vector3(0, top * 0.5f, 166.3f + s * 0.6f),
                    new Vector3(AlleyHalf * 2f, top, 0.6f), _concrete, true);
            }
        }

        // ---- THE STREET (between the alley and the park) --------------------
        static void BuildStreet(Transform root)
        {
            // The 120 m by 24 m street spans z 168..192, exactly from AlleyZ1 to StreetZ1.
            float zc = 180f;                               // street centre line
            Box(root, "Street", new Vector3(0, -0.15f, zc),
                new Vector3(120f, 0.3f, 24f), _asphalt, true);
            foreach (float sz in new[] { AlleyZ1 + 1.75f, StreetZ1 - 1.75f })
            {                                               // kerb sidewalks both sides
                // Each sidewalk row is two 57.5 m runs centred at x ±31.25, spanning 2.5..60 on
                // each side. That leaves a 5 m gap at the centre, which the curb cut fills.
                Box(root, "Sidewalk", new Vector3(-31.25f, 0.06f, sz), new Vector3(57.5f, KerbH, 3.5f), _kerb, true);
                Box(root, "Sidewalk", new Vector3(31.25f, 0.06f, sz), new Vector3(57.5f, KerbH, 3.5f), _kerb, true);
                // lowered kerb across the gap between the two sidewalk runs
                Box(root, "Curb Cut", new Vector3(0, 0.02f, sz), new Vector3(5f, 0.04f, 3.5f), _kerb, true);
            }
            // Centre dashes + crosswalk stripes.
            for (float x = -56f; x < 56f; x += 8f) Cube(_white, new Vector3(x, 0.02f, zc),
                new Vector3(3.5f, 0.02f, 0.16f));
            // Stripes 1.3 m apart from 172.2 while below 188.2: 13 stripes, the last at 187.8. The
            // centre dashes above run every 8 m from x -56: 14 dashes, the last at 48.
            for (float sz = 172.2f; sz < 188.2f; sz += 1.3f)
                Cube(_white, new Vector3(0, 0.02f, sz), new Vector3(4f, 0.02f, 0.6f));

            // Jersey barriers, a construction barricade and cones in the road.
            Jerseys(root, 175.5f);
            // The barricade board is at z 183.5 (StreetZ1 - 8.5) and spans 0.78..1.0 m; only the
            // board collides, and the legs are visual.
            Box(root, "Barricade 1.00m", new Vector3(0, 0.89f, StreetZ1 - 8.5f),
                new Vector3(3f, 0.22f, 0.05f), _orange, true);
            // White stripe on the board's south face.
            Cube(_white, new Vector3(0, 0.89f, StreetZ1 - 8.53f),
                new Vector3(3.02f, 0.07f, 0.01f));
            for (int side = -1; side <= 1; side += 2)
            {
                // The two legs on each side stand 0.25 m south and north of the board.
                Cube(_wood, new Vector3(side * 1.3f, 0.5f, StreetZ1 - 8.75f),
                    new Vector3(0.06f, 1.05f, 0.06f));
                Cube(_wood, new Vector3(side * 1.3f, 0.5f, StreetZ1 - 8.25f),
                    new Vector3(0.06f, 1.05f, 0.06f));
            }
            // Two visual cones south of the barricade.
            Cube(_orange, new Vector3(-2.6f, 0.35f, StreetZ1 - 11f), new Vector3(0.35f, 0.7f, 0.35f));
            Cube(_orange, new Vector3(2.8f, 0.35f, StreetZ1 - 13f), new Vector3(0.35f, 0.7f, 0.35f));
            // The sign stands near the south sidewalk; its post is placed just behind it.
            Sign(root, "ROAD WORK\nAHEAD", new Vector3(-5.5f, 1.4f, 173f), 0.5f);
            Cube(_wood, new Vector3(-5.5f, 0.5f, 173.1f), new Vector3(0.06f, 1f, 0.06f)); // sign post

            // Parked cars along both kerbs.
            float[] gaps = { -21f, -12.5f, 9f, 17f, 25.5f };
            // Five paints cycled by index.
            Material[] paint = { _carRed, _carSilver, _carBlack, _carBlue, _carSilver };
            // South row at z 172.6 (7.4 m south of the centre line) uses paint i; the north row at
            // 187.4 uses paint i+2, so it starts with black.
            for (int i = 0; i < gaps.Length; i++)    // south kerb (alley side)
                Car(root, gaps[i], zc - 7.4f, paint[i % paint.Length]);
            // North-row x positions; four cars against five on the south side.
            float[] gapsS = { -23f, -14.5f, 11f, 19.5f };
            for (int i = 0; i < gapsS.Length; i++)   // north kerb (toward the park)
                Car(root, gapsS[i], zc + 7.4f, paint[(i + 2) % paint.Length]);
            // fire hydrant by the alley mouth
            Cube(_carRed, new Vector3(5.2f, 0.4f, AlleyZ1 + 1.2f), new Vector3(0.3f, 0.8f, 0.3f));
            // The hydrant is two stacked visual boxes.
            Cube(_carRed, new Vector3(5.2f, 0.65f, AlleyZ1 + 1.2f), new Vector3(0.55f, 0.15f, 0.3f));

            foreach (float lx in new[] { -16f, 16f })         // period street lamps
            {
                // One lamp per sidewalk at each of x ±16.
                StreetLamp(lx, AlleyZ1 + 0.6f);
                StreetLamp(lx, StreetZ1 - 0.6f);
            }
            // A rubbish bin by the alley mouth.
            Cube(_dumpBlue, new Vector3(-6.5f, 0.6f, AlleyZ1 + 1f), new Vector3(0.6f, 1.2f, 0.6f));
            // Shelter and newsstand stand on the north sidewalk, 1.4 and 1.6 m inside StreetZ1.
            BusShelter(root, 10f, StreetZ1 - 1.4f);
            Newsstand(root, -11f, StreetZ1 - 1.6f);
            // Railing across the whole park width at ParkZ0 with colliders, leaving x -2..2 open.
            Railing(root, ParkZ0, -ParkHalf, ParkHalf, true, -2f, 2f);   // iron park railing, gap for the gate
            // The collidable gate panel fills exactly the 4 m gap the railing leaves.
            Box(root, "Park Gate 1.30m", new Vector3(0, 0.65f, ParkZ0), new Vector3(4f, 1.3f, 0.06f), _iron, true);
            // Pickets every 0.2 m across the gate, 4 cm south of its plane.
            for (float lx = -1.8f; lx <= 1.8f; lx += 0.2f)
                Cube(_iron, new Vector3(lx, 0.75f, ParkZ0 - 0.04f), new Vector3(0.03f, 1.5f, 0.03f));
            Cube(_iron, new Vector3(0, 0.9f, ParkZ0 - 0.06f), new Vector3(0.5f, KerbH, 0.05f));
            // Gate piers to either side.
            for (int side = -1; side <= 1; side += 2)
            {
                // Piers centred at x ±2.35, 0.7 m wide, so they cover 2.0..2.7 on each side and
                // their inner faces meet the gate edges.
                Box(root, "Gate Pillar", new Vector3(side * 2.35f, 1.15f, ParkZ0),
                    new Vector3(0.7f, 2.3f, 0.7f), _stone, true);
                Cube(_stone, new Vector3(side * 2.35f, 2.36f, ParkZ0), new Vector3(0.85f, KerbH, 0.85f));
                Cube(_cream, new Vector3(side * 2.35f, 2.65f, ParkZ0), new Vector3(0.35f, 0.45f, 0.35f)); // acorn finial
            }
        }

        /// <summary>
        /// A collidable body and cabin with batched glass and wheels; the car runs along x.
        /// </summary>
        static void Car(Transform root, float x, float z, Material paint)
        {
            // The body spans y 0.35..0.95 and the cabin sits on it, spanning 0.945..1.495, 0.2 m
            // toward -x.
            Box(root, "Parked Car", new Vector3(x, 0.65f, z), new Vector3(4.4f, 0.6f, 1.8f), paint, true);
            Box(root, "Parked Car Cabin", new Vector3(x - 0.2f, 1.22f, z), new Vector3(2.3f, 0.55f, 1.65f), paint, true);
            // The first glass box sticks out of the cabin's two long sides, the second out of its
            // ends, so glass shows on all four faces.
            Cube(_glass, new Vector3(x - 0.2f, 1.22f, z), new Vector3(2.0f, 0.5f, 1.68f));
            Cube(_glass, new Vector3(x - 0.2f, 1.22f, z), new Vector3(2.34f, 0.5f, 1.4f));
            foreach (float wx in new[] { x - 1.45f, x + 1.45f })      // 4 wheels
                for (int s = -1; s <= 1; s += 2)
                {
                    // Wheels 1.45 m either side of the centre along x, and 0.82 m to each side in
                    // z.
                    var t = SwingPrimitives.Create(root, "Wheel", PrimitiveType.Cylinder, _tyre);
                    t.position = new Vector3(wx, 0.33f, z + s * 0.82f);
                    // A 90° turn about X lays the cylinder's axis along Z, across the car.
                    t.rotation = Quaternion.Euler(90, 0, 0);
                    t.localScale = new Vector3(0.66f, 0.1f, 0.66f);
                }
        }

        /// <summary>
        /// Visual lamp; the arm points toward the road from either sidewalk.
        /// </summary>
        static void StreetLamp(float x, float z)
        {
            Cube(_iron, new Vector3(x, 3.5f, z), new Vector3(0.18f, 7.0f, 0.18f)); // pole
            // Lamps on the south sidewalk (z 168.6) get orient +1 and those on the north (z 191.4)
            // get -1; the arm's centre is 1.2 m toward the road and the globe 2.4 m.
            float orient = z > 180f ? -1f : 1f;                                     // arm reaches the road
            Cube(_iron, new Vector3(x, 6.9f, z + orient * 1.2f), new Vector3(KerbH, KerbH, 2.6f));   // arm
            Cube(_cream, new Vector3(x, 6.85f, z + orient * 2.4f), new Vector3(0.5f, 0.2f, 0.9f));   // globe
        }

        // Open bus shelter on the north kerb by the park gate: post frame,
        // steel roof, back glass with a poster and a little bench.
        static void BusShelter(Transform root, float x, float z)
        {
            // Each post is an invisible Solid plus a matching visual cube of the same size.
            for (int side = -1; side <= 1; side += 2)     // two posts on the kerb
            {
                Solid(root, "Shelter Post", new Vector3(x + side * 2f, 1.3f, z),
                    new Vector3(0.10f, 2.6f, 0.10f));
                Cube(_steel, new Vector3(x + side * 2f, 1.3f, z),
                    new Vector3(0.10f, 2.6f, 0.10f));
            }
            // Roof and bench are visual only; the back panel gets the shelter's other Solid.
            Cube(_steel, new Vector3(x, 2.62f, z), new Vector3(4.6f, 0.08f, 1.6f)); // roof
            Cube(_glass, new Vector3(x, 1.3f, z + 0.75f), new Vector3(4.2f, 2.4f, 0.03f));   // back glass
            // The Solid behind the glass blocks the back of the shelter.
            Solid(root, "Shelter Back", new Vector3(x, 1.3f, z + 0.75f),
                new Vector3(4.2f, 2.4f, 0.05f));
            // The bench sits 0.25 m in front of the back glass and has no collider.
            Cube(_steel, new Vector3(x, 0.5f, z + 0.5f), new Vector3(3.0f, 0.06f, 0.4f)); // bench
            // The poster lies 3 cm in front of the back glass.
            Cube(_trim, new Vector3(x, 2.0f, z + 0.72f), new Vector3(1.2f, 1.6f, 0.02f)); // timetable poster
        }

        // Newspaper-stand kiosk on the same kerb as the shelter.
        static void Newsstand(Transform root, float x, float z)
        {
            // The invisible collider and the green shell below are the same size, so the visible
            // kiosk is exactly what collides.
            Solid(root, "Newsstand", new Vector3(x, 1.25f, z),
                new Vector3(3.2f, 2.5f, 2.2f));
            Cube(_dumpGreen, new Vector3(x, 1.25f, z), new Vector3(3.2f, 2.5f, 2.2f));
            // Roof, shutter and newspaper slats are on the south face (z - 1.11), facing the
            // street.
            Cube(_dark, new Vector3(x, 2.55f, z), new Vector3(3.5f, 0.1f, 2.5f)); // roof
            Cube(_woodPale, new Vector3(x, 1.0f, z - 1.11f), new Vector3(2.6f, 0.9f, 0.04f)); // shutter
            // Six slats 0.4 m apart from x - 1.0, alternating red and yellow.
            for (int n = 0; n < 6; n++)               // coloured slats = newspapers
                Cube(n % 2 == 0 ? _carRed : _yellow, new Vector3(x - 1.0f + n * 0.4f, 1.5f, z - 1.12f),
                    new Vector3(0.3f, 0.4f, 0.02f));
        }

        // Park railing: stone kerb, iron rails and pickets, stone piers every
        // 6 m. Runs along x at z, or along z at xFixed; an optional gap gets
        // no pickets and no collision.
        static void Railing(Transform root, float z, float x0, float x1, bool colliders,
            float gapX0 = 0f, float gapX1 = 0f, bool alongZ = false, float xFixed = 0f)
        {
            // a is the length along the run, h the height and t the thickness; for a run along z,
            // length and thickness change places.
            Vector3 size(float a, float h, float t)
            {
                if (!alongZ) return new Vector3(a, h, t);
                return new Vector3(t, h, a);
            }
            float len = x1 - x0;
            // In alongZ mode x0 and x1 are z values, xFixed is the x of the run, and the z
            // argument is ignored.
            Vector3 mid = alongZ ? new Vector3(xFixed, 0f, (x0 + x1) * 0.5f)
                : new Vector3((x0 + x1) * 0.5f, 0f, z);
            // Unit vector along the run, used to offset the two collider halves around a gap.
            Vector3 dir = alongZ ? Vector3.forward : Vector3.right;
            // Kerb, top rail and bottom rail run the full length, gap included; only pickets and
            // colliders skip the gap.
            Cube(_stone, mid + Vector3.up * 0.125f, size(len, 0.25f, 0.4f));   // kerb
            Cube(_iron, mid + Vector3.up * 1.27f, size(len, 0.06f, 0.06f));   // top rail
            Cube(_iron, mid + Vector3.up * 0.42f, size(len, 0.05f, 0.05f));   // bottom rail
            // Pickets every 0.2 m from 0.1 m past the start.
            for (float p = x0 + 0.1f; p < x1; p += 0.2f)
            {
                // A picket is skipped only if it lies strictly inside the gap and the gap is
                // non-empty (gapX1 > gapX0). The default 0/0 gap skips nothing.
                if (p > gapX0 && p < gapX1 && gapX1 > gapX0) continue;
                var at = alongZ ? new Vector3(xFixed, 0.8f, p) : new Vector3(p, 0.8f, z);
                Cube(_iron, at, size(0.03f, 1.15f, 0.03f));                   // picket
                Cube(_iron, at + Vector3.up * 0.6f, size(0.06f, 0.1f, 0.06f)); // finial
            }
            // Piers every 6 m; Min only clamps a pier that lands within 1 cm past the end.
            for (float p = x0; p <= x1 + 0.01f; p += 6f)                       // piers
                Cube(_stone, alongZ ? new Vector3(xFixed, 0.7f, Mathf.Min(p, x1))
                    : new Vector3(Mathf.Min(p, x1), 0.7f, z), size(0.5f, 1.4f, 0.5f));
            // Without colliders the railing is purely visual.
            if (!colliders) return;
            // With a gap, two Solids cover start..gapX0 and gapX1..end, each centred on its own
            // half. For the park entrance (-45..45, gap -2..2) each is 43 m long, centred 23.5 m
            // either side of the middle.
            if (gapX1 > gapX0)
            {
                Solid(root, "Park Railing 1.30m",
                    mid + dir * ((x0 + gapX0) * 0.5f - (x0 + x1) * 0.5f) + Vector3.up * 0.65f,
                    size(gapX0 - x0, 1.3f, 0.1f));
                Solid(root, "Park Railing 1.30m",
                    mid + dir * ((gapX1 + x1) * 0.5f - (x0 + x1) * 0.5f) + Vector3.up * 0.65f,
                    size(x1 - gapX1, 1.3f, 0.1f));
                return;
            }
            // Without a gap, one 1.3 m Solid covers the full length.
            Solid(root, "Park Railing 1.30m", mid + Vector3.up * 0.65f, size(len, 1.3f, 0.1f));
        }

        // ---- THE PARK -------------------------------------------------------
        static void BuildPark(Transform root)
        {
            // Ground: lawn south of the pond, north of it and to either side.
            Box(root, "Park Ground S", new Vector3(0, -0.15f, 244.75f),
                new Vector3(ParkHalf * 2f + 30f, 0.3f, 104.5f), _grass, true);
            // The four lawn slabs leave a hole at x -4..18 and z 297..333: S spans 192.5..297, N
            // 333..350, W x -60..-4 and E x 18..60. BuildPond's sunken bed fills exactly that
            // hole.
            Box(root, "Park Ground N", new Vector3(0, -0.15f, 341.5f),
                new Vector3(ParkHalf * 2f + 30f, 0.3f, 17f), _grass, true);
            Box(root, "Park Ground W", new Vector3(-32f, -0.15f, 315f),
                new Vector3(56f, 0.3f, 36f), _grass, true);
            Box(root, "Park Ground E", new Vector3(39f, -0.15f, 315f),
                new Vector3(42f, 0.3f, 36f), _grass, true);

            // Gravel paths: N-S spine, fountain plaza, three E-W cross walks,
            // west and east paths.
            Cube(_path, new Vector3(0, 0.012f, 244.75f),
                new Vector3(4.4f, 0.024f, 104.5f));
            // The plaza sits slightly higher (2.8 cm) than the paths so the overlapping surfaces
            // do not share a plane.
            Cube(_path, new Vector3(0, 0.014f, 203f),
                new Vector3(26f, 0.028f, 20f));                        // plaza
            // The three cross walks are 86 m long, at z 216, 274 and 337.
            Cube(_path, new Vector3(0, 0.012f, 216f),
                new Vector3(86f, 0.024f, 3.4f));
            Cube(_path, new Vector3(0, 0.012f, 274f),
                new Vector3(86f, 0.024f, 3.4f));
            Cube(_path, new Vector3(0, 0.012f, 337f),
                new Vector3(86f, 0.024f, 4f));
            // West and east paths run z 263..337.
            Cube(_path, new Vector3(-24f, 0.012f, 300f),
                new Vector3(3.4f, 0.024f, 74f));                      // west path
            Cube(_path, new Vector3(30f, 0.012f, 300f),
                new Vector3(3.4f, 0.024f, 74f));                      // east path
            // Dark squares every 16 m from 198.5 while below 339: nine squares on the west lawn,
            // centred at x -24.
            for (float rz = 198.5f; rz < 339f; rz += 16f)  // shade squares
                Cube(_grassDark, new Vector3(-24f, 0.006f, rz),
                    new Vector3(36f, 0.012f, 8f));

            // Park railing along the west and east boundaries.
            Railing(root, 0f, ParkZ0, 340f, true, 0f, 0f, true, -ParkHalf);
            // Side railings run along z at x = ±45 from ParkZ0 to 340, with colliders and no gap;
            // the z argument 0 is unused in this mode.
            Railing(root, 0f, ParkZ0, 340f, true, 0f, 0f, true, ParkHalf);

            // ---- scattered trees (no colliders) -----
            float[,] trees = { {-9,199,1.0f},{10,198,1.2f},{-14,212,1.4f},{15,210,1.1f},
                {-8,226,1.0f},{9,228,1.3f},{-15,240,1.2f},{14,244,1.0f},
                {-9,252,1.4f},{10,258,1.1f},{-16,266,1.0f},{16,270,1.3f},
                {-8,280,1.2f},{8,286,1.0f},{12,296,1.3f},
                {-30,205,1.5f},{30,220,1.4f},{-34,250,1.2f},{36,262,1.5f},
                {-32,285,1.3f},{34,300,1.1f},{-30,320,1.4f},{30,330,1.2f},
                {-12,336,1.1f},{12,338,1.3f},{20,236,1.0f},
                {-22,230,1.1f},{24,314,1.2f},{-16,300,1.0f} };
            // Each row is x, z and a size scale passed to Tree.
            for (int i = 0; i < trees.GetLength(0); i++)
                Tree(root, trees[i, 0], trees[i, 1], trees[i, 2]);

            // Lamps along the spine, benches facing it with a bin beside each.
            float[] lx = { 200.5f, 210f, 220.5f, 229f, 244f, 252f, 268f, 278f, 296f };
            // Lamps alternate sides: even indices at x -3.4 and odd at +3.4, just outside the 4.4
            // m spine.
            for (int i = 0; i < lx.Length; i++)
            {
                ParkLamp(i % 2 == 0 ? -3.4f : 3.4f, lx[i]);
            }
            float[] bx = { 199f, 213f, 227f, 243f, 269f, 279f };
            for (int i = 0; i < bx.Length; i++)
            {
                // Benches alternate sides like the lamps. West benches turn 90° and east ones
                // -90°, so both face the spine. Each gets a visual bin 1.6 m north of it.
                float side = i % 2 == 0 ? -1f : 1f;
                ParkBench(new Vector3(side * 3.1f, 0f, bx[i]), side < 0f ? 90f : -90f);
                Cube(_dark, new Vector3(side * 3.1f, 0.45f, bx[i] + 1.6f), new Vector3(0.5f, 0.9f, 0.5f));
            }
            // Two benches beside the plaza face south (180°), and two by the pond face east.
            ParkBench(new Vector3(-9f, 0f, 208f), 180f);
            ParkBench(new Vector3(9f, 0f, 208f), 180f);
            ParkBench(new Vector3(8f, 0f, ParkZ1 - 43f), 90f);     // by the pond
            ParkBench(new Vector3(8f, 0f, ParkZ1 - 27f), 90f);

            // Stone fountain: basin you can perch on, central column and bowl.
            var fb = SwingPrimitives.Create(root, "Fountain Basin", PrimitiveType.Cylinder, _stone);
            // The basin is 6 m across and 0.6 m tall, top at 0.6, east of the spine on the plaza.
            fb.position = new Vector3(9f, 0.3f, 203f);
            fb.localScale = new Vector3(6f, 0.3f, 6f);
            // The basin is the fountain's only collider; water, column and bowl have none.
            RoundCollider(fb);
            var fw = SwingPrimitives.Create(root, "Fountain Water", PrimitiveType.Cylinder, _water);
            // The water disc spans y 0.45..0.55, just below the basin rim.
            fw.position = new Vector3(9f, 0.50f, 203f);
            fw.localScale = new Vector3(5.4f, 0.05f, 5.4f);
            var fc = SwingPrimitives.Create(root, "Fountain Column", PrimitiveType.Cylinder, _stone);
            // The column spans y 0.5..1.9 and the bowl sits on it at 1.95.
            fc.position = new Vector3(9f, 1.2f, 203f);
            fc.localScale = new Vector3(0.8f, 0.7f, 0.8f);
            var fcap = SwingPrimitives.Create(root, "Fountain Bowl", PrimitiveType.Cylinder, _stone);
            fcap.position = new Vector3(9f, 1.95f, 203f);
            fcap.localScale = new Vector3(2.4f, KerbH, 2.4f);

            // Climbing frame on the west lawn.
            Solid(root, "Climbing Frame", new Vector3(-22f, 0.8f, 262f),
                new Vector3(4f, 1.6f, 3f));
            // The top plank lies on top of the collision block at 1.6 m.
            Cube(_trim, new Vector3(-22f, 1.6f, 262f), new Vector3(4f, 0.1f, 3f)); // top plank
            // Four visual corner posts, 2.6 m tall, at x ±1.9 and z ±1.4 around the frame.
            for (int sx = -1; sx <= 1; sx += 2)          // corner posts to 2.6 m
                for (int sz = -1; sz <= 1; sz += 2)
                    Cube(_carBlue, new Vector3(-22f + sx * 1.9f, 1.3f, 262f + sz * 1.4f),
                        new Vector3(0.12f, 2.6f, 0.12f));
            // The canopy sits on the post tops.
            Cube(_carRed, new Vector3(-22f, 2.9f, 262f), new Vector3(4.4f, 0.4f, 3.4f));    // canopy
            // The slide sits 3.5 m east of the frame's centre; neither it nor the 12 by 9 m mat
            // below collides.
            Cube(_yellow, new Vector3(-22f + 3.5f, 0.9f, 262f), new Vector3(3.2f, 0.1f, 0.8f)); // slide
            // The mat sits 6 mm above the lawn top.
            Cube(_dark, new Vector3(-22f, 0.006f, 262f), new Vector3(12f, 0.012f, 9f));     // safe mat
        }

        /// <summary>
        /// Builds one tree scaled by s; trunk and crowns are separate primitive objects.
        /// </summary>
        static void Tree(Transform root, float x, float z, float s)
        {
            // Trunk height 3.2 m times s; the cylinder's y scale is half of it, the same
            // unit-cylinder convention as Pipe.
            float trunk = 3.2f * s;
            // A straight trunk with offset crowns.
            var tr = SwingPrimitives.Create(root, "Tree Trunk", PrimitiveType.Cylinder, _bark);
            tr.position = new Vector3(x, trunk * 0.5f, z);
            tr.localScale = new Vector3(0.5f * s, trunk * 0.5f, 0.5f * s);
            // Four crowns offset from the trunk top, all scaled by s; the first is centred over
            // the trunk.
            Vector3[] offs = {
                new Vector3(0f, trunk + 1.5f * s, 0f),        // core
                new Vector3(0.9f * s, trunk + 0.9f * s, 0.7f * s),
                new Vector3(-0.9f * s, trunk + 2.1f * s, -0.5f * s),
                new Vector3(0.3f * s, trunk + 2.8f * s, 0.8f * s),
            };
            // Crown radii and shades, one per offset.
            float[] rad = { 2.4f, 1.7f, 1.6f, 1.3f };
            Material[] mats = { _leafA, _leafB, _leafC, _leafB };
            // Shade offset from the position. Tree (-9, 199): |-63 + 597| = 534, 534 % 4 = 2, so
            // the crowns get leafC, leafB, leafA and leafB.
            int seed = Mathf.Abs(Mathf.RoundToInt(x * 7f + z * 3f));
            for (int i = 0; i < offs.Length; i++)
            {
                // flattened sphere crowns, leaf shade picked from the position
                var t = SwingPrimitives.Create(root, "Tree Crown",
                    PrimitiveType.Sphere, mats[(i + seed) % mats.Length]);
                t.position = new Vector3(x, 0f, z) + offs[i];
                float r = rad[i] * s;
                // Scale 2r wide and 1.7r tall flattens each sphere crown.
                t.localScale = new Vector3(r * 2.0f, r * 1.7f, r * 2.0f);
            }
        }

        /// <summary>
        /// Visual lamp: pole to 3.8 m, base, globe at 4.05 and cap at 4.35; no collider.
        /// </summary>
        static void ParkLamp(float x, float z)
        {
            Cube(_iron, new Vector3(x, 1.9f, z), new Vector3(0.14f, 3.8f, 0.14f)); // pole
            Cube(_iron, new Vector3(x, 0.15f, z), new Vector3(0.36f, 0.3f, 0.36f)); // base
            Cube(_cream, new Vector3(x, 4.05f, z), new Vector3(0.42f, 0.5f, 0.42f)); // globe
            Cube(_iron, new Vector3(x, 4.35f, z), new Vector3(0.5f, 0.1f, 0.5f)); // cap
        }

        static void ParkBench(Vector3 at, float yaw)
        {
            // The yaw turns each part about its own centre, and the part offsets are turned by the
            // same yaw about the bench origin, so the legs and back stay on the seat.
            Quaternion q = Quaternion.Euler(0f, yaw, 0f);
            // All bench parts are batched visuals with no collider. For yaw 90 the back offset (0,
            // 0.78, -0.24) turns to (-0.24, 0.78, 0): on the west bench at x -3.1 the back sits
            // away from the spine, and the seat faces it.
            Cube(_wood, at + q * new Vector3(0, 0.45f, 0), new Vector3(1.8f, 0.06f, 0.5f), yaw);   // seat
            Cube(_wood, at + q * new Vector3(0, 0.78f, -0.24f), new Vector3(1.8f, 0.45f, 0.05f), yaw); // back
            for (int s = -1; s <= 1; s += 2)
                Cube(_iron, at + q * new Vector3(s * 0.8f, 0.22f, 0f), new Vector3(0.06f, 0.44f, 0.5f), yaw);
        }

        /// <summary>
        /// Course pieces in the park, south to north: flower bed, hedge, picnic table, terrace,
        /// boundary wall, bandstand and pergola.
        /// </summary>
        static void BuildParkObstacles(Transform root)
        {
            // ---- flower bed: a ring of 0.5 m stone rim blocks to vault
            for (int i = 0; i < 14; i++)
            {
                // Fourteen blocks 2π/14 (about 25.7°) apart, radius 3.2 around (0, 205).
                float a = i * Mathf.PI * 2f / 14f;
                var p = new Vector3(Mathf.Sin(a) * 3.2f, 0.25f, 205f + Mathf.Cos(a) * 3.2f);
                // Each block turns by its own angle, so its 1.5 m side lies tangent to the ring.
                // At a = 0 the block sits at z 208.2 with its long side along x.
                Box(root, "Flower Bed Rim 0.50m", p, new Vector3(1.5f, 0.5f, 0.4f), _stone, true)
                    .transform.rotation = Quaternion.Euler(0, a * Mathf.Rad2Deg, 0);
            }
            // Dark soil with a round collider.
            var soil = SwingPrimitives.Create(root, "Flower Bed Soil", PrimitiveType.Cylinder, _dark);
            // The soil disc is 6.1 m across and 0.3 m tall, filling the inside of the rim ring.
            soil.position = new Vector3(0, 0.15f, 205f);
            soil.localScale = new Vector3(6.1f, 0.15f, 6.1f);
            // A convex cylinder collider, so the soil collides as a round disc rather than a box.
            RoundCollider(soil);
            // Coloured flower posies scattered on the bed.
            for (int i = 0; i < 24; i++)
            {
                // Angles 0.9 rad apart, radius 0.6 + (i%5)*0.45 (0.6..2.4 m). For i = 7: a = 6.3,
                // rr = 1.5. Colours cycle red, yellow and hedge green.
                float a = i * 0.9f;
                float rr = 0.6f + (i % 5) * 0.45f;
                var p = new Vector3(Mathf.Sin(a) * rr, 0.42f, 205f + Mathf.Cos(a) * rr);
                Cube(i % 3 == 0 ? _flowerA : i % 3 == 1 ? _flowerB : _hedge, p, new Vector3(0.35f, 0.3f, 0.35f));
            }

            // ---- hedge: 0.9 m high ----
            Box(root, "Hedge 0.90m", new Vector3(0, 0.45f, 216f), new Vector3(9f, 0.9f, 0.6f), _hedge, true);
            // Only the middle 9 m of the hedge (x -4.5..4.5) has a collider; the 7 m side pieces
            // at ±8 (4.5..11.5) and the short side hedges are visual only.
            Cube(_hedge, new Vector3(-8f, 0.45f, 216f), new Vector3(7f, 0.9f, 0.6f));
            Cube(_hedge, new Vector3(8f, 0.45f, 216f), new Vector3(7f, 0.9f, 0.6f));
            // short side hedges
            Cube(_hedge, new Vector3(-11.8f, 0.45f, 213.5f), new Vector3(0.6f, 0.9f, 5.6f));
            Cube(_hedge, new Vector3(11.8f, 0.45f, 213.5f), new Vector3(0.6f, 0.9f, 5.6f));

            // ---- picnic table to vault ----
            // Hidden collision box; the visible table is batched geometry.
            var tbl = Box(root, "Picnic Table 0.75m", new Vector3(0, 0.375f, 224f),
                new Vector3(1.9f, 0.75f, 2.0f), _wood, true);
            // The renderer is hidden but the collider stays; the visible table is made of the
            // batched cubes that follow.
            tbl.GetComponent<MeshRenderer>().enabled = false;
            // The top, seats and trestles match the 0.75 m collision box's height and 1.9 m width.
            Cube(_wood, new Vector3(0, 0.74f, 224f), new Vector3(1.9f, 0.06f, 0.8f));   // slatted top
            Cube(_wood, new Vector3(0, 0.44f, 223.2f), new Vector3(1.9f, 0.05f, 0.3f)); // seats
            Cube(_wood, new Vector3(0, 0.44f, 224.8f), new Vector3(1.9f, 0.05f, 0.3f));
            for (int s = -1; s <= 1; s += 2)
            {
                Cube(_wood, new Vector3(s * 0.7f, 0.37f, 224f), new Vector3(0.08f, 0.74f, 1.6f)); // trestles
                Cube(_wood, new Vector3(s * 0.7f, 0.42f, 224f), new Vector3(0.08f, 0.06f, 2f));  // cross bar
            }
            // Visual bench 4 m west of the table.
            ParkBench(new Vector3(-4f, 0f, 224f), 0f);     // bench beside it

            // ---- elevated grass terrace: 1.6 m slab to vault or climb onto ----
            Box(root, "Terrace Wall 1.60m", new Vector3(0, 0.8f, 236f),
                new Vector3(14f, 1.6f, 8f), _grass, true);
            // Stone retaining walls (visual; the slab box is the collider).
            Cube(_stone, new Vector3(0, 0.8f, 231.98f), new Vector3(14.2f, 1.6f, 0.06f));   // front
            // The grass slab spans z 232..240 and x -7..7; the four stone faces sit 2 cm outside
            // it, and the cap lies along the south edge. The 0.4 m steps east of it are collidable
            // and climb to 1.6 m from z 233 north.
            Cube(_stone, new Vector3(0, 0.8f, 240.02f), new Vector3(14.2f, 1.6f, 0.06f));   // back
            Cube(_stone, new Vector3(-7.02f, 0.8f, 236f), new Vector3(0.06f, 1.6f, 8f));    // left
            Cube(_stone, new Vector3(7.02f, 0.8f, 236f), new Vector3(0.06f, 1.6f, 8f));     // right
            Cube(_stone, new Vector3(0, 1.62f, 232f), new Vector3(14.3f, 0.06f, 0.4f));     // cap
            // 4-step stone stair beside the east end.
            for (int st = 0; st < 4; st++)
                Box(root, "Terrace Step", new Vector3(8.2f, 0.2f + st * 0.4f, 233f + st * 0.5f),
                    new Vector3(2.2f, 0.4f, 0.5f), _stone, true);
            // Flower planters on top.
            Cube(_flowerA, new Vector3(-4f, 1.75f, 238.5f), new Vector3(3f, 0.3f, 0.8f));
            // Planters sit on the 1.6 m top near the north edge; they have no collider.
            Cube(_flowerB, new Vector3(4f, 1.75f, 238.5f), new Vector3(3f, 0.3f, 0.8f));

            // ---- boundary wall: 1.3 m wall you vault, hedge clumps along it -
            Box(root, "Boundary Wall 1.30m", new Vector3(0, 0.65f, 248f),
                new Vector3(12f, 1.3f, 0.45f), _stone, true);
            // The coping tops the 1.3 m wall at about 1.37 m.
            Cube(_stone, new Vector3(0, 1.33f, 248f), new Vector3(12.2f, 0.08f, 0.6f)); // coping
            // Nine clumps 1.25 m apart across x -5..5, on the south face. Height alternates
            // 0.7/1.1 m and the centre rises 0.25 m in a three-step cycle.
            for (int i = 0; i < 9; i++)   // hedge clumps on its south face
                Cube(_hedge, new Vector3(-5f + i * 1.25f, 0.5f + ((i) % 3) * 0.25f, 247.73f),
                    new Vector3(0.9f, 0.7f + (i % 2) * 0.4f, 0.1f));

            // ---- bandstand: 2.2 m stage, 8 posts and a round roof ----
            Box(root, "Bandstand Stage 2.20m", new Vector3(0, 1.1f, 260f),
                new Vector3(8f, 2.2f, 8f), _cream, true);
            // The deck lies on the 2.2 m stage top; the base band spans y 0.75..1.25 around its
            // sides.
            Cube(_trim, new Vector3(0, 2.25f, 260f), new Vector3(8.2f, 0.1f, 8.2f));   // deck
            Cube(_trim, new Vector3(0, 1.0f, 260f), new Vector3(8.3f, 0.5f, 8.3f));    // base band
            // 8 posts in a circle on the stage.
            for (int i = 0; i < 8; i++)
            {
                // Angles (i + 0.5)·45° (22.5°, 67.5°, …) on radius 3.5 keep posts off the stage's
                // axes. Each post spans y 2.2..5.4, standing on the stage, as an invisible Solid
                // plus a matching visual cube.
                float a = (i + 0.5f) * Mathf.PI / 4f;
                var p = new Vector3(Mathf.Sin(a) * 3.5f, 0f, 260f + Mathf.Cos(a) * 3.5f);
                Solid(root, "Bandstand Post", p + Vector3.up * 3.8f, new Vector3(0.22f, 3.2f, 0.22f));
                Cube(_cream, p + Vector3.up * 3.8f, new Vector3(0.22f, 3.2f, 0.22f));
                Cube(_trim, p + Vector3.up * 5.3f, new Vector3(0.4f, KerbH, 0.4f));   // capital
            }
            // roof ring beam, decorative rail at the front.
            Cube(_trim, new Vector3(0, 5.5f, 260f), new Vector3(9.2f, 0.25f, 9.2f));
            // A visual rail along the stage's north edge (z 264), 0.7 m above the deck.
            Cube(_iron, new Vector3(0, 2.9f, 264f - 0.02f), new Vector3(8f, 0.06f, 0.06f)); // front rail 2.9 m
            var roof = SwingPrimitives.Create(root, "Bandstand Roof", PrimitiveType.Cylinder, _dumpGreen);
            // The roof spans y 5.6..6.8, above the ring beam at 5.5, and the cupola sits on top at
            // 7.1; neither collides.
            roof.position = new Vector3(0, 6.2f, 260f);
            roof.localScale = new Vector3(9.6f, 0.6f, 9.6f);
            var cu = SwingPrimitives.Create(root, "Bandstand Cupola", PrimitiveType.Sphere, _cream);
            cu.position = new Vector3(0, 7.1f, 260f);
            cu.localScale = new Vector3(1.6f, 1.2f, 1.6f);

            // ---- pergola: 3.35 m posts with hang bars at 3.1 m
            foreach (float pz in new[] { 284f, 289f, 294f })
            {
                // Posts at x ±2.6, 3.35 m tall, collidable, each on a stone footing.
                for (int side = -1; side <= 1; side += 2)       // trellis posts
                {
                    float x = side * 2.6f;
                    Pipe(root, "Pergola Post", new Vector3(x, 0f, pz),
                        new Vector3(x, 3.35f, pz), 0.07f, _iron, true);
                    Cube(_stone, new Vector3(x, 0.15f, pz), new Vector3(0.5f, 0.3f, 0.5f));
                }
                // The 3.1 m beam reaches 0.1 m past each post. Like the scaffold transoms, it gets
                // a SwingHangBar whose endpoints and radius repeat the Pipe arguments.
                var pb = Pipe(root, "Pergola Beam 3.10m", new Vector3(-2.7f, 3.1f, pz),
                    new Vector3(2.7f, 3.1f, pz), 0.045f, _iron, true).AddComponent<SwingHangBar>();
                pb.a = new Vector3(-2.7f, 3.1f, pz); pb.b = new Vector3(2.7f, 3.1f, pz);
                pb.radius = 0.045f;                                   // 3.1 m hang bars
                // Vine clumps near the beam tops are visual only; long slats over all three beams
                // follow at 3.36 m.
                Cube(_hedge, new Vector3(-2.6f, 3f, pz + 0.3f), new Vector3(0.7f, 0.5f, 0.9f)); // climbing vine
                Cube(_hedge, new Vector3(2.4f, 3.25f, pz - 0.2f), new Vector3(0.9f, 0.45f, 0.7f));
            }
            // long slats over the pergola
            for (float s = -2.4f; s <= 2.4f; s += 1.2f)
                Cube(_iron, new Vector3(s, 3.36f, 289f), new Vector3(0.06f, 0.06f, 11f));
        }


        // ---- POND, boathouse and boardwalk ---------------------------------
        static void BuildPond(Transform root)
        {
            // Sunken pond bed with the water sheet on top.
            Box(root, "Pond Bed", new Vector3(7f, -0.75f, 315f), new Vector3(22f, 0.5f, 36f), _dark, true);
            // The bed fills the hole in the lawn (x -4..18, z 297..333) with its top at -0.5; the
            // water sheet sits at -0.35.
            Cube(_water, new Vector3(7f, -0.35f, 315f), new Vector3(21.8f, 0.02f, 35.8f));
            // Low stone edging where the lawn meets the water.
            Cube(_stone, new Vector3(7f, -0.02f, 297.2f), new Vector3(22.6f, 0.28f, 0.6f));   // S edge
            // Edging on the south, north and east sides; the west side is the boathouse wall.
            Cube(_stone, new Vector3(7f, -0.02f, 332.8f), new Vector3(22.6f, 0.28f, 0.6f));   // N edge
            // The east edge runs along x 18.2, just outside the bed's east face at 18.
            Cube(_stone, new Vector3(18.2f, -0.02f, 315f), new Vector3(0.6f, 0.28f, 36.4f));  // E edge

            // Boathouse on the west shore, 7.5 m tall; the boardwalk runs along
            // its east wall.
            SwingCityBoxes.AddFromBounds(Box(root, "Boathouse", new Vector3(-8.5f, 3.75f, 313.5f),
                new Vector3(9f, 7.5f, 35f), _brickC, true).GetComponent<Renderer>().bounds);
            // Roof deck, tin roof and ridge are stacked visual boxes above the 7.5 m walls.
            Cube(_roofFelt, new Vector3(-8.5f, 7.55f, 313.5f), new Vector3(9.4f, 0.1f, 35.4f));   // roof deck
            Cube(_dumpGreen, new Vector3(-8.5f, 8.6f, 313.5f), new Vector3(6f, 2.1f, 35.4f));     // green tin roof
            Cube(_dumpGreen, new Vector3(-8.5f, 9.8f, 313.5f), new Vector3(2.5f, 0.4f, 35.6f));
            // Windows every 5 m from z 299 while below 330 (299..329), 3 cm outside the east wall
            // at x -4.
            for (float wz = 299f; wz < 330f; wz += 5f) // east windows
            {
                Cube(_glass, new Vector3(-3.97f, 4.6f, wz), new Vector3(0.06f, 1.4f, 1.6f));
                Cube(_white, new Vector3(-3.96f, 3.8f, wz), new Vector3(0.08f, 0.1f, 1.8f));       // sill
            }
            // The doors sit on the north face at 331.
            Cube(_wood, new Vector3(-8.5f, 1.5f, 331.03f), new Vector3(3f, 3f, 0.06f)); // sealed boat doors
            // Turned -90° on the east wall, facing the boardwalk.
            Sign(root, "BOARDWALK CLOSED\nFOR REPAIRS", new Vector3(-3.93f, 3f, 302f), 0.5f, -90);

            // ---- BOARDWALK: three 1.7 m deck spans on piles along the
            // boathouse's east wall, with a guard rail on the water side.
            float[,] dk = { {298f, 304f}, {311f, 317f}, {324f, 333.5f} };
            // Deck spans 298..304, 311..317 and 324..333.5 leave two 7 m gaps over the water. Each
            // deck runs x -4..-0.5, against the boathouse wall, with its top at 1.7 m.
            Material wood = _wood;
            for (int s = 0; s < 3; s++)
            {
                float z = dk[s, 0];
                float z2 = dk[s, 1];
                float dy = 1.7f;                                             // deck top
                // The collidable deck board spans y 1.4..1.7.
                Box(root, "Boardwalk Deck 1.70m", new Vector3(-2.25f, dy - 0.15f, (z + z2) * 0.5f),
                    new Vector3(3.5f, 0.3f, z2 - z), wood, true);           // deck board
                // Visual planks every 0.5 m along the span.
                for (float pd = z + 0.25f; pd < z2; pd += 0.5f)              // pale deck planks
                    Cube(_woodPale, new Vector3(-2.25f, dy + 0.005f, pd),
                        new Vector3(3.4f, 0.01f, 0.42f));
                // piles at both ends
                foreach (float pz in new[] { z + 0.4f, z2 - 0.4f })
                    foreach (float px in new[] { -3.9f, -0.6f })
                    {
                        var p = SwingPrimitives.Create(root, "Pile", PrimitiveType.Cylinder, _bark);
                        // Pile length is dy + 0.45 = 2.15 m, centred at (dy - 1.05)/2 = 0.325.
                        // Each spans y -0.75..1.4, from below the pond bed top up to the deck's
                        // underside.
                        p.position = new Vector3(px, (dy - 1.05f) * 0.5f, pz);
                        p.localScale = new Vector3(0.3f, (dy + 0.45f) * 0.5f, 0.3f);
                    }
                // GUARD RAIL on the water side only (the boathouse side stays the wall)
                Solid(root, "Boardwalk Rail", new Vector3(-0.55f, dy + 0.55f, (z + z2) * 0.5f),
                    new Vector3(0.08f, 1.1f, z2 - z));                       // invisible rail volume
                // Top bar and handrail run along the invisible rail Solid at x -0.55, 1.1 m tall
                // on the water side.
                Cube(_wood, new Vector3(-0.55f, dy + 1.05f, (z + z2) * 0.5f),
                    new Vector3(0.1f, 0.1f, z2 - z));                        // top bar
                Cube(_wood, new Vector3(-0.55f, dy + 0.5f, (z + z2) * 0.5f),
                    new Vector3(0.06f, 0.06f, z2 - z));                      // handrail
                // Balusters every 1.5 m from 0.3 m past the span start.
                for (float rz = z + 0.3f; rz < z2; rz += 1.5f)               // balusters
                    Cube(_wood, new Vector3(-0.55f, dy + 0.55f, rz),
                        new Vector3(0.08f, 1.1f, 0.08f));
            }
            // Broken pile stumps in the gaps between the spans.
            foreach (float sz in new[] { 306f, 309f, 319f, 322f })
            {
                var stump = SwingPrimitives.Create(root, "Pile Stump", PrimitiveType.Cylinder, _bark);
                // Stumps span y -0.5..0.2, from the bed top to just above the water; they have no
                // collider.
                stump.position = new Vector3(-0.6f, -0.15f, sz);
                stump.localScale = new Vector3(0.3f, 0.35f, 0.3f);
            }
            // A rowing boat on the water.
            Cube(_wood, new Vector3(3.5f, -0.15f, 309f), new Vector3(1.6f, 0.5f, 4.2f), 12f);
            // The boat hull and seat board share a 12° yaw; both are visual.
            Cube(_woodPale, new Vector3(3.5f, 0.07f, 309f), new Vector3(1.2f, 0.05f, 3.6f), 12f);

            // North gate: stone pillars with open iron gate leaves.
            for (int side = -1; side <= 1; side += 2)
            {
                // Pillars at x ±2.9, 2.6 m tall and collidable, with a cap and finial on top.
                Box(root, "North Gate Pillar", new Vector3(side * 2.9f, 1.3f, 340f),
                    new Vector3(0.8f, 2.6f, 0.8f), _stone, true);
                Cube(_stone, new Vector3(side * 2.9f, 2.66f, 340f), new Vector3(0.95f, KerbH, 0.95f));
                Cube(_cream, new Vector3(side * 2.9f, 3f, 340f), new Vector3(0.4f, 0.55f, 0.4f));
                // Each gate leaf runs along z at x ±2.5, standing open north of the pillars;
                // leaves and pickets are visual only.
                Cube(_iron, new Vector3(side * 2.5f, 0.75f, 341.2f), new Vector3(0.05f, 1.5f, 2.2f));
                for (float gz = 340.3f; gz < 342.3f; gz += 0.2f)
                    Cube(_iron, new Vector3(side * 2.5f, 0.75f, gz), new Vector3(0.03f, 1.5f, 0.03f));
            }
            // Two collidable runs from each park edge to x ±3.3, leaving the gate opening between
            // them.
            Railing(root, 340f, -ParkHalf, -3.3f, true);
            Railing(root, 340f, 3.3f, ParkHalf, true);
            // A 4 m sidewalk north of the gate, spanning z 341..345.
            Box(root, "North Sidewalk", new Vector3(0f, 0.06f, 343f), new Vector3(120f, KerbH, 4f), _kerb, true);
        }

        // ---- helpers ---------------------------------------------------------
        static GameObject Box(Transform parent, string name, Vector3 position, Vector3 scale,
            Material material, bool collider)
        {
            // Creates a unit-cube object whose world size is its scale, so Box takes full sizes,
            // not half sizes. It is returned so callers can read its Renderer bounds, rotate it or
            // hide its renderer.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.localScale = scale;
            // Shared mesh and shared material, so no per-object copies are made.
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            // Only when asked; a collider added here takes its size from the scaled unit cube.
            if (collider) go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Adds a convex MeshCollider built from the cylinder mesh, so a scaled cylinder collides
        /// as a round shape and not as its bounding box.
        /// </summary>
        static void RoundCollider(Transform t)
        {
            var mc = t.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = SwingPrimitives.Cylinder;
            mc.convex = true;
        }

        // Invisible box collider only.
        static GameObject Solid(Transform parent, string name, Vector3 position, Vector3 size,
            float yaw = 0f)
        {
            // No mesh and no scale: the collider size carries the dimensions directly, unlike Box,
            // where the scale does.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // Cylinder from a to b.
        static GameObject Pipe(Transform parent, string name, Vector3 a, Vector3 b, float radius,
            Material material, bool collider)
        {
            // Cylinder centred between a and b, turned so its local up points from a to b. Scale y
            // is half the length because the unit cylinder is 2 units tall. For a scaffold transom
            // from x -3.55 to 3.55 the length is 7.1, scale y 3.55, and up is turned onto +x.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            Vector3 d = b - a;
            go.transform.position = (a + b) * 0.5f;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            go.transform.localScale = new Vector3(radius * 2f, d.magnitude * 0.5f, radius * 2f);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            if (collider)
            {
                // The capsule is in local units: radius 0.5 and height 2 along Y fill the unit
                // cylinder. The transform scale turns this into the pipe's world radius and full
                // length.
                var cc = go.AddComponent<CapsuleCollider>();
                cc.direction = 1;      // Y axis
                cc.radius = 0.5f;
                cc.height = 2f;
            }
            return go;
        }

        /// <summary>
        /// A TextMesh label with a batched white backing board. The board only appears once Flush
        /// runs, so signs must be created before Flush.
        /// </summary>
        static void Sign(Transform root, string text, Vector3 at, float size, float yaw = 0f)
        {
            var go = new GameObject("Sign " + text.Replace("\n", " "));
            go.transform.SetParent(root, false);
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The board is sized from characters per line and line count, newline included. "ROAD
            // WORK\nAHEAD" at size 0.5 has 15 characters on 2 lines: width 0.42·0.5·15/2 + 0.5 ≈
            // 2.08, height 0.55·0.5·2 + 0.2 = 0.75. Width is capped at 6 m.
            int lines = text.Split('\n').Length;
            // The board is pushed 3 cm along the sign's own forward, using the same yaw.
            Cube(_white, at + go.transform.rotation * Vector3.forward * 0.03f,
                new Vector3(Mathf.Min(6f, 0.42f * size * text.Length / lines + 0.5f),
                    0.55f * size * lines + 0.2f, 0.04f), yaw);          // backing board
            // A MeshRenderer comes with the TextMesh and is read below to assign the font
            // material.
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.fontSize = 64;
            // Character size scales with size; font size stays fixed at 64.
            tm.characterSize = 0.045f * size;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = new Color(0.1f, 0.1f, 0.12f);
            // Any exception from loading the built-in font is swallowed, leaving the TextMesh with
            // its default font and material.
            try
            {
                var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (font)
                {
                    tm.font = font;
                    // Text renders with the font's own material, which carries the glyph texture.
                    go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                }
            }
            catch (System.Exception)
            {
            }
        }

        // Appends a (yawed) box to the per-material batch; Flush builds the meshes.
        static void Cube(Material m, Vector3 c, Vector3 s, float yaw = 0f)
        {
            // Each material gets its own batch, created on first use.
            if (!_batches.TryGetValue(m, out var batch))
                _batches[m] = batch = new Batch();
            // The yaw turns the box about its own centre.
            Quaternion rot = yaw != 0f ? Quaternion.Euler(0f, yaw, 0f) : Quaternion.identity;
            Vector3 half = s * 0.5f;
            // Four corners per face on a ±1 cube; scaled by half the size they become the box's
            // corners.
            Vector3[][] faces =
            {
                new[] { new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1) },     // +Z
                new[] { new Vector3(1, -1, -1), new Vector3(-1, -1, -1), new Vector3(-1, 1, -1), new Vector3(1, 1, -1) }, // -Z
                new[] { new Vector3(1, -1, 1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(1, 1, 1) },     // +X
                new[] { new Vector3(-1, -1, -1), new Vector3(-1, -1, 1), new Vector3(-1, 1, 1), new Vector3(-1, 1, -1) }, // -X
                new[] { new Vector3(-1, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1) },     // +Y
                new[] { new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, -1, 1), new Vector3(-1, -1, 1) }, // -Y
            };
            // Each box adds 24 vertices and 36 indices. Faces share no vertices, so
            // RecalculateNormals in Flush gives every face a flat normal and hard edges.
            for (int f = 0; f < 6; f++)
            {
                // Index of this face's first vertex in the batch, so the triangle indices point
                // into this face.
                int b = batch.v.Count;
                for (int k = 0; k < 4; k++)
                    batch.v.Add(c + rot * Vector3.Scale(faces[f][k], half));
                // Two triangles per quad: corners 0-1-2 and 0-2-3.
                batch.t.Add(b); batch.t.Add(b + 1); batch.t.Add(b + 2);
                batch.t.Add(b); batch.t.Add(b + 2); batch.t.Add(b + 3);
            }
        }

        /// <summary>
        /// Turns each material's accumulated boxes into one mesh and object under root, then
        /// empties the table.
        /// </summary>
        static void Flush(Transform root)
        {
            foreach (var kv in _batches)
            {
                // A material with no boxes gets no object.
                if (kv.Value.v.Count == 0) continue;
                // Uses 32-bit indices because a material's batch can pass the 65,535-vertex limit
                // of 16-bit indices, which takes only about 2,731 boxes at 24 vertices each.
                var mesh = new Mesh
                {
                    name = "Batch " + kv.Key.name,
                    indexFormat = IndexFormat.UInt32
                };
                mesh.SetVertices(kv.Value.v);
                mesh.SetTriangles(kv.Value.t, 0);
                // Bounds are recalculated after the vertices are set, so culling fits the whole
                // merged batch.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Named after the material so each merged mesh can be identified in the hierarchy.
                var go = new GameObject("Batch " + kv.Key.name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root, false);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                go.GetComponent<MeshRenderer>().sharedMaterial = kv.Key;
            }
            // Emptied so a later Activate or Cube call starts fresh batches and boxes are never
            // built twice.
            _batches.Clear();
        }

        static void BuildPalette()
        {
            // Unity's bool check: once _steel exists the palette is reused as is, so the city road
            // and sidewalk materials are only taken up on the first build.
            if (_steel) return;
            // Road and kerb reuse the city's materials when it supplied them, and otherwise get
            // generated ones.
            _asphalt = _cityRoad ? _cityRoad : Mat("Test Asphalt", new Color(0.17f, 0.17f, 0.18f), 0f, 0.3f);
            _alleyFloor = Mat("Test Alley Floor", new Color(0.19f, 0.185f, 0.175f), 0f, 0.35f);
            _kerb = _cityWalk ? _cityWalk : Mat("Test Kerb", new Color(0.62f, 0.61f, 0.58f), 0f, 0.25f);
            _concrete = Mat("Test Concrete", new Color(0.7f, 0.69f, 0.66f), 0f, 0.25f);
            _brickA = Mat("Test Brick A", new Color(0.52f, 0.25f, 0.19f), 0f, 0.2f);
            _brickB = Mat("Test Brick B", new Color(0.4f, 0.21f, 0.17f), 0f, 0.2f);
            _brickC = Mat("Test Brick C", new Color(0.6f, 0.37f, 0.27f), 0f, 0.2f);
            _block = Mat("Test Block", new Color(0.56f, 0.55f, 0.52f), 0f, 0.2f);
            _glass = Mat("Test Glass", new Color(0.1f, 0.12f, 0.15f), 0.3f, 0.85f);
            _iron = Mat("Test Iron", new Color(0.09f, 0.09f, 0.1f), 0.6f, 0.4f);
            _steel = Mat("Test Steel", new Color(0.36f, 0.37f, 0.4f), 0.7f, 0.55f);
            _rust = Mat("Test Rust", new Color(0.45f, 0.22f, 0.12f), 0.2f, 0.25f);
            _white = Mat("Test White Paint", new Color(0.9f, 0.9f, 0.88f), 0f, 0.3f);
            _yellow = Mat("Test Yellow Paint", new Color(0.85f, 0.68f, 0.12f), 0f, 0.3f);
            _orange = Mat("Test Safety Orange", new Color(0.95f, 0.45f, 0.1f), 0.1f, 0.4f);
            _wood = Mat("Test Wood", new Color(0.46f, 0.3f, 0.17f), 0f, 0.4f);
            _woodPale = Mat("Test Pale Wood", new Color(0.66f, 0.52f, 0.32f), 0f, 0.35f);
            _dumpGreen = Mat("Test Dumpster Green", new Color(0.14f, 0.36f, 0.22f), 0.1f, 0.35f);
            _dumpBlue = Mat("Test Dumpster Blue", new Color(0.12f, 0.24f, 0.44f), 0.1f, 0.35f);
            _vanWhite = Mat("Test Van White", new Color(0.86f, 0.87f, 0.87f), 0.3f, 0.6f);
            _grass = Mat("Test Grass", new Color(0.26f, 0.43f, 0.17f), 0f, 0.1f);
            _grassDark = Mat("Test Grass Dark", new Color(0.21f, 0.37f, 0.15f), 0f, 0.1f);
            _leafA = Mat("Test Leaf A", new Color(0.21f, 0.46f, 0.16f), 0f, 0.15f);
            _leafB = Mat("Test Leaf B", new Color(0.32f, 0.52f, 0.17f), 0f, 0.15f);
            _leafC = Mat("Test Leaf C", new Color(0.16f, 0.37f, 0.15f), 0f, 0.15f);
            _bark = Mat("Test Bark", new Color(0.33f, 0.25f, 0.17f), 0f, 0.2f);
            _path = Mat("Test Path", new Color(0.66f, 0.6f, 0.48f), 0f, 0.2f);
            _stone = Mat("Test Stone", new Color(0.56f, 0.53f, 0.48f), 0f, 0.25f);
            _water = Mat("Test Water", new Color(0.14f, 0.27f, 0.31f), 0.2f, 0.92f);
            _hedge = Mat("Test Hedge", new Color(0.17f, 0.34f, 0.12f), 0f, 0.15f);
            _flowerA = Mat("Test Flowers Red", new Color(0.85f, 0.25f, 0.35f), 0f, 0.3f);
            _flowerB = Mat("Test Flowers Yellow", new Color(0.95f, 0.78f, 0.22f), 0f, 0.3f);
            _contRust = Mat("Test Container Rust", new Color(0.55f, 0.28f, 0.15f), 0.2f, 0.3f);
            _contBlue = Mat("Test Container Blue", new Color(0.12f, 0.3f, 0.5f), 0.2f, 0.3f);
            _carRed = Mat("Test Car Red", new Color(0.55f, 0.1f, 0.1f), 0.4f, 0.7f);
            _carSilver = Mat("Test Car Silver", new Color(0.7f, 0.71f, 0.73f), 0.6f, 0.7f);
            _carBlack = Mat("Test Car Black", new Color(0.08f, 0.08f, 0.09f), 0.5f, 0.7f);
            _carBlue = Mat("Test Car Blue", new Color(0.14f, 0.22f, 0.45f), 0.4f, 0.7f);
            _tyre = Mat("Test Tyre", new Color(0.06f, 0.06f, 0.06f), 0f, 0.3f);
            _dark = Mat("Test Dark", new Color(0.11f, 0.11f, 0.12f), 0.1f, 0.3f);
            _cream = Mat("Test Cream", new Color(0.93f, 0.9f, 0.8f), 0f, 0.35f);
            _trim = Mat("Test Trim Green", new Color(0.18f, 0.4f, 0.3f), 0.1f, 0.4f);
            _roofFelt = Mat("Test Roof Felt", new Color(0.25f, 0.24f, 0.23f), 0f, 0.2f);
        }

        static Material Mat(string name, Color c, float metallic, float smooth)
        {
            // Every generated material uses the Standard shader with the given colour.
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            // Metallic and smoothness are set only if the shader has those properties; otherwise
            // they keep the shader defaults.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            return m;
        }

        // Resets the shared collision world so only this level's boxes count.
        static void PublishCollisionWorld()
        {
            // Empties the shared box list; the level's buildings are added back through
            // AddFromBounds during the build.
            SwingCityBoxes.Clear();
            // The grid, sidewalk and radius fields get fixed values (cell size 100000, the rest 0)
            // instead of the city's values.
            SwingCityBoxes.CellX = 100000f;
            SwingCityBoxes.CellZ = 100000f;
            SwingCityBoxes.SidewalkX = 0f;
            SwingCityBoxes.SidewalkZ = 0f;
            SwingCityBoxes.SidewalkTop = 0f;
            SwingCityBoxes.CityRadius = 0;
            SwingCityBoxes.GridZMin = 0;
            SwingCityBoxes.GridZMax = 0;
            // Called after the fields change so no obstacle data from the city carries over.
            SwingCityBoxes.InvalidateObstacleCache();
        }

        /// <summary>
        /// Puts the player at the spawn in a neutral state; it does nothing if there is no
        /// SwingPlayerMotor.
        /// </summary>
        static void PlacePlayer()
        {
            var motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (!motor) return;
            var web = motor.GetComponent<SwingWebSystem>();
            if (web)
            {
                // Both web hands are released before the player is moved.
                web.Release(web.leftHand);
                web.Release(web.rightHand);
            }
            var tricks = motor.GetComponent<SwingAirTricks>();
            if (tricks) tricks.Clear();
            // Air tricks, traversal state and the ability wheel's selection are cleared as well.
            motor.ResetTraversalState();
            SwingAbilityWheel.ClearSelection();
            var spawn = new Vector3(0f, 0.2f, SpawnZ);
            var rb = motor.GetComponent<Rigidbody>();
            if (rb)
            {
                // Moved through the Rigidbody, with both velocities zeroed, so no momentum from
                // before carries into the level.
                rb.position = spawn;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            else
            {
                // Without a Rigidbody the transform is moved instead.
                motor.transform.position = spawn;
            }
            // Identity rotation faces +z, north up the alley toward the obstacles.
            if (motor.facingRoot) motor.facingRoot.rotation = Quaternion.identity;
            var cam = Object.FindFirstObjectByType<SwingCameraRig>();
            // The camera snaps to a fixed look if a SwingCameraRig exists.
            if (cam) cam.SnapLook(0f, 8f);
        }

        static void DisableCitySimulation()
        {
            // Sessions are only disabled as components, so their GameObjects stay active, unlike
            // the types handled by DisableAll.
            foreach (var session in Object.FindObjectsByType<SwingWorldSession>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                session.enabled = false;
            DisableAll<SwingOpponentDirector>();
            DisableAll<SwingBystanders>();
            DisableAll<SwingRival>();
            DisableAll<SwingTraffic>();
            DisableAll<SwingParkedCars>();
            DisableAll<SwingBroadwayCars>();
            DisableAll<SwingStreetLamps>();
            DisableAll<SwingSignage>();
            DisableAll<SwingBeacons>();
            DisableAll<SwingHeli>();
            DisableAll<SwingOcean>();
            // Street props are suspended through their own static call.
            SwingStreetProps.Suspend();
        }

        /// <summary>
        /// Finds only active objects of type T and deactivates each one's whole GameObject, which
        /// switches off any other components on the same object too.
        /// </summary>
        static void DisableAll<T>() where T : MonoBehaviour
        {
            var all = Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
                if (all[i]) all[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Shared by Cube, which fills it, and Flush, which drains it; keyed by material so each
        /// material becomes one mesh.
        /// </summary>
        static readonly Dictionary<Material, Batch> _batches = new Dictionary<Material, Batch>();

        /// <summary>
        /// Vertices and triangle indices for one material. The starting capacities (4096 and 6144)
        /// each hold about 170 boxes.
        /// </summary>
        sealed class Batch
        {
            public readonly List<Vector3> v = new List<Vector3>(4096);
            public readonly List<int> t = new List<int>(6144);
        }
    }
}
