/*
 * Builds the fuselage structure, cockpit fittings, engines, intake ducts and wings of a jet from a
 * JetSpec. Each builder registers a named part through Part, passing its bounds and a mesh
 * callback, then sets stands on the returned object. Fuselage shapes come from the station array
 * through JAt and JPt. Wing shapes come from WingAt, which blends root and tip values, with Naca
 * thickness feeding both the spar lofts and the WingSection outlines. The intake ducts end at the
 * spec's engine mounts, so they line up with the nacelle fronts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Swing.UnityPort {

using static Swing.UnityPort.SwingAnatomyCar;
public static partial class SwingAnatomyCar
{
    // ---------- jet skeleton ----------
    static void JFrame(AnatomyMesh m, JSta[] st, float z, float th0, float th1, float in0, float in1, float depth)
    {
        // JAt samples the station array at this z, so a frame can sit between stations.
        JSta s = JAt(st, z);
        if (s.w < in1 + 0.04f || s.h < in1 + 0.04f) return; // station too small for a frame
        // The small tolerance lets a requested arc of exactly 2π count as a closed ring despite
        // float error.
        bool full = th1 - th0 >= Mathf.PI * 2f - 0.001f;
        var o0 = new List<Vector2>(30); var o1 = new List<Vector2>(30);
        // A partial arc keeps the full ring's point density, with at least 4 segments. For the
        // canopy arc of 1.12π to 1.88π, n = round(28 × 0.38) = 11, which gives 12 points per edge.
        int n = full ? 28 : Mathf.Max(4, Mathf.RoundToInt(28f * (th1 - th0) / (Mathf.PI * 2f)));
        for (int i = 0; i <= n; i++)
        {
            // A closed ring skips i == n because that angle repeats the first point.
            if (full && i == n) break;
            float th = Mathf.Lerp(th0, th1, i / (float)n);
            o0.Add(JPt(s, th, in0)); o1.Add(JPt(s, th, in1));
        }
        // Starting the extrusion half a depth back centres the frame's thickness on z.
        Vector3 org = V(0, 0, z - depth * 0.5f);
        if (full)
        {
            // The inner edge is reversed so Prism gets it wound opposite to the outer loop as a
            // hole.
            o1.Reverse();
            m.Prism(o0, new List<IList<Vector2>> { o1 }, org, Vector3.right, Vector3.up, Vector3.forward, depth);
        }
        else
        {
            // Outer edge forward plus inner edge backward forms one closed C-shaped outline with
            // no hole.
            o1.Reverse(); o0.AddRange(o1);
            m.Prism(o0, null, org, Vector3.right, Vector3.up, Vector3.forward, depth);
        }
    }
    static void JetBones(JetSpec j)
    {
        // The loops walk z downward from nose to tail, so the first station is expected to have
        // the largest z. The frames extend 1 past it and end 0.3 short of the last one.
        float nose = j.st[0].z - 1f, tail = j.st[j.st.Length - 1].z + 0.3f;
        // This is the canopy band: its centre plus or minus the half length, widened by 0.1 on
        // each side.
        float cz0 = j.canopy.z - j.canopyHalf - 0.1f, cz1 = j.canopy.z + j.canopyHalf + 0.1f;
        Part("frames", SwingAnatomy.Kind.Pillar, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Alloy, 260,
            V(0, 0.2f, (nose + tail) * 0.5f), V(3.2f, 1.8f, nose - tail), false,
            m =>
            {
                m.Col(Tone.Alloy);
                // A frame is placed every 0.85 along z. A station too small for a frame makes
                // JFrame return without adding one.
                for (float z = nose; z > tail; z -= 0.85f)
                {
                    // Inside the canopy band a frame covers only the 1.12π to 1.88π arc instead of
                    // the full circle.
                    if (z > cz0 && z < cz1) JFrame(m, j.st, z, Mathf.PI * 1.12f, Mathf.PI * 1.88f, 0.008f, 0.05f, 0.03f);
                    else JFrame(m, j.st, z, 0f, Mathf.PI * 2f, 0.008f, 0.05f, 0.03f);
                }
            }).stands = 200;
        Part("longerons", SwingAnatomy.Kind.Rail, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Alloy, 90,
            V(0, 0.2f, (nose + tail) * 0.5f), V(3.2f, 1.8f, nose - tail), false,
            m =>
            {
                m.Col(Tone.DarkSteel);
                // The angles form two mirrored pairs, θ and π − θ, so the longerons are symmetric
                // about x.
                foreach (float th in new[] { 0.42f, Mathf.PI - 0.42f, Mathf.PI + 0.5f, Mathf.PI * 2f - 0.5f })
                {
                    var pts = new List<Vector3>();
                    for (float z = nose - 0.4f; z > tail; z -= 0.6f)
                    {
                        // Stations narrower than 0.12 are skipped, so a longeron can start behind
                        // the nose taper.
                        JSta s = JAt(j.st, z); if (s.w < 0.12f) continue;
                        Vector2 p = JPt(s, th, 0.035f);
                        pts.Add(V(p.x, p.y, z));
                    }
                    // A sweep needs at least two points. A longeron with no wide enough stations
                    // is dropped.
                    if (pts.Count >= 2) m.SweepShape(pts, Rect(0.04f, 0.04f), null, 1f, true, false, Vector3.up);
                }
            }).stands = 140;
    }
    static void JetCockpit(JetSpec j)
    {
        Vector3 seat = j.seat, head = j.head;
        // The floor, seat pan and panel depth are all offsets from the spec's seat point.
        float floorY = seat.y - 0.5f, pan = seat.y - 0.08f, panelZ = seat.z + 0.88f;
        // The headbox sits 0.28 behind and 0.02 above the head point. The seat rails, back plate
        // and cushions are sized from it.
        Vector3 box = head + V(0, 0.02f, -0.28f);
        // The bounds run from the floor to 0.3 above the headbox, with the centre at the midpoint
        // of that span.
        Part("ejectionSeat", SwingAnatomy.Kind.Seat, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 70,
            V(0, (floorY + box.y + 0.3f) * 0.5f, seat.z - 0.1f), V(0.7f, box.y + 0.3f - floorY, 0.9f), false,
            m =>
            {
                m.Col(Tone.DarkSteel);
                foreach (float x in new[] { -0.2f, 0.2f }) m.Box(V(x, (floorY + box.y + 0.2f) * 0.5f, box.z - 0.1f), V(0.05f, box.y + 0.2f - floorY, 0.06f));
                m.Col(Tone.Black).RBox(box, V(0.4f, 0.54f, 0.17f), 0.03f, 2);
                m.Col(Tone.Yellow);
                foreach (float x in new[] { -0.07f, 0.07f }) m.Box(V(x, box.y + 0.12f, box.z + 0.09f), V(0.04f, 0.1f, 0.02f));
                m.Col(Tone.DarkSteel);
                // Each side plate is a four-corner plate at fixed x, running from the pan front to
                // the headbox base.
                foreach (float x in new[] { -0.23f, 0.23f }) m.Plate(V(x, pan - 0.06f, seat.z + 0.27f), V(x, pan - 0.06f, seat.z - 0.2f), V(x, box.y - 0.3f, box.z - 0.02f), V(x, pan + 0.08f, seat.z + 0.27f), 0.02f);
                m.Box(V(0, (pan + box.y - 0.25f) * 0.5f, box.z - 0.02f), V(0.46f, box.y - 0.25f - pan, 0.03f));
                m.Col(Tone.Green).RBox(V(0, pan - 0.16f, seat.z + 0.04f), V(0.42f, 0.18f, 0.44f), 0.03f, 1);
                m.Col(Tone.Yellow).Torus(V(0, pan + 0.03f, seat.z + 0.3f), Vector3.forward, 0.05f, 0.012f, 12, 4);
                m.Col(Tone.Webbing);
                foreach (float x in new[] { -0.12f, 0.12f })
                    m.Plate(V(x, box.y - 0.32f, box.z + 0.03f), V(x * 0.5f, pan + 0.15f, seat.z + 0.12f), V(x * 0.5f + 0.04f, pan + 0.15f, seat.z + 0.12f), V(x + 0.04f, box.y - 0.32f, box.z + 0.03f), 0.005f);
            }).stands = 60;
        // The second cushion fills the back plate's height, from the pan to 0.3 below the headbox,
        // less 0.06.
        Part("seatCushions", SwingAnatomy.Kind.Seat, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 6,
            V(0, pan + 0.25f, seat.z), V(0.48f, 0.7f, 0.6f), false,
            m => { m.Col(Tone.FabricDark).RBox(V(0, pan, seat.z + 0.04f), V(0.42f, 0.08f, 0.44f), 0.025f, 2); m.RBox(V(0, (pan + box.y - 0.3f) * 0.5f + 0.03f, box.z + 0.05f), V(0.4f, box.y - 0.3f - pan - 0.06f, 0.07f), 0.025f, 2); }).stands = 6;
        Part("cockpit", SwingAnatomy.Kind.Dash, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Dash, 40,
            V(0, (floorY + seat.y + 0.4f) * 0.5f, seat.z + 0.4f), V(1.1f, 1f, 1.6f), false,
            m =>
            {
                // panel face up high, tilted; dials on its face
                m.Col(Tone.DashPlastic).RBox(V(0, seat.y + 0.15f, panelZ), V(0.74f, 0.36f, 0.14f), 0.02f, Quaternion.Euler(-12, 0, 0), 1);
                foreach (var x in new[] { -0.22f, 0f, 0.22f })
                {
                    // The bezel sits 0.075 in front of the panel centre, just proud of the
                    // 0.14-deep face. The gauge sits 0.006 further out, so both show on the tilted
                    // face.
                    m.Col(Tone.Black).Box(V(x, seat.y + 0.16f, panelZ - 0.075f), V(0.19f, 0.17f, 0.01f), Quaternion.Euler(-12, 0, 0));
                    m.Col(Tone.Gauge).Box(V(x, seat.y + 0.16f, panelZ - 0.081f), V(0.15f, 0.13f, 0.004f), Quaternion.Euler(-12, 0, 0));
                }
                m.Col(Tone.DashPlastic).RBox(V(0, seat.y + 0.36f, panelZ + 0.02f), V(0.78f, 0.04f, 0.26f), 0.015f, 1);
                m.Col(Tone.Black).Box(V(0, seat.y + 0.4f, panelZ - 0.02f), V(0.16f, 0.06f, 0.1f));                 // HUD lens
                m.Col(Tone.Plexi).Box(V(0, seat.y + 0.5f, panelZ - 0.04f), V(0.15f, 0.14f, 0.008f), Quaternion.Euler(-30, 0, 0));
                foreach (var x in new[] { -0.36f, 0.36f }) // side consoles
                {
                    m.Col(Tone.DashPlastic).RBox(V(x, seat.y - 0.08f, seat.z + 0.1f), V(0.18f, 0.12f, 1.1f), 0.02f, 1);
                    m.Col(Tone.Black); for (int i = 0; i < 4; i++) m.Box(V(x, seat.y - 0.015f, seat.z - 0.3f + i * 0.22f), V(0.14f, 0.01f, 0.16f));
                }
                // left: throttle lever (x<0 seat)
                m.Col(Tone.DarkSteel).Box(V(-0.36f, seat.y + 0f, seat.z - 0.05f), V(0.03f, 0.1f, 0.2f));
                m.Col(Tone.Black).RBox(V(-0.36f, seat.y + 0.08f, seat.z - 0.02f), V(0.06f, 0.07f, 0.1f), 0.015f, 1);
                // stick: a sidestick on the right console, or a centre column standing from the floor
                Vector3 gb = j.sideStick ? V(0.36f, seat.y - 0.02f, seat.z + 0.15f) : V(0, floorY + 0.05f, seat.z + 0.45f);
                Vector3 grt = j.sideStick ? V(0.36f, seat.y + 0.1f, seat.z + 0.17f) : V(0, pan + 0.2f, seat.z + 0.42f);
                // The rubber boot covers only the first quarter of the base-to-grip length.
                m.Col(Tone.Rubber).Cone(gb, gb + (grt - gb) * 0.25f, 0.05f, 0.02f, 8, true);
                m.Col(Tone.DarkSteel).Cyl(gb, grt, 0.014f, 6, true);
                m.Col(Tone.Black).RBox(grt + V(0, 0.04f, 0), V(0.04f, 0.1f, 0.045f), 0.015f, 1);
                // floor: rudder pedals and a floor mat
                foreach (var x in new[] { -0.15f, 0.15f })
                    m.Col(Tone.Black).Box(V(x, floorY + 0.15f, panelZ + 0.15f), V(0.08f, 0.14f, 0.03f), Quaternion.Euler(-25, 0, 0));
                m.Col(Tone.Rubber).Box(V(0, floorY, seat.z + 0.35f), V(TyreHalf, 0.02f, 1.3f));
            }).stands = 25;
    }
    static void JetEngines(JetSpec j)
    {
        // Each entry in engineX gives one nacelle at that x.
        foreach (var side in j.engineX)
        {
        float x = side;                       // one nacelle per engine mount
        float y = j.engineY, f = j.engineFront, b = j.engineBack, r = j.engineR, L = f - b;
        // Names use a ±0.01 dead band, so an engine close to x = 0 is called "engine" rather than
        // port or starboard.
        Part(x < -0.01f ? "enginePort" : x > 0.01f ? "engineStarboard" : "engine", SwingAnatomy.Kind.Engine, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Block, 1000,
            V(x, y, (f + b) * 0.5f), V(r * 2.2f, r * 2.2f, L + 0.2f), true,
            m =>
            {
                Vector3 org = V(x, y, f);           // +Z is rear, so the compressor front is at larger z
                var o = new List<Vector2> {
                    new Vector2(r*0.25f,0f), new Vector2(r,0f), new Vector2(r,L*0.12f), new Vector2(r*0.82f,L*0.2f),
                    new Vector2(r*0.8f,L*0.45f), new Vector2(r*0.86f,L*0.5f), new Vector2(r*0.86f,L*0.97f), new Vector2(r*0.8f,L)
                };
                // A closed wall profile: outer points, then each point from last back to second,
                // 0.02 further in, then a lip point at (r·0.25, 0.02) and back to the start. This
                // gives the nacelle a 0.02-thick skin.
                var o1 = new List<Vector2>(o); for (int i = o.Count - 1; i >= 1; i--) o1.Add(new Vector2(o[i].x - 0.02f, o[i].y)); o1.Add(new Vector2(o[0].x, 0.02f)); o1.Add(o[0]);
                // The lathe axis points along −z from the front face, so profile y values from 0
                // to L reach back to engineBack.
                m.Col(Tone.Alloy).Lathe(org, Vector3.back, o1, 22);
                // The spinner is a solid of revolution closed on the axis at both ends.
                m.Col(Tone.DarkSteel).Lathe(org + V(0, 0, 0.02f), Vector3.back, new[] { new Vector2(0, 0), new Vector2(r * 0.22f, 0.12f), new Vector2(r * 0.26f, 0.2f), new Vector2(0, 0.2f) }, 14);
                for (int i = 0; i < 18; i++)                 // core vanes visible behind the fan
                {
                    // The 18 vanes are spaced 20° apart at 0.6r, each rolled to its angle and
                    // pitched 28°.
                    float th = i * Mathf.PI * 2f / 18f;
                    m.Col(Tone.Steel).Box(org + V(Mathf.Cos(th) * r * 0.6f, Mathf.Sin(th) * r * 0.6f, -0.12f),
                        V(r * 0.7f, 0.012f, 0.1f), Quaternion.Euler(0, 0, th * Mathf.Rad2Deg) * Quaternion.Euler(28, 0, 0));
                }
                m.Col(Tone.Steel).Cyl(org + V(0, 0, -0.1f), org + V(0, 0, -L * 0.62f), r * 0.1f, 10);
                // Six discs step back by 0.035L from 0.2L, shrinking from 0.68r to 0.53r.
                for (int i = 0; i < 6; i++) { Vector3 t = org + V(0, 0, -L * (0.2f + i * 0.035f)); m.Col(Tone.Steel).Cyl(t, t - V(0, 0, 0.03f), r * (0.68f - i * 0.03f), 16); }
                // afterburner spray bars and flame holders visible at the nozzle
                m.Col(Tone.Heat).Tube(org + V(0, 0, -L * 0.42f), org + V(0, 0, -L * 0.5f), r * TyreHalf, r * 0.55f);
                for (int i = 0; i < 2; i++) { Vector3 t = org + V(0, 0, -L * (0.52f + i * 0.04f)); m.Col(Tone.Heat).Cyl(t, t - V(0, 0, 0.035f), r * 0.7f); }
                m.Col(Tone.Heat).Tube(org + V(0, 0, -L * 0.62f), org + V(0, 0, -L * 0.98f), r * 0.78f, r * 0.75f);
                foreach (var ft in new[] { 0.30f, 0.55f })     // flame-holder rings
                    m.Col(Tone.DarkSteel).Torus(org + V(0, 0, -L * 0.64f), Vector3.forward, r * ft, 0.012f, 18, 4);
                for (int i = 0; i < 12; i++)                 // white-hot nozzle lip
                {
                    float th = i * Mathf.PI * 2f / 12f;
                    m.Col(Tone.Heat).Box(org + V(Mathf.Cos(th) * r * 0.74f, Mathf.Sin(th) * r * 0.74f, -L + 0.08f), V(r * 0.36f, 0.012f, 0.18f), Quaternion.Euler(0, 0, th * Mathf.Rad2Deg + 90));
                }
                m.Col(Tone.DarkSteel).RBox(org + V(0, -r * 0.95f, -L * 0.3f), V(r * 0.5f, 0.12f, L * 0.16f), 0.02f, 1); // box beneath the core
                m.Col(Tone.Copper).Torus(org + V(0, 0, -L * 0.43f), Vector3.forward, r * 0.86f, 0.01f, 20, 4);          // vane ring
            }).stands = 300;
        }
        // With no intake mouths there is no duct part.
        if (j.intake.Length == 0) return;
        Part("intakeDucts", SwingAnatomy.Kind.Intake, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Metal, 120,
            V(0, 0, (j.intake[0].z + j.engineFront) * 0.5f), V(3f, SubR, j.intake[0].z - j.engineFront + 1f), false,
            m => { m.Col(Tone.Alloy);
                foreach (float s in new[] { -1f, 1f })
                {
                    Vector3 mouthP = V(s * j.intake[0].x, j.intake[0].y, j.intake[0].z);
                    // With two or more engines each duct ends at ±|engineX[0]|. With one engine
                    // both ducts converge on x = 0.
                    Vector3 duct = V(j.engineX.Length > 1 ? s * Mathf.Abs(j.engineX[0]) : 0f, j.engineY, j.engineFront + 0.05f);
                    // The first bend is pushed 0.05 outward and 0.05 up so the duct curves rather
                    // than running straight.
                    Vector3 bend = Vector3.Lerp(mouthP, duct, 0.35f) + V(s * 0.05f, 0.05f, 0);
                    Vector3 turn = Vector3.Lerp(mouthP, duct, 0.75f);
                    // A single-engine layout uses 95% of intakeR. The inner radius is 0.02 smaller
                    // in both cases.
                    m.SweepTube(new List<Vector3> { mouthP, bend, turn, duct }, j.engineX.Length > 1 ? j.intakeR : j.intakeR * 0.95f, (j.engineX.Length > 1 ? j.intakeR : j.intakeR * 0.95f) - 0.02f, 16);
                }
            }).stands = 80;
    }
    // ---------- delta wing ----------
    static float Naca(float x, float t) { return 5f * t * (0.2969f * Mathf.Sqrt(Mathf.Max(0f, x)) - 0.126f * x - 0.3516f * x * x + 0.2843f * x * x * x - 0.1036f * x * x * x * x); }
    /// <summary>
    /// s is the span fraction from root (0) to tip (1). For example, s = 0.5 gives the mid-span
    /// leading edge and chord. sx mirrors x for the port side.
    /// </summary>
    static void WingAt(JetSpec j, float sx, float s, out Vector3 le, out float c)
    {
        le = Vector3.Lerp(j.wingLE, j.tipLE, s); le.x *= sx;
        c = Mathf.Lerp(j.wingC, j.tipC, s);
    }
    /// <summary>
    /// Returns a closed outline in (z, y) from chord fraction x0 to x1. The upper surface runs aft,
    /// then the lower surface returns, giving 2n + 2 points.
    /// </summary>
    static List<Vector2> WingSection(Vector3 le, float c, float t, float x0, float x1, float k, int n)
    {
        var o = new List<Vector2>(n * 2 + 2);
        // Chord runs toward −z from the leading edge. Naca gives half-thickness per chord. For t =
        // 0.1 at x = 0.3 it returns about 0.05, which is then scaled by c and k.
        for (int i = 0; i <= n; i++) { float x = Mathf.Lerp(x0, x1, i / (float)n); o.Add(new Vector2(le.z - x * c, le.y + Naca(x, t) * c * k)); }
        for (int i = n; i >= 0; i--) { float x = Mathf.Lerp(x0, x1, i / (float)n); o.Add(new Vector2(le.z - x * c, le.y - Naca(x, t) * c * k)); }
        return o;
    }
    static void JetWings(JetSpec j)
    {
        foreach (float sx in new[] { -1f, 1f })
        {
            string name = sx < 0 ? "Port" : "Starboard";
            // The part bounds are centred at mid-span, half a chord behind the leading edge.
            WingAt(j, sx, 0.5f, out Vector3 c, out float cc);
            Part("wing" + name, SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Alloy, SwingAnatomy.Section.Alloy, 380,
                c + V(0, 0, -cc * 0.5f), V(Mathf.Abs(j.tipLE.x - j.wingLE.x) + 0.6f, 0.4f, j.wingC + 0.6f), false,
                m =>
                {
                    m.Col(Tone.Alloy);
                    foreach (float pos in new[] { 0.15f, 0.65f }) // stringers/spars run through the wing
                    {
                        var pts = new List<Vector3[]>();
                        // Seven span samples from 0.02 to 0.97 give each spar a rectangular
                        // section that Loft joins.
                        for (int i = 0; i <= 6; i++)
                        {
                            float s = Mathf.Lerp(0.02f, 0.97f, i / 6f); WingAt(j, sx, s, out Vector3 le, out float cc2);
                            // Each spar is 0.92 of the local airfoil depth at its chord position
                            // and 0.05 wide in z.
                            float hh = Naca(pos, j.thick) * cc2 * 0.92f, zz = le.z - pos * cc2; float hw = 0.025f;
                            pts.Add(new[] { V(le.x, le.y - hh, zz + hw), V(le.x, le.y - hh, zz - hw), V(le.x, le.y + hh, zz - hw), V(le.x, le.y + hh, zz + hw) });
                        }
                        m.Loft(pts, true, true, false);
                    }
                    for (int i = 0; i <= 9; i++) // ribs
                    {
                        // Ten ribs run from 0.03 to 0.95 span. Each one covers chord 0.06 to 0.78
                        // at 90% thickness.
                        float s = Mathf.Lerp(0.03f, 0.95f, i / 9f); WingAt(j, sx, s, out Vector3 le, out float cc2);
                        var sec = WingSection(le, cc2, j.thick, 0.06f, 0.78f, 0.9f, 8);
                        // The outline's (z, y) values map onto the forward and up axes. The rib is
                        // extruded 0.012 along x, centred on the leading-edge x.
                        m.Prism(sec, null, V(le.x - 0.006f, 0, 0), Vector3.forward, Vector3.up, Vector3.right, 0.012f);
                    }
                }).stands = 180;
            Part("wingFuel" + name, SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Fluid, SwingAnatomy.Section.Fuel, 900,
                c + V(0, 0, -cc * 0.4f), V(Mathf.Abs(j.tipLE.x - j.wingLE.x) * 0.75f, 0.3f, j.wingC * 0.6f), false,
                m =>
                {
                    var pts = new List<Vector3[]>();
                    for (int i = 0; i <= 5; i++)
                    {
                        // The tank covers only the inner 68% of the span.
                        float s = Mathf.Lerp(0.03f, 0.68f, i / 5f); WingAt(j, sx, s, out Vector3 le, out float cc2);
                        // Chord 0.17 to 0.63 lies between the spar positions at 0.15 and 0.65.
                        // Thickness 0.82 keeps the tank below the rib depth of 0.9.
                        var sec = WingSection(le, cc2, j.thick, 0.17f, 0.63f, 0.82f, 5);
                        var p = new Vector3[sec.Count];
                        // Each 2D outline point (z, y) becomes a 3D point at the section's x,
                        // ready for lofting.
                        for (int k = 0; k < sec.Count; k++) p[k] = V(le.x, sec[k].y, sec[k].x);
                        pts.Add(p);
                    }
                    m.Col(Tone.Fuel).Loft(pts, true, true, false);
                }).stands = 2;
        }
    }
}
}
