/*
 * Builds the fixed props of a ransacked jewellery shop on two levels: a ground-floor shop, and
 * upstairs rooms whose floor is at height 4.05. Each static method places its parts either
 * directly under _root or under a group made by Piece. It then hands the main load-bearing parts
 * of each group to Seal, together with a material kind (Wood or Soft). Scattered items draw from a
 * System.Random seeded with _seed XOR a constant unique to each method, so a given seed always
 * rebuilds the same layout and no two methods share a random stream. Hinged or movable items
 * (grille, padlock, door, barricade) are built under their own pivot GameObjects and stored in the
 * Padlock, Grille, RoomDoor, Barricade and BarricadeAt members.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        /// <summary>A display cabinet, pulled over, with its stock spilled.</summary>
        static void ToppledCabinet()
        {
            // The cabinet is built lying on its back. The back panel covers the whole x 1.1–3.5, z
            // 1.3–3 footprint at floor level. The two sides, the top (at the far z end) and the
            // plinth (at the near z end) are 0.5-high rims around it.
            Transform cab = Piece("Display cabinet, pulled over");
            Transform back = Solid(cab, "Cabinet back walnut", _walnut,
                V(1.1f, 0f, 1.3f), V(3.5f, FloorLift, 3f));
            Transform sideN = Solid(cab, "Cabinet side walnut", _walnut,
                V(1.1f, 0f, 1.3f), V(1.14f, 0.5f, 3f));
            Transform sideF = Solid(cab, "Cabinet side walnut", _walnut,
                V(3.46f, 0f, 1.3f), V(3.5f, 0.5f, 3f));
            Transform top = Solid(cab, "Cabinet top walnut", _walnut,
                V(1.1f, 0f, 2.94f), V(3.5f, 0.5f, 3f));
            Transform plinth = Solid(cab, "Cabinet plinth walnut", _walnut,
                V(1.1f, 0f, 1.3f), V(3.5f, 0.5f, 1.42f));
            // Shelves sit at the quarter points of the cabinet's 1.7 depth: z = 1.725, 2.15 and
            // 2.575 for i = 1, 2, 3. Each is 0.012 thick and spans between the inner faces of the
            // two sides (x 1.14 to 3.46).
            for (int i = 1; i < 4; i++)
                CaseGlass(cab, "Glass shelf, standing",
                    V(1.14f, FloorLift, 1.3f + 1.7f * i / 4f),
                    V(3.46f, 0.46f, 1.3f + 1.7f * i / 4f + 0.012f));
            // The stock on the floor where it fell.
            System.Random rnd = new System.Random(_seed ^ 31249);
            // Even-numbered boxes use navy velvet and odd-numbered ones use card. Each box takes
            // four draws in argument order: x over 1.3–3.3, z over 1.5–2.8, a tilt of up to 40°
            // and a turn of up to 180°. Reordering or adding draws moves every later box for the
            // same seed.
            for (int i = 0; i < 7; i++)
                Box(cab, "Watch box, spilled", i % 2 == 0 ? _velvetNavy : _card,
                    V(Mathf.Lerp(1.1f + 0.2f, 3.3f, (float)rnd.NextDouble()), JambW, Mathf.Lerp(1.5f, 2.8f, (float)rnd.NextDouble())),
                    V(0.12f, 0.09f, 0.12f),
                    new Vector3((float)rnd.NextDouble() * 40f, (float)rnd.NextDouble() * 180f, 0f));
            // Only the five walnut carcass parts are grouped by Seal. The glass shelves and the
            // spilled boxes stay outside that group.
            Seal(cab, SwingBreakable.Stuff.Wood, _walnut, back, sideN, sideF, top, plinth);
            Stool(V(3.8f, 0f, 3f), 25f, true, true);
        }

        /// <summary>A glass case, knocked over.</summary>
        static void FallenCase()
        {
            // The case lies on its side. Its steel body spans x -0.85 to -0.3 and is only 0.95
            // high. The two glass panes sit just outside its two x faces. Nothing in this group is
            // passed to Seal.
            Transform g = Piece("Display case, knocked over~nomerge");
            Solid(g, "Case side steel 0.95m", _darkSteel,
                V(-0.85f, 0f, 3.72f), V(-0.3f, 0.95f, 5.38f));
            CaseGlass(g, "Case glass, crazed",
                V(-0.86f, 0.08f, 3.77f), V(-0.85f, 0.89f, 5.33f));
            CaseGlass(g, "Case glass, crazed",
                V(-0.3f, 0.08f, 3.77f), V(-0.3f + 0.01f, 0.89f, 5.33f));
            // The brass frames run from -0.862 to -0.288, slightly wider than the glass on both
            // sides, so that they wrap the pane edges at top and bottom.
            Deco(g, "Case frame brass", _brass,
                V(-0.862f, 0.91f, 3.72f), V(-0.288f, 0.95f, 5.38f));
            Deco(g, "Case frame brass", _brass,
                V(-0.862f, 0f, 3.72f), V(-0.288f, 0.06f, 5.38f));
            Box(g, "Case velvet, spilled", _velvet,
                V(-0.05f, 0.01f, 4.55f), V(0.4f, 0.01f, 0.7f), new Vector3(0f, 12f, 0f), false);
        }

        /// <summary>
        /// Builds the safe with its front face on the plane x = 2.45. The gilt lines stand 4 mm
        /// proud of that face, and the nameplate text sits at 2.444, turned 90° to face -x. The
        /// empty mouth fills the SafeZ0 face from z 3.696. The door leans at -24° in front of that
        /// face at z 3.38, with its dial another 8 cm further out at z 3.3.
        /// </summary>
        static void TheSafe()
        {
            Solid(_root, "Old safe 1.50m", _safe,
                V(2.45f, 0f, SafeZ0), V(SafeX1, 1.5f, 5.3f));
            Deco(_root, "Safe plinth", _black,
                V(2.43f, 0f, 3.68f), V(3.67f, JambW, 5.32f));
            Deco(_root, "Safe gilt line", _brass,
                V(2.446f, 0.18f, 3.78f), V(2.45f, 0.2f, 5.22f));
            Deco(_root, "Safe gilt line", _brass,
                V(2.446f, 1.3f, 3.78f), V(2.45f, 1.32f, 5.22f));
            Deco(_root, "Safe top plate", _brass,
                V(2.7f, 1.5f, 4.1f), V(3.4f, 1.506f, 4.4f));
            Text("HOLLIS",
                V(2.444f, 1f, 4.5f), 90f, 0.09f,
                new Color(0.95f, 0.78f, 0.4f));
            // Open and empty.
            Deco(_root, "Safe mouth, empty", _black,
                V(2.53f, 0.15f, 3.696f), V(3.57f, 1.38f, SafeZ0));
            Box(_root, "Safe door, blown off", _safe,
                V(3.05f, 0.58f, 3.38f), V(1f, 1.15f, 0.12f), new Vector3(-24f, 6f, 0f), true);
            Cyl(_root, "Safe dial", _silver,
                V(3.05f, 0.62f, 3.3f), 0.16f, 0.03f, new Vector3(66f, 6f, 0f));
        }

        // ===== Ground floor ===================================================

        static void Counter()
        {
            // The counter is made as two runs that meet at x -0.9: one 3.3 wide, the other 3.35
            // wide. Each run is its own Piece and is sealed separately, so the two break
            // independently.
            foreach (var (x0, x1) in new[] { (-4.2f, -0.9f), (-0.9f, 2.45f) })
            {
                Transform c = Piece("Counter");
                Transform body = Solid(c, "Counter walnut", _walnut,
                    V(x0, 0f, 5.45f), V(x1, 0.96f, 6.05f));
                Transform cap = Solid(c, "Counter top", _walnutTop,
                    V(x0, 0.96f, 5.4f), V(x1, 1.01f, 6.1f));
                Deco(c, "Counter kick", _black,
                    V(x0, 0f, 5.43f), V(x1, 0.09f, 5.45f));
                // The panelling on the customer side.
                int panels = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / 0.85f));
                // The panel count rounds the run width over 0.85: 3.3/0.85 ≈ 3.88 and 3.35/0.85 ≈
                // 3.94, so both runs get 4 panels. Mathf.Max keeps at least one panel on any run
                // too short to round up to one.
                for (int i = 0; i < panels; i++)
                {
                    // Panel centres sit at (i+0.5)/panels along the run. For the first run that
                    // gives -3.7875, then steps of 0.825. With each panel 0.68 wide, this leaves
                    // 0.145 gaps. Panels sit at z 5.438, just forward of the body face at 5.45,
                    // and each has a thin gilt strip at height 0.86.
                    float cx = Mathf.Lerp(x0, x1, (i + 0.5f) / panels);
                    Deco(c, "Counter panel", _walnutTop,
                        V(cx - 0.34f, 0.16f, 5.438f), V(cx + 0.34f, 0.86f, 5.45f));
                    Deco(c, "Counter panel gilt", _brass,
                        V(cx - 0.34f, 0.86f, 5.434f), V(cx + 0.34f, 0.875f, 5.44f));
                }
                // Only the body and the top are sealed. The kick strip and the panels are left out
                // of the breakable group.
                Seal(c, SwingBreakable.Stuff.Wood, _walnut, body, cap);
            }

            // The register on the counter.
            Deco(_root, "Till", _darkSteel,
                V(0.7f, 1.01f, 5.61f), V(1.1f, 1.13f, 5.95f));
            // The screen and its glow share the -14° tilt. The glow is smaller and 2 cm nearer the
            // customer (z 5.85 against 5.87), so it shows as the lit face of the screen.
            Box(_root, "Till screen", _darkSteel,
                V(0.9f, 1.36f, 5.87f), V(0.3f, 0.2f, 0.035f), new Vector3(-14f, 0f, 0f));
            Box(_root, "Till screen glow", _screen,
                V(0.9f, 1.36f, 5.85f), V(0.26f, 0.16f, 0.004f), new Vector3(-14f, 0f, 0f));
            Deco(_root, "Till stalk", _darkSteel,
                V(0.88f, 1.13f, 5.87f), V(0.92f, 1.3f, 5.91f));
            // The drawer spans z 6.01–6.37, past the counter top's back edge at 6.1, which is what
            // puts it outside the counter.
            Deco(_root, "Till drawer, out and empty", _darkSteel,
                V(0.71f, 0.84f, 6.01f), V(1.09f, 0.94f, 6.37f));

            // A bell on the desk, and the sizer rings left about.
            Cyl(_root, "Desk bell", _brass,
                V(-1.5f, 1.04f, 5.67f), 0.09f, 0.06f, Vector3.zero);
            // Six sizers sit 3.5 cm apart from x -0.95 to -0.775, at y 1.03, just above the 1.01
            // top of the counter.
            for (int i = 0; i < 6; i++)
                Cyl(_root, "Ring sizer", _silver,
                    V(-0.95f + 0.035f * i, 1.03f, 5.7f), 0.028f, 0.004f, new Vector3(90f, 0f, 0f));
        }

        /// <summary>
        /// The stairs run from a half-landing at height 1.5 up to the upper floor at 4.05. A hidden
        /// slope carries the collision and drawn treads sit over it. The burnt lower flight lies as
        /// rubble on the floor.
        /// </summary>
        static void Stairs()
        {
            // The half-landing the upper flight comes down to.
            Solid(_root, "Half-landing, charred", _charcoal,
                V(3f, 1.3f, 5.3f), V(InX, 1.5f, LandZ1));
            Deco(_root, "Half-landing post, charred", _charcoal,
                V(3.02f, 0f, 5.96f), V(3.14f, 1.3f, 6.08f));

            // The straight flight, as a slope that goes up to the upper floor.
            const float run = 3.4f;
            // With a rise of 2.55 and a run of 3.4, the slope length comes to sqrt(11.56 + 6.5025)
            // = 4.25. The pitch is atan(0.75) ≈ 36.87°.
            const float rise = 4.05f - 1.5f;
            float len = Mathf.Sqrt(run * run + rise * rise);
            float pitch = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            // The slope is angled about its own centre and set back under the treads.
            Vector3 into = new Vector3(0f, run / len, -rise / len);
            // The vector into = (0, 0.8, -0.6) is perpendicular to the slope's direction (0, 0.6,
            // 0.8). Stepping back 0.11, half of the 0.22 thickness, lowers the centre from y 2.775
            // by 0.088 and moves it 0.066 along +z. This puts the slab's top face on the line from
            // the landing to the upper floor.
            Vector3 apex = V(3.6f, 1.5f + rise / 2f, LandZ1 + run / 2f) - into * 0.11f;
            // A negative X angle lifts the slab's +z end in Unity, so the slope rises toward the
            // upper floor. Its width InX - 3 matches the x span of the treads.
            var slope = Box(_root, "Stair flight slope", _charcoal,
                apex, V(InX - 3f, 0.22f, len), new Vector3(-pitch, 0f, 0f), true);
            // Kept for the collider; its own faces stay off.
            ((Renderer)slope.GetComponent<MeshRenderer>()).enabled = false;
            // The tread count is round(2.55/0.17) = 15. Each tread rises 0.17 and is 3.4/15 ≈
            // 0.227 deep. Tread i tops out at 1.5 + 0.17(i+1), so the last one (i = 14) lands
            // exactly on 4.05. Treads 0, 3, 6, 9 and 12 are charcoal and the rest are pine.
            int treads = Mathf.RoundToInt(rise / 0.17f);
            for (int i = 0; i < treads; i++)
            {
                // Each tread runs 0.02 past its back edge so it overlaps the next one. Its riser
                // fills the space from the previous tread's top up to this tread's underside, at
                // this tread's front edge.
                float z1 = LandZ1 + run * (i + 0.5f) / treads;
                float hi = 1.5f + rise * (i + 1f) / treads;
                Deco(_root, "Stair tread", i % 3 == 0 ? _charcoal : _pine,
                    V(3f, hi - 0.035f, z1 - run / treads / 2f),
                    V(InX, hi, z1 + run / treads / 2f + 0.02f));
                // The riser under it.
                Deco(_root, "Stair riser", _charcoal,
                    V(3.02f, hi - rise / treads, z1 - run / treads / 2f),
                    V(4.18f, hi - 0.035f, z1 - run / treads / 2f + 0.02f));
            }
            // The stringer, dark wood underneath the treads.
            Box(_root, "Stair stringer, charred", _charcoal,
                apex - into * FloorLift + V(3f - apex.x + 0.04f, 0f, 0f), V(0.06f, 0.3f, len),
                new Vector3(-pitch, 0f, 0f), false);
            // The lower flight, come down in burning pieces.
            System.Random rnd = new System.Random(_seed ^ 22433);
            Transform rubble = Piece("The lower flight, come down");
            var pieces = new List<Transform>(12);
            // Pieces 0–4 lie at x 3.7–4.05, stacked at heights 0.06, 0.14 and 0.22 by i % 3.
            // Pieces 5–8 are moved to x 2.5–3.6, z 2.6–3.6. The first position is still drawn
            // before it is replaced, so each of those pieces uses four draws for position, and the
            // balusters further on depend on that count.
            for (int i = 0; i < 9; i++)
            {
                Vector3 at = V(Mathf.Lerp(3.7f, 4.05f, (float)rnd.NextDouble()), 0.06f + 0.08f * (i % 3),
                    Mathf.Lerp(2.6f, 5.2f, (float)rnd.NextDouble()));
                if (i > 4)
                    at = V(Mathf.Lerp(2.5f, 3.6f, (float)rnd.NextDouble()), 0.06f,
                        Mathf.Lerp(2.6f, 3.6f, (float)rnd.NextDouble()));
                // Each piece then takes three rotation draws: x within ±15°, y from 10° to 80°,
                // and z from 0° to 20°. Even-numbered pieces are pine and odd-numbered ones are
                // charcoal.
                pieces.Add(Box(rubble, "Stair tread, burning", i % 2 == 0 ? _pine : _charcoal,
                    at,
                    V(1.1f, 0.04f, 0.26f),
                    new Vector3((float)rnd.NextDouble() * 30f - 15f, (float)rnd.NextDouble() * 70f + 10f, (float)rnd.NextDouble() * 20f), true));
            }
            // One stringer still standing, charred, over the rubble.
            pieces.Add(Box(rubble, "Stair stringer, burning", _charcoal,
                V(3.85f, 0.25f, 3.9f), V(0.07f, 0.28f, 2.6f),
                new Vector3(0f, 4f, 22f), true));
            // The nine treads and the standing stringer, ten pieces in all, are sealed together as
            // one pine Wood group.
            Seal(rubble, SwingBreakable.Stuff.Wood, _pine, pieces.ToArray());

            // The balustrade rail is a collider that is not drawn;
            // the handrail is what is seen.
            ((Renderer)Solid(_root, "Balustrade rail", _charcoal,
                V(2.96f, 4.05f, 5.3f), V(3.04f, 5.05f, 8.9f)).GetComponent<MeshRenderer>()).enabled = false;
            Deco(_root, "Handrail, charred", _walnutTop,
                V(2.96f, 5f, 5.3f), V(3.04f, 5.07f, 8.9f));
            // The balusters continue the same random stream after the rubble. There are eight
            // slots (z = 5.4, 5.85, …, 8.55), and each is kept with probability 0.6. The float sum
            // stays well under 8.9 at the eighth step, so the slot count holds.
            for (float z = 5.4f; z < 8.9f; z += 0.45f)
                if (rnd.NextDouble() < 0.6)
                    Deco(_root, "Baluster", _charcoal,
                        V(2.98f, 4.05f, z), V(3.02f, 5f, z + 0.04f));
            // The newel post rises to 5.2, above the 5.07 handrail, at the rail's near end.
            Deco(_root, "Newel post", _walnutTop,
                V(2.94f, 4.05f, 5.24f), V(3.06f, 5.2f, 5.36f));
        }

        /// <summary>
        /// Fills the back of the shop: a sealed credenza and a sealed shelf unit, a knocked-over
        /// watch tower, stools, a wall clock, and seeded plaster debris.
        /// </summary>
        static void BackOfShop()
        {
            Transform cr = Piece("Credenza");
            Transform band = Solid(cr, "Credenza walnut", _walnut,
                V(-3f, 0f, 9.95f), V(-0.2f, 0.9f, 10.39f));
            for (int i = 0; i < 3; i++)
            {
                // Drawer lines are centred at the thirds of the 2.8-wide front: x ≈ -2.533, -1.6
                // and -0.667. Each line is 0.76 wide at z 9.943, just proud of the front face at
                // 9.95.
                float cx = -3f + 2.8f * (i + 0.5f) / 3f;
                Deco(cr, "Credenza drawer line", _black,
                    V(cx - 0.38f, 0.6f, 9.943f), V(cx + 0.38f, 0.61f, 9.95f));
            }
            Seal(cr, SwingBreakable.Stuff.Wood, _walnut, band);

            // The monitor the camera fed.
            Deco(_root, "Camera monitor", _darkSteel,
                V(-2.6f, 0.9f, 10f), V(-2.15f, 1.24f, 10.34f));
            // The screen is a 5 mm slab on the monitor's front face, spanning z 9.995–10.
            Deco(_root, "Camera monitor screen", _screen,
                V(-2.57f, 0.94f, 9.995f), V(-2.18f, 1.21f, 10f));

            Transform sh = Piece("Stock shelves (shop)");
            Transform shel = Solid(sh, "Shelves pine", _pine,
                V(1.55f, 0f, 10f), V(2.85f, 1.9f, 10.38f));
            Seal(sh, SwingBreakable.Stuff.Wood, _pine, shel);
            // Two boxes on the top shelf.
            CardBox(V(1.9f, 1.9f, 10.18f), new Vector3(0.42f, 0.3f, 0.34f), 5f, true);
            // Both boxes sit at y 1.9, the top of the shelves, and are turned slightly in opposite
            // directions.
            CardBox(V(2.4f, 1.9f, 10.18f), new Vector3(0.38f, 0.26f, 0.32f), -4f, true);

            // A watch tower, knocked over.
            Transform ot = Piece("Watch tower, knocked over", V(-1.5f, 0.2f, 7.4f), 30f);
            // The trunk sits at its group's origin, so its place and its 30° turn come entirely
            // from the Piece call.
            var trunk = Box(ot, "Watch tower walnut", _walnut,
                Vector3.zero, V(0.5f, 0.4f, 1.7f), Vector3.zero, true);
            Seal(ot, SwingBreakable.Stuff.Wood, _walnut, trunk);
            // Two stools.
            Stool(V(0.6f, 0f, 8.2f), -20f, true, true);
            Stool(V(-3.4f, 0f, 8f), 60f, true, true);

            // The clock on the back wall.
            Color brass = new Color(0.12f, 0.1f, 0.08f);
            Cyl(_root, "Clock rim", _brass, V(-1.6f, 2.65f, 10.36f), 0.52f, 0.04f, new Vector3(90f, 0f, 0f));
            Cyl(_root, "Clock face", _card, V(-1.6f, 2.65f, 10.335f), 0.46f, 0.01f, new Vector3(90f, 0f, 0f));
            Box(_root, "Clock hand", _black, V(-1.6f, 2.7f, 10.325f), V(0.018f, 0.12f, 0.005f), new Vector3(0f, 0f, -20f));
            // The text colour is the local dark colour brass, not the _brass material used for the
            // rim.
            Text("HOLLIS", V(-1.6f, 2.56f, 10.325f), 0f, 0.035f, brass);

            // Plaster down on the floor.
            System.Random rnd = new System.Random(_seed ^ 40865);
            // Twelve flakes are scattered over x -3.8–2.4, z 6.3–10. Each uses six draws in
            // argument order: x, z, width 0.08–0.24, depth 0.06–0.2, a turn of up to 90° and a
            // tilt of up to 12°.
            for (int i = 0; i < 12; i++)
                Box(_root, "Plaster, down", _debris,
                    V(Mathf.Lerp(-3.8f, 2.4f, (float)rnd.NextDouble()), 0.03f, Mathf.Lerp(6.3f, 10f, (float)rnd.NextDouble())),
                    V(0.08f + 0.16f * (float)rnd.NextDouble(), 0.04f, 0.06f + 0.14f * (float)rnd.NextDouble()),
                    new Vector3(0f, (float)rnd.NextDouble() * 90f, (float)rnd.NextDouble() * 12f));
        }

        /// <summary>
        /// Dresses the shop floor: a camera with its bracket, an alarm panel, the abandoned tools,
        /// and seeded dropped rings.
        /// </summary>
        static void ShopDressing()
        {
            // The security camera and its bracket.
            Box(_root, "Security camera", _card,
                V(3.95f, 3.42f, 0.6f), V(0.1f, 0.1f, 0.22f), new Vector3(20f, 140f, 0f));
            Deco(_root, "Camera bracket", _darkSteel,
                V(4f, 3.42f, 0.55f), V(4.188f, 3.45f, 0.65f));

            // The alarm panel, with its light.
            Deco(_root, "Alarm panel", _card,
                V(-4.188f, 1.3f, 0.6f), V(-4.16f, 1.5f, 0.76f));
            Deco(_root, "Alarm panel light", _red,
                V(-4.16f, 1.46f, 0.72f), V(-4.155f, 1.48f, 0.74f));

            // The tools left behind: a sledgehammer and a crowbar.
            Transform kit = new GameObject("Sledgehammer").transform;
            // Passing false to SetParent keeps the values that follow relative to _root. Turning
            // kit by 64° swings the shaft and head together.
            kit.SetParent(_root, false); kit.localPosition = V(-1.55f, 0.03f, 2.3f);
            kit.localRotation = Quaternion.Euler(0f, 64f, 0f);
            Box(kit, "Hammer shaft", _pine, Vector3.zero, new Vector3(0.035f, 0.035f, 0.85f), Vector3.zero, false);
            // The shaft is 0.85 long, centred at 0, so it ends at z 0.425. The head, centred at
            // 0.45 and 0.085 deep, spans 0.4075–0.4925 and overlaps that end.
            Box(kit, "Hammer head", _darkSteel, V(0f, 0.025f, 0.45f), new Vector3(0.25f, 0.085f, 0.085f), Vector3.zero, false);
            Box(_root, "Crowbar", _red,
                V(-2.7f, 0.012f, 4.6f), V(0.02f, 0.02f, 0.75f), new Vector3(0f, -30f, 0f), false);

            // Rings dropped on the floor.
            System.Random rnd = new System.Random(_seed ^ 8598);
            // Six rings alternate gold and silver over x -3.2–0.5, z 1.4–2.9, lying 3 mm above the
            // floor. Each takes two draws.
            for (int i = 0; i < 6; i++)
                Cyl(_root, "Ring, dropped", i % 2 == 0 ? _gold : _silver,
                    V(-3.2f + 3.7f * (float)rnd.NextDouble(), 0.003f, 1.4f + 1.5f * (float)rnd.NextDouble()),
                    0.024f, 0.004f, Vector3.zero);
        }

        // ===== Upstairs =======================================================

        static void FrontRoom()
        {
            // b equals the top of the last stair tread (1.5 + 2.55), and every height in this room
            // is offset from it.
            float b = 4.05f;

            // The partners' desk.
            Transform d = Piece("Partners' desk");
            // The top rests on two pedestals, at x -0.15–0.3 and 0.75–1.15, which leaves a
            // 0.45-wide knee gap between them.
            Solid(d, "Desk top walnut", _walnutTop,
                V(-0.2f, b + 0.72f, 2.4f), V(1.2f, b + 0.77f, 3.2f));
            Solid(d, "Desk pedestal", _walnut,
                V(-0.15f, b, 2.45f), V(0.3f, b + 0.72f, 3.15f));
            Solid(d, "Desk pedestal", _walnut,
                V(0.75f, b, 2.45f), V(1.15f, b + 0.72f, 3.15f));
            Deco(d, "Desk leather", _leather,
                V(0f, b + 0.77f, 2.55f), V(1f, b + 0.775f, 3.05f));
            // The loupe and the book are parented to _root, not the desk group, so they are not
            // part of the desk Piece.
            Box(_root, "Loupe", _black, V(0.4f, b + 0.79f, 2.8f), V(0.04f, 0.03f, 0.04f), Vector3.zero, false);
            Box(_root, "Appointment book", _velvet,
                V(0.75f, b + 0.785f, 2.7f), V(0.22f, 0.025f, 0.3f), new Vector3(0f, 15f, 0f), false);

            // A display cabinet against the wall.
            Solid(_root, "Display cabinet walnut", _walnut,
                V(-4.2f, b, 1.7f), V(-3.75f, b + 1.9f, 3.6f));
            CaseGlass(_root, "Display cabinet glass",
                V(-3.755f, b + 0.9f, 1.75f), V(-3.745f, b + 1.85f, 3.55f));

            // A chaise.
            Solid(_root, "Chaise", _velvet,
                V(-1.2f, b, 0.55f), V(0.4f, b + 0.42f, 1.1f));

            // The armchair and the curtain in the far corner, burning.
            Transform ch = Piece("The far corner (burning)");
            // The chair and curtain are sealed as Soft rather than Wood, unlike the other groups
            // in this file.
            var arm = Solid(ch, "Armchair", _velvet,
                V(3.1f, b, 0.6f), V(3.95f, b + 0.85f, 1.45f));
            var curtain = Solid(ch, "Curtain", _curtain,
                V(3.35f, b + 0.3f, 0.32f), V(3.7f, b + 2.5f, 0.42f));
            Seal(ch, SwingBreakable.Stuff.Soft, _velvet, arm, curtain);

            // Papers strewn over the floor.
            System.Random rnd = new System.Random(_seed ^ 4081);
            // Each of the nine sheets is 2 mm thick and placed 2 mm higher than the one before
            // (b+0.004 up to b+0.02), so overlapping sheets never share a height. Each sheet takes
            // three draws: x, z and its turn.
            for (int i = 0; i < 9; i++)
                Box(_root, "Paper", _card,
                    V(Mathf.Lerp(-0.4f, 3.6f, (float)rnd.NextDouble()), b + 0.004f + 0.002f * i,
                        Mathf.Lerp(1f, 4.4f, (float)rnd.NextDouble())),
                    V(0.21f, 0.002f, 0.29f), new Vector3(0f, (float)rnd.NextDouble() * 180f, 0f), false);
            // A rug.
            Deco(_root, "Rug, upstairs", _rugBorder,
                V(-2.2f, b + 0.001f, 1.3f), V(0.2f, b + 0.008f, 3.9f));
        }

        /// <summary>The strongroom: a grille with its padlock, empty trays and a night safe.</summary>
        static void Strongroom()
        {
            float b = 4.05f;
            // The steel grille across the mouth of the strongroom.
            float gz = 5.08f;
            // The left post spans x -3.65 to -3.6. The right post runs from GrilleX1 to -2.35, and
            // the top bar sits above both at b + 2.2.
            Deco(_root, "Grille frame", _darkSteel,
                V(-3.65f, b, gz - 0.06f), V(-3.6f, b + 2.2f, gz + 0.06f));
            Deco(_root, "Grille frame", _darkSteel,
                V(GrilleX1, b, gz - 0.06f), V(-2.35f, b + 2.2f, gz + 0.06f));
            Deco(_root, "Grille frame", _darkSteel,
                V(-3.65f, b + 2.2f, gz - 0.06f), V(-2.35f, b + 2.2f + FloorLift, gz + 0.06f));
            // Its pivot on the left.
            Transform gather = new GameObject("Grille door~nomerge").transform;
            // The pivot sits on the inner face of the left post (x -3.6), 4 cm back in z. Rotating
            // this transform swings the whole leaf about that edge.
            gather.SetParent(_root, false); gather.localPosition = V(-3.6f, b, gz - 0.04f);
            gather.localRotation = Quaternion.identity;
            const float LeafW = 1.18f, LeafH = 2.17f;
            // The leaf's centre at (LeafW/2, LeafH/2) puts its corner on the pivot. Closed, it
            // reaches x -2.42 and stands 2.17 high, under the 2.2 top bar.
            var leaf = Box(gather, "Grille leaf", _darkSteel, new Vector3(LeafW / 2f, LeafH / 2f, 0f),
                new Vector3(LeafW, LeafH, 0.04f), Vector3.zero, true);
            // The leaf is the collider; the bars are what is seen.
            ((Renderer)leaf.GetComponent<MeshRenderer>()).enabled = false;
            Box(gather, "Grille stile", _darkSteel, V(0.03f, LeafH / 2f, 0f), new Vector3(FloorLift, LeafH, FloorLift));
            Box(gather, "Grille stile", _darkSteel, V(LeafW - 0.03f, LeafH / 2f, 0f), new Vector3(FloorLift, LeafH, FloorLift));
            // Three rails run the full leaf width: at the foot, the middle and the head.
            foreach (float y in new[] { FloorLift, LeafH / 2f, LeafH - FloorLift })
                Box(gather, "Grille rail", _darkSteel, V(LeafW / 2f, y, 0f), new Vector3(LeafW, FloorLift, FloorLift));
            // Eight upright bars are spaced 1.18/9 ≈ 0.131 apart, and six cross bars are spaced
            // 2.17/7 = 0.31 apart.
            for (int i = 1; i < 9; i++)
                Box(gather, "Grille bar", _darkSteel, V(LeafW * i / 9f, LeafH / 2f, 0f), new Vector3(0.018f, LeafH, 0.018f));
            for (int i = 1; i < 7; i++)
                Box(gather, "Grille bar", _darkSteel, V(LeafW / 2f, LeafH * i / 7f, 0f), new Vector3(LeafW, 0.012f, 0.012f), new Vector3(0f, 0f, 0f));
            // The hasp at the far end.
            Deco(_root, "Hasp", _steel, V(-2.395f, b + 1f, gz - 0.09f), V(-2.35f, b + 1.13f, gz - 0.06f));
            // The staple is a child of the leaf pivot, at local x 1.16 (world x -2.44 when
            // closed), so it moves with the grille. The hasp beside it at -2.395 to -2.35 is on
            // _root and stays put.
            Box(gather, "Staple", _steel, V(LeafW - 0.02f, 1.06f, -0.05f), new Vector3(0.04f, JambW, 0.03f));
            // The padlock, on the staple.
            Transform pad = new GameObject("Padlock~nomerge").transform;
            // The padlock is parented to _root, not to the grille pivot, so turning Grille does
            // not carry it along.
            pad.SetParent(_root, false); pad.localPosition = V(-2.405f, b + 0.98f, gz - JambW);
            pad.localRotation = Quaternion.identity;
            Box(pad, "Padlock body", _brass, new Vector3(0f, -0.04f, 0f), new Vector3(0.075f, 0.085f, 0.035f));
            Box(pad, "Padlock shackle", _silver, new Vector3(0f, 0.025f, 0f), new Vector3(FloorLift, 0.06f, 0.012f));
            Box(pad, "Padlock keyhole", _black, new Vector3(0f, -0.05f, -0.018f), new Vector3(0.012f, 0.025f, 0.002f));
            // A collider to hit the padlock by.
            var hit = new GameObject("Padlock hit", typeof(BoxCollider));
            hit.transform.SetParent(pad, false);
            // The hit box is 0.2 × 0.22 × 0.12, much larger than the 0.075 × 0.085 × 0.035 body,
            // which gives a wider target.
            hit.GetComponent<BoxCollider>().size = new Vector3(0.2f, 0.22f, 0.12f);
            Padlock = pad;
            Grille = gather;

            // Steel shelving on the left wall, with empty trays.
            Solid(_root, "Strongroom shelves steel", _steel,
                V(-4.2f, b, 6.9f), V(-3.75f, b + 2f, 9.6f));
            // Four levels of three trays make twelve trays, at heights b+0.4 to b+1.75 and z 7.3,
            // 8.05 and 8.8, all inside the shelving's 6.9–9.6 span.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 3; j++)
                    Box(_root, "Ring tray, empty", _velvetNavy,
                        V(-3.97f, b + 0.4f + 0.45f * i, 7.3f + 0.75f * j), V(0.34f, 0.03f, 0.22f),
                        new Vector3(0f, 90f, 0f), false);

            // The night safe.
            Solid(_root, "Night safe", _safe,
                V(GrilleX1, b, 9.4f), V(-1.7f, b + 1.1f, 10.35f));

            // A stool.
            Stool(V(-2.2f, b, 7.5f), 15f, true, false);

            // The steel floor of the strongroom, a few millimetres over the block.
            Deco(_root, "Strongroom floor steel", _steel,
                V(-4.2f, b + 0.002f, 5.16f), V(-1.6f, b + 0.006f, PartZ));
        }

        /// <summary>The viewing room, its door barricaded.</summary>
        static void ViewingRoom()
        {
            float b = 4.05f;
            // wz is the line of the partition the door stands in, the same 5.08 used for the
            // strongroom grille.
            float wz = 5.08f;
            // The door frame and its door.
            Deco(_root, "Door frame", _walnutTop, V(-0.56f, b, wz - 0.09f), V(-0.5f, b + RoomDoorH, wz + 0.09f));
            // The two posts leave a 1.0-wide opening between x -0.5 and 0.5, and the header sits
            // at RoomDoorH.
            Deco(_root, "Door frame", _walnutTop, V(0.5f, b, wz - 0.09f), V(0.56f, b + RoomDoorH, wz + 0.09f));
            Deco(_root, "Door frame", _walnutTop, V(-0.56f, b + RoomDoorH, wz - 0.09f), V(0.56f, b + RoomDoorH + 0.06f, wz + 0.09f));
            Transform door = new GameObject("Viewing room door~nomerge").transform;
            // The pivot is on the inner edge of the right post (x 0.5), 2 cm past the door line,
            // so the door hinges on its right side.
            door.SetParent(_root, false); door.localPosition = V(0.5f, b, wz + 0.02f);
            door.localRotation = Quaternion.identity;
            const float DoorW = 0.98f;
            // The leaf is centred at -0.49, so it runs from the pivot to x -0.48. Centred at 1.05
            // with a height of 2.08, its foot clears the floor by 1 cm.
            Box(door, "Door leaf walnut", _walnutTop, V(-DoorW * 0.5f, 1.05f, 0f),
                new Vector3(DoorW, 2.08f, FloorLift), Vector3.zero, true);
            // The knob sits at local x -0.9, 8 cm from the free edge, and 4 cm out on the -z side.
            Box(door, "Door knob", _brass, V(-DoorW + 0.08f, 1f, -0.04f), V(FloorLift, FloorLift, FloorLift));
            RoomDoor = door;

            // A barricade against the door: a shelf unit and planks.
            Transform bar = new GameObject("Barricade~nomerge").transform;
            bar.SetParent(_root, false);
            // The barricade stands 0.5 to the -z side of the door line (z 4.58).
            bar.localPosition = V(0f, b, wz - 0.5f);
            bar.localRotation = Quaternion.identity;
            // The shelf unit leans 24° about x and 3° about z. Its soot face is parented to it, so
            // the soot follows whatever moves the unit.
            var unit = Box(bar, "Shelf unit", _pine, V(0f, 0.86f, 0.18f), new Vector3(1.25f, 1.8f, 0.4f), new Vector3(24f, 0f, 3f), true);
            unit.name = "Shelf unit";
            Box(unit, "Shelf soot", _soot, V(0f, 0f, -0.51f), new Vector3(0.98f, 0.98f, 0.02f));
            Vector3[] planks =
            {
                V(-0.3f, 0.35f, -0.12f), V(0.35f, 0.55f, -0.18f), V(-0.08f, 0.92f, -0.08f),
                V(0.26f, 1.2f, -0.02f), V(-0.32f, 1.42f, 0.06f)
            };
            Vector3[] rots =
            {
                new Vector3(0f, 8f, 62f), new Vector3(0f, -10f, -55f), new Vector3(0f, 4f, 15f),
                new Vector3(10f, -6f, -28f), new Vector3(0f, 12f, 40f)
            };
            // Positions and rotations are paired by index, and the loop bounds on planks.Length,
            // so rots must hold at least as many entries as planks.
            for (int i = 0; i < planks.Length; i++)
                Box(bar, "Plank", _pine, planks[i], new Vector3(1.25f, 0.025f, 0.24f), rots[i], true).name = "Plank";
            Barricade = bar;
            // BarricadeAt is the point 1 m above the floor and 0.45 in front of the door line,
            // passed through World before it is stored.
            BarricadeAt = World(V(0f, b + 1f, wz - 0.45f));
            // The viewing table.
            Solid(_root, "Viewing table", _walnutTop,
                V(-0.6f, b + 0.72f, 7.6f), V(0.7f, b + 0.77f, 8.6f));
            Deco(_root, "Viewing table leg", _walnut,
                V(-0.5f, b, 7.7f), V(0.6f, b + 0.72f, 8.5f));
            Deco(_root, "Viewing pad velvet", _velvetNavy,
                V(-0.3f, b + 0.77f, 7.8f), V(0.4f, b + 0.775f, 8.3f));
            // A chair standing, one laid over, and a mirror.
            Box(_root, "Chair", _walnut, V(-0.9f, b + 0.45f, 8.1f), new Vector3(0.42f, 0.9f, 0.42f), new Vector3(0f, 80f, 0f), true);
            Box(_root, "Chair, over", _walnut, V(0.9f, b + 0.25f, UpCeil), new Vector3(0.42f, 0.5f, 0.9f), new Vector3(0f, -30f, 90f), false);
            Deco(_root, "Mirror", _silver, V(1.38f, b + 1.1f, 7.4f), V(1.4f, b + 1.9f, 8.4f));
            Box(_root, "Handbag", _leather,
                V(-0.4f, b + 0.1f, 6.6f), V(0.28f, 0.2f, 0.12f), new Vector3(0f, 30f, 80f), false);
        }
    }
}
