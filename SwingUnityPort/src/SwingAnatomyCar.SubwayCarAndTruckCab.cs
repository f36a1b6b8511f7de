/*
 * Builds the anatomy plans for a subway car and a truck: each part gets its kind, system,
 * material, section, mass, centre, size and a mesh-building callback, and some get the load it
 * stands. Each public Make method fills a fresh Ctx, stores it in the shared static _c while its
 * builders run, and clears it in a finally block. The Part calls appear to reach the plan through
 * _c, so builders can only run inside that window. The truck plan runs its five builders in a
 * fixed order and also clears _collectors when it finishes. The truck's cab parts are flagged
 * through Seen and list the meshes they hide.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Anatomy plans for the subway car and the truck: each part with its mesh, its mass and
    /// the load it stands, and for the truck the cab interior it belongs to.</summary>
    public static partial class SwingAnatomyCar
    {
        public static SwingAnatomy.Plan MakeSubwayCar(float cw, float CL, float CH)
        {
            var c = new Ctx { plan = new SwingAnatomy.Plan(), k = "subway car", bs = Vector3.one };
            c.plan.family = SwingAnatomy.Family.Other; c.plan.rootLift = Vector3.zero;
            c.plan.visualPath = ""; c.plan.cockpitPath = ""; c.plan.hideUnder = "";
            // _c is shared static state, so the try/finally is what keeps a failed build from
            // leaving a stale context for the next plan.
            _c = c; try { SubwayCar(cw, CL, CH); } finally { _c = null; }
            return c.plan;
        }

        private static void SubwayCar(float cw, float CL, float CH)
        {
            // The car is centred on the origin: x runs across the width from -half to half, z runs
            // along the length from -L2 to L2, and the floor top sits near y = 0.
            float half = cw * 0.5f, L2 = CL * 0.5f;

            // The structural frame: a sole plate and a roof rail down each side, arched ribs with side
            // posts every 13 units, cross-bearers under the floor, and end posts with a bulkhead rail
            // capping either end.
            Part("carFrame", SwingAnatomy.Kind.Pillar, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 9000, V(0, CH * 0.5f - 1f, 0), V(cw, CH + 2f, CL), false,
                m =>
                {
                    m.Col(Tone.Steel);
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        m.Box(V(s * (half - SubR), -0.7f, 0), V(1.4f, 1.6f, CL - 3f));                // sole plate
                        m.Box(V(s * (half - SubR), CH - 2.2f, 0), V(1f, 1f, CL - 3f));                // roof rail
                    }
                    // arched ribs every 13 units, a side post under each end
                    for (float z = -L2 + 6f; z <= L2 - 6f; z += 13f)
                    {
                        foreach (float s in new float[] { -1f, 1f }) m.Box(V(s * (half - 1.1f), CH * 0.5f - 0.6f, z), V(0.8f, CH - 2.6f, 1f));
                        var pts = new List<Vector3>();
                        // Nine points span the roof from rail to rail; sin(t·π) lifts the middle
                        // point 1.3 above the roof rail height and leaves both ends on it.
                        for (int i = 0; i <= 8; i++) { float t = i / 8f; pts.Add(V(Mathf.Lerp(-half + SubR, half - SubR, t), CH - 2.2f + Mathf.Sin(t * Mathf.PI) * 1.3f, z)); }
                        m.SweepShape(pts, Rect(0.7f, 0.9f), null, 1f, true, false, Vector3.forward);
                    }
                    // Cross-bearers start 4 in from the rear end and repeat every 8 up to 4 short
                    // of the front end.
                    for (float z = -L2 + 4f; z <= L2 - 4f; z += 8f) m.Box(V(0, -1.4f, z), V(cw - 3f, 1f, 0.8f));
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        // Despite its name, x is passed as the z coordinate, placing the end posts
                        // and bulkhead rail at each end of the car; the loop's d is the x offset
                        // of the two posts.
                        float x = s * (L2 - SubR);
                        foreach (float d in new float[] { -4f, 4f }) m.Box(V(d, CH * 0.4f, x), V(SubR, CH * 0.8f, SubR));
                        m.Box(V(0, -0.9f, x), V(cw - 2.4f, 1.8f, 1.4f));    // end bulkhead rail
                    }
                }, null).stands = 600f;

            // The plank floor tonnage sits on.
            Part("floor", SwingAnatomy.Kind.Floor, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Wood, SwingAnatomy.Section.Wood, 1600, V(0, -0.35f, 0), V(cw - 4f, 0.7f, CL - 3f), false,
                m =>
                {
                    m.Col(Tone.Wood).Box(V(0, -0.38f, 0), V(cw - 4.2f, 0.56f, CL - 3.2f));
                    m.Col(Tone.Rubber).Box(V(0, -0.08f, 0), V(cw - 4.3f, 0.05f, CL - 3.3f));
                }, null).stands = 120f;

            // Under the floor: the centre sill, then the inverter boxes, the battery bank, the
            // compressor and the air reservoirs, each hung below the floor.
            Part("centreSill", SwingAnatomy.Kind.Rail, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 2400, V(0, -2.6f, 0), V(3, SubR, CL - 4f), false,
                m =>
                {
                    // Twelve points trace a closed web section with flanges at y = ±0.5 and a
                    // waist 0.3 wide, drawn in the x/y plane.
                    var web = new[] { v2(-1.2f, -0.5f), v2(SubR, -0.5f), v2(SubR, -0.32f), v2(0.15f, -0.32f), v2(0.15f, 0.32f), v2(SubR, 0.32f), v2(SubR, 0.5f), v2(-1.2f, 0.5f), v2(-1.2f, 0.32f), v2(-0.15f, 0.32f), v2(-0.15f, -0.32f), v2(-1.2f, -0.32f) };
                    // The web is extruded along z from 2.3 in from the rear end for CL - 4.6
                    // units.
                    m.Col(Tone.DarkSteel).Prism(web, null, V(0, -2.6f, -L2 + 2.3f), Vector3.right, Vector3.up, Vector3.forward, CL - 4.6f);
                }, null).stands = 400f;
            // bx and by are the nominal width and height of an under-floor box; the inverter,
            // battery and fin sizes below are fractions of them.
            float bx = 5.4f, by = 2.6f;
            Part("inverters", SwingAnatomy.Kind.Fusebox, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Dash, 900, V(0, -3.6f, 0), V(cw, 3.4f, 76f), false,
                m =>
                {
                    // The three pans cover z from -37 to -14 and from 14 to 37 on the left, and
                    // from 14 to 37 on the right.
                    foreach (Vector3 pan in new Vector3[] { new Vector3(-1, -37f, -14f), new Vector3(-1, 14f, 37f), new Vector3(1, 14f, 37f) })
                    {
                        // The pan vector is read as (side, zStart, zEnd), not as a position; CuddySeam
                        // turns it into the pan's centre R. The run is 0.8 shorter than the span,
                        // so boxes in pans that meet at z = 14 leave a gap.
                        Vector3 R = CuddySeam(pan.x, pan.y, pan.z); float run = pan.z - pan.y - 0.8f; int n = 4;
                        // Each pan is cut into four equal slots. For pan (-1, -37, -14) the run is
                        // 22.2, each slot 5.55 and each case 4.77 long; the first case centres at
                        // R.z - 8.325.
                        for (int k = 0; k < n; k++)
                        {
                            float z = R.z - run * 0.5f + run * (k + 0.5f) / n;
                            m.Col(Tone.Black).RBox(V(R.x, R.y - 0.2f, z), V(bx * 0.6f, by * 0.75f, run / n * 0.86f), 0.08f, 1);
                            m.Col(Tone.Alloy);
                            // Seven fin strips stack 0.338 apart on the pan's outer face; pan.x
                            // flips their x offset to the outboard side.
                            for (int i = 0; i < 7; i++) m.Box(V(R.x + pan.x * bx * 0.36f, R.y - by * 0.42f + i * by * 0.13f + 0, z), V(bx * 0.18f, 0.08f, run / n * 0.8f));
                        }
                        // One cable lead runs along the top of the pan over 90% of its run.
                        var lead = new List<Vector3> { V(R.x, R.y + by * 0.35f, R.z - run * 0.45f), V(R.x, R.y + by * 0.38f, R.z + run * 0.45f) };
                        m.Col(Tone.WireBlack).Sweep(lead, 0.18f, 6, true);
                    }
                }, null).stands = 120f;
            // The part's centre comes from the same CuddySeam call as R in the mesh, so the
            // collision box and the drawn cells stay together.
            Part("battery", SwingAnatomy.Kind.Battery, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Battery, 1100, CuddySeam(-1, -10, 10), V(6f, 3.2f, 20f), false,
                m =>
                {
                    Vector3 R = CuddySeam(-1, -10, 10);
                    // A grid of six rows by two columns: columns sit 1.215 either side of R.x, and
                    // rows step 3.3 from z = -8.2 to 8.3, so 2.9-long cases leave 0.4 gaps.
                    for (int r = 0; r < 6; r++) for (int q = 0; q < 2; q++)
                        {
                            Vector3 p = R + V((q - 0.5f) * bx * 0.45f, -0.25f, -8.2f + r * 3.3f);
                            m.Col(Tone.BatteryCase).RBox(p, V(bx * 0.4f, by * 0.75f, 2.9f), 0.06f, 1);
                            m.Col(Tone.Lead);
                            // Each cell gets two terminal posts, 0.5 either side of its centre.
                            m.Cyl(p + V(-0.5f, by * 0.37f, 0), p + V(-0.5f, by * 0.45f, 0), 0.18f, 8, true);
                            m.Cyl(p + V(0.5f, by * 0.37f, 0), p + V(0.5f, by * 0.45f, 0), 0.18f, 8, true);
                        }
                }, null).stands = 60f;
            Part("compressor", SwingAnatomy.Kind.Compressor, SwingAnatomy.Sys.Pneumatics, SwingAnatomy.Stuff.Iron, SwingAnatomy.Section.Band, 700, CuddySeam(1, -37f, -14f), V(6f, 3.2f, 23f), false,
                m =>
                {
                    Vector3 R = CuddySeam(1, -37f, -14f);
                    // Lathe profiles read as (radius, distance along the axis); this one is the
                    // closed iron body running 6.8 forward from 2 units ahead of R.
                    m.Col(Tone.Iron).Lathe(R + V(0, -0.2f, 2f), Vector3.forward, new[] { v2(0, 0), v2(1.1f, 0), v2(SubR, 0.3f), v2(SubR, 6.5f), v2(1.1f, 6.8f), v2(0, 6.8f) }, 16, false, 0, Mathf.PI * 2f);
                    // Three fins sit at z offsets 3, 5 and 7 from R.
                    for (int i = 0; i < 3; i++) m.Col(Tone.DarkSteel).Cyl(R + V(0, 0.9f, 3f + i * 2f), R + V(0, 1.35f, 3f + i * 2f), 0.6f, 12, true);   // cooling fins
                    // This profile returns to its first point, so the copper drum is a ring with
                    // radii 0.4 to 1.
                    m.Col(Tone.Copper).Lathe(R + V(0, -0.2f, -8f), Vector3.forward, new[] { v2(0.4f, 0), v2(1f, 0), v2(1f, 7.5f), v2(0.4f, 7.5f), v2(0.4f, 0f) }, 16, false, 0, Mathf.PI * 2f);
                    // The main line runs from just behind the drum to the front of the body,
                    // joining the two.
                    m.Col(Tone.Steel).Cyl(R + V(0, -0.2f, -8.5f), R + V(0, -0.2f, 2f), 0.3f, 10, true);                                             // main line
                }, null).stands = 80f;
            Part("reservoirs", SwingAnatomy.Kind.Reservoir, SwingAnatomy.Sys.Pneumatics, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 500, CuddySeam(1, -10, 10), V(6f, 3.2f, 20f), false,
                m =>
                {
                    Vector3 R = CuddySeam(1, -10, 10);
                    // Two tanks sit 1.3 either side of R.
                    foreach (float s in new float[] { -1.3f, 1.3f })
                        m.Col(Tone.Black).Lathe(R + V(s, -0.25f, -8.5f), Vector3.forward, new[] { v2(0f, 0), v2(0.9f, 0.2f), v2(1.1f, 0.8f), v2(1.1f, 16.2f), v2(0.9f, 16.8f), v2(0, 17f), v2(0, 16.85f), v2(0.85f, 16.65f), v2(1f, 16.1f), v2(1f, 0.9f), v2(0.85f, 0.35f), v2(0, 0.15f) }, 16, false, 0, Mathf.PI * 2f);
                    // A copper crossover arcs over the front ends of both tanks, rising to 1.3 at
                    // its middle.
                    m.Col(Tone.Copper).Sweep(new List<Vector3> { R + V(-1.3f, 0.9f, 8.5f), R + V(0, 1.3f, 9.5f), R + V(1.3f, 0.9f, 8.5f) }, 0.15f, 6, true);
                }, null).stands = 60f;
        }

        /// <summary>The truck: the cab interior first -- seats, dash, cab floor, lining and gear
        /// console -- then the doors, chassis, engine and bodywork.</summary>
        public static SwingAnatomy.Plan MakeTruck()
        {
            // A truck plan leaves family unset, while the subway plan sets it to Other.
            var c = new Ctx { plan = new SwingAnatomy.Plan(), k = "truck", bs = Vector3.one };
            c.plan.rootLift = Vector3.zero;
            c.plan.visualPath = "";
            // Unlike the subway car, the truck names a cockpit path, which is where the parts
            // flagged by Seen belong.
            c.plan.cockpitPath = "CabInside";
            c.plan.hideUnder = "";
            // Four door names are listed as hinges; the doors themselves are built in TruckDoors,
            // after the cab.
            c.plan.hingeNames = new[] { "CabDoorL", "CabDoorR", "DoorL", "DoorR" };
            // The builders run in sequence on the one shared context; a throw in any of them skips
            // the rest but still reaches the finally.
            _c = c; try { TruckCab(c); TruckDoors(c); TruckChassis(c); TruckEngine(c); TruckBodywork(c); }
            finally { _c = null; _collectors.Clear(); }
            return c.plan;
        }

        /// <summary>Marks a part as seen from the cab and names the original meshes it hides.</summary>
        private static SwingAnatomy.PartDef Seen(SwingAnatomy.PartDef d, params string[] hides)
        {
            d.cabin = true;
            // An empty hides list is stored as null, so callers can test for null alone.
            d.hides = hides != null && hides.Length != 0 ? hides : null;
            return d;
        }

        private static void TruckCab(Ctx c)
        {
            // The two seats, driver on the left.
            foreach (float sx in new float[] { -3.4f, 3.4f })
            {
                // The seat geometry is fixed apart from x0; each seat is built around its own
                // centre line.
                var at = new SeatAt { x0 = sx, ct = 10.05f, zFront = 7.6f, zBack = 4f, backZ = 2.87f, topY = 14.4f, headY = 15.2f, headZ = 2.3f, floorY = 7.8f, hw = 1.8f, lean = 10f };
                // A negative x puts the seat on the left, which this names as the driver's.
                Seen(Part(sx < 0 ? "seatDriver" : "seatPassenger", SwingAnatomy.Kind.Seat, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 24, V(sx, 12f, 4.8f), V(3.9f, 8.6f, 5.2f), false,
                    m => Seat(m, at, Tone.FabricDark, Tone.Fabric, 0.38f),
                    m =>
                    {
                        // The second builder is a plainer shape of the seat made of three rounded
                        // boxes: cushion, tilted back and headrest.
                        m.Col(Tone.FabricDark).RBox(V(sx, 9.6f, 5.8f), V(3.6f, 1.2f, 3.6f), 0.3f, 3);
                        m.RBox(V(sx, 12.3f, 3f), V(3.6f, 4.3f, 1f), 0.3f, Quaternion.Euler(-10f, 0, 0), 3);
                        m.RBox(V(sx, 15.2f, 2.3f), V(2.2f, 1.3f, 0.8f), 0.3f, 3);
                    }), TruckHides);
            }

            // The dash is drawn by TruckDash; its plainer shape is three boxes for the top, the
            // binnacle and the centre stack.
            Seen(Part("dash", SwingAnatomy.Kind.Dash, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Dash, 22, V(0, 12.8f, 10.6f), V(13.6f, 3.4f, 3.4f), false,
                TruckDash,
                m =>
                {
                    m.Col(Tone.DashPlastic).Box(V(0, 13f, 10.8f), V(13.4f, 1.6f, 2.8f));
                    m.Box(V(-3.4f, 14.1f, 9.9f), V(4f, 1.4f, 1.6f));
                    m.Box(V(0, 11.4f, 10.2f), V(2.4f, 3.6f, 1.2f));
                }), "Dash", "DashPad", "Binnacle", "Gauge", "CentreStack", "Screen", "Firewall");

            // Rubber mat over the floor, the transmission tunnel, the toe board and the firewall felt.
            Seen(Part("cabFloor", SwingAnatomy.Kind.Floor, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Rubber, SwingAnatomy.Section.Carpet, 14, V(0, 7.9f, 6.6f), V(13.6f, 1.6f, 11f), false,
                m =>
                {
                    m.Col(Tone.Rubber).Box(V(0, 7.7f, 6.7f), V(13.4f, 0.2f, 10.4f));
                    var tunnel = new List<Vector3[]>();
                    // Four cross-sections run from front (z = 12) to back (z = 1.6); the two
                    // forward ones peak at 8.9, the two rear ones at 8.45, so the tunnel steps
                    // down towards the seats.
                    foreach (float z in new float[] { 12f, 9f, 5f, 1.6f })
                    {
                        float top = z > 8f ? 8.9f : 8.45f;
                        tunnel.Add(new[] { V(-1.5f, 7.75f, z), V(1.5f, 7.75f, z), V(1.5f, top - 0.2f, z), V(1f, top, z), V(-1f, top, z), V(-1.5f, top - 0.2f, z) });
                    }
                    m.Col(Tone.Black).Loft(tunnel, true, true, false);
                    // The toe board is a plate rising from the floor at z = 10.6 to y = 9.4 at z =
                    // 12.05, where it meets the felt.
                    m.Col(Tone.Rubber).Plate(V(-6.6f, 7.8f, 10.6f), V(6.6f, 7.8f, 10.6f), V(6.6f, 9.4f, 12.05f), V(-6.6f, 9.4f, 12.05f), 0.12f);
                    // Twelve thin ribs at 0.75 spacing texture the mat from z = 2.4 to 10.65.
                    for (int i = 0; i < 12; i++) m.Box(V(0, 7.83f, 2.4f + i * 0.75f), V(12.6f, 0.04f, 0.1f));
                    m.Col(Tone.Felt).Box(V(0, 10f, 12f), V(13f, 4.4f, 0.14f));
                },
                m =>
                {
                    m.Col(Tone.Rubber).Box(V(0, 7.7f, 6.7f), V(13.4f, 0.2f, 10.4f));
                }), "CabFloor");

            // Headliner, back wall, dome lamp, sun visors, A-pillar trims and grab handles.
            Seen(Part("lining", SwingAnatomy.Kind.Lining, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Fabric, SwingAnatomy.Section.Trim, 8, V(0, 12.5f, 6.5f), V(13.8f, 10f, 11.4f), false,
                m =>
                {
                    m.Col(Tone.Felt).RBox(V(0, 16.82f, 6.6f), V(13.4f, 0.22f, 10.6f), 0.1f, 2);
                    // The back wall stands at z = 1.42, behind the seat backs; the three strips
                    // below are fixed just in front of it.
                    m.Col(Tone.Plastic).RBox(V(0, 12.2f, 1.42f), V(13.4f, 9f, 0.24f), 0.1f, 2);
                    m.Col(Tone.Black);
                    for (int i = 0; i < 3; i++) m.Box(V(0, 13.8f + i * 0.5f, 1.56f), V(4f, 0.06f, 0.06f));
                    m.Col(Tone.Lamp).RBox(V(0, 16.68f, 6.5f), V(1.4f, 0.1f, 0.6f), 0.04f, 1);
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        // The mirrored loop places a visor and an A-pillar trim each side, tilted
                        // opposite ways about x.
                        m.Col(Tone.Felt).RBox(V(s * 3.4f, 16.5f, 11f), V(4.2f, 0.18f, 1.8f), 0.06f, Quaternion.Euler(6f, 0, 0), 2);
                        m.Col(Tone.DashPlastic).RBox(V(s * 6.4f, 14.6f, 11.6f), V(0.8f, 4.4f, 0.8f), 0.2f, Quaternion.Euler(-10f, 0, 0), 2);
                        // The grab handle is swept through four points that bow inward from the
                        // side at each end.
                        m.Col(Tone.Plastic).Sweep(new List<Vector3> { V(s * 6.2f, 15.2f, 9.2f), V(s * 5.9f, 15f, 8.6f), V(s * 5.9f, 15f, 7.4f), V(s * 6.2f, 15.2f, 6.8f) }, 0.09f, 8, true);
                    }
                },
                m =>
                {
                    m.Col(Tone.Felt).Box(V(0, 16.82f, 6.6f), V(13.4f, 0.22f, 10.6f));
                }), "Headliner", "BackWall", "Visor", "PillarInside");

            // Console with the gear boot, lever and knob, and two cup holders behind.
            Seen(Part("console", SwingAnatomy.Kind.Console, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Console, 6, V(0, 8.8f, 6.4f), V(2.2f, 2.6f, 5.8f), false,
                m =>
                {
                    m.Col(Tone.Plastic).RBox(V(0, 8.6f, 5.8f), V(1.9f, 1.4f, 4.4f), 0.2f, 2);
                    // p is the base of the gear boot; the lever and knob are placed from it.
                    Vector3 p = V(0, 9.3f, 7.6f);
                    m.Col(Tone.Black).Lathe(p, Vector3.up, new[] { v2(0.5f, 0), v2(0.36f, 0.2f), v2(0.16f, 0.5f), v2(0, 0.55f) }, 14, true, 0, Mathf.PI * 2f);
                    // The lever rises 0.9 and leans 0.15 back, and the knob is lathed from the
                    // lever's top end at (0, 1.25, -0.15).
                    m.Col(Tone.Chrome).Cyl(p + V(0, 0.4f, 0), p + V(0, 1.3f, -0.15f), 0.08f, 8, true);
                    m.Col(Tone.Black).Lathe(p + V(0, 1.25f, -0.15f), Vector3.up, new[] { v2(0, 0), v2(0.24f, 0.08f), v2(0.3f, 0.26f), v2(0, 0.52f) }, 14, true, 0, Mathf.PI * 2f);
                    // These profiles run to negative heights, so the cup holders are cut down into
                    // the console top.
                    foreach (float z in new float[] { 5.2f, 4.4f })
                        m.Lathe(V(0, 9.3f, z), Vector3.up, new[] { v2(0.42f, 0), v2(0.36f, 0.05f), v2(0.3f, 0.02f), v2(0.28f, -0.5f), v2(0, -0.5f) }, 14, false, 0, Mathf.PI * 2f);
                },
                m =>
                {
                    m.Col(Tone.Plastic).Box(V(0, 8.6f, 5.8f), V(1.9f, 1.4f, 4.4f));
                }), "GearLever", "GearKnob");
        }

        private static void TruckDash(AnatomyMesh m)
        {
            // The dash body lofted through profiles across the cab, swelling over the knees.
            var ribs = new List<Vector3[]>();
            foreach (float x in new float[] { -6.6f, -6.3f, -5f, -1.5f, 0f, 1.5f, 5f, 6.3f, 6.6f })
            {
                // edge is 0 for |x| up to 6 and rises to 1 at |x| = 6.6; at x = 6.3 it is 0.5,
                // pushing the face back to 9.7 and lowering the top to 13.925.
                float edge = Mathf.Abs(x) > 6f ? (Mathf.Abs(x) - 6f) / 0.6f : 0f;
                float face = 9.45f + edge * 0.5f;
                float top = 14f - edge * 0.15f;
                // The knee line drops to 12 wherever x is within 2 of either seat centre (±3.4):
                // at x = ±5 and ±1.5 it is 12, at x = 0 and the ends it stays 11.4.
                float knee = Mathf.Abs(x + 3.4f) < 2f || Mathf.Abs(x - 3.4f) < 2f ? 12f : 11.4f;
                // Profile points are written as (z, y) pairs; ring swaps them back so each rib
                // sits in the y/z plane at its own x.
                var prof = new[] { v2(12.15f, 11f), v2(12.15f, 13.6f), v2(11.6f, 14.1f), v2(10.2f, top + 0.05f), v2(face + 0.1f, top - 0.1f), v2(face, top - 0.6f), v2(face + 0.05f, 12.6f), v2(face + 0.02f, knee + 0.1f), v2(face + 0.3f, knee - 0.15f), v2(10.8f, 11f) };
                var ring = new Vector3[prof.Length];
                for (int i = 0; i < prof.Length; i++) ring[i] = new Vector3(x, prof[i].y, prof[i].x);
                ribs.Add(ring);
            }
            // Lofting the nine ribs across x forms one continuous dash body from side to side.
            m.Col(Tone.DashPlastic).Loft(ribs, true, true, true);
            m.Col(Tone.Fabric).RBox(V(0, 14.12f, 10.9f), V(12.8f, 0.14f, 2f), 0.06f, 2);

            // binnacle hood over the driver's two gauges
            var hood = new List<Vector3[]>();
            for (int i = 0; i <= 8; i++)
            {
                // The hood arc runs a little past a half-turn, from -0.1 to π + 0.1, so both ends
                // dip just below 13.85.
                float a = Mathf.Lerp(-0.1f, Mathf.PI + 0.1f, i / 8f);
                float x = -3.4f + Mathf.Cos(a) * 1.75f;
                float y = 13.85f + Mathf.Sin(a) * 0.7f;
                // Each of the nine stations is a four-point section reaching from z = 10.6 back to
                // about 9.15, so the hood overhangs the gauges.
                hood.Add(new[] { new Vector3(x, y, 10.6f), new Vector3(x, y + 0.12f, 10.5f), new Vector3(x, y + 0.1f, 9.15f), new Vector3(x, y - 0.04f, 9.2f) });
            }
            m.Col(Tone.Black).Loft(hood, true, true, false);
            foreach (float dx in new float[] { -0.85f, 0.85f })
            {
                Vector3 ctr = V(-3.4f + dx, 14f, 9.3f);
                // n is the backward normal tilted by 10° about x, so the gauge faces lean towards
                // the seats.
                Vector3 n = Quaternion.Euler(-10f, 0, 0) * Vector3.back;
                m.Col(Tone.Gauge).Cyl(ctr - n * 0.05f, ctr + n * 0.02f, 0.62f, 24, true);
                m.Col(Tone.Chrome).Torus(ctr + n * 0.02f, n, 0.64f, 0.05f, 24, 6);
                // The needles differ in angle, -30° for the left gauge and 50° for the right,
                // turned about the face normal.
                Vector3 dir = Quaternion.AngleAxis(dx < 0 ? -30f : 50f, n) * Vector3.up;
                // The needle's centre sits 0.24 along dir and its size gains dir × 0.46, so the
                // box stretches the way it points.
                m.Col(Tone.Needle).Box(ctr + n * 0.045f + dir * 0.24f, V(0.05f, 0.05f, 0.02f) + dir * 0.46f);
            }

            // centre stack: a display and three knobs
            m.Col(Tone.Plastic).RBox(V(0, 12.3f, 9.6f), V(2.3f, 2.6f, 0.3f), 0.08f, 2);
            m.Col(Tone.Gauge).Box(V(0, 12.9f, 9.44f), V(1.5f, 0.6f, 0.04f));
            m.Col(Tone.Black);
            for (int k = -1; k <= 1; k++) m.Cyl(V(k * 0.6f, 11.9f, 9.45f), V(k * 0.6f, 11.9f, 9.3f), 0.18f, 12, true);

            // air vents with their slats
            foreach (float vx in new float[] { -6f, -1.2f, 1.2f, 6f })
            {
                // The outer vents sit further forward at z = 9.95, where the dash face sits back
                // near its ends; the centre pair sit at 9.5.
                float vz = Mathf.Abs(vx) > 3f ? 9.95f : 9.5f;
                m.Col(Tone.Black).Box(V(vx, 13.4f, vz + 0.12f), V(1f, 0.6f, 0.2f));
                m.Col(Tone.DarkSteel);
                // Four slats per vent step 0.15 apart, each tilted 18° about x.
                for (int i = 0; i < 4; i++) m.Box(V(vx, 13.18f + i * 0.15f, vz + 0.02f), V(0.95f, 0.03f, 0.12f), Quaternion.Euler(18f, 0, 0));
            }

            // glovebox lid and its handle
            m.Col(Tone.DashPlastic).RBox(V(3.6f, 12.3f, 9.5f), V(3f, 1f, 0.1f), 0.05f, 2);
            m.Col(Tone.Chrome).Box(V(3.6f, 12.65f, 9.42f), V(0.55f, 0.09f, 0.06f));
        }
    }
}
