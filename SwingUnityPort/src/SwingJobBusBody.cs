/*
 * Builds a drivable prison bus from axis-aligned boxes and cylinders under one root, registers it
 * as a SwingVan, and later poses its hinged parts. Build first fills a shared static set of
 * materials. It then lays down the shell, windows, cab, tail, hinged doors, cage, benches and
 * wheels, and keeps the three hinge transforms in a Built record. Front, Rear, Gate and World take
 * that record afterwards. The seat and doorway points are body-local and only become world
 * positions through World. Lengths are metres in the bus's own frame, with +z toward the nose and
 * the cabin floor at Floor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The prison bus as the player drives it: side walls and windows over the cage, the bench,
    // the driver's seat, the cage gate, and the front and rear doors on their hinges.
    public static class SwingJobBusBody
    {
        /// <summary>
        /// Scale from body metres to the units of carKind and the tank box. carKind's w, l and h
        /// are 2×HalfW, 2×HalfL and Top times U, for example 2.55 × 6.76 = 17.238.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// Half extents of the shell: the outer skin sits at x = ±HalfW, the nose at +HalfL and the
        /// tail at −HalfL.
        /// </summary>
        public const float HalfL = 5.80f;
        public const float HalfW = 1.275f;

        /// <summary>
        /// Top is the top of the roof cap. Floor is the top of the floor slab and the height of
        /// every seat and doorway point.
        /// </summary>
        public const float Top = 3.45f;
        public const float Floor = 0.95f;

        /// <summary>
        /// Side heights: panels run from Skirt to Sill, glass from the sill rail to WinTop, and the
        /// eaves rail from WinTop to Eaves.
        /// </summary>
        public const float Skirt = 0.42f;
        public const float Sill = 1.35f;
        public const float Eaves = 3.00f;
        public const float WinTop = 2.82f;

        /// <summary>
        /// Build hard-codes the arch spans as 4.36/3.04 and −2.24/−3.56, which are each axle ±
        /// ArchHalf. Editing these axle constants moves the wheels but not the arches.
        /// </summary>
        const float FrontAxle = 3.70f;
        const float RearAxle = -2.90f;
        const float WheelR = 0.5f;
        const float ArchHalf = 0.66f;

        /// <summary>
        /// The cage runs along z from CageBack to CageFront. The right-side front doorway spans
        /// DoorZ0 to DoorZ1.
        /// </summary>
        public const float CageFront = 3.0f;
        public const float CageBack = -4.4f;
        public const float DoorZ0 = 4.4f;
        public const float DoorZ1 = 5.45f;

        /// <summary>
        /// RearDoorHalf is the half width of the tail doorway. GateHalf is the half width of the
        /// gap in the cage's back wall and also the x of the gate hinge.
        /// </summary>
        public const float RearDoorHalf = 0.55f;
        public const float GateHalf = 0.45f;

        /// <summary>
        /// Used for both van.mass and carKind.m.
        /// </summary>
        public const float Mass = 13500f;

        /// <summary>
        /// Used for both maxHp and starting hp.
        /// </summary>
        public const float Hp = 45f;

        /// <summary>
        /// Shared by every built bus and created once by Materials.
        /// </summary>
        static Material _paint, _band, _trim, _tyre, _rim, _bars, _glass, _inside, _seat, _beacon, _well;

        // Cage seats in pairs, left and right, one bay every 1.15 m.
        public static Vector3 CagePlace(int i)
        {
            // Even i sits on the left and odd i on the right, with the pair sharing a bay. For
            // example, i = 3 gives bay 1, right, at (0.42, Floor, 1.30). Large i simply runs
            // further back with no bound.
            int bay = i / 2;
            bool left = (i & 1) == 0;
            return new Vector3(left ? -0.42f : 0.42f, Floor, 2.45f - bay * 1.15f);
        }

        public static Vector3 FrontDoorIn(int k)
        {
            // k = 0 gives (0.55, Floor, 4.55) and k = 1 gives (0.05, Floor, 4.25). Each step moves
            // 0.5 m left and 0.3 m back.
            return new Vector3(RearDoorHalf - k * 0.5f, Floor, 4.55f - k * 0.3f);
        }

        /// <summary>
        /// 0.25 m outside the right skin (1.275 + 0.25), centred on the doorway: (4.4 + 5.45) / 2 =
        /// 4.925.
        /// </summary>
        public static Vector3 FrontDoorStep => new Vector3(1.525f, Floor, 4.925f);

        public static Vector3 RearDoorIn(int k)
        {
            // k = 0 is left and any other k is right, at ±GateHalf and just inside the tail panel,
            // which spans −5.76 to −5.8.
            return new Vector3(k == 0 ? -GateHalf : GateHalf, Floor, -5.10f);
        }

        /// <summary>
        /// One metre behind the inside points, past the tail.
        /// </summary>
        public static Vector3 RearDoorStep => new Vector3(0f, Floor, -5.10f - 1f);

        /// <summary>
        /// At ground level (y = 0), further back than the step.
        /// </summary>
        public static Vector3 RearDoorOut => new Vector3(0f, 0f, -7.40f);

        public static readonly Vector3 CabShift = new Vector3(-1.67f, 0f, 25.3f);

        static void Materials()
        {
            // All materials are assigned together, so checking _paint alone is enough to skip a
            // second fill.
            if (_paint != null) return;
            _paint = SwingLairKit.Std("Bus paint", new Color(0.86f, 0.87f, 0.85f), 0.50f, 0.12f);
            _band = SwingLairKit.Std("Bus band", new Color(0.07f, 0.11f, 0.23f), 0.45f, 0.1f);
            _trim = SwingLairKit.Std("Bus trim", new Color(0.07f, 0.075f, 0.08f), 0.35f, 0.2f);
            _tyre = SwingLairKit.Std("Bus tyre", new Color(0.03f, 0.03f, 0.035f), 0.1f, 0f);
            _rim = SwingLairKit.Std("Bus rim", new Color(0.55f, 0.57f, 0.60f), 0.4f, 0.8f);
            _bars = SwingLairKit.Std("Bus bars", new Color(0.13f, 0.13f, 0.14f), 0.5f, 0.85f);
            _glass = SwingLairKit.Glass("Bus glass", new Color(0.09f, 0.11f, 0.13f, 0.50f),
                              0.94f);
            _inside = SwingLairKit.Std("Bus inside", new Color(0.33f, 0.34f, 0.35f), 0.20f, 0f);
            _seat = SwingLairKit.Std("Bus seat", new Color(0.14f, 0.16f, 0.20f), 0.25f, 0f);
            _well = SwingLairKit.Std("Bus wheel well", new Color(0.02f, 0.02f, 0.02f), 0.05f, 0f);
            _beacon = SwingLairKit.Lit("Bus beacon", new Color(0.9f, 0.55f, 0.1f),
                new Color(1.4f, 0.7f, 0.1f), 0.30f);
        }

        /// <summary>
        /// Builds a box from two opposite bounds per axis. The midpoint and Abs make bound order
        /// irrelevant: arches pass (f1, f0) with f1 &lt; f0, and left-side x comes as (inner,
        /// outer) with both negative.
        /// </summary>
        static Transform B(Transform p, string name, Material m, float x0, float x1,
                           float y0, float y1, float z0, float z1)
        {
            return SwingLairKit.Box(p, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
                new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0)), m, false,
                0f, name);
        }

        /// <summary>
        /// Handles the caller keeps for posing and driving the built bus.
        /// </summary>
        public sealed class Built
        {
            /// <summary>
            /// doorFront and doorRear are hinge transforms, not the panels. Rotating a hinge swings
            /// its children about that hinge's vertical axis.
            /// </summary>
            public Transform root, doorFront, doorRear;
            public Transform cageGate;
            public SwingVan van;
            /// <summary>
            /// shadow is whatever SwingCarShadow.Attach returned. beacon is the renderer of the
            /// roof beacon box.
            /// </summary>
            public MeshRenderer shadow, beacon;
        }

        public static Built Build(Transform parent)
        {
            Materials();
            var b = new Built();
            var root = new GameObject("Prison bus~nomerge").transform;
            root.SetParent(parent, false);
            b.root = root;

            // Side segment boundaries from nose to tail. Segments 1 and 3 are the arch spans
            // around FrontAxle and RearAxle; 0, 2 and 4 are plain panels.
            float[] zc = { HalfL, 4.36f, 3.04f, -2.24f, -HalfL + 2.24f, -HalfL };
            foreach (float sx in new[] { -1f, 1f })
            {
                // sx mirrors each side. Panels fill from 1.235 out to the skin.
                float outer = sx * HalfW, inner = sx * 1.235f;
                for (int i = 0; i + 1 < zc.Length; i++)
                {
                    float f0 = zc[i], f1 = zc[i + 1];
                    // Over an axle, paint stays above 1.07. A dark well box (x 0.9–1.225, y
                    // 0.4–1.07) fills below it.
                    if (i == 1 || i == 3)
                    {
                        // wheel arches over the two axles
                        B(root, "Arch", _paint, inner, outer, 1.07f, Sill, f1, f0);
                        B(root, "Wheel well", _well, sx * 0.9f,
                          sx * 1.225f, 0.4f, 1.07f, f1, f0);
                    }
                    else if (sx > 0 && i == 0)
                    {
                        // the front door's opening stays clear
                        B(root, "Side", _paint, inner, outer, Skirt, Sill, DoorZ1, HalfL);
                        // On the right, segment 0 (4.36–5.8) leaves the doorway 4.4–5.45 open.
                        // This draws 5.45–5.8 plus the 4 cm strip from 4.36 to 4.4.
                        if (DoorZ0 > f1)
                            B(root, "Side", _paint, inner, outer, Skirt, Sill, f1, DoorZ0);
                    }
                    else
                    {
                        B(root, "Side", _paint, inner, outer, Skirt, Sill, f1, f0);
                    }
                }
                // livery band; the gap over the door is the door's
                if (sx < 0)
                    B(root, "Band", _band, outer, outer - sx * 0.012f,
                      1.00f, 1.22f, -HalfL + 0.1f, HalfL - 0.1f);
                else
                {
                    // The right band stops at 4.35 and restarts at 5.5 so the door can swing
                    // clear. The rub strip and sill rail below use the same gap.
                    B(root, "Band", _band, outer, outer + 0.012f, 1.00f, 1.22f, -HalfL + 0.1f, 4.35f);
                    B(root, "Band", _band, outer, outer + 0.012f,
                      1.00f, 1.22f, 5.5f, HalfL - 0.1f);
                }
                // rub strip
                if (sx < 0)
                    B(root, "Rub strip", _trim, outer, outer + sx * 0.02f,
                      0.50f, 0.60f, -HalfL + 0.2f, HalfL - 0.2f);
                else
                {
                    B(root, "Rub strip", _trim, outer, outer + 0.02f,
                      0.50f, 0.60f, -HalfL + 0.2f, 4.35f);
                    B(root, "Rub strip", _trim, outer, outer + 0.02f,
                      0.50f, 0.60f, 5.5f, HalfL - 0.2f);
                }
            }
            // The chassis sits just under the floor slab, which is 4 cm thick.
            B(root, "Chassis", _trim, -1.05f, 1.05f, 0.35f, Floor - 0.04f,
              -5.55f, 5.5f);
            B(b.root, "Floor", _inside,
              -1.235f, 1.235f, Floor - 0.04f, Floor,
              -5.76f, 5.76f);

            // Glass and bars, both sides
            foreach (float sx in new[] { -1f, 1f })
            {
                // The window band uses inner 1.225, slightly outboard of the 1.235 used by the
                // lower panels.
                float outer = sx * HalfW, inner = sx * 1.225f;
                if (sx < 0)
                    B(b.root, "Sill rail", _paint, inner, outer, Sill, Sill + 0.12f,
                      -HalfL, HalfL);
                else
                {
                    B(b.root, "Sill rail", _paint, inner, outer, Sill, Sill + 0.12f,
                      -HalfL, 4.35f);
                    B(b.root, "Sill rail", _paint, inner, outer, Sill, Sill + 0.12f,
                      5.5f, HalfL);
                }
                B(b.root, "Eaves rail", _paint, inner, outer, WinTop, Eaves,
                  -HalfL, HalfL);
                // Window stretches between pillars
                const float pst = 1.32f, pil = 0.14f;
                // Each pass lays a 0.14 m pillar, then up to 1.32 m of glass, capped at HalfL −
                // 0.14. On both sides the pillars fall at −5.8, −4.34, −2.88 and so on, in steps
                // of 1.46, up to 2.96.
                for (float z = -HalfL; z < HalfL - 0.2f;)
                {
                    float q1 = Mathf.Min(z + pil, HalfL);
                    B(b.root, "Pillar", _paint, inner, outer,
                      Sill + 0.12f, WinTop, z, q1);
                    float q2 = Mathf.Min(q1 + pst, HalfL - pil);
                    // On the right, the stretch from z = 2.96 (glass 3.10–4.42) reaches the door.
                    // Glass stops at 4.35, and a panel fills 4.35–5.5 from 2.35 to WinTop above
                    // the door.
                    if (sx > 0 && q2 > 4.35f && q1 < 5.5f)
                    { // the door: glass up to it, and the panel over it
                        if (q1 < 4.3f)
                            B(b.root, "TruckGlass", _glass, inner + sx * 0.01f,
                              outer - sx * 0.01f, Sill + 0.12f, WinTop, q1, 4.35f);
                        B(b.root, "Over the door", _paint, inner, outer, 2.35f, WinTop,
                          4.35f, 5.5f);
                        // Resuming at 5.5 adds one pillar (5.5–5.64). The next glass would be
                        // under 0.2 m, so it is skipped and the loop ends.
                        z = 5.5f;
                        continue;
                    }
                    // Glass narrower than 0.2 m is dropped. On the left, the last stretch
                    // (4.56–5.66) is named DoorGlass. The "Glass" name filter later treats it like
                    // TruckGlass.
                    if (q2 > q1 + 0.2f)
                        B(b.root, sx < 0 && q1 > 4.2f ? "DoorGlass" : "TruckGlass", _glass,
                          inner + sx * 0.01f, outer - sx * 0.01f,
                          Sill + 0.12f, WinTop, q1, q2);
                    z = q2;
                }
                // The closing pillar fills the 0.14 m reserved by the HalfL − pil cap.
                B(b.root, "Pillar", _paint, inner, outer,
                  Sill + 0.12f, WinTop, HalfL - pil, HalfL);
                // Side cage bars run every 0.32 m from −4.28 to below 2.95, inside the glass
                // between CageBack and CageFront.
                for (float bz = -4.28f; bz < 2.95f; bz += 0.32f)
                {
                    B(b.root, "Cage bar", _bars, sx * (HalfW - 0.1f), sx * (HalfW - 0.07f),
                      Sill + 0.12f, WinTop, bz - 0.015f, bz + 0.015f);
                }
                B(b.root, "Cage bar rail", _bars, sx * 1.165f, sx * 1.215f,
                  2.00f, 2.04f, CageBack, CageFront);
            }

            // Front: nose, windscreen, grille, bumper, headlamps and mirrors
            B(b.root, "Nose", _paint, -HalfW, HalfW, Skirt, Sill,
              HalfL - 0.04f, HalfL);
            // Set 1–3 cm inside the nose face so it does not coincide with the frame.
            B(b.root, "Windscreen", _glass, -HalfW + 0.08f, HalfW - 0.08f, 1.40f, 2.92f,
              HalfL - 0.03f, HalfL - 0.01f);
            B(b.root, "Screen frame", _trim, -HalfW, HalfW, 2.90f, 3.00f,
              HalfL - 0.06f, HalfL);
            B(b.root, "Grille", _trim, -0.75f, 0.75f, 0.62f, 1.05f, HalfL,
              HalfL + 0.02f);
            B(b.root, "Bumper", _trim, -HalfW, HalfW,
              0.32f, 0.58f, HalfL, 5.94f);
            foreach (float x in new[] { -1f, 1f })
            {
                B(b.root, "Headlamp", _paint, x * 0.78f,
                  x * 1.08f,
                  0.68f, 0.84f, HalfL, HalfL + 0.03f);
                B(b.root, "Mirror", _trim, x * 1.355f, x * 1.475f, 1.75f, 2.15f,
                  HalfL - 0.2f, HalfL - 0.12f);
            }

            // Cab: dash, steering wheel and driver's seat
            B(b.root, "Dash", _trim, -1.215f, 1.215f,
              Floor, 1.38f, 5.3f, 5.75f);
            // A flattened cylinder tilted 65° about x. The name is set again on the returned
            // object.
            SwingLairKit.Shape(b.root, PrimitiveType.Cylinder, new Vector3(-0.75f, 1.96f, 5.02f),
              new Vector3(0.44f, 0.02f, 0.44f), _trim, new Vector3(65f, 0f, 0f), "Steering wheel")
                .gameObject.name = "Steering wheel";
            B(b.root, "Driver seat", _seat, -1.0f, -0.5f, Floor, Floor + 0.67f, 4.55f, 4.95f);
            B(b.root, "Driver seat back", _seat, -1.0f, -0.5f,
              Floor + 0.67f, 2.35f, DoorZ0, 4.55f);
            // An empty marker child with no mesh.
            new GameObject("CabInside").transform.SetParent(root, false);

            // Tail: the panel around the rear doorway, bumper and tail lamps
            B(root, "Tail", _paint, -HalfW, -RearDoorHalf, Skirt, Eaves, -HalfL, -5.76f);
            B(root, "Tail", _paint, RearDoorHalf, HalfW, Skirt, Eaves, -HalfL, -5.76f);
            // With the two side panels, these fill below Floor and above 2.87. That leaves a
            // doorway ±0.55 wide from Floor to 2.87, which the rear door panel covers.
            B(root, "Tail", _paint, -RearDoorHalf, RearDoorHalf, Skirt, Floor, -HalfL, -5.76f);
            B(root, "Tail", _paint, -RearDoorHalf, RearDoorHalf, 2.87f, Eaves, -HalfL, -5.76f);
            B(root, "Rear bumper", _trim, -HalfW, HalfW, 0.32f, 0.56f, -5.92f, -HalfL);
            foreach (float x in new[] { -1f, 1f })
            {
                B(root, "TailLamp", _paint, x * 0.85f, x * 1.12f, 0.7f, Floor,
                  -HalfL - 0.03f, -HalfL);
            }

            // Rear door on its hinge
            var rearHinge = new GameObject("Rear door hinge").transform;
            rearHinge.SetParent(root, false);
            // The hinge sits at the doorway's right edge. The panel spans local x −1.08 to −0.02,
            // which is world −0.53 to 0.53.
            rearHinge.localPosition = new Vector3(RearDoorHalf, 0f, -5.82f);
            B(rearHinge, "Rear door", _paint, -1.08f, -0.02f, Floor, 2.87f, -0.03f, 0.01f);
            B(rearHinge, "TruckGlass", _glass, -0.85f, -0.25f, 1.75f, 2.4f, -0.04f, -0.03f);
            B(rearHinge, "Rear door bars", _bars, -0.8f, -0.3f, 2.06f, 2.09f, -0.06f, -0.04f);
            b.doorRear = rearHinge;

            // Front door on its hinge, and the step below it
            var frontHinge = new GameObject("Front door hinge").transform;
            frontHinge.SetParent(root, false);
            // The hinge sits at the doorway's rear edge on the right skin. The panel's local z
            // −1.03 to −0.02 is world 4.42–5.43.
            frontHinge.localPosition = new Vector3(HalfW, 0f, DoorZ1);
            B(frontHinge, "Front door", _paint, -0.03f, 0.01f, 0.47f, 2.33f,
              DoorZ0 - DoorZ1 + 0.02f, -0.02f);
            B(frontHinge, "DoorGlass", _glass, 0.01f, 0.02f, 1.5f, 2.25f,
              DoorZ0 - DoorZ1 + 0.12f, -0.12f);
            b.doorFront = frontHinge;
            // The step spans x 0.725–1.225 under the doorway, inset 5 cm at each end.
            B(root, "Door step", _trim, HalfW - RearDoorHalf, 1.225f, Skirt, 0.68f,
              DoorZ0 + 0.05f, DoorZ1 - 0.05f);

            // Roof, hatch, beacon and ceiling
            B(root, "Roof", _paint, -HalfW, HalfW, Eaves, 3.4f, -HalfL, HalfL);
            B(root, "Roof cap", _paint, -1.155f, 1.155f, 3.4f, Top, -HalfL + 0.1f, HalfL - 0.1f);
            B(root, "Roof hatch", _trim, -0.4f, 0.4f, Top, 3.53f, -1f, -0.2f);
            // B returns a Transform, so its renderer is fetched here for the caller.
            b.beacon = B(root, "Beacon", _beacon, -0.12f, 0.12f, Top, Top + 0.14f,
              HalfL - 0.6f, 5.44f).GetComponent<MeshRenderer>();
            B(root, "Ceiling", _inside, -1.225f, 1.225f, 2.96f, Eaves, -5.75f, 5.75f);

            // Cage walls front and back; the back one leaves the gate's opening
            foreach (float z in new[] { CageFront, CageBack })
            {
                // Bars run every 0.2 m from x = −1.075 to below 1.175, from Floor to the ceiling
                // underside.
                bool back = z == CageBack;
                for (float x = -HalfW + 0.2f; x < HalfW - 0.1f; x += 0.2f)
                {
                    // On the back wall only, bars with |x| < GateHalf are skipped to leave the
                    // gate opening.
                    if (!back || !(Mathf.Abs(x) < GateHalf))
                        B(root, "Cage bar", _bars, x - 0.015f, x + 0.015f, Floor, 2.96f,
                          z - 0.015f, z + 0.015f);
                }
                if (!back)
                    B(root, "Cage bar rail", _bars, -1.225f, 1.225f, 1.6f, 1.64f,
                      z - 0.025f, z + 0.025f);
                else
                {
                    // The back-wall rail is split at ±GateHalf to match the gap.
                    B(root, "Cage bar rail", _bars, -1.225f, -GateHalf, 1.6f, 1.64f,
                      z - 0.025f, z + 0.025f);
                    B(root, "Cage bar rail", _bars, GateHalf, 1.225f, 1.6f, 1.64f,
                      z - 0.025f, z + 0.025f);
                }
            }

            // Cage gate on its hinge
            var gateHinge = new GameObject("Cage gate hinge").transform;
            gateHinge.SetParent(root, false);
            // Local bars at −0.12, −0.32, −0.52 and −0.72 sit at world x 0.33 to −0.27. The rails'
            // local −0.88 to −0.02 spans world −0.43 to 0.43.
            gateHinge.localPosition = new Vector3(GateHalf, 0f, CageBack);
            for (float x = -0.12f; x > -0.9f; x -= 0.2f)
            {
                B(gateHinge, "Cage bar", _bars, x - 0.015f, x + 0.015f, Floor + 0.03f, 2.92f,
                  -0.015f, 0.015f);
            }
            B(gateHinge, "Cage bar rail", _bars, -0.88f, -0.02f, 1.6f, 1.64f, -0.025f, 0.025f);
            B(gateHinge, "Cage bar rail", _bars, -0.88f, -0.02f, 2.88f, 2.92f, -0.025f, 0.025f);
            b.cageGate = gateHinge;

            // Benches in the cage and behind it, and the guard's seat
            foreach (float sx in new[] { -1f, 1f })
            {
                // Side benches inside the cage, plus benches from the tail to z −4.5 behind the
                // back wall.
                B(root, "Bench", _seat, sx * 0.92f, sx * 1.215f, Floor, 1.38f, -4.3f, 2.9f);
                B(root, "Guards' bench", _seat, sx * 0.7f, sx * 1.215f, Floor, 1.38f,
                  -HalfL + 0.1f, -4.5f);
            }
            B(root, "Guard seat", _seat, 0.2f, 0.75f, Floor, 1.4f, 3.25f, 3.75f);

            // Wheels: tyre and rim, the rear ones wider
            foreach (float axle in new[] { FrontAxle, RearAxle })
            {
                foreach (float sx in new[] { -1f, 1f })
                {
                    // Wheels sit 0.2 m inboard of the skin. The cylinders are rolled 90° about z
                    // so their axis lies along x.
                    float wx = sx * (HalfW - 0.2f);
                    SwingLairKit.Shape(root, PrimitiveType.Cylinder, new Vector3(wx, WheelR, axle),
                      new Vector3(1f, axle < 0f ? 0.17f : 0.13f, 1f), _tyre,
                      new Vector3(0f, 0f, 90f), "Wheel");
                    // The rim is pushed outward by the tyre's scale value (0.17 rear, 0.135 front)
                    // so it sits on the outer face.
                    SwingLairKit.Shape(root, PrimitiveType.Cylinder,
                      new Vector3(wx + sx * (axle < 0f ? 0.17f : 0.135f), WheelR, axle),
                      new Vector3(0.575f, 0.01f, 0.575f), _rim,
                      new Vector3(0f, 0f, 90f), "Wheel");
                }
            }

            // The shadow is carKind's w and l plus 1 and 2 (17.238 + 1, 78.416 + 2).
            b.shadow = SwingCarShadow.Attach(root, 18.238f, 80.41601f);
            Lenses(root);
            // Matches by name: any name containing "Glass" (TruckGlass, DoorGlass) or
            // "Windscreen", and "Beacon" exactly.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.Contains("Glass") || r.name.Contains("Windscreen") || r.name == "Beacon")
                    SwingLairKit.Quiet(r.transform);
            }

            // tankHalf is the scaled half size plus a 0.6 margin on each axis. The carKind colour
            // repeats the paint colour.
            var van = new SwingVan { kind = SwingVan.Kind.Villain, id = 1122, root = root,
                mass = Mass, maxHp = Hp, hp = Hp, initialized = true, state = "dead",
                alongZ = true, dir = 1f,
                carKind = new SwingTraffic.Kind { k = "prison bus", w = 17.238f, l = 78.41601f,
                    h = 23.322f, top = 23.322f, m = Mass, colour = new Color(0.86f, 0.87f, 0.85f) },
                cabShift = CabShift, tankAt = new Vector3(-0.95f, 0.62f, -1.0f) * U,
                tankHalf = new Vector3(0.30f, 0.25f, 0.60f) * U +
                           new Vector3(0.6f, 0.6f, 0.6f) };
            // the two doorways and the cage gate
            van.Bodywork(new List<Transform> { b.doorFront, b.doorRear, b.cageGate });
            // The car keeps its own shadow unless Attach produced one.
            var car = van.AsCar();
            if (b.shadow != null) car.shadow = b.shadow;
            b.van = van;
            // The bus is returned inactive, so nothing shows until the caller activates root.
            root.gameObject.SetActive(false);
            return b;
        }

        // The generic vehicle lamps over this body's headlamp/taillamp boxes.
        static void Lenses(Transform root)
        {
            // Prefers the SwingFidelityCar lens materials and falls back to SwingTraffic's lamps.
            // A null result leaves the painted box untouched.
            var head = SwingFidelityCar.LensWhite != null ? SwingFidelityCar.LensWhite
                                                          : SwingTraffic.LampHead;
            var tail = SwingFidelityCar.LensRed != null ? SwingFidelityCar.LensRed
                                                        : SwingTraffic.LampTail;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Exact name match, so only the boxes named "Headlamp" and "TailLamp" by Build are
                // swapped.
                if (mr.name == "Headlamp" && head != null) mr.sharedMaterial = head;
                else if (mr.name == "TailLamp" && tail != null) mr.sharedMaterial = tail;
            }
        }

        public static void Front(Built b, float open)
        {
            if (b == null || b.doorFront == null) return;
            // open is clamped to 0–1 and sets an absolute angle, so repeated calls do not
            // accumulate. For example, 0.5 gives −41° about y.
            b.doorFront.localRotation = Quaternion.Euler(0f, -82f * Mathf.Clamp01(open), 0f);
        }

        public static void Rear(Built b, float open)
        {
            if (b == null || b.doorRear == null) return;
            // Same scheme, with a full swing of −100°.
            b.doorRear.localRotation = Quaternion.Euler(0f, -100f * Mathf.Clamp01(open), 0f);
        }

        public static void Gate(Built b, float open)
        {
            if (b == null || b.cageGate == null) return;
            // Same scheme, with a full swing of −95°.
            b.cageGate.localRotation = Quaternion.Euler(0f, -95f * Mathf.Clamp01(open), 0f);
        }

        public static Vector3 World(Built b, Vector3 local)
        {
            // With no record or root, the body-local point comes back unchanged.
            return b != null && b.root != null ? b.root.TransformPoint(local) : local;
        }
    }
}
