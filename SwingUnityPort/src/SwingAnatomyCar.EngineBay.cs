/*
 * Builds the engine-bay parts of the car model for either a mid-engine or a front-engine layout,
 * chosen by mid. Each Part call gets labels, a position, a size, a flag and a lambda that draws
 * the part from coloured boxes, cylinders, lathes and swept tubes, and each call's result then has
 * its stands value set. Hose and loom end points are placed to meet other parts: the radiator's
 * outlet stubs, the engine's front and axis from e, and the _throttle point. Points the lambdas
 * need, such as the thermostat, the pump and the air box, are worked out before the Part calls
 * that use them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingAnatomyCar
    {
        /// <summary>
        /// Radiator, fans, coolant hoses, air box and battery for either
        /// layout; booster, reservoirs and fuse box for a front engine only;
        /// then the wiring loom.
        /// </summary>
        static void EngineBay(Ctx c, Eng e, bool mid)
        {
            // The unit axis moves hose ends back along the engine, whatever the length of e.along.
            Vector3 al = e.along.normalized;
            float L = e.Len;

            Part("radiator", SwingAnatomy.Kind.Coolant, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Rads, SwingAnatomy.Section.LightEngine, 9f,
                V(0f, 0.25f, 16.55f), V(10.6f, 3f, 0.5f), false, m =>
            {
                // Alloy core with its fins.
                m.Col(Tone.Alloy).Box(V(0f, 0.25f, 16.55f), V(9.6f, 2.8f, 0.34f));
                m.Col(Tone.DarkSteel);
                // Fourteen fins step 0.2 from y = -1.05 up to -1.05 + 13 × 0.2 = 1.55. This keeps
                // them inside the core, which spans -1.15 to 1.65.
                for (int a = 0; a < 14; a++)
                    m.Box(V(0f, -1.05f + a * 0.2f, 16.38f), V(9.5f, 0.05f, 0.02f));
                // The black end tanks either side.
                m.Col(Tone.Black);
                foreach (float n in new[] { -1f, 1f })
                    m.RBox(V(n * 5.05f, 0.25f, 16.55f), V(0.55f, 3f, 0.5f), 0.12f, 2);
                // A filler neck on the right tank, starting at the tank top (0.25 + 1.5 = 1.75).
                m.Col(Tone.Steel).Cyl(V(4.95f, 1.75f, 16.55f), V(4.95f, 2.05f, 16.55f), 0.18f, 10, true);
                // Outlet stubs point rearward: high (y 1.3) on the left tank and low (y -0.9) on
                // the right. Their inner ends at x ±4.85 are where the hoses and pipes below
                // attach, so moving a stub means moving those hose end points too.
                foreach (float n in new[] { -1f, 1f })
                    m.Cyl(V(n * 5.05f, n < 0f ? 1.3f : -0.9f, 16.3f), V(n * 4.85f, n < 0f ? 1.3f : -0.9f, 15.95f), 0.2f, 8, true);
            }).stands = 15f;

            Part("radFan", SwingAnatomy.Kind.Fan, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Fan, 5f,
                V(0f, 0.25f, 16f), V(9.6f, 2.9f, 0.7f), false, m =>
            {
                // A shroud with two fan openings, a seven-bladed fan in each.
                var holes = new List<IList<Vector2>>
                {
                    AnatomyMesh.Circle(new Vector2(-2.2f, 0f), 1.25f, m.Seg(24), true),
                    AnatomyMesh.Circle(new Vector2(2.2f, 0f), 1.25f, m.Seg(24), true)
                };
                // The two circles are passed as holes, so the shroud plate is cut open behind each
                // fan.
                m.Col(Tone.Black).Prism(AnatomyMesh.RoundRect(Vector2.zero, new Vector2(9.2f, 2.8f), 0.3f, 2),
                    holes, V(0f, 0.25f, 16.2f), Vector3.right, Vector3.up, Vector3.back, 0.07f);
                foreach (float x in new[] { -2.2f, 2.2f })
                {
                    Vector3 hub = V(x, 0.25f, 16f);
                    m.Col(Tone.Black).Cyl(hub + V(0f, 0f, 0.12f), hub - V(0f, 0f, 0.35f), 0.4f, 14, true);
                    for (int k = 0; k < 7; k++)
                    {
                        // Blades are spaced 360/7 ≈ 51.4° apart. Each blade sits 0.8 out from the
                        // hub and is turned 28° about its own radial axis to give it pitch.
                        Quaternion q = Quaternion.AngleAxis(k / 7f * 360f, Vector3.forward);
                        m.Box(hub + q * V(0f, 0.8f, 0f), V(0.42f, 0.85f, 0.03f), q * Quaternion.Euler(0f, 28f, 0f));
                    }
                    // Two flat bars reach 1.3 out from the hub to each side, past the 1.25 hole
                    // radius, so the hub meets the shroud.
                    foreach (float s in new[] { -1f, 1f })
                        m.Box(hub + V(s * 0.65f, 0f, 0.06f), V(1.3f, 0.07f, 0.05f));
                }
            }).stands = 10f;

            // In the front layout the thermostat sits 1.5 above e.front on a vee engine and 2
            // above it otherwise, backed 0.3 along the axis. The pump sits 1 up and 0.4 back.
            Vector3 thermo = mid ? V(0f, 0.6f, -3.4f) : e.front + Vector3.up * (e.vee ? 1.5f : 2f) - al * 0.3f;
            Vector3 pump   = mid ? V(0f, -0.4f, -3.3f) : e.front + Vector3.up * 1f - al * 0.4f;
            Part("hoses", SwingAnatomy.Kind.Hose, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Trans, SwingAnatomy.Section.Hoses, 3f,
                mid ? V(0f, -1.2f, 6f) : V(0f, 0.6f, 14f), mid ? V(12f, 3f, 22f) : V(10f, 3f, 6f), false, m =>
                {
                    // Only the front-engine branch keeps this hose tone; the mid branch switches
                    // to alloy.
                    m.Col(Tone.Hose);
                    if (mid)
                    {
                        // Alloy pipes from each end tank, down the sills and
                        // back to the engine.
                        m.Col(Tone.Alloy);
                        // Each pipe starts at its tank's outlet stub and drops to y -1.95 along
                        // the sill at x ±5.6 from z 8 to z -2. It then turns in to x ±2 at z -3.3,
                        // beside the mid-layout pump and thermostat points.
                        foreach (float side in new[] { -1f, 1f })
                            m.SweepTube(new List<Vector3> {
                                V(side * 4.85f, side < 0f ? 1.3f : -0.9f, 15.9f), V(side * 5.2f, -1.4f, 14.5f),
                                V(side * 5.6f, -1.95f, 8f), V(side * 5.6f, -1.95f, -2f), V(side * 2f, -0.6f, -3.3f) }, 0.2f, 0.15f, 8);
                    }
                    else
                    {
                        // The top hose runs from the thermostat to the left tank's upper stub, and
                        // the bottom hose from the pump to the right tank's lower stub.
                        m.SweepTube(new List<Vector3> { thermo, thermo - al * 0.6f + Vector3.up * 0.2f, V(SeatDX, 1.6f, 15.6f), V(-4.85f, 1.3f, 15.95f) },
                            0.21f, 0.15f, 10);
                        m.SweepTube(new List<Vector3> { pump, pump - al * 0.4f - Vector3.up * 0.8f, V(3f, -1.1f, 15.6f), V(4.85f, -0.9f, 15.95f) },
                            0.21f, 0.15f, 10);
                        // A point 85% of the engine length back from its front. Two thin tubes
                        // leave it and end at z 8.55.
                        Vector3 o = e.front + al * (L * 0.85f) + Vector3.up * (e.vee ? 1f : 1.6f);
                        // Each tube starts 0.8 left of its end x, so x = 0.6 starts at -0.2 and x
                        // = 1.1 starts at 0.3.
                        foreach (float x in new[] { 0.6f, 1.1f })
                            m.SweepTube(new List<Vector3> { o + Vector3.right * (x - 0.8f),
                                o + Vector3.up * 0.5f + Vector3.right * x, V(x, 1.5f, 8.55f) }, 0.12f, 0.08f, 8);
                    }
                }).stands = 6f;

            Vector3 box = mid ? V(-3.8f, 0.8f, -7f) : V(-4.3f, 0.9f, 15f);
            // The lambda reads this local, so it sees _throttle as it stands here even if the
            // field changes before the lambda runs.
            Vector3 thrHere = _throttle;
            Part("airbox", SwingAnatomy.Kind.Intake, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic, 3f,
                box, V(2.4f, 1.4f, 2.8f), false, m =>
                {
                    // The air cleaner housing with its filter pleats, and the
                    // intake duct up and over to the throttle.
                    m.Col(Tone.Black).Shell(box, V(2.2f, 1.25f, 2.5f), 0.25f, 0.06f, Quaternion.identity, 2);
                    m.Col(Tone.Lamp);
                    // Nine pleats spaced 0.25 cover z -1 to +1, inside the 2.5-deep shell.
                    for (int a = 0; a < 9; a++) m.Box(box + V(0f, 0.05f, -1f + a * 0.25f), V(1.9f, 0.7f, 0.04f));
                    m.Col(Tone.Black);
                    // The duct leaves sideways (+x) in the mid layout, or up and rearward in the
                    // front layout.
                    Vector3 p1 = thrHere, p0 = box + (mid ? V(1.1f, 0.2f, 0f) : V(0.4f, 0.4f, -1.2f));
                    // The third point is 60% of the way to the throttle and raised 0.6, so the
                    // duct arches over rather than running straight.
                    m.SweepTube(new List<Vector3> { p0, p0 + (mid ? V(0.8f, 0.3f, 0f) : V(0.6f, 0.5f, -0.9f)),
                        Vector3.Lerp(p0, p1, 0.6f) + Vector3.up * 0.6f, p1 }, 0.38f, 0.32f, 12);
                }).stands = 8f;

            Vector3 bat = mid ? V(4.2f, -0.3f, 15.2f) : V(4.5f, 0.35f, 14.4f);
            Part("battery", SwingAnatomy.Kind.Battery, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Battery, 17f,
                bat, V(2.2f, 1.7f, 1.5f), true, m =>
                {
                    m.Col(Tone.BatteryCase).RBox(bat, V(2f, 1.45f, 1.3f), 0.08f, 2);
                    // The lid sits at +0.76, just above the case's half height of 0.725.
                    m.Col(Tone.Black).RBox(bat + V(0f, 0.76f, 0f), V(2.02f, 0.1f, 1.32f), 0.04f, 1);
                    // Six cell caps 0.3 apart span 1.5 in x from the SubFloor offset.
                    for (int a = 0; a < 6; a++)
                        m.Cyl(bat + V(SubFloor + a * 0.3f, 0.8f, 0.3f), bat + V(SubFloor + a * 0.3f, 0.86f, 0.3f), 0.08f, 8, true);
                    m.Col(Tone.Lead);
                    foreach (float side in new[] { -1f, 1f })
                        m.Cone(bat + V(side * 0.65f, 0.8f, -0.35f), bat + V(side * 0.65f, 1.05f, -0.35f), 0.13f, 0.11f, 10, true);
                    // The red cover marks the +x terminal as positive; the red cable starts at its
                    // top (1.15).
                    m.Col(Tone.TermRed).RBox(bat + V(0.65f, 1.1f, -0.35f), V(0.4f, 0.22f, 0.4f), 0.06f, 1);
                    m.Col(Tone.DarkSteel).Box(bat + V(0f, 0.85f, 0.05f), V(2.2f, 0.08f, 0.22f)); // the hold-down bar
                    m.Col(Tone.WireRed).Sweep(new List<Vector3> { bat + V(0.65f, 1.15f, -0.35f), bat + V(0.7f, 1.5f, -1.2f), bat + V(0.3f, 1.3f, -2.6f) }, 0.08f, 6, true);
                    // The negative cable starts at the top of the -x terminal cone (1.05).
                    m.Col(Tone.WireBlack).Sweep(new List<Vector3> { bat + V(-0.65f, 1.05f, -0.35f), bat + V(-1.1f, 0.9f, -0.6f), bat + V(-1.2f, 0.2f, -0.8f) }, 0.08f, 6, true);
                }).stands = 20f;

            // Booster, reservoirs and fuse box are drawn only in the front-engine layout.
            if (!mid)
            {
                Part("booster", SwingAnatomy.Kind.Brake, SwingAnatomy.Sys.Brakes, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Brake, 6f,
                    V(SeatDX, 1.55f, 9.1f), V(2f, 2f, 2.2f), true, m =>
                    {
                        Vector3 p = V(SeatDX, 1.55f, 8.4800005f);
                        // The lathe profile turns a drum about the forward axis: radius 0.92,
                        // bulging to 0.98, and 0.68 deep.
                        m.Col(Tone.DarkSteel).Lathe(p, Vector3.forward, new[]
                        {
                            new Vector2(0f, 0f), new Vector2(0.92f, 0f), new Vector2(0.98f, 0.3f),
                            new Vector2(0.92f, 0.62f), new Vector2(0f, 0.68f)}, m.Seg(20), false);
                        // The cylinder begins at the drum's front face (0.68) and runs to 1.75.
                        m.Col(Tone.Alloy).Cyl(p + V(0f, 0f, 0.68f), p + V(0f, 0f, 1.75f), 0.22f, 10, true);
                        m.Col(Tone.Plexi).RBox(p + V(0f, 0.38f, SubR), V(0.45f, 0.4f, 0.6f), 0.06f, 1);
                        m.Col(Tone.Copper);
                        foreach (float w in new[] { -0.1f, 0.1f })
                            m.Sweep(new List<Vector3> { p + V(w, -0.2f, 1.4f), p + V(w - 0.4f, -0.8f, 1.6f), p + V(-1.5f, -1.4f, 2.4f) }, 0.035f, 5, true);
                    }).stands = 15f;

                Part("reservoirs", SwingAnatomy.Kind.Reservoir, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Reservoirs, 3f,
                    V(4.8f, 0.6f, 12.8f), V(SubR, 2.8f, 6.8f), false, m =>
                    {
                        // The coolant expansion tank and the washer bottle.
                        m.Col(Tone.White).RBox(V(RailLo, 1.25f, 10.4f), V(0.85f, 1f, 1.4f), 0.15f, 2);
                        // A coolant-coloured band 0.2 below the tank's centre shows the fluid
                        // level.
                        m.Col(Tone.Coolant).Box(V(RailLo, 1.05f, 10.4f), V(0.86f, 0.06f, 1.38f));
                        // The cap starts at the tank top, 1.25 + 0.5 = 1.75.
                        m.Col(Tone.Black).Cyl(V(RailLo, 1.75f, 10.6f), V(RailLo, 1.92f, 10.6f), 0.18f, 10, true);
                        m.Col(Tone.Blue).RBox(V(5f, -0.65f, 15.9f), V(0.85f, SubR, SubR), 0.15f, 2);
                        m.Col(Tone.Black).Cyl(V(5f, 0f, 15.9f), V(5f, 0.3f, 15.9f), 0.15f, 8, true);
                    }).stands = 5f;

                Part("fusebox", SwingAnatomy.Kind.Fuse, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Fuse, 2f,
                    V(4.6f, 1.3f, 12f), V(SubR, 0.8f, 1.5f), false, m =>
                    {
                        m.Col(Tone.Black).RBox(V(4.6f, 1.25f, 12f), V(1.1f, 0.62f, 1.4f), 0.08f, 2);
                        // The lid is centred at 1.6, just over the body's top at 1.25 + 0.31 =
                        // 1.56.
                        m.Col(Tone.Plastic).RBox(V(4.6f, 1.6f, 12f), V(1.14f, 0.1f, 1.44f), 0.05f, 1);
                    }).stands = 6f;
            }

            // The front loom starts near the battery, passes over the fuse box at z 12, crosses
            // the car near z 9 and ends on the left. The mid loom runs from the battery along the
            // side at PanY and across behind the engine at z -3.3.
            Part("loom", SwingAnatomy.Kind.Wire, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Wire, SwingAnatomy.Section.Fuse, 6f,
                mid ? V(0f, 0.5f, 6f) : V(0f, 1.4f, 12.5f), mid ? V(12f, 3f, 20f) : V(11f, 2f, 9f), false, m =>
                {
                    // The main loom with a red and a yellow lead run beside it.
                    List<Vector3> loom = mid
                        ? new List<Vector3> { V(4f, 0.5f, 15.2f), V(4.6f, 1f, 12f), V(4.8f, 1.4f, 8.6f),
                            V(5.6f, PanY, 4f), V(5.6f, PanY, -2f), V(3f, 0.6f, -3.3f), V(-3f, 0.6f, -3.3f) }
                        : new List<Vector3> { V(4.3f, 1.4f, 13.8f), V(4.6f, 1.65f, 12f), V(4.5f, 2f, 9f),
                            V(0f, 2.05f, 8.75f), V(-4.5f, 2f, 9f), V(-5f, 1.6f, 12.5f), V(SubTail, SubR, 16.6f) };
                    m.Col(Tone.WireBlack).Sweep(loom, 0.13f, 8, true);
                    m.Col(Tone.WireRed);
                    // Each lead copies the loom's points with a fixed offset: red moves up 0.1 and
                    // right 0.08, and yellow moves up 0.12 and left 0.08. This puts both on top of
                    // the 0.13-radius loom. For example, (4.3, 1.4, 13.8) gives red (4.38, 1.5,
                    // 13.8) and yellow (4.22, 1.52, 13.8).
                    var red = new List<Vector3>();
                    foreach (Vector3 p in loom)
                        red.Add(p + V(0f, 0.1f, 0f) + V(0.08f, 0f, 0f));
                    m.Sweep(red, 0.04f, 5, true);
                    m.Col(Tone.WireYellow);
                    var yellow = new List<Vector3>();
                    foreach (Vector3 p in loom)
                        yellow.Add(p + V(-0.08f, 0.12f, 0f));
                    m.Sweep(yellow, 0.035f, 5, true);
                    // In the front layout a branch leaves the loom at z 9.6. It ends 1.35 above
                    // e.front and 0.6 along the axis, offset by 1.9 × Across(al).
                    if (!mid)
                        m.Col(Tone.WireBlack).Sweep(new List<Vector3> { V(4.5f, 2f, 9.6f), V(RailX, 1.8f, 12f),
                            e.front + Vector3.up * 1.35f + Across(al) * 1.9f + al * 0.6f }, 0.08f, 6, true);
                }).stands = 5f;
        }
    }
}
