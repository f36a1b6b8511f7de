/*
 * Paints three per-cell ground fields on a 2-unit grid over the park (tint, wear amount and a
 * soil-kind index) from trees, benches, bins, lamps, paths, path-crossing shortcuts, the pond rim,
 * the boundary edge, boulders, knolls, sites, links and beds; MapFinish then bakes them into one
 * mipmapped texture and drops the buffers. BuildTurf lays an 8-unit turf grid that follows knoll
 * height, samples that texture through MapUV, and adds a collider where the ground rises.
 * PlanRocks draws outcrops and slabs from the shared seeded rng, and PaintMap's boulder pass reads
 * the resulting _rockRecs, so rocks must be planned before painting for that pass to do anything.
 * BuildRocks turns each slab into a deformed icosphere with a walk blocker, and the public Lend
 * methods build grass, gravel, leaf, trunk, crown and worn-grass materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        /// <summary>
        /// Each feature writes into the shared tint and wear buffers through MapEach callbacks,
        /// which receive a cell index and that cell's world x and z. Trees, benches, bins, lamps,
        /// rocks, knolls, sites, links and beds are read from lists that must already be filled.
        /// </summary>
        private static void PaintMap(ref SwingSeededRng rng)
        {
            // One noise seed for the whole pass, taken from the caller's stream; each feature XORs
            // a different constant into it, so the features get different noise patterns.
            uint sd = (uint)(rng.Next01() * 0xffff) + 17;

            foreach (var t in _treeRecs)
            {
                // Example: a crown of 10 gives cr 11.5; the shade tint is full inside 5.175 and
                // gone by 11.5, with a peak weight of 0.85.
                float cr = t.cr * 1.15f;
                float tr = t.tr;

                MapEach(
                    t.x,
                    t.z,
                    cr,
                    (i, x, z) =>
                    {
                        // Distance from the trunk centre drives three bands: shade tint, kind-3
                        // wear under the crown scaled by LampPostR and noise, and kind-0 wear in a
                        // ring just past the trunk.
                        float al = Mathf.Sqrt((x - t.x) * (x - t.x) + (z - t.z) * (z - t.z));

                        {
                            float b = 1f - Smooth01(cr * 0.45f, cr, al);
                            Tint(i, TintShade, b * 0.85f);

                            float c =
                                (1f - Smooth01(cr * 0.15f, cr * LampPostR, al))
                                * (0.18f + 0.30f * Noise(x / 4f, z / 4f, sd));
                            Wear(i, c, 3);
                            // The trampled ring is full out to tr + 0.6 and fades out by tr + 3.2
                            // plus 0.8 times noise; a trunk radius of 1 starts fading at 1.6.
                            float am = 1f - Smooth01(tr + 0.6f, tr + 3.2f + 0.8f * Noise(x / 2f, z / 2f, sd ^ 7U), al);
                            Wear(i, am * 0.92f, 0);
                        }
                    }
                );
            }

            foreach (var e in _benchRecs)
            {
                float c = Mathf.Cos(e.rot);
                float s = Mathf.Sin(e.rot);
                // The worn patch is centred 3.5 units from the bench along (sin rot, cos rot); rot
                // 0 puts it at (x, z + 3.5).
                float fx = e.x + (s * 3.5f);
                float fz = e.z + (c * 3.5f);
                MapEach(
                    fx,
                    fz,
                    11f,
                    (i, x, z) =>
                    {
                        float @as = x - fx;
                        float an = z - fz;
                        // Rotates the cell offset into the bench's frame so the ellipse turns with
                        // the bench.
                        float b = (@as * c - an * s);
                        float ao = (@as * s + an * c);

                        const float bx = 3.8f * 1.3f;
                        const float bz = 2.1f * 1.3f;
                        // Normalised ellipse measure with semi-axes 4.94 and 2.73: 0 at the
                        // centre, 1 on the rim. Example: a point 2.47 along the long axis gives
                        // 0.25, so wear is 0.75 times (0.7 + 0.3·noise).
                        float ap = (b * b) / (bx * bx) + (ao * ao) / (bz * bz);
                        if (ap >= 1f) return;
                        Wear(i, (1f - ap) * (0.7f + 0.3f * Noise(x / 2.5f, z / 2.5f, sd ^ 11U)), 0);
                    }
                );
            }

            foreach (var p in _binRecs)
            {
                MapEach(
                    p.x,
                    p.y,
                    5f,
                    (i, x, z) =>
                    {
                        float at = Mathf.Sqrt((x - p.x) * (x - p.x) + (z - p.y) * (z - p.y));
                        // Full wear out to 1.5 units, fading to none by 4.5, with LampPostTopR as
                        // the peak strength.
                        Wear(i, (1f - Smooth01(1.5f, 4.5f, at)) * LampPostTopR, 0);
                    }
                );
            }
            foreach (var p in LampPositions)
            {
                MapEach(
                    p.x,
                    p.y,
                    4f,
                    (i, x, z) =>
                    {
                        float aw = Mathf.Sqrt((x - p.x) * (x - p.x) + (z - p.y) * (z - p.y));
                        // Lamps leave a lighter patch: at most 0.4, fading between 1 and 3.5
                        // units.
                        Wear(i, (1f - Smooth01(1f, 3.5f, aw)) * 0.4f, 0);
                    }
                );
            }

            // When _rasterPaths is null, path edge wear is skipped, and PaintDesireLines returns
            // at once for the same reason.
            if (_rasterPaths != null)
            {
                foreach (var path in _rasterPaths)
                {
                    float halfW = path.width * 0.5f;
                    // Each consecutive point pair is one segment; segments over an opening get no
                    // wear, and the rest get a band reaching 3.2 units past the path's half-width
                    // at depth 0.42.
                    for (int i = 0; i + 1 < path.pts.Count; i++)
                    {
                        if (!SegmentOverOpening(path.pts[i], path.pts[i + 1], halfW))
                            WearLine(path.pts[i], path.pts[i + 1], halfW + 3.2f, 0.42f, sd ^ 0x31U);
                    }
                }
            }

            // The rng is passed by reference, so the number of draws the shortcuts take shifts
            // every random value the caller takes afterwards.
            PaintDesireLines(ref rng, sd);

            //  313. THE POND.
            if (_pondR > 0f)
            {
                // The pond outline is stretched 1.55 times along x; reach applies that stretch, a
                // 25% allowance and the 20-unit rim band. Example: radius 40 gives 97.5.
                float reach = _pondR * 1.55f * 1.25f + 20f;
                MapEach(
                    _pondX,
                    _pondZ,
                    reach,
                    (i, x, z) =>
                    {
                        // Dividing x by 1.55 maps the stretched pond back to a circle, so
                        // PondRadius can be asked for the rim at angle c.
                        float ax = (x - _pondX) / 1.55f;
                        float b = (z - _pondZ);
                        float c = Mathf.Atan2(b, ax);

                        float ellipse = Mathf.Sqrt((ax * ax) + b * b);
                        float pr = PondRadius(_pondR, c);
                        // The gap to the rim is measured in the squashed frame; multiplying by the
                        // stretch along that angle turns it back into world units, 1.55 times
                        // along x and 1 along z.
                        float dist = (ellipse - pr) * Mathf.Sqrt((1.55f * Mathf.Cos(c)) * (1.55f * Mathf.Cos(c))
                                                                  + Mathf.Sin(c) * Mathf.Sin(c));
                        // Only the band from the shoreline out to 22 units is painted; cells
                        // inside the pond are left alone.
                        if (dist < 0f || dist > 22f) return;

                        // Wet tint fades out between 6 and 22 units from the shore, kind-2 wear
                        // between 3 and 10.
                        Tint(i, TintWet, (1f - Smooth01(6f, 22f, dist)) * 0.8f);
                        Wear(i, (1f - Smooth01(3f, 10f, dist)) * (0.35f + 0.35f * Noise(x / 5f, z / 5f, sd ^ 0x77U)), 2);
                    }
                );
            }

            //  315. THE ESCARPMENT, all four sides.
            for (int j = 0; j < _mapH; j++)
                for (int i = 0; i < _mapW; i++)
                {
                    // Every cell is visited here because the band runs along the whole boundary;
                    // cell centres sit at 2-unit spacing, offset by half a cell.
                    float x = _x0 + (i + .5f) * 2f;
                    float z = _z0 + (j + .5f) * 2f;
                    // Distance to the nearest of the four edges, less 3.7. Example: the first
                    // column's centre is 1 unit in, giving −2.7, so it takes full shade (0.7) and
                    // full kind-3 wear (0.45); cells more than 15.7 units in are skipped.
                    float edgeD = Mathf.Min(
                        Mathf.Min(x - _x0, _x1 - x),
                        Mathf.Min(z - _z0, _z1 - z)) - 3.7f;
                    if (edgeD > 12f) continue;
                    int idx = j * _mapW + i;

                    Tint(idx, TintShade, (1f - Smooth01(2f, 12f, edgeD)) * 0.7f);
                    Wear(idx, (1f - Smooth01(0f, 4f, edgeD)) * 0.45f, 3);
                }

            //  316. THE BOULDERS' WORN ROUND.
            foreach (var r in _rockRecs)
                MapEach(
                    r.x,
                    r.z,
                    r.r + 10f,
                    (i, x, z) =>
                    {
                        // r is the outcrop's reach from PlanRocks, size plus 6; shade extends 9
                        // units past it and wear only 3.
                        float al = Mathf.Sqrt((x - r.x) * (x - r.x) + (z - r.z) * (z - r.z));

                        Tint(i, TintShade, (1f - Smooth01(r.r * 0.6f, r.r + 9f, al)) * 0.6f);
                        Wear(i, (1f - Smooth01(r.r * 0.5f, r.r + 3f, al)) * (0.3f + 0.4f * Noise(x / 3f, z / 3f, sd ^ 0x99U)), 3);
                    }
                );

            //  318. THE RISES' DRY TINT.
            foreach (var k in _knolls)
            {
                // Reach is 1.25 times the knoll's larger radius.
                float reach = Mathf.Max(k.rx, k.rz) * 1.25f;
                MapEach(
                    k.x,
                    k.z,
                    reach,
                    (i, x, z) =>
                    {
                        // Ground height as a fraction of this knoll's peak, with the divisor
                        // floored at 1; dry tint starts at 45% of the peak and reaches 0.6 at the
                        // top.
                        float al = KnollAt(x, z) / Mathf.Max(1f, k.h);
                        Tint(i, TintDry, Smooth01(.45f, 1f, al) * 0.6f);
                    }
                );
            }

            // SITE RESERVATIONS.
            foreach (var s in _sites)
            {
                // Only these five site kinds leave a worn round; every other kind, including the
                // rock sites PlanRocks adds, is passed over.
                if (s.what == "playground" || s.what == "carousel" || s.what == "gazebo"
                    || s.what == "cart" || s.what == "gate")
                {
                    // Gazebo wear is full out to 18, carts get a fixed 2 to 13 band regardless of
                    // r, and the rest fade from 0.72·r to r + 10. Example: a playground of r 20
                    // fades between 14.4 and 30 and is scanned out to 32.
                    float inner = s.what == "gazebo" ? 18f : s.what == "cart" ? 2f : s.r * 0.72f;
                    float outer = s.what == "cart" ? 13f : s.r + 10f;
                    MapEach(
                        s.x,
                        s.z,
                        outer + 2f,
                        (i, x, z) =>
                        {
                            float al = Mathf.Sqrt((x - s.x) * (x - s.x) + (z - s.z) * (z - s.z));
                            Wear(i, (1f - Smooth01(inner, outer, al)) * (0.2f + 0.25f * Noise(x / 4f, z / 4f, sd ^ 0x123U)), 0);
                        }
                    );
                }
            }

            //  321. THE LINKS. A strip mown between two attractions
            foreach (var l in _links)
                WearLine(l.a, l.b, l.half, 0.72f, sd ^ 0x4441U);
            //  322. THE BEDS' COVER
            foreach (var b in _bedRecs)
            {
                // Cell offsets are rotated by yaw into the bed's frame before the ellipse test
                // with radii rx and rz.
                float c = Mathf.Cos(b.yaw);
                float s = Mathf.Sin(b.yaw);
                MapEach(
                    b.x,
                    b.z,
                    Mathf.Max(b.rx, b.rz) + 2f,
                    (i, x, z) =>
                    {
                        float @as = x - b.x;
                        float an = z - b.z;
                        float ax = @as * c - an * s;
                        float b2 = @as * s + an * c;
                        // Normalised radius, 1 on the bed outline: kind-1 wear is full to 0.98 and
                        // gone by 1.12, and cells past 1.15 are skipped.
                        float al = Mathf.Sqrt((ax * ax) / (b.rx * b.rx) + (b2 * b2) / (b.rz * b.rz));
                        if (al > 1.15f) return;
                        Wear(i, 1f - Smooth01(0.98f, 1.12f, al), 1);
                    }
                );
            }
        }

        // Shortcuts worn across the corners where two paths cross.
        private static void PaintDesireLines(ref SwingSeededRng rng, uint sd)
        {
            // With no path list there are no crossings to consider.
            if (_rasterPaths == null) return;
            // made counts drawn shortcuts and gives each half its own noise seed: shortcut n uses
            // sd ^ (31n + 5) and sd ^ (31n + 6), e.g. 5 and 6, then 36 and 37.
            int made = 0;
            // Every unordered pair of different paths is tested segment against segment, so the
            // work grows with the product of their segment counts.
            for (int pa = 0; pa < _rasterPaths.Count; pa++)
                for (int pb = pa + 1; pb < _rasterPaths.Count; pb++)
                {
                    List<Vector2> ptsA = _rasterPaths[pa].pts;
                    List<Vector2> ptsB = _rasterPaths[pb].pts;
                    for (int ia = 0; ia + 1 < ptsA.Count; ia++)
                        for (int ib = 0; ib + 1 < ptsB.Count; ib++)
                        {
                            Vector2 cross;
                            if (!SegCross(ptsA[ia], ptsA[ia + 1], ptsB[ib], ptsB[ib + 1], out cross)) continue;
                            // Crossings near a keep-out, the course or an opening get no
                            // shortcuts.
                            if (InKeepOut(cross.x, cross.y, 10f) || CourseWithin(cross.x, cross.y, 6f)
                                || NearOpening(cross.x, cross.y, 30f)) continue;

                            Vector2 dirA = (ptsA[ia + 1] - ptsA[ia]).normalized;
                            Vector2 dirB = (ptsB[ib + 1] - ptsB[ib]).normalized;
                            // q picks one of the four corners at the crossing: bit 0 flips the
                            // direction along path A, bit 1 along path B.
                            for (int q = 0; q < 4; q++)
                            {
                                float signA = (q & 1) == 0 ? 1f : -1f;
                                float signB = (q & 2) == 0 ? 1f : -1f;
                                // Both run lengths, 20 + 35·Next01, are drawn before the 42% keep
                                // test, so a rejected corner still consumes three draws and the
                                // rng sequence depends on this order.
                                float runA = 20f + rng.Next01() * 35f;
                                float runB = 20f + rng.Next01() * 35f;
                                if (rng.Next01() > 0.42f) continue;

                                // from and to sit runA and runB from the crossing along each path;
                                // a shortcut whose midpoint lands on a path, near the pond or in a
                                // keep-out is dropped.
                                Vector2 from = cross + dirA * signA * runA;
                                Vector2 to = cross + dirB * signB * runB;
                                Vector2 mid = (from + to) * 0.5f;
                                if (PathWithin(mid.x, mid.y, 2f) || PondWithin(mid.x, mid.y, 4f)
                                    || InKeepOut(mid.x, mid.y, 0f)) continue;

                                Vector2 corner = cross + dirA * signA * runA * 0.5f + dirB * signB * runB * 0.5f;
                                Vector2 bend = Vector2.Lerp(mid, corner, 0.25f);
                                // Half-width 2.4 + 1.6·Next01 and depth 0.55 + 0.3·Next01 are
                                // drawn once, so both halves of a shortcut match.
                                float half = 2.4f + rng.Next01() * 1.6f;
                                float depth = 0.55f + rng.Next01() * 0.3f;
                                WearLine(from, bend, half, depth, sd ^ (uint)(made * 31 + 5));
                                WearLine(bend, to, half, depth, sd ^ (uint)(made * 31 + 6));
                                made++;
                            }
                        }
                }
        }

        /// <summary>
        /// Parametric intersection of segments ab and cd from 2D cross products, where tA and tB
        /// are the fractions along each. Near-parallel pairs, including collinear overlaps, report
        /// no crossing, while endpoints count. Example: a (0,0), b (2,0), c (1,−1), d (1,1) give
        /// den 4, tA = tB = 0.5 and at (1,0).
        /// </summary>
        private static bool SegCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 at)
        {
            // An out parameter must be set on every return path, so it starts at zero.
            at = default(Vector2);
            Vector2 ab = b - a;
            Vector2 cd = d - c;
            float den = ab.x * cd.y - ab.y * cd.x;
            if (Mathf.Abs(den) < 1e-5f) return false;
            Vector2 ac = c - a;
            float tA = (ac.x * cd.y - ac.y * cd.x) / den;
            float tB = (ac.x * ab.y - ac.y * ab.x) / den;
            if (tA < 0f || tA > 1f || tB < 0f || tB > 1f) return false;
            at = a + ab * tA;
            return true;
        }

        // The painted fields baked into the wear texture, once, after the last paint.
        private static void MapFinish()
        {
            // One pixel per grid cell, indexed j·_mapW + i like the painting buffers.
            var px = new Color32[_mapW * _mapH];
            // Order matters: each cell's _mapKind value 0 to 3 indexes this array.
            Color[] earth = { EarthDry, EarthSoil, EarthWet, EarthLitter };
            for (int j = 0; j < _mapH; j++)
                for (int i = 0; i < _mapW; i++)
                {
                    int idx = j * _mapW + i;
                    float x = _x0 + (i + .5f) * 2f;
                    float z = _z0 + (j + .5f) * 2f;
                    bool lawn = false;
                    // _surf is indexed with the map's own i and j; value 1 marks lawn, and cells
                    // beyond its size count as rough.
                    if (_surf != null && i < _surfW && j < _surfH)
                        lawn = _surf[j * _surfW + i] == 1;

                    // Broad dryness at a 110-unit scale and fine grain at 23 units use fixed
                    // seeds, so they do not change with the rng.
                    float dryness = Noise(x / 110f, z / 110f, 11329U);
                    float grain = Noise(x / 23f, z / 23f, 9632U);
                    // Lawn takes the lush-to-dry variation at 28% strength and rough at 50%: each
                    // tint is pulled toward white by 1 − strength, the two are blended by dryness,
                    // and the result multiplies the painted tint and a 0.96 + 0.08·grain
                    // brightness.
                    float strength = lawn ? 0.28f : 0.5f;
                    Color grass = new Color(_mapTint[idx * 3], _mapTint[idx * 3 + 1], _mapTint[idx * 3 + 2])
                                  * Color.Lerp(
                                      Color.Lerp(TintLush, Color.white, 1f - strength),
                                      Color.Lerp(TintDry, Color.white, 1f - strength),
                                      dryness)
                                  * (0.96f + grain * 0.08f);

                    Color seen = lawn ? LawnSeen : RoughSeen;
                    Color soil = earth[_mapKind[idx]];
                    // Soil is divided by the colour the surface is seen under, so a later multiply
                    // by that same colour gives back the soil colour.
                    Color bare = new Color(soil.r / seen.r, soil.g / seen.g, soil.b / seen.b);
                    // Wear 0 keeps the grass colour, and wear 1 gives bare soil.
                    Color col = Color.Lerp(grass, bare, _mapWear[idx]);
                    px[idx] = new Color32(Enc(col.r), Enc(col.g), Enc(col.b), 255);
                }

            // Mipmapped and trilinear for smooth blending at a distance, with clamp so samples at
            // the park edge do not wrap to the opposite side.
            _mapTex = new Texture2D(_mapW, _mapH, TextureFormat.RGBA32, true)
            {
                name = "ParkWearMap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            _mapTex.SetPixels32(px);
            // Apply(true, true) builds the mip chain and releases the CPU copy, so the texture
            // cannot be read or repainted afterwards.
            _mapTex.Apply(true, true);
            // The painting buffers are dropped here, so this must come after every paint pass and
            // cannot run twice, since it reads _mapTint.
            _mapTint = null;
            _mapWear = null;
            _mapKind = null;
        }

        private static byte Enc(float v)
        {
            // Stores 0.4 of each channel so that values up to 2.5 fit: 1.0 encodes as 102, 2.5 or
            // more as 255, and negatives as 0. The bare-soil division above can push channels past
            // 1.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 0.4f * 255f), 0, 255);
        }

        /// <summary>
        /// The grid steps 8 units from 2 units inside each edge, and the last row and column are
        /// clamped to the far edge, so they can be narrower. Example: a 100-unit span gives 13
        /// columns, and the last vertex column sits at 100 instead of 104.
        /// </summary>
        private static void BuildTurf(Transform root, List<Mesh> owned)
        {
            // Without a turf material nothing is built, not even the knoll collider.
            if (_turfMat == null) return;
            float xa = _x0 + 2f;
            float xb = _x1 - 2f;
            float za = _z0 + 2f;
            float zb = _z1 - 2f;
            int nx = Mathf.CeilToInt((xb - xa) / 8f);
            int nz = Mathf.CeilToInt((zb - za) / 8f);

            var verts = new List<Vector3>((nx + 1) * (nz + 1));
            var uvs = new List<Vector2>((nx + 1) * (nz + 1));
            var lift = new float[(nx + 1) * (nz + 1)];
            for (int r = 0; r <= nz; r++)
                for (int c = 0; c <= nx; c++)
                {
                    float x = Mathf.Min(xb, xa + c * 8f);
                    float z = Mathf.Min(zb, za + r * 8f);
                    float h = KnollAt(x, z);
                    lift[r * (nx + 1) + c] = h;
                    // Render vertices are raised by TurfLift over the ground height, and all
                    // positions are divided by U, as in BuildRocks.
                    verts.Add(new Vector3(x, _top + TurfLift + h, z) / U);
                    uvs.Add(MapUV(x, z));
                }

            var tris = new List<int>(nx * nz * 6);
            var knollTris = new List<int>(4096);
            for (int r = 0; r < nz; r++)
                for (int c = 0; c < nx; c++)
                {
                    int v00 = r * (nx + 1) + c;
                    int v10 = v00 + 1;
                    int v01 = v00 + (nx + 1);
                    int v11 = v01 + 1;
                    float qx0 = xa + c * 8f;
                    float qz0 = za + r * 8f;
                    float qx1 = Mathf.Min(xb, qx0 + 8f);
                    float qz1 = Mathf.Min(zb, qz0 + 8f);
                    // Quads near an opening (2-unit pad) are left out, as are quads whose four
                    // corners and centre all count as Covered.
                    if (QuadOverOpening(qx0, qx1, qz0, qz1, 2f)) continue;
                    if (Covered(qx0, qz0) && Covered(qx1, qz0) && Covered(qx0, qz1) && Covered(qx1, qz1)
                        && Covered((qx0 + qx1) * 0.5f, (qz0 + qz1) * 0.5f)) continue;

                    // The winding is v00, v01, v10 then v10, v01, v11; the knoll list repeats it,
                    // so both meshes face the same way.
                    tris.Add(v00);
                    tris.Add(v01);
                    tris.Add(v10);
                    tris.Add(v10);
                    tris.Add(v01);
                    tris.Add(v11);
                    // A quad counts as knoll ground when any corner is raised by more than 0.01.
                    if (lift[v00] > 0.01f || lift[v10] > 0.01f || lift[v01] > 0.01f || lift[v11] > 0.01f)
                    {
                        knollTris.Add(v00);
                        knollTris.Add(v01);
                        knollTris.Add(v10);
                        knollTris.Add(v10);
                        knollTris.Add(v01);
                        knollTris.Add(v11);
                    }
                }

            // 32-bit indices let grids past 65,535 vertices index correctly.
            var mesh = new Mesh { name = "ParkTurf_Mesh", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Vertices of skipped quads stay in the vertex list, but no triangle uses them.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // owned may be null; when it is given, it collects each mesh created here.
            owned?.Add(mesh);

            var turf = new GameObject("ParkTurf", typeof(MeshFilter), typeof(MeshRenderer));
            turf.transform.SetParent(root, false);
            turf.GetComponent<MeshFilter>().sharedMesh = mesh;
            turf.GetComponent<MeshRenderer>().sharedMaterial = _turfMat;

            if (knollTris.Count > 0)
            {
                // The collider keeps the render vertex order so the knollTris indices stay valid,
                // but it leaves out TurfLift, putting it at the ground height itself.
                var ground = new List<Vector3>(verts.Count);
                for (int v = 0; v < verts.Count; v++)
                    ground.Add(new Vector3(verts[v].x, (_top + lift[v]) / U, verts[v].z));

                var collider = new Mesh { name = "ParkKnolls_Collider", indexFormat = IndexFormat.UInt32 };
                collider.SetVertices(ground);
                collider.SetTriangles(knollTris, 0);
                collider.RecalculateBounds();
                owned?.Add(collider);

                var knolls = new GameObject("ParkKnolls");
                knolls.transform.SetParent(root, false);
                // The knoll object has a collider only and no renderer.
                knolls.AddComponent<MeshCollider>().sharedMesh = collider;
            }
        }

        private static bool Covered(float x, float z)
        {
            // Pond points count first; otherwise a point is covered when its 2-unit _surf cell is
            // 1. The int casts truncate toward zero, so a point up to 2 units before _x0 or _z0
            // still maps to cell 0.
            if (_pondR > 0f && IsInPond(x, z)) return true;
            if (_surf == null) return false;
            int i = (int)((x - _x0) / 2f);
            int j = (int)((z - _z0) / 2f);
            if (i < 0 || j < 0 || i >= _surfW || j >= _surfH) return false;
            return _surf[j * _surfW + i] == 1;
        }

        private static bool QuadOverOpening(float x0, float x1, float z0, float z1, float pad)
        {
            for (int i = 0; i < _openings.Count; i++)
            {
                SwingSubway.Rect2 o = _openings[i];
                // Each opening is grown by pad on every side and tested with strict inequalities,
                // so touching the padded edge does not count. Example: an opening at x 10 to 20
                // with pad 2 overlaps a quad at 21 to 29 but not one at 22 to 30.
                if (o.x1 + pad > x0 && o.x0 - pad < x1 && o.z1 + pad > z0 && o.z0 - pad < z1)
                    return true;
            }
            return false;
        }

        //  THE SLABS. Each outcrop is a centre and a handful of slabs, each with
        //  its own length, width, height and yaw.
        private static void PlanRocks(ref SwingSeededRng rng, List<Spot> trees)
        {
            // Both lists are rebuilt from scratch, while _sites is only appended to.
            _slabs.Clear();
            _rockRecs.Clear();
            int placed = 0;
            // Up to 400 candidates for at most 20 outcrops; the six draws of a candidate all
            // happen before any rejection, so each try advances the rng by the same amount until
            // one is placed.
            for (int tries = 0; tries < 400 && placed < 20; tries++)
            {
                // Centres keep 40 units from every edge; size is 26 + 46·Next01, yaw 0.35 +
                // 0.5·Next01 radians, and the slab count 3 + floor(5·Next01).
                float x = _x0 + 40f + rng.Next01() * (_w - 80f);
                float z = _z0 + 40f + rng.Next01() * (_d - 80f);
                float size = 26f + rng.Next01() * 46f;
                float yaw = 0.35f + rng.Next01() * 0.5f;
                int count = 3 + (int)(rng.Next01() * 5f);
                float reach = size + 6f;
                bool onKnoll = KnollAt(x, z) > 2f;
                float luck = rng.Next01();
                // Candidates on a knoll higher than 2 always pass this step; the others pass only
                // when luck is 0.35 or more.
                if (!onKnoll && luck < 0.35f) continue;
                if (!ClearFor(x, z, reach, true, 6f, 24f)) continue;

                bool nearTree = false;
                foreach (var t in trees)
                {
                    // 0.5625 is 0.75 squared, so any tree closer than three quarters of size
                    // rejects the outcrop.
                    if ((t.x - x) * (t.x - x) + (t.z - z) * (t.z - z) < size * size * 0.5625f)
                    {
                        nearTree = true;
                        break;
                    }
                }
                if (nearTree) continue;

                bool nearRock = false;
                foreach (var o in _rockRecs)
                {
                    // Outcrops keep both reaches plus 20 units apart.
                    float gap = reach + o.r + 20f;
                    if ((o.x - x) * (o.x - x) + (o.z - z) * (o.z - z) < gap * gap)
                    {
                        nearRock = true;
                        break;
                    }
                }
                if (nearRock) continue;

                float c = Mathf.Cos(yaw);
                float s = Mathf.Sin(yaw);
                for (int n = 0; n < count; n++)
                {
                    // Slabs scatter along the outcrop's yaw up to ±0.65·size and across it up to
                    // ±0.28·size; the first slab is 20% longer and can be taller, 3 to 10 against
                    // 3 to 8.
                    float along = (rng.Next01() * 2f - 1f) * size * 0.65f;
                    float across = (rng.Next01() * 2f - 1f) * size * 0.28f;
                    float len = size * (0.45f + rng.Next01() * 0.55f) * (n == 0 ? 1.2f : 1f);
                    _slabs.Add(new Slab
                    {
                        x = x + c * along - s * across,
                        z = z + s * along + c * across,
                        len = len,
                        wid = len * (0.35f + rng.Next01() * 0.3f),
                        hgt = 3f + rng.Next01() * (n == 0 ? 7f : 5f),
                        yaw = yaw + (rng.Next01() - 0.5f) * 0.3f,
                        dip = 0.12f + rng.Next01() * 0.25f,
                        sink = 0.35f + rng.Next01() * 0.25f,
                        seed = (int)(rng.Next01() * 1e6f),
                    });
                }
                // reach, size plus 6, becomes the outcrop radius that the spacing check above and
                // PaintMap's boulder pass use.
                _rockRecs.Add(new RockRec { x = x, z = z, r = reach });
                _sites.Add(new Site { what = "rock", x = x, z = z, r = reach });
                placed++;
            }
        }

        private static Material SchistMaterial()
        {
            // The grain texture is built either way, and a plain textured material is returned
            // when the triplanar shader is not found.
            Shader triplanar = Shader.Find("Swing/Triplanar");
            Texture2D grain = SchistTexture();
            if (triplanar == null)
                return Textured(Mat("ParkSchist", 8091759, 0.9f, 0f), grain);

            var mat = new Material(triplanar) { name = "ParkSchist", color = Rgb(9078654) };
            mat.SetTexture("_MainTex", grain);
            mat.SetFloat("_BumpScale", 0f);
            mat.SetFloat("_Tile", 2.2f);
            mat.SetFloat("_Glossiness", 0.16f);
            mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        private static Texture2D SchistTexture()
        {
            // The UnityEngine.Object bool test also treats a destroyed texture as missing, so in
            // that case it is rebuilt.
            if (_schist) return _schist;
            _schist = Build(
                "ParkSchistGrain",
                (x, y) =>
                {
                    // u and v are pixel coordinates divided by 128; the sine gives ten bands
                    // across that span in v, bent into waves by two layers of noise.
                    float u = x / 128f;
                    float v = y / 128f;
                    float warp = Noise(u * 3f, v * 3f, 23569U) * 2.2f + Noise(u * 9f, v * 9f, 467U) * 0.5f;
                    float band = 0.5f + 0.5f * Mathf.Sin((v * 10f + warp) * Mathf.PI * 2f);
                    float fleck = Noise(u * 40f, v * 26f, 1914U);
                    // Glints add 0.16 where the fine noise tops 0.86; rust appears only where its
                    // noise is above 0.5625 (0.9 / 1.6) and blends at most halfway toward the
                    // warmer colour.
                    float glint = Noise(u * 64f, v * 64f, 1249U) > 0.86f ? 0.16f : 0f;
                    float rust = Mathf.Clamp01(Noise(u * 2.2f, v * 2.2f, 2544U) * 1.6f - 0.9f);
                    float g = 0.62f + band * 0.18f + (fleck - 0.5f) * 0.16f + glint;
                    return Color.Lerp(
                        new Color(g, g * 0.99f, g * 0.95f),
                        new Color(g * 0.95f, g * 0.86f, g * 0.7f),
                        rust * 0.5f);
                }
            );
            return _schist;
        }

        private static void BuildRocks(Transform root, List<Mesh> owned)
        {
            // With no slabs there is no mesh and no blockers.
            if (_slabs.Count == 0) return;
            var verts = new List<Vector3>(_slabs.Count * 240);
            var tris = new List<int>(_slabs.Count * 240);
            UnitMesh ico = UnitIco();
            foreach (var slab in _slabs)
            {
                // Each slab's jitter stream comes from its own seed, so its shape does not depend
                // on the other slabs.
                var jitter = new SwingSeededRng((uint)(slab.seed * -1640531535 + 7));
                float c = Mathf.Cos(slab.yaw);
                float s = Mathf.Sin(slab.yaw);
                float tilt = Mathf.Tan(slab.dip);
                float ground = _top + KnollAt(slab.x, slab.z);

                var placed = new Vector3[ico.pts.Count];
                for (int v = 0; v < placed.Length; v++)
                {
                    Vector3 p = ico.pts[v];
                    // Per-vertex wobble of 0.82 + 0.36·Next01 roughens the outline.
                    float wobble = 0.82f + jitter.Next01() * 0.36f;
                    float lx = p.x * slab.len * 0.5f * wobble;
                    float lz = p.z * slab.wid * 0.5f * wobble;
                    float ly = p.y * slab.hgt * wobble;
                    // Rise above 55% of the height is compressed to 22%, which flattens the top.
                    // Example: hgt 10 and ly 9 give 5.5 + 3.5·0.22 = 6.27.
                    float flatten = slab.hgt * 0.55f;
                    if (ly > flatten) ly = flatten + (ly - flatten) * 0.22f;
                    // Next the slab tilts along its length by half of tan(dip), then sinks into
                    // the ground by sink·hgt.
                    ly += lx * tilt * 0.5f;
                    ly -= slab.hgt * slab.sink;
                    // The point is rotated by yaw about the slab centre, set on the ground height,
                    // and divided by U like the turf.
                    placed[v] = new Vector3(slab.x + lx * c - lz * s, ground + ly, slab.z + lx * s + lz * c) / U;
                }

                for (int t = 0; t < ico.tris.Count; t += 3)
                {
                    Vector3 pa = placed[ico.tris[t]];
                    Vector3 pb = placed[ico.tris[t + 1]];
                    Vector3 pc = placed[ico.tris[t + 2]];
                    // Triangles lying wholly more than 2 units below ground are dropped; y is
                    // multiplied back by U for this test.
                    if (pa.y * U < ground - 2f && pb.y * U < ground - 2f && pc.y * U < ground - 2f) continue;
                    // Each kept triangle gets its own three vertices, so no vertex is shared
                    // between faces.
                    int at = verts.Count;
                    verts.Add(pa);
                    verts.Add(pb);
                    verts.Add(pc);
                    tris.Add(at);
                    tris.Add(at + 1);
                    tris.Add(at + 2);
                }

                float half = Mathf.Max(slab.len, slab.wid) * 0.5f;
                // The blocker radius is 80% of half the longer side, and its height is the part
                // above ground plus 1. Example: hgt 6 with sink 0.5 gives 4.
                SwingWalkBlockers.Round(4, slab.x, ground, slab.z, half * 0.8f, slab.hgt * (1f - slab.sink) + 1f);
            }
            EmitMesh(root, "ParkRocks", verts, tris, SchistMaterial(), owned, true, true, null);
        }

        private static UnitMesh UnitIco()
        {
            // Built once and reused; BuildRocks copies its points into a new array and never
            // alters them.
            if (_unitIco != null) return _unitIco;
            var pts = new List<Vector3>();
            var tris = new List<int>();
            AddIco(pts, tris, Vector3.zero, 1f, 1f, 0f);
            _unitIco = new UnitMesh { pts = pts, tris = tris };
            return _unitIco;
        }

        public static Material LendGrass(string name, bool mown)
        {
            // Mown and rough grass differ in base colour and texture, and NightGreen gets the same
            // rgb with a factor of 1.
            int rgb = mown ? 6986316 : 5208637;
            return NightGreen(Textured(Mat(name, rgb, 1f, 0f), mown ? MownTexture() : GrassTexture()), rgb, 1f);
        }

        public static Material LendGrass(string name, int rgb)
        {
            return NightGreen(Textured(Mat(name, rgb, 1f, 0f), GrassTexture()), rgb, 1f);
        }

        public static Material LendGravel(string name, int rgb = 12102289)
        {
            return Textured(Mat(name, rgb, 0.98f, 0f), GravelTexture());
        }

        public static Material LendLeaf(string name, int k)
        {
            // k outside 0 to 2 is clamped, so k 5 uses the last colour.
            int rgb = new[] { 4287805, 5077571, 5932874 }[Mathf.Clamp(k, 0, 2)];
            return NightGreen(Mat(name, rgb, 1f, 0f), rgb, 0.5f);
        }

        public static Material LendTrunk(string name)
        {
            return Mat(name, 6771005, 1f, 0f);
        }

        public static Material LendCrown(string name, int kind)
        {
            // Kinds 4 and 3 each get their own colour and night factor, and every other kind
            // shares the third.
            int rgb = kind == 4 ? 15119300 : kind == 3 ? 9087324 : 6044219;
            float night = kind == 4 ? 0.4f : kind == 3 ? 0.5f : 0.35f;
            return NightGreen(Mat(name, rgb, 1f, 0f), rgb, night);
        }

        public static Material LendWornGrass(string name, bool mown, Texture2D map)
        {
            // Returns null when the surface shader or the map is missing, and also when MapGrass
            // returns none, so callers must handle null.
            if (_surfShader == null || map == null) return null;
            int rgb = mown ? 6986316 : 5208637;
            Material mat = MapGrass(name, rgb, mown ? MownTexture() : GrassTexture(), 1f);
            if (mat != null)
                mat.SetTexture("_MainTex", map);
            return mat;
        }
    }
}
