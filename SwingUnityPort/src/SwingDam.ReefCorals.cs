/*
 * Builds procedural reef meshes: plate and table corals, staghorn, brain coral, sea fans, sea
 * whips, soft corals with rounded heads, and barrel and tube sponges. Each builder draws its
 * random values from a System.Random seeded with its own seed argument and appends vertices and
 * triangles to the SeaMesh it is given. Index bookkeeping is shared: a builder reads the mesh's
 * vertex count before adding a ring, then stitches rings with ReefBand, ReefBandSeam, ReefTriN or
 * ReefTriOut. Rings must therefore be appended in exactly the order those indices assume.
 * ReefTable stacks calls to ReefPlate, and ReefSoft calls ReefIco once for each head.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // Flat plate with visible side walls and a pointed bottom,
        // reads as a plate, not a pillow.
        private static void ReefPlate(SeaMesh m, Vector3 c, float R, float thick, float yBase, int seed, float minW, float alpha, float yaw)
        {
            // Two random phases and the per-slot lobe and colour draws come from this generator,
            // so a given seed always gives the same outline.
            System.Random k = new System.Random(seed);
            float pp = ReefRnd(k) * 6.28f;
            float qq = ReefRnd(k) * 6.28f;
            float[] lobe = new float[SchSlots];
            float[] cream = new float[SchSlots];
            // Per-slot radius scale: a base of 0.9 plus two-lobed and three-lobed sine waves and a
            // small jitter, so the edge is wavy but never drops far below 0.9·R.
            for (int q = 0; q < SchSlots; q++)
            {
                float a = yaw + q * 2f * Mathf.PI / ROut;
                lobe[q] = 0.9f + 0.09f * Mathf.Sin(2f * a + pp) + 0.06f * Mathf.Sin(3f * a + qq) + 0.05f * (ReefRnd(k) - 0.5f);
                cream[q] = 0.95f + 0.1f * ReefRnd(k);
            }
            float yTop = c.y;
            float yRim = 0.1f * R;
            // Depth of the pointed underside below the bottom ring, kept between 0.03 and 0.18·R.
            // Example: R=1, thick=0.06, yTop−yBase=0.5 gives 0.5−0.1−0.06−0.02=0.32, clamped to
            // 0.18.
            float rise = Mathf.Clamp(yTop - 0.1f * R - thick - yBase - 0.02f, 0.03f, 0.18f * R);
            int centre = ReefV(m, c, Vector3.up, RcOchre * 0.9f, alpha, c.x, c.z, 0f, 0f);
            // The loops below each emit SchSlots+1 vertices, repeating the first angle at the end
            // so the last strip closes without wrapping indices; lobe and cream use i % SchSlots
            // to match.
            int first = m.v.Count;
            for (int i = 0; i <= SchSlots; i++)
            {
                float a = yaw + i * 2f * Mathf.PI / ROut;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 at = c + radial * (FinSink * R * lobe[i % SchSlots]) + Vector3.up * (0.02f * R);
                ReefV(m, at, Vector3.up, RcOchre * cream[i % SchSlots], alpha, at.x, at.z, 0f, 0f);
            }
            int rim = m.v.Count;
            // Outer rim ring sits yRim below the centre with normals tilted outward, forming the
            // visible side wall between the top and the bottom ring.
            for (int i = 0; i <= SchSlots; i++)
            {
                float a = yaw + i * 2f * Mathf.PI / ROut;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 at = c + radial * (R * lobe[i % SchSlots]) - Vector3.up * yRim;
                ReefV(m, at, (radial * 0.55f + Vector3.up * 0.83f).normalized, Color.Lerp(RcOchre, RcRim, 0.8f) * 1.05f, alpha, at.x, at.z, 0f, 0f);
            }
            int bottom = m.v.Count;
            // Bottom ring is drawn 0.02 inside the rim and thick lower; its first texture
            // coordinate runs along the circumference instead of using world x.
            for (int i = 0; i <= SchSlots; i++)
            {
                float a = yaw + i * 2f * Mathf.PI / ROut;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 at = c + radial * (R * lobe[i % SchSlots] - 0.02f) - Vector3.up * (yRim + thick);
                ReefV(m, at, (radial * 0.55f - Vector3.up * 0.83f).normalized, RcRim * FinSink, alpha, i * (6.2831855f * R / ROut), 0f, 0f, 0f);
            }
            Vector3 apex = c - Vector3.up * (yRim + thick + rise);
            int pt = ReefV(m, apex, Vector3.down, RcOchre * 0.5f, alpha, apex.x, apex.z, 0f, 0f);
            // Six triangles per slot: a top fan from the centre, two strips top-to-rim, two strips
            // rim-to-bottom, and a fan down to the apex.
            for (int i = 0; i < SchSlots; i++)
            {
                ReefTriN(m, centre, first + i, first + i + 1);
                ReefTriN(m, first + i, rim + i + 1, first + i + 1);
                ReefTriN(m, first + i, rim + i, rim + i + 1);
                ReefTriN(m, rim + i, bottom + i + 1, rim + i + 1);
                ReefTriN(m, rim + i, bottom + i, bottom + i + 1);
                ReefTriN(m, bottom + i, pt, bottom + i + 1);
            }
            ReefNote(thick, minW);
            float ptr = Mathf.Max(SchAnthiasLen * R, ReefMinR(minW, 6));
            float ptY = apex.y + 0.04f;
            // A hexagonal pillar is added only when the apex tip stands more than 0.05 above
            // yBase, so a plate resting almost on its support gets none.
            if (ptY - yBase > 0.05f)
            {
                ReefFrame(Vector3.up, out Vector3 f, out Vector3 g);
                int topR = ReefRing(m, new Vector3(c.x, ptY, c.z), f, g, ptr, 6, RcOchre * 0.6f, alpha, 0f, 0f);
                // The base ring is 15% wider than the top ring, so the pillar flares toward its
                // footing.
                int botR = ReefRing(m, new Vector3(c.x, yBase, c.z), f, g, ptr * 1.15f, 6, RcOchre * 0.42f, alpha, ptY - yBase, 0f, 0f);
                ReefBand(m, topR, botR, 6);
                ReefNote(ReefWidth(ptr, 6), minW);
            }
        }

        // Table coral: stacked plates.
        private static void ReefTable(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, int tiers, float tall)
        {
            System.Random k = new System.Random(seed);
            // Tiers are clamped to 1–4; a non-positive tall falls back to 0.8·size for stacks and
            // 0.45·size for a single plate.
            tiers = Mathf.Clamp(tiers, 1, 4);
            if (tall <= 0f) tall = size * (tiers > 1 ? 0.8f : 0.45f);
            float thick = Mathf.Max(0.06f, minW);
            float R = size * 0.5f;
            float yBase = foot.y - 0.12f;
            float thin = R;
            Vector3 at = foot;
            for (int t = 0; t < tiers; t++)
            {
                // f runs 0→1 across the tiers. Example with three tiers: f=0, 0.5, 1 gives radii
                // R, 0.75R, 0.5R and tops at 0.42, 0.71 and 1.0 of tall above the foot.
                float f = tiers > 1 ? (float)t / (tiers - 1) : 0f;
                float r = R * Mathf.Lerp(1f, 0.5f, f);
                float yTop = foot.y + (tiers > 1 ? Mathf.Lerp(tall * 0.42f, tall, f) : tall);
                // Each upper tier shifts sideways by 0.3 of the previous plate's radius, in a
                // direction turned about 2.3 radians per tier, so the stack does not sit perfectly
                // concentric.
                if (t > 0)
                {
                    float a = yaw + t * 2.3f + ReefRnd(k) * 0.5f;
                    at += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (thin * 0.3f);
                }
                ReefPlate(hard, new Vector3(at.x, yTop, at.z), r, thick, yBase, seed * 13 + t, minW, alpha, yaw + t * FinSink);
                // The next plate's pillar starts just under this plate's top, so each upper plate
                // stands on the one below rather than reaching the ground.
                yBase = yTop - 0.04f;
                thin = r;
            }
        }

        private static void ReefStaghorn(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha)
        {
            System.Random k = new System.Random(seed);
            // Branch count rises from 10 to 15 as size moves from 0.6 toward YColRank, with
            // PaneCracksMost as the lower bound.
            int n = Mathf.Clamp(Mathf.RoundToInt(10f + 5f * Mathf.InverseLerp(0.6f, YColRank, size)), PaneCracksMost, 15);
            float knot = ReefMinR(minW, 3);
            // Radii never fall below multiples of ReefMinR(minW, 3), so even small colonies keep
            // the minimum width for three-sided tubes.
            float rRoot = Mathf.Max(0.026f + 0.02f * size, knot * 1.25f);
            float rKnot = Mathf.Max(rRoot * 0.8f, knot * 1.1f);
            float rTip = Mathf.Max(rRoot * 0.6f, knot);
            Color tip = Color.Lerp(RcCream, RcTip, 0.75f);
            for (int i = 0; i < n; i++)
            {
                // Successive branches are turned by about 2.4 radians plus jitter, and frac =
                // sqrt((i+0.5)/n) spreads the roots evenly over a disc instead of bunching them at
                // the centre.
                float yawI = yaw + i * 2.39996f + (ReefRnd(k) - 0.5f) * 0.5f;
                float frac = Mathf.Sqrt((i + 0.5f) / n);
                Vector3 radial = new Vector3(Mathf.Cos(yawI), 0f, Mathf.Sin(yawI));
                Vector3 root = foot + radial * (size * SchBaitLen * frac) - Vector3.up * 0.04f;
                // Outer branches lean further out: lean grows with frac, plus up to ±0.08 radians
                // of jitter.
                float lean = 0.12f + ShaftT * frac + (ReefRnd(k) - 0.5f) * 0.16f;
                Vector3 dir = (Vector3.up * Mathf.Cos(lean) + radial * Mathf.Sin(lean)).normalized;
                float len = size * (ShaftT + 0.12f * ReefRnd(k));
                Vector3 knee = root + dir * len;

                ReefFrame(dir, out Vector3 a, out Vector3 b);
                int r1 = ReefRing(hard, root, a, b, rRoot, 3, RcCream * 0.5f, alpha, 0f, 0f);
                int r2 = ReefRing(hard, knee, a, b, rKnot, 3, RcCream * 0.9f, alpha, len, 0f);
                ReefBand(hard, r1, r2, 3);

                // Two lateral branches off the knee, on opposite sides.
                float roll = ReefRnd(k) * 6.28f;
                // across is a random direction perpendicular to the trunk; the two side branches
                // go along +across and −across.
                Vector3 across = a * Mathf.Cos(roll) + b * Mathf.Sin(roll);
                for (int c = 0; c < 2; c++)
                {
                    float bl = ShaftT + 0.2f * ReefRnd(k);
                    Vector3 bd = (dir * Mathf.Cos(bl) + (c == 0 ? across : -across) * Mathf.Sin(bl) + Vector3.up * 0.3f).normalized;
                    float blen = size * (SearchLampR + 0.12f * ReefRnd(k));
                    Vector3 tipAt = knee + bd * blen;
                    // ta is a projected perpendicular to the branch direction. tb is flipped to
                    // lie on the same side as b, keeping the tip ring's winding consistent with
                    // the knee ring it is banded to.
                    Vector3 ta = (a - bd * Vector3.Dot(a, bd)).normalized;
                    Vector3 tb = Vector3.Cross(bd, ta).normalized;
                    if (Vector3.Dot(tb, b) < 0f) tb = -tb;
                    int rt = ReefRing(hard, tipAt, ta, tb, rTip, 3, tip, alpha, len + blen, 0f, 0f, YT4R);
                    ReefBand(hard, r2, rt, 3);
                    // Caps the three-vertex tip ring; this relies on the ring's vertices occupying
                    // rt, rt+1 and rt+2.
                    ReefTriOut(hard, rt, rt + 1, rt + 2, bd);
                }
            }
            ReefNote(ReefWidth(rTip, 3), minW);
        }

        private static void ReefBrain(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, float tall)
        {
            System.Random k = new System.Random(seed);
            bool big = size > YColRank;
            // Larger heads get 12 segments and 7 rings, smaller ones 8 and 6.
            int n = size > YColRank ? 12 : 8, rings = big ? 7 : 6;
            float rx = size * 0.5f;
            if (tall <= 0f) tall = rx * 0.9f;
            float pp = ReefRnd(k) * 6.28f, qq = ReefRnd(k) * 6.28f, w = ReefRnd(k) * 6.28f;
            Vector3 apex = foot + Vector3.up * tall;
            int top = ReefV(hard, apex, Vector3.up, RcOlive * 1.12f, alpha, 0f, 0f, 0f, 0f);
            Color gyre = Color.Lerp(RcOlive, RcPolyp, 0.75f);
            int lastStart = -1;
            for (int m = 1; m <= rings; m++)
            {
                // th runs from a small angle down to 1.6964601, slightly beyond π/2. cos(th) is
                // therefore negative on the last ring, which sits a little below the foot and
                // tucks the dome under.
                float th = m / (float)rings * 1.6964601f;
                float s = Mathf.Sin(th), c = Mathf.Cos(th);
                int start = hard.v.Count;
                float dr0 = 0f, dy0 = 1f;
                for (int i = 0; i <= n; i++)
                {
                    int ii2 = i % n;
                    float ang = yaw + ii2 * 2f * Mathf.PI / n;
                    // The closing vertex (i == n) reuses the first vertex's jitter and brightness,
                    // so the seam position and colour match exactly.
                    float dr = i == n ? dr0 : (ReefRnd(k) - 0.5f) * 0.05f;
                    float dy = i == n ? dy0 : 0.9f + 0.15f * ReefRnd(k);
                    if (i == 0) { dr0 = dr; dy0 = dy; }
                    float r = 0.9f + 0.1f * Mathf.Sin(3f * ang + pp + 1.2f * Mathf.Cos(2f * th + qq)) + 0.06f * Mathf.Sin(5f * ang - w) * s + dr;
                    Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    Vector3 at = foot + radial * (s * rx * r) + Vector3.up * (c * tall * (0.9f + 0.1f * r));
                    // The normal follows the gradient of an ellipsoid with radii rx and tall, so
                    // shading stays correct when the dome is squashed or stretched.
                    Vector3 nrm = (radial * (s / rx) + Vector3.up * (c / tall)).normalized;
                    // Upward-facing vertices are picked in a checkerboard over ring and segment to
                    // form the grooved pattern; vertices past th=1.3 on the underside are
                    // darkened.
                    bool lobeRing = nrm.y > 0.45f && ((m + ii2) & 1) == 0;
                    Color doom = lobeRing ? gyre : RcOlive * dy;
                    if (th > 1.3f) doom *= 0.55f;
                    ReefV(hard, at, nrm, doom, alpha, i * (6.2831855f * rx / n), th * rx, 0f, 0f, lobeRing ? 1.6f : 0f);
                }
                // The first ring fans to the apex; each later ring is stitched to the one before
                // it, so lastStart is always set before ReefBandSeam reads it.
                if (m == 1)
                {
                    for (int i = 0; i < n; i++) ReefTriN(hard, top, start + i, start + i + 1);
                }
                else
                {
                    ReefBandSeam(hard, lastStart, start, n);
                }
                lastStart = start;
            }
            // The bottom cap's centre is placed at 0.95 of the lowest ring's height and closes the
            // dome with triangles facing down.
            int bottom = ReefV(hard, foot + Vector3.up * (Mathf.Cos(1.6964601f) * tall * 0.95f), Vector3.down, RcOlive * 0.3f, alpha, 0f, 0f, 0f, 0f);
            for (int i = 0; i < n; i++) ReefTriOut(hard, bottom, lastStart + i, lastStart + i + 1, Vector3.down);
        }

        // Sea fan: a stem, three groups of ribs out from the hub, and a
        // membrane with a zigzag edge.
        private static void ReefFan(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, Color tint, float wide = 0, Vector3 grow = default)
        {
            System.Random k = new System.Random(seed);
            // A near-zero grow vector falls back to straight up. across is taken from the plane
            // spanned by g and the yaw direction, with a second candidate if those are almost
            // parallel.
            Vector3 g = grow.sqrMagnitude > 1e-6f ? grow.normalized : Vector3.up;
            Vector3 radial = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            Vector3 across = Vector3.Cross(g, radial);
            if (across.sqrMagnitude < 0.01f) across = Vector3.Cross(g, new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw)));
            across.Normalize();
            // nrm is perpendicular to the fan plane; every membrane vertex uses it, so the fan is
            // flat.
            Vector3 nrm = Vector3.Cross(across, g).normalized;
            float H = size;
            if (wide <= 0f) wide = 0.9f * H;
            float hubSet = 0.14f * H;
            float rho0 = H - hubSet;
            float aspect = wide * 0.5f / (0.72f * rho0);
            Vector3 hub = foot + g * hubSet;
            float phase = ReefRnd(k) * 6.28f;

            // Polar placement in the fan plane: th=0 points along g, and sideways offsets are
            // stretched by aspect so the fan is wide·0.5 across at 0.72 of rho0.
            Vector3 At(float th, float rho)
            {
                return hub + (across * (Mathf.Sin(th) * aspect) + g * Mathf.Cos(th)) * rho;
            }
            float Rho(float th)
            {
                // Radius shrinks toward the sides: at th=±1.1, ao=1 and the radius is 0.75·rho0.
                float ao = th / 1.1f;
                return rho0 * (1f - 0.25f * ao * ao);
            }
            float Sway(Vector3 at)
            {
                // Sway weight is the height fraction above the foot raised to 1.3: 0 at the foot
                // and 1 at height H.
                return Mathf.Pow(Mathf.Clamp01(Vector3.Dot(at - foot, g) / H), 1.3f);
            }
            void Edge(float aw, float ax, Color ay)
            {
                Vector3 az = At(aw, ax);
                ReefV(soft, az, nrm, ay, alpha, Vector3.Dot(az - hub, across), Vector3.Dot(az - hub, g), Sway(az), 0.45f, 0f, phase);
            }

            // zigN is 5, 6 or 7. Masking with int.MaxValue clears the sign bit, so a negative seed
            // still gives a non-negative remainder.
            int zigN = 5 + (seed & int.MaxValue) % 3;
            // Edge points span th from −1.1 to 1.1 in steps of d0. Example: zigN=5 gives d0=0.55
            // and zig≈0.1375.
            float d0 = 2.2f / (zigN - 1), zig = 0.25f * d0;
            float[] zth = new float[zigN], zrho = new float[zigN];
            for (int i = 0; i < zigN; i++)
            {
                zth[i] = -1.1f + i * d0 + (ReefRnd(k) - 0.5f) * 0.3f * d0;
                zrho[i] = Rho(zth[i]) * (0.9f + 0.1f * ReefRnd(k));
            }
            float knot = ReefMinR(minW, 3), bar = Mathf.Max(0.03f, knot * 1.3f), rod = Mathf.Max(0.022f, knot * 1.15f), seam = Mathf.Max(0.015f, knot);
            Color stem = tint * FinSink;
            ReefStick(soft, foot - g * 0.05f, hub, bar, bar * 0.9f, 3, stem * FinSink, stem, alpha, 0f, Sway(hub), phase, minW);
            // The ribs are split into three index ranges: [0,2), [2,zigN−2) and [zigN−2,zigN).
            // With zigN=5 the middle range holds one point and takes the direct-stick branch
            // below.
            int quarter = 2, three = zigN - 2;
            for (int q = 0; q < 3; q++)
            {
                int from = q == 1 ? quarter : (q == 0 ? 0 : three), to = q == 1 ? three : (q == 0 ? quarter : zigN);
                if (to - from == 1)
                {
                    Vector3 at = At(zth[from], zrho[from]);
                    ReefStick(soft, hub, at, rod, seam, 3, stem, stem * 1.1f, alpha, Sway(hub), Sway(at), phase, minW);
                    continue;
                }
                // For a group of several points, an elbow at the group's mean angle and 0.42 of
                // its mean radius carries the ribs, which then fan out to each edge point.
                float am = 0f, bm = 0f;
                for (int i = from; i < to; i++)
                {
                    am += zth[i];
                    bm += zrho[i];
                }
                am /= to - from;
                bm /= to - from;
                Vector3 elbow = At(am, 0.42f * bm);
                ReefStick(soft, hub, elbow, rod * 1.1f, rod, 3, stem, stem, alpha, Sway(hub), Sway(elbow), phase, minW);
                for (int i = from; i < to; i++)
                {
                    Vector3 at = At(zth[i], zrho[i]);
                    ReefStick(soft, elbow, at, rod, seam, 3, stem, stem * 1.1f, alpha, Sway(elbow), Sway(at), phase, minW);
                }
            }

            Color crease = tint;
            Color edge = tint * 1.2f;
            // The membrane is a single fan around this hub vertex, so every later Edge call must
            // be in angular order.
            int flap = ReefV(soft, hub, nrm, tint * 0.8f, alpha, 0f, 0f, Sway(hub), 0.45f, 0f, phase);
            int first = soft.v.Count;
            // Outline order: an inner crease, then for each point two tips flanking it, with a
            // lower crease between neighbours, then a final inner crease. That gives 2 + 2·zigN +
            // (zigN−1) vertices.
            Edge(zth[0] - 0.6f * d0, 0.55f * zrho[0], crease * 0.9f);
            for (int i = 0; i < zigN; i++)
            {
                Edge(zth[i] - zig, zrho[i] * 1.04f, edge);
                Edge(zth[i] + zig, zrho[i] * 1.04f, edge);
                if (i < zigN - 1) Edge(0.5f * (zth[i] + zth[i + 1]), 0.8f * Mathf.Min(zrho[i], zrho[i + 1]), crease);
            }
            Edge(zth[zigN - 1] + 0.6f * d0, 0.55f * zrho[zigN - 1], crease * 0.9f);
            int end = soft.v.Count - 1;
            // Triangles connect consecutive outline vertices to the hub, from first up to end.
            for (int i = first; i < end; i++) soft.Tri(flap, i, i + 1);
        }

        // Sea whip: a thin stalk that bends aside as it rises, capped at its tip.
        private static void ReefWhip(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, Color tint, Vector3 grow = default)
        {
            System.Random k = new System.Random(seed);
            Vector3 g = grow.sqrMagnitude > 1e-6f ? grow.normalized : Vector3.up;
            Vector3 radial = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // lean is 0.15–0.35. It is applied as lean·t², so the stalk stays upright low down and
            // bends mostly near the top.
            float lean = 0.15f + 0.2f * ReefRnd(k), roll0 = ReefRnd(k) * 6.28f;
            float knot = ReefMinR(minW, 3), r0 = Mathf.Max(0.03f, knot * 1.15f), r1 = Mathf.Max(0.027f, knot);
            ReefFrame(g, out Vector3 a, out Vector3 b);
            Vector3 root = foot - g * 0.05f;
            Vector3 dir = g;
            int prev = -1;
            for (int seg = 0; seg <= 4; seg++)
            {
                float t = seg / 4f;
                if (seg > 0)
                {
                    dir = (g + radial * (lean * t * t)).normalized;
                    root += dir * (size / 4f);
                    // After each bend the frame is re-orthogonalised against the new direction by
                    // projecting the previous a. This keeps the rings from twisting between
                    // segments.
                    a = (a - dir * Vector3.Dot(a, dir)).normalized;
                    b = Vector3.Cross(dir, a).normalized;
                }
                int cur = ReefRing(soft, root, a, b, Mathf.Lerp(r0, r1, t), 3, Color.Lerp(tint * 0.8f, tint * 1.25f, t), alpha, t * size, Mathf.Pow(t, 1.5f), 0f, 0f, roll0);
                if (prev >= 0) ReefBand(soft, prev, cur, 3);
                prev = cur;
            }
            // Caps the last three-vertex ring along the final direction; this relies on prev,
            // prev+1 and prev+2 being that ring's vertices.
            ReefTriOut(soft, prev, prev + 1, prev + 2, dir);
            ReefNote(ReefWidth(r1, 3), minW);
        }

        // Soft coral: a short stalk with a cluster of five rounded heads;
        // the sway grows with height.
        private static void ReefSoft(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, Color tint, Vector3 grow = default)
        {
            System.Random k = new System.Random(seed);
            Vector3 g = grow.sqrMagnitude > 1e-6f ? grow.normalized : Vector3.up;
            float Sw(Vector3 u)
            {
                return 0.6f * Mathf.Clamp01(Vector3.Dot(u - foot, g) / size);
            }
            ReefFrame(g, out Vector3 a, out Vector3 b);
            float phase = ReefRnd(k) * 6.28f;
            // The base radius is at least ReefMinR(minW, 5)/0.8, so the top ring at 0.8·rb still
            // meets the minimum radius.
            float rb = Mathf.Max(0.075f * size, ReefMinR(minW, 5) / 0.8f);
            float stemH = size * 0.42f;
            Vector3 root = foot - g * 0.04f;
            Vector3 mid = foot + g * (stemH * 0.5f);
            Vector3 top = foot + g * stemH;
            int low = ReefRing(soft, root, a, b, rb, 5, tint * 0.5f, alpha, 0f, 0f, 0f, 0f, phase);
            int midR = ReefRing(soft, mid, a, b, rb * 0.85f, 5, tint * FinSink, alpha, stemH * 0.5f, Sw(mid), 0f, 0f, phase);
            int topR = ReefRing(soft, top, a, b, rb * 0.8f, 5, tint * 0.85f, alpha, stemH, Sw(top), 0f, 0f, phase);
            ReefBand(soft, low, midR, 5);
            ReefBand(soft, midR, topR, 5);
            ReefNote(ReefWidth(rb * 0.8f, 5), minW);

            for (int h = 0; h < 5; h++)
            {
                Vector3 d = g;
                // Head 0 sits on the stalk along g. The other four are spaced a quarter turn apart
                // with jitter and tilted about 60° off g, since the weights are 0.5 and 0.87.
                if (h > 0)
                {
                    float s = yaw + h * 1.5707964f + (ReefRnd(k) - 0.5f) * 0.6f;
                    d = (g * 0.5f + (a * Mathf.Cos(s) + b * Mathf.Sin(s)) * 0.87f).normalized;
                }
                float r = size * (0.24f + 0.06f * ReefRnd(k)), ri = r * 0.72f;
                // Each head is pushed out along its direction by 0.75 of its radius, and the
                // central head is lifted a further 0.1·size.
                Vector3 at = top + d * (r * 0.75f) + (h == 0 ? g * (size * 0.1f) : Vector3.zero);
                ReefIco(soft, at, d, r, ri, tint, alpha, foot, g, size, phase);
            }
        }

        // Low-poly icosahedron head stretched along d, with sway rising with height.
        private static void ReefIco(SeaMesh m, Vector3 c, Vector3 d, float ra, float rc, Color tint, float alpha, Vector3 foot, Vector3 g, float size, float phase)
        {
            ReefFrame(d, out Vector3 a, out Vector3 b);
            int start = m.v.Count;
            for (int i = 0; i < 12; i++)
            {
                float dd, e, th;
                // Standard icosahedron layout: two poles and two five-vertex rings at ±1/√5 along
                // d and 2/√5 across, with the lower ring offset by 36°.
                if (i == 0) { dd = 1f; e = 0f; th = 0f; }
                else if (i == 11) { dd = -1f; e = 0f; th = 0f; }
                else if (i <= 5) { dd = 0.4472f; e = 0.8944f; th = (i - 1) * 1.2566f; }
                else { dd = -0.4472f; e = 0.8944f; th = (i - 6) * 1.2566f + 0.6283f; }
                Vector3 ring = a * Mathf.Cos(th) + b * Mathf.Sin(th);
                Vector3 at = c + d * (dd * ra) + ring * (e * rc);
                // As with the brain coral, the normal uses the ellipsoid gradient for radius ra
                // along d and rc across.
                Vector3 nrm = (d * (dd / ra) + ring * (e / rc)).normalized;
                float rim = i == 0 ? 1.3f : i <= 5 ? 1.05f : i == 11 ? 0.5f : FinSink;
                float wave = i == 0 ? 1.6f : i <= 5 ? 0.35f : 0f;
                float sway = 0.6f * Mathf.Clamp01(Vector3.Dot(at - foot, g) / size);
                ReefV(m, at, nrm, tint * rim, alpha, th * rc, (1f - dd) * ra, sway, 0f, wave, phase);
            }
            // 20 faces: five around the top pole, ten in the middle band and five around the
            // bottom pole.
            for (int i = 0; i < 5; i++)
            {
                int p = 1 + i, q = 1 + (i + 1) % 5;
                ReefTriN(m, start, start + p, start + q);
                ReefTriN(m, start + p, start + 6 + i, start + q);
                ReefTriN(m, start + q, start + 6 + i, start + 6 + (i + 1) % 5);
                ReefTriN(m, start + 11, start + 6 + (i + 1) % 5, start + 6 + i);
            }
        }

        // Barrel sponge.
        private static void ReefBarrel(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha)
        {
            System.Random k = new System.Random(seed);
            float rim2 = size, height = size * (FinSink + 0.1f * ReefRnd(k));
            float lip = Mathf.Max(PitHeight, minW);
            // Five rings: outer base, flared belly, rim, the same rim stepped inward by lip, and
            // the inner floor. Heights scale with size and radii with height.
            float[] ys = { -0.05f, 0.5f * rim2, rim2, rim2 - 0.015f, 0.45f * rim2 };
            float[] rs = { 0.3f * height, 0.5f * height, ShaftT * height, ShaftT * height - lip, 0.2f * height };
            float[] sl = { -0.2f, 0.1f, FinSink, FinSink, 0.5f };
            float[] brightness = { 0.6f, 1f, 1.25f, 0.6f, 0.35f };
            int prev = -1;
            for (int r = 0; r < 5; r++)
            {
                // Rings 3 and 4 form the inside of the barrel, so their normals point toward the
                // axis. Their second texture coordinate is offset by rim2 so the texture continues
                // over the lip.
                bool under = r >= 3;
                int start = hard.v.Count;
                for (int i = 0; i <= 8; i++)
                {
                    float a = yaw + i * 2f * Mathf.PI / 8f;
                    Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Only the belly and rim rings are fluted, alternating +6% and −5% radius on
                    // even and odd segments.
                    float flute = r == 1 || r == 2 ? 1f + ((i % 8) % 2 == 0 ? 0.06f : -0.05f) : 1f;
                    Vector3 at = foot + radial * (rs[r] * flute) + Vector3.up * ys[r];
                    Vector3 nrm = ((under ? -radial : radial) * (1f - Mathf.Abs(sl[r])) + Vector3.up * sl[r]).normalized;
                    ReefV(hard, at, nrm, RcMaroon * brightness[r], alpha, i * (Mathf.PI * height / 8f), ys[r] + (under ? rim2 : 0f), 0f, 0f);
                }
                if (r > 0) ReefBandSeam(hard, prev, start, 8);
                prev = start;
            }
            // The centre vertex at 0.43·size sits slightly below the inner floor ring at
            // 0.45·size, leaving a shallow dip at the bottom of the hollow.
            int top = ReefV(hard, foot + Vector3.up * (0.43f * rim2), Vector3.up, RcMaroon * SchBaitLen, alpha, 0f, 0f, 0f, 0f);
            for (int i = 0; i < 8; i++) ReefTriN(hard, top, prev + i, prev + i + 1);
            ReefNote(lip, minW);
        }

        // Tube sponge: five open pipes leaning outward from the foot, each
        // with a dark hollow.
        private static void ReefTubes(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha)
        {
            System.Random k = new System.Random(seed);
            for (int i = 0; i < 5; i++)
            {
                // Pipes are spread about 72° apart with jitter. Pipe 0 stands at the centre,
                // nearly upright and full length; the others sit 0.16·size out, lean 0.2–0.5
                // radians and are 0.6–0.95 of size long.
                float a = yaw + i * 1.2566f + (ReefRnd(k) - 0.5f) * 0.5f;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float lean = i == 0 ? 0.05f : 0.2f + 0.3f * ReefRnd(k);
                Vector3 dir = (Vector3.up * Mathf.Cos(lean) + radial * Mathf.Sin(lean)).normalized;
                float len = size * (i == 0 ? 1f : 0.6f + 0.35f * ReefRnd(k));
                // Radius is at least ReefMinR(minW, 5)/0.8, so the narrower base ring at 0.8·r
                // still meets the minimum radius.
                float r = Mathf.Max(size * 0.15f, ReefMinR(minW, 5) / 0.8f);
                Vector3 root = foot + radial * (i == 0 ? 0f : size * 0.16f) - dir * 0.04f;
                Vector3 tip = root + dir * len;
                ReefFrame(dir, out Vector3 tr, out Vector3 tq);
                int low = ReefRing(hard, root, tr, tq, r * 0.8f, 5, RcSponge * 0.6f, alpha, 0f, 0f, 0f, 0f);
                int high = ReefRing(hard, tip, tr, tq, r, 5, RcSponge * 1.1f, alpha, len, 0f, 0f, 0f, 0f);
                ReefBand(hard, low, high, 5);
                // A separate five-vertex lip ring at the tip has normals tilted inward, giving the
                // opening its own shading.
                int lip = hard.v.Count;
                for (int h = 0; h < 5; h++)
                {
                    float th = h * 1.2566f;
                    Vector3 to = tr * Mathf.Cos(th) + tq * Mathf.Sin(th);
                    ReefV(hard, tip + to * r, (dir - to * 0.6f).normalized, RcSponge * 0.45f, alpha, h * r, 0f, 0f, 0f);
                }
                // The hollow's floor is a dark vertex sunk len·ShaftT back inside the pipe; the
                // fan from it to the lip ring forms the visible cavity.
                int centre = ReefV(hard, tip - dir * (len * ShaftT), dir, RcSponge * 0.12f, alpha, 0f, r, 0f, 0f);
                for (int h = 0; h < 5; h++) ReefTriN(hard, centre, lip + h, lip + (h + 1) % 5);
                ReefNote(ReefWidth(r * 0.8f, 5), minW);
            }
        }
    }
}
