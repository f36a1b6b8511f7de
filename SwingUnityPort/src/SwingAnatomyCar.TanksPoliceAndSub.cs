/*
 * Builds the mesh parts for three vehicle interiors: jet fuselage fuel tanks with an optional
 * radar and gun, a police-car accessory kit, and a complete submarine plan. Each part goes through
 * Part, which takes a name, Kind, Sys, Stuff and Section tags, a number, two placement vectors, a
 * flag and a delegate that draws the mesh. The delegates call Col first and then a run of shapes
 * meant to share that tone. MakeSub is the only method here that sets up the shared static _c. It
 * stores a fresh Ctx there, runs SubInside, then clears it. JetTanks and PoliceKit neither set nor
 * clear _c.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingAnatomyCar
    {
        /// <summary>
        /// Adds the fuselage tank shell and the fuel inside it, plus a radar and a gun when the
        /// spec asks for them. The switch picks a tank centre tc and size ts for each aircraft
        /// type. Every later step derives its geometry from those two vectors and from j, so
        /// changing a case moves the shells, the fuel, the hoses and the Part bounds together.
        /// </summary>
        private static void JetTanks(JetSpec j, SwingAircraftBuild.Type type)
        {
            Vector3 tc;
            Vector3 ts;
            // SuperHornet gets the narrowest tank (1 wide), placed highest at 0.4 up. Lightning
            // gets the widest (2.4), placed furthest toward negative z. Every other type,
            // Starfighter included, shares the default tank, which is 1.6 wide.
            switch (type)
            {
                case SwingAircraftBuild.Type.SuperHornet:
                    tc = V(0f, 0.4f, -1f);
                    ts = V(1f, 0.62f, 4.2f);
                    break;
                case SwingAircraftBuild.Type.Lightning:
                    tc = V(0f, 0.12f, -1.6f);
                    ts = V(2.4f, 0.7f, 4f);
                    break;
                default:
                    tc = V(0f, 0.12f, -1.4f);
                    ts = V(1.6f, 0.58f, 4.2f);
                    break;
            }
            // Every type except the Starfighter splits the fuselage tank into a left and a right cell. The Starfighter
            // keeps one shell across the full width.
            bool split = type != SwingAircraftBuild.Type.Starfighter;
            // This is the space left between the two cells in x. Lightning uses SubR instead of
            // 0.25. The split maths below needs gap to stay under ts.x, or the cell width half
            // drops to zero or below.
            float gap = type == SwingAircraftBuild.Type.Lightning ? SubR : 0.25f;
            // The Part box is the tank size grown by 0.1 on each axis, around the same centre tc.
            Part(
                "fuselageTanks",
                SwingAnatomy.Kind.FuelTank,
                SwingAnatomy.Sys.Fuel,
                SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Rubber,
                120f,
                tc,
                ts + V(0.1f, 0.1f, 0.1f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.TankPlastic);
                    // For an unsplit tank this draws one shell over the whole size. The early
                    // return also skips the hoses, so a Starfighter gets none.
                    if (!split)
                    {
                        m.Shell(tc, ts, 0.12f, 0.02f, Quaternion.identity, 2);
                        return;
                    }
                    // This is the width of each cell, chosen so that the two cells plus the gap
                    // fill ts.x exactly. For the default type: (1.6 - 0.25) * 0.5 = 0.675.
                    float half = (ts.x - gap) * 0.5f;
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        // Each cell's centre sits at s * (gap + half) / 2, which puts its inner
                        // face at gap / 2 and its outer face at ts.x / 2. For the default type the
                        // centre is at 0.4625 and the cell spans 0.125 to 0.8 on each side.
                        m.Shell(
                            tc + V(s * (gap + half) * 0.5f, 0f, 0f),
                            V(half, ts.y, ts.z),
                            0.12f,
                            0.02f,
                            Quaternion.identity,
                            2);
                    }
                    m.Col(Tone.Hose);
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        // Draws one hose per cell, from the cell's lower rear (half its height
                        // down, 0.4 of its length toward -z) to a point beside the engine. It
                        // reads the last engineX entry, so engineX must not be empty. Mathf.Abs
                        // times the side sign s mirrors the two hoses whatever sign that entry
                        // has. The end point is 0.8 of that distance out, 0.2 above engineY and
                        // 0.3 short of engineFront.
                        m.Sweep(
                            new List<Vector3>
                            {
                            tc + V(s * (gap + half) * 0.5f, -ts.y * 0.5f, -ts.z * 0.4f),
                            V(s * Mathf.Abs(j.engineX[j.engineX.Length - 1]) * 0.8f, j.engineY + 0.2f, j.engineFront - 0.3f)
                            },
                            0.02f,
                            6,
                            true,
                            null);
                    }
                },
                null).stands = 30f;
            // Adds the fuel volume. Its centre is 0.05 below tc, and its Part box is 0.06, 0.14
            // and 0.06 smaller than ts, so the fluid sits inside the shell and slightly low.
            Part(
                "fuselageFuel",
                SwingAnatomy.Kind.FuelTank,
                SwingAnatomy.Sys.Fuel,
                SwingAnatomy.Stuff.Fluid,
                SwingAnatomy.Section.Fuel,
                3000f,
                tc - V(0f, 0.05f, 0f),
                ts - V(0.06f, 0.14f, 0.06f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.Fuel);
                    // The drawn fuel is 0.05 under ts in x and z and 0.12 under in y. Together
                    // with the 0.05 drop, this keeps it within the shell.
                    Vector3 inner = ts - V(0.05f, 0.12f, 0.05f);
                    if (!split)
                    {
                        m.RBox(tc - V(0f, 0.05f, 0f), inner, 0.1f, 1);
                        return;
                    }
                    // Uses the same cell layout as the shell, so each fuel block shares its cell's
                    // x centre. Each block is 0.05 narrower than its cell.
                    float half = (ts.x - gap) * 0.5f;
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        m.RBox(
                            tc + V(s * (gap + half) * 0.5f, -0.05f, 0f),
                            V(half - 0.05f, inner.y, inner.z),
                            0.1f,
                            1);
                    }
                },
                null).stands = 2f;
            // The radar is placed from fuselage station 2, so j.st needs at least three entries
            // whenever j.radar is set.
            if (j.radar)
            {
                // The dish centre lies on the centreline at station 2's height, 0.25 past that
                // station in z.
                Vector3 rc = V(0f, j.st[2].y, j.st[2].z + 0.25f);
                // The dish radius is 85% of the smaller of station 2's w and h. The Part box is
                // 2.2 times this radius on each side and 1.8 deep. It is centred 0.6 behind the
                // dish so it takes in the boxes and cable drawn there.
                float rr = Mathf.Min(j.st[2].w, j.st[2].h) * 0.85f;
                Part(
                    "radar",
                    SwingAnatomy.Kind.Other,
                    SwingAnatomy.Sys.Electrical,
                    SwingAnatomy.Stuff.Plastic,
                    SwingAnatomy.Section.Dash,
                    60f,
                    rc + V(0f, 0f, -0.6f),
                    V(rr * 2.2f, rr * 2.2f, 1.8f),
                    false,
                    delegate (AnatomyMesh m)
                    {
                        // The dish is a flat rectangle profile, rr by 0.06, revolved a full 2π
                        // about Vector3.forward with 20 segments.
                        m.Col(Tone.DarkSteel).Lathe(
                            rc,
                            Vector3.forward,
                            new Vector2[4]
                            {
                            new Vector2(0f, 0f),
                            new Vector2(rr, 0f),
                            new Vector2(rr, 0.06f),
                            new Vector2(0f, 0.06f)
                            },
                            20,
                            false,
                            0f,
                            Mathf.PI * 2f);
                        // The face disc is 0.95 of the dish radius. It starts at 0.061, just past
                        // the dish's 0.06 depth, so the two surfaces do not coincide.
                        m.Col(Tone.Gauge).Lathe(
                            rc + V(0f, 0f, 0.061f),
                            Vector3.forward,
                            new Vector2[4]
                            {
                            new Vector2(0f, 0f),
                            new Vector2(rr * 0.95f, 0f),
                            new Vector2(rr * 0.95f, 0.004f),
                            new Vector2(0f, 0.004f)
                            },
                            20,
                            false,
                            0f,
                            Mathf.PI * 2f);
                        // The mount shaft runs from 0.02 to 0.3 behind the dish centre.
                        m.Col(Tone.Steel).Cyl(rc - V(0f, 0f, 0.02f), rc - V(0f, 0f, 0.3f), 0.06f, 10, true);
                        m.Col(Tone.Black);
                        // Four boxes form a 2 by 2 grid 0.55 behind the dish. k % 2 picks x -0.12
                        // or 0.12, and k / 2 picks y -0.12 or 0.12, so k = 3 lands at (0.12,
                        // 0.12).
                        for (int k = 0; k < 4; k++)
                        {
                            m.RBox(rc + V(k % 2 == 0 ? -0.12f : 0.12f, -0.12f + (k / 2) * 0.24f, -0.55f), V(0.2f, 0.2f, 0.36f), 0.01f, 1);
                        }
                        // The cable runs from behind the radar down to a point 1.2 past j.seat in
                        // z and 0.3 below it.
                        m.Col(Tone.WireBlack).Sweep(
                            new List<Vector3>
                            {
                            rc + V(0f, 0f, -0.75f),
                            rc + V(0f, -0.1f, -1.2f),
                            V(0f, j.seat.y - 0.3f, j.seat.z + 1.2f)
                            },
                            0.03f,
                            6,
                            true,
                            null);
                    },
                    null).stands = 25f;
            }
            // The gun position is fixed rather than taken from j. It runs between z 5.3 and 7.3 at
            // height 0.42.
            if (j.gun)
            {
                Vector3 g0 = V(0f, 0.42f, 7.3f);
                Vector3 g1 = V(0f, 0.42f, 5.3f);
                // The Part centre is the barrel midpoint, z 6.3. Its 2.4 length covers the 2-unit
                // barrels with margin.
                Part(
                    "gun",
                    SwingAnatomy.Kind.Other,
                    SwingAnatomy.Sys.Running,
                    SwingAnatomy.Stuff.Steel,
                    SwingAnatomy.Section.Metal,
                    112f,
                    0.5f * (g0 + g1),
                    V(0.3f, 0.3f, 2.4f),
                    true,
                    delegate (AnatomyMesh m)
                    {
                        // Six barrels sit around the axis at 60° steps (π/3), each 0.06 from it.
                        // For example, k = 1 sits at angle π/3 with offset about (0.03, 0.052).
                        for (int k = 0; k < 6; k++)
                        {
                            float rot = (float)k * Mathf.PI / 3f;
                            Vector3 off = new Vector3(Mathf.Cos(rot), Mathf.Sin(rot), 0f) * 0.06f;
                            m.Col(Tone.DarkSteel).Tube(g1 + off, g0 + off, 0.018f, 0.01f, 8);
                        }
                        // Two rings, each 0.04 thick, sit along the barrel cluster at z 5.9 and
                        // 6.9.
                        foreach (float r in new float[2] { 5.9f, 6.9f })
                        {
                            m.Col(Tone.Steel).Cyl(V(0f, 0.42f, r), V(0f, 0.42f, r + 0.04f), 0.1f, 12, true);
                        }
                        // This box is 0.5 long and centred 0.25 below g1's z, so it spans 4.8 to
                        // 5.3 and ends where the barrels start.
                        m.Col(Tone.Black).RBox(g1 + V(0f, 0f, -0.25f), V(0.24f, 0.24f, 0.5f), 0.03f, 1);
                        // The feed line leaves just below that box and runs to z 1.6, 0.1 below
                        // the origin.
                        m.Col(Tone.DarkSteel).Sweep(
                            new List<Vector3>
                            {
                            g1 + V(0f, -0.1f, -0.4f),
                            V(0f, 0.2f, 4.6f),
                            V(0f, -0.1f, 1.6f)
                            },
                            0.06f,
                            6,
                            true,
                            null);
                    },
                    null).stands = 120f;
            }
        }

        /// <summary>
        /// Adds four police accessories: the roof light bar, the push bar, the radio rack and the
        /// trunk gear. Every coordinate is a constant, so the parts land in the same place on every
        /// call.
        /// </summary>
        private static void PoliceKit(Ctx c)
        {
            // The light bar's hides list gets the single name "policeBarBase".
            Part(
                "lightBar",
                SwingAnatomy.Kind.Other,
                SwingAnatomy.Sys.Electrical,
                SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Lights,
                9f,
                V(0f, 6.62f, -1f),
                V(9.6f, 0.7f, 2f),
                false,
                delegate (AnatomyMesh m)
                {
                    // The housing shell is 9.4 wide; the lens strips and slats are drawn inside
                    // it.
                    m.Col(Tone.Black).Shell(V(0f, 6.59f, -1f), V(9.4f, 0.42f, 1.9f), 0.12f, 0.07f, Quaternion.identity, 2);
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        float ox = s * 2.15f;
                        // Each side gets a green strip 3.4 wide, centred at x = ±2.15.
                        m.Col(Tone.Green).Box(V(ox, 6.52f, -1f), V(3.4f, 0.04f, 1.2f));
                        m.Col(Tone.DarkSteel);
                        // Nine slats sit 0.375 apart, from ox - 1.5 to ox + 1.5, symmetric about
                        // the strip centre; k = 4 sits on ox.
                        for (int k = 0; k < 9; k++)
                        {
                            m.Box(V(ox - 1.5f + (float)k * 0.375f, 6.6f, -1f), V(0.06f, 0.12f, 1f));
                        }
                        // A wire runs from near the centre (x ±0.45) out to the side's strip and
                        // up to y 6.79.
                        m.Col(Tone.WireBlack).Sweep(
                            new List<Vector3>
                            {
                            V(s * 0.45f, 6.62f, -1f),
                            V(ox, 6.66f, -0.7f),
                            V(ox, 6.79f, -0.7f)
                            },
                            0.04f,
                            5,
                            true,
                            null);
                    }
                    // A central box sits between the two sides, and its cable runs down to y 5.9.
                    m.Col(Tone.DarkSteel).RBox(V(0f, 6.6f, -1f), V(0.8f, 0.3f, 1.2f), 0.05f, 1);
                    m.Col(Tone.WireBlack).Sweep(
                        new List<Vector3>
                        {
                        V(0f, 6.5f, -1f),
                        V(0.2f, 6.3f, -1.3f),
                        V(0.4f, 5.9f, -1.4f)
                        },
                        0.07f,
                        6,
                        true,
                        null);
                    m.Col(Tone.Black);
                    // Four feet are placed at x ±4.1 near the bar ends, each at z -1 ± 0.7.
                    foreach (float s in new float[2] { -4.1f, 4.1f })
                    {
                        foreach (float o in new float[2] { -0.7f, 0.7f })
                        {
                            m.Box(V(s, 6.36f, -1f + o), V(0.5f, 0.12f, 0.4f));
                        }
                    }
                },
                null)
                .hides = new string[1] { "policeBarBase" };
            // The push bar sits near z 19. It is built from two uprights, two crossbars and rubber
            // pads. Its hides list names both "pushBar" and "pushBarPad".
            Part(
                "pushBar",
                SwingAnatomy.Kind.Bumper,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                22f,
                V(0f, -0.5f, 19f),
                V(6.2f, 4.2f, 1.4f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.Black);
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        float x = s * 2.6f;
                        // Each upright runs from y -2.3 to 1.4, at x ±2.6 and z 19.25.
                        m.SweepTube(
                            new List<Vector3>
                            {
                            V(x, -2.3f, 19.25f),
                            V(x, 1.4f, 19.25f)
                            },
                            0.24f,
                            0.17f,
                            12);
                        // A short stub at y -1.6 runs from the upright's z of 19.25 to 18.55.
                        m.SweepTube(
                            new List<Vector3>
                            {
                            V(x, -1.6f, 19.25f),
                            V(x, -1.6f, 18.55f)
                            },
                            0.2f,
                            0.14f,
                            10);
                        // The pad is 0.18 deep and centred at z 19.52, so it spans 19.43 to 19.61,
                        // in front of the upright's axis at 19.25.
                        m.Col(Tone.Rubber).RBox(V(x, -0.4f, 19.52f), V(0.5f, 3.4f, 0.18f), 0.06f, 1);
                        // Resets the tone to black because the next loop pass starts with
                        // SweepTube. Without this, the second side's tubes would be drawn in the
                        // rubber tone.
                        m.Col(Tone.Black);
                    }
                    // Crossbars at y 1.25 and -0.9 span exactly between the two uprights at x
                    // ±2.6.
                    foreach (float y in new float[2] { 1.25f, -0.9f })
                    {
                        m.SweepTube(
                            new List<Vector3>
                            {
                            V(-2.6f, y, 19.25f),
                            V(2.6f, y, 19.25f)
                            },
                            0.2f,
                            0.14f,
                            10);
                    }
                },
                null)
                .hides = new string[2]
            {
            "pushBar",
            "pushBarPad"
            };
            // The radio rack sits at z -9.4 and holds a frame, three equipment units and two
            // cables.
            Part(
                "radioRack",
                SwingAnatomy.Kind.Electronics,
                SwingAnatomy.Sys.Electrical,
                SwingAnatomy.Stuff.Alloy,
                SwingAnatomy.Section.Cabinet,
                16f,
                V(0f, 0.3f, -9.4f),
                V(6f, 2.2f, 1.4f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.Alloy);
                    // Side panels at x ±2.7 and three 5.5-wide shelves at y -0.6, 0.3 and 1.15
                    // form the frame.
                    foreach (float x2 in new float[2] { -2.7f, 2.7f })
                    {
                        m.Box(V(x2, 0.25f, -9.4f), V(0.16f, 1.9f, 1.1f));
                    }
                    foreach (float y2 in new float[3] { -0.6f, 0.3f, 1.15f })
                    {
                        m.Box(V(0f, y2, -9.4f), V(5.5f, 0.08f, 1.1f));
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // The unit centres are at x -1.75, 0 and 1.75.
                        float x3 = -1.75f + (float)i * 1.75f;
                        // Each pass selects black again because the fin loop below leaves the tone
                        // at DarkSteel.
                        m.Col(Tone.Black).RBox(V(x3, -0.15f, -9.4f), V(1.5f, 0.8f, 1f), 0.04f, 1);
                        m.Col(Tone.DarkSteel);
                        // Six fins sit 0.24 apart, from x3 - 0.6 to x3 + 0.6.
                        for (int k = 0; k < 6; k++)
                        {
                            m.Box(V(x3 - 0.6f + (float)k * 0.24f, 0.32f, -9.4f), V(0.05f, 0.14f, 0.9f));
                        }
                        m.Col(Tone.Black).RBox(V(x3, 0.72f, -9.4f), V(1.4f, 0.7f, 0.9f), 0.04f, 1);
                        // The gauge face sits at z -9.88, just past the upper box's face at -9.85
                        // (half of its 0.9 depth from -9.4).
                        m.Col(Tone.Gauge).Box(V(x3, 0.78f, -9.88f), V(0.6f, 0.16f, 0.02f));
                    }
                    // The black cable runs from the rack's left side down to y -0.62 and along to
                    // z 2. The red one goes right and ends at z -4.
                    m.Col(Tone.WireBlack).Sweep(
                        new List<Vector3>
                        {
                        V(-2.4f, 0.9f, -9f),
                        V(-3.6f, -0.4f, -8.6f),
                        V(-5.3f, -0.62f, -6f),
                        V(-5.3f, -0.62f, 2f)
                        },
                        0.08f,
                        6,
                        true,
                        null);
                    m.Col(Tone.WireRed).Sweep(
                        new List<Vector3>
                        {
                        V(2.4f, -0.5f, -9f),
                        V(4f, -0.6f, -8.6f),
                        V(5f, -0.6f, -4f)
                        },
                        0.06f,
                        6,
                        true,
                        null);
                },
                null).stands = 12f;
            // The trunk load sits around z -13.6. It holds a strapped bag, a red box with a white
            // cross, a long black case with chrome pieces, two cones and a flat pad.
            Part(
                "trunkGear",
                SwingAnatomy.Kind.Storage,
                SwingAnatomy.Sys.Body,
                SwingAnatomy.Stuff.Fabric,
                SwingAnatomy.Section.Soft,
                30f,
                V(0f, -0.2f, -13.6f),
                V(11f, 1.8f, 8.4f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.FabricDark).RBox(V(3.1f, -0.15f, -12.4f), V(2.6f, 1.1f, 3.8f), 0.35f, 2);
                    m.Col(Tone.Webbing).Box(V(3.1f, 0.42f, -12.4f), V(0.3f, 0.06f, 3.6f));
                    // Both white boxes after the red box sit at z -12.42, just past its face at
                    // -12.4 (-11.8 - 0.6), and together they form a cross. The second one reuses
                    // the White tone set before the first.
                    m.Col(Tone.Red).RBox(V(-3.5f, -0.3f, -11.8f), V(1.7f, 0.85f, 1.2f), 0.1f, 2);
                    m.Col(Tone.White).Box(V(-3.5f, -0.3f, -12.42f), V(0.5f, 0.15f, 0.02f));
                    m.Box(V(-3.5f, -0.3f, -12.42f), V(0.15f, 0.5f, 0.02f));
                    // The long case gets two chrome pieces on its +z face: -16.2 + 0.55 = -15.65,
                    // and the pieces sit at -15.63.
                    m.Col(Tone.Black).RBox(V(0f, -0.5f, -16.2f), V(8.8f, 0.42f, 1.1f), 0.12f, 2);
                    m.Col(Tone.Chrome);
                    foreach (float s in new float[2] { -2.5f, 2.5f })
                    {
                        m.Box(V(s, -0.5f, -15.63f), V(0.4f, 0.16f, 0.06f));
                    }
                    // Two cones are placed at x -4.4 and -3.2. Each profile tapers from 0.55 to
                    // 0.12 over 2.2 and is revolved about Vector3.back. A black square base 1.3
                    // wide and a white band 0.9 along the axis follow.
                    foreach (float s2 in new float[2] { -4.4f, -3.2f })
                    {
                        m.Col(Tone.Orange).Lathe(
                            V(s2, -0.3f, -14.6f),
                            Vector3.back,
                            new Vector2[3]
                            {
                            new Vector2(0.55f, 0f),
                            new Vector2(0.12f, 2.2f),
                            new Vector2(0f, 2.2f)
                            },
                            12,
                            false,
                            0f,
                            Mathf.PI * 2f);
                        m.Col(Tone.Black).Box(V(s2, -0.3f, -14.55f), V(1.3f, 0.12f, 1.3f));
                        m.Col(Tone.White).Lathe(
                            V(s2, -0.3f, -15.5f),
                            Vector3.back,
                            new Vector2[4]
                            {
                            new Vector2(0.38f, 0f),
                            new Vector2(0.33f, 0.3f),
                            new Vector2(0.32f, 0.3f),
                            new Vector2(0.37f, 0f)
                            },
                            12,
                            false,
                            0f,
                            Mathf.PI * 2f);
                    }
                    m.Col(Tone.FabricDark).RBox(V(1.2f, -0.55f, -13f), V(2.4f, 0.3f, 2.8f), 0.1f, 2);
                },
                null).stands = 20f;
        }

        /// <summary>
        /// Returns the hull radius at position z. It is 1.2 for z ≥ -1.6, then narrows over the
        /// next 3.2 units as 1.2·sqrt(1 - 0.97·t²), never going below 0.21.
        /// </summary>
        private static float SubRadius(float z)
        {
            if (z >= -1.6f)
            {
                return 1.2f;
            }
            // t runs from 0 at z = -1.6 to 1 at z = -4.8 and is clamped there, so any z beyond
            // gives the tip radius. The divisor is 3.2 as a float.
            float t = Mathf.Clamp01((-1.6f - z) / 3.2000003f);
            // For z = -3.2, t = 0.5 and the radius is 1.2·sqrt(0.7575) ≈ 1.044. For z = -4.8 it is
            // 1.2·sqrt(0.03) ≈ 0.208, which is raised to the 0.21 floor. Max(0, …) keeps the
            // square-root argument from going negative.
            return Mathf.Max(0.21f, 1.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.97f * t * t)));
        }

        /// <summary>
        /// Builds and returns the submarine plan. The Ctx carries the plan, the key "sub" and a bs
        /// of 6.76 on every axis; the seats in SubInside scale by the same 6.76.
        /// </summary>
        public static SwingAnatomy.Plan MakeSub()
        {
            Ctx cx = new Ctx
            {
                plan = new SwingAnatomy.Plan(),
                k = "sub",
                bs = Vector3.one * 6.76f
            };
            // Sets the plan to the Other family with no root lift and empty visual, cockpit and
            // hideUnder paths.
            cx.plan.family = SwingAnatomy.Family.Other;
            cx.plan.rootLift = Vector3.zero;
            cx.plan.visualPath = "";
            cx.plan.cockpitPath = "";
            cx.plan.hideUnder = "";
            // SubInside's Part calls run while _c holds this context. The finally block resets _c
            // to null even if building throws, so the context does not outlast the call.
            _c = cx;
            try
            {
                SubInside();
            }
            finally
            {
                _c = null;
            }
            return cx.plan;
        }

        /// <summary>
        /// Adds the submarine interior parts in order: frames, deck, batteries, port and starboard
        /// ballast, trim tank, motor, air bottles, life support, trunk and two seats. Most
        /// positions are fixed numbers. Only the frame rings follow SubRadius, and only the deck
        /// width follows SubR.
        /// </summary>
        private static void SubInside()
        {
            // The Part box for the frames is fixed and is not taken from the ring loop.
            Part(
                "frames",
                SwingAnatomy.Kind.Hull,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                900f,
                V(0f, 0f, -1.4f),
                V(2.4f, 2.4f, 6.4f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.Primer);
                    // Rings are placed every 0.55 from z 1.51. The loop stops once z reaches -4.3
                    // or a ring radius falls under 0.2. Here z = 1.51, 0.96, … -3.99 gives eleven
                    // rings.
                    for (float z = 1.51f; z > -4.3f; z -= 0.55f)
                    {
                        // The ring's outer radius sits 0.03 inside the hull radius. At z = -3.99,
                        // SubRadius ≈ 0.813, so R ≈ 0.783.
                        float R = SubRadius(z) - 0.03f;
                        if (!(R < 0.2f))
                        {
                            // Each ring is a rectangle 0.07 wide and 0.05 deep, revolved a full
                            // turn with 28 segments. The fifth point repeats the first, and z -
                            // 0.025 centres the 0.05 depth on z.
                            m.Lathe(
                                V(0f, 0f, z - 0.025f),
                                Vector3.forward,
                                new Vector2[5]
                                {
                                new Vector2(R - 0.07f, 0f),
                                new Vector2(R, 0f),
                                new Vector2(R, 0.05f),
                                new Vector2(R - 0.07f, 0.05f),
                                new Vector2(R - 0.07f, 0f)
                                },
                                28,
                                false,
                                0f,
                                Mathf.PI * 2f);
                            continue;
                        }
                        break;
                    }
                },
                null).stands = 300f;
            Part(
                "deck",
                SwingAnatomy.Kind.Deck,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                120f,
                V(0f, -0.75f, 0.1f),
                V(1.9f, 0.1f, 3.4f),
                false,
                delegate (AnatomyMesh m)
                {
                    // This is the floor half-width: half the chord of a circle of radius SubR cut
                    // 0.75 below its centre, less 0.06. SubR must exceed 0.75 for the square root
                    // to be real.
                    float floorW = Mathf.Sqrt(SubR * SubR - 0.75f * 0.75f) - 0.06f;
                    m.Col(Tone.DarkSteel).Box(V(0f, -0.765f, 0.1f), V(floorW * 2f, 0.03f, 3.4f));
                    m.Col(Tone.Primer);
                    // Four cross-members sit under the floor, 0.9 apart from z -1.3 to 1.4. Each
                    // is 0.1 shorter than the floor width.
                    foreach (float pz in new float[4] { -1.3f, -0.4f, 0.5f, 1.4f })
                    {
                        m.Box(V(0f, -0.82f, pz), V(floorW * 2f - 0.1f, 0.08f, 0.08f));
                    }
                },
                null).stands = 80f;
            Part(
                "batteries",
                SwingAnatomy.Kind.Battery,
                SwingAnatomy.Sys.Electrical,
                SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Battery,
                2400f,
                V(0f, -0.98f, 0.1f),
                V(1.1f, 0.36f, 3.2f),
                false,
                delegate (AnatomyMesh m)
                {
                    // Lays out twelve cells: six rows 0.5 apart from z -1.35 to 1.15, in two
                    // columns at x ±0.24.
                    for (int i = 0; i < 6; i++)
                    {
                        foreach (float px in new float[2] { -0.24f, 0.24f })
                        {
                            float pz = -1.35f + (float)i * 0.5f;
                            m.Col(Tone.BatteryCase).RBox(V(px, -0.95f, pz), V(0.4f, 0.26f, 0.44f), 0.015f, 1);
                            m.Col(Tone.Lead);
                            // Each cell gets two terminals at x ± 0.12 from its centre, from y
                            // -0.82 to -0.79.
                            foreach (float d in new float[2] { -0.12f, 0.12f })
                            {
                                m.Cyl(V(px + d, -0.82f, pz), V(px + d, -0.79f, pz), 0.022f, 8, true);
                            }
                        }
                    }
                    // The red lead runs along x -0.27 across the full row span, -1.35 to 1.15,
                    // then rises to y -0.6 at z 1.7. The black lead mirrors it at +0.27 and ends
                    // at x 0.1.
                    m.Col(Tone.WireRed).Sweep(
                        new List<Vector3>
                        {
                        V(-0.27f, -0.8f, -1.35f),
                        V(-0.27f, -0.79f, 1.15f),
                        V(0f, -0.6f, 1.7f)
                        },
                        0.025f,
                        6,
                        true,
                        null);
                    m.Col(Tone.WireBlack).Sweep(
                        new List<Vector3>
                        {
                        V(0.27f, -0.8f, -1.35f),
                        V(0.27f, -0.79f, 1.15f),
                        V(0.1f, -0.6f, 1.7f)
                        },
                        0.025f,
                        6,
                        true,
                        null);
                },
                null).stands = 60f;
            // Each pass adds a ballast shell and its water, named "ballastPort" or
            // "ballastStarboard" and "ballastWaterPort" or "ballastWaterStarboard". The delegates
            // capture sx. A C# foreach variable is fresh on each iteration, so each side's mesh
            // uses its own sign.
            foreach (float sx in new float[2] { -1f, 1f })
            {
                string which = ((sx < 0f) ? "Port" : "Starboard");
                Part(
                    "ballast" + which,
                    SwingAnatomy.Kind.Other,
                    SwingAnatomy.Sys.Structure,
                    SwingAnatomy.Stuff.Steel,
                    SwingAnatomy.Section.Metal,
                    100f,
                    V(sx * 0.62f, -0.78f, 0f),
                    V(0.24f, 0.36f, 2.7f),
                    false,
                    delegate (AnatomyMesh m)
                    {
                        // The shell sits at x ±0.62. It is 0.06 under the Part box size in x and y
                        // and 0.1 under in z.
                        m.Col(Tone.Primer).Shell(
                            V(sx * 0.62f, -0.78f, 0f),
                            V(0.18f, 0.3f, 2.6f),
                            0.05f,
                            0.015f,
                            Quaternion.identity,
                            2);
                    },
                    null).stands = 40f;
                // The water is placed 0.04 lower than the shell and is smaller on every axis, so
                // it sits within it.
                Part(
                    "ballastWater" + which,
                    SwingAnatomy.Kind.Other,
                    SwingAnatomy.Sys.Structure,
                    SwingAnatomy.Stuff.Fluid,
                    SwingAnatomy.Section.Water,
                    120f,
                    V(sx * 0.62f, -0.82f, 0f),
                    V(0.15f, 0.2f, 2.56f),
                    false,
                    delegate (AnatomyMesh m)
                    {
                        m.Col(Tone.Glass).RBox(V(sx * 0.62f, -0.82f, 0f), V(0.15f, 0.2f, 2.56f), 0.03f, 1);
                    },
                    null).stands = 2f;
            }
            Part(
                "trimTank",
                SwingAnatomy.Kind.Storage,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                60f,
                V(0f, -0.35f, -2.3f),
                V(1.2f, 0.8f, 0.8f),
                false,
                delegate (AnatomyMesh m)
                {
                    m.Col(Tone.Primer).Shell(V(0f, -0.35f, -2.3f), V(1.1f, 0.6f, 0.6f), 0.15f, 0.02f, Quaternion.identity, 2);
                    // The trim tank's glass-toned fill is placed 0.13 below the shell centre and
                    // drawn smaller than the shell.
                    m.Col(Tone.Glass).RBox(V(0f, -0.48f, -2.3f), V(1.05f, 0.3f, 0.55f), 0.06f, 1);
                },
                null).stands = 30f;
            // The motor centre lies on the axis at z -3.2. The housing, winding, shaft and ribs
            // are all placed relative to mc.
            Vector3 mc = V(0f, 0f, -3.2f);
            Part(
                "motor",
                SwingAnatomy.Kind.Engine,
                SwingAnatomy.Sys.Engine,
                SwingAnatomy.Stuff.Copper,
                SwingAnatomy.Section.Copper,
                260f,
                mc,
                V(0.8f, 0.8f, 1.1f),
                true,
                delegate (AnatomyMesh m)
                {
                    // The housing profile is revolved about Vector3.back from mc's z + 0.45, so
                    // its 0.9 length reaches mc's z - 0.45. Its eleven points trace walls at 0.36
                    // and 0.33 around a 0.06 hole and close on the first point.
                    m.Col(Tone.DarkSteel).Lathe(
                        mc + V(0f, 0f, 0.45f),
                        Vector3.back,
                        new Vector2[11]
                        {
                        new Vector2(0.06f, 0f),
                        new Vector2(0.34f, 0f),
                        new Vector2(0.36f, 0.05f),
                        new Vector2(0.36f, 0.85f),
                        new Vector2(0.3f, 0.9f),
                        new Vector2(0.06f, 0.9f),
                        new Vector2(0.06f, 0.88f),
                        new Vector2(0.33f, 0.86f),
                        new Vector2(0.33f, 0.04f),
                        new Vector2(0.06f, 0.02f),
                        new Vector2(0.06f, 0f)
                        },
                        22,
                        false,
                        0f,
                        Mathf.PI * 2f);
                    // The copper winding spans radius 0.14 to 0.3 and runs 0.7 long from mc's z +
                    // 0.35.
                    m.Col(Tone.Copper).Lathe(
                        mc + V(0f, 0f, 0.35f),
                        Vector3.back,
                        new Vector2[5]
                        {
                        new Vector2(0.14f, 0f),
                        new Vector2(0.3f, 0f),
                        new Vector2(0.3f, 0.7f),
                        new Vector2(0.14f, 0.7f),
                        new Vector2(0.14f, 0f)
                        },
                        22,
                        false,
                        0f,
                        Mathf.PI * 2f);
                    // The shaft inside the housing runs from mc's z + 0.3 to z - 0.4.
                    m.Col(Tone.Steel).Cyl(mc + V(0f, 0f, 0.3f), mc + V(0f, 0f, -0.4f), 0.11f, 14, true);
                    // Six ribs sit at 60° steps, 0.38 from the axis. The Euler z angle is rot in
                    // degrees (57.29578 ≈ 180/π), so rib k = 1 sits at 60° and is also turned 60°.
                    for (int k = 0; k < 6; k++)
                    {
                        float rot = (float)k * Mathf.PI / 3f;
                        m.Col(Tone.DarkSteel).Box(
                            mc + new Vector3(Mathf.Cos(rot), Mathf.Sin(rot), 0f) * 0.38f,
                            V(0.05f, 0.05f, 0.7f),
                            Quaternion.Euler(0f, 0f, rot * 57.29578f));
                    }
                    // The shaft runs from the housing's rear at z -3.65 to -4.95. A black collar
                    // sits between -4.6 and -4.75.
                    m.Col(Tone.Chrome).Cyl(mc - V(0f, 0f, 0.45f), V(0f, 0f, -4.95f), 0.045f, 10, true);
                    m.Col(Tone.Black).Cyl(V(0f, 0f, -4.6f), V(0f, 0f, -4.75f), 0.12f, 12, true);
                    // Two feet sit under the motor at x ±0.32.
                    foreach (float s in new float[2] { -0.32f, 0.32f })
                    {
                        m.Col(Tone.Primer).Box(V(s, -0.35f, -3.2f), V(0.08f, 0.3f, 0.8f));
                    }
                },
                null).stands = 120f;
            Part(
                "airBottles",
                SwingAnatomy.Kind.Tank,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                160f,
                V(0f, 0.6f, -0.2f),
                V(1.8f, 0.6f, 2.6f),
                false,
                delegate (AnatomyMesh m)
                {
                    // Four bottles start at z -1.35 and run along +z. The upper pair (y 0.72) sits
                    // at x ±0.5 and the lower pair (y 0.42) at x ±0.75; the oy > 0.5 test picks
                    // which.
                    foreach (float s in new float[2] { -1f, 1f })
                    {
                        foreach (float oy in new float[2] { 0.42f, 0.72f })
                        {
                            Bottle(m, V(s * ((oy > 0.5f) ? 0.5f : 0.75f), oy, -1.35f), Vector3.forward, 0.12f, 2.1f, Tone.Black, Tone.White);
                        }
                    }
                    // A copper pipe bridges the two sides and arches up to y 0.85.
                    m.Col(Tone.Copper).Sweep(
                        new List<Vector3>
                        {
                        V(-0.6f, 0.62f, 0.95f),
                        V(0f, 0.85f, 1.2f),
                        V(0.6f, 0.62f, 0.95f)
                        },
                        0.02f,
                        6,
                        true,
                        null);
                },
                null).stands = 50f;
            Part(
                "lifeSupport",
                SwingAnatomy.Kind.Electronics,
                SwingAnatomy.Sys.Electrical,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Cabinet,
                90f,
                V(0f, -0.2f, 1.55f),
                V(1.9f, 1.2f, 0.5f),
                false,
                delegate (AnatomyMesh m)
                {
                    // This is a white cabinet at x 0.62 with a gauge on its -z face. A yellow
                    // cylinder sits at x -0.62, and a panel at z 1.8 has its face at 1.75.
                    m.Col(Tone.White).RBox(V(0.62f, -0.35f, 1.55f), V(0.34f, 0.7f, 0.34f), 0.04f, 2);
                    m.Col(Tone.Gauge).Box(V(0.62f, -0.15f, 1.37f), V(0.18f, 0.12f, 0.01f));
                    m.Col(Tone.Yellow).Cyl(V(-0.62f, -0.7f, 1.55f), V(-0.62f, 0.05f, 1.55f), 0.11f, 12, true);
                    m.Col(Tone.DarkSteel).RBox(V(0f, 0.25f, 1.8000001f), V(0.7f, 0.6f, 0.1f), 0.02f, 1);
                    m.Col(Tone.Chrome);
                    // Eight switches form a 4 by 2 grid. k % 4 gives x -0.27, -0.09, 0.09 and
                    // 0.27, and k / 4 gives rows at y 0.32 and 0.12. Their 0.03 depth, centred at
                    // 1.74, stands out of the panel face.
                    for (int k = 0; k < 8; k++)
                    {
                        m.Box(V(-0.27f + (float)(k % 4) * 0.18f, 0.32f - (float)(k / 4) * 0.2f, 1.74f), V(0.06f, 0.1f, 0.03f));
                    }
                },
                null).stands = 30f;
            Part(
                "trunk",
                SwingAnatomy.Kind.Hull,
                SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal,
                140f,
                V(0f, 1.6f, 1.1f),
                V(0.9f, 1.8f, 1.6f),
                false,
                delegate (AnatomyMesh m)
                {
                    // The tube sweeps from y 0.85 to 2.45 while z falls from 1.6 to 0.58, with
                    // sizes 0.36 and 0.32.
                    m.Col(Tone.Primer).SweepTube(
                        new List<Vector3>
                        {
                        V(0f, 0.85f, 1.6f),
                        V(0f, 1.6f, 1f),
                        V(0f, 2.45f, 0.58f)
                        },
                        0.36f,
                        0.32f,
                        18);
                },
                null).stands = 80f;
            // Adds two seats at x ±0.42. The negative side is named seatHelm and the other
            // seatPassenger, and each lists four names in hides.
            foreach (float s in new float[2] { -0.42f, 0.42f })
            {
                // The delegates below capture this copy of s.
                float actualS = s;
                float bsx = 6.76f;
                // The seat dimensions are the sub's own coordinates scaled by 6.76, the same
                // factor as cx.bs. For example, x0 = ±0.42·6.76 ≈ ±2.839 for a seat at x ±0.42,
                // and floorY = -0.75·6.76 for the deck height of -0.75. lean stays at 14,
                // unscaled.
                SeatAt seat = new SeatAt
                {
                    x0 = actualS * bsx,
                    ct = -0.29f * bsx,
                    zFront = 2.63f * bsx,
                    zBack = 2.13f * bsx,
                    backZ = 2f * bsx,
                    topY = 0.4f * bsx,
                    headY = 0.5f * bsx,
                    headZ = 1.94f * bsx,
                    floorY = -0.75f * bsx,
                    hw = 0.24f * bsx,
                    lean = 14f
                };
                Part(
                    (actualS < 0f) ? "seatHelm" : "seatPassenger",
                    SwingAnatomy.Kind.Seat,
                    SwingAnatomy.Sys.Cabin,
                    SwingAnatomy.Stuff.Foam,
                    SwingAnatomy.Section.Foam,
                    22f,
                    V(actualS, -0.2f, 2.3f),
                    V(0.6f, 1.2f, 0.8f),
                    false,
                    delegate (AnatomyMesh m)
                    {
                        // Seat draws from the scaled SeatAt values inside InSourceUnits. The
                        // pedestal cylinder after it is drawn in plain sub units, from the deck at
                        // y -0.75 up to -0.62.
                        InSourceUnits(
                            m,
                            delegate (AnatomyMesh mm)
                            {
                                Seat(mm, seat, Tone.White, Tone.White, 0.4f);
                            });
                        m.Col(Tone.Steel).Cyl(V(actualS, -0.75f, 2.3f), V(actualS, -0.62f, 2.3f), 0.07f, 12, true);
                    },
                    null).hides = new string[4]
                {
                "Seat cushion",
                "Seat back",
                "Seat shell",
                "Seat pedestal"
                };
            }
        }
    }
}
