using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        // MARK: - Interiors

        // The wall linings, thin pieces standing just inboard of the shell: plaster, a walnut wainscot, a gilt dado rail and a cornice on the ground floor, wallpaper and a picture rail above.
        private static void Linings()
        {
            // s is -1 for the left wall and 1 for the right, so s * offset always moves a piece
            // inboard from that wall's face.
            for (int s = -1; s <= 1; s += 2)
            {
                float x = s * InX;                                    // the wall face
                Deco(_root, "Plaster", _plaster, V(x - s * 0.012f, 0f, WallT), V(x, ShopCeil, PartZ));
                Deco(_root, "Wainscot walnut", _walnutTop, V(x - s * 0.03f, 0f, WallT), V(x - s * 0.012f, 0.95f, PartZ));
                Deco(_root, "Dado rail gilt", _brass, V(x - s * 0.04f, 0.95f, WallT), V(x - s * 0.012f, 0.985f, PartZ));
                Deco(_root, "Cornice", _ceiling, V(x - s * 0.07f, 3.51f, WallT), V(x - s * 0.012f, ShopCeil, PartZ));
                Deco(_root, "Wallpaper", _paper, V(x - s * 0.012f, 4.05f, WallT), V(x, UpCeil, 5f));
                Deco(_root, "Picture rail", _walnutTop, V(x - s * 0.035f, 6.5f, WallT), V(x - s * 0.012f, 6.53f, 5f));
            }
            // the front wall's inner face above the windows.
            Deco(_root, "Plaster", _plaster, V(-InX, HeadY, WallT), V(InX, ShopCeil, 0.312f));
            Deco(_root, "Cornice", _ceiling, V(-InX, 3.51f, WallT), V(InX, ShopCeil, 0.37f));
            // the back partition's wainscot, either side of the stockroom door.
            Deco(_root, "Wainscot walnut", _walnutTop, V(-InX, 0f, 10.382f), V(StockDoorX0, 0.95f, PartZ));
            Deco(_root, "Wainscot walnut", _walnutTop, V(1.4f, 0f, 10.382f), V(InX, 0.95f, PartZ));
            Deco(_root, "Wallpaper", _paper, V(-InX, 4.05f, WallT), V(InX, 5f, 0.312f)); Deco(_root, "Wallpaper", _paper, V(-InX, UpHead, WallT), V(InX, UpCeil, 0.312f));
            // ... and between the upstairs windows.
            Deco(_root, "Wallpaper", _paper, V(-InX, 5f, WallT), V(EscX0, UpHead, 0.312f)); Deco(_root, "Wallpaper", _paper, V(EscX1, 5f, WallT), V(1.5f, UpHead, 0.312f));
            Deco(_root, "Wallpaper", _paper, V(RightX1, 5f, WallT), V(InX, UpHead, 0.312f));
        }

        // The ceilings: the shop's plaster ceiling, the joists over the back with a hole burnt through them, and the upstairs and workshop ceilings with the roof joists and hanging lath.
        private static void Ceilings()
        {
            Deco(_root, "Shop ceiling plaster", _ceiling, V(-InX, ShopCeil, WallT), V(3f / 1f, 3.64f, PartZ));
            Deco(_root, "Shop ceiling plaster", _ceiling, V(3f, ShopCeil, WallT), V(InX, 3.64f, 5.3f));
            Deco(_root, "Shop ceiling plaster", _ceiling, V(3f / 1f, ShopCeil, FlightZ1), V(InX, 3.64f, PartZ));
            Deco(_root, "Ceiling rose", _ceiling, V(-0.3f / 1f, 3.57f, 1.8f), V(WallT, ShopCeil, 2.4f));
            Deco(_root, "Ceiling rose", _ceiling, V(-1.3f / 1f, 3.57f, 4.4f), V(-0.7f, ShopCeil, 5f));
            // the joist timbers across the back, the ones over the hole burnt off either side of it.
            foreach (float zc in new[] { 11.1f, 11.9f, 15.9f }) Deco(_root, "Joist timber", _timber, V(-InX, 3.51f, zc - 0.08f), V(InX, UpDeck0, zc + 0.08f));
            // The four middle joists are cut at -3.35 and 0.95, which leaves the burnt hole
            // between them. The joist set at 11.1, 11.9 and 15.9 above spans the full width.
            foreach (float zc in new float[] { 12.7f, 13.5f, 14.3f, 15.1f }) { Deco(_root, "Joist timber, burnt off", _charcoal, V(-InX, 3.51f, zc - 0.08f), V(-3.35f, UpDeck0, zc + 0.08f)); Deco(_root, "Joist timber, burnt off", _charcoal, V(0.95f, 3.51f, zc - 0.08f), V(InX, UpDeck0, zc + 0.08f)); }
            // broken board ends around the edges of the hole, seeded by this room.
            System.Random r = new System.Random(_seed ^ 0x5EED);
            // Even i runs a board along x on the hole's front or back edge, and odd i runs one
            // along z on its left or right edge. So the 12 boards cover all four edges, three
            // each.
            for (int i = 0; i < 12; i++)
            {
                float t = (float)r.NextDouble();
                bool alongX = i % 2 == 0;
                Vector3 at = alongX ? V(Mathf.Lerp(-3.5f, 1.1f, t), 3.73f, i % 4 == 0 ? 12.26f : 15.54f) : V(i % 4 == 1 ? -3.54f : 1.14f, 3.73f, Mathf.Lerp(12.3f, 15.5f, t));
                Box(_root, "Broken board end", _charcoal, at, V(alongX ? 0.12f : 0.3f, 0.025f, alongX ? 0.3f : 0.12f), V(alongX ? 18f : 0f, (float)r.NextDouble() * 30f - 15f, alongX ? 0f : 18f));
            }
            Deco(_root, "Upstairs ceiling plaster", _ceiling, V(-InX, UpCeil, WallT), V(InX, 6.94f, PartZ));
            // the workshop ceiling around the open bay over the hole.
            Deco(_root, "Workshop ceiling plaster", _ceiling, V(-InX, UpCeil, BackZ0), V(InX, 6.94f, 11.8f));
            Deco(_root, "Workshop ceiling plaster", _ceiling, V(-InX, UpCeil, 16f), V(InX, 6.94f, BackZ1));
            Deco(_root, "Workshop ceiling plaster", _ceiling, V(1.6f, UpCeil, 11.8f), V(InX, 6.94f, 16f));
            Deco(_root, "Workshop ceiling plaster", _ceiling, V(-InX, UpCeil, 11.8f), V(-3.9f, 6.94f, 16f));
            foreach (float xv in new float[] { -3f, -1.8f, -0.6f, 0.6f }) Deco(_root, "Roof joist", _timber, V(xv - 0.08f, 6.94f, 11.8f), V(xv + 0.08f, DeckY, 16f));
            // The (k+0.5)/6 spreads six laths evenly inside -3.6..1.2 with no piece on either end.
            // Odd and even laths alternate between the two edges of the bay.
            for (int k = 0; k < 6; k++) Box(_root, "Lath, hanging", _pine, V(Mathf.Lerp(-3.6f, 1.2f, (k + 0.5f) / 6f), 6.7f, k % 2 == 0 ? 11.9f : 15.9f), V(0.03f, 0.45f, 0.012f), V(k % 2 == 0 ? 20f : -20f, k * 31f, 0f));
        }

        // MARK: - The shopfront as found

        // The two show windows' frames and the lettering on the glass.
        private static void FrontWindows()
        {
            foreach (int s in new[] { -1, 1 })
            {                                                  // one pane across each half of the front
                float c0 = s < 0 ? -4.05f : 0.8f, c1 = s < 0 ? -0.8f : 4.05f;
                Deco(_root, "Window sill", _green, V(c0 - FloorLift, SillY - 0.03f, -0.12f), V(c1 + FloorLift, SillY + 0.03f, JambW));
                Deco(_root, "Window head", _green, V(c0, 2.67f, -0.04f), V(c1, HeadY, 0.06f));
                Deco(_root, "Window jamb", _green, V(c0, SillY, -0.04f), V(c0 + 0.08f, HeadY, 0.06f));
                Deco(_root, "Window jamb", _green, V(c1 - 0.08f, SillY, -0.04f), V(c1, HeadY, 0.06f));
                Deco(_root, "Window gilt line", _brass, V(c0 + 0.08f, 2.65f, -0.045f), V(c1 - 0.08f, 2.665f, -0.035f));
            }
            Color gilt = new Color(0.95f, 0.78f, 0.4f);
            Text("FINE JEWELRY  ·  WATCH REPAIR", V(2.42f, 1.05f, 0.045f), 0f, 0.11f, gilt, null);
            Text("SINCE 1961", V(2.42f, 0.88f, 0.045f), 0f, 0.08f, gilt, null);
            Text("214", V(0f, 2.65f, 0.11f), 0f, 0.14f, gilt, null, 0f);
        }

        // The front door kicked in and swung back on its hinges, the splinters of the jamb and the strike plate hanging.
        private static void FrontDoor()
        {
            Transform d = new GameObject("Front door, kicked in").transform; d.SetParent(_root, false);
            // The door is rotated about its own origin, which is its hinge edge. Children are
            // placed from x = 0 across the 1.37 m leaf.
            d.localPosition = V(-0.70f, 0.075f, 0.26f); d.localRotation = Quaternion.Euler(0f, -93f, -3.2f);   // hinged at its own -x edge
            Transform sw = Box(d, "Door glass", _glass, V(0.685f, 1.23f, 0f), V(1.17f, 1.84f, 0.02f), Vector3.zero, true);
            // The name suffix keeps this pane out of the merged batch, so its glass component
            // stays on its own object.
            sw.name += "~nomerge";                          // its own glass panel, kept out of the merged batch
            sw.gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, false, false);
            Box(d, "Door stile", _green, V(FloorLift, 1.17f, 0f), V(JambW, 2.34f, FloorLift));
            Box(d, "Door stile", _green, V(1.32f, 1.17f, 0f), V(JambW, 2.34f, FloorLift));
            Box(d, "Door rail", _green, V(0.685f, 2.29f, 0f), V(1.37f, JambW, FloorLift));
            Box(d, "Door kick rail", _green, V(0.685f, 0.14f, 0f), V(1.37f, 0.28f, FloorLift));
            Box(d, "Door push plate brass", _brass, V(1.17f, 1.1f, -0.03f), V(JambW, WallT, 0.006f));
            Box(d, "Door handle brass", _brass, V(1.17f, 1.05f, FloorLift), V(0.03f, 0.40f, 0.03f));
            Box(d, "Door lock, torn out", _darkSteel, V(1.31f, 1.05f, 0f), V(0.03f, 0.16f, 0.07f), V(0f, 0f, NearLit));
            Box(d, "Door sign", _card, V(0.685f, 1.55f, -0.025f), V(0.36f, 0.14f, 0.004f), V(0f, 0f, -7f));
            Text("OPEN", V(0.685f, 1.55f, -0.03f), 0f, 0.07f, new Color(0.7f, 0.1f, 0.08f), d, -7f);     // the sign still says open
            Box(d, "Boot print", _soot, V(1.05f, 0.50f, -0.028f), V(0.11f, 0.27f, 0.002f), V(0f, 0f, 14f));
            // The door's splinters use a different xor constant, which keeps their stream apart
            // from the ceiling's board ends.
            System.Random r = new System.Random(_seed ^ 0xD00);   // the jamb's splinters, seeded by this room
            // The splinters are parented to _root rather than the door, so they stay at the jamb
            // and don't swing with the leaf.
            for (int i = 0; i < 6; i++) Box(_root, "Jamb splinter", _pine, V(0.69f, 0.90f + FloorLift * i + 0.03f * (float)r.NextDouble(), 0.12f + 0.12f * (float)r.NextDouble()), V(0.015f, 0.012f, JambW + 0.12f * (float)r.NextDouble()), V(0f, -25f - 30f * (float)r.NextDouble(), 0f));
            Box(_root, "Strike plate, hanging", _brass, V(0.685f, 0.98f, WallT), V(0.006f, 0.12f, 0.03f), V(0f, 0f, 25f));
        }

        // The steel roller shutter over the right-hand window, pulled half down.
        private static void Shutter()
        {
            float s = 0.8f; float e = 4.05f;
            Deco(_root, "Shutter box", _steel, V(s - 0.04f, 2.55f, -0.34f), V(e + 0.04f, 2.91f, -0.02f));
            Deco(_root, "Shutter guide", _darkSteel, V(s, SillY, -0.13f), V(s + 0.07f, 2.55f, -0.03f));
            Deco(_root, "Shutter guide", _darkSteel, V(e - 0.07f, SillY, -0.13f), V(e, 2.55f, -0.03f));
            // The slats and bar share a -1.1 degree roll, so the half-drawn shutter hangs slightly
            // askew as one piece.
            Box(_root, "Shutter slats", _shutter, V((s + e) / 2f, 2.08f, -0.085f), V(e - s - 0.12f, 1f, 0.03f), V(0f, 0f, -1.1f));
            Box(_root, "Shutter bottom bar", _darkSteel, V((s + e) / 2f, 1.565f, -0.09f), V(e - s - 0.10f, 0.06f, 0.055f), V(0f, 0f, -1.1f));
            Box(_root, "Shutter lock", _brass, V(s + 0.5f, 1.585f, -0.125f), V(0.06f, 0.08f, 0.02f), V(0f, 0f, -1.1f));
        }

        // The striped awning on its steel arms, the fascia board over it, the sign lamps, the blade sign and the alarm box.
        private static void AwningAndSigns()
        {
            Color gilt = new Color(0.95f, 0.78f, 0.4f), ivory = new Color(0.93f, 0.89f, 0.78f);
            Transform aw = new GameObject("Awning").transform; aw.SetParent(_root, false);
            const float tilt = 0.31415927f; float ct = Mathf.Cos(tilt), st = Mathf.Sin(tilt);
            // The awning's pivot sits at the middle of its 1.25 m depth along the slope. 0.625 is
            // half of that, and the tilt is 0.314 rad, the 18 degrees of the rotation, so the back
            // edge meets the wall at height 3.12.
            aw.localPosition = V(0f, 3.12f - 0.625f * st, -0.625f * ct); aw.localRotation = Quaternion.Euler(-18f, 0f, 0f);
            // Sixteen stripes of 0.55 m fill the 8.8 m span from -4.4 to 4.4. The stripes
            // alternate between two canvas materials.
            for (int i = 0; i < 16; i++) Box(aw, "Awning stripe", i % 2 == 0 ? _canvasG : _canvasC, V(-4.4f + 8.8f * (i + 0.5f) / 16f, 0f, 0f), V(0.552f, 0.035f, 1.25f));
            // bz and fz are the awning's lower front edge: the full 1.25 m depth down the same
            // slope. The valance hangs from that edge.
            float bz = 3.12f - 1.25f * st, fz = -1.25f * ct;
            Deco(_root, "Awning valance", _canvasG, V(-4.4f, bz - 0.26f, fz - 0.02f), V(4.4f, bz, fz + 0.01f));
            Text("WATCHES  ·  DIAMONDS  ·  REPAIRS", V(0f, bz - 0.13f, fz - 0.03f), 0f, 0.12f, ivory, null);
            foreach (int sd in new[] { -1, 1 }) Box(_root, "Awning arm", _darkSteel, V(sd * 4.35f, 3.12f - 0.625f * st - 0.18f, -0.625f * ct), V(0.025f, 0.025f, 1.3125f), V(-32f, 0f, 0f));
            // a fascia board over it with a gilt border, standing just proud of the wall.
            Deco(_root, "Fascia board", _green, V(-4f, 3.24f, -0.09f), V(4f, 4.02f, 0f));
            Deco(_root, "Fascia gilt", _brass, V(-4f, 3.24f, -0.1f), V(4f, 3.27f, -0.085f));
            Deco(_root, "Fascia gilt", _brass, V(-4f, 3.99f, -0.1f), V(4f, 4.02f, -0.085f));
            Deco(_root, "Fascia gilt", _brass, V(-4f, 3.24f, -0.1f), V(-3.97f, 4.02f, -0.085f)); Deco(_root, "Fascia gilt", _brass, V(3.97f, 3.24f, -0.1f), V(4f, 4.02f, -0.085f));
            Text("HOLLIS FINE JEWELRY", V(0f, 3.68f, -0.11f), 0f, 0.40f, gilt, null);
            Text("EST. 1961", V(0f, 3.36f, -0.11f), 0f, 0.12f, ivory, null);
            // three sign lamps across the fascia.
            foreach (float lx in new float[] { -2.9f, 0f, 2.9f }) { Deco(_root, "Sign lamp arm", _darkSteel, V(lx - 0.015f, 4.07f, -0.5f), V(lx + 0.015f, 4.1f, 0f)); Box(_root, "Sign lamp shade", _darkSteel, V(lx, 4.04f, -0.52f), V(0.22f, 0.08f, 0.16f), V(-25f, 0f, 0f)); LampGlass(_root, "Sign lamp bulb", _glow, V(lx, 4f, -0.5f), V(0.14f, 0.02f, JambW), V(-25f, 0f, 0f)); }
            // a blade sign on the left corner with lettering on both faces, and an alarm box on the right.
            Deco(_root, "Blade sign bracket", _darkSteel, V(-4.33f, 3.95f, -1f), V(-4.27f, 3.98f, 0f));
            Deco(_root, "Blade sign", _green, V(-4.33f, 3.3f, -0.95f), V(-4.27f, 3.92f, -0.15f));
            Deco(_root, "Blade sign gilt", _brass, V(-4.335f, 3.3f, -0.95f), V(-4.265f, 3.33f, -0.15f));
            Box(_root, "Blade sign stone", _diamond, V(-4.3f, 3.76f, -0.55f), V(0.075f, 0.12f, 0.12f), V(45f, 0f, 0f));
            Text("HOLLIS", V(-4.34f, 3.5f, -0.55f), AwayRun, 0.13f, gilt, null);
            Text("HOLLIS", V(-4.26f, 3.5f, -0.55f), -90f, 0.13f, gilt, null);
            Deco(_root, "Alarm box", _red, V(4.15f, 3.3f, -0.12f), V(4.45f, ShopCeil, 0f));
            Cyl(_root, "Alarm bell", _brass, V(4.15f + 0.15f, 3.45f, -0.12f - 0.01f), 0.16f, 0.02f, V(90f, 0f, 0f));
        }

        // MARK: - The second storey - model room and kept door

        // The upstairs windows: the burst one on the left, burnt out, and the unbroken one on the right.
        private static void UpperFront()
        {
            foreach (var run in new[] { (EscX0, EscX1, true), (1.5f, RightX1, false) })
            {                                                  // each a sill stone, a lintel stone, a frame and a board over the inside sill
                float x0 = run.Item1, x1 = run.Item2;
                Material stone = run.Item3 ? _charcoal : _cream;
                Deco(_root, "Upstairs sill stone", _coping, V(x0 - 0.08f, 4.92f, -0.08f), V(x1 + 0.08f, 5f, WallT));
                Deco(_root, "Upstairs lintel stone", _coping, V(x0 - JambW, UpHead, -0.03f), V(x1 + JambW, 6.6699996f, 0.02f));
                Deco(_root, "Window frame", stone, V(x0, 5f, JambW), V(x0 + 0.07f, UpHead, StockDoorX0));
                Deco(_root, "Window frame", stone, V(x1 - 0.07f, 5f, JambW), V(x1, UpHead, StockDoorX0));
                Deco(_root, "Window frame", stone, V(x0, 6.3799996f, JambW), V(x1, UpHead, StockDoorX0));
                Deco(_root, "Window frame", stone, V(x0, 5f, JambW), V(x1, 5.035f, StockDoorX0));
                Deco(_root, "Window board", run.Item3 ? _charcoal : _walnutTop, V(x0 - 0.06f, 4.96f, 0.28f), V(x1 + 0.06f, 5.005f, 0.37f));
            }
            // the meeting rail of the unbroken sash.
            Deco(_root, "Sash meeting rail", _cream, V(1.5f, 5.6949997f, 0.16f), V(RightX1, 5.755f, StockDoorX0));
            // what is left of the burst sash.
            Box(_root, "Sash, burnt", _charcoal, V(-3.25f, 6.1f, StockDoorX0), V(0.06f, SillY, FloorLift), V(0f, 0f, 8f)); Box(_root, "Sash, burnt", _charcoal, V(-1.56f, 5.25f, 0.18f), V(FloorLift, 0.45f, FloorLift), V(0f, 0f, -12f));
            Box(_root, "Sash rail, burnt", _charcoal, V(-3f, 6.29f, 0.17f), V(0.42f, 0.045f, 0.045f), V(0f, 0f, -9f));
            // soot up the wall around the burst window and on its reveals, the curtains burnt.
            Deco(_root, "Soot over the window", _soot, V(-3.45f, 6.45f, -0.006f), V(-1.35f, 7.45f, 0f));
            Deco(_root, "Soot on the reveal", _soot, V(-3.30f, 5.04f, 0f), V(-3.294f, 6.45f, WallT));
            Deco(_root, "Soot on the reveal", _soot, V(-1.506f, 5.04f, 0f), V(-1.50f, 6.45f, WallT));
            Deco(_root, "Soot on the reveal", _soot, V(-3.30f, 6.444f, 0f), V(-1.50f, 6.45f, WallT));
            Deco(_root, "Soot over the window, inside", _soot, V(-3.3999999f, 6.45f, 0.31300002f), V(RoomX0, 6.7999997f, 0.316f));
            Deco(_root, "Curtain rod", _darkSteel, V(-3.5f, 6.5499997f, 0.35000002f), V(-1.3f, 6.575f, 0.375f));
            Box(_root, "Curtain, burnt to a rag", _charcoal, V(-3.26f, 6.0699997f, 0.37f), V(0.22f, 0.96f, 0.012f), V(0f, 0f, 3f));
            Box(_root, "Curtain, burnt to a rag", _charcoal, V(-1.55f, 6.1899996f, 0.37f), V(0.16f, 0.72f, 0.012f), V(0f, 0f, -4f));
            Color gilt = new Color(0.95f, 0.78f, 0.4f);
            Text("HOLLIS & SON", V(0f, 5.9f, -0.02f), 0f, 0.22f, gilt, null);
            Text("DIAMOND MERCHANTS", V(0f, 5.55f, -0.02f), 0f, 0.1f, gilt, null);
        }

        // The two window beds behind the show windows: the smashed one left in disarray, the other still dressed.
        private static void WindowBeds()
        {
            foreach (int s in new[] { -1, 1 })
            {
                bool smashed = s < 0;
                float c0 = smashed ? -4f : 0.95f, c1 = smashed ? -0.95f : 4f;
                // smashed is true only for s = -1, so the left bed is the one in disarray.
                Transform pc = Piece(smashed ? "Window bed (the smashed window)" : "Window bed", Vector3.zero, 0f);
                Transform body = Solid(pc, "Window bed walnut", _walnut, V(c0, 0f, PerchAside), V(c1, SillY, 1.12f));
                Deco(pc, "Window bed velvet", _velvet, V(c0, SillY, PerchAside), V(c1, 0.57f, 1.12f));   // the stuffed top
                Deco(pc, "Window bed skirt", _velvet, V(c0, 0.03f, 1.12f), V(c1, SillY, 1.135f));
                Deco(pc, "Window bed brass edge", _brass, V(c0, 0.53000003f, 1.12f), V(c1, 0.57f, 1.14f));   // the gilt front edge
                const float topY = 0.57f;
                if (smashed)
                {
                    Bust(pc, V(c0 + 0.6f, topY, 0.7f), 1.0f, false, 70f);
                    Bust(pc, V((c0 + c1) / 2f + 0.2f, topY, 0.85f), LineOverSill, false, -1f);
                    Bust(pc, V(c1 - 0.55f, topY, 0.6f), 1.0f, false, 200f);
                    RingCone(pc, V(c0 + 1.3f, topY, 0.5f), false, true);
                    Box(pc, "Display tray, upended", _velvetNavy, V(c1 - HoleX1, topY + FloorLift, 0.75f), V(0.30f, 0.025f, 0.20f), V(0f, 35f, 62f));
                }
                else
                {
                    float[] xs = { c0 + 0.55f, (c0 + c1) / 2f, c1 - 0.55f };
                    for (int i = 0; i < 3; i++) Bust(pc, V(xs[i], topY, 0.8f), i == 1 ? LineOverSill : 1.0f, true, -1f);
                    RingCone(pc, V(xs[0] + 0.48f, topY, 0.55f), true, false);
                    RingCone(pc, V(xs[2] - 0.48f, topY, 0.55f), true, false);
                    WatchPillow(pc, V(xs[1] + 0.52f, topY, 0.5f));
                }
                // The body is the only solid handed to Seal. Only the left, smashed bed is kept in
                // _front.
                var sb = Seal(pc, SwingBreakable.Stuff.Wood, _walnut, new[] { body });
                if (smashed) _front = sb;
            }
        }

        // The two showcases side by side in the middle of the shop, and a ring tray dropped on the floor.
        private static void Showcases()
        {
            Showcase("Showcase (left)", -2.25f, 0.15f, 3.1f, SafeZ0, 1);
            Showcase("Showcase (right)", 0.15f, 2.45f, 3.1f, SafeZ0, 2);
            Box(_root, "Ring tray, dropped", _velvetNavy, V(-1.1f, 0.016f, 2.75f), V(0.34f, 0.03f, 0.22f), V(180f, 30f, 0f));
        }

        private static void Showcase(string name, float x0, float x1, float z0, float z1, int seed)
        {
            Transform pc = Piece(name, Vector3.zero, 0f);
            Transform body = Solid(pc, "Showcase walnut", _walnut, V(x0, 0f, z0), V(x1, 0.62f, z1));
            Deco(pc, "Showcase kick", _black, V(x0 - 0.005f, 0f, z0 - 0.005f), V(x1 + 0.005f, 0.07f, z1 + 0.005f));
            Deco(pc, "Showcase deck velvet", _velvet, V(x0 + 0.02f, 0.62f, z0 + 0.02f), V(x1 - 0.02f, 0.62f + 0.015f, z1 - 0.02f));
            foreach (float px in new[] { x0, x1 - 0.025f }) foreach (float pz in new[] { z0, z1 - 0.025f })
                {
                    Deco(pc, "Showcase post brass", _brass, V(px, 0.62f, pz), V(px + 0.025f, 0.98f, pz + 0.025f));
                }

            Deco(pc, "Showcase rail brass", _brass, V(x0, 0.95500004f, z0), V(x1, 0.98f, z0 + 0.025f)); Deco(pc, "Showcase rail brass", _brass, V(x0, 0.95500004f, z1 - 0.025f), V(x1, 0.98f, z1));   // front and back
            Deco(pc, "Showcase rail brass", _brass, V(x0, 0.95500004f, z0), V(x0 + 0.025f, 0.98f, z1)); Deco(pc, "Showcase rail brass", _brass, V(x1 - 0.025f, 0.95500004f, z0), V(x1, 0.98f, z1));   // the two ends
            Deco(pc, "Showcase light", _strip, V(x0 + 0.04f, 0.94f, z1 - 0.057f), V(x1 - 0.04f, 0.952f, z1 - 0.033f));   // a light strip inside the back
            // The missing front pane is centred on mx, at most 0.6 each side, or 20% of the width
            // on narrow cases. For 2.4 m that is min(0.6, 0.48) = 0.48, which leaves a 0.96 m
            // hole.
            float mx = (x0 + x1) / 2f, gap = Mathf.Min(0.6f, (x1 - x0) * 0.2f);   // the gap where the front glass is missing
            CaseGlass(pc, "Showcase glass", V(x0 + 0.025f, 0.62f + 0.015f, z1 - 0.0165f), V(x1 - 0.025f, 0.95500004f, z1 - 0.0085f)); CaseGlass(pc, "Showcase glass", V(x0 + 0.025f, 0.62f + 0.015f, z0 + 0.0085f), V(mx - gap, 0.95500004f, z0 + 0.0165f));
            CaseGlass(pc, "Showcase glass", V(mx + gap, 0.62f + 0.015f, z0 + 0.0085f), V(x1 - 0.025f, 0.95500004f, z0 + 0.0165f)); CaseGlass(pc, "Showcase glass", V(x0 + 0.0085f, 0.62f + 0.015f, z0 + 0.025f), V(x0 + 0.0165f, 0.95500004f, z1 - 0.025f));   // ends
            CaseGlass(pc, "Showcase glass", V(x1 - 0.0165f, 0.62f + 0.015f, z0 + 0.025f), V(x1 - 0.0085f, 0.95500004f, z1 - 0.025f));
            float cz = (z0 + z1) / 2f;
            // The tray count is one per 0.5 m of deck after a 0.2 m margin, and never fewer than 2
            // so the Lerp below never divides by zero. For a 2.4 m case, (2.4-0.2)/0.5 = 4.4
            // floors to 4.
            int n = Mathf.Max(2, Mathf.FloorToInt((x1 - x0 - 0.2f) / 0.5f));
            for (int i = 0; i < n; i++)
            {
                // One tray slot, seed % n, is left empty. Seeds 1 and 2 empty different slots in
                // the two cases.
                if (i != seed % n)
                {
                    // About one tray in four is tilted, chosen from i + seed so the two cases
                    // differ.
                    bool tilt = (i + seed) % 4 == 1;
                    // With n >= 2, i/(n-1) runs from 0 to 1, so the first and last trays sit WallT
                    // in from each end.
                    float tx = Mathf.Lerp(x0 + WallT, x1 - WallT, i / (n - 1f));
                    Transform tray = Box(pc, "Ring tray, empty", _velvetNavy, V(tx, 0.65f + (tilt ? 0.04f : 0f), cz), V(0.22f, 0.03f, 0.34f), tilt ? V(28f, 15f, 0f) : V(0f, i * 7f % 9f - 4f, 0f));
                    // The slot sizes and positions are in the tray's local space, so they scale
                    // with the 0.22 x 0.03 x 0.34 box.
                    for (int j = 0; j < 3; j++)                // three slots across the tray
                        Box(tray, "Ring slot", _black, V(-0.3f + 0.3f * j, 0.52f, 0f), V(0.06f, JambW, 0.9f));
                }
            }

            Seal(pc, SwingBreakable.Stuff.Wood, _walnut, new[] { body });
        }

        // Walnut wall cases down either side, and a framed certificate on the left wall.
        private static void WallCases()
        {
            WallCase("Wall case (left)", -1, 1.3f, 5.3f, false, 1);
            WallCase("Wall case (right front)", 1, 1.3f, 3.1f, true, 0);
            Deco(_root, "Certificate frame", _black, V(-4.188f, 2.38f, 2.9f), V(-4.16f, 2.9f, 3.6f));
            Deco(_root, "Certificate", _card, V(-4.16f, 2.42f, 2.94f), V(-4.155f, 2.86f, 3.56f));
            Text("GIA", V(-4.15f, 2.74f, 3.25f), -90f, 0.11f, new Color(0.15f, 0.12f, 0.1f), null);
            Text("GRADUATE GEMOLOGIST", V(-4.15f, 2.56f, 3.25f), -90f, 0.04f, new Color(0.15f, 0.12f, 0.1f), null);
        }

        // One walnut wall case: a cabinet base, a back and top, glass shelves, glass doors with gilt stiles (one door gone), drawer fronts, empty watch boxes and bare necklace stands.
        private static void WallCase(string name, int side, float z0, float z1, bool burns, int smashedAt)
        {
            // facex and backx are the smaller and larger of the two x values, so the boxes below
            // get min/max corners on either side. side is -1 for the left wall and 1 for the
            // right.
            float inner = side * InX, outer = side * ShopCeil, facex = Mathf.Min(inner, outer), backx = Mathf.Max(inner, outer);
            Transform pc = Piece(name, Vector3.zero, 0f);
            Transform body = Solid(pc, "Wall case cabinet", _walnut, V(facex, 0f, z0), V(backx, 0.9f, z1));
            // On the left side facex is the wall end, and on the right backx is, so the 0.03 thick
            // back panel always starts at the wall.
            float backX = side < 0 ? facex : backx - 0.03f;     // the back panel stands against the wall
            Transform side2 = Solid(pc, "Wall case back", _walnut, V(backX, 0.9f, z0), V(backX + 0.03f, 2.2f, z1));
            Transform topt = Solid(pc, "Wall case top", _walnut, V(facex, 2.14f, z0), V(backx, 2.2f, z1));
            Deco(pc, "Wall case end", _walnut, V(facex, 0.9f, z0), V(backx, 2.14f, z0 + 0.03f));
            Deco(pc, "Wall case end", _walnut, V(facex, 0.9f, z1 - 0.03f), V(backx, 2.14f, z1));
            foreach (float sy in new[] { 1.32f, 1.72f })        // two glass shelves
                CaseGlass(pc, "Glass shelf", V(facex + 0.04f, sy, z0 + 0.03f), V(backx - 0.02f, sy + 0.012f, z1 - 0.03f));
            // the glass doors along the case, every seam a gilt stile, one door missing.
            float outerFace = outer - side * 0.012f;   // the doors' x
            int nd = Mathf.Max(1, Mathf.RoundToInt((z1 - z0) / 1.3f));
            for (int i = 0; i < nd; i++)
            {
                float a = Mathf.Lerp(z0 + 0.03f, z1 - 0.03f, i / (float)nd), b = Mathf.Lerp(z0 + 0.03f, z1 - 0.03f, (i + 1) / (float)nd);
                // Stiles go only on inner seams (i > 0), so a case of nd doors gets nd-1 stiles
                // and none doubles the end panels.
                if (i != smashedAt)
                    CaseGlass(pc, "Case door glass", V(outerFace - 0.004f, 0.93f, a + 0.01f), V(outerFace + 0.004f, RoomDoorH, b - 0.01f));
                if (i > 0)
                    Deco(pc, "Case stile brass", _brass, V(outerFace - 0.012f, 0.9f, a - 0.012f), V(outerFace + 0.012f, 2.14f, a + 0.012f));
                for (int k = 0; k < 2; k++)                 // two drawers under each door
                {
                    float dy = 0.30f + 0.36f * k;
                    Deco(pc, "Drawer line", _black, V(outer - side * 0.004f - 0.003f, dy + 0.17f, a + 0.02f), V(outer - side * 0.004f + 0.003f, dy + 0.18f, b - 0.02f));
                    Box(pc, "Drawer knob", _brass, V(outer + side * -0.015f, dy, (a + b) / 2f), V(0.03f, 0.03f, 0.03f));
                }

                Box(pc, "Watch box, empty", _velvetNavy, V((facex + backx) / 2f, 1.38f, Mathf.Lerp(a, b, 0.35f)), V(0.12f, 0.09f, 0.12f), V(0f, 20f * i, 0f));
                Box(pc, "Necklace stand, bare", _velvet, V((facex + backx) / 2f, 1.86f, Mathf.Lerp(a, b, 0.7f)), V(0.03f, 0.26f, 0.03f));
            }

            // Only a case marked burns is sealed as a breakable and returns here. Any other case
            // gets soot on its glass instead and no Seal call, so it has no breakable wrapper.
            if (burns)
            {
                Seal(pc, SwingBreakable.Stuff.Wood, _walnut, new[] { body, side2, topt });
                return;
            }
            Deco(pc, "Soot on the glass", _soot, V(outerFace - side * 0.006f - 0.002f, 1.9f, z0 + FloorLift), V(outerFace - side * 0.006f + 0.002f, 2.12f, z1 - FloorLift));
        }
    }
}
