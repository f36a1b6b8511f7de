/*
 * Builds the truck's engine bay and body frames as separately registered parts. Each part is drawn
 * by a lambda that receives an AnatomyMesh, sets a tone with Col and then adds primitives in world
 * coordinates; values such as stands or hides are set on the object Part returns. TruckEngine
 * places the block and gearbox from one Eng description, then routes hoses, cables and lines to
 * fixed points on neighbouring parts, so moving one part means moving the matching endpoints too.
 * HullData turns station tables into interpolated hull cross-sections, and the remaining types
 * carry build state and geometry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The truck's engine bay and body frames, built as separate parts, and the boat
    /// hull section tables.
    /// </summary>
    public static partial class SwingAnatomyCar
    {
        /// <summary>
        /// Draws a leaf-spring stack centred at (x, z) just below top. Each step down, leaf i loses
        /// 12% of half in length, 0.03 of camber and 0.17 of height, so with half = 3 the third
        /// leaf (i = 2) spans ±2.28 with its ends 0.39 above its middle. Each leaf is a parabola
        /// sampled at 11 points and swept as a w by 0.15 rectangle. The half-length stays positive
        /// only while i is 8 or less. The two looped steel rods at the end use fixed heights 3.2
        /// and 2.78, not values derived from top.
        /// </summary>
        private static void Leaves(AnatomyMesh m, float x, float z, float half, float top, int n, float w, float rail)
        {
            m.Col(Tone.Black);
            for (int i = 0; i < n; i++)
            {
                float h2 = half * (1f - i * 0.12f);
                float c = 0.45f - i * 0.03f;
                float y = top - 0.16f - i * 0.17f;
                var pts = new List<Vector3>();
                for (int s = 0; s <= 10; s++)
                {
                    float u = s / 10f * 2f - 1f;
                    pts.Add(V(x, y + c * u * u, z + u * h2));
                }
                m.SweepShape(pts, Rect(w, 0.15f), null, 1f, true, false, Vector3.right);
            }
            m.Col(Tone.Steel);
            foreach (int s in new[] { -1, 1 })
            {
                m.Cyl(V(x - w * 0.55f, top + 0.33f, z + s * half),
                      V(x + w * 0.55f, top + 0.33f, z + s * half), 0.18f, 10, true);
            }
            m.Col(Tone.Black);
            // The block's centre is midway between top + 0.3 and rail, and its height is that gap,
            // floored at 0.2 so it stays visible when rail is close to or below top.
            m.Box(V(x, (rail + top + 0.3f) * 0.5f, z + half), V(0.3f, Mathf.Max(0.2f, rail - top - 0.3f), 0.5f));
            foreach (int s in new[] { -1, 1 })
            {
                // Two thin plates at x ± 0.5 sit 0.15 beyond the -z end and span rail - top plus
                // 0.3, never less than 0.3.
                m.Box(V(x + s * 0.5f, (rail + top) * 0.5f, z - half - 0.15f),
                      V(0.08f, Mathf.Max(0.3f, rail - top + 0.3f), 0.25f));
            }
            m.Col(Tone.Steel);
            foreach (int s in new[] { -1, 1 })
            {
                m.Sweep(new List<Vector3>
                {
                    V(x - 0.5f, top + 0.05f, z + s * 0.45f),
                    V(x - 0.55f, 3.2f, z + s * 0.45f),
                    V(x, 2.78f, z + s * 0.45f),
                    V(x + 0.55f, 3.2f, z + s * 0.45f),
                    V(x + 0.5f, top + 0.05f, z + s * 0.45f),
                }, 0.07f, 6, true);
            }
        }

        // ----- the truck's engine bay -------------------------------------------

        private static void TruckEngine(Ctx c)
        {
            // The block is an eight-cylinder vee running toward -z from z = 16.6. With pitch 1.25
            // its Len is 4 × 1.25 + 0.5 + 0.625 = 6.125, so the gearbox on the next call starts at
            // z = 10.475, at the same height 5.6.
            var e = new Eng
            {
                front = V(0f, 5.6f, 16.6f), along = Vector3.back, n = 8, vee = true,
                bore = 0.5f, pitch = 1.25f, deckH = 2.4f, depth = 1.8f, width = 1.55f,
                headH = 0.72f, coverH = 0.5f, sumpBot = 3.75f,
            };
            Engine(c, e, false);
            Gearbox(c, e.front + e.along * e.Len, e.along, 5.6f, false);
            // thr is read after Engine and Gearbox have run. The airbox duct ends at this point,
            // and the steel fuel line ends just short of it.
            Vector3 thr = _throttle;

            Part("radiator", SwingAnatomy.Kind.Radiator, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Radiator,
                 26f, V(0f, 8.6f, 17.95f), V(10.4f, 4.4f, 0.6f), false, m =>
            {
                // The core spans y 6.65 to 10.55. The 18 fins step by 0.21 from 6.85, so the last
                // one sits at 10.42, inside the core and just on its -z face at z 17.73.
                m.Col(Tone.Alloy).Box(V(0f, 8.6f, 17.95f), V(9f, 3.9f, 0.4f));
                m.Col(Tone.DarkSteel);
                for (int i = 0; i < 18; i++)
                    m.Box(V(0f, 6.85f + i * 0.21f, 17.73f), V(8.9f, 0.05f, 0.02f));
                m.Col(Tone.Black);
                // End tanks sit at x ± 4.85, just outside the 9-wide core; the hoses below end on
                // these tanks, and the neck on the next line sits on the +x one.
                foreach (float s in new[] { -1f, 1f })
                    m.RBox(V(s * 4.85f, 8.6f, 17.95f), V(0.7f, 4.2f, 0.6f), 0.14f, 2);
                m.Col(Tone.Steel).Cyl(V(4.8f, 10.7f, 17.95f), V(4.8f, 11f, 17.95f), 0.22f, 10, true);
            }, null).stands = 20f;

            Part("radFan", SwingAnatomy.Kind.Fan, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic,
                 8f, V(0f, 8.4f, 17.35f), V(9.4f, 4.2f, 0.7f), false, m =>
            {
                // The shroud is an 8.8 by 3.9 rounded plate with a single circular hole of radius
                // 1.85 for the blades.
                Vector2[] shroud = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(8.8f, 3.9f), 0.4f, 2);
                var holes = new List<IList<Vector2>> { AnatomyMesh.Circle(Vector2.zero, 1.85f, m.Seg(28), true) };
                m.Col(Tone.Black).Prism(shroud, holes, V(0f, 8.6f, 17.6f), Vector3.right, Vector3.up, Vector3.back, 0.08f);
                Vector3 hub = V(0f, 8.6f, 17.3f);
                m.Cyl(hub + V(0f, 0f, 0.15f), hub - V(0f, 0f, 0.35f), 0.45f, 14, true);
                // Nine blades sit at 40° steps about the z axis, each centred 1.05 from the hub.
                // The 26° turn about the blade's own y is applied before the spin, so every blade
                // has the same pitch relative to its arm.
                for (int i = 0; i < 9; i++)
                {
                    Quaternion q = Quaternion.AngleAxis(i / 9f * 360f, Vector3.forward);
                    m.Box(hub + q * V(0f, 1.05f, 0f), V(0.5f, 1.2f, 0.03f), q * Quaternion.Euler(0f, 26f, 0f));
                }
            }, null).stands = 12f;

            Part("hoses", SwingAnatomy.Kind.Hose, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Rubber, SwingAnatomy.Section.Rubber,
                 5f, V(0f, 8.2f, 15.5f), V(10f, 4f, 6f), false, m =>
            {
                m.Col(Tone.Hose);
                // Both hoses start from e.front and step against along, toward +z and the
                // radiator. The upper one ends at the top of the -x tank (y 10.2) and the lower
                // one at the bottom of the +x tank (y 7.1).
                Vector3 upper = e.front + Vector3.up * 2f - e.along * 0.3f;
                Vector3 lower = e.front + Vector3.up * 1f - e.along * 0.45f;
                m.SweepTube(new List<Vector3>
                {
                    upper, upper + V(-0.8f, 0.4f, 0.5f), V(-3.6f, 10.4f, 17.3f), V(-4.85f, 10.2f, 17.7f),
                }, 0.26f, 0.19f, 10);
                m.SweepTube(new List<Vector3>
                {
                    lower, lower + V(0.6f, -0.6f, 0.4f), V(3.6f, 6.9f, 17.3f), V(4.85f, 7.1f, 17.7f),
                }, 0.26f, 0.19f, 10);
                // Two thinner tubes leave the block 80% of its length back, 2.4 up and offset 0.6
                // or 1.1 in x, and end at z 12.1.
                foreach (float x in new[] { 0.6f, 1.1f })
                {
                    m.SweepTube(new List<Vector3>
                    {
                        e.front + e.along * (e.Len * 0.8f) + Vector3.up * 2.4f + Vector3.right * x,
                        V(x, 9.6f, 12.1f),
                    }, 0.13f, 0.09f, 8);
                }
            }, null).stands = 8f;

            // box is passed to Part as the position and is also used inside the lambda, so
            // changing it moves the shell and the part together; bat below is used the same way.
            Vector3 box = V(-4.4f, 8.8f, 15.2f);
            Part("airbox", SwingAnatomy.Kind.Intake, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic,
                 5f, box, V(2.6f, 1.8f, 3.2f), false, m =>
            {
                m.Col(Tone.Black).Shell(box, V(2.4f, 1.6f, 3f), 0.3f, 0.07f, Quaternion.identity, 2);
                m.Col(Tone.Lamp);
                // Ten slats step by 0.27 from -1.2 and end at 1.23, inside the 3-long shell.
                for (int i = 0; i < 10; i++)
                    m.Box(box + V(0f, 0.05f, -1.2f + i * 0.27f), V(2.1f, 0.9f, 0.05f));
                // The duct leaves the box on its -z side and passes a waypoint 60% of the way from
                // box to thr, raised by 0.7, before ending at thr.
                m.Col(Tone.Black).SweepTube(new List<Vector3>
                {
                    box + V(0.5f, 0.5f, -1.4f),
                    box + V(1f, 0.8f, -2.2f),
                    Vector3.Lerp(box, thr, 0.6f) + Vector3.up * 0.7f,
                    thr,
                }, 0.45f, 0.38f, 12);
            }, null).stands = 10f;

            Vector3 bat = V(4.4f, 8f, 13.6f);
            Part("battery", SwingAnatomy.Kind.Battery, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Battery,
                 30f, bat, V(2.4f, 2f, 1.8f), true, m =>
            {
                m.Col(Tone.BatteryCase).RBox(bat, V(2.2f, 1.7f, 1.6f), 0.08f, 2);
                m.Col(Tone.Lead);
                foreach (float s in new[] { -1f, 1f })
                    m.Cone(bat + V(s * 0.75f, 0.85f, -0.4f), bat + V(s * 0.75f, 1.15f, -0.4f), 0.15f, 0.12f, 10, true);
                // The red cover sits on the +x post (x + 0.75). The red cable starts from the same
                // offset and ends at the fixed point (2, 6, 11).
                m.Col(Tone.TermRed).RBox(bat + V(0.75f, 1.2f, -0.4f), V(0.45f, 0.25f, 0.45f), 0.06f, 1);
                m.Col(Tone.WireRed).Sweep(new List<Vector3>
                {
                    bat + V(0.75f, 1.25f, -0.4f),
                    bat + V(0.4f, 1.4f, -1.6f),
                    V(2f, 6f, 11f),
                }, 0.1f, 6, true);
            }, null).stands = 25f;

            Part("booster", SwingAnatomy.Kind.Booster, SwingAnatomy.Sys.Brakes, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Brakes,
                 9f, V(-3.4f, 9.8f, 13.1f), V(2.4f, 2.4f, 2.2f), true, m =>
            {
                Vector3 can = V(-3.4f, 9.8f, 12.25f);
                // The profile is revolved a full turn about +z from can: radius 1.1, bulging to
                // 1.18 at 0.35, back to 1.1 at 0.75, then closed to the axis at 0.8. The rod on
                // the next line starts at that closed face.
                m.Col(Tone.DarkSteel).Lathe(can, Vector3.forward, new[]
                {
                    new Vector2(0f, 0f), new Vector2(1.1f, 0f), new Vector2(1.18f, 0.35f),
                    new Vector2(1.1f, 0.75f), new Vector2(0f, 0.8f),
                }, m.Seg(20), false, 0f, Mathf.PI * 2f);
                m.Col(Tone.Alloy).Cyl(can + V(0f, 0f, 0.8f), can + V(0f, 0f, 2f), 0.26f, 10, true);
                m.Col(Tone.Plexi).RBox(can + V(0f, 0.45f, 1.4f), V(0.5f, 0.45f, 0.7f), 0.06f, 1);
            }, null).stands = 18f;

            Part("loom", SwingAnatomy.Kind.Loom, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Copper, SwingAnatomy.Section.Wiring,
                 9f, V(0f, 9.6f, 14.5f), V(11f, 3f, 7f), false, m =>
            {
                // The black run is the base path. The red and yellow wires copy it point by point
                // with small fixed offsets, so editing run reshapes all three wires together.
                var run = new List<Vector3>
                {
                    V(4.2f, 9f, 13f), V(4.8f, 10.2f, 12.6f), V(0f, 10.6f, 12.4f),
                    V(-4.8f, 10.2f, 12.6f), V(-5.4f, 9.8f, 15f), V(-5f, 9.2f, 18f),
                };
                m.Col(Tone.WireBlack).Sweep(run, 0.16f, 8, true);
                m.Col(Tone.WireRed);
                var red = new List<Vector3>();
                foreach (Vector3 p in run)
                    red.Add(p + V(0.1f, 0.13f, 0f));
                m.Sweep(red, 0.05f, 5, true);
                m.Col(Tone.WireYellow);
                var yellow = new List<Vector3>();
                foreach (Vector3 p in run)
                    yellow.Add(p + V(-0.1f, 0.15f, 0f));
                m.Sweep(yellow, 0.045f, 5, true);
            }, null).stands = 6f;

            Part("lines", SwingAnatomy.Kind.FuelLine, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Copper,
                 3f, V(-2.6f, 6f, 6f), V(4f, 6f, 24f), false, m =>
            {
                // The steel line starts at an offset from SwingVanBody.TankAt and ends just short
                // of thr, so it follows both the shared tank position and the throttle point.
                m.Col(Tone.Steel).Sweep(new List<Vector3>
                {
                    SwingVanBody.TankAt + V(0.9f, -0.4f, 2.4f),
                    V(-3.1f, 5.4f, 1f),
                    V(-3.1f, 5.4f, 10f),
                    V(-2.4f, 7.4f, 12.2f),
                    thr + V(-0.6f, 0.4f, -1f),
                }, 0.06f, 5, true);
                m.Col(Tone.Copper).Sweep(new List<Vector3>
                {
                    V(-3.4f, 9.4f, 14f),
                    V(-3.1f, 5.6f, 12f),
                    V(3.1f, 5.6f, 0f),
                    V(3.1f, 5.6f, -12f),
                    V(1.4f, 4.4f, -14f),
                }, 0.04f, 5, true);
            }, null).stands = 4f;
        }

        // ----- the truck's body -------------------------------------------------

        private static void TruckBodywork(Ctx c)
        {
            Part("hoodShell", SwingAnatomy.Kind.Hood, SwingAnatomy.Sys.Body, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Body,
                 30f, V(0f, 9f, 15.3f), V(12.8f, 4.2f, 6.4f), false, m =>
            {
                // the skin's section: out over the rounded crown, back under it
                var skin = new List<Vector2> { new Vector2(-6.3f, 7f) };
                // The outer edge goes from (-6.3, 7) over two quarter arcs of radius 1.1 centred
                // at (∓5.2, 9.9) and down to (6.3, 7). It then steps in to 6.16 and comes back
                // over arcs of radius 0.96 in reverse order. The closed outline is therefore a
                // 0.14-thick skin (1.1 - 0.96) whose outer crown is flat at y 11.
                for (int i = 0; i <= 5; i++)
                {
                    float a = Mathf.PI - i / 5f * Mathf.PI * 0.5f;
                    skin.Add(new Vector2(-5.2f + Mathf.Cos(a) * 1.1f, 9.9f + Mathf.Sin(a) * 1.1f));
                }
                for (int i = 0; i <= 5; i++)
                {
                    float a = Mathf.PI * 0.5f - i / 5f * Mathf.PI * 0.5f;
                    skin.Add(new Vector2(5.2f + Mathf.Cos(a) * 1.1f, 9.9f + Mathf.Sin(a) * 1.1f));
                }
                skin.Add(new Vector2(6.3f, 7f));
                skin.Add(new Vector2(6.16f, 7f));
                for (int i = 0; i <= 5; i++)
                {
                    float a = i / 5f * Mathf.PI * 0.5f;
                    skin.Add(new Vector2(5.2f + Mathf.Cos(a) * 0.96f, 9.9f + Mathf.Sin(a) * 0.96f));
                }
                for (int i = 0; i <= 5; i++)
                {
                    float a = Mathf.PI * 0.5f + i / 5f * Mathf.PI * 0.5f;
                    skin.Add(new Vector2(-5.2f + Mathf.Cos(a) * 0.96f, 9.9f + Mathf.Sin(a) * 0.96f));
                }
                skin.Add(new Vector2(-6.16f, 7f));
                // Extruded 6.1 from z 12.2, the skin ends at 18.3, flush with the 0.14-thick front
                // panel placed at 18.16.
                m.Col(Tone.Ecoat).Prism(skin, null, V(0f, 0f, 12.2f), Vector3.right, Vector3.up, Vector3.forward, 6.1f);

                // the front panel, with the grille opening
                var face = new List<Vector2>
                {
                    new Vector2(-6.3f, 7f), new Vector2(6.3f, 7f), new Vector2(6.3f, 9.9f),
                    new Vector2(5.2f, 11f), new Vector2(-5.2f, 11f), new Vector2(-6.3f, 9.9f),
                };
                // A 9.2 by 3 opening centred at y 9.1 lies inside the face outline. The face's
                // corners at (±5.2, 11) and (±6.3, 9.9) meet the ends of the skin's outer arcs.
                var grille = new List<IList<Vector2>>
                {
                    AnatomyMesh.RoundRect(new Vector2(0f, 9.1f), new Vector2(9.2f, 3f), 0.1f, 1),
                };
                m.Prism(face, grille, V(0f, 0f, 18.16f), Vector3.right, Vector3.up, Vector3.forward, 0.14f);
                m.Col(Tone.Black);
                // Three bars at z 13.4, 15.3 and 17.2 are centred at y 10.82. Their tops reach
                // 10.88, just across the skin's inner crown at 10.86.
                for (int i = 0; i < 3; i++)
                    m.Box(V(0f, 10.82f, 13.4f + i * 1.9f), V(10f, 0.12f, 0.3f));
            }, null).hides = new[] { "Hood" };

            Part("cabFrame", SwingAnatomy.Kind.CabFrame, SwingAnatomy.Sys.Body, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Body,
                 60f, V(0f, 12f, 6.6f), V(14.6f, 10.6f, 11.6f), false, m =>
            {
                // Both profiles are centred at the origin, leaving a 0.06 wall on each face of the
                // hollow tube.
                Vector2[] outer = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.45f, 0.55f), 0.07f, 1);
                Vector2[] inner = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.33f, 0.43f), 0.04f, 1);
                m.Col(Tone.Ecoat);
                // Each side, mirrored by s, gets five members: a sloping front post, upright posts
                // at z 3.3 and 1.25, a roof rail at y 16.95 and a sill at y 7.35. Three roof boxes
                // and three floor boxes then tie the two sides together.
                foreach (float s in new[] { -1f, 1f })
                {
                    m.SweepHollow(new List<Vector3> { V(s * 6.65f, 12.3f, 12f), V(s * 6.6f, 16.9f, 11.2f) }, outer, inner, null, false);
                    m.SweepHollow(new List<Vector3> { V(s * 6.95f, 7.4f, 3.3f), V(s * 6.95f, 16.9f, 3.3f) }, outer, inner, null, false);
                    m.SweepHollow(new List<Vector3> { V(s * 6.95f, 7.4f, 1.25f), V(s * 6.95f, 16.9f, 1.25f) }, outer, inner, null, false);
                    m.SweepHollow(new List<Vector3> { V(s * 6.8f, 16.95f, 11.6f), V(s * 6.8f, 16.95f, 1.2f) }, outer, inner, null, false);
                    m.SweepHollow(new List<Vector3> { V(s * 6.9f, 7.35f, 12f), V(s * 6.9f, 7.35f, 1.2f) }, outer, inner, null, false);
                }
                foreach (float z in new[] { 11.4f, 6.4f, 1.4f })
                    m.Box(V(0f, 17f, z), V(13.4f, 0.2f, 0.5f));
                foreach (float z in new[] { 2.4f, 6.6f, 10.8f })
                    m.Box(V(0f, 7.2f, z), V(13.6f, 0.35f, 0.5f));
            }, null).stands = 160f;

            Part("boxFrame", SwingAnatomy.Kind.BoxFrame, SwingAnatomy.Sys.Body, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Body,
                 80f, V(0f, 14f, -11.3f), V(14.8f, 13.6f, 23.6f), false, m =>
            {
                Vector2[] outer = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.5f, 0.5f), 0.06f, 1);
                Vector2[] inner = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.38f, 0.38f), 0.03f, 1);
                m.Col(Tone.Steel);
                foreach (float s in new[] { -1f, 1f })
                {
                    m.SweepHollow(new List<Vector3> { V(s * 7.05f, 7f, 0.1f), V(s * 7.05f, 20.3f, 0.1f) }, outer, inner, null, false);
                    m.SweepHollow(new List<Vector3> { V(s * 7.05f, 20.25f, 0.1f), V(s * 7.05f, 20.25f, -22.6f) }, outer, inner, null, false);
                }
                // Starting at -21 and stepping 2.8 while below 0, the loop draws eight bows at
                // -21, -18.2, … -1.4. The next value is 1.4, far past 0, so float rounding cannot
                // add a bow near the post.
                for (float z = -21f; z < 0f; z += 2.8f)
                    m.Box(V(0f, 20.25f, z), V(13.9f, 0.18f, 0.32f));
                // The side ribs reuse the same eight z values and span y 7.5 to 20.1 at x ± 7.1.
                for (float z = -21f; z < 0f; z += 2.8f)
                {
                    foreach (float s in new[] { -1f, 1f })
                        m.Box(V(s * 7.1f, 13.8f, z), V(0.14f, 12.6f, 0.32f));
                }
            }, null).stands = 140f;
        }

        /// <summary>
        /// Each station array is read against u by the same index, so each must be at least as long
        /// as u. u must also rise from station to station for At to pick the right segment.
        /// </summary>
        public sealed class HullData
        {
            public string kind;
            public float L;
            public float length, beam, freeboard;
            public float draft, topY;
            public bool steel, outboard, jetski;
            // station tables, indexed along u in [0,1]: sheer half-breadth, keel,
            // deadrise height, buttock, and the section's superellipse power N
            public float[] u, yd, yk, dh, bh, nf;
            // the engine mount geometry the hull meets
            public Vector3 engineC, engineHalf;

            /// <summary>Distance of a station along the length from the middle.</summary>
            public float Z(float uu) => (uu - 0.5f) * L;

            /// <summary>
            /// Interpolates table f linearly over the stations in u. uu is clamped to [0, 1], the
            /// first segment whose end reaches uu is used, and past the last station the last value
            /// of f is returned. Below u[0] the fraction is negative and Mathf.Lerp clamps it,
            /// giving f[0]. The 1e-5 floor avoids dividing by zero at two equal stations. Example:
            /// u = {0, 0.5, 1}, f = {2, 4, 3}, uu = 0.75 gives t2 = 0.5 and a result of 3.5.
            /// </summary>
            private float At(float[] f, float uu)
            {
                uu = Mathf.Clamp01(uu);
                for (int i = 0; i + 1 < u.Length; i++)
                    if (uu <= u[i + 1])
                    {
                        float t2 = (uu - u[i]) / Mathf.Max(1e-5f, u[i + 1] - u[i]);
                        return Mathf.Lerp(f[i], f[i + 1], t2);
                    }
                return f[f.Length - 1];
            }
            /// <summary>Sheer half-breadth at a station.</summary>
            public float Yd(float uu) => At(yd, uu);
            /// <summary>Keel y at a station, clamped to the sheer half-breadth.</summary>
            public float Yk(float uu) => Mathf.Min(At(yk, uu), At(yd, uu));
            /// <summary>
            /// A negative table value reads as zero here, and Sect uses this value as the upper
            /// bound for the buttock.
            /// </summary>
            public float Dh(float uu) => Mathf.Max(0f, At(dh, uu));

            /// <summary>
            /// Cross-section point at fraction t from the keel to the sheer — a superellipse
            /// between the buttock and the deadrise height, shaped by the exponent N.
            /// </summary>
            public Vector2 Sect(float uu, float t)
            {
                // At t = 0 the sine term is 0 and the cosine term 1, giving (b, yk); at t = 1 the
                // point tends to (dh, yd). n = 2 traces a quarter ellipse, and a larger n pulls
                // points toward (dh, yd). At t = 0.5 both terms are 0.707 for n = 2 but 0.841 for
                // n = 4. The 0.6 floor keeps 2/n finite, and the Max(0, …) guards keep Pow off
                // negative bases from rounding near the ends.
                float dh = Dh(uu);
                float b = Mathf.Clamp(At(bh, uu), 0f, dh);
                float yd = Yd(uu), yk = Yk(uu);
                float n = Mathf.Max(0.6f, At(nf, uu));
                float a2 = Mathf.Clamp01(t) * Mathf.PI * 0.5f;
                float cs = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(a2)), 2f / n);
                float cc = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a2)), 2f / n);
                return new Vector2(b + (dh - b) * cs, yd - (yd - yk) * cc);
            }

            /// <summary>A cross-section point moved `inset` along the section's normal.</summary>
            public Vector2 In(float uu, float t, float inset)
            {
                // The tangent is the difference between points 0.02 either side of t, one-sided at
                // the ends, and falls back to (1, 0) if those points coincide. inward is that
                // tangent turned 90° counterclockwise, so a tangent of (1, 0) moves the point by
                // +inset in its second component.
                Vector2 pt = Sect(uu, t);
                Vector2 tg = Sect(uu, Mathf.Min(1f, t + 0.02f)) - Sect(uu, Mathf.Max(0f, t - 0.02f));
                if (tg.sqrMagnitude < 1e-10f)
                    tg = new Vector2(1f, 0f);
                tg.Normalize();
                Vector2 inward = new Vector2(-tg.y, tg.x);
                return pt + inward * inset;
            }
        }

        /// <summary>Engine block geometry: the cylinder rows run from the front along `along`.</summary>
        private struct Eng
        {
            public Vector3 front, along;       // along = the unit direction the rows run
            public int n;
            public bool vee;
            public float tilt;
            public float bore, pitch, deckH, depth, width, headH, coverH, sumpBot;
            /// <summary>
            /// n / 2 is integer division, so a vee with n = 8 has 4 rows and one with n = 5 has 2.
            /// The vee also adds half a pitch on top of the 0.5 both layouts get, while an inline
            /// four with pitch 1.25 is 4 × 1.25 + 0.5 = 5.5 long.
            /// </summary>
            public float Len => (vee ? n / 2 : n) * pitch + 0.5f + (vee ? pitch * 0.5f : 0f);
        }

        /// <summary>A tube hull station: its z, width, height, y and section exponents.</summary>
        private struct JSta
        {
            public float z, w, h, y, n, nb;

            public JSta(float z, float w, float h, float y, float n, float nb)
            {
                this.z = z;
                this.w = w;
                this.h = h;
                this.y = y;
                this.n = n;
                this.nb = nb;
            }
        }

        /// <summary>A point at side s, midway between z0 and z1.</summary>
        internal static Vector3 CuddySeam(float s, float z0, float z1) => V(s * 9.2f, -3.6f, (z0 + z1) * 0.5f);

        private sealed partial class CuddyRun { public float L; public HullData h; public float uA, uB; public bool berths, tug; }

        /// <summary>Everything a build trip shares, computed once per profile.</summary>
        private sealed class Ctx
        {
            public SwingAnatomy.Plan plan;
            public Vector3 bs;
            public string k;
            public bool v8, i4, mid;
            public bool leather, sport, taxi, police, crook;
            public float ct, crankY;
        }
    }
}
