/*
 * Builds the fuel and exhaust parts shared by the car anatomies, and sets up anatomy plans for
 * heavy vehicles. FuelAndExhaust picks every position from one of two hard-coded layouts according
 * to c.mid. It registers each piece through Part with a mesh-building lambda: the tank, fluid,
 * filler neck and fuel lines always, and the downpipe, catalyst, pipe, silencer and tailpipes only
 * when the static _collectors list has points, which it then clears. The fuel lines end at the
 * static _throttle point, and Dedupe cleans the clamped fluid outline. MakeHeavy picks a Heavy
 * spec by name, puts a fresh Ctx in the static _c and runs HeavyBuild then HeavyInside before
 * resetting that shared state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Anatomy builders for the drivable cars and the heavy vehicles: fuel systems, exhausts and more.
    /// Static context — one builder at a time.
    public static partial class SwingAnatomyCar
    {
        // ====================== shared assemblies ======================

        static void FuelAndExhaust(Ctx c)
        {
            // z0 is the tank's front face and z1 its rear face. With mid set the tank is 1.85 long
            // and centred at z 9.475; otherwise it runs from -9.4 to -3.9, 5.5 long and centred at
            // -6.65. The outlines below are x/y cross-sections extruded along z between these
            // faces.
            float z0 = c.mid ? 10.4f : -3.9f, z1 = c.mid ? 8.55f : -9.4f;
            var outer = c.mid
                ? new[] { new Vector2(-4.2f, -2.2f), new Vector2(4.2f, -2.2f), new Vector2(4.4f, -1.7f), new Vector2(4.2f, 0.5f), new Vector2(-4.2f, 0.5f), new Vector2(-4.4f, -1.7f) }
                : new[] { new Vector2(-4.1f, -2.35f), new Vector2(-1.05f, -2.35f), new Vector2(-0.8f, -1.8f), new Vector2(0.8f, -1.8f), new Vector2(1.05f, -2.35f), new Vector2(4.1f, -2.35f), new Vector2(4.35f, -2f), new Vector2(4.1f, -1.42f), new Vector2(-4.1f, -1.42f), new Vector2(-4.35f, -2f) }; // mini hugs the axles
            var inner = c.mid
                ? new[] { new Vector2(-4.1f, -2.11f), new Vector2(4.1f, -2.11f), new Vector2(4.3f, -1.7f), new Vector2(4.1f, 0.41f), new Vector2(-4.1f, 0.41f), new Vector2(-4.3f, -1.7f) }
                : new[] { new Vector2(-4.02f, -2.27f), new Vector2(-1.12f, -2.27f), new Vector2(-0.86f, -1.72f), new Vector2(0.86f, -1.72f), new Vector2(1.12f, -2.27f), new Vector2(4.02f, -2.27f), new Vector2(4.26f, -2f), new Vector2(4.02f, -1.5f), new Vector2(-4.02f, -1.5f), new Vector2(-4.26f, -2f) };
            // len and zc feed both the part's box and every extrusion below, so moving z0 or z1
            // moves the shell, bands, ribs, cap and fluid together.
            float len = z0 - z1, zc = (z0 + z1) * 0.5f;
            // yLo is the outline's first point, its bottom edge, and yHi matches the outline's top
            // edge. That gives a tank height of 2.7 with mid set and 0.93 without.
            float yLo = outer[0].y, yHi = c.mid ? 0.5f : -1.42f;
            Part("fuelTank", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Plastic,
                SwingAnatomy.Section.Plastic, 9, V(0, (yLo + yHi) * 0.5f, zc), V(8.8f, yHi - yLo, len), false, m =>
                {
                    var t = m.Col(Tone.TankPlastic);
                    // The hollow shell starts 0.08 in front of the rear face and is 0.16 shorter
                    // than len, leaving room for the two solid 0.08-thick end bands drawn next, so
                    // shell and bands meet without overlapping. For the non-mid tank the shell
                    // spans z -9.32 to -3.98.
                    t.Prism(outer, new[] { inner }, V(0, 0, z1 + 0.08f), Vector3.right, Vector3.up, Vector3.forward, len - 0.16f);
                    // end bands + ribs underneath + cap bowl on top
                    m.Prism(outer, null, V(0, 0, z1), Vector3.right, Vector3.up, Vector3.forward, 0.08f);
                    m.Prism(outer, null, V(0, 0, z0 - 0.08f), Vector3.right, Vector3.up, Vector3.forward, 0.08f);
                    m.Col(Tone.DarkSteel);
                    // The two ribs sit at the quarter points of the length, just under yLo; with
                    // mid set that is z 9.9375 and 9.0125.
                    foreach (float rz in new[] { z0 - len * 0.25f, z1 + len * 0.25f }) m.Box(V(0, yLo - 0.04f, rz), V(8.6f, 0.06f, 0.35f));
                    // The cap sits on the top face at x 1.8, halfway along the tank. The vent stub
                    // and the small box beside it are placed relative to this point, so moving
                    // capK carries them along.
                    Vector3 capK = V(1.8f, yHi, zc);
                    m.Col(Tone.Black).Lathe(capK, Vector3.up,
                        new[] { new Vector2(0, 0), new Vector2(0.7f, 0), new Vector2(0.7f, 0.08f), new Vector2(0.45f, 0.1f), new Vector2(0.42f, 0.3f), new Vector2(0, 0.3f) }, m.Seg(16));
                    m.Col(Tone.Steel).Cyl(capK + V(-0.2f, 0.3f, 0), capK + V(-0.2f, 0.5f, 0), 0.06f, 6);
                    m.Col(Tone.WireBlack).RBox(capK + V(0.25f, 0.38f, 0), V(0.2f, 0.16f, 0.3f), 0.04f);
                }).stands = 12;
            // visible fuel in the tank
            float mx = c.mid ? -0.4f : -1.85f; // just under each tank's rim
            var fuel = new Vector2[inner.Length];
            // Each inner point is pulled 1.5% toward the centre line, lifted 0.01 off the inner
            // wall and clamped to the fill level mx, so the fluid stays inside the shell with a
            // flat top. For example, with mid set the inner top corner (4.1, 0.41) becomes
            // (4.0385, -0.4).
            for (int i = 0; i < inner.Length; i++) fuel[i] = new Vector2(inner[i].x * 0.985f, Mathf.Min(inner[i].y + 0.01f, mx));
            Part("fuel", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Fluid,
                SwingAnatomy.Section.Fuel, 38, V(0, (yLo + mx) * 0.5f, zc), V(8.4f, mx - yLo, len - 0.3f), false, m =>
                {
                    // Dedupe removes points that the clamp made coincide with a neighbour before
                    // extrusion. The fluid is inset 0.12 from each end, inside the shell's 0.08
                    // end bands.
                    m.Col(Tone.Fuel).Prism(Dedupe(fuel), null, V(0, 0, z1 + 0.12f), Vector3.right, Vector3.up, Vector3.forward, len - 0.24f);
                }).stands = 2;
            // filler neck from the cap up into the cabin
            var neck = c.mid ? new List<Vector3> { V(SeatDX, 0.5f, 9.4f), V(-3.6f, 1.4f, 9.2f), V(-4.6f, 2.2f, 8.95f) }
                             : new List<Vector3> { V(-3.4f, -1.5f, -8.9f), V(-4.9f, -0.7f, -9.6f), V(-5.75f, 0.5f, -10.9f), V(-6.55f, 1.1f, -12.3f), V(-7f, 1.25f, -12.75f) };
            // The part is centred halfway between the neck's first and last points.
            Part("fillerNeck", SwingAnatomy.Kind.FillerNeck, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 2, (neck[0] + neck[neck.Count - 1]) * 0.5f, V(4.2f, 3.2f, 4.4f), false, m =>
                {
                    var ds = m.Col(Tone.DarkSteel);
                    ds.SweepTube(neck, 0.24f, 0.18f, 10);
                    // The cap is aimed along the path's last segment, so the path needs at least
                    // two points and the cap follows any change to the final bend.
                    Vector3 e = neck[neck.Count - 1];
                    var dir = (e - neck[neck.Count - 2]).normalized;
                    m.Col(Tone.Black).Cyl(e, e + dir * 0.18f, 0.36f, 12, true); // screw cap
                    // splash baffle inside the neck, low
                    var bd = m.Col(Tone.DarkSteel);
                    // The baffle rod runs through three points: just off the neck's start, the
                    // straight-line midpoint of start and end, and 0.6 short of the cap along the
                    // final direction. Each point is nudged about 0.25 to 0.3 in x.
                    bd.Sweep(new[] { neck[0] + V(0.3f, 0.1f, 0.3f), Vector3.Lerp(neck[0], neck[neck.Count - 1], 0.5f) + V(0.3f, 0.2f, 0.2f), e - dir * 0.6f + V(0.25f, 0, 0) }, 0.06f, 5, true);
                }).stands = 15;
            // both fuel lines: engine side feeds into the block, plant side out to the chassis hose
            var thrLines = _throttle;
            // Both engine-side routes end at _throttle, which was read into thrLines before the
            // part is registered; the non-mid route ends 0.3 above it.
            Part("lines", SwingAnatomy.Kind.FuelLine, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Copper, 2, V(0, SubBodyAft, 2), V(9, 3, 24), false, m =>
                {
                    // braided line fixed to the chassis rail's LEFT flank (no body part — clean of any door); the engine end stubs straight into the block
                    var eng = c.mid
                        ? new[] { V(-1.5f, 0.3f, 8.55f), V(-3.6f, -1.45f, 7.5f), V(-3.6f, -1.45f, -2.6f), V(-2.4f, 0.4f, -3.6f), thrLines }
                        : new[] { V(SubBodyAft, -1.55f, -3.9f), V(-3.55f, -1.42f, -2), V(-3.55f, -1.42f, 7.6f), V(-3f, 0.2f, 9.6f), thrLines + V(0, 0.3f, 0) };
                    m.Col(Tone.Steel).Sweep(eng, 0.05f, 5, true, null);
                    // braid: a second strand laid alongside it
                    var weave = new List<Vector3>();
                    // The second strand copies every point of the first, shifted 0.14 in x, and is
                    // slightly thinner: 0.04 against 0.05.
                    foreach (var w in eng) weave.Add(w + V(0.14f, 0, 0));
                    m.Sweep(weave, 0.04f, 5, true, null);
                    // plant side: from the rail-seam coupling forward to the check valve / feed hose
                    var p = new[] { V(3.55f, -1.42f, 8f), V(3.55f, -1.42f, -8), V(2f, -1.7f, -10.65f), V(4.8f, -1.92f, AxleR) }; // rear lashed to the axle housing
                    // The copper plant-side line runs along x 3.55, mirroring the -3.55 of the
                    // non-mid engine line, and ends at the rear axle's z, AxleR.
                    m.Col(Tone.Copper).Sweep(p, 0.035f, 5, true, null);
                }).stands = 4;
            // With no collector points no exhaust parts are made. The list is already empty, so
            // skipping the Clear at the end leaves nothing behind.
            if (_collectors.Count == 0) return;
            // twin is true for two or more collectors; together with c.mid it decides whether one
            // or two tailpipes are drawn.
            bool twin = _collectors.Count > 1;
            // The builder lambdas below read this array copy rather than _collectors, which this
            // method clears once all parts are registered. The downpipe's centre still reads
            // _collectors[0] directly, at registration.
            var cols = _collectors.ToArray();
            // solid metal exhaust: downpipe (collectors → catalyst) → cat can out back → the muffler box, then the tailpipes out the skirt
            var catIn = c.mid ? V(0, -1.5f, -12.6f) : V(1.6f, -2.05f, 5.2f);
            // catIn and catOut are the catalyst's front and rear ends. In both layouts catOut lies
            // further back in z, and the gap between them, 1.2 with mid set and 2.8 without, is
            // the catalyst's length.
            var catOut = c.mid ? V(0, -1.5f, -13.8f) : V(1.6f, -2.05f, 2.4f);
            Part("downpipe", SwingAnatomy.Kind.Exhaust, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 5, (_collectors[0] + catIn) * 0.5f, V(5, 3, 8), false, m =>
                {
                    m.Col(Tone.Heat);
                    foreach (var r in cols)
                    {
                        // Each collector gets its own run ending at the catalyst inlet, shifted by
                        // a fraction of the collector's x so twin runs arrive side by side.
                        // Without mid, the third point's z is capped at 7.4: a collector at z 9
                        // bends at 7.4, and one at z 8 bends at 7.
                        var run = c.mid
                            ? new[] { r, r + V(0, -0.4f, -0.8f), V(r.x * 0.6f, -1.8f, -11.6f), catIn + V(r.x * 0.2f, 0, 0.3f) }
                            : new[] { r, r + V(0, -0.7f, -0.3f), V(r.x * 0.5f + 0.8f, -2.05f, Mathf.Min(r.z - 1f, 7.4f)), catIn + V(r.x * 0.12f, 0, 0.4f) };
                        m.SweepTube(run, 0.24f, 0.18f, 10);
                    }
                    // inlet cone onto the catalyst
                    m.Lathe(catIn + V(0, 0, c.mid ? 0 : 0.4f), Vector3.back,
                        new[] { new Vector2(0.4f, 0), new Vector2(0.55f, 0.4f), new Vector2(0.48f, 0.42f), new Vector2(0.33f, 0.02f) }, 12);
                }).stands = 30;
            Part("catalyst", SwingAnatomy.Kind.Catalyst, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Exhaust, 6, (catIn + catOut) * 0.5f, V(1.6f, 1.0f, Mathf.Abs(catIn.z - catOut.z)), false, m =>
                {
                    var cat = m.Col(Tone.Heat);
                    var sq = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(1.45f, 0.85f), 0.38f, 3);
                    // The body starts 0.05 in front of catOut and is 0.1 shorter than the gap, so
                    // it stops 0.05 short of catIn. Without mid it spans z 2.45 to 5.15.
                    cat.Prism(sq, null, catOut + V(0, 0, 0.05f), Vector3.right, Vector3.up, Vector3.forward, Mathf.Abs(catIn.z - catOut.z) - 0.1f);
                    var cs = m.Col(Tone.Steel);
                    // Two straps sit 0.3 inside each end, 0.45 above the catalyst's centre line.
                    foreach (float cz in new[] { catIn.z - 0.3f, catOut.z + 0.3f }) m.Box(V(catIn.x, catIn.y + 0.45f, cz), V(1.2f, 0.04f, 0.12f));
                }).stands = 25;
            // mufC is the silencer's centre. The silencer lies across the car along x, spanning
            // 3.9 to either side of this point.
            var mufC = c.mid ? V(0, -1.25f, -15.7f) : V(0, -1.55f, -14.6f);
            Part("exhaustPipe", SwingAnatomy.Kind.Exhaust, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 7, (catOut + mufC) * 0.5f, V(4f, 2.5f, Mathf.Abs(catOut.z - mufC.z) + 1f), false, m =>
                {
                    m.Col(Tone.Heat);
                    // The pipe reaches the silencer from its left, ending 1.6 left of centre with
                    // mid set or 1.9 without, inside the shell's 3.9 half-length.
                    var run = c.mid
                        ? new[] { catOut, catOut + V(0, 0, -0.8f), mufC + V(-0.6f, 0, 0.8f), mufC + V(-1.6f, 0, 0) }
                        : new[] { catOut, V(1.5f, -2.1f, -2), V(1.4f, -2.1f, -8.3f), V(1.6f, -1f, -10.35f), V(1.8f, -0.95f, -12.15f), V(1f, -1.5f, -13.3f), mufC + V(-1.2f, 0, 0.5f), mufC + V(-1.9f, 0, 0) };
                    m.SweepTube(run, 0.21f, 0.16f, 10);
                    // rubber hangers
                    m.Col(Tone.Rubber);
                    // There is one hanger with mid set and two otherwise. Col switches the colour
                    // used by later calls, so each pass changes to steel for the rod and back to
                    // rubber for the next block.
                    foreach (var hp in c.mid ? new[] { mufC + V(-3f, 0.5f, 0) } : new[] { V(1.45f, -1.7f, -5), V(1f, -1.15f, -13.3f) })
                    { m.RBox(hp, V(0.18f, 0.4f, 0.3f), 0.06f); m.Col(Tone.Steel).Cyl(hp + V(0, -0.2f, 0), hp + V(0, -0.45f, 0), 0.04f, 5); m.Col(Tone.Rubber); }
                }).stands = 30;
            Part("silencer", SwingAnatomy.Kind.Silencer, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Exhaust, 9, mufC, V(8.4f, 1.2f, 1.9f), false, m =>
                {
                    var sq = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(1.75f, 1.05f), 0.45f, 3);
                    // The shell is extruded along x for 7.8, starting 3.9 left of mufC, with a
                    // round 0.2-radius hole through it. The 0.1-thick steel end plates at -3.95
                    // and 3.85 cover x -3.95 to -3.85 and 3.85 to 3.95.
                    m.Col(Tone.Heat).Prism(sq, new[] { AnatomyMesh.Circle(Vector2.zero, 0.2f, 10, true) }, mufC + V(-3.9f, 0, 0), Vector3.forward, Vector3.up, Vector3.right, 7.8f);
                    var cs = m.Col(Tone.Steel);
                    foreach (float bk in new[] { -3.95f, 3.85f }) m.Prism(sq, new[] { AnatomyMesh.Circle(Vector2.zero, 0.2f, 10, true) }, mufC + V(bk, 0, 0), Vector3.forward, Vector3.up, Vector3.right, 0.1f);
                    var ds = m.Col(Tone.DarkSteel);
                    // The through tube reaches 4 to each side, 0.05 past the end plates, and its
                    // 0.19 outer radius fits inside the 0.2 hole.
                    ds.SweepTube(new[] { mufC + V(-4f, 0, 0), mufC + V(4f, 0, 0) }, 0.19f, 0.15f, 10);
                }).stands = 30;
            // ---- tailpipes: from the silencer ends out past the rear skirt ----
            Part("tailpipes", SwingAnatomy.Kind.Exhaust, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Steel,
                SwingAnatomy.Section.Metal, 3, mufC + V(0, -0.3f, SubBodyAft), V(10, 1.2f, 3.6f), false, m =>
                {
                    m.Col(Tone.Heat);
                    // Two mirrored tailpipes are drawn when there are two or more collectors or
                    // mid is set; otherwise only the right one. Each starts at a silencer end, x
                    // ±3.9, and finishes at x ±4.55, z -17.85.
                    foreach (float xs in twin || c.mid ? new[] { -1f, 1f } : new[] { 1f })
                        m.SweepTube(new[] { mufC + V(xs * 3.9f, 0, 0), mufC + V(xs * 4.3f, -0.15f, -0.5f), V(xs * 4.55f, -2.05f, -17.5f) + V(0, 0.25f, 0.6f), V(xs * 4.55f, -2.05f, -17.85f) }, 0.19f, 0.15f, 10);
                }).stands = 20;
            // Clearing here leaves the shared collector list empty for whichever build runs next.
            _collectors.Clear();
        }

        /// <summary>
        /// Returns a new array with each point's x and y swapped; the input array is left
        /// unchanged.
        /// </summary>
        static Vector2[] SwapXY(Vector2[] p) { var o = new Vector2[p.Length]; for (int i = 0; i < p.Length; i++) o[i] = new Vector2(p[i].y, p[i].x); return o; }
        /// <summary>
        /// Copies the points, skipping any whose squared distance to the last kept point is not
        /// above 1e-6, that is within about 0.001. It then drops the final point if it sits on the
        /// first, so a closed outline does not repeat its start. For example,
        /// (0,0),(1,0),(1,0),(0,0) gives (0,0),(1,0), and empty input gives an empty list.
        /// </summary>
        static List<Vector2> Dedupe(Vector2[] p)
        {
            var o = new List<Vector2>(p.Length);
            foreach (var v in p) if (o.Count == 0 || (o[o.Count - 1] - v).sqrMagnitude > 1e-6f) o.Add(v);
            if (o.Count > 1 && (o[0] - o[o.Count - 1]).sqrMagnitude < 1e-6f) o.RemoveAt(o.Count - 1);
            return o;
        }

        // ====================== heavy vehicles ======================

        /// Heavy vehicles: builds the anatomy plan for the given kind, or null for an unknown kind.
        public static SwingAnatomy.Plan MakeHeavy(string kind)
        {
            Heavy w;
            // Matching is on the exact, case-sensitive string. Any other kind returns null before
            // any shared state is touched.
            switch (kind)
            {
                case "fire engine":
                    w = new Heavy
                    {
                        key = kind, nose = 35.8f, tail = -35.9f, halfW = 8.6f,
                        railX = 3, railLo = 3.4f, railHi = 5.4f, axF = 22.5f, axR = -11.5f, wheelR = 3.55f, hubF = 7.25f, hubR = 6.35f,
                        cabZ0 = 9, cabZ1 = 34.5f, cabFloor = 8.6f, cabRoof = 20.2f,
                        bodyZ0 = -35.4f, bodyZ1 = 8.6f, bodyFloor = 6f, bodyRoof = 19f, bodyHalfW = 8.4f,
                        engine = new Eng { front = V(0, 6.6f, 31.5f), along = Vector3.back, n = 6, tilt = 0, bore = 0.55f, pitch = 1.3f, deckH = RailX, depth = 2, width = 1.7f, headH = 0.8f, coverH = 0.55f, sumpBot = 4.2f },
                        tank = V(-5.6f, 3, 14.5f), tankR = 1.3f, tankLen = 5.2f, battery = V(5.6f, 3, 14.5f), exhaustOut = V(7, 3.2f, 6),
                        hides = new[] { "Rail", "Fuel tank", "Battery box" },
                    };
                    break;
                case "ambulance":
                    // The ambulance takes railX and tankR from the shared RailX and SubR constants
                    // and has an eight-cylinder vee engine.
                    w = new Heavy
                    {
                        key = kind, nose = 24.4f, tail = -24.4f, halfW = 8f,
                        railX = RailX, railLo = 2.9f, railHi = 4.3f, axF = 15, axR = -12.5f, wheelR = 2.75f, hubF = 6.1f, hubR = 5.8f,
                        cabZ0 = 7.5f, cabZ1 = 16, cabFloor = 5f, cabRoof = 15.3f,
                        bodyZ0 = -23.8f, bodyZ1 = 7.5f, bodyFloor = 4.6f, bodyRoof = 19.6f, bodyHalfW = 7.9f,
                        engine = new Eng { front = V(0, 4.4f, 22.6f), along = Vector3.back, n = 8, vee = true, bore = 0.42f, pitch = 1.05f, deckH = 2.0f, depth = 1.45f, width = 1.3f, headH = 0.6f, coverH = 0.42f, sumpBot = 2.4f },
                        tank = V(-5, 3.4f, 1.5f), tankR = SubR, tankLen = 4.6f, battery = V(5, 3.2f, 3f), exhaustOut = V(4.6f, 2, -24.2f),
                        hides = new[] { "Rail", "Fuel tank" },
                    };
                    break;
                case "prison bus":
                    // Unlike the other two kinds, the prison bus sets rear and mounts its engine
                    // at about z -30, laid along Vector3.left with a -15 tilt. Its body spans the
                    // full length, -38.87 to 38.87, overlapping the cab range, and its hides list
                    // is empty.
                    w = new Heavy
                    {
                        key = kind, rear = true, nose = 39.208004f, tail = -39.208004f, halfW = 8.619f,
                        railX = 3.7180002f, railLo = 2.8392f, railHi = 4.1912003f,
                        axF = 25.012001f, axR = -19.604002f, wheelR = 3.38f, hubF = 7.098f, hubR = 6.76f,
                        cabZ0 = 29.744001f, cabZ1 = 38.870003f, cabFloor = 6.422f, cabRoof = 22.984001f,
                        bodyZ0 = -38.870003f, bodyZ1 = 38.870003f, bodyFloor = 6.422f, bodyRoof = 23.119202f, bodyHalfW = 8.450001f,
                        engine = new Eng { front = V(1.8f, 6.2192f, -30.081999f), along = Vector3.left, n = 6, tilt = -15, bore = 0.5f, pitch = 1.15f, deckH = 2.3f, depth = 1.8f, width = 1.5f, headH = 0.7f, coverH = 0.5f, sumpBot = 3.2448f },
                        tank = V(-6.422f, 4.1912003f, -6.76f), tankR = 1.8252001f, tankLen = 8.112f, battery = V(6.084f, 4.1912003f, 16.224f), exhaustOut = V(4.732f, 2.366f, -39.546f),
                        hides = new string[0],
                    };
                    break;
                default: return null;
            }
            // bs is set to one, and the plan's lift is zeroed and its three path strings are
            // emptied.
            var c = new Ctx { plan = new SwingAnatomy.Plan(), k = w.key, bs = Vector3.one };
            c.plan.rootLift = Vector3.zero; c.plan.visualPath = ""; c.plan.cockpitPath = ""; c.plan.hideUnder = "";
            // _c holds this context only while HeavyBuild and then HeavyInside run. The finally
            // clears it and _collectors even if either call throws, so a failed build leaves no
            // state for the next call.
            _c = c; try { HeavyBuild(c, w); HeavyInside(c, w.key); } finally { _c = null; _collectors.Clear(); }
            return c.plan;
        }
    }
}
