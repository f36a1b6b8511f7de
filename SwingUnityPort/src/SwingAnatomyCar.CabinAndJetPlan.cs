using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingAnatomyCar
    {
        private static Vector2 v2(float x, float y) => new Vector2(x, y);

        static SwingAnatomyCar()
        {
            // Boat kinds (SwingBoats' designs) with a saloon below, and those with a small cuddy.
            // chosen: which kinds get which
            _berthed = new HashSet<string> { "Yacht", "Police" };
            _cuddy = new HashSet<string> { "Speedboat", "Fishing" };
            // The frame rail's hollow section, the same point count outside and in (SweepHollow
            // builds nothing otherwise); about 0.9 wide and 0.8 tall, inside the crumple part's
            // 0.95 x 0.8. chosen: the wall thickness
            RailOut = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.9f, 0.8f), 0.08f, 1);
            RailIn = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.76f, 0.66f), 0.04f, 1);
            // The helicopter's own cabin renderer the cabin parts stand in for (SwingHeliBuild).
            HeliCabinHides = new[] { "Cabin solid" };
            // Liner stations along the cabin hull, tail to nose, with stations on the openings'
            // edges (HeliOpening) so each band breaks cleanly; the last one stays where the
            // floor still clears the hull bottom. chosen: the stations between
            LinerZ = new[] { -1.6f, -1.32f, -0.6f, -0.12f, 0.05f, 0.8f, 1.5f, 1.62f, 2.1f, 2.56f, 2.68f, 3.28f, 3.65f };
            // Band heights from the keel sentinel (-9) to the crown sentinel (9), rising, split at
            // the openings' heights.
            LinerA = new[] { -9f, -0.56f, -0.15f, 0.13f, 0.71f, 9f };
            // chosen: the baked truck seat renderers, named as the car's front seats are
            TruckHides = new[] { "Seat (driver)", "Seat (left)", "3-point seatbelt" };
        }

        /// <summary>The jet's plan: skeleton, cockpit, engines, wings and tanks, in metres (scale 1).</summary>
        public static SwingAnatomy.Plan MakeJet(SwingAircraftBuild.Type type)
        {
            var c = new Ctx { plan = new SwingAnatomy.Plan(), k = "jet " + type, bs = Vector3.one * SwingAnatomy.U };
            c.plan.family = SwingAnatomy.Family.Jet;
            c.plan.rootLift = Vector3.zero;
            c.plan.visualPath = ""; c.plan.cockpitPath = ""; c.plan.hideUnder = "";
            JetSpec j = JetOf(type);
            _c = c;
            try
            {
                JetBones(j);
                JetCockpit(j);
                JetEngines(j);
                JetWings(j);
                JetTanks(j, type);
            }
            finally
            {
                _c = null;
            }
            return c.plan;
        }

        /// <summary>
        /// Each airframe's numbers, read off its outer shell in SwingAircraftBuild (stations, wing,
        /// canopy, seat, eye, nozzles). Engine fronts, radii, intake mouths, the flags and the
        /// masses are chosen to fit inside that shell.
        /// </summary>
        private static JetSpec JetOf(SwingAircraftBuild.Type type)
        {
            switch (type)
            {
                case SwingAircraftBuild.Type.SuperHornet:
                    return new JetSpec
                    {
                        st = new[]
                        {
                            new JSta(9.2f, 0, 0, 0.15f, 2, 2), new JSta(8.7f, 0.2f, 0.19f, 0.13f, 2, 2),
                            new JSta(7.8f, 0.4f, 0.38f, 0.1f, 2, 2), new JSta(6.5f, 0.55f, 0.55f, 0.12f, 2.1f, 2.1f),
                            new JSta(5.2f, 0.62f, 0.66f, 0.20f, 2.1f, 2.4f), new JSta(4.6f, 0.65f, 0.70f, 0.23f, 2.2f, 2.5f),
                            new JSta(3.4f, 0.69f, 0.73f, 0.25f, 2.2f, 2.5f), new JSta(2.2f, 0.78f, 0.75f, 0.25f, 2.3f, 2.6f),
                            new JSta(0.6f, 1.05f, 0.78f, 0.2f, 2.6f, 3.0f), new JSta(-1.0f, 1.3f, 0.78f, 0.12f, 3.0f, 3.4f),
                            new JSta(-3.5f, 1.35f, 0.75f, 0.05f, 3.2f, 3.5f), new JSta(-5.5f, 1.26f, 0.66f, 0, 3.2f, 3.2f),
                            new JSta(-7.2f, 1.16f, 0.55f, -0.02f, 3, 3), new JSta(-8.2f, 1.10f, 0.50f, -0.05f, 3, 3),
                        },
                        wingLE = V(1.3f, 0.10f, 0.6f), wingC = 4.4f, tipLE = V(6.8f, 0.05f, -1.38f), tipC = 1.55f, thick = 0.05f,
                        canopy = V(0, 0.90f, 3.6f), canopyHalf = 1.55f, seat = V(0, 0.55f, 3.2f), head = V(0, 1.20f, 3.35f),
                        engineX = new[] { -0.62f, 0.62f }, engineY = -0.05f, engineFront = -4.0f, engineBack = -8.1f, engineR = 0.45f,
                        intake = new[] { V(1.2f, -0.45f, 1.9f) }, intakeR = 0.35f,
                        pods = false, sideStick = false, gun = true, radar = true, mass = 14500f,
                    };
                case SwingAircraftBuild.Type.Lightning:
                    return new JetSpec
                    {
                        st = new[]
                        {
                            new JSta(7.9f, 0, 0, 0.05f, 1.6f, 1.6f), new JSta(7.3f, 0.33f, 0.2f, 0.05f, 1.55f, 1.6f),
                            new JSta(6.1f, 0.62f, 0.4f, 0.08f, 1.6f, 1.7f), new JSta(4.9f, 0.82f, 0.55f, 0.13f, 1.8f, 1.9f),
                            new JSta(3.2f, 1.05f, 0.62f, 0.15f, 2.0f, 2.1f), new JSta(1.2f, 1.45f, 0.68f, 0.10f, 2.2f, 2.4f),
                            new JSta(-1.0f, 1.58f, 0.70f, 0.08f, 2.3f, 2.6f), new JSta(-3.0f, 1.52f, 0.66f, 0.05f, 2.4f, 2.6f),
                            new JSta(-5.0f, 1.20f, 0.60f, 0, 2.3f, 2.4f), new JSta(-6.6f, 0.86f, 0.56f, 0, 2.2f, 2.2f),
                            new JSta(-7.4f, 0.68f, 0.56f, 0, 2.0f, 2.0f),
                        },
                        wingLE = V(1.45f, 0.08f, 0.9f), wingC = 5.1f, tipLE = V(6.55f, 0.02f, -2.67f), tipC = 1.55f, thick = 0.045f,
                        canopy = V(0, 0.8f, 3.7f), canopyHalf = 1.7f, seat = V(0, 0.5f, 3.3f), head = V(0, 1.12f, 3.45f),
                        engineX = new[] { 0f }, engineY = 0f, engineFront = -2.6f, engineBack = -7.3f, engineR = 0.52f,
                        intake = new[] { V(1.22f, 0.1f, 3.0f) }, intakeR = 0.32f,
                        pods = false, sideStick = true, gun = false, radar = true, mass = 15800f,
                    };
                default:
                    return new JetSpec
                    {
                        st = new[]
                        {
                            new JSta(7.6f, 0, 0, 0.10f, 2.4f, 1.4f), new JSta(6.8f, 0.45f, 0.28f, 0.10f, 2.4f, 1.5f),
                            new JSta(5.2f, 0.90f, 0.50f, 0.15f, 2.4f, 1.6f), new JSta(3.6f, 1.20f, 0.62f, 0.20f, 2.4f, 1.8f),
                            new JSta(1.4f, 1.60f, 0.66f, 0.15f, 2.6f, 2.0f), new JSta(-1.2f, 1.90f, 0.62f, 0.10f, 2.8f, 2.2f),
                            new JSta(-3.8f, 1.80f, 0.55f, 0.05f, 2.8f, 2.4f), new JSta(-5.4f, 1.40f, 0.48f, 0, 2.6f, 2.4f),
                        },
                        wingLE = V(1.6f, 0.10f, 1.0f), wingC = 5.4f, tipLE = V(5.6f, -0.10f, -3.0f), tipC = 1.6f, thick = 0.05f,
                        canopy = V(0, 0.78f, 3.8f), canopyHalf = 1.9f, seat = V(0, 0.45f, 3.4f), head = V(0, 1.05f, 3.6f),
                        // The engines sit in the under-wing nacelles, which take their own air: no ducts.
                        engineX = new[] { -2.9f, 2.9f }, engineY = -0.35f, engineFront = 1.0f, engineBack = -5.2f, engineR = 0.5f,
                        intake = new Vector3[0], intakeR = 0f,
                        pods = true, sideStick = false, gun = true, radar = true, mass = 9000f,
                    };
            }
        }

        /// <summary>The fuselage station at z, blended linearly between the two around it (stations run nose first).</summary>
        private static JSta JAt(JSta[] st, float z)
        {
            if (z >= st[0].z) { JSta f = st[0]; f.z = z; return f; }
            for (int i = 0; i + 1 < st.Length; i++)
            {
                JSta a = st[i], b = st[i + 1];
                if (z < b.z) continue;
                float t = (a.z - z) / Mathf.Max(1e-5f, a.z - b.z);
                return new JSta(z, Mathf.Lerp(a.w, b.w, t), Mathf.Lerp(a.h, b.h, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.n, b.n, t), Mathf.Lerp(a.nb, b.nb, t));
            }
            JSta l = st[st.Length - 1]; l.z = z; return l;
        }

        /// <summary>
        /// The point at angle th round a station's superellipse (n above, nb below the centre,
        /// exponent 2/n as the outer shell uses), brought in by inset.
        /// </summary>
        private static Vector2 JPt(JSta s, float th, float inset)
        {
            float c = Mathf.Cos(th), sn = Mathf.Sin(th);
            float n = Mathf.Max(0.5f, sn >= 0f ? s.n : s.nb);
            float w = Mathf.Max(0f, s.w - inset), h = Mathf.Max(0f, s.h - inset);
            return new Vector2(w * Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 2f / n), s.y + h * Mathf.Sign(sn) * Mathf.Pow(Mathf.Abs(sn), 2f / n));
        }

        /// <summary>
        /// One seat at `a`: the cushion (1.2 deep under its top ct), the leaning back from the
        /// cushion to topY, the headrest in the trim tone and a pedestal down to the floor.
        /// bol is how far the side bolsters stand proud.
        /// </summary>
        private static void Seat(AnatomyMesh m, SeatAt a, Tone cover, Tone trim, float bol)
        {
            m.Col(cover);
            Cushion(m, a.x0, a.zBack, a.zFront, a.ct - 1f, a.ct + 0.2f, a.hw, bol);
            SeatBack(m, a.x0, a.ct - 0.2f, a.topY, a.backZ - 0.2f, 1f, a.hw, bol, a.lean);
            m.Col(trim).RBox(V(a.x0, a.headY, a.headZ), V(a.hw * 1.2f, 1.3f, 0.8f), 0.3f, 3);
            float top = a.ct - 1f;
            if (top - a.floorY > 0.05f)
                m.Col(Tone.DarkSteel).Box(V(a.x0, (a.floorY + top) * 0.5f, (a.zFront + a.zBack) * 0.5f), V(a.hw * 1.2f, top - a.floorY, (a.zFront - a.zBack) * 0.6f));
        }

        /// <summary>
        /// A cushion's cross-section at z: flat base from yBot, sides rounded by r, the middle top
        /// at yTop and the side bolsters bol higher. Always 12 points, so rings loft together.
        /// </summary>
        private static Vector3[] CushionRing(float x0, float z, float yBot, float yTop, float hw, float bol, float r)
        {
            hw = Mathf.Max(hw, r * 2f + 0.02f);
            bol = Mathf.Max(0f, bol);
            float inner = hw * 0.62f, crest = hw * 0.82f;
            return new[]
            {
                V(x0 - hw + r, yBot, z), V(x0 + hw - r, yBot, z), V(x0 + hw, yBot + r, z),
                V(x0 + hw, yTop + bol * 0.6f, z), V(x0 + crest, yTop + bol, z), V(x0 + inner, yTop + bol * 0.3f, z),
                V(x0, yTop, z),
                V(x0 - inner, yTop + bol * 0.3f, z), V(x0 - crest, yTop + bol, z), V(x0 - hw, yTop + bol * 0.6f, z),
                V(x0 - hw, yBot + r, z), V(x0 - hw + r * 0.3f, yBot + r * 0.3f, z),
            };
        }

        /// <summary>
        /// A seat back's cross-section at height y, centred on zMid and thick deep: a flat rear,
        /// the side bolsters bol proud of the front and the middle pushed lumbar forward.
        /// Always 10 points.
        /// </summary>
        private static Vector3[] BackRing(float x0, float y, float zMid, float hw, float thick, float bol, float lumbar)
        {
            float rear = zMid - thick * 0.5f, front = zMid + thick * 0.5f;
            float inner = hw * 0.6f, crest = hw * 0.82f;
            return new[]
            {
                V(x0 - hw, y, rear), V(x0 + hw, y, rear), V(x0 + hw, y, front + bol * 0.5f), V(x0 + crest, y, front + bol),
                V(x0 + inner, y, front + lumbar), V(x0, y, front + lumbar), V(x0 - inner, y, front + lumbar),
                V(x0 - crest, y, front + bol), V(x0 - hw, y, front + bol * 0.5f), V(x0 - hw, y, (rear + front) * 0.5f),
            };
        }

        /// <summary>
        /// The car's cabin: the two front seats (driver at SeatDX, passenger at SeatPX), the rear
        /// bench where the car has room behind the bulkhead, the dash with its column and wheel,
        /// the pedals, the console, the carpet and the headlining. Seat sizes follow the truck
        /// cab's; the cushion top is the car's own ct.
        /// </summary>
        static void Cabin(Ctx c)
        {
            Tone cover = c.leather ? Tone.Black : Tone.FabricDark, trim = c.leather ? Tone.FabricDark : Tone.Fabric;
            float ct = c.ct, lean = c.sport ? 16f : 12f, top = ct + 5.3f;
            foreach (float sx in new[] { SeatDX, SeatPX })
            {
                var at = new SeatAt { x0 = sx, ct = ct, zFront = 2.2f, zBack = -1.4f, backZ = -1.5f, topY = top, headY = top + 0.8f, headZ = -1.2f - 5.5f * Mathf.Tan(lean * Mathf.Deg2Rad), floorY = CarpetY, hw = 1.8f, lean = lean };
                CabinPart(sx < 0f ? "seatDriver" : "seatPassenger", SwingAnatomy.Kind.Seat, SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 18f,
                    V(sx, (CarpetY + top + 1.5f) * 0.5f, 0f), V(3.9f, top + 1.5f - CarpetY, 5.4f),
                    m => Seat(m, at, cover, trim, c.sport ? 0.42f : 0.3f),
                    m => m.Col(cover).RBox(V(sx, ct - 0.4f, 0.4f), V(3.6f, 1.2f, 3.6f), 0.3f, 3), FrontSeatHides);
            }
            // The mid car's bulkhead sits right behind the front seats: no bench.
            if (!c.mid)
            {
                var bench = new SeatAt { x0 = 0f, ct = ct - 0.3f, zFront = -3.6f, zBack = -6.6f, backZ = -6.8f, topY = top - 0.6f, headY = top + 0.1f, headZ = -7.6f, floorY = CarpetY, hw = 5.2f, lean = 12f };
                CabinPart("rearBench", SwingAnatomy.Kind.Bench, SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 22f,
                    V(0f, (CarpetY + top) * 0.5f, -5.4f), V(11f, top - CarpetY, 4.2f),
                    m => Seat(m, bench, cover, trim, 0.2f),
                    m => m.Col(cover).RBox(V(0f, ct - 0.7f, -5.1f), V(10.4f, 1.2f, 3f), 0.3f, 3), "Rear seat", "Rear bench");
            }
            float dashY = ct + 2.4f;
            CabinPart("dash", SwingAnatomy.Kind.Dash, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Dash, 12f,
                V(0f, dashY, 7f), V(13.6f, 3.4f, 2.8f),
                m =>
                {
                    m.Col(Tone.DashPlastic).RBox(V(0f, dashY, 7.1f), V(13.2f, 2.6f, 2.2f), 0.4f, 2);
                    m.Col(Tone.Black).RBox(V(SeatDX, dashY + 0.9f, 6.2f), V(3.2f, 0.9f, 0.9f), 0.2f, 2);
                    m.Col(Tone.Gauge).Box(V(SeatDX, dashY + 0.8f, 5.8f), V(2.6f, 0.6f, 0.05f));
                    m.Col(Tone.DashPlastic).RBox(V(0f, dashY - 1.4f, 6.4f), V(2.6f, 2.2f, 1.6f), 0.2f, 2);
                },
                m => m.Col(Tone.DashPlastic).Box(V(0f, dashY, 7.1f), V(13.2f, 2.6f, 2.2f)), "Dash pad");
            Vector3 hub = V(SeatDX, dashY + 0.3f, 4.6f), col = V(SeatDX, dashY - 0.3f, 6.8f);
            CabinPart("steering", SwingAnatomy.Kind.Wheel, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic, 3f,
                (hub + col) * 0.5f, V(3.4f, 3.4f, 3f),
                m =>
                {
                    Vector3 axis = (hub - col).normalized;
                    m.Col(Tone.Black).Torus(hub, axis, 1.45f, 0.14f, 24, 8);
                    m.Cyl(hub, hub - axis * 0.3f, 0.45f, 12, true);
                    foreach (float a in new[] { 0f, 2.1f, 4.2f })
                    {
                        Vector3 r = Quaternion.AngleAxis(a * Mathf.Rad2Deg, axis) * Vector3.Cross(axis, Vector3.right).normalized;
                        m.Cyl(hub, hub + r * 1.4f, 0.1f, 6, false);
                    }
                    m.Col(Tone.DarkSteel).Cyl(hub - axis * 0.3f, col, 0.2f, 10, true);
                }, null, "Steering wheel", "Wheel hub").controls = true;
            CabinPart("pedals", SwingAnatomy.Kind.Pedals, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 2f,
                V(SeatDX, CarpetY + 1.2f, 6.9f), V(3f, 2.4f, 1.4f),
                m =>
                {
                    foreach (float dx in new[] { -0.9f, 0f, 0.9f })
                    {
                        m.Col(Tone.DarkSteel).Box(V(SeatDX + dx, CarpetY + 1.6f, 7.2f), V(0.12f, 1.6f, 0.12f));
                        m.Col(Tone.Rubber).Box(V(SeatDX + dx, CarpetY + 0.8f, 6.9f), V(0.6f, 0.7f, 0.1f));
                    }
                }, null).controls = true;
            CabinPart("console", SwingAnatomy.Kind.Console, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic, 4f,
                V(0f, (CarpetY + ct) * 0.5f, 2.4f), V(2.4f, ct - CarpetY + 0.4f, 7.2f),
                m =>
                {
                    m.Col(Tone.DashPlastic).RBox(V(0f, (CarpetY + ct) * 0.5f, 2.4f), V(2f, ct - CarpetY, 7f), 0.2f, 2);
                    m.Col(Tone.Black).Cyl(V(0f, ct, 4.2f), V(0f, ct + 0.9f, 4.2f), 0.12f, 8, true);
                }, null, "Console");
            CabinPart("carpet", SwingAnatomy.Kind.Carpet, SwingAnatomy.Stuff.Fabric, SwingAnatomy.Section.Carpet, 6f,
                V(0f, CarpetY, 0f), V(13f, 0.4f, FirewallZ - BulkheadZ),
                m => m.Col(Tone.Fabric).Box(V(0f, CarpetY, (FirewallZ + BulkheadZ) * 0.5f), V(12.6f, 0.12f, FirewallZ - BulkheadZ - 0.2f)), null, "Carpet");
            CabinPart("headlining", SwingAnatomy.Kind.Lining, SwingAnatomy.Stuff.Fabric, SwingAnatomy.Section.Trim, 3f,
                V(0f, RoofIn - 0.15f, 0f), V(12.4f, 0.4f, 13f),
                m => m.Col(Tone.Felt).RBox(V(0f, RoofIn - 0.15f, -0.4f), V(12f, 0.16f, 12.6f), 0.08f, 2), null, "Headliner");
        }

        /// <summary>
        /// The car's doors, one per hinge name: inner card (seen from the cabin, hiding the baked
        /// pocket) and the steel shell with its impact beam, all on the hinge's mount. Front
        /// doors run from the A-pillar back to the B-post at z 0; rear doors from there to the
        /// C-pillar. Two-door kinds get two long doors.
        /// </summary>
        static void Doors(Ctx c)
        {
            bool two = c.mid || c.k == "coupe";
            string[] hinges = c.plan.hingeNames;
            for (int i = 0; i < hinges.Length && i < (two ? 2 : 4); i++)
            {
                float sx = (i % 2 == 0) ? -1f : 1f;
                bool rear = i >= 2;
                float hi = rear ? -0.1f : 7.3f, lo = rear ? -7.2f : (two ? -2.4f : 0.1f);
                float zc = (hi + lo) * 0.5f, len = hi - lo;
                string tag = (rear ? "Rear" : "Front") + (sx < 0f ? "L" : "R");
                string mount = hinges[i];
                CabinPart("doorCard" + tag, SwingAnatomy.Kind.DoorPanel, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic, 4f,
                    V(sx * 6.55f, 1.1f, zc), V(0.9f, 4.2f, len),
                    m =>
                    {
                        m.Col(c.leather ? Tone.Black : Tone.Plastic).RBox(V(sx * 6.6f, 1.1f, zc), V(0.3f, 3.9f, len - 0.1f), 0.1f, 2);
                        m.Col(Tone.FabricDark).RBox(V(sx * 6.35f, 1.6f, zc), V(0.5f, 0.4f, len * 0.55f), 0.12f, 2);
                        m.Col(Tone.Chrome).RBox(V(sx * 6.45f, 2.3f, hi - 1.2f), V(0.1f, 0.18f, 0.7f), 0.04f, 1);
                        m.Col(Tone.DashPlastic).RBox(V(sx * 6.45f, -0.1f, zc), V(0.4f, 0.9f, len * 0.6f), 0.08f, 2);
                    }, null, DoorHides).mount = mount;
                SwingAnatomy.PartDef shell = Part("doorShell" + tag, SwingAnatomy.Kind.DoorPanel, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 14f,
                    V(sx * 6.95f, 1f, zc), V(0.5f, 4f, len), false,
                    m =>
                    {
                        m.Col(Tone.Ecoat).Box(V(sx * 6.92f, 1f, zc), V(0.06f, 3.8f, len - 0.04f));
                        m.Box(V(sx * 7f, -0.9f, zc), V(0.22f, 0.1f, len - 0.04f));
                        m.Box(V(sx * 7f, 1f, hi - 0.04f), V(0.22f, 3.8f, 0.08f));
                        m.Box(V(sx * 7f, 1f, lo + 0.04f), V(0.22f, 3.8f, 0.08f));
                        m.Col(Tone.Steel).SweepTube(new List<Vector3> { V(sx * 7.0f, 1.6f, hi - 0.3f), V(sx * 7.03f, 1.1f, zc), V(sx * 7.0f, 0.7f, lo + 0.3f) }, 0.12f, 0.09f, 10);
                    });
                shell.mount = mount; shell.stands = 50f;
            }
        }

        /// <summary>
        /// The helicopter's drive: the turboshaft on the cabin roof behind the mast, the main
        /// gearbox under the hub with the mast up to it, and the tail shaft down the boom to the
        /// tail gearbox at the fan.
        /// </summary>
        static void HeliDrive(Ctx c)
        {
            Vector3 hub = SwingHeliShape.Hub, fan = SwingHeliShape.Fan;
            Vector3 box = V(0f, 1.02f, hub.z), eng = V(0f, 0.98f, -0.75f);
            Part("engine", SwingAnatomy.Kind.Engine, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Block, 110f,
                eng, V(0.6f, 0.5f, 1.3f), true,
                m =>
                {
                    m.Col(Tone.Alloy).Cyl(eng + V(0, 0, 0.55f), eng - V(0, 0, 0.55f), 0.22f, 16, true);
                    m.Col(Tone.Heat).Cyl(eng - V(0, 0, 0.55f), eng - V(0, -0.1f, 0.85f), 0.15f, 12, true);
                    m.Col(Tone.DarkSteel).Box(eng + V(0, -0.18f, 0.1f), V(0.5f, 0.12f, 0.9f));
                }).stands = 80f;
            Part("mainGearbox", SwingAnatomy.Kind.Gearbox, SwingAnatomy.Sys.Drivetrain, SwingAnatomy.Stuff.Cast, SwingAnatomy.Section.Block, 90f,
                V(0f, (box.y + hub.y) * 0.5f, hub.z), V(0.6f, hub.y - box.y + 0.4f, 0.6f), true,
                m =>
                {
                    m.Col(Tone.Iron).RBox(box, V(0.5f, 0.34f, 0.5f), 0.06f, 2);
                    m.Col(Tone.Steel).Cyl(box, hub, 0.07f, 12, true);
                    m.Col(Tone.DarkSteel).Cyl(eng + V(0, 0, 0.55f), box + V(0, -0.05f, -0.2f), 0.04f, 8, true);
                }).stands = 90f;
            Vector3 aft = V(0f, 0.95f, -1.6f), tail = V(0f, fan.y, fan.z + 0.2f);
            Part("tailShaft", SwingAnatomy.Kind.Driveshaft, SwingAnatomy.Sys.Drivetrain, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 12f,
                (aft + tail) * 0.5f, V(0.3f, Mathf.Abs(tail.y - aft.y) + 0.3f, aft.z - tail.z), false,
                m =>
                {
                    m.Col(Tone.Steel).Cyl(aft, tail, 0.035f, 8, true);
                    m.Col(Tone.Iron).RBox(tail, V(0.22f, 0.22f, 0.24f), 0.04f, 1);
                    m.Col(Tone.Steel).Cyl(tail, V(fan.x, fan.y, tail.z), 0.03f, 8, true);
                }).stands = 25f;
        }

        /// <summary>The helicopter's bladder under the cabin floor, and the fuel in it.</summary>
        static void HeliFuel(Ctx c)
        {
            Vector3 tc = V(0f, -1.2f, -0.6f), ts = V(1.4f, 0.36f, 1.8f);
            Part("fuelTank", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Rubber, SwingAnatomy.Section.Rubber, 12f,
                tc, ts + V(0.1f, 0.1f, 0.1f), false,
                m => m.Col(Tone.Black).Shell(tc, ts, 0.08f, 0.01f, Quaternion.identity, 2)).stands = 30f;
            Part("fuel", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Fluid, SwingAnatomy.Section.Fuel, 200f,
                tc - V(0f, 0.04f, 0f), ts * 0.9f, false,
                m => m.Col(Tone.Fuel).RBox(tc - V(0f, 0.04f, 0f), ts * 0.88f, 0.06f, 2)).stands = 2f;
        }
    }
}
