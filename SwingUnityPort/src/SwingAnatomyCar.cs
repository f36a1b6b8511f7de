/*
 * Builds procedural interior geometry for vehicle anatomy plans. Small builders (Cushion,
 * SeatBack, Bottle, Lining) add lofted, lathed and boxed shapes to an AnatomyMesh, using the tone
 * most recently set with Col. EngineInside registers cab seats, cab fittings, a crew bench, a tank
 * with its contents, a pump and a hose reel through Part, which takes a detailed builder and an
 * optional simpler one. HeavyInside chooses an interior routine from a vehicle key. Several parts
 * are given a hides list of name strings, and MakeArmy removes every part that has one.
 */
using System.Collections.Generic;
using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
    public static partial class SwingAnatomyCar
    {
        static Ctx _c;
        static readonly string[] DoorHides = { "Door pocket (driver)", "Swing door" };
        const string RespondersSeat = "Baked Responders Cab seat";
        const string RespondersAir = "Baked Responders SCBA yellow";
        /// <summary>
        /// Both moved seats share this array, and RespondersSeat also appears in the hides lists of
        /// the cab fittings and the crew bench.
        /// </summary>
        static readonly string[] FrontSeatHides = { "Seat (driver)", "Seat (left)", "3-point seatbelt", RespondersSeat };

        static readonly HashSet<string> _berthed;
        static readonly HashSet<string> _cuddy;

        const float Drop = 5.23f;
        const float WheelX = 7.28f;
        const float WheelY = -2.52f;
        const float AxleF = 11.7f;
        const float AxleR = -11.25f;
        const float TyreR = 2.71f;
        const float TyreHalf = 0.66f;
        const float CarpetY = -0.5f;
        const float WellY = -0.98f;
        const float PanY = -1.3f;
        const float FirewallZ = 8.3f;
        const float BulkheadZ = -8.05f;
        const float RoofIn = 6.08f;
        const float SeatDX = -3.2f;
        const float SeatPX = 3.15f;

        static readonly Vector2[] RailOut;
        static readonly Vector2[] RailIn;
        static Vector3 _throttle;
        static readonly List<Vector3> _collectors = new List<Vector3>();
        static Vector3 _gearboxEnd;
        static readonly string[] HeliCabinHides;
        static readonly float[] LinerZ;
        static readonly float[] LinerA;

        const float SubR = 1.2f;
        const float SubBodyAft = -1.6f;
        const float SubTail = -4.8f;
        const float SubBulk = 1.86f;
        const float SubFloor = -0.75f;

        static readonly string[] TruckHides;

        const float RailX = 2.6f;
        const float RailLo = 4.75f;
        const float RailHi = 6.05f;

        /// <summary>
        /// Starts from the full truck plan and keeps only parts whose hides is null. A part with an
        /// empty hides array is still removed, because the test is only for null.
        /// </summary>
        public static SwingAnatomy.Plan MakeArmy()
        {
            SwingAnatomy.Plan plan = MakeTruck();
            plan.parts.RemoveAll(def => def.hides != null);
            return plan;
        }

        /// <summary>
        /// A key that matches none of the three cases adds nothing. The ambulance and bus routines
        /// are not defined here.
        /// </summary>
        static void HeavyInside(Ctx c, string key)
        {
            switch (key)
            {
                case "fire engine":
                    EngineInside(c);
                    break;
                case "ambulance":
                    AmbulanceInside(c);
                    break;
                case "prison bus":
                    BusInside(c);
                    break;
            }
        }

        /// <summary>
        /// Lofts seven rings from the front edge (along = 1 gives zFront) to the back edge (along =
        /// 0 gives zBack). Each ring's sag lowers its top, narrows its half width by 0.3 × sag and
        /// scales its bolster by 1 − 1.6 × sag. For example, the front ring (sag 0.36) loses 0.36
        /// in height, 0.108 in half width and keeps 42.4% of its bolster. The middle ring (sag 0)
        /// is full size, and the back ring (sag 0.24) keeps 61.6% of its bolster.
        /// </summary>
        static void Cushion(AnatomyMesh m, float x0, float zBack, float zFront, float yBot, float yTop, float hw, float bol)
        {
            float depth = zFront - zBack;
            float[] along = { 1f, 0.97f, 0.88f, 0.6f, 0.3f, 0.06f, 0f };
            float[] sag = { 0.36f, 0.12f, 0.03f, 0f, 0.01f, 0.06f, 0.24f };
            var rings = new List<Vector3[]>(along.Length);
            for (int i = 0; i < along.Length; i++)
                rings.Add(CushionRing(x0, zBack + depth * along[i], yBot, yTop - sag[i], hw - sag[i] * 0.3f, bol * (1f - sag[i] * 1.6f), 0.06f));
            m.Loft(rings, true, true, true);
        }

        /// <summary>
        /// Six rings run from y0 to y1. Each ring's z moves back by (y − y0) × tan(lean), so the
        /// back leans as it rises. With the crew bench values (lean 3°, height 5.3), the top ring
        /// sits about 0.28 behind the bottom ring. The top ring is 0.6 as thick, rings 4 and 5 are
        /// narrowed by 0.12 and 0.24, and the lumbar bulge passed to BackRing peaks at 0.12 at 20%
        /// of the height.
        /// </summary>
        static void SeatBack(AnatomyMesh m, float x0, float y0, float y1, float zRear, float th, float hw, float bol, float lean)
        {
            float slope = Mathf.Tan(lean * Mathf.Deg2Rad);
            float height = y1 - y0;
            float[] along = { 0f, 0.2f, 0.45f, 0.7f, 0.9f, 1f };
            float[] lumbar = { 0f, 0.12f, 0.08f, 0.02f, 0f, 0f };
            var rings = new List<Vector3[]>(along.Length);
            for (int i = 0; i < along.Length; i++)
            {
                float y = y0 + height * along[i];
                float thick = th * (i == along.Length - 1 ? 0.6f : 1f);
                float width = hw - (i >= 4 ? 0.12f * (i - 3) : 0f);
                rings.Add(BackRing(x0, y, zRear + thick * 0.5f - (y - y0) * slope, width, thick, bol, lumbar[i]));
            }
            m.Loft(rings, true, true, true);
        }

        /// <summary>
        /// The lathe profile runs from the foot (0) to len along the axis. It widens to r by the
        /// shoulder height (0.55 r), stays straight, then closes to 0.3 r at the top. For the crew
        /// bench bottles (r 0.72, len 3.4), the shoulder is 0.396, so the straight wall runs from
        /// 0.396 to 3.004.
        /// </summary>
        static void Bottle(AnatomyMesh m, Vector3 foot, Vector3 axis, float r, float len, Tone body, Tone top)
        {
            float shoulder = r * 0.55f;
            m.Col(body).Lathe(foot, axis, new[]
            {
                new Vector2(0f, 0f),
                new Vector2(r * 0.7f, 0.02f),
                new Vector2(r * 0.95f, shoulder * 0.4f),
                new Vector2(r, shoulder),
                new Vector2(r, len - shoulder),
                new Vector2(r * 0.92f, len - shoulder * 0.45f),
                new Vector2(r * 0.62f, len - shoulder * 0.08f),
                new Vector2(r * 0.3f, len),
                new Vector2(0f, len)
            }, 16, true, 0f, Mathf.PI * 2f);

            Vector3 dir = axis.normalized;
            Vector3 tip = foot + dir * len;
            // A side vector is needed for the sideways stub. Crossing with up fails when the axis
            // is nearly vertical, so right is used once |dir.y| reaches 0.9. This keeps the cross
            // product from collapsing to zero.
            Vector3 side = Vector3.Cross(Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right, dir).normalized;

            // Past the body come a band in the top tone just below the tip, a brass neck, a thin
            // sideways stub halfway up the neck and a wide black disc at its end, all scaled by r.
            m.Col(top).Cyl(tip - dir * shoulder * 0.9f, tip - dir * shoulder * 0.15f, r * 1.01f, 16, false);
            m.Col(Tone.Brass).Cyl(tip, tip + dir * r * 0.55f, r * 0.24f, 10, true);
            m.Cyl(tip + dir * r * 0.3f, tip + dir * r * 0.3f + side * r * 0.5f, r * 0.1f, 8, true);
            m.Col(Tone.Black).Cyl(tip + dir * r * 0.55f, tip + dir * r * 0.68f, r * 0.42f, 12, true);
        }

        /// <summary>
        /// Adds five boxes of thickness t: a top slab over the full width and depth, two side
        /// walls, and front and back walls. The front and back walls are 2t narrower so they fit
        /// between the side walls. The wall heights are reduced by t and centred on the box middle.
        /// No floor box is added.
        /// </summary>
        static void Lining(AnatomyMesh m, Vector3 lo, Vector3 hi, float t)
        {
            float cx = (lo.x + hi.x) * 0.5f;
            float cy = (lo.y + hi.y) * 0.5f;
            float cz = (lo.z + hi.z) * 0.5f;
            m.Box(V(cx, hi.y - t * 0.5f, cz), V(hi.x - lo.x, t, hi.z - lo.z));
            m.Box(V(lo.x + t * 0.5f, cy, cz), V(t, hi.y - lo.y - t, hi.z - lo.z));
            m.Box(V(hi.x - t * 0.5f, cy, cz), V(t, hi.y - lo.y - t, hi.z - lo.z));
            m.Box(V(cx, cy, lo.z + t * 0.5f), V(hi.x - lo.x - t * 2f, hi.y - lo.y - t, t));
            m.Box(V(cx, cy, hi.z - t * 0.5f), V(hi.x - lo.x - t * 2f, hi.y - lo.y - t, t));
        }

        /// <summary>
        /// Adds two seat parts. With x = side × −eyeX and eyeX = −3.95 from EngineInside, side −1
        /// gives x = −3.95 ("seatDriver"), which matches the steering wheel's x, and side 1 gives x
        /// = 3.95 ("seatPassenger"). Only shift.y and shift.z move the seat.
        /// </summary>
        static void MovedSeats(float eyeX, Vector3 shift, float floorY, float lean)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side * -eyeX;
                var at = new SeatAt
                {
                    x0 = x,
                    ct = 10.05f + shift.y,
                    zFront = 7.6f + shift.z,
                    zBack = 4f + shift.z,
                    backZ = 2.87f + shift.z,
                    topY = 14.4f + shift.y,
                    headY = 15.2f + shift.y,
                    headZ = 2.3f + shift.z,
                    floorY = floorY,
                    hw = 1.8f,
                    lean = lean
                };
                Vector3 centre = V(x, 12f + shift.y, 4.8f + shift.z);
                // The bounds grow only when the floor is below 9.6 + shift.y. With shift.y 1 and
                // floorY 8.6, the height is 8.6 + 2 = 10.6. A higher floor leaves it at 8.6 rather
                // than shrinking it.
                Vector3 size = V(3.9f, 8.6f + Mathf.Max(0f, 9.6f + shift.y - floorY), 5.4f);

                Part(side < 0f ? "seatDriver" : "seatPassenger", SwingAnatomy.Kind.Seat, SwingAnatomy.Sys.Cabin,
                    SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 26f, centre, size, false,
                    m => Seat(m, at, Tone.FabricDark, Tone.Fabric, 0.38f),
                    m =>
                    {
                        float midZ = (at.zFront + at.zBack) * 0.5f;
                        m.Col(Tone.FabricDark).RBox(V(x, at.ct - 0.4f, midZ), V(3.6f, 1.2f, 3.6f), 0.3f, 3);
                        m.RBox(V(x, (at.ct + at.topY) * 0.5f, at.backZ + 0.3f), V(3.6f, at.topY - at.ct, 1f), 0.3f, Quaternion.Euler(-lean, 0f, 0f), 3);
                        m.RBox(V(x, at.headY, at.headZ), V(2.2f, 1.3f, 0.8f), 0.3f, 3);
                        // The pedestal fills the space from the floor up to one unit below the
                        // cushion top. Its height is clamped to at least 0.2, so a floor near the
                        // cushion still gets a thin block. For example, with ct 11.05 and floorY
                        // 8.6, the pedestal is 1.45 high and centred at 9.825.
                        m.Col(Tone.Black).Box(V(x, (floorY + at.ct - 1f) * 0.5f, midZ), V(3f, Mathf.Max(0.2f, at.ct - 1f - floorY), 3f));
                    }).hides = FrontSeatHides;
            }
        }

        static void CabFittings(Vector3 pad, Vector3 padSize, Vector3 wheel)
        {
            // The bounds are centred midway between the pad and the wheel and span their offsets
            // plus margins. With EngineInside's values, the size is (16.8, 5.1, 7) around (−1.975,
            // 14.6, 31.8). No simpler builder is given.
            Vector3 size = V(padSize.x + 1f, Mathf.Abs(pad.y - wheel.y) + 4.4f, Mathf.Abs(pad.z - wheel.z) + 4f);
            Part("cabFittings", SwingAnatomy.Kind.Wheel, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Plastic, 8f, (pad + wheel) * 0.5f, size, false, m =>
                {
                    m.Col(Tone.FabricDark).RBox(pad, padSize, 0.12f, 2);

                    // The rim, spokes and hub all use the same 25° tilt about x. Each spoke is
                    // built in the unrotated wheel plane and then turned by that tilt, so the
                    // spokes stay in the plane of the rim.
                    Quaternion tilt = Quaternion.Euler(-25f, 0f, 0f);
                    Vector3 column = tilt * Vector3.forward;
                    m.Col(Tone.Black).Torus(wheel, column, 1.7f, 0.22f, 24, 8);
                    for (int i = 0; i < 3; i++)
                    {
                        // The spokes sit at 90°, 210° and 330°. Each one ends at 1.6, just inside
                        // the rim radius of 1.7, and starts 0.05 along the column from the hub
                        // centre.
                        float ang = (i * 120f + 90f) * Mathf.Deg2Rad;
                        Vector3 spoke = tilt * new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                        m.Col(Tone.DarkSteel).Cyl(wheel + column * 0.05f, wheel + spoke * 1.6f, 0.12f, 6, true);
                    }
                    m.Col(Tone.Black).Lathe(wheel, column, new[]
                    {
                        new Vector2(0f, -0.1f),
                        new Vector2(0.55f, -0.1f),
                        new Vector2(0.5f, 0.3f),
                        new Vector2(0f, 0.36f)
                    }, 14, true, 0f, Mathf.PI * 2f);
                }, null).hides = new[] { RespondersSeat, "Dash pad", "Steering wheel", "Wheel hub" };
        }

        static void EngineInside(Ctx c)
        {
            // The seat floor of 8.6 matches the bench base shell, which spans 9.95 ± 1.35, from
            // 8.6 to 11.3. The cushion bottoms sit at 11.3.
            MovedSeats(-3.95f, V(-0.55f, 1f, 22.3f), 8.6f, 10f);
            CabFittings(V(0f, 14.95f, 33.3f), V(15.800001f, 0.3f, 2.2f), V(-3.95f, 14.25f, 30.3f));

            // crew bench with four air packs in the seat backs
            float benchZ = 12f;
            float z0 = benchZ - 1.7f;
            float z1 = benchZ + 1.7f;
            Part("crewBench", SwingAnatomy.Kind.Bench, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Foam,
                SwingAnatomy.Section.Foam, 60f, V(0f, 13.6f, benchZ - 0.6f), V(16f, 10f, 5.2f), false, m =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // The four seats are centred at −5.1, −1.7, 1.7 and 5.1, spaced 3.4 apart
                        // and symmetric about x = 0.
                        float sx = -5.1f + i * 3.4f;
                        // The tone set by Col carries over to later calls. Each pass ends on
                        // Webbing, so the fabric tone must be set again before the next cushion.
                        m.Col(Tone.FabricDark);
                        Cushion(m, sx, z0, z1, 11.3f, 12.5f, 1.6f, 0.22f);
                        m.Col(Tone.FabricDark);
                        SeatBack(m, sx, 12.4f, 17.7f, 10f, 0.9f, 1.45f, 0.3f, 3f);

                        m.Col(Tone.DarkSteel).RBox(V(sx, 15.2f, 10.82f), V(1.9f, 0.2f, 0.5f), 0.06f, 1);
                        m.RBox(V(sx, 13.6f, 10.9f), V(1.7f, 0.2f, 0.7f), 0.06f, 1);
                        // The bottle stands from y 13.5 to 16.9 with radius 0.72 at z 11.2, so its
                        // front surface is at 11.92. The straps below are placed at 11.95 and
                        // 11.98, just in front of it. The simpler builder's yellow cylinder uses
                        // the same span and radius.
                        Bottle(m, V(sx, 13.5f, 11.2f), Vector3.up, 0.72f, 3.4f, Tone.Yellow, Tone.Black);

                        m.Col(Tone.Webbing);
                        foreach (float y in new[] { 14.3f, 15.9f })
                            m.Box(V(sx, y, 11.95f), V(1.8f, 0.3f, 0.1f));
                        foreach (float dx in new[] { -0.6f, 0.6f })
                            m.Box(V(sx + dx, 15.4f, 11.98f), V(0.24f, 3.6f, 0.08f));
                    }
                    m.Col(Tone.Black).Shell(V(0f, 9.950001f, benchZ), V(15.200001f, 2.6999998f, 3f), 0.1f, 0.12f, Quaternion.identity, 1);
                    m.Col(Tone.Chrome).Cyl(V(-7f, 19.1f, benchZ + 2f), V(7f, 19.1f, benchZ + 2f), 0.13f, 10, true);
                },
                m =>
                {
                    m.Col(Tone.FabricDark).Box(V(0f, 11.9f, benchZ), V(15.6f, 1.2f, 3.4f));
                    for (int i = 0; i < 4; i++)
                    {
                        float sx = -5.1f + i * 3.4f;
                        m.Box(V(sx, 15f, 10.3f), V(3f, 5.4f, 0.9f));
                        m.Col(Tone.Yellow).Cyl(V(sx, 13.5f, 11.2f), V(sx, 16.9f, 11.2f), 0.72f, 8, true);
                        // Resets the fabric tone after the yellow cylinder so the next seat back
                        // box is not drawn yellow.
                        m.Col(Tone.FabricDark);
                    }
                    m.Col(Tone.Black).Box(V(0f, 9.950001f, benchZ), V(15.200001f, 2.6999998f, 3f));
                }).hides = new[] { "Crew bench", "Crew bench base", "Crew seat back", "Air pack", RespondersSeat, RespondersAir };

            // water tank
            Vector3 tLo = V(-4f, 5.9f, -22f);
            Vector3 tHi = V(4f, 13.5f, -2f);
            Vector3 tc = (tLo + tHi) * 0.5f;
            Vector3 ts = tHi - tLo;
            // The tank spans 8 × 7.6 × 20 around (0, 9.7, −12). The bounds are padded so the
            // filler and pipes above and below the shell fit inside them.
            Part("waterTank", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Cargo, SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Plastic, 260f, tc, ts + V(0.4f, 1.6f, 0.4f), false, m =>
                {
                    m.Col(Tone.TankPlastic).Shell(tc, ts, 0.3f, 0.32f, Quaternion.identity, 2);

                    var ports = new List<IList<Vector2>>();
                    ports.Add(AnatomyMesh.Circle(new Vector2(0f, tLo.y + 1.2f), 0.9f, 12, false));
                    ports.Add(AnatomyMesh.Circle(new Vector2(0f, tHi.y - 1.1f), 0.6f, 10, false));
                    ports.Add(AnatomyMesh.Circle(new Vector2(-2.6f, tLo.y + 1.4f), 0.5f, 10, false));
                    ports.Add(AnatomyMesh.Circle(new Vector2(2.6f, tLo.y + 1.4f), 0.5f, 10, false));
                    // The plate outline is 0.66 smaller than the tank in x and y, which leaves
                    // 0.33 per side inside the 0.3 shell wall. Four circles are passed to Prism
                    // with it.
                    Vector2[] baffle = AnatomyMesh.RoundRect(new Vector2(0f, tc.y), new Vector2(ts.x - 0.66f, ts.y - 0.66f), 0.05f, 1);
                    // i runs from 1 to 5, so the plates fall at fifths of the length between the
                    // end walls: z ≈ −18.67, −15.33, −12, −8.67 and −5.33. Each plate is 0.24
                    // thick and centred on its z.
                    for (int i = 1; i < 6; i++)
                    {
                        float z = Mathf.Lerp(tLo.z, tHi.z, i / 6f);
                        m.Col(Tone.TankPlastic).Prism(baffle, ports, V(0f, 0f, z - 0.12f), Vector3.right, Vector3.up, Vector3.forward, 0.24f);
                    }

                    m.Col(Tone.TankPlastic).Cyl(V(0f, tHi.y - 0.2f, -6f), V(0f, tHi.y + 1.1f, -6f), 1.2f, 16, true);
                    m.Col(Tone.Black).Cyl(V(0f, tHi.y + 1.1f, -6f), V(0f, tHi.y + 1.4f, -6f), 1.35f, 16, true);

                    m.Col(Tone.Hose).SweepTube(new List<Vector3>
                    {
                        V(-3.2f, tHi.y + 0.9f, -6f),
                        V(-3.6f, tHi.y + 0.9f, -6f),
                        V(-3.9f, tLo.y - 0.6f, -6.4f)
                    }, 0.22f, 0.15f, 8);

                    m.Col(Tone.TankPlastic).Box(V(0f, tLo.y - 0.35f, tHi.z - 2f), V(2.2f, 0.7f, 2.2f));
                    // The outlet pipe runs from the sump under the tank forward to z 4.2. That is
                    // just past the pump casing's front face at pc.z − 1.6 = 4.0.
                    m.Col(Tone.Steel).SweepTube(new List<Vector3>
                    {
                        V(0f, tLo.y - 0.5f, tHi.z - 2f),
                        V(0f, tLo.y - 0.5f, tHi.z + 0.6f),
                        V(0f, 6.4f, 3f),
                        V(0f, 6.6f, 4.2f)
                    }, 0.5f, 0.42f, 14);

                    m.Col(Tone.Black);
                    // The two cross bars are centred at y 5.65 and are 0.5 high, so their tops
                    // reach 5.9, the tank floor.
                    foreach (float z in new[] { tLo.z + 3f, tHi.z - 3f })
                        m.Box(V(0f, 5.65f, z), V(ts.x + 0.6f, 0.5f, 0.8f));
                }, null).stands = 90f;

            Part("water", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Cargo, SwingAnatomy.Stuff.Fluid,
                SwingAnatomy.Section.Water, 3700f, tc - V(0f, 0.55f, 0f), ts - V(0.7f, 1.6f, 0.7f), false, m =>
                {
                    // The liquid box is inset 0.34 on each side, just inside the 0.3 shell wall,
                    // and stops 1.25 below the top. That gives a box of about 7.32 × 6.01 × 19.32.
                    Vector3 lo = tLo + V(0.34f, 0.34f, 0.34f);
                    Vector3 hi = tHi - V(0.34f, 1.25f, 0.34f);
                    m.Col(Tone.Glass).RBox((lo + hi) * 0.5f, hi - lo, 0.04f, 1);
                }, null).stands = 2f;

            // midship pump with its discharges
            Vector3 pc = V(0f, 7.6f, 5.6f);
            Part("pump", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Iron,
                SwingAnatomy.Section.Block, 300f, pc + V(0f, 1.6f, 0f), V(16.2f, 8f, 6.8f), false, m =>
                {
                    // The profile is a closed outline of a hollow casing revolved about the z
                    // axis. It runs through 3.2 units of depth, from z 4.0 to 7.2.
                    m.Col(Tone.Iron).Lathe(pc - V(0f, 0f, 1.6f), Vector3.forward, new[]
                    {
                        new Vector2(0f, 0f), new Vector2(0.7f, 0f), new Vector2(0.9f, 0.3f), new Vector2(2.3f, 0.5f),
                        new Vector2(2.5f, 1f), new Vector2(2.5f, 2.2f), new Vector2(2.3f, 2.7f), new Vector2(0.9f, 2.9f),
                        new Vector2(0.7f, 3.2f), new Vector2(0f, 3.2f), new Vector2(0f, 2.9f), new Vector2(0.6f, 2.9f),
                        new Vector2(2.05f, 2.5f), new Vector2(2.1f, 0.7f), new Vector2(0.6f, 0.3f), new Vector2(0f, 0.3f)
                    }, 22, false, 0f, Mathf.PI * 2f);

                    m.Col(Tone.Brass);
                    for (int i = 0; i < 6; i++)
                    {
                        // Each blade's outer end is turned 0.5 rad past its inner end, so the six
                        // blades angle across the disc rather than running straight out from the
                        // centre.
                        float ang = i / 6f * Mathf.PI * 2f;
                        Vector3 inner = pc + new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 0.55f;
                        Vector3 outer = pc + new Vector3(Mathf.Cos(ang + 0.5f), Mathf.Sin(ang + 0.5f), 0f) * 1.9f;
                        m.Cyl(inner, outer, 0.1f, 6, true);
                    }
                    m.Lathe(pc - V(0f, 0f, 0.3f), Vector3.forward, new[]
                    {
                        new Vector2(0f, 0f), new Vector2(1.95f, 0f), new Vector2(1.95f, 0.12f), new Vector2(0f, 0.12f)
                    }, 18, false, 0f, Mathf.PI * 2f);

                    m.Col(Tone.Steel).Cyl(pc - V(0f, 0f, 2.6f), pc + V(0f, 0f, 3.2f), 0.32f, 12, true);
                    m.Col(Tone.Iron).RBox(V(0f, 6.2f, pc.z - 2.9f), V(2.4f, 3.6f, 1.4f), 0.3f, 2);
                    m.Col(Tone.Steel).Cyl(V(0f, 5.3f, pc.z - 4.6f), V(0f, 5.3f, pc.z - 1.4f), 0.36f, 12, true);
                    m.Col(Tone.Iron).Lathe(pc + V(0f, 0f, 1.6f), Vector3.forward, new[]
                    {
                        new Vector2(0f, 0f), new Vector2(1.2f, 0f), new Vector2(1f, 1.2f), new Vector2(0f, 1.2f)
                    }, 14, false, 0f, Mathf.PI * 2f);

                    m.Col(Tone.Steel);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Each side has one large pipe from below the pump centre out to x ±8.3.
                        m.SweepTube(new List<Vector3>
                        {
                            pc + V(side * 0.6f, -1.6f, 0f),
                            pc + V(side * 2.2f, -1f, 0f),
                            V(side * 7.4000006f, 6.6f, pc.z),
                            V(side * 8.3f, 7.4f, pc.z)
                        }, 0.75f, 0.62f, 14);
                    }

                    // The manifold at y 11 spans x −6.4 to 6.4. The short riser from y 10 to 11.4
                    // joins it to the pump top.
                    m.Col(Tone.Chrome).Cyl(V(-6.4000006f, 11f, pc.z + 0.4f), V(6.4000006f, 11f, pc.z + 0.4f), 0.6f, 14, true);
                    m.SweepTube(new List<Vector3>
                    {
                        pc + V(0f, 2.4f, 0.4f),
                        pc + V(0f, 3.8f, 0.4f)
                    }, 0.55f, 0.45f, 12);

                    foreach (float side in new[] { -1f, 1f })
                    {
                        foreach (float k in new[] { -1.8f, 0f, 1.8f })
                        {
                            // Three outlets per side, at k = −1.8, 0 and 1.8, leave the manifold
                            // at x ±6.2 and end at x ±8.2. The brass caps are lathed outward along
                            // side × right, starting 0.9 inboard of each end.
                            Vector3 from = V(side * 6.2000003f, 11f, pc.z + 0.4f + k * 0.6f);
                            Vector3 to = V(side * 8.200001f, 10.2f, pc.z + k);
                            m.Col(Tone.Chrome).SweepTube(new List<Vector3>
                            {
                                from,
                                from + V(side * 0.6f, -0.2f, 0f),
                                to
                            }, 0.36f, 0.28f, 10);
                            m.Col(Tone.Brass).Lathe(to - V(side * 0.9f, 0f, 0f), Vector3.right * side, new[]
                            {
                                new Vector2(0f, 0f), new Vector2(0.55f, 0f), new Vector2(0.55f, 0.6f), new Vector2(0f, 0.6f)
                            }, 12, false, 0f, Mathf.PI * 2f);
                        }
                    }

                    m.Col(Tone.DarkSteel).RBox(pc + V(3.2f, 2f, -2.4f), V(1.4f, 1.6f, 1.2f), 0.2f, 2);
                    m.Col(Tone.Copper).Sweep(new List<Vector3>
                    {
                        pc + V(3.2f, 2.9f, -2.4f),
                        pc + V(1.4f, 3.2f, -1.2f),
                        pc + V(0f, 2.6f, -0.4f)
                    }, 0.08f, 6, true, null);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        m.Sweep(new List<Vector3>
                        {
                            pc + V(0f, 2.6f, 0.8f),
                            V(side * 4f, 12.6f, pc.z + 1.6f),
                            V(side * 8f, 13.4f, pc.z + 1.6f)
                        }, 0.06f, 6, true, null);
                    }
                }, null).stands = 220f;

            // booster hose reel
            Vector3 rc = V(0f, 11.2f, -29.6f);
            Part("boosterReel", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Cargo, SwingAnatomy.Stuff.Rubber,
                SwingAnatomy.Section.Rubber, 90f, rc, V(9.6f, 6.4f, 6f), false, m =>
                {
                    m.Col(Tone.Red);
                    foreach (float side in new[] { -1f, 1f })
                        m.Cyl(rc + V(side * 4.1f, 0f, 0f), rc + V(side * 4.3f, 0f, 0f), 2.9f, 22, true);
                    m.Col(Tone.Steel).Cyl(rc - V(4.1f, 0f, 0f), rc + V(4.1f, 0f, 0f), 1f, 16, true);

                    m.Col(Tone.Red);
                    // This makes 36 hose rings in four layers of nine. Odd layers shift 0.45 in x
                    // so the rings nest. The last ring on an odd layer sits at x 4.05, just inside
                    // the flange at 4.1. Ring radii grow from 1.3 to 2.56, so with the 0.21 tube
                    // the outer edge reaches 2.77, inside the 2.9 flange radius.
                    for (int layer = 0; layer < 4; layer++)
                    {
                        for (int turn = 0; turn < 9; turn++)
                        {
                            float x = -3.6f + turn * 0.9f + (layer % 2) * 0.45f;
                            float radius = 1.3f + layer * 0.42f;
                            m.Torus(rc + V(x, 0f, 0f), Vector3.right, radius, 0.21f, 20, 6);
                        }
                    }

                    // The crank shaft and handle are only on the +x side of the drum.
                    m.Col(Tone.DarkSteel).Cyl(rc + V(4.3f, 0f, 0f), rc + V(5.4f, 0f, 0f), 0.25f, 8, true);
                    m.Box(rc + V(5.5f, 0.6f, 0f), V(0.2f, 1.6f, 0.3f));

                    m.Col(Tone.Black);
                    foreach (float side in new[] { -1f, 1f })
                        m.Box(rc + V(side * 4.6f, -1.8f, 0f), V(0.3f, 3f, 1f));
                }, null).stands = 50f;
        }
    }
}
