using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The chassis, engine bay, drivetrain and boot: rails and crumple zones, sills,
    // aprons, crossmembers, radiator support, bumper beams, floor pan, firewall,
    // bulkhead, roof frame and pillars, the boot or front boot, and the three
    // engine layouts.
    public static partial class SwingAnatomyCar
    {
    // ---- chassis --------------------------------------------------------------------------
    static void Structure(Ctx c)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            // side takes only -1 and +1, so every rail, sill and apron below is mirrored about x =
            // 0.
            float x = side * 4.25f;
            float sx = (float)side;
            string tag = side < 0 ? "L" : "R";
            // The rail rises at both ends and dips to -1.8 under the cabin. Its end points at
            // ±15.3 are where the crumple zones attach.
            var path = new List<Vector3> { V(x, -0.95f, 15.3f), V(x, -0.95f, 13f), V(x, -1.1f, 10.4f),
                V(x, -1.65f, 8.6f), V(x, -1.78f, 6.8f), V(x, -1.8f, 0f), V(x, -1.8f, -6.8f),
                V(x, SubBodyAft, -8.4f), V(x, -1f, -10.2f), V(x, -0.85f, -12.6f), V(x, -0.85f, -15.3f) };
            // Mid: the rail runs lower at the front.
            if (c.mid) { path[0] = V(x, -1.25f, 15.3f); path[1] = V(x, -1.25f, 13f); }
            // The part's z size of 30.8 spans the rail path from -15.3 to 15.3.
            Part("rail" + tag, SwingAnatomy.Kind.Rail, SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 28f, V(x, PanY, 0f), V(0.95f, 1.6f, 30.8f),
                build: m => m.Col(Tone.Ecoat).SweepHollow(path, RailOut, RailIn, null, false, Vector3.up)).stands = 220f;

            // The crumple zone: an accordion, every other ring of the sweep drawn
            // in to 0.84 of the rail section.
            foreach (bool front in new[] { true, false })
            {
                // Each zone starts at ±15.3, where the rail path ends, and runs 2.25 outward. That
                // matches the 2.3 depth given to the part.
                float z1 = front ? 15.3f : -15.3f, z2 = front ? 17.55f : -17.55f;
                // These heights must match the rail's end points: -0.95 front, -1.25 front on the
                // mid car, -0.85 rear. Otherwise the crumple zone steps off the rail. Change both
                // together.
                float csy = front ? (c.mid ? -1.25f : -0.95f) : -0.85f;
                var cp = new List<Vector3>(); var radii = new List<float>();
                const int segs = 12;
                for (int s = 0; s <= segs; s++)
                {
                    float f = s / (float)segs;
                    cp.Add(V(x, csy, Mathf.Lerp(z1, z2, f)));
                    // Rings 0 and 12 and every even ring keep the full rail section, and each odd
                    // ring is drawn in to 0.84. With 12 segments that gives six pinched rings
                    // between seven full ones. An odd segs would still leave both end rings full,
                    // because the first two tests pin them.
                    radii.Add(s == 0 || s == segs || (s & 1) == 0 ? 1f : 0.84f);
                }
                Part("crumple" + (front ? "F" : "R") + tag, SwingAnatomy.Kind.Crumple, SwingAnatomy.Sys.Structure,
                    SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 4f, V(x, csy, (z1 + z2) * 0.5f),
                    V(0.95f, 0.8f, 2.3f), build: m => m.Col(Tone.Ecoat).SweepHollow(cp, RailOut, RailIn, radii, false, Vector3.up)).stands = 40f;
            }

            // The sill: a hollow box from the firewall back to the rear seat line.
            Part("sill" + tag, SwingAnatomy.Kind.Sill, SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 16f, V(sx * 6.75f, -1.75f, 0f),
                V(1.1f, 1.1f, 16.6f), build: m =>
                {
                    var b = m.Col(Tone.Ecoat);
                    // The sill runs from FirewallZ back to -8.3, just ahead of the rear axle
                    // crossmember at -9.6.
                    var sillPath = new List<Vector3> { V(sx * 6.75f, -1.75f, FirewallZ), V(sx * 6.75f, -1.75f, -8.3f) };
                    b.SweepHollow(sillPath, AnatomyMesh.RoundRect(Vector2.zero, new Vector2(1f, 1.05f), 0.1f, 1),
                        AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.84f, 0.89f), 0.06f, 1),
                        null, false, Vector3.up);
                }).stands = 180f;

            // The apron beside the engine bay, arched over the front wheel, or over the
            // rear wheel on the mid car.
            float tz = c.mid ? AxleR : AxleF;
            // On the mid car the apron runs backward from SeatDX to -15.6 over the rear axle. The
            // order is reversed, but Apron sorts it.
            float za = c.mid ? SeatDX : 8.5f, zb = c.mid ? -15.6f : 16.6f;
            Part("apron" + tag, SwingAnatomy.Kind.Apron, SwingAnatomy.Sys.Structure,
                SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 9f, V(sx * 5.75f, 0.6f, (za + zb) * 0.5f),
                V(1.6f, 3.4f, Mathf.Abs(zb - za)),
                build: m => Apron(m, sx, za, zb, tz)).stands = 70f;
        }

        // ---- crossmembers ---------------------------------------------------------------------
        // Five boxed members across the chassis: under the engine, under the seats,
        // at the rear axle and at the tail.
        XMember("xmEngine", c.mid ? -6.5f : 11f, -2.2f, -1.65f, 4.25f, 14f);
        // Both seat members share one height and width so they line up with the sills at ±6.3.
        XMember("xmSeatFront", 3.4f, -1.72f, -1.36f, 6.3f, 6f);
        XMember("xmSeatRear", -4.2f, -1.72f, -1.36f, 6.3f, 6f);
        XMember("xmAxle", -9.6f, -1.45f, -0.95f, 6f, 7f);
        XMember("xmTail", -16.5f, -1.05f, -0.4f, 6f, 5f);

        // ---- radiator support -----------------------------------------------------------------
        // A boxed section top and bottom joined by two side pillars.
        Part("radSupport", SwingAnatomy.Kind.RadSupport, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 6f, V(0f, 0.3f, 17.05f), V(11.6f, 3.6f, 0.4f),
            build: m =>
            {
                m.Col(Tone.Ecoat);
                m.Box(V(0f, 1.95f, 17.05f), V(11f, 0.35f, 0.3f));
                m.Box(V(0f, -1.35f, 17.05f), V(11f, 0.35f, 0.3f));
                // The side pillars at ±5.4 sit inside the 11-wide top and bottom boxes, whose ends
                // are at ±5.5.
                foreach (float s in new[] { -1f, 1f }) m.Box(V(s * 5.4f, 0.3f, 17.05f), V(0.35f, 3.6f, 0.3f));
                m.Col(Tone.Black).RBox(V(0f, 2.15f, 16.95f), V(0.9f, 0.3f, 0.4f), 0.06f, 1);
            }).stands = 60f;

        // ---- bumper beam ----------------------------------------------------------------------
        // A hollow steel beam across each end, bowed back toward the car at its ends.
        foreach (bool front in new[] { true, false })
        {
            float za = front ? 17.85f : -17.85f;
            float sgn = front ? 1f : -1f;
            // The beam sits at the crumple-zone height, and 17.85 is just past the zone's end at
            // 17.55. Keep the three tables in step.
            float zin = front ? (c.mid ? -1.25f : -0.95f) : -0.85f;
            var bp = new List<Vector3>();
            const int segs = 8;
            for (int s = 0; s <= segs; s++)
            {
                float f = s / (float)segs, sx = Mathf.Lerp(-5.9f, 5.9f, f);
                // The beam bows back by 0.55 * x² / 35. At the tips, x = ±5.9 gives 34.81 / 35 *
                // 0.55 ≈ 0.55, so the ends sit about 0.55 behind za and the middle sits on it. sgn
                // points the bow toward the car at both the front and the rear.
                bp.Add(V(sx, zin, za - sgn * 0.55f * (sx * sx) / 35f));
            }
            Part(front ? "bumperBeamF" : "bumperBeamR", SwingAnatomy.Kind.BumperBeam,
                SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel,
                7f, V(0f, zin, za - sgn * 0.3f), V(12f, 0.9f, SubR), build: m => m.Col(Tone.Steel).SweepHollow(bp,
                    AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.55f, 0.85f), 0.08f, 1),
                    AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.43f, 0.71f), 0.04f, 1),
                    null, false, Vector3.up)).stands = 80f;
        }

        // ---- floor pan ------------------------------------------------------------------------
        Part("floorPan", SwingAnatomy.Kind.Floor, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 22f, V(0f, -1.15f, 0f), V(12.8f, SubR, 16.8f),
            build: m => FloorPan(m, c)).stands = 150f;

        // ---- firewall -------------------------------------------------------------------------
        Part("firewall", SwingAnatomy.Kind.Firewall, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 9f, V(0f, 0.7f, 8.5f), V(12.8f, 4.2f, 1.6f),
            build: m => Firewall(m, c)).stands = 120f;

        // ---- bulkhead / behind the seats -----------------------------------------------------
        // Further forward on the mid car, with a felt lining.
        float bz = c.mid ? -2.75f : BulkheadZ;
        Part("bulkhead", SwingAnatomy.Kind.Bulkhead, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 7f, V(0f, 0.6f, bz), V(12.6f, 3.8f, 0.4f),
            build: m =>
            {
                m.Col(Tone.Ecoat).Box(V(0f, 0.6f, bz), V(12.4f, 3.7f, 0.07f));
                // Five vertical stiffeners at 2.4 spacing, from -4.8 to 4.8, sit 0.08 behind the
                // panel.
                for (int vs = -2; vs <= 2; vs++) m.Box(V(vs * 2.4f, 0.6f, bz - 0.08f), V(0.25f, 3.5f, 0.1f));
                // The felt sits on the opposite face from the stiffeners, 0.1 forward of the
                // panel.
                if (c.mid) m.Col(Tone.Felt).Box(V(0f, 0.8f, bz + 0.1f), V(12f, 3.2f, 0.12f));
            }).stands = 90f;

        // ---- roof structure ------------------------------------------------------------------
        Part("roofFrame", SwingAnatomy.Kind.Roof, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 10f, V(0f, 6.12f, -0.2f), V(11f, 0.4f, 10.6f),
            build: m =>
            {
                m.Col(Tone.Ecoat);
                // Three bows across the roof.
                foreach (float s in new[] { RailLo, 0f, -5.25f }) m.Box(V(0f, 6.15f, s), V(10.6f, 0.12f, 0.42f));
                // Side rails along each roof edge, from the header to the rear corner.
                foreach (float vx in new[] { -1f, 1f })
                    m.SweepHollow(new List<Vector3> { V(vx * 5.3f, 6.06f, 4.9f), V(vx * 5.5f, RoofIn, 0f), V(vx * 5.15f, 5.95f, -5.35f) },
                        AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.34f, 0.26f), 0.05f, 1),
                        AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.26f, 0.18f), 0.03f, 1),
                        null, false, Vector3.up);
            }).stands = 100f;
        // The roof frame stands in for the sealed headers.
        _c.plan.parts[_c.plan.parts.Count - 1].hides = new[] { "sealedWindshieldHeader", "sealedRearWindowHeader", "sealedFrontHeaderCorner", "sealedRearHeaderCorner" };

        // ---- roof pillars ---------------------------------------------------------------------
        Part("pillars", SwingAnatomy.Kind.Pillar, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 12f, V(0f, 4.2f, 0f), V(13f, 4f, 15.4f),
            build: m =>
            {
                m.Col(Tone.Ecoat);
                var shape = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.34f, 0.46f), 0.06f, 1);
                var ins = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.24f, 0.36f), 0.03f, 1);
                foreach (float s in new[] { -1f, 1f })
                {
                    // Front pillar: one member from the cowl up to the roof rail.
                    m.SweepHollow(new List<Vector3> { V(s * 6.35f, 2.85f, 7.36f), V(s * 5.3f, RailHi, 4.82f) }, shape, ins, null, true);
                    // Door post: up from the sill past the belt line to the roof rail.
                    m.SweepHollow(new List<Vector3>
                    {
                        V(s * 6.95f, -0.9f, 0f), V(s * 6.95f, 2.9f, 0f), V(s * 5.62f, RailHi, 0f),
                    }, shape, ins, null, true);
                    // Rear pillar, except on the mid car.
                    if (!c.mid)
                        m.SweepHollow(new List<Vector3> { V(s * 6.45f, 2.85f, -7.38f), V(s * 5.12f, 5.92f, -5.32f) }, shape, ins, null, true);
                }
            }).stands = 110f;
        // The pillars stand in for the sealed window frames and their joints.
        _c.plan.parts[_c.plan.parts.Count - 1].hides = new[] { "sealedWindowLowerRail", "sealedWindowA", "sealedWindowB", "sealedWindowC", "sealedWindowRoofFront", "sealedWindowRoofRear", "sealedWindowALowerJoint", "sealedWindowBLowerJoint", "sealedWindowCLowerJoint", "sealedWindowAUpperJoint", "sealedWindowBUpperJoint", "sealedWindowCUpperJoint" };
    }

    // A crossmember: a hollow box swept straight across between the rails.
    static void XMember(string name, float z, float y0, float y1, float hw, float kg)
    {
        // This expects y1 > y0. Otherwise h is zero or negative and the box collapses.
        float yc = (y0 + y1) * 0.5f, h = y1 - y0;
        Part(name, SwingAnatomy.Kind.Crossmember, SwingAnatomy.Sys.Structure,
            SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, kg, V(0f, yc, z), V(hw * 2f, h, 0.8f),
            build: m =>
            {
                var b = m.Col(Tone.Ecoat);
                // The inner height is held at 0.1 or more, so a shallow member still gets a valid
                // hollow. For example, xmTail has h = 0.65, giving an inner height of 0.51.
                b.SweepHollow(new List<Vector3> { V(-hw, yc, z), V(hw, yc, z) },
                    AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.7f, h), 0.06f, 1),
                    AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.56f, Mathf.Max(0.1f, h - 0.14f)), 0.03f, 1),
                    null, false, Vector3.forward);
            }).stands = 90f;
    }

    // The apron: a plate with the wheel arch cut out of its lower edge, a strut
    // tower over the wheel and three studs on its top.
        static void Apron(AnatomyMesh m, float s, float za, float zb, float tz)
    {
        m.Col(Tone.Ecoat);
        float xo = s * 5.75f;
        var outline = new List<Vector2>();
        // The mid car passes za > zb, so the ends are sorted here. The caller also takes Abs of
        // the length, so either order is accepted.
        float z1 = Mathf.Min(za, zb), z2 = Mathf.Max(za, zb);
        outline.Add(new Vector2(z1, -0.9f));
        // Eleven arch points run from angle π down to 0, so z rises from tz - SeatPX to tz +
        // SeatPX. This keeps the outline in order from z1 to z2. Points that would drop below -0.9
        // are clamped onto the bottom edge, so the cut never leaves the plate.
        for (int s2 = 0; s2 <= 10; s2++) { float a = Mathf.PI * (1f - s2 / 10f); outline.Add(new Vector2(tz + Mathf.Cos(a) * SeatPX, Mathf.Max(-0.9f, WheelY + Mathf.Sin(a) * SeatPX))); }
        outline.Add(new Vector2(z2, -0.9f)); outline.Add(new Vector2(z2, 2.1f)); outline.Add(new Vector2(z1, 2.1f));
        m.Prism(outline, null, V(xo, 0f, 0f), Vector3.forward, Vector3.up, Vector3.right * s, 0.08f);
        // The strut tower over the wheel.
        m.Lathe(V(s * 5.2f, 0.6f, tz), Vector3.up, new[] { new Vector2(1.25f, 0f), new Vector2(SubR, .9f), new Vector2(.95f, 1.25f), new Vector2(.5f, 1.32f), new Vector2(0f, 1.32f) }, 20);
        m.Col(Tone.DarkSteel);
        // 2.094 is about 2π/3, which places three studs 120° apart on a 0.55 circle around the
        // tower centre.
        for (int k2 = 0; k2 < 3; k2++) { float a = k2 * 2.094f; m.Cyl(V(s * 5.2f + Mathf.Cos(a) * 0.55f, 1.9f, tz + Mathf.Sin(a) * 0.55f), V(s * 5.2f + Mathf.Cos(a) * 0.55f, 2.05f, tz + Mathf.Sin(a) * 0.55f), 0.09f, 6, true); }
    }

    // ---- floor pan ------------------------------------------------------------------------
    static void FloorPan(AnatomyMesh m, Ctx c)
    {
        m.Col(Tone.Ecoat);
        // bk is the rear edge of the pan: -8.1, or -2.8 on the mid car, where the engine sits
        // behind the seats. The plate depth is fz - bk, which assumes fz lies forward of bk.
        float fz = FirewallZ, bk = c.mid ? -2.8f : -8.1f;
        // A plate each side of the tunnel, out to the sills.
        foreach (float side in new[] { -1f, 1f })
        {
            // Each plate runs from SubR out to 6.3, so the two plates leave a gap across the
            // centre for the tunnel.
            float ix = side * SubR, ox = side * 6.3f;
            m.Box(V((ix + ox) * 0.5f, PanY - 0.03f, (fz + bk) * 0.5f), V(Mathf.Abs(ox - ix), 0.06f, fz - bk));
            // A little relief stamping across each plate -- no plate is dead flat.
            for (int k = 0; k < 4; k++) m.Box(V((ix + ox) * 0.5f, -1.28f, 6f - k * 3.6f),
                V(Mathf.Abs(ox - ix) * 0.8f, 0.05f, 0.25f));
        }
        // The centre tunnel, lofted from the firewall back.
        var cu = new List<Vector3[]>();
        // Only two profiles are used, so the tunnel is straight and uniform between the firewall
        // and bk. The six points form a closed section with a narrower top.
        foreach (float z in new[] { fz, bk })
            cu.Add(new[] { V(-1.25f, -1f - .36f, z), V(1.25f, -1f - .36f, z), V(1.25f, -1f - .2f, z),
                V(1.1f, -0.58f, z), V(-1.1f, -0.58f, z), V(-1.25f, -1f - .2f, z) });
        m.Loft(cu, true, true, false);
        if (!c.mid)
        {
            // A panel rising back from the pan under the rear seat.
            float tz = -3.4f, y0 = PanY;
            // The rear-seat riser climbs from pan height at z -3.4 to -0.65 at z -4.2. The mid car
            // skips it because its pan ends at -2.8.
            m.Plate(V(-6.3f, y0, tz), V(6.3f, y0, tz), V(6.3f, -0.65f, -4.2f), V(-6.3f, -0.65f, -4.2f), 0.06f);
        }
    }

    static void Firewall(AnatomyMesh m, Ctx c)
    {
        m.Col(Tone.Ecoat);
        // z 8.38 puts the wall just behind the firewall part's centre at 8.5. The felt at 8.28
        // lines the cabin face.
        float z = 8.38f, y0 = -1.3f;
        // The notch between -1.55 and 1.55 rises to 0.15, which clears the tunnel top at -0.58.
        var outline = new List<Vector2>
        {
            new Vector2(-6.3f, y0), new Vector2(-1.55f, y0),
            new Vector2(-1.55f, 0.15f), new Vector2(1.55f, 0.15f),
            new Vector2(1.55f, y0), new Vector2(6.3f, y0), new Vector2(6.3f, 2.5f),
            new Vector2(-6.3f, 2.5f),
        };
        var holes = new List<IList<Vector2>>
        {
            AnatomyMesh.Circle(new Vector2(SeatDX, 1.6f), 0.28f, 12, true),
            AnatomyMesh.Circle(new Vector2(-1.9f, 1.9f), .44f/2, 10, true),
        };
        // The wall, notched for the tunnel and pierced for the column and pedals.
        m.Prism(outline, holes, V(0, 0, z), Vector3.right, Vector3.up, Vector3.forward, 0.08f);
        // The cowl shell across the top.
        m.Shell(V(0f, 2.35f, 8.900001f), V(12.4f, 0.7f, 1.05f), 0.15f, 0.05f, Quaternion.identity, 2);
        m.Col(Tone.Black);
        // Slats across the cowl.
        for (int i = -9; i <= 9; i++) m.Box(V(i * .6f, TyreR, 9f), V(.08f, .02f, .6f));
        m.Col(Tone.Felt).Box(V(0f, 0.6f, 8.28f), V(12f, 3.4f, 0.1f));
    }

    // ===================================================================================
    // THE BOOT: the boot floor with its spare-wheel well, or the front boot on the mid car.
    // ===================================================================================
    static void Boot(Ctx c)
    {
        // The mid car returns early, so it gets no boot floor and no spare wheel.
        if (c.mid)
        {
            // The mid car has a front boot instead.
            Part("frunk", SwingAnatomy.Kind.Boot, SwingAnatomy.Sys.Interior, SwingAnatomy.Stuff.Frunk,
                SwingAnatomy.Section.Skin, 6f, V(0f, -.4f, 13.4f), V(10f, 2.8f, 6.4f),
                build: m => m.Col(Tone.Black).Shell(V(0f, -.4f, 13.4f), V(9.6f, RailX, 6f), .4f, .08f, Quaternion.identity, 2));
            return;
        }
        // The boot floor: full body width behind the bulkhead, with a spare-wheel well.
        Part("bootFloor", SwingAnatomy.Kind.Boot, SwingAnatomy.Sys.Interior, SwingAnatomy.Stuff.Steel,
            SwingAnatomy.Section.Panel, 12f, V(0f, -.9f, -13f), V(12f, 2f, 9.8f),
            build: m =>
            {
                m.Col(Tone.Ecoat);
                float fy = -0.72f;
                var outline = new List<Vector2> { new Vector2(-5.8f, -17.6f), new Vector2(5.8f, -17.6f), new Vector2(5.8f, -8.25f), new Vector2(-5.8f, -8.25f) };
                // The hole is centred at z -13.4, the same as the well lathe and the spare wheel.
                // Its radius of 2.75 matches the well's rim.
                var holes = new List<IList<Vector2>> { AnatomyMesh.Circle(new Vector2(0f, -13.4f), 2.75f, 24, true) };
                // The floor is extruded 0.06 downward from fy.
                m.Prism(FlipXZ(outline), FlipHoles(holes), V(0, fy, 0), Vector3.right, Vector3.forward, Vector3.down, 0.06f);
                // The well sits below the floor.
                m.Lathe(V(0, fy - 1.25f, -13.4f), Vector3.up, new[] { new Vector2(0, -0.06f), new Vector2(2.62f, -0.06f), new Vector2(2.82f, 1.25f), new Vector2(2.75f, 1.25f), new Vector2(2.55f, 0), new Vector2(0, 0) }, 24);
                // Carpeted side panels and a strip across the floor.
                m.Col(Tone.Carpet);
                // The carpet side panels at ±5.9 sit just outside the floor's ±5.8 edge.
                foreach (float side in new[] { -1f, 1f }) m.Box(V(side * 5.9f, 0.9f, -13f), V(0.1f, 3.2f, 9.2f));
                m.Box(V(0f, fy + 0.05f, -10f), V(11.4f, 0.04f, 3.4f));
            });
        // THE SPARE WHEEL, lying in its well.
        Part("spareWheel", SwingAnatomy.Kind.Wheel, SwingAnatomy.Sys.Interior, SwingAnatomy.Stuff.Rubber,
            SwingAnatomy.Section.Solid, 16f, V(0f, -1.55f, -13.4f), V(5.2f, 1.4f, 5.2f),
            rigid: true, build: m =>
            {
                // This is the same centre as the part position. The tyre's outer radius of 1.85 +
                // 0.6 = 2.45 fits inside the well floor's radius of 2.62.
                var center = V(0f, -1.55f, -13.4f);
                m.Col(Tone.Tyre).Torus(center, Vector3.up, 1.85f, 0.6f, 28, 10);
                // The steel wheel centre.
                m.Col(Tone.Steel).Lathe(center + V(0, -.4f, 0), Vector3.up, new[]
                {
                    new Vector2(0f, 0f), new Vector2(1.45f, 0f), new Vector2(1.5f, 0.75f),
                    new Vector2(1.3f, 0.8f), new Vector2(0.5f, 0.55f),
                    new Vector2(0f, 0.55f),
                }, 20);
            });
    }

    // Pass-throughs for the boot floor outline and holes.
    static List<Vector2> FlipXZ(List<Vector2> o) => o;
    /// <summary>
    /// Both helpers return the list they were given, not a copy, so a change through the result
    /// also changes the caller's list.
    /// </summary>
    static List<IList<Vector2>> FlipHoles(List<IList<Vector2>> h) => h;

    // The horizontal direction across an engine laid along the given axis.
    static Vector3 Across(Vector3 along) => Vector3.Cross(Vector3.up, along).normalized;

    // ===================================================================================
    // THE DRIVETRAIN AND ENGINE BAY: longitudinal, transverse and mid-engine layouts.
    // ===================================================================================
    static void Longitudinal(Ctx c)
    {
        // e8 holds either the V8 or the tilted inline six, chosen by c.v8. Both point rearward
        // from the front of the bay.
        var e8 = c.v8
            ? new Eng { front = V(0f, c.crankY, 14.6f), along = -Vector3.forward, n = 8, vee = true, bore = .42f, pitch = 1.05f, deckH = 2.0f, depth = 1.45f, width = 1.3f, headH = .60f, coverH = .42f }
            : new Eng { front = V(0f, c.crankY, 15f), along = -Vector3.forward, n = 6, tilt = 15f, bore = .38f, pitch = .90f, deckH = 2.05f, depth = 1.6f, width = 1.25f, headH = .58f, coverH = .4f };
        // The gearbox starts where the block ends: front + along * Len. Changing n, pitch or front
        // moves the gearbox with the engine.
        Engine(c, e8, false);
        // The gearbox behind the engine.
        Gearbox(c, e8.front + e8.along * e8.Len, e8.along, 4.6f, false);
        EngineBay(c, e8, false);
    }
    static void Transverse(Ctx c)
    {
        var e = new Eng { front = V(2.9f, c.crankY, 12.7f), along = Vector3.left, n = 4, tilt = -12f, bore = .4f, pitch = 1.0f, deckH = 2.05f, depth = 1.55f, width = 1.3f, headH = .58f, coverH = .42f };
        Engine(c, e, false);
        // With along = Vector3.left, the gearbox continues across the car rather than rearward.
        Gearbox(c, e.front + e.along * e.Len, e.along, RailX, true);
        EngineBay(c, e, false);
    }
    static void MidEngine(Ctx c)
    {
        // A V8 behind the seats, laid along the car.
        var e = new Eng { front = V(0f, PanY, -3.45f), along = Vector3.back, n = 8, vee = true, bore = .42f, pitch = 1.05f, deckH = 2f, depth = 1.45f, width = 1.3f, headH = .6f, coverH = .42f };
        // The true flag is passed for the mid-engine layout to Engine, Gearbox and EngineBay
        // alike. Keep the three calls consistent.
        Engine(c, e, true);
        // The transaxle behind the engine.
        Gearbox(c, e.front + e.along * e.Len, e.along, 5.6f, true);
        EngineBay(c, e, true);
    }
    }
}
