/*
 * Builds the anatomy plan for two vehicles: one from the dimensions in a Heavy record, the other a
 * helicopter. HeavyBuild registers frame, axles, suspension, engine, gearbox, radiator, propshaft,
 * tank, fuel, battery, exhaust and body cage as parts. Each part passes a detailed mesh builder
 * and usually a coarse one, and most are wrapped in Seen with a hide list. MakeHeli runs its Heli*
 * helpers while the static _c holds the new context, then clears it. InSourceUnits, HeliOpening
 * and HeliTheta supply scaling, opening tests and height clamping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Hand-modelled vehicles: every body is built from components and sweep cross-sections, no primitive pods.
    public static partial class SwingAnatomyCar
    {
        /// <summary>
        /// The order matters: the exhaust reads _collectors only after Engine and Gearbox have run,
        /// and it falls back to the engine's rear end when the list is empty.
        /// </summary>
        static void HeavyBuild(Ctx c, Heavy h)
        {
            // The rails stop SubR short of the tail and 1.6 short of the nose. With tail -10, nose
            // 20 and SubR 1, rz0 is -9, rz1 is 18.4 and the rail length is 27.4.
            float along = h.nose - h.tail, rz0 = h.tail + SubR, rz1 = h.nose - 1.6f;

            // ------------------------------------------- frame: channel rails plus a cross-framed chassis belly
            foreach (float s in new float[] { -1f, 1f })
            {
                // sx is the side sign used by the mesh lambdas: -1 builds the left rail and 1 the
                // right.
                float sx = s;
                // The channel depth is 55% of the rail height, but never below 0.8. A rail 2 high
                // gives 1.1, and a rail 1 high gives 0.8.
                var ch = Channel(Mathf.Max(0.8f, (h.railHi - h.railLo) * 0.55f), h.railHi - h.railLo, 0.14f, sx);
                // The detailed builder extrudes the channel along +z from rz0 for the full rail
                // length. The coarse builder is a box of the same length, and the part bound is
                // 0.2 taller than the rail.
                Seen(Part("rail" + (s < 0 ? "L" : "R"), SwingAnatomy.Kind.Rail, SwingAnatomy.Sys.Structure,
                    SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 160f,
                    V(sx * h.railX, (h.railLo + h.railHi) * 0.5f, (rz0 + rz1) * 0.5f),
                    V(SubR, h.railHi - h.railLo + 0.2f, rz1 - rz0), false,
                    m => m.Col(Tone.Black).Prism(ch, null, V(sx * h.railX, (h.railLo + h.railHi) * 0.5f, rz0),
                        Vector3.right, Vector3.up, Vector3.forward, rz1 - rz0),
                    m => m.Col(Tone.Black).Box(V(sx * h.railX, (h.railLo + h.railHi) * 0.5f,
                        (rz0 + rz1) * 0.5f), V(0.9f, h.railHi - h.railLo, rz1 - rz0))), h.hides).stands = 450f;
            }
            // Seven cross channels (k = 0..6) are spaced evenly from rz0+0.5 to rz1-0.5. With the
            // rails above, that is 26.4/6 = 4.4 apart. Each runs along x from -railX+0.45 for
            // 2*(railX-0.45), so both ends stop 0.45 inside the rail centrelines.
            Seen(Part("crossmembers", SwingAnatomy.Kind.Crossmember, SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 90f,
                V(0f, (h.railLo + h.railHi) * 0.5f, (rz0 + rz1) * 0.5f),
                V(h.railX * 2f, 1.6f, rz1 - rz0), false,
                m =>
                {
                    m.Col(Tone.Black);
                    for (int k = 0; k <= 6; k++)
                    {
                        float cz = Mathf.Lerp(rz0 + 0.5f, rz1 - 0.5f, k / 6f);
                        m.Prism(Channel(0.8f, (h.railHi - h.railLo) * 0.8f, 0.12f, 1f), null,
                            V(-h.railX + 0.45f, (h.railLo + h.railHi) * 0.5f, cz),
                            Vector3.forward, Vector3.up, Vector3.right, (h.railX - 0.45f) * 2f);
                    }
                }, null), Array.Empty<string>());
            // ------------------------------------------- axles with dropped centres and little hubs
            Seen(Part("axleF", SwingAnatomy.Kind.Axle, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 140f, V(0f, h.wheelR, h.axF), V(h.hubF * 2f, 1.6f, SubR), true,
                m =>
                {
                    // The dropped centre sits below the wheel centre by 25% of wheelR, capped at
                    // 0.7. wheelR 2 drops 0.5, and wheelR 4 drops 0.7.
                    float top = h.wheelR, low = h.wheelR - Mathf.Min(0.7f, h.wheelR * 0.25f);
                    // Four points run from hub to just outside each rail and back up to the other
                    // hub, forming the cranked beam.
                    var spine = new List<Vector3>
                    {
                        V(-h.hubF + 0.9f, top, h.axF), V(-h.railX - 0.6f, low, h.axF),
                        V(h.railX + 0.6f, low, h.axF), V(h.hubF - 0.9f, top, h.axF)
                    };
                    // The beam's web is swept along the spine; the upright passed in keeps the
                    // section from twisting.
                    m.Col(Tone.Black).SweepShape(spine, Rect(0.14f, 0.8f), null, 1f, true, false, Vector3.up);
                    // Two flange strips follow copies of the spine shifted ±0.38 vertically, which
                    // puts them at the web's top and bottom edges.
                    foreach (float oy in new float[] { -0.38f, 0.38f })
                    {
                        var flange = new List<Vector3>();
                        foreach (var p in spine) flange.Add(p + V(0f, oy, 0f));
                        m.SweepShape(flange, Rect(0.6f, 0.10f), null, 1f, true, false, Vector3.up);
                    }
                    // One hub is lathed on each end, with its axis pointing outward (Vector3.right
                    // * s) so both face away from the centre.
                    foreach (float s in new float[] { -1f, 1f })
                        m.Col(Tone.Steel).Lathe(V(s * (h.hubF - 0.9f), top, h.axF), Vector3.right * s,
                            new[] { new Vector2(0f, 0f), new Vector2(0.55f, 0f), new Vector2(0.5f, 0.3f), new Vector2(1f, 0.35f), new Vector2(1f, 0.5f), new Vector2(0f, 0.5f) }, 16, false);
                }, null), Array.Empty<string>());
            Seen(Part("axleR", SwingAnatomy.Kind.Axle, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 300f, V(0f, h.wheelR, h.axR), V(h.hubR * 2f, 3.4f, 3.6f), true,
                m =>
                {
                    // The two axle tubes run from ±1.5 to ±stub, leaving a 3-unit gap at the
                    // centre that the differential housing fills.
                    float top = h.wheelR, stub = h.hubR - 1.6f;
                    m.Col(Tone.Black).SweepTube(new List<Vector3> { V(-stub, top, h.axR), V(-1.5f, top, h.axR) }, 0.6f, 0.45f, 14);
                    m.SweepTube(new List<Vector3> { V(1.5f, top, h.axR), V(stub, top, h.axR) }, 0.6f, 0.45f, 14);
                    // dir flips the housing's axis with h.rear, and the housing starts 0.9 back
                    // from the axle centre along that axis.
                    var d = V(0f, top, h.axR); float dir = h.rear ? -1f : 1f;
                    m.Col(Tone.Iron).Lathe(d - Vector3.forward * dir * 0.9f, Vector3.forward * dir,
                        new[] { new Vector2(0f, 0f), new Vector2(1.3f, 0f), new Vector2(1.6f, 0.6f), new Vector2(1.4f, 1.3f), new Vector2(0.8f, 1.85f), new Vector2(0.55f, 2.5f), new Vector2(0f, 2.5f) }, 20, true);
                    foreach (float s in new float[] { -1f, 1f })
                        m.Col(Tone.Steel).Lathe(V(s * stub, top, h.axR), Vector3.right * s,
                            new[] { new Vector2(0f, 0f), new Vector2(0.75f, 0f), new Vector2(1.3f, 0.15f), new Vector2(1.3f, 0.32f), new Vector2(0f, 0.32f) }, 16, false);
                }, null), Array.Empty<string>());
            // ------------------------------------------- leaf springs and dampers
            Seen(Part("springs", SwingAnatomy.Kind.Spring, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 160f, V(0f, h.railLo - 0.8f, (h.axF + h.axR) * 0.5f),
                V(h.railX * 2f + SubR, 2f, along), true,
                m =>
                {
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        // The front pack gets 5 leaves at 0.9*wheelR, and the rear pack gets 7 at
                        // 1.15*wheelR, on both sides.
                        Leaves(m, s * h.railX, h.axF, h.wheelR * 0.9f, h.railLo - 0.75f, 5, 0.9f, h.railLo);
                        Leaves(m, s * h.railX, h.axR, h.wheelR * 1.15f, h.railLo - 0.75f, 7, 0.9f, h.railLo);
                    }
                }, m =>
                {
                    // The coarse form is one box per spring, under each rail at each axle,
                    // 2*wheelR long.
                    m.Col(Tone.Black);
                    foreach (float s in new float[] { -1f, 1f })
                        foreach (float az in new[] { h.axF, h.axR })
                            m.Box(V(s * h.railX, h.railLo - 0.7f, az), V(0.9f, 0.7f, h.wheelR * 2f));
                }), Array.Empty<string>());
            Seen(Part("dampers", SwingAnatomy.Kind.Damper, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 20f, V(0f, h.railLo, (h.axF + h.axR) * 0.5f),
                V(h.railX * 2f + 2f, 3f, along), true,
                m =>
                {
                    // Damper stations are 0.9 behind the front axle station and 1 past the rear
                    // one, with one damper on each side at each station.
                    foreach (float z in new[] { h.axF - 0.9f, h.axR + 1f })
                        foreach (float s in new float[] { -1f, 1f })
                        {
                            Vector3 a = V(s * (h.railX + 0.7f), h.wheelR - 0.4f, z);
                            Vector3 b = V(s * (h.railX + 0.6f), h.railHi, z + 0.6f);
                            // The body runs from a to 60% of the way to b. The chrome rod starts
                            // at 55%, so the two overlap and leave no visible gap.
                            m.Col(Tone.Damper).Cyl(a, Vector3.Lerp(a, b, 0.6f), 0.30f, 10, true);
                            m.Col(Tone.Chrome).Cyl(Vector3.Lerp(a, b, 0.55f), b, 0.11f, 8, true);
                        }
                }, null), Array.Empty<string>());
            // ------------------------------------------- mill, gearbox, radiator
            Engine(c, h.engine, false);
            // The gearbox starts where the engine ends: engine.front plus Len along the engine's
            // normalized axis.
            Vector3 fwd = h.engine.along.normalized;
            Vector3 gb0 = h.engine.front + fwd * h.engine.Len;
            Gearbox(c, gb0, fwd, h.rear ? 3.6f : 5f, h.rear);
            // In the rear layout the radiator sits at the left side, 0.8 inside halfW and level
            // with the engine front. Otherwise it sits 1.6 out from the engine front, away from
            // the gearbox, raised by SubR. The part bounds swap orientation to match.
            Vector3 radAt = h.rear ? V(-h.halfW + 0.8f, h.bodyFloor + SubR, h.engine.front.z) : h.engine.front - fwd * 1.6f + Vector3.up * SubR;
            Part("radiator", SwingAnatomy.Kind.Radiator, SwingAnatomy.Sys.Cooling, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Panel, 40f, radAt,
                h.rear ? V(0.8f, 4.4f, 6f) : V(9f, 5f, 0.8f), false,
                m =>
                {
                    // In the rear layout the core is thin in x, with a shroud 0.6 outboard.
                    // Otherwise the core is thin in z, with two uprights at x ±4.5 framing it.
                    if (h.rear)
                    {
                        m.Col(Tone.Alloy).Box(radAt, V(0.45f, 4f, 5.4f));
                        m.Col(Tone.Black).RBox(radAt + V(0.6f, 0, 0), V(0.30f, 4.2f, 5.6f), 0.1f, 1);
                    }
                    else
                    {
                        m.Col(Tone.Alloy).Box(radAt, V(8.4f, 4.6f, 0.45f));
                        m.Col(Tone.Black);
                        foreach (float s in new float[] { -1f, 1f }) m.RBox(radAt + V(s * 4.5f, 0, 0), V(0.6f, 4.8f, 0.6f), 0.12f, 1);
                    }
                }, null).stands = 25f;
            // ------------------------------------------- top-mounted propshaft with universal joints
            if (!h.rear)
            {
                // The shaft runs from 5.3 past the gearbox start to a point over the rear axle
                // shifted RailX in z. It is split at the midpoint so joints can sit at both ends
                // and in the middle.
                Vector3 a0 = gb0 + fwd * 5.3f, b0 = V(0f, h.wheelR + 0.2f, h.axR + RailX), mid = Vector3.Lerp(a0, b0, 0.5f);
                Seen(Part("driveshaft", SwingAnatomy.Kind.Driveshaft, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Steel,
                    SwingAnatomy.Section.Metal, 55f, (a0 + b0) * 0.5f,
                    V(SubR, Mathf.Abs(a0.y - b0.y) + 1f, Mathf.Abs(a0.z - b0.z) + 1f), false,
                    m =>
                    {
                        m.Col(Tone.Steel).SweepTube(new List<Vector3> { a0, mid }, 0.45f, 0.36f, 12);
                        m.SweepTube(new List<Vector3> { mid, b0 }, 0.45f, 0.36f, 12);
                        m.Col(Tone.DarkSteel);
                        foreach (var p in new[] { a0, mid, b0 })
                        {
                            // Each joint is drawn as two short crossed pins, one along x and one
                            // along y.
                            m.Cyl(p - V(0.5f, 0, 0), p + V(0.5f, 0, 0), 0.10f, 6, true);
                            m.Cyl(p - V(0, 0.5f, 0), p + V(0, 0.5f, 0), 0.10f, 6, true);
                        }
                    }, null), Array.Empty<string>());
            }
            // ------------------------------------------- fuel tank, battery with caps
            {
                // The tank is centred on h.tank, and t0 is its end at the lower z.
                Vector3 ta = h.tank; float tr = h.tankR, tl = h.tankLen;
                Vector3 t0 = ta - V(0f, 0f, tl * 0.5f);
                Seen(Part("fuelTank", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Steel,
                    SwingAnatomy.Section.Panel, 30f, ta, V(tr * 2f + 0.2f, tr * 2f + 0.4f, tl + 0.2f), true,
                    m =>
                    {
                        // The profile traces the outer skin with 0.2 chamfers, then returns along
                        // an inner skin 0.07 in, so the lathe yields a hollow shell rather than a
                        // solid.
                        m.Col(Tone.Alloy).Lathe(t0, Vector3.forward,
                            new[] { new Vector2(0f, 0f), new Vector2(tr - 0.2f, 0f), new Vector2(tr, 0.2f), new Vector2(tr, tl - 0.2f), new Vector2(tr - 0.2f, tl), new Vector2(0f, tl), new Vector2(0f, tl - 0.07f), new Vector2(tr - 0.22f, tl - 0.07f), new Vector2(tr - 0.07f, tl - 0.22f), new Vector2(tr - 0.07f, 0.22f), new Vector2(tr - 0.22f, 0.07f), new Vector2(0f, 0.07f) }, 22, false);
                        m.Col(Tone.Black);
                        // Two straps sit 0.9 in from each end, standing just proud of the skin.
                        foreach (float z in new[] { 0.9f, tl - 0.9f })
                            m.Lathe(t0 + V(0f, 0f, z), Vector3.forward,
                                new[] { new Vector2(tr + 0.02f, 0f), new Vector2(tr + 0.1f, 0f), new Vector2(tr + 0.1f, 0.3f), new Vector2(tr + 0.02f, 0.3f), new Vector2(tr + 0.02f, 0f) }, 22, false);
                        // The filler cap rises from the top of the tank, 0.8 forward of its
                        // centre.
                        m.Col(Tone.Chrome).Cyl(ta + V(0f, tr - 0.05f, 0.8f), ta + V(0f, tr + 0.25f, 0.8f), 0.30f, 12, true);
                    },
                    m => m.Col(Tone.Alloy).Cyl(t0, t0 + V(0f, 0f, tl), tr, 8, true)), Array.Empty<string>()).stands = 30f;
                // The fuel: a prism filling the lower part of the tank.
                float Rx = tr - 0.1f, bs = tr * 0.25f;
                // seg is the fuel's cross-section: a circle of radius Rx cut off at height bs. Rx
                // is 0.1 inside the outer skin, so the fuel stays within the 0.07 inner wall.
                var seg = new List<Vector2>();
                {
                    // a0 is the angle where the circle reaches height bs. Sweeping from π-a0 to
                    // 2π+a0 passes through the bottom (3π/2), giving 15 points below the cut. For
                    // tr 1.1: Rx 1.0, bs 0.275, a0 ≈ 0.279 rad. The clamp keeps Asin defined if bs
                    // exceeds Rx.
                    float a0 = Mathf.Asin(Mathf.Clamp(bs / Rx, -1f, 1f));
                    for (int k = 0; k <= 14; k++)
                    {
                        float t = Mathf.Lerp(Mathf.PI - a0, Mathf.PI * 2f + a0, k / 14f);
                        seg.Add(new Vector2(Mathf.Cos(t) * Rx, Mathf.Sin(t) * Rx));
                    }
                }
                // The fuel prism starts 0.12 in from the tank end and is extruded tl-0.24, so it
                // clears both end walls.
                Part("fuel", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Fluid,
                    SwingAnatomy.Section.Fuel, 150f, ta - V(0f, tr * 0.3f, 0f),
                    V(Rx * 2f, Rx + bs, tl - 0.3f), true,
                    m => m.Col(Tone.Fuel).Prism(seg, null,
                        ta + V(0f, 0f, -tl * 0.5f + 0.12f),
                        Vector3.right, Vector3.up, Vector3.forward, tl - 0.24f)).stands = 2f;
            }
            // The battery box is an open shell holding two cells at z ±0.9, each with a pair of
            // terminals 0.55 either side of centre.
            Vector3 bb = h.battery;
            Seen(Part("batteryBox", SwingAnatomy.Kind.Battery, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Battery, 70f, bb, V(2.4f, 2.4f, 4.2f), true,
                m =>
                {
                    m.Col(Tone.Black).Shell(bb, V(2.2f, 2.2f, 4f), 0.12f, 0.06f, Quaternion.identity, 2);
                    foreach (float z in new float[] { -0.9f, 0.9f })
                    {
                        m.Col(Tone.BatteryCase).RBox(bb + V(0f, -0.15f, z), V(1.8f, 1.5f, 1.4f), 0.06f, 2);
                        m.Col(Tone.Lead);
                        foreach (float sx in new float[] { -0.55f, 0.55f }) m.Cyl(bb + V(sx, 0.6f, z), bb + V(sx, 0.8f, z), 0.12f, 8, true);
                    }
                }, m => m.Col(Tone.Black).Box(bb, V(2.2f, 2.2f, 4f))), Array.Empty<string>());
            // ------------------------------------------- exhaust: manifold, collector curve, muffler can
            Vector3 col = _collectors.Count > 0 ? _collectors[0] : h.engine.front + fwd * h.engine.Len;
            // Exhaust route: down from the first collector to a low bend, then a straight run
            // through the muffler to h.exhaustOut.
            var outP = h.exhaustOut;
            Seen(Part("exhaust", SwingAnatomy.Kind.Exhaust, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 30f, (col + outP) * 0.5f,
                V(Mathf.Abs(col.x - outP.x) + 2f, Mathf.Abs(col.y - outP.y) + 2f, Mathf.Abs(col.z - outP.z) + 2f), false,
                m =>
                {
                    // The bend drops 0.4 below whichever is lower, the collector or the rail
                    // bottom, and sits 20% of the way toward the outlet in z.
                    var mid = V(col.x, Mathf.Min(col.y, h.railLo) - 0.4f, col.z + (outP.z - col.z) * 0.2f);
                    // The muffler is centred 55% of the way from the bend to the outlet.
                    Vector3 mc = Vector3.Lerp(mid, outP, 0.55f);
                    m.Col(Tone.Heat).SweepTube(new List<Vector3> { col, mid, mc - (outP - mid).normalized * 1.6f }, 0.32f, 0.25f, 10);
                    Vector3 dir = (outP - mid).normalized;
                    // The can is lathed 3.2 long starting 1.6 before its centre. It ends exactly
                    // where the inlet tube stops and the tailpipe begins, at 1.6 either side of
                    // mc.
                    m.Lathe(mc - dir * 1.6f, dir, new[] { new Vector2(0.32f, 0f), new Vector2(0.9f, 0.3f), new Vector2(0.9f, 2.9f), new Vector2(0.32f, 3.2f) }, 16, false);
                    m.SweepTube(new List<Vector3> { mc + dir * 1.6f, outP }, 0.3f, 0.24f, 10);
                }, null), Array.Empty<string>());
            // ------------------------------------------- the saloon: roof bows on a floor-to-roof rail cage
            Part("bodyFrame", SwingAnatomy.Kind.RoofBow, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Panel, 160f, V(0f, (h.bodyFloor + h.bodyRoof) * 0.5f, (h.bodyZ0 + h.bodyZ1) * 0.5f),
                V(h.bodyHalfW * 2f, h.bodyRoof - h.bodyFloor, h.bodyZ1 - h.bodyZ0), false,
                m =>
                {
                    // Hollow rounded-box section for the roof and floor rails.
                    var railR = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.5f,0.5f), 0.06f, 1);
                    var roofR = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.38f,0.38f), 0.03f, 1);
                    // The cage's side rails and posts are inset 0.3 from the body's half width.
                    float roofX = h.bodyHalfW - 0.3f;
                    m.Col(Tone.Steel);
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        m.SweepHollow(new List<Vector3> { V(s * roofX, h.bodyRoof - 0.2f, h.bodyZ1 - 0.3f), V(s * roofX, h.bodyRoof - 0.2f, h.bodyZ0 + 0.3f) }, railR, roofR, null, true);
                        m.SweepHollow(new List<Vector3> { V(s * roofX, h.bodyFloor + 0.1f, h.bodyZ1 - 0.3f), V(s * roofX, h.bodyFloor + 0.1f, h.bodyZ0 + 0.3f) }, railR, roofR, null, true);
                    }
                    // The bow gap count is the body length over 3.4, rounded, with a minimum of 3,
                    // which gives n+1 bows. A length of 20 gives 6 gaps and 7 bows; a length of 5
                    // would round to 1 but is raised to 3.
                    int n = Mathf.Max(3, Mathf.RoundToInt((h.bodyZ1 - h.bodyZ0) / 3.4f));
                    for (int k = 0; k <= n; k++)
                    {
                        float z = Mathf.Lerp(h.bodyZ0 + 0.3f, h.bodyZ1 - 0.3f, k / (float)n);
                        foreach (float s in new float[] { -1f, 1f })
                            m.Box(V(s * roofX, (h.bodyFloor + h.bodyRoof) * 0.5f, z), V(0.16f, h.bodyRoof - h.bodyFloor - 0.3f, 0.34f));
                        m.Box(V(0f, h.bodyRoof - 0.2f, z), V(roofX * 2f, 0.2f, 0.34f));
                        // Colour persists on m between calls, so the floor bearer sets black and
                        // the next line restores steel before the next bow's posts.
                        m.Col(Tone.Black).Box(V(0f, h.bodyFloor - 0.25f, z), V(roofX * 2f, 0.35f, 0.4f));
                        m.Col(Tone.Steel);
                    }
                }, null).stands = 220f;
        }

        // ===================================================================== HELICOPTER
        public static SwingAnatomy.Plan MakeHeli()
        {
            // The context's bs uses the same 6.76 factor that InSourceUnits divides by.
            var c = new Ctx { plan = new SwingAnatomy.Plan(), k = "heli", bs = Vector3.one * 6.76f };
            c.plan.family = SwingAnatomy.Family.Heli;
            c.plan.rootLift = Vector3.zero;
            c.plan.visualPath = ""; c.plan.cockpitPath = ""; c.plan.hideUnder = "";
            // _c holds this context while the helpers and Part run. The finally block clears it
            // even if a helper throws, so no stale plan stays attached.
            _c = c;
            try
            {
                HeliCabin(c);
                HeliControls(c);
                HeliBones(c);
                HeliDrive(c);
                HeliFuel(c);
                // The rotor blade is registered at the hub with zero size and no mesh builders.
                Part("rotorBlade", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Running, SwingAnatomy.Stuff.Alloy,
                    SwingAnatomy.Section.Honeycomb, 40f, SwingHeliShape.Hub, Vector3.zero, true).stands = 30f;
            }
            finally
            {
                _c = null;
            }
            return c.plan;
        }

        // Interior arguments are authored in source units; the result is added scaled down by the visual's factor.
        static void InSourceUnits(AnatomyMesh m, Action<AnatomyMesh> build)
        {
            // The temporary mesh copies Detail, and the caller's build runs on it. The baked
            // result is added through the current frame scaled by 1/6.76, so an argument of 6.76
            // lands as 1 unit.
            var t = new AnatomyMesh { Detail = m.Detail };
            build(t);
            m.Add(t.Bake(), m.CurrentFrame * Matrix4x4.Scale(Vector3.one / 6.76f));
        }

        // Whether a point of the cabin skin at station z and height a lies in one of its openings.
        static bool HeliOpening(float z, float a)
        {
            // Every opening is an inclusive rectangle in (z, a), checked in order, and the first
            // match returns. For example, z 3.5 with a 0.2 falls in the windshield.
            if (z <= 4.02f && z >= 2.68f && a >= 0.13f) return true;               // windshield
            if (z <= 3.98f && z >= 3.28f && a >= -0.56f && a <= -0.15f) return true; // 3/4 door
            if (z <= 2.56f && z >= 1.62f && a >= 0.13f && a <= 0.71f) return true;   // rear doorway
            if (z <= 1.50f && z >= 0.05f && a >= -0.83f && a <= 0.79f) return true;  // tail ramp and boom
            if (z <= -0.12f && z >= -1.32f && a >= 0.13f && a <= 0.71f) return true; // rear doorway starboard
            return false;
        }

        // The section's own surface angle at a height, clamped inside the inset skin.
        static float HeliTheta(SwingHeliShape.Sec s, float a, float inset)
        {
            // Heights of 9 or more return π/2 directly. Heights of -9 or less are replaced by the
            // higher of -0.955-yc and the lower limit.
            if (a >= 9f) return (1.5707964f); // sentinel: straight up
            if (a <= -9f) a = Mathf.Max(-0.955f - s.yc, -s.hB + inset + 0.03f);
            // The height is kept 0.03 inside the bottom and 0.005 inside the top of the inset
            // skin. With hB 1, hT 1 and inset 0.1, the range is [-0.87, 0.895], so a = 2 becomes
            // 0.895.
            a = Mathf.Clamp(a, -s.hB + inset + 0.03f, s.hT - inset - 0.005f);
            return SwingHeliShape.ThetaAt(s, a, inset);
        }
    }
}
