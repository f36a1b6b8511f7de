/*
 * Builds scene geometry from boxes, cylinders, slabs and merged meshes, each parented under a
 * group transform. The small prop builders dress a transform the caller supplies, with every part
 * placed relative to its origin, so the caller positions the whole prop by moving that transform.
 * ControlRoom and Shaft build complete areas under groups of _in. As they go they write static
 * state that other code reads: window and catwalk points, the post lists, the control pane
 * collider and the Lift's car, body and stops. Shaft sets Lift.car and Lift.body before calling
 * Lift.Snap, and its buttons read Lift state through closures each time they are queried.
 */
namespace Swing.UnityPort
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Random = UnityEngine.Random;

    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Parts stack from the origin upward. The body spans y 0.25 to 0.85, and the top, 0.04
        /// thick and centred at 0.87, sits exactly on it. The drawer fronts sit at z 0.252, just
        /// past the body's front face at 0.25.
        /// </summary>
        static void ToolCart(Transform t)
        {
            // a rolling steel tool trolley: three drawers, a top, casters,
            // a handle, a spanner on top
            Box(t, "Cart body", _steelRed, new Vector3(0, 0.55f, 0), new Vector3(0.9f, 0.6f, 0.5f), default, false, true);
            // The top is 0.05 wider and deeper than the body, so it overhangs on every side.
            Box(t, "Cart top", _galv, new Vector3(0, 0.87f, 0), new Vector3(0.95f, 0.04f, 0.55f), default, false);
            // Three drawer fronts at y 0.38, 0.55 and 0.72, 0.17 apart.
            for (int c = 0; c < 3; c++)
                Box(t, "Cart drawer", _steelDark, new Vector3(0, 0.38f + c * 0.17f, 0.252f), new Vector3(0.8f, 0.02f, 0.01f), default, false);
            // One caster near each corner, at x ±0.38 and z ±0.2, inside the 0.9 by 0.5 footprint.
            foreach (Vector3 w in new Vector3[] {
                new Vector3(-0.38f, 0.08f, -0.2f), new Vector3(0.38f, 0.08f, -0.2f),
                new Vector3(-0.38f, 0.08f, 0.2f), new Vector3(0.38f, 0.08f, 0.2f) })
                Box(t, "Caster", _rubber, w, new Vector3(0.06f, 0.14f, 0.12f), default, false);
            Box(t, "Cart handle", _galv, new Vector3(0.52f, 0.9f, 0), new Vector3(0.04f, 0.04f, 0.45f), default, false);
            // The top surface is at 0.89, so the 0.02-thick spanner centred at 0.9 rests on it,
            // yawed 25° about y.
            Box(t, "Spanner", _steel, new Vector3(-0.15f, 0.9f, 0.05f), new Vector3(0.3f, 0.02f, 0.05f),
                new Vector3(0, 25, 0), false);
        }

        /// <summary>
        /// The lying flag picks the rotation, offset and paint together. When lying, the body is
        /// rolled 90° about x and shifted to z -0.7. The cap gets the same rotation so it stays on
        /// the cylinder's end. The tag is added only when standing.
        /// </summary>
        static void Cylinder(Transform t, bool lying)
        {
            Vector3 r = lying ? new Vector3(90, 0, 0) : Vector3.zero;
            Vector3 p = lying ? new Vector3(0, 0.12f, -0.7f) : Vector3.zero;
            Cyl(t, "Gas cylinder", lying ? _signYellow : _paintGreen,
                p, 0.24f, YColRank, r, false, true);
            Cyl(t, "Cylinder cap", _galv,
                lying ? new Vector3(0, 0.12f, FinSink) : new Vector3(0, YColRank, 0),
                0.12f, 0.14f, r, false);
            if (!lying)
                Box(t, "Cylinder tag", _signWhite, new Vector3(0, 1.05f, 0.125f), new Vector3(0.1f, 0.14f, 0.01f), default, false);
        }

        /// <summary>
        /// Every part scales with w, h and d. The body is centred at h/2 so its base rests on the
        /// origin. For w = 1 the straps fall at x ±0.3.
        /// </summary>
        static void Crate(Transform t, float w, float h, float d)
        {
            Box(t, "Crate", Std("DamCrate", 0x8A6A41, 0.9f), new Vector3(0, h * 0.5f, 0),
                new Vector3(w, h, d), default, false, true);
            // The stencil sits 0.003 in front of the face at d/2 so it does not render in the same
            // plane as the crate.
            Box(t, "Crate stencil", _signBlack, new Vector3(0, h * 0.55f, d * 0.5f + 0.003f),
                new Vector3(w * 0.6f, h * 0.18f, 0.005f), default, false);
            // Each strap is 0.01 taller and deeper than the crate, so it wraps over the top and
            // both faces.
            foreach (float s in new float[] { -1, 1 })
                Box(t, "Crate strap", _steelDark, new Vector3(s * w * 0.3f, h * 0.5f, 0),
                    new Vector3(0.05f, h + 0.01f, d + 0.01f), default, false);
        }

        /// <summary>
        /// A 90° turn about z lays each cylinder's axis along x. The flanges and the cable then
        /// share that axis at y 0.55.
        /// </summary>
        static void Reel(Transform t)
        {
            // a cable reel: two wooden flanges and a wrap of grey cable
            foreach (float s in new float[] { GiantMidZ, SearchLampR })
                Cyl(t, "Reel flange", Std("DamReelWood", 0x7A5A36, 0.9f), new Vector3(s, 0.55f, 0),
                    1.1f, 0.06f, new Vector3(0, 0, 90), false, true);
            Cyl(t, "Reel cable", _cable, new Vector3(-0.27f, 0.55f, 0), 0.85f, 0.54f, new Vector3(0, 0, 90), false);
        }

        /// <summary>
        /// Three thin layers stacked upward, at heights 0.006, 0.014 and 0.02. The clip at z 0.14
        /// sits near the board's edge at 0.16.
        /// </summary>
        static void Clipboard(Transform t)
        {
            Box(t, "Clipboard", Std("DamClipboard", 0x6B4A2E, FinSink), new Vector3(0, 0.006f, 0), new Vector3(0.23f, LightFloorLift, 0.32f), default, false);
            Box(t, "Paper", _signWhite, new Vector3(0, 0.014f, -0.01f), new Vector3(0.21f, 0.004f, SearchLampR), default, false);
            Box(t, "Clip", _galv, new Vector3(0, 0.02f, 0.14f), new Vector3(0.1f, LightFloorLift, 0.03f), default, false);
        }


        /// <summary>
        /// Along x the room runs from e on the window side to w on the back wall. Along z it runs
        /// from fz to Ring1. The floor band runs from 9.12 to CtrlFloor, and the ceiling sits at
        /// CtrlCeil. The floor and ceiling slabs extend one unit past fz and Ring1 so they run into
        /// the end walls.
        /// </summary>
        static void ControlRoom()
        {
            Transform t = Group("Control room", _in);
            float e = Tc.x + 12.7f;
            float w = -40.2f;
            float fz = 3f;
            Slab(t, "Control room floor", _floor, new Vector3(e, 9.120001f, fz - 1),
                new Vector3(w, CtrlFloor, Ring1 + 1));
            Slab(t, "Control room ceiling", _concDark, new Vector3(e - 0.8f, CtrlCeil, fz - 1),
                new Vector3(w, 13.7f, Ring1 + 1));
            Deco(t, "Control room ceiling skin", _ceiling, new Vector3(e, 13.28f, fz),
                new Vector3(w, CtrlCeil, Ring1));
            Wall(t, "Control room end", _concWall, new Vector3(e - 0.8f, 9.120001f, fz - 1), new Vector3(w, 13.7f, fz));
            Wall(t, "Control room end", _concWall, new Vector3(e - 0.8f, 9.120001f, Ring1), new Vector3(w, 13.7f, Ring1 + 1));
            // The back wall is split in three so it leaves a 1.2-wide opening from z 11.9 to 13.1.
            // The third piece is the lintel above y 11.72. The 1.14 by 2.16 door and the sill slab
            // fill that opening.
            Wall(t, "Control room back", _concWall, new Vector3(w, 9.120001f, fz - 1), new Vector3(w + ShaftT, 13.7f, 11.9f));
            Wall(t, "Control room back", _concWall, new Vector3(w, 9.120001f, 13.1f), new Vector3(w + ShaftT, 13.7f, Ring1 + 1));
            Wall(t, "Control room back", _concWall, new Vector3(w, 11.72f, 11.9f), new Vector3(w + ShaftT, 13.7f, 13.1f));
            SwingDoor(t, "Control room door", new Vector3(w + 0.2f, CtrlFloor, 11.93f), Vector3.forward, Vector3.left,
                1.14f, 2.16f, _door, false, ShaftT);
            Slab(t, "Control room door sill", _floor, new Vector3(w, 9.120001f, 11.9f), new Vector3(w + ShaftT, CtrlFloor, 13.1f));
            // Centred between e and Tc.x + RIn, with width equal to their distance plus ShaftT, so
            // the soffit bridges that whole gap.
            Box(t, "Control room soffit", _concDark, new Vector3((e + Tc.x + RIn) * 0.5f, 8.92f, 10),
                new Vector3(Mathf.Abs(Tc.x + RIn - e) + ShaftT, ShaftT, Ring1 - fz + 2), default, false);

            // The glass runs as a straight slope from a bottom edge (x0, y0) to a top edge (x1,
            // y1). It is modelled as a box whose height is the slope length, rotated about z.
            float x0 = e + 0.3f, y0 = 9.900001f;
            float x1 = e - FinSink, y1 = 13.25f;
            // len is the hypotenuse of the run and the 3.35 rise from 9.9 to 13.25.
            float len = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // The tilt is measured from vertical. For example, if x1 were 0.5 less than x0, ang
            // would be atan2(0.5, 3.35), about 8.5°. Rotating the box's height axis by that angle
            // lays it along the slope.
            float ang = Mathf.Atan2(x0 - x1, y1 - y0) * Mathf.Rad2Deg;
            Vector3 c = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (fz + Ring1) * 0.5f);
            Box(t, "Window sill", _concDark, new Vector3(e + 0.15f, 9.71f, (fz + Ring1) * 0.5f),
                new Vector3(0.5f, 0.38f, Ring1 - fz), default, true);
            Box(t, "Window head", _concDark, new Vector3(x1 + 0.3f, 13.45f, (fz + Ring1) * 0.5f),
                new Vector3(YColRank, ShaftT, Ring1 - fz + ShaftT), default, true);
            // The same centre c and angle ang place the pane and each mullion, so they stay
            // aligned. _ctrlPane holds whatever Collider the returned pane carries, and
            // GetComponent gives null if it has none.
            Transform pane = Box(t, "Control room glass~nomerge", _glassControl, c, new Vector3(0.04f, len, Ring1 - fz), new Vector3(0, 0, ang), true, false);
            GlassCentre(_glassControl, W((e + w) * 0.5f, 11.41f, (fz + Ring1) * 0.5f));
            _ctrlPane = pane.GetComponent<Collider>();
            _ctrlGlassHome = W((e + w) * 0.5f, 11.41f, (fz + Ring1) * 0.5f);
            // The loop runs i from 0 to 6 inclusive, giving seven mullions and six bays. The first
            // mullion lies at fz and the last at Ring1.
            for (int i = 0; i <= 6; i++)
                Box(t, "Window mullion", _steelDark, new Vector3(c.x, c.y, fz + i * (Ring1 - fz) / 6), new Vector3(0.08f, len, 0.08f),
                    new Vector3(0, 0, ang), false);
            ControlRoomWindow = W(c);
            // The window normal is Vector3.left turned by the same ang as the glass, so it stays
            // perpendicular to the sloped pane.
            Vector3 nl = Dir(Quaternion.Euler(0, 0, ang) * Vector3.left);
            ControlRoomWindowNormal = nl.normalized;
            Box(t, "Window rail", _galv, new Vector3(e + 0.55f, 10.52f, (fz + Ring1) * 0.5f), new Vector3(0.05f, 0.05f, Ring1 - fz - 0.2f), default, false);
            // Posts start 0.5 in from fz and repeat every 2.3 while z stays below Ring1.
            for (float z = fz + 0.5f; z < Ring1; z += 2.3f)
                Box(t, "Rail post", _galv, new Vector3(e + 0.55f, 10.02f, z), new Vector3(0.05f, 1, 0.05f), default, false);

            // the console: a metal desk with screens tilted back on its top, and chairs behind it
            float mx = -44.7f;
            Box(t, "Console", _desk, new Vector3(mx, 9.92f, 10), new Vector3(1.2f, 0.8f, 11.6f), default, true);
            Box(t, "Console top", _blackPaint, new Vector3(mx, 10.34f, 10), new Vector3(1.3f, 0.05f, 11.7f), default, false);
            // Screens start at z 4.9 and step 1.25 until FinBU is reached. Each is tilted -12°
            // about z.
            for (float zz = 4.9f; zz < FinBU; zz += 1.25f)
                Box(t, "Console screen", _monitor, new Vector3(mx - 0.15f, 10.67f, zz),
                    new Vector3(0.05f, 0.42f, FinSink), new Vector3(0, 0, -12), false); // screens tilted back
            // Chairs sit 1.1 behind the console in +x, spaced 2.4 apart along z.
            for (float zz = CorrHB; zz < DishR; zz += 2.4f)
                Box(t, "Chair", _blackPaint, new Vector3(mx + 1.1f, 9.97f, zz), new Vector3(0.55f, 0.9f, 0.55f), default, false);

            // At w - 0.03 and w - 0.04 these panels sit just in front of the back wall's face at
            // w, on the room side.
            foreach (float cz in new float[] { 4.4f, 7.2f, 10, 14.6f })
                Box(t, "Back light", _backlight, new Vector3(w - 0.03f, 11.42f, cz), new Vector3(0.04f, 2.6f, 1.6f),
                    default, false);
            foreach (float cz in new float[] { 5.8f, CableLat, 16.1f })
                Box(t, "Wall screen", _monitor, new Vector3(w - 0.04f, 11.72f, cz),
                    new Vector3(0.04f, 1.2f, 0.9f), default, false);
            FloorPaint(t, _floor, e, fz, w, Ring1, CtrlFloor, 0.006f);
            // Each lamp is a visible tube plus a Fitting in the "control" group. The same key
            // names the zone added below.
            foreach (float cz in new float[] { 6, 10, MegY1 })
            {
                Box(t, "Control lamp", _tube, new Vector3(-43f, 13.25f, cz), new Vector3(1.2f, 0.04f, 0.14f), default, false);
                Fitting("control", new Vector3(-42.5f, 12.900001f, cz), 9, 1.1f, new Color(0.75f, 0.86f, 1f), false);
            }
            // The zone starts at 9.32, 0.2 above the floor slab's underside, and runs up to
            // CtrlCeil across the room's full x and z span.
            AddZone("control", new Vector3(e - 0.8f, 9.320001f, fz), new Vector3(w, CtrlCeil, Ring1));

            Stencil(t, new Vector3(w - 0.03f, 12.85f, 9.5f), Vector3.left, SchBaitLen, null, new Color(FinSink, 0.82f, 1f), "AREA 7 · RECEIVER CONTROL");

            // standing posts
            WindowPosts.Clear();
            // WindowPosts is cleared before refilling so a rebuild replaces its entries. With fz
            // at 3, the six posts fall at z 4.2, 6.52, 8.84, 11.16, 13.48 and 15.8, each 1.1 in
            // from the window line at e and numbered 1 to 6 in its label.
            for (int i = 0; i < 6; i++)
                WindowPosts.Add(new Spot(W(e + 1.1f, CtrlFloor, fz + 1.2f + i * 2.32f), YawL(-1, 0),    // one by each window pane
                    "control room window " + (i + 1)));
            _insidePosts.Add(new Spot(W(mx + YColRank, CtrlFloor, 7.2f), YawL(-1, 0),      // console
                "control room, console"));
            _insidePosts.Add(new Spot(W(w - 0.9f, CtrlFloor, 12.5f), YawL(-1, 0),    // the door
                "control room, door"));
        }

        // =====================================================================
        // SHAFT CATWALKS AND THE LIFT
        // =====================================================================

        static void Shaft()
        {
            // The catwalks, lift tower, lift car, call buttons, bottom gate and dish-exit lamps
            // all go under one group.
            Transform t = Group("Shaft", _in);

            // catwalk rings at both levels, open where the lift lands
            List<Vector2> fov = new List<Vector2> { new Vector2(263, 277) };
            MeshB rail = new MeshB();
            foreach (float h in new float[] { Ring1, Ring2 })
            {
                MeshPiece(t, "Catwalk ring", _grating,
                    Annulus(Tc.x, Tc.y, 12.3f, 14.48f, h, 0.15f, fov, 5, "DamCatwalk"), true, false);
                // Brackets go every DishR degrees from 2.5°, except inside the SearchRange-to-280
                // window. Each one runs diagonally from radius 14.4, 1.2 below the deck, up to
                // radius 12.5 at the deck's underside.
                for (float a = 2.5f; a < 360; a += DishR)   // brackets under the deck
                    if (!AngleIn(a, SearchRange, 280))
                        Prism(rail, OnRing(a, 14.4f, h - 1.2f), OnRing(a, 12.5f, h - 0.15f), 0.05f);
                // A 1.1-tall post goes every 7.5° outside the gap. Rails run from a post to the
                // next angle n only when n also lies outside the gap, so no rail crosses the
                // opening. For example, j = 247.5 and n = 255 both pass, so that segment gets both
                // rails.
                for (float j = 0; j < 360; j += 7.5f) // posts, top rail and knee rail
                    if (!AngleIn(j, 262, 278))
                    {
                        float n = j + 7.5f;
                        Prism(rail, OnRing(j, 12.35f, h), OnRing(j, 12.35f, h + 1.1f), 0.03f);
                        if (!AngleIn(n, 262.5f, 278))
                        {
                            Prism(rail, OnRing(j, 12.35f, h + 1.1f), OnRing(n, 12.35f, h + 1.1f), 0.03f);
                            Prism(rail, OnRing(j, 12.35f, h + 0.55f), OnRing(n, 12.35f, h + 0.55f), 0.025f);
                        }
                    }
                // Colliders and floor pieces are made per DishR-degree slice. Each slice is tested
                // at a + 7.5 against the wider 255-to-285 window, so slices near the landing get
                // neither.
                for (float a = 0; a < 360; a += DishR) // rail colliders and floor pieces, slice by slice
                {
                    if (!AngleIn(a + 7.5f, 255, 285))
                    {
                        Transform rp = new GameObject("Ring rail").transform;
                        rp.SetParent(t, false);
                        Vector3 p = OnRing(a, 12.35f, h), q = OnRing(a + DishR, 12.35f, h);
                        Vector3 dir = q - p;
                        // The box collider is centred on the chord, 0.55 up, and 1.1 tall, so it
                        // covers y from h to h + 1.1, matching the posts' height.
                        rp.localPosition = (p + q) * 0.5f + Vector3.up * 0.55f;
                        rp.localRotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
                        rp.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.08f, 1.1f, dir.magnitude);
                        // each floor piece spans the catwalk from its inner edge out to the face
                        Vector3 u = Vector3.Min(OnRing(a, 12.3f, 0), OnRing(a + DishR, RIn, 0));
                        Vector3 v = Vector3.Max(OnRing(a, RIn, 0), OnRing(a + DishR, 12.3f, 0));
                        u = Vector3.Min(u, Vector3.Min(OnRing(a + DishR, 12.3f, 0), OnRing(a, RIn, 0)));
                        v = Vector3.Max(v, Vector3.Max(OnRing(a, 12.3f, 0), OnRing(a + DishR, RIn, 0)));
                        u.y = h - 0.15f; v.y = h;
                        FileFloor(u, v);
                    }
                }
                Slab(t, "Lift back plate", _grating, new Vector3(-63.75f, h - 0.15f, Tc.y - RIn + 0.05f),
                    new Vector3(-60.25f, h, -3.0500002f)); // the landing from the ring into the tower
                // Mirrored plates on each side of LiftU run from 1.32 out to YStartLat from the
                // tower's centre line.
                foreach (float side in new float[] { -1, 1 })
                    Slab(t, "Lift step plate", _grating, new Vector3(LiftU + side * 1.32f, h - 0.15f, -3.0500002f),
                        new Vector3(LiftU + side * YStartLat, h, -2)); // the tower's east and west extensions
                // Each sign's level text is chosen by whether h is above 20.
                Sign(t, OnRing(250, 14.44f, h + 1.5f), Inward(250), 0.12f, Look.Warning, new[] { "HOLD THE RAIL", h > 20 ? "LEVEL 4" : "LEVEL 2" });
                Sign(t, OnRing(290, 14.44f, h + 1.5f), Inward(290), 0.12f, Look.Notice, new[] { "LIFT", h > 20 ? "LEVEL 4" : "LEVEL 2" });
            }
            // Prisms from both rings accumulate in rail, so all the rails are built into a single
            // mesh once the loop ends.
            MeshPiece(t, "Catwalk rails", _steelYellow, rail.Build("DamCatwalkRails"), false, true);
            // TopCatwalk is the point at 0° on the upper ring, at radius 13.4.
            TopCatwalk = W(OnRing(0, 13.4f, Ring2)); TopCatwalkYaw = YawL(-1, 0);
            LightTop = W(Tc.x, DishV0, Tc.y);

            // The lift tower in steel: corner uprights with cross bracing every three units.
            MeshB tower = new MeshB();
            // The four uprights stand on a 3.1 by 3.1 footprint, from x -63.55 to -60.45 and z
            // -3.25 to -0.15.
            Vector3 b00 = new Vector3(-63.55f, 0, -3.25f), b10 = new Vector3(-60.45f, 0, -3.25f),
                    b01 = new Vector3(-63.55f, 0, -0.14999998f), b11 = new Vector3(-60.45f, 0, -0.14999998f);
            float towerH = 32.2f;
            foreach (Vector3 p in new[] { b00, b10, b01, b11 })
                Prism(tower, p, p + Vector3.up * towerH, 0.09f);
            // Bracing goes at h = 3, 6, … 30, ten levels, since 33 is not below 32.2. Each level
            // adds a horizontal member, a diagonal from the level below, and two lacing members.
            for (float h = 3; h < towerH; h += 3)
            {
                Prism(tower, b00 + Vector3.up * h, b10 + Vector3.up * h, 0.05f);
                Prism(tower, b00 + Vector3.up * (h - 3), b10 + Vector3.up * h, 0.035f);
                Prism(tower, b00 + Vector3.up * h, b01 + Vector3.up * h, 0.05f);   // lacing across the east face
                Prism(tower, b10 + Vector3.up * h, b11 + Vector3.up * h, 0.05f);  // lacing across the north face
            }
            // The final beam caps the tower top between b01 and b11.
            Prism(tower, b01 + Vector3.up * towerH, b11 + Vector3.up * towerH, 0.08f);
            MeshPiece(t, "Lift tower", _steelYellow, tower.Build("DamLiftTower"), true, true);
            // The 1.2-high machine is centred 0.6 above towerH, so it sits on the tower top.
            Box(t, "Lift machine", _steelDark, new Vector3(LiftU, towerH + 0.6f, -1.7f), new Vector3(3.2f, 1.2f, 3.2f), default, true);
            // the lift itself: an open steel cage riding in the tower
            Transform car = new GameObject("Lift car~nomerge").transform;
            car.SetParent(t, false);
            // The deck spans local y -0.12 to 0, so the car's origin lies on the walking surface.
            // The collider added below matches it exactly.
            Box(car, "Lift deck", _steel, new Vector3(0, -0.06f, 0), new Vector3(2.6f, 0.12f, 2.6f), default, false);
            Box(car, "Lift deck hazard", _hazard, new Vector3(0, 0.003f, 1.25f), new Vector3(2.6f, 0.006f, 0.12f), default, false);
            // The posts stand at the deck's corners, ±1.25 on a 2.6 deck, and the cage tops rest
            // on them at 2.22.
            foreach (Vector3 w in new[] { new Vector3(-1.25f, 1.1f, -1.25f), new Vector3(1.25f, 1.1f, -1.25f),
                new Vector3(-1.25f, 1.1f, 1.25f), new Vector3(1.25f, 1.1f, 1.25f) })
                Box(car, "Cage post", _steelYellow, w, new Vector3(PitHeight, 2.2f, PitHeight), default, false);
            Box(car, "Cage top", _steelYellow, new Vector3(0, 2.22f, -1.25f), new Vector3(2.6f, PitHeight, PitHeight), default, false);
            Box(car, "Cage top", _steelYellow, new Vector3(0, 2.22f, 1.25f), new Vector3(2.6f, PitHeight, PitHeight), default, false);
            Box(car, "Cage rail", _steelYellow, new Vector3(0, 1.05f, -1.25f), new Vector3(2.6f, 0.05f, 0.05f), default, false);
            Transform op = Box(car, "Lift control", _steelYellow, new Vector3(1.15f, 1.15f, 1.15f), new Vector3(0.2f, 0.32f, 0.14f), default, false);  // a control box at chest height
            Box(op, "Lift control buttons", _greenOn, new Vector3(0, 0.1f, 0.55f), new Vector3(0.6f, 0.3f, 0.1f), default, false);
            SwingDamButton ob = op.gameObject.AddComponent<SwingDamButton>();
            // the control takes the rider to the other stop, and only works with a rider aboard
            ob.verb = () => Lift.Moving ? "LIFT MOVING" : Lift.At == 0
                ? "RIDE THE LIFT UP" : "RIDE THE LIFT DOWN";
            ob.can = () => !Lift.Moving && Lift.RiderOn; ob.press = () => Lift.Ride();
            BoxCollider cc = car.gameObject.AddComponent<BoxCollider>();
            cc.center = new Vector3(0, -0.06f, 0); cc.size = new Vector3(2.6f, 0.12f, 2.6f);
            // The car is kinematic and has no gravity, so code moves it rather than physics.
            // Interpolation smooths its rendered motion between physics steps.
            Rigidbody cb = car.gameObject.AddComponent<Rigidbody>();
            cb.isKinematic = true; cb.useGravity = false; cb.interpolation = RigidbodyInterpolation.Interpolate;
            // Car, body, placement and stops must all be set before Snap(0), which puts the car at
            // the first entry of stops.
            Lift.car = car; Lift.body = cb;
            Lift.local = new Vector3(LiftU, 0, LiftV); Lift.half = new Vector2(1.3f, 1.3f);
            Lift.stops = new[] { 0.23834318f, Ring1, Ring2 };
            Lift.Snap(0);
            LiftBottom = W(LiftU, 0.23834318f, LiftV); LiftTop = W(LiftU, Ring2, LiftV);
            // a call button at each stop
            float[] heights = { 1.3183433f, 18.2f, 30.2f };
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = i == 0 ? new Vector3(-60.25f, heights[i], -0.14999998f) : new Vector3(-59.95f, heights[i], -2.6f);
                if (i > 0)
                    Box(t, "Call post", _steelYellow, p + Vector3.down * 0.6f, new Vector3(0.08f, 1.2f, 0.08f), default, true);
                Transform cp = Box(t, "Lift call", _steelYellow, p, new Vector3(0.16f, 0.24f, 0.12f), default, false);
                Box(cp, "Lift call button", _amberOn, new Vector3(0, 0, 0.55f), new Vector3(0.5f, ShaftT, 0.1f), default, false);
                SwingDamButton pb = cp.gameObject.AddComponent<SwingDamButton>();
                // The loop variable is copied into stop because the lambdas capture a variable.
                // Capturing i directly would leave every button reading its final value, 3.
                int stop = i;
                pb.loose = true;
                pb.verb = () => Lift.Moving ? "LIFT MOVING" : "CALL THE LIFT";
                // A call button is disabled while the lift is moving or already at that button's
                // stop.
                pb.can = () => !Lift.Moving && Lift.At != stop;
                pb.press = () => Lift.Call(stop);
            }
            Sign(t, new Vector3(LiftU, 2.618343f, -3.35f), Vector3.forward, 0.12f, Look.Notice, new[] { "LIFT · MAX 1000 KG", "AUTHORIZED PERSONNEL" });

            // the gate at the bottom stop, tied to the lift
            Archway(t, new Vector3(LiftU, 0.23834318f, 0.01999998f), Vector3.right, 2.7f, 2.4f, "LIFT · CHAMBER FLOOR", false);
            DamDoor lg = Door(t, CastBarracuda, "Chamber lift gate", new Vector3(LiftU, 1.3883431f, 0.01999998f),
                new Vector3(2.7f, 2.3f, 0.06f), new Vector3(-2.78f, 0, 0), _steelYellow, true, false, false, new Vector3(LiftU, 0.23834318f, 0.01999998f), 0.34f, 2.7f,
                null, null, false, true);
            // The gate is tied to _shaftLift at stop 0, and the same pairing, with CastBarracuda,
            // is recorded in _liftGates before Snap(true).
            lg.lift = _shaftLift; lg.liftStop = 0; _liftGates.Add((_shaftLift, 0, CastBarracuda));
            lg.Snap(true);

            // The dish exit: a ring of amber lamps above the chamber aperture
            DishExitMark = W(Tc.x, 44.46f, Tc.y);
            MeshPiece(t, "Dish exit lamp ring", _amberOn,
                Annulus(Tc.x, Tc.y, 2.02f, 2.42f, 44.48f, 0.08f, null, 6, "DishExitLamps"), false, false);
            MeshPiece(t, "Aperture rim", _hazard,
                Annulus(Tc.x, Tc.y, 2f, 2.6f, 44.59f, 0.05f, null, 7.5f, "DamApertureRim"), false, false);
        }
    }
}
