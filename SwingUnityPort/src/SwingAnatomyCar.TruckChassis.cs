/*
 * Builds the truck chassis model in TruckChassis by registering one component after another
 * through Part. Each call gets a name, kind, system, material, section, a number, a centre and
 * size, a flag, a detailed mesh builder, and either a simpler builder made of boxes or one
 * cylinder, or null. Most results pass through Seen. All components share one frame built from
 * RailX, RailHi, RailLo and SubR, so stations line up between parts: the drive-shaft centre
 * bearing sits on the z -4.4 cross-member, and the exhaust's tail run starts where the silencer
 * body begins. Channel and Rect supply the 2D sections that Prism and SweepShape draw.
 */
using System.Collections.Generic;
using UnityEngine;
using static Swing.UnityPort.AnatomyMesh;
using static Swing.UnityPort.SwingAnatomy;
using static Swing.UnityPort.SwingSpec;

namespace Swing.UnityPort
{
    // Truck chassis: two channel rails tied by a ladder of channel cross-members, with the
    // running gear, fuel tank, battery box, air tanks, exhaust and silencer hung off it.
    public static partial class SwingAnatomyCar
    {
        /// <summary>
        /// x runs across the truck (rails at ±RailX) and y runs up. z runs along the length, with
        /// the front axle at z 14.2 and the rear axle at z -14.
        /// </summary>
        static void TruckChassis(Ctx c)
        {
            // two full-length steel channel rails
            foreach (float e in new[] { -1f, 1f })
            {
                // sx equals e, so the left rail (e = -1) gets a mirrored Channel and the two rails
                // are mirror images.
                float sx = e;
                var ch = Channel(0.9f, RailHi - RailLo, 0.13f, sx);
                // The prism starts at z -22.6 and runs 40.4, so its middle is -22.6 + 20.2 = -2.4.
                // That is the same z as the part centre and the simple box.
                Seen(Part("rail" + (e < 0 ? "L" : "R"), Kind.Rail, Sys.Structure, Stuff.Steel, Section.Panel, 120,
                    V(sx * RailX, 5.4f, -2.4f), V(1f, 1.4f, 40.4f), false,
                    m => m.Col(Tone.Black).Prism(ch, null, V(sx * RailX, 5.4f, -22.6f), Vector3.right, Vector3.up, Vector3.forward, 40.4f),
                    m => m.Col(Tone.Black).Box(V(sx * RailX, 5.4f, -2.4f), V(0.9f, RailHi - RailLo, 40.4f))),
                    "Rail").stands = 400;
            }
            // cross-members: the channel ladder, with gusset plates at three stations
            Seen(Part("crossmembers", Kind.Cross, Sys.Structure, Stuff.Steel, Section.Panel, 70,
                V(0f, 5.4f, -3f), V(6.2f, 1.4f, 39f), false, m =>
                {
                    m.Col(Tone.Black);
                    // There are seven stations along z. Each channel starts at x -2.15 and runs
                    // 4.3 along x, ending at +2.15, which matches the 4.3-wide boxes of the simple
                    // builder.
                    foreach (float y in new[] { 16.8f, 11.2f, 3.4f, -4.4f, -10.4f, -17.6f, -22.3f })
                        m.Prism(Channel(0.8f, 1.1f, 0.12f, 1f), null, V(-2.15f, 5.4f, y),
                            Vector3.forward, Vector3.up, Vector3.right, 4.3f);
                    m.Col(Tone.DarkSteel);
                    // Gussets go only at three of the seven stations (11.2, 3.4, -10.4), one per
                    // side. Each is a quad from x ±2.15 in to ±1.4, rising from y 5 to RailHi -
                    // 0.25, set 0.6 to 0.05 ahead of the station.
                    foreach (float y in new[] { 11.2f, 3.4f, -10.4f })
                        foreach (float s in new[] { -1f, 1f })
                            m.Plate(V(s * 2.15f, 5f, y - 0.6f), V(s * 1.4f, 5f, y - 0.05f),
                                V(s * 1.4f, RailHi - 0.25f, y - 0.05f), V(s * 2.15f, RailHi - 0.25f, y - 0.6f), 0.06f);
                },
                m =>
                {
                    m.Col(Tone.Black);
                    // The simple builder puts one solid box at each of the same seven stations.
                    foreach (float y in new[] { 16.8f, 11.2f, 3.4f, -4.4f, -10.4f, -17.6f, -22.3f })
                        m.Box(V(0f, 5.4f, y), V(4.3f, 1.1f, 0.8f));
                }));
            // front axle
            Seen(Part("axleF", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, 95,
                V(0f, 3.2f, 14.2f), V(11.6f, 1.6f, SubR), true, m =>
                {
                    // The beam is dropped in the middle: the ends sit at y 3.4 at x ±5.3, and the
                    // centre section lies at y 2.75 between x ±3.6.
                    var path = new List<Vector3>
                    {
                        V(-5.3f, 3.4f, 14.2f), V(-3.6f, 2.75f, 14.2f),
                        V(3.6f, 2.75f, 14.2f), V(5.3f, 3.4f, 14.2f)
                    };
                    // This first sweep is the thin vertical web, 0.12 wide and 0.75 tall.
                    m.Col(Tone.Black).SweepShape(path, Rect(0.12f, 0.75f), null, 1, true, false, Vector3.up);
                    // Two flat strips, 0.55 wide, are swept along the same path shifted ±0.36 in
                    // y. They sit at the web's top and bottom edges (half of 0.75 is 0.375),
                    // forming an I-section.
                    foreach (float r in new[] { -0.36f, 0.36f })
                    {
                        var rp = new List<Vector3>();
                        foreach (var p in path) rp.Add(p + V(0, r, 0));
                        m.SweepShape(rp, Rect(0.55f, 0.1f), null, 1, true, false, Vector3.up);
                    }
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Per side there is a vertical iron pin from y 2.7 to 4.1 at the beam end.
                        // A lathed hub points outward along Vector3.right * s, so the left hub
                        // faces -x.
                        m.Col(Tone.Iron).Cyl(V(s * 5.3f, 2.7f, 14.2f), V(s * 5.3f, 4.1f, 14.2f), .3f, 12, true);
                        m.Col(Tone.Steel).Lathe(V(s * 5.3f, 3.4f, 14.2f), Vector3.right * s, new Vector2[]
                        {
                            new Vector2(0,0), new Vector2(.5f,0), new Vector2(.45f,.25f), new Vector2(.9f,.3f), new Vector2(.9f,.42f), new Vector2(0,.42f)
                        }, 16, false, 0, Mathf.PI * 2);
                        // steering-arm knuckle stub
                        m.Col(Tone.Iron).Box(V(s * RailX * 2f, 3.2f, 13.5f), V(.25f, .25f, 1.1f));
                    }
                }, m => m.Col(Tone.Black).Box(V(0, 2.9f, 14.2f), V(10.6f, .8f, .5f))));
            // front leaf springs
            Seen(Part("springsF", Kind.Spring, Sys.Running, Stuff.Steel, Section.Metal, 60,
                V(0f, 4f, 14.2f), V(6.2f, 1.8f, 7f), true, m =>
                {
                    // Both springs use the same Leaves arguments, mirrored by s; the rear springs
                    // pass larger values and 7 instead of 5.
                    foreach (float s in new[] { -1f, 1f })
                        Leaves(m, s * RailX, 14.2f, 3.0f, 3.85f, 5, .9f, RailLo);
                }, m =>
                {
                    m.Col(Tone.Black);
                    foreach (float s in new[] { -1f, 1f })
                        m.Box(V(s * RailX, 3.9f, 14.2f), V(.9f, .6f, 6));
                }));
            // steering gear, drop arm, track rod and column
            Seen(Part("steering", Kind.Wheel, Sys.Running, Stuff.Cast, Section.Mechanism, 30,
                V(-3f, 4.4f, 15.5f), V(3.4f, 3f, 4.2f), true, m =>
                {
                    m.Col(Tone.Iron).RBox(V(-RailX - 0.65f, 5.5f, 16.9f), V(0.9f, 1, SubR), .15f, 2);
                    m.Col(Tone.DarkSteel).Box(V(-RailX - 0.95f, 4.6f, 16.9f), V(.2f, 1.6f, .35f));   // gear box
                    m.Col(Tone.Steel).Cyl(V(-RailX - 0.95f, 3.9f, 16.9f), V(-5.2f, 3.3f, 13.5f), .12f, 8, true); // drop
                    m.Cyl(V(-5.1f, 2.95f, 13.35f), V(5.1f, 2.95f, 13.35f), .1f, 8, true);             // track rod
                    m.Col(Tone.DarkSteel).Cyl(V(-RailX - 0.65f, 6f, 16.6f), V(-2.4f, 9.6f, 11.8f), .12f, 8, true); // column
                }, null));
            // rear axle with differential housing
            Seen(Part("axleR", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, 220,
                V(0f, 3.4f, -14f), V(8f, 3.4f, 3.6f), true, m =>
                {
                    var beam = m.Col(Tone.Black);
                    // Two tube stubs run from x ±3.5 to ±1.4, leaving a 2.8-wide gap at the centre
                    // for the differential.
                    beam.SweepTube(new List<Vector3> { V(-3.5f, 3.4f, -14f), V(-1.4f, 3.4f, -14f) }, .55f, .4f, 14);
                    m.SweepTube(new List<Vector3> { V(1.4f, 3.4f, -14f), V(3.5f, 3.4f, -14f) }, .55f, .4f, 14);
                    var o = V(0, 3.4f, -14f);
                    // The housing is lathed along +z from 0.8 behind the axle line, reaching
                    // radius 1.5 and narrowing to the pinion nose. Its 1.5 radius overlaps the 1.4
                    // stub ends, so there is no gap.
                    m.Col(Tone.Iron).Lathe(o - V(0, 0, .8f), Vector3.forward, new Vector2[]
                    {
                        new Vector2(0,0), new Vector2(1.25f,0), new Vector2(1.5f,.55f),
                        new Vector2(1.35f,SubR), new Vector2(.75f,1.75f), new Vector2(.5f,2.4f), new Vector2(0,2.4f)
                    }, 20, true, 0, Mathf.PI * 2);
                    // A thin disc of radius 1.3 closes the back face of the housing.
                    m.Col(Tone.DarkSteel).Cyl(o - V(0, 0, .8f), o - V(0, 0, .95f), 1.3f, 20, true);
                    foreach (float s in new[] { -1f, 1f })
                        m.Col(Tone.Steel).Lathe(V(s * 3.5f, 3.4f, -14), Vector3.right * s,
                            new Vector2[] { new Vector2(0, 0), new Vector2(.7f, 0), new Vector2(SubR, .15f), new Vector2(SubR, .3f), new Vector2(0, .3f) }, 16, false, 0, Mathf.PI * 2);
                }, m =>
                {
                    m.Col(Tone.Black).Box(V(0, 3.4f, -14), V(7f, 1f, 1f));
                    m.Col(Tone.Iron).Box(V(0, 3.4f, -14 + .6f), V(2.4f, 2.4f, 1.6f));
                }));
            // rear leaf springs
            Seen(Part("springsR", Kind.Spring, Sys.Running, Stuff.Steel, Section.Metal, 110,
                V(0f, 4f + 0.1f, -14f), V(6.2f, 2.0f, 9f), true, m =>
                {
                    foreach (float s in new[] { -1f, 1f })
                        Leaves(m, s * RailX, -14f, 4.0f, 4f, 7, .9f, RailLo);
                }, m =>
                {
                    m.Col(Tone.Black);
                    foreach (float s in new[] { -1f, 1f })
                        m.Box(V(s * RailX, 4f, -14f), V(.9f, .8f, 8));
                }));
            // dampers
            Seen(Part("dampers", Kind.Damper, Sys.Running, Stuff.Steel, Section.Metal, 18,
                V(0f, 4.5f, 0f), V(7.4f, 3, 30), true, m =>
                {
                    // There are four dampers, one per side at the front (z 13.3) and rear (z -13)
                    // stations.
                    foreach (float fy in new[] { 13.3f, -13f })
                        foreach (float s in new[] { -1f, 1f })
                        {
                            // p is the lower eye and q is the upper mount just under RailHi. The
                            // body covers 0 to 0.6 of p→q and the chrome rod covers 0.55 to 1, so
                            // the two overlap by 0.05.
                            var p = V(s * 3.3f, 3f, fy); var q = V(s * 3.2f, RailHi - 0.45f, fy + .6f);
                            m.Col(Tone.Damper).Cyl(p, Vector3.Lerp(p, q, .6f), .28f, 10, true);
                            m.Col(Tone.Chrome).Cyl(Vector3.Lerp(p, q, .55f), q, .1f, 8, true);
                            // The rubber bush lies across x through the lower eye.
                            m.Col(Tone.Rubber).Cyl(p - V(.2f, 0, 0), p + V(.2f, 0, 0), .2f, 8, true);
                        }
                }, null));
            // drive shaft in two runs with a centre bearing
            var ds0 = V(0f, 5.45f, 4.9f); var ds1 = V(0f, 3.5f + .05f, -14f + 2.5f);
            // The centre bearing sits at z -4.4, the same station as one of the channel
            // cross-members.
            var mid = V(0f, 4.7f, -4.4f);
            Seen(Part("driveshaft", Kind.Driveshaft, Sys.Running, Stuff.Steel, Section.Metal, 40,
                (ds0 + ds1) * .5f, V(SubR, RailX, 17f), false, m =>
                {
                    var s = m.Col(Tone.Steel);
                    // Each run stops 0.4 short of its outer end (ds0 or ds1), leaving room for the
                    // joint placed 0.25 in.
                    s.SweepTube(new List<Vector3> { ds0 + (mid - ds0).normalized * .4f, mid }, .42f, .34f, 12);
                    m.SweepTube(new List<Vector3> { mid, ds1 - (ds1 - mid).normalized * .4f }, .42f, .34f, 12);
                    m.Col(Tone.DarkSteel);
                    // Each joint is two crossed 0.9-long pins, one along x and one along y. They
                    // sit at both shaft ends and at the centre bearing.
                    foreach (var j in new[] { ds0 + (mid - ds0).normalized * .25f, ds1 - (ds1 - mid).normalized * .25f, mid })
                    {
                        m.Cyl(j - V(.45f, 0, 0), j + V(.45f, 0, 0), .09f, 6, true);
                        m.Cyl(j - V(0, .45f, 0), j + V(0, .45f, 0), .09f, 6, true);
                    }
                    // centre bearing block and its cross-member
                    m.RBox(mid + V(0, .55f, 0), V(SubR, .5f, .5f), .08f, 1);
                    // This flat strip, 4.4 wide, carries the bearing block across the frame.
                    m.Box(mid + V(0, .65f, 0), V(4.4f, .15f, .35f));
                }, m => m.Col(Tone.Steel).Cyl(ds0, ds1, .42f, 6, true)));
            // fuel tank with straps, brackets, filler cap and drain
            var ta = SwingVanBody.TankAt; float tr = 1.45f, tl = 5.2f;
            // t0 is the rear end of the tank: the lathe runs tl along +z from t0, so the tank is
            // centred on ta.
            var t0 = ta - V(0, 0, tl * .5f);
            Seen(Part("fuelTank", Kind.FuelTank, Sys.Fuel, Stuff.Steel, Section.Panel, 28, ta,
                V(tr * 2 + .2f, tr * 2 + .6f, tl + .2f), true, m =>
                {
                    // The profile goes out to radius tr with 0.2 chamfers, then returns at 0.07
                    // inside, making a hollow shell. For example, the outer radius is 1.45 and the
                    // inner radius 1.38.
                    m.Col(Tone.Alloy).Lathe(t0, Vector3.forward, new Vector2[]
                    {
                        new Vector2(0,0), new Vector2(tr-.2f, 0), new Vector2(tr, .2f), new Vector2(tr, tl-.2f),
                        new Vector2(tr-.2f, tl), new Vector2(0, tl), new Vector2(0,tl-.07f),
                        new Vector2(tr-.22f, tl-.07f), new Vector2(tr-.07f, tl-.22f), new Vector2(tr-.07f, .22f), new Vector2(tr-.22f, .07f), new Vector2(0,.07f)
                    }, 24, false, 0, Mathf.PI * 2);
                    m.Col(Tone.Black);
                    // Two straps sit SubR in from each end, as rings from tr + 0.02 to tr + 0.1,
                    // so they stand just proud of the shell.
                    foreach (float fz in new[] { SubR, tl - SubR })
                        m.Lathe(t0 + V(0, 0, fz), Vector3.forward, new Vector2[]
                        { new Vector2(tr+.02f,0), new Vector2(tr+.1f,0), new Vector2(tr+.1f,.3f), new Vector2(tr+.02f,.3f), new Vector2(tr+.02f,0) }, 24, false, 0, Mathf.PI * 2);
                    // The brackets' x centre and width come from ta.x, RailX and PanY, so they
                    // follow the tank position taken from SwingVanBody.TankAt.
                    foreach (float fz in new[] { 1.35f, tl - 1.05f })           // tank brackets
                        m.Box(V(ta.x * .5f + PanY + .2f, ta.y + .6f, t0.z + fz), V(Mathf.Abs(ta.x) - RailX - .2f, .25f, .3f));
                    // filler cap and drain
                    m.Col(Tone.Chrome).Cyl(ta + V(.2f, tr - .05f, .9f), ta + V(.2f, tr + .25f, .9f), .32f, 14, true);
                    m.Col(Tone.Black).Cyl(ta + V(.2f, tr - .05f, -1f), ta + V(.2f, tr + .12f, -1f), .4f, 12, true);
                }, m => m.Col(Tone.Alloy).Cyl(t0, t0 + V(0, 0, tl), tr, 8, true)), "FuelTank").stands = 30;
            {
                // fuel level: a circular segment filling the lower part of the tank
                float h = tr - .1f, ii = .35f;
                var seg = new List<Vector2>();
                // Here h = 1.35 and ii = 0.35, so ca = asin(0.259) ≈ 0.262 rad. The clamp keeps
                // asin defined if ii ever exceeds h.
                float ca = Mathf.Asin(Mathf.Clamp(ii / h, -1, 1));   // circle–line intersection angle
                // The angle runs from π - ca to 2π + ca in 16 steps (17 points). Both ends have y
                // = h·sin(ca) = 0.35, so the arc sweeps around the bottom and the chord at y 0.35
                // closes the polygon. The fuel depth is h + ii = 1.7.
                for (int k = 0; k <= 16; k++)
                    { float a = Mathf.Lerp(Mathf.PI - ca, Mathf.PI * 2 + ca, k / 16f); seg.Add(new Vector2(Mathf.Cos(a) * h, Mathf.Sin(a) * h)); }
                Part("fuel", Kind.FuelTank, Sys.Fuel, Stuff.Fluid, Section.Fuel, 160, ta - V(0, .4f, 0),
                    V(h * 2, h + ii, tl - .3f), true,
                    m => m.Col(Tone.Fuel).Prism(seg, null, ta + V(0, 0, -tl * .5f + .12f), Vector3.right, Vector3.up, Vector3.forward, tl - .24f),
                    null).stands = 2;
            }
            // battery box with two batteries and the lead to the cab
            Seen(Part("batteryBox", Kind.Tank, Sys.Electrical, Stuff.Steel, Section.Cell, 70,
                V(4.9f, 4.4f, -8.4f), V(2.4f, 2, 3.2f), true,
                m =>
                {
                    var p0 = V(4.9f, 4.4f, -8.4f);
                    m.Col(Tone.Black).Shell(p0, V(2.2f, 1.8f, 3), .12f, .06f, Quaternion.identity, 2);
                    // There are two batteries, 0.7 either side of the box centre in z. Each has
                    // two terminal posts at x ±0.55 rising from y 4.9 to 5.1.
                    foreach (float rz in new[] { -.7f, .7f })
                    {
                        m.Col(Tone.BatteryCase).RBox(V(4.9f, 4.25f, -8.4f + rz), V(1.8f, 1.3f, SubR), .06f, 2);
                        m.Col(Tone.Lead);
                        foreach (float rx in new[] { -.55f, .55f })
                            m.Cyl(V(4.9f + rx, 4.9f, -8.4f + rz), V(4.9f + rx, 5.1f, -8.4f + rz), .12f, 8, true);
                    }
                    // The red cable starts beside the rear battery's outer terminal and runs
                    // forward to z 10.4.
                    m.Col(Tone.WireRed).Sweep(new List<Vector3> { V(5.45f, 5.1f, -9.1f), V(5.4f, 5.6f, -6f), V(4f, 5.6f, 4f), V(1.6f, 5f, 10.4f) }, .1f, 6, true);
                }, m => m.Col(Tone.Black).Box(V(4.9f, 4.4f, -8.4f), V(2.2f, 1.8f, 3f))));
            // air reservoirs and the air line to the cab
            Seen(Part("airTanks", Kind.Prop, Sys.Running, Stuff.Steel, Section.Metal, 30,
                V(0f, 5f, -7.7f), V(4.4f, 1.4f, 2.8f), true, m =>
                {
                    foreach (float fy in new[] { -7f, -8.4f })
                    {
                        // Each reservoir is lathed along +x from x -1.8 for a length of 3.6,
                        // ending at 1.8 with domed ends of radius 0.55.
                        m.Col(Tone.Black).Lathe(V(-1.8f, 5f - .05f, fy), Vector3.right, new Vector2[] { new Vector2(0, 0), new Vector2(.4f, .05f), new Vector2(.55f, .3f), new Vector2(.55f, 3.3f), new Vector2(.4f, 3.55f), new Vector2(0, 3.6f) }, 16, true, 0, Mathf.PI * 2);
                        // The strap sits at y 5.6, just above each tank's 0.55 radius.
                        m.Col(Tone.DarkSteel).Box(V(0, 5f + .6f, fy), V(4.6f, .12f, .2f));
                    }
                    // The copper line starts at x 1.8, the end of the z -7 tank, and climbs
                    // forward to z 11.6.
                    m.Col(Tone.Copper).Sweep(new List<Vector3>
                        { V(1.8f, 5f, -7), V(2.2f, 5f + .6f, -5), V(2.2f, 5f + .6f, 10), V(1f, 5f + 1.2f, 10 + 1.6f) }, .05f, 5, true);
                }, null));
            // exhaust: two down-pipes joining at an elbow, then the run to the vertical stack
            Seen(Part("exhaust", Kind.Pipe, Sys.Exhaust, Stuff.Steel, Section.Metal, 22,
                V(4.5f, 6.5f, 6f), V(5f, 10f, 12f), false,
                m => { m.Col(Tone.Heat);
                     var elb = V(3.6f, 4.6f, 8.5f);
                     // The right down-pipe from x 3.9 ends exactly at the elbow.
                     m.SweepTube(new List<Vector3>{ V(3.9f,6.2f,10.3f), V(3.9f,5f,9.6f), elb }, .30f,.24f,10);
                     // The left pipe crosses under from x -3.9 and ends slightly offset from the
                     // elbow, so the two tubes do not share an end point.
                     m.SweepTube(new List<Vector3> { V(-3.9f, 6.2f, 10.3f), V(-3.6f, 4.6f, 9.8f), V(1f, 4.3f, 9.4f), elb + V(-.4f, -.1f, .2f) }, .3f,.24f,10);
                     // The joined pipe, slightly larger at 0.34, runs rearward to z 6.4.
                     m.SweepTube(new List<Vector3> { elb, V(4.4f,4.4f,7f), V(4.6f,4.4f,6.4f) }, .34f,.27f,10);
                     // The tail run starts at z RailX, where the silencer prism begins, so the
                     // silencer bridges it and the pipe ending at z 6.4. The run then rises
                     // vertically at x 6.6 to y 13.15.
                     m.SweepTube(new List<Vector3> { V(4.6f,4.4f,RailX) , V(5.8f,4.6f,1.5f), V(6.6f,6.2f,.7f), V(6.6f,13.15f,.7f) }, .4f,.34f,10);
                     // Two clamp blocks hold the vertical stack at y 9 and 12.
                     m.Col(Tone.Black); foreach (float y in new[] { 9f, 12f }) m.Box(V(6.95f, y, .7f), V(.7f, .2f, .25f)); },
                m => m.Col(Tone.Heat).Cyl(V(4.6f, 4.4f, 7f), V(6.6f, 13f, .7f), .4f, 6, true)));
            // silencer
            Seen(Part("silencer", Kind.Silencer, Sys.Exhaust, Stuff.Steel, Section.Structure, 28,
                V(4.6f, 4.4f, 4.5f), V(2f, 2f, 4.2f), true, m =>
                {
                    var pts = AnatomyMesh.Circle(Vector2.zero, .9f, m.Seg(20));
                    // The 0.3 hole lets the inner tube, of radius 0.29, pass through the silencer
                    // body.
                    var holes = new List<IList<Vector2>> { AnatomyMesh.Circle(Vector2.zero, .3f, 10, true) };
                    // The body prism runs 3.8 along z from RailX.
                    m.Col(Tone.Heat).Prism(pts, holes,
                        V(4.6f, 4.4f, RailX), Vector3.right, Vector3.up, Vector3.forward, 3.8f);
                    // The end plates at 2.55 and 6.35 are also 3.8 apart, matching the body
                    // length.
                    m.Col(Tone.Steel); foreach (float fz in new[] { 2.55f, 6.35f }) m.Prism(pts, holes,
                        V(4.6f, 4.4f, fz), Vector3.right, Vector3.up, Vector3.forward, .1f);
                    m.Col(Tone.DarkSteel).SweepTube(new List<Vector3> { V(4.6f, 4.4f, 2.55f), V(4.6f, 4.4f, 6.45f) }, .29f,.24f,10);
                    // Two hanger straps sit at z 3.4 and 5.6, above the body.
                    m.Col(Tone.Black); foreach (float f1 in new[] { 3.4f, 5.6f })
                        m.Box(V(3.6f, 4.9f, f1), V(2.2f, .12f, .25f)); },
                m => m.Col(Tone.Heat).Cyl(V(4.6f, 4.4f, RailX), V(4.6f, 4.4f, 6.4f), .9f, 8, true)));
            // box sills each side + thin cross-members
            Seen(Part("boxSills", Kind.Cross, Sys.Structure, Stuff.Steel, Section.Panel, 90,
                V(0f, 6.5f, -11.3f), V(14.8f, 1, 23.4f), false, m =>
                {
                    m.Col(Tone.Black);
                    // Starting at -22.2 with a step of 2.45 gives ten channels (-22.2, -19.75 …
                    // -0.15). Each one runs 14.4 along x from x -7.2.
                    for (float y = -22.2f; y <= 0.1f; y += 2.45f)
                    {
                        m.Prism(Channel(0.45f, 0.8f, .09f, 1), null, V(-7.2f, 6.48f, y), Vector3.forward, Vector3.up, Vector3.right, 14.4f);
                    }
                    // The side sills at x ±7.15 are 23.2 long, centred on z -11.3.
                    foreach (float s in new[] { -1f, 1f }) m.Box(V(s * 7.15f, 6.65f, -11.3f), V(.3f, .75f, 23.2f));
                }, m => { m.Col(Tone.Black); for (float y = -22.2f; y <= 0.1f; y += 4.9f) m.Box(V(0, 6.5f, y), V(14.4f, .8f, .45f)); }));
            // cab mounts: rubber pads with steel plates on the rails
            Seen(Part("cabMounts", Kind.Prop, Sys.Structure, Stuff.Iron, Section.Prop, 8,
                V(0f, 6.5f, 6.5f), V(6f, 1, 10), false, m =>
                {
                    // There are four mounts, at z 2.2 and 11 on each rail. Each rubber pad rises
                    // 0.55 from RailHi and is topped by a steel plate at y 6.67.
                    foreach (float fy in new[] { 2.2f, 11f })
                        foreach (float s in new[] { -1f, 1f })
                        { m.Col(Tone.Rubber).Cyl(V(s * RailX, RailHi, fy), V(s * RailX, RailHi + .55f, fy), .4f, 12, true);
                          m.Col(Tone.DarkSteel).Box(V(s * RailX, 6.67f, fy), V(SubR, .14f, 1)); }
                }, null));
        }
        static Vector2[] Channel(float w, float h, float t, float open)
        {   // U cross-section, web on the left; a negative open mirrors it
            // For example, Channel(0.8, 1.1, 0.12, 1) gives x from -0.4 to 0.4 and y from -0.55 to
            // 0.55, with a web from x -0.4 to -0.28 and flanges 0.12 thick.
            float l = -w / 2, r = w / 2, b = -h / 2, a = h / 2;
            // The eight points trace the U outline in one pass: along the bottom flange, up the
            // inside of the web, out along the top flange, and back down the outer web edge.
            var p = new[] { new Vector2(l, b), new Vector2(r, b), new Vector2(r, b + t), new Vector2(l + t, b + t),
                            new Vector2(l + t, a - t), new Vector2(r, a - t), new Vector2(r, a), new Vector2(l, a) };
            // Negating x moves the web to the right and also reverses the point winding. Any value
            // of open that is zero or above leaves the section unmirrored.
            if (open < 0) for (int k = 0; k < p.Length; k++) p[k].x = -p[k].x;
            return p;
        }
        /// <summary>
        /// Returns a w by h rectangle centred on the origin, with its corners in counter-clockwise
        /// order starting at the bottom-left.
        /// </summary>
        static Vector2[] Rect(float w, float h) =>
            new[] { new Vector2(-w / 2, -h / 2), new Vector2(w / 2, -h / 2), new Vector2(w / 2, h / 2), new Vector2(-w / 2, h / 2) };
    }
}
