/*
 * Registers every running-gear part of the car through Part, giving each a kind, system, material,
 * section, mass, pivot, size box and a mesh-building delegate, and sets a stands value on the
 * returned part. Running mirrors every corner by multiplying x by the side sign, always adding the
 * front hub, arm and strut. c.mid also repeats that corner at the rear with a half shaft and skips
 * every live-axle part. Otherwise each side gets the rear coil, damper and trailing arm, plus
 * front half shafts when c.i4 is set. The rack and anti-roll bar always follow, then one of two
 * rear casings; only the non-i4 branch adds the diff and driveshaft. Knuckle, LowerArm, Strut and
 * HalfShaft are mesh helpers called from those delegates.
 */
using System.Collections.Generic;
using UnityEngine;
using static Swing.UnityPort.SwingAnatomy;

// Anatomy of the car: running gear — hubs, arms, struts, half shafts, the rear
// coil, damper and trailing arm, the steering rack, the anti-roll bar, the rear
// axle casing, the differential and the driveshaft.

namespace Swing.UnityPort {
    public static partial class SwingAnatomyCar {
        // ---------- Running gear ----------
        static void Running(Ctx c) {
            // Side -1 is left and +1 is right; s is the float copy that mirrors every x
            // coordinate, so one body of code builds both corners.
            foreach (int side in new[] { -1, 1 }) {
                // The suffix keeps per-side names distinct, e.g. hubFL and hubFR.
                float s = side; string sn = side < 0 ? "L" : "R";
                // The FRONT is intact on every rig, mid-engined included.
                Part($"hubF{sn}", Kind.Hub, Sys.Running, Stuff.Iron, Section.Block, kg: 9, pivot: V(s * 6.1f, WheelY, AxleF),
                    size: V(1f, 2f, SubR), rigid: true, build: m => Knuckle(m, s, AxleF, true)).stands = 70;
                Part($"armF{sn}", Kind.Arm, Sys.Running, Stuff.Steel, Section.Metal, kg: 5, pivot: V(s * 4.7f, -2.7f, AxleF), size: V(3.2f, 1f, 3f), rigid: true,
                    build: m => LowerArm(m, s, AxleF)).stands = 55;
                // Strut's last argument is the y of its top mount: 1.9 here against 1.6 for the
                // rear struts of mid rigs, so the rear struts come out shorter.
                Part($"strutF{sn}", Kind.Damper, Sys.Running, Stuff.Steel, Section.Metal, kg: 7, pivot: V(s * 5.55f, -0.1f, AxleF), size: V(1.6f, 4.4f, 1.6f), rigid: true,
                    build: m => Strut(m, s, AxleF, 1.9f)).stands = 45;
                // Checked before c.i4, so a rig with both flags takes this branch and gets no
                // front half shafts; its rear knuckles pass steer false and get no steering arm.
                if (c.mid) {
                    Part($"hubR{sn}", Kind.Hub, Sys.Running, Stuff.Iron, Section.Block, kg: 9, pivot: V(s * 6.1f, WheelY, AxleR),
                        size: V(1f, 2f, SubR), rigid: true, build: m => Knuckle(m, s, AxleR, false)).stands = 70;
                    Part($"armR{sn}", Kind.Arm, Sys.Running, Stuff.Steel, Section.Metal, kg: 5, pivot: V(s * 4.7f, -2.7f, AxleR),
                        size: V(3.2f, 1f, 3f), rigid: true, build: m => LowerArm(m, s, AxleR)).stands = 55;
                    Part($"strutR{sn}", Kind.Damper, Sys.Running, Stuff.Steel, Section.Metal, kg: 7, pivot: V(s * 5.55f, -0.1f, AxleR),
                        size: V(1.6f, 4.4f, 1.6f), rigid: true, build: m => Strut(m, s, AxleR, 1.6f)).stands = 45;
                    // The drive into the rear wheel.
                    Part($"halfShaftR{sn}", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, kg: 6, pivot: V(s * 3.6f, -2.32f, AxleR),
                        size: V(5f, 0.8f, 0.8f), rigid: true, build: m => HalfShaft(m, V(s * SubR, -2.07f, AxleR), V(s * 5.95f, WheelY, AxleR))).stands = 50;
                } else if (c.i4) {
                    // Only the outer end is mirrored; the inner end is x = -2.6 + 1.4 = -1.2 on
                    // the right and -2.6 - 0.4 = -3.0 on the left, both at z 11.9, so the two
                    // shafts differ in length.
                    Part($"halfShaftF{sn}", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, kg: 6, pivot: V(s * 3.4f, -2.22f, AxleF),
                        size: V(5.4f, 0.8f, 0.8f), rigid: true,
                        build: m => HalfShaft(m, V(-2.6f + (s > 0 ? 1.4f : -0.4f), -1.97f, 11.9f), V(s * 5.95f, WheelY, AxleF))).stands = 50;
                }
                // Mid rigs stop the side here, skipping the live-axle coil, damper and trailing
                // arm.
                if (c.mid) continue;
                // The rear coil, damper and trailing arm of the live axle.
                Part($"springR{sn}", Kind.Spring, Sys.Running, Stuff.Steel, Section.Metal, kg: 4, pivot: V(s * 4.4f, -1.4f, AxleR),
                    size: V(1.6f, 1.8f, 1.6f), rigid: true,
                    build: m => m.Col(Tone.Spring).Coil(V(s * 4.4f, -2.12f, AxleR), Vector3.up, 0.62f, 0.11f, 5.5f, 1.45f, 14)).stands = 60;
                // This damper uses fixed z values near -12 rather than AxleR, with its lower eye
                // at x 5.3 and its upper mount at x 5.15.
                Part($"damperR{sn}", Kind.Damper, Sys.Running, Stuff.Steel, Section.Metal, kg: 3, pivot: V(s * 5.25f, SubBodyAft, -11.85f), size: V(0.6f, 2.8f, 1f), rigid: true, build: m => {
                    Vector3 a = V(s * 5.3f, -2.95f, -12.0f);                                               // the lower eye
                    Vector3 dm = V(s * 5.15f, -0.45f, -11.6f);                                            // the upper mount
                    // The body covers 0–62% of the way from eye to mount and the rod starts at
                    // 60%, so the two overlap slightly and leave no visible gap.
                    m.Col(Tone.Damper).Cyl(a, Vector3.Lerp(a, dm, 0.62f), 0.22f, 10, true);              // the body
                    m.Col(Tone.Chrome).Cyl(Vector3.Lerp(a, dm, 0.6f), dm, 0.08f);                         // the rod
                    // The bush is centred on the lower eye and reaches 0.12 each way along the
                    // damper axis.
                    m.Col(Tone.Rubber).Cyl(a - (dm - a).normalized * 0.12f, a + (dm - a).normalized * 0.12f, 0.16f); // the lower bush
                }).stands = 40;
                Part($"trailingArm{sn}", Kind.Arm, Sys.Running, Stuff.Steel, Section.Metal, kg: 5, pivot: V(s * 4.1f, -2.5f, -9.25f), size: V(0.8f, 1f, 4.6f), rigid: true,
                    build: m => {
                        var t = m.Col(Tone.DarkSteel);
                        // The arm runs from the axle line forward to the bush at z -7.25; the
                        // outer 0.32×0.50 and inner 0.22×0.40 rounded profiles give it a hollow
                        // section.
                        t.SweepHollow(new List<Vector3> { V(s * 4.05f, -2.95f, AxleR), V(s * 4.15f, -2.6f, -9.25f), V(s * 4.2f, -2.1f, -7.25f) },
                            AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.32f, 0.50f), 0.06f, 2), AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.22f, 0.40f), 0.03f, 2), null, true, Vector3.right);
                        // the front bush
                        m.Col(Tone.Rubber).Cyl(V(s * 3.85f, -2.1f, -7.25f), V(s * 4.55f, -2.1f, -7.25f), 0.22f, 10, true);
                    }).stands = 55;
            }

            // THE STEERING RACK — the bar, its gaiters and track rods, and the pinion shaft.
            Part("rack", Kind.Rack, Sys.Running, Stuff.Alloy, Section.Steering, kg: 8, pivot: V(0f, -2f, 10.8f), size: V(11.6f, 0.8f, 0.9f), rigid: true, build: m => {
                // zb is the one z value that keeps the bar, gaiters and track rods in line.
                float zb = 10.8f;
                m.Col(Tone.Alloy).Cyl(V(-3f, -2f, zb), V(3f, -2f, zb), 0.22f, 12, true);                 // the bar
                m.Col(Tone.Rubber);
                foreach (float sd in new[] { -1f, 1f }) {                                                 // the gaiters: pleated hoses, and the track rods
                    var rings = new List<Vector2>();
                    // Nine rings whose radius alternates between 0.2 and 0.28 every 0.12 form the
                    // pleats, so each gaiter runs from x ±3 outward to ±3.96, just past where the
                    // track rod starts at ±3.9.
                    for (int g = 0; g <= 8; g++) rings.Add(new Vector2(g % 2 == 0 ? 0.2f : 0.28f, g * 0.12f));
                    m.Lathe(V(sd * 3f, -2f, zb), Vector3.right * sd, rings, 12, false);
                    m.Col(Tone.Steel).Cyl(V(sd * 3.9f, -2f, zb), V(sd * 5.7f, -2.25f, zb + 0.1f), 0.08f);
                    // The track rod switched the colour to Steel, so Rubber is restored here for
                    // the next side's gaiter.
                    m.Col(Tone.Rubber);
                }
                // The shaft leaves the bar at x -1.28 and rises up and back to (-2.4, -0.4, zb -
                // 2.2).
                m.Col(Tone.DarkSteel).Cyl(V(-1.28f, -2f, zb), V(-2.4f, -0.4f, zb - 2.2f), 0.1f);          // the pinion shaft
            }).stands = 50;

            // The front anti-roll bar.
            Part("antiRollF", Kind.AntiRollF, Sys.Running, Stuff.Steel, Section.Metal, kg: 4, pivot: V(0f, -2.3f, 13.1f), size: V(11f, 0.6f, RailX), rigid: true, build: m => {
                // The six points are mirror images in x: the ends sit at x ±5.4, z 11.9, and the
                // bar bows forward to z 13.6 across the middle.
                m.Col(Tone.Black).Sweep(new List<Vector3> { V(-5.4f, -2.6f, 11.9f), V(-4.6f, -2.35f, 13.3f), V(-3f, -2.2f, 13.6f), V(3f, -2.2f, 13.6f), V(4.6f, -2.35f, 13.3f), V(5.4f, -2.6f, 11.9f) }, 0.1f);
            }).stands = 50;

            // The live rear axle.
            if (c.mid) return;

            // The i4 casing is lighter, at 22 kg against 38; its six-point profile traces an outer
            // V and then an inner V, making an open channel section.
            if (c.i4) {
                Part("axleR", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, kg: 22, pivot: V(0f, -2.5f, AxleR), size: V(12.4f, 1f, SubR), rigid: true, build: m => {
                    var ve = new Vector2[] { new Vector2(-0.45f, 0.35f), new Vector2(0f, -0.4f), new Vector2(0.45f, 0.35f), new Vector2(0.30f, 0.35f), new Vector2(0f, -0.20f), new Vector2(-0.30f, 0.35f) };
                    m.Col(Tone.DarkSteel).Prism(ve, null, V(-5.6f, -2.45f, -10.65f), Vector3.forward, Vector3.up, Vector3.right, 11.2f);     // the casing
                    foreach (float s in new[] { -1f, 1f }) {
                        m.Col(Tone.Steel).Cyl(V(s * 5.6f, WheelY, AxleR), V(s * 6.3f, WheelY, AxleR), 0.35f, 12, true);     // the bearing housing
                        m.Col(Tone.DarkSteel).RBox(V(s * 5.7f, -2.6f, -10.95f), V(0.5f, 0.9f, 1.4f), 0.1f);   // the dust cover
                    }
                }).stands = 120;
                // Returning here means i4 rigs get neither a diff nor a driveshaft part.
                return;
            } else {
                // The production casing.
                Part("axleR", Kind.Axle, Sys.Running, Stuff.Steel, Section.Metal, kg: 38, pivot: V(0f, WheelY, AxleR), size: V(12.6f, 1f, 1f), rigid: true, build: m => {
                    // The housings: tubes from the outer ends to the differential.
                    m.Col(Tone.DarkSteel).SweepTube(new List<Vector3> { V(-6.2f, WheelY, AxleR), V(-0.9f, WheelY, AxleR) }, 0.36f, 0.24f, 12);
                    // The two housings stop at x ±0.9, leaving a 1.8-wide gap at the centre where
                    // the differential's body sits.
                    m.Col(Tone.DarkSteel).SweepTube(new List<Vector3> { V(0.9f, WheelY, AxleR), V(6.2f, WheelY, AxleR) }, 0.36f, 0.24f, 12);
                    m.Col(Tone.Steel);
                    // Per side, a 0.6-radius disc 0.25 thick caps the outer end at x ±6.2, and a
                    // 0.13-radius shaft runs inside the 0.24-radius bore from 0.9 to 6.2.
                    foreach (float s in new[] { -1f, 1f }) { m.Cyl(V(s * 5.2f, WheelY, AxleR), V(s * 5.2f, WheelY, AxleR), 0.1f, 4); m.Cyl(V(s * 6.2f, WheelY, AxleR), V(s * (6.2f + 0.25f), WheelY, AxleR), 0.6f, 14); m.Cyl(V(s * 0.9f, WheelY, AxleR), V(s * 6.2f, WheelY, AxleR), 0.13f, 8); }
                    // The seats sit at x ±4.4, y -2.12, the same point where the rear coil in
                    // springR starts.
                    foreach (float s in new[] { -1f, 1f }) m.Col(Tone.DarkSteel).Box(V(s * 4.4f, -2.12f, AxleR), V(0.9f, 0.12f, 0.9f));                 // the spring seats
                }).stands = 140;
                // The differential, integral with the casing.
                Part("diff", Kind.Diff, Sys.Running, Stuff.Iron, Section.Block, kg: 30, pivot: V(0f, WheelY, -10.85f), size: V(2.2f, 2f, RailX), rigid: true, build: m => {
                    // The lathe starts 0.7 behind the axle centre and its profile is 2 long, so
                    // the body spans 0.7 behind to 1.3 ahead, narrowing to a 0.32-radius nose.
                    var o = V(0f, WheelY, AxleR);
                    m.Col(Tone.Iron).Lathe(o - V(0, 0, 0.7f), Vector3.forward, new[] { new Vector2(0, 0), new Vector2(0.85f, 0), new Vector2(1f, 0.4f), new Vector2(0.95f, 0.9f), new Vector2(0.55f, 1.3f), new Vector2(0.38f, 1.9f), new Vector2(0.32f, 2f), new Vector2(0, 2f) }, 18, true);
                    // The cover is a 0.12-thick disc behind the body's rear face at 0.7.
                    m.Col(Tone.DarkSteel).Cyl(o - V(0, 0, 0.7f), o - V(0, 0, 0.82f), 0.9f, 18, true);     // the rear cover
                    // Ten bolts sit at 36° spacing on a 0.75 radius and stand 0.08 proud of the
                    // cover; they stay DarkSteel because the colour is not reset.
                    for (int i = 0; i < 10; i++) { float a = i / 10f * Mathf.PI * 2f; m.Cyl(o + V(Mathf.Cos(a) * 0.75f, Mathf.Sin(a) * 0.75f, -0.82f), o + V(Mathf.Cos(a) * 0.75f, Mathf.Sin(a) * 0.75f, -0.9f), 0.06f, 6); }   // the cover bolts
                }).stands = 120;
            }

            // The driveshaft from the gearbox end to the differential.
            Vector3 dA = _gearboxEnd, dB = V(0f, -2.47f, -9.9f);
            // The size box spans the vertical drop plus 0.8 and the full z run between the ends;
            // this is the only part here passed rigid: false.
            Part("driveshaft", Kind.Driveshaft, Sys.Running, Stuff.Steel, Section.Metal, kg: 11,
                pivot: (dA + dB) * 0.5f, size: V(1f, Mathf.Abs(dA.y - dB.y) + 0.8f, Mathf.Abs(dA.z - dB.z)), rigid: false, build: m => {
                    // two tube segments meeting at the centre bearing
                    Vector3 centre = Vector3.Lerp(dA, dB, 0.45f);
                    // The centre bearing sits 45% of the way from the gearbox end, and each tube
                    // stops 0.4 short of its outer end to leave room for the yoke.
                    m.Col(Tone.Steel).SweepTube(new List<Vector3> { dA + (centre - dA).normalized * 0.4f, centre }, 0.3f, 0.24f, 12);
                    m.Col(Tone.Steel).SweepTube(new List<Vector3> { centre, dB - (dB - centre).normalized * 0.4f }, 0.3f, 0.24f, 12);
                    m.Col(Tone.DarkSteel);                                                                // two cross-bolts on each joint's yoke, 90 degrees apart
                    // Yoke centres sit 0.25 in from each end; each gets one 0.64-long rod along x
                    // and one along y.
                    foreach (Vector3 yb in new[] { dA + (centre - dA).normalized * 0.25f, dB - (dB - centre).normalized * 0.25f }) {
                        m.Cyl(yb - V(0.32f, 0, 0), yb + V(0.32f, 0, 0), 0.07f, 6); m.Cyl(yb - V(0, 0.32f, 0), yb + V(0, 0.32f, 0), 0.07f, 6);
                    }
                    // The housing is still DarkSteel, the colour set before the yoke loop.
                    m.RBox(centre, V(0.8f, 0.6f, 0.4f), 0.08f);                                           // the centre bearing housing
                    m.Col(Tone.Rubber).Cyl(centre - V(0, 0, 0.15f), centre + V(0, 0, 0.15f), 0.42f, 10);  // the rubber cushion round it
                }).stands = 50;
        }

        /// <summary>
        /// The hub is drawn at x s·RailHi, at wheel height on the given axle z. When steer is set,
        /// a steering-arm box is added, offset 0.55 toward -z.
        /// </summary>
        static void Knuckle(AnatomyMesh m, float s, float z, bool steer) {
            Vector3 p = V(s * RailHi, WheelY, z);
            m.Col(Tone.Iron).RBox(p + V(-s * 0.1f, 0.1f, 0), V(0.45f, 1.7f, 0.65f), 0.12f, 2);     // the kingpin block
            m.Col(Tone.Steel).Lathe(p + V(s * 0.05f, 0, 0), Vector3.right * s, new[] { new Vector2(0, 0), new Vector2(0.62f, 0), new Vector2(0.62f, 0.12f), new Vector2(0.32f, 0.16f), new Vector2(0.30f, 0.45f), new Vector2(0, 0.45f) }, 16, false);
            m.Col(Tone.Chrome);
            // The hub axis is x, so the five studs (72° apart, radius 0.42) are laid out in the
            // y–z plane and run from 0.17 to 0.45 outboard.
            for (int i = 0; i < 5; i++) { float a = i / 5f * Mathf.PI * 2f; m.Cyl(p + V(s * 0.17f, Mathf.Cos(a) * 0.42f, Mathf.Sin(a) * 0.42f), p + V(s * 0.45f, Mathf.Cos(a) * 0.42f, Mathf.Sin(a) * 0.42f), 0.05f, 5); }   // the lug studs
            if (steer) m.Col(Tone.Iron).Box(p + V(-s * 0.15f, -0.25f, -0.55f), V(0.25f, 0.25f, 0.9f));
        }

        /// <summary>
        /// Two hollow arms run from pivots 1.25 ahead of and behind the axle z, at x s·3.5, and
        /// meet at the outer eye at s·5.9, 0.95 below where Strut puts its foot.
        /// </summary>
        static void LowerArm(AnatomyMesh m, float s, float z) {
            Vector3 jointA = V(s * 5.9f, -3.05f, z);
            Vector3 pivF = V(s * 3.5f, -2.45f, z + 1.25f);   // front pivot
            Vector3 pivR = V(s * 3.5f, -2.45f, z - 1.25f);   // rear pivot
            var ring = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.24f, 0.36f), 0.06f, 2);
            var inner = AnatomyMesh.RoundRect(Vector2.zero, new Vector2(0.16f, 0.28f), 0.03f, 2);
            var lt = m.Col(Tone.DarkSteel);
            lt.SweepHollow(new List<Vector3> { pivF, jointA }, ring, inner, null, true, Vector3.up);
            lt.SweepHollow(new List<Vector3> { pivR, jointA }, ring, inner, null, true, Vector3.up);
            m.Col(Tone.Rubber);
            // Each pivot's bush lies along z, 0.44 long.
            foreach (var p in new[] { pivF, pivR }) m.Cyl(p - V(0, 0, 0.22f), p + V(0, 0, 0.22f), 0.2f, 10, true);
            // the ball joint at the outboard eye
            m.Col(Tone.Steel).Lathe(jointA, Vector3.up, new[] { new Vector2(0f, -0.15f), new Vector2(0.2f, -0.12f), new Vector2(0.22f, 0.1f), new Vector2(0.1f, 0.35f), new Vector2(0f, 0.35f) }, 10, true);
        }

        /// <summary>
        /// Every length is a fraction of the eye-to-mount distance. For the front strut, outer
        /// (5.9, -2.1) and top (5.2, 1.9) give len ≈ 4.06; the can then ends near 2.23, and the rod
        /// starts at 50%, overlapping it.
        /// </summary>
        static void Strut(AnatomyMesh m, float s, float z, float top) {
            Vector3 outer = V(s * 5.9f, -2.1f, z);                             // on the arm's outer eye
            Vector3 inner = V(s * 5.2f, top, z);                               // the top mount
            Vector3 d = (inner - outer).normalized;
            float len = (inner - outer).magnitude;
            m.Col(Tone.Damper).Cyl(outer, outer + d * (len * 0.55f), 0.26f, 12, true);           // the gas can
            m.Col(Tone.Chrome).Cyl(outer + d * (len * 0.50f), inner, 0.09f);                     // the rod
            // The spring seat sits at 42% of len, just below where the coil starts at 46%. The
            // coil is 48% of len long, so it ends at 94%, short of the top rubber, which starts
            // 0.25 below the mount.
            m.Col(Tone.DarkSteel).Lathe(outer + d * (len * 0.42f), d, new[] { new Vector2(0, 0), new Vector2(0.78f, 0), new Vector2(0.78f, 0.08f), new Vector2(0, 0.08f) }, 16, false);
            m.Col(Tone.Spring).Coil(outer + d * (len * 0.46f), d, TyreHalf, 0.1f, 5f, len * 0.48f, 14);
            m.Col(Tone.Rubber).Lathe(inner - d * 0.25f, d, new[] { new Vector2(0, 0), new Vector2(0.7f, 0), new Vector2(0.6f, 0.25f), new Vector2(0, 0.25f) }, 16, false);     // the top rubber
            // the lower rubber mount
            m.Col(Tone.Rubber).Lathe(outer + d * (len * 0.55f), d, new[] { new Vector2(0.18f, 0), new Vector2(0.22f, 0.12f), new Vector2(0.18f, 0.24f), new Vector2(0.22f, 0.36f), new Vector2(0.14f, 0.50f) }, 10, false);
        }

        /// <summary>
        /// The shaft stops 0.5 short of each end point, and both boots point inward, from a along d
        /// and from b along -d.
        /// </summary>
        static void HalfShaft(AnatomyMesh m, Vector3 a, Vector3 b) {
            Vector3 d = (b - a).normalized;
            m.Col(Tone.Steel).Cyl(a + d * 0.5f, b - d * 0.5f, 0.13f, 8);
            m.Col(Tone.Rubber);
            // CV BOOTS at both ends.
            foreach (var (p, dir) in new[] { (a, d), (b, -d) }) {
                var rings = new List<Vector2>();
                // Seven rings alternate between 0.42 and 0.34 and shrink by 8% per step, so the
                // last one is 0.42 × 0.52 ≈ 0.22 at 0.72 along.
                for (int i = 0; i <= 6; i++) rings.Add(new Vector2((i % 2 == 0 ? 0.42f : 0.34f) * (1f - i * 0.08f), i * 0.12f));
                m.Lathe(p, dir, rings, 12, false);
            }
        }
    }
}
