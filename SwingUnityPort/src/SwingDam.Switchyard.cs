/*
 * Builds the hydro switchyard beside the dam from primitive pieces parented under one "Switchyard"
 * group: fenced gravel compound, three transformer bays, breakers, two cable gantries, two pylons
 * and the control hut. Lattice steel and conductors are not made as separate objects; they go into
 * three MeshB builders that are each built once and placed as a single piece. The conductor
 * builder collects the gantry lines first and the pylon drop lines later, so it is built only
 * after the pylon loop. The build also refills the shared _pylonArms list, adds lamp renderers to
 * _aviationLamps and sets _humSound. Insulator, LatticeTower, LatticeBeam and Catenary are the
 * geometry helpers it calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Leaderboards;

namespace Swing.UnityPort
{
    #region DAM
    /// <summary>
    /// HYDRO SWITCHYARD beside the dam: a fenced gravel compound, three
    /// transformer bays with radiator banks, conservators and bushings, a
    /// breaker row, cable gantries and their sagging conductors, two lattice
    /// pylons with red obstruction lamps, and the control hut with its relay
    /// cabinets, desk and monitor. Conductors are catenaries with sag and
    /// insulators are strings of shed discs.
    /// </summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static void Switchyard()
        {
            Transform g = Group("Switchyard", _out);
            // The compound is the rectangle x0..x1 by z0..z1; the fence, gravel and Block call all
            // use these four bounds.
            float x0 = MakoL, x1 = 80f, z0 = 25.5f, z1 = YMastV;
            // Gravel works.
            Deco(g, "Switchyard gravel", _concDark, new Vector3(x0, G, z0),
                new Vector3(x1, G + 0.02f, z1));
            // The fence path starts at z0 + 4 on the x0 side, runs around all four sides and stops
            // at z0 + 8, leaving a 4 m gap; the gate at z0 + 6 sits in the middle of it.
            FenceRun(g, new List<Vector3> { new Vector3(x0, G, z0 + 4f), new Vector3(x0, G, z0), new Vector3(x1, G, z0), new Vector3(x1, G, z1), new Vector3(x0, G, z1), new Vector3(x0, G, z0 + 8f) }, 2.8f,
                true);
            // T-tap gate across it.
            Box(g, "Compound gate", _steelDark, new Vector3(x0, G + 1.4f, z0 + 6f), new Vector3(0.06f, 2.6f, RecvIn), default, true);
            // The chain sits 0.05 outside the gate plane, so it shows on the outer face.
            Box(g, "Compound gate chain", _steel, new Vector3(x0 - 0.05f, G + 1.1f, z0 + 6f), new Vector3(0.05f, 0.25f, 0.3f));
            Sign(g, new Vector3(x0 - 0.1f, G + 1.6f, z0 + 11f), Vector3.left, 0.2f, Look.Danger, "HIGH VOLTAGE", "KEEP OUT");
        // Warning signs near the row.
            Sign(g, new Vector3(x0 + 10, G + 1.6f, z0 - 0.1f), Vector3.back, 0.2f, Look.Warning, "HIGH VOLTAGE");
            Sign(g, new Vector3(x0 + 26, G + 1.6f, z0 - 0.1f), Vector3.back, 0.16f, Look.Danger, "HIGH VOLTAGE", "AUTHORIZED PERSONNEL ONLY");
            Block(x0, z0, x1, z1);
            // Three transformer bays: plinth, tank, radiator banks,
            // conservator, bushings, bay legend.
            foreach (float cx in new[] { PierU, PierU + 12, PierU + 24 }) {
                // All three bays share one z line; only the x centre changes per bay.
                float z = RecvOffV;
                Box(g, "Transformer plinth", _concDark, new Vector3(cx, G + 0.25f, z), new Vector3(6.4f, 0.5f, 5f), default, true);
                Box(g, "Transformer tank", _transformer, new Vector3(cx, G + 2.2f, z), new Vector3(3.6f, 3.4f, 2.8f), default, true);
                // The FileWall box covers exactly the 6.4 by 5 plinth footprint (cx ± 3.2, z ±
                // 2.5).
                FileWall(new Vector3(cx - 3.2f, 0, z - 2.5f), new Vector3(cx + 3.2f, G + 4f, z + 2.5f));
                // Radiator banks: fins on both sides, headers at top.
                foreach (int side in new[] { -1, 1 })
                {
                    // Nine fins per side, spaced ShaftT apart from cx - 1.6. At z ± 1.95 with 1 m
                    // depth, a fin spans 1.45 to 2.45 from the centre, just clear of the tank's
                    // 1.4 half-depth.
                    for (int i = 0; i < 9; i++)
                        Box(g, "Radiator fin", _transformer, new Vector3(cx - 1.6f + i * ShaftT, G + 2f, z + side * 1.95f), new Vector3(0.05f, 2.4f, 1f));
                }
                // Headers run at 3.35, just above the fin tops at 2 + 1.2 = 3.2, one on each fin
                // side.
                Box(g, "Radiator header", _transformer, new Vector3(cx, G + 3.35f, z + 1.95f), new Vector3(3.6f, 0.12f, 0.12f));
                Box(g, "Radiator header", _transformer, new Vector3(cx, G + 3.35f, z - 1.95f), new Vector3(3.6f, 0.12f, 0.12f));
                // Conservator (load-tap tank) and bushings, tallest first.
                Cyl(g, "Conservator", _transformer, new Vector3(cx - YColRank, G + 4.5f, z + 0.9f),
                    0.9f, 2.8f, new Vector3(0, 0, 90));
                // Three bushings in each of two rows; the rear row is spread 0.8 apart rather than
                // 1.
                for (int i = -1; i <= 1; i++)
                {
                    Insulator(g, new Vector3(cx + i, G + 3.9f, z - 0.6f), ShaftIn, 0.34f);
                    Insulator(g, new Vector3(cx + i * 0.8f, G + 3.9f, z + ShaftT), 0.9f, SchBaitLen); // white terminal tops
                }
                Sign(g, new Vector3(cx, G + 1.6f, z - 1.45f), Vector3.back, 0.12f, Look.Danger, "HIGH VOLTAGE");
                // The bay number comes from the x offset: (cx - PierU) / 12 rounds to 0, 1 or 2,
                // giving T1, T2, T3. The label sits at cx + 1.81, just past the tank's 1.8
                // half-width.
                Text(g, "T" + (1 + Mathf.RoundToInt((cx - PierU) / 12f)), new Vector3(cx + 1.81f, G + 2.6f, z),
                    Vector3.right, 0.5f, new Color(0.95f, 0.95f, 0.9f), TextAnchor.MiddleCenter);
            }
            // Breakers: three per bay, a galvanized stand and a vertical-
            // interrupter breaker with a bushing head.
            foreach (float cx in new[] { PierU, PierU + 12, PierU + 24 })
                for (int d = -1; d <= 1; d++) {
                    // Three breakers 1.6 apart per bay give nine in all, on one z line.
                    Vector3 b = new Vector3(cx + d * 1.6f, G, RvHubS);
                    Box(g, "Breaker stand", _galv, b + Vector3.up * 1.2f, new Vector3(0.2f, 2.4f, 0.2f));
                    Box(g, "Breaker", _galv, b + Vector3.up * 2.55f, new Vector3(0.5f, 0.3f, 0.5f));
                    // The interrupter starts at 2.7, the top face of the 0.3-high breaker body
                    // centred at 2.55.
                    Insulator(g, b + Vector3.up * 2.7f, 1.6f, 0.3f); // porcelain interrupter chamber
                }

            // Cable gantries: two lattice beams on four towers, hanging
            // insulator strings over each phase.
            MeshB gantriesMesh = new MeshB();
            // Gantries stand at z 36.5 and 44.5. Each has towers at RvHubS and 77.5 and a beam at
            // 11.2, just under the 12 m tower top.
            foreach (float gz in new[] { 36.5f, 44.5f }) {
                foreach (float gx in new[] { RvHubS, 77.5f })
                    LatticeTower(gantriesMesh, new Vector3(gx, G, gz), 1f, 0.8f, 12f, 5);
                LatticeBeam(gantriesMesh, new Vector3(RvHubS, G + 11.2f, gz), new Vector3(77.5f, G + 11.2f, gz), 0.9f, 14);
                // Hanging strings start at 9.9 and extend 1.25 downward. These six x positions are
                // repeated below, so the conductors meet the strings.
                foreach (float px in new[] { GateLine, TowerTop, 56f, ShowHushCaseS, 68f, 70f })
                    Insulator(g, new Vector3(px, G + 9.9f, gz), 1.25f, 0.24f, true);
            }
            MeshPiece(g, "Gantries", _galv, gantriesMesh.Build("DamGantries"), true, true);

            // Conductors between the gantries and down to the transformer bushings.
            MeshB conductorsMesh = new MeshB();
            // Each phase gets a 0.6-sag span between the gantries and a drop toward the bushings
            // at z 29.9. The drop shifts ±0.9 by px % 12: for px = 56, 56 % 12 = 8 ≥ 6, so it ends
            // at 55.1.
            foreach (float px in new[] { GateLine, TowerTop, 56f, ShowHushCaseS, 68f, 70f }) {
                Catenary(conductorsMesh, new Vector3(px, G + 9.9f, 36.5f), new Vector3(px, G + 9.9f, 44.5f), 0.6f, 0.025f);
                Catenary(conductorsMesh, new Vector3(px, G + 9.9f, 36.5f), new Vector3(px + (px % 12f < 6f ? 1f : -1f) * 0.9f, G + 5.8f, 29.9f), 0.3f, 0.025f);
            }

            // Two lattice pylons, each topped by a red obstruction lamp.
            MeshB pylons = new MeshB();
            // The list is cleared first, so after this build it holds only this build's attachment
            // points.
            _pylonArms.Clear();
            foreach (float x in new[] { 48f, 72f }) {
                Vector3 base0 = new Vector3(x, G, YT2V);
                // Each pylon is 30 m high with 10 bays, tapering to a 1.2 top width.
                LatticeTower(pylons, base0, GateHalf, 1.2f, 30f, 10);
                // Two crossarms, at ST1 and 27, each 10.4 m long.
                foreach (float y in new[] { ST1, 27f }) {
                    LatticeBeam(pylons, base0 + new Vector3(-5.2f, y, 0), base0 + new Vector3(5.2f, y, 0), 0.8f, 6);
                    foreach (float gx in new[] { -4.6f, 4.6f }) {
                        // Insulator string per phase.
                        Insulator(g, base0 + new Vector3(gx, y - 0.1f, 0), 1.6f, 0.26f, true);
                        // The recorded point lies 1.7 below the arm. The hanging string's foot is
                        // 0.1 below the arm and it is 1.6 long, so the point is the string's
                        // bottom end.
                        _pylonArms.Add(base0 + new Vector3(gx, y - 1.7f, 0f));
                    }
                }
                // The peak insulator rises from 30.2 to 30.7; its point at 30.6 is added to the
                // same list.
                Insulator(g, base0 + new Vector3(0, 30.2f, 0), 0.5f, 0.2f);
                _pylonArms.Add(base0 + new Vector3(0f, 30.6f, 0f));
                // "~nomerge" keeps the lamp a separate object. It starts with the off material,
                // and its renderer is kept in _aviationLamps.
                Renderer lampr = Ball(g, "Pylon light~nomerge", _aviationOff, base0 + new Vector3(0f, 31f, 0f), ShaftT).GetComponent<Renderer>();
                _aviationLamps.Add(lampr);
                Block(x - 2.4f, PierU, x + 2.4f, 49.4f);
                FileWall(new Vector3(x - 2.1f, 0f, 45.1f), new Vector3(x + 2.1f, G + 30f, 49.3f));
                foreach (float gsign in new[] { -4.6f, 4.6f }) {
                    // Drop lines from the gantry to the pylon arms.
                    Catenary(conductorsMesh, new Vector3(x + gsign * 0.3f, G + 9.9f, 44.5f), base0 + new Vector3(gsign, 20.3f, 0), ShaftT, 0.03f);
                }
            }
            MeshPiece(g, "Conductors", _cable, conductorsMesh.Build("DamConductors"), false);
            MeshPiece(g, "Pylons", _galv, pylons.Build("DamPylons"), true, true);

            // The control hut.
            float hx0 = 80.6f, hx1 = 85.4f, hz0 = 26.0f, hz1 = 30.8f, wh = 3.2f;
            // The front wall is split around a 1 m door gap from hx0 + 0.42 to hx0 + 1.42, with a
            // lintel above 2.15.
            Wall(g, "Control hut", _concWall, new Vector3(hx0, 0, hz0), new Vector3(hx0 + 0.42f, G + wh, hz0 + 0.25f));
            Wall(g, "Control hut", _concWall, new Vector3(hx0 + 1.42f, 0, hz0), new Vector3(hx1, G + wh, hz0 + 0.25f));
            Wall(g, "Control hut", _concWall, new Vector3(hx0 + 0.42f, G + 2.15f, hz0), new Vector3(hx0 + 1.42f, G + wh, hz0 + 0.25f)); // door lintel
            Wall(g, "Control hut", _concWall, new Vector3(hx1 - 0.25f, 0, hz0), new Vector3(hx1, G + wh, hz1));
            // The back wall leaves a 2.4 m opening between hx0 + 1.2 and hx1 - 1.2, closed by a
            // sill up to 1 and a lintel from 2.3.
            Wall(g, "Control hut", _concWall, new Vector3(hx0, 0, hz1 - 0.25f), new Vector3(hx0 + 1.2f, G + wh, hz1));
            Wall(g, "Control hut", _concWall, new Vector3(hx1 - 1.2f, 0, hz1 - 0.25f), new Vector3(hx1, G + wh, hz1));
            Wall(g, "Control hut", _concWall, new Vector3(hx0 + 1.2f, 0, hz1 - 0.25f), new Vector3(hx1 - 1.2f, G + 1f, hz1)); // sill
            Wall(g, "Control hut", _concWall, new Vector3(hx0 + 1.2f, G + 2.3f, hz1 - 0.25f), new Vector3(hx1 - 1.2f, G + wh, hz1)); // lintel
            // Breakable window pane in the back wall.
            Box(g, "Control hut window~nomerge", _glassDark, new Vector3((hx0 + hx1) * 0.5f, G + 1.65f, hz1 - 0.12f),
                new Vector3(hx1 - hx0 - 1.2f - 1.2f, 1.3f, 0.04f), default, true)
                .gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
            // The left wall spans the full depth and overlaps the front and back wall ends at hx0.
            Wall(g, "Control hut", _concWall, new Vector3(hx0, 0, hz0), new Vector3(hx0 + 0.25f, G + wh, hz1));
            Slab(g, "Control hut roof", _concDark, new Vector3(hx0 - 0.2f, G + wh, hz0 - 0.2f), new Vector3(hx1 + 0.2f, G + wh + 0.25f, hz1 + 0.2f));
            // The 0.96 door leaf starts at hx0 + 0.44, inside the 1 m gap, centred in the 0.25
            // wall thickness.
            SwingDoor(g, "Control hut door", new Vector3(hx0 + 0.44f, G, hz0 + 0.1250f), Vector3.right, Vector3.forward, 0.96f, 2.1f, _door, false, 0.25f);
            // A lamp over the door outside; relay cabinets, desk and monitor
            // inside.
            Lamp(g, new Vector3(hx0 + 0.92f, G + 2.75f, hz0 - 0.2f), Vector3.back);
            // Three cabinets 1.15 apart along the right wall; the middle one gets amber lights,
            // the others green.
            for (int i = 0; i < 3; i++)
            {
                Box(g, "Relay cabinet", _transformer, new Vector3(hx1 - 0.6f, G + 1f, hz0 + 0.9f + i * 1.15f), new Vector3(0.6f, 2f, 1f), default, true);
                // The lights sit at hx1 - 0.92, just in front of the cabinet face at hx1 - 0.9.
                Box(g, "Relay lights", i == 1 ? _amberOn : _greenOn, new Vector3(hx1 - 0.92f, G + 1.6f, hz0 + 0.9f + i * 1.15f), new Vector3(0.02f, 0.1f, 0.5f));
            }
            Box(g, "Hut desk", _desk, new Vector3(hx0 + 1.6f, G + 0.38f, hz1 - FinSink), new Vector3(1.6f, 0.76f, FinSink), default, true);
            Box(g, "Hut monitor", _monitor, new Vector3(hx0 + 1.6f, G + 1f, hz1 - 0.85f),
                new Vector3(0.55f, 0.35f, 0.04f), default);
            // Switch room lamp: a white tube under the roof.
            Box(g, "Hut lamp", _tube, new Vector3((hx0 + hx1) * 0.5f, G + wh - 0.05f, (hz0 + hz1) * 0.5f),
                new Vector3(1.2f, 0.04f, 0.14f));
            // The lamp's light fitting, and the hut's interior zone.
            {
                Vector3 mast = new Vector3((hx0 + hx1) * 0.5f, G + wh - ShaftT, (hz0 + hz1) * 0.5f);
                Fitting("hut", mast, 6.0f, 0.9f, new Color(0.95f, 0.96f, 1f));
                // The zone is inset 0.25 on each side, matching the inner faces of the 0.25 thick
                // walls.
                AddZone("hut", new Vector3(hx0 + 0.25f, G - 0.2f, hz0 + 0.12f + 0.13f), new Vector3(hx1 - 0.25f, G + wh, hz1 - 0.12f - 0.13f));
            }
            // Hut signs above the door.
            Sign(g, new Vector3(hx0 + 3f, G + 2.5f, hz0 - 0.04f), Vector3.back, 0.13f, Look.Dark, "SWITCHYARD CONTROL");
            Sign(g, new Vector3(hx0 + 3f, BayTop, hz0 - 0.04f), Vector3.back, 0.1f, Look.Danger, "HIGH VOLTAGE", "AUTHORIZED ONLY");
            Block(hx0 - 0.3f, hz0 - 0.3f, hx1 + 0.3f, hz1 + 0.3f);
            // Stored in _humSound, placed at the middle bay's x (PierU + 12) and 3 above G.
            _humSound = W(PierU + 12, G + 3f, FirstLightTo);
        }

        // A shed-disc insulator string built upward from the foot, or
        // downward when hanging.
        private static void Insulator(Transform g, Vector3 foot, float h, float dia, bool hanging = false)
        {
            // Sheds are about 0.16 apart, with a minimum of three. For example, h = 1.6 gives 10
            // sheds, and h = 0.34 rounds to 2 and is raised to 3.
            int n = Mathf.Max(3, Mathf.RoundToInt(h / 0.16f));
            for (int i = 0; i < n; i++)
            {
                // Upright sheds sit at i·h/n above the foot. Hanging ones sit at -(i+1)·h/n, so
                // the string fills foot down to foot - h. Each shed is 90% of its slot to leave
                // gaps, and odd sheds are scaled by LightBeamEnd.
                float k = hanging ? -i * h / n : i * h / n;
                Cyl(g, "Insulator shed", _insulator, foot + Vector3.up * (k - (hanging ? h / n : 0f)),
                    (i & 1) == 0 ? dia : dia * LightBeamEnd, h / n * 0.9f);
            }
        }

        // Four-leg open lattice rising a bay at a time; each leg is a mitered
        // prism, not stacked scaled cubes.
        private static void LatticeTower(MeshB b, Vector3 foot, float baseW, float topW, float h, int bays)
        {
            // Corners go around the square in order (-,-), (+,-), (+,+), (-,+), so k and (k+1) % 4
            // are always adjacent. The half-width tapers linearly from baseW to topW with height
            // fraction t.
            Vector3 CornerPoint(int k, float t)
            {
                float w = Mathf.Lerp(baseW, topW, t) * 0.5f;
                float x = k == 0 || k == 3 ? -w : w, z = k < 2 ? -w : w;
                return foot + new Vector3(x, h * t, z);
            }

            // The four legs run from base to top as single prisms with radius PitHeight.
            for (int i = 0; i < 4; i++)
                Prism(b, CornerPoint(i, 0), CornerPoint(i, 1), PitHeight);

            for (int k = 0; k < bays; k++)
            {
                // Each bay spans an equal height fraction; for h = 12 and 5 bays the bands are 2.4
                // m tall.
                float b0 = k / (float)bays, b1 = (k + 1) / (float)bays;
                for (int i = 0; i < 4; i++)
                {
                    int j = (i + 1) % 4;
                    // Each face gets an X of two crossing diagonals and a horizontal at the top of
                    // the bay.
                    Prism(b, CornerPoint(i, b0), CornerPoint(j, b1), 0.035f);
                    Prism(b, CornerPoint(j, b0), CornerPoint(i, b1), 0.035f);
                    Prism(b, CornerPoint(i, b1), CornerPoint(j, b1), 0.040f);
                }
            }
        }

        // A diagonal lattice panel between two points.
        private static void LatticeBeam(MeshB b, Vector3 a, Vector3 c, float w, int bays)
        {
            // cross is horizontal and perpendicular to the beam, so the four corners form a w by w
            // square around the axis from a to c.
            Vector3 along = c - a, cross = Vector3.Cross(Vector3.up, along.normalized) * (w * 0.5f),
                up = Vector3.up * (w * 0.5f);
            var corners = new[] { -cross - up, cross - up, cross + up, -cross + up };
            for (int i = 0; i < 4; i++)
                Prism(b, a + corners[i], c + corners[i], 0.05f);
            // In each bay, corner i at the start joins corner i + 1 at the end, so the diagonals
            // turn around the beam bay after bay.
            for (int k = 0; k < bays; k++)
            {
                Vector3 p = Vector3.Lerp(a, c, k / (float)bays), n = Vector3.Lerp(a, c, (k + 1) / (float)bays);
                for (int i = 0; i < 4; i++)
                    Prism(b, p + corners[i], n + corners[(i + 1) % 4], 0.03f);
            }
        }

        // A catenary: 12 segments sagging to the midpoint.
        private static void Catenary(MeshB b, Vector3 a, Vector3 c, float sag, float r)
        {
            Vector3 last = a;
            for (int i = 1; i <= 12; i++)
            {
                float t = i / 12f;
                // The drop 4·sag·t·(1 - t) is zero at both ends and equals sag at the midpoint.
                // With sag 0.6, t = 0.25 is 0.45 lower and t = 0.5 is 0.6 lower.
                Vector3 p = Vector3.Lerp(a, c, t) + Vector3.down * (4f * sag * t * (1f - t));
                // Each segment starts where the last ended, so the 12 prisms form one chain that
                // ends exactly at c.
                Prism(b, last, p, r);
                last = p;
            }
        }

        // One tower cab window pane.
        private static void CabGlass(Transform g, Vector3 at, Vector3 size) =>
            Box(g, "Tower cab glass~nomerge", _glassDark, at, size).gameObject.AddComponent<SwingCarGlass>();
    }
    #endregion
}
