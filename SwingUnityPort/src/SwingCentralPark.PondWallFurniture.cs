/*
 * Builds the park's pond, lawns, boundary wall, trees and furniture as merged meshes, each handed
 * to EmitMesh along with the shared owned list. BuildPond stores the pond centre, radius and water
 * height in static fields. BuildLawns then places ovals clear of paths, the pond and openings and
 * keeps them in _rasterLawns. The wall, trees and furniture each test candidate spots with the
 * same helpers (NearOpening, PondWithin, PathWithin, TrunkNear) before adding geometry. All random
 * choices come from the seeded generators passed by ref, so the same seeds and call order give the
 * same park. Positions are worked out unscaled and divided by U as each vertex is added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        // A path sampled from a curve: n + 1 points at t = 0..1, with the given tag and width.
        static Path SampledPath(string tag, System.Func<float, Vector2> at, int n, float width)
        {
            // The curve is read at t = k / n, so n = 4 gives t = 0, 0.25, 0.5, 0.75 and 1, five
            // points in all. n must be at least 1.
            var p = new Path { tag = tag, width = width };
            for (int k = 0; k <= n; k++) p.pts.Add(at(k / (float)n));
            return p;
        }

        // ── The pond ─────────────────────────────────────────────────

        /// <summary>The pond: its place comes from the footprint (PondPlace, which the paths
        /// already steered round); a lobed water sheet at waterY, stretched 1.55 along x, in a
        /// stone rim. A pond whose water would lie over a subway opening is left out.</summary>
        static void BuildPond(Transform root, ref SwingSeededRng rng, float waterY, List<Mesh> owned,
            out float pondX, out float pondZ, out float pondR)
        {
            PondPlace(out pondX, out pondZ, out pondR);
            // The test radius widens pondR by 1.45 and by the 1.55 stretch along x. For example,
            // pondR 40 checks about 89.9 round the centre. A hit sets pondR to 0, which every
            // later step reads as no pond.
            if (NearOpening(pondX, pondZ, pondR * 1.45f * 1.55f)) pondR = 0f;
            // These fields are written before the early return, so when no pond is built, later
            // checks see radius 0.
            _pondX = pondX; _pondZ = pondZ; _pondR = pondR; _pondY = waterY;
            // The water material is made whether or not a pond follows, so PondWater is always
            // set.
            PondWater = Textured(Mat("ParkPond", 0x4C94B3, 0.05f, 0f), PondTexture());
            if (pondR <= 0f) return;
            const int Segs = 72;
            const float Rim = 4f;   // width of the stone edging (chosen)
            var wv = new List<Vector3>(Segs + 1); var wi = new List<int>(Segs * 3);
            var rv = new List<Vector3>(Segs * 2); var ri = new List<int>(Segs * 6);
            // Vertex 0 is the centre of the water fan, and ring vertex s sits at index 1 + s.
            wv.Add(new Vector3(pondX, waterY, pondZ) / U);
            for (int s = 0; s < Segs; s++)
            {
                // PondRadius gives the lobed radius at angle a. The cos term is scaled by 1.55,
                // making the outline an oval that is longer along x.
                float a = s * Mathf.PI * 2f / Segs, r = PondRadius(pondR, a);
                Vector2 dir = new Vector2(Mathf.Cos(a) * 1.55f, Mathf.Sin(a));
                wv.Add(new Vector3(pondX + dir.x * r, waterY, pondZ + dir.y * r) / U);
                // The rim's outer edge steps out Rim along the unit direction of the stretched
                // ray, so the band is 4 wide everywhere instead of growing with the stretch.
                Vector2 outward = dir.normalized * Rim;
                // Each segment adds two rim vertices. Index 2s is inner, just above the water at
                // its edge. Index 2s + 1 is outer, up at _top + 1.6, so the rim slopes from water
                // to ground.
                rv.Add(new Vector3(pondX + dir.x * r, waterY + 0.4f, pondZ + dir.y * r) / U);
                rv.Add(new Vector3(pondX + dir.x * r + outward.x, _top + 1.6f, pondZ + dir.y * r + outward.y) / U);
            }
            for (int s = 0; s < Segs; s++)
            {
                // n wraps to 0 on the last segment, closing the ring: with Segs 72, segment 71
                // joins ring vertex 72 back to ring vertex 1.
                int n = (s + 1) % Segs;
                // Clockwise seen from above, so the faces look up.
                wi.Add(0); wi.Add(1 + n); wi.Add(1 + s);
                int a0 = s * 2, a1 = n * 2;
                // Two triangles form the quad from inner s, inner n and their outer partners
                // (index + 1).
                ri.Add(a0); ri.Add(a1); ri.Add(a1 + 1); ri.Add(a0); ri.Add(a1 + 1); ri.Add(a0 + 1);
            }
            // Water UVs are x and z divided by 54, so the texture repeats every 54 units.
            EmitMesh(root, "ParkPond", wv, wi, PondWater, owned, false, false,
                (x, z) => new Vector2(x / 54f, z / 54f));
            EmitMesh(root, "ParkPondRim", rv, ri, Mat("ParkPondRim", 0x8C8577, 0.9f, 0f), owned, true, true);
        }

        // ── The lawns ────────────────────────────────────────────────

        /// <summary>Open lawns: lobed ovals laid where they cross no path, pond or opening
        /// and keep off each other, each a raised fan of mown grass at lawnY.</summary>
        static List<Lawn> BuildLawns(Transform root, float lawnY, ref SwingSeededRng rng, List<Mesh> owned)
        {
            var lawns = new List<Lawn>(12);
            // Every try draws all its values before any test, so a rejection never shifts the
            // values the next lawn gets.
            for (int tries = 0; tries < 80 && lawns.Count < 10; tries++)
            {
                // Width falls in 40..110 and depth in 36..92. The centre is drawn so the oval's
                // box stays 40 in from the park edges; Max(0, …) keeps the random span from going
                // negative. With _w 400 and w 60, x runs from _x0 + 70 to _x0 + 330.
                float w = 40f + rng.Next01() * 70f, d = 36f + rng.Next01() * 56f;
                float x = _x0 + 40f + w * 0.5f + rng.Next01() * Mathf.Max(0f, _w - 80f - w);
                float z = _z0 + 40f + d * 0.5f + rng.Next01() * Mathf.Max(0f, _d - 80f - d);
                // p1 and p2 are two random phases in 0..6.28 stored on the lawn for its lobed
                // outline.
                var lw = new Lawn { x = x, z = z, w = w, d = d, p1 = rng.Next01() * 6.28f, p2 = rng.Next01() * 6.28f };
                // reach takes the larger half-axis times 1.35 as the radius for the opening test,
                // with 6 more added for the pond.
                float reach = Mathf.Max(w, d) * 0.5f * 1.35f;
                if (NearOpening(x, z, reach) || PondWithin(x, z, reach + 6f)) continue;
                bool clear = true;
                for (int s = 0; s < 16 && clear; s++)
                {
                    // Sixteen outline points, one every 22.5°, each pushed 10% past the lobed
                    // radius, must all lie more than 3 from any path. The centre is tested after
                    // the loop.
                    float a = s * Mathf.PI / 8f, r = lw.R(a) * 1.1f;
                    if (PathWithin(x + Mathf.Cos(a) * w * 0.5f * r, z + Mathf.Sin(a) * d * 0.5f * r, 3f)) clear = false;
                }
                if (clear && PathWithin(x, z, 3f)) clear = false;
                // Overlap uses boxes grown to 0.7 of the summed sizes: two lawns 60 wide clash
                // unless their centres are at least 84 apart in x, or far enough apart in z.
                foreach (Lawn o in lawns)
                    if (Mathf.Abs(o.x - x) < (o.w + w) * 0.7f && Mathf.Abs(o.z - z) < (o.d + d) * 0.7f) { clear = false; break; }
                if (clear) lawns.Add(lw);
            }
            // When MapGrass gives null, a lent grass material is used and a null UV function is
            // passed to EmitMesh.
            _lawnMat = MapGrass("ParkLawn", 0x6A9A4C, MownTexture(), 1f);
            Material mat = _lawnMat != null ? _lawnMat : LendGrass("ParkLawn", true);
            const int Segs = 32;
            var v = new List<Vector3>(lawns.Count * (Segs + 1)); var t = new List<int>(lawns.Count * Segs * 3);
            foreach (Lawn lw in lawns)
            {
                // b is this lawn's centre index, so fan indices stay right as lawns append to one
                // shared list.
                int b = v.Count;
                v.Add(new Vector3(lw.x, lawnY, lw.z) / U);
                for (int s = 0; s < Segs; s++)
                {
                    float a = s * Mathf.PI * 2f / Segs, r = lw.R(a);
                    v.Add(new Vector3(lw.x + Mathf.Cos(a) * lw.w * 0.5f * r, lawnY, lw.z + Mathf.Sin(a) * lw.d * 0.5f * r) / U);
                }
                // The winding matches the pond's fan.
                for (int s = 0; s < Segs; s++) { t.Add(b); t.Add(b + 1 + (s + 1) % Segs); t.Add(b + 1 + s); }
            }
            EmitMesh(root, "ParkLawns", v, t, mat, owned, false, true,
                _lawnMat != null ? MapUV : (System.Func<float, float, Vector2>)null);
            // The list kept in _rasterLawns is the same object that is returned.
            _rasterLawns = lawns;
            return lawns;
        }

        // ── The wall ─────────────────────────────────────────────────

        /// <summary>The low stone wall round the park, 2 in from its edge, with piers every
        /// 48 and gaps at the gates and over subway openings.</summary>
        static void BuildWall(Transform root, List<Mesh> owned)
        {
            const float Inset = 2f, H = 4.2f, Thick = 2.4f, Seg = 12f;   // chosen: a knee-high wall
            var v = new List<Vector3>(2048); var t = new List<int>(4096);
            // Run lays one straight side as n boxes of about Seg length. side is 0 on the two
            // x-running sides; the _x0 and _x1 sides pass −1 and 1, and only those are checked
            // against gates.
            void Run(Vector2 a, Vector2 b, float side, bool alongZ)
            {
                float len = Vector2.Distance(a, b);
                // Rounding to whole pieces keeps the boxes end to end: a 500-long side gives n =
                // 42 and a step of about 11.9.
                int n = Mathf.Max(1, Mathf.RoundToInt(len / Seg));
                // Sides that run along z turn their boxes a quarter turn.
                float step = len / n, rot = alongZ ? Mathf.PI * 0.5f : 0f;
                for (int k = 0; k < n; k++)
                {
                    Vector2 c = Vector2.Lerp(a, b, (k + 0.5f) / n);
                    // A piece is tested by its midpoint, so a piece within 4 of an opening is left
                    // out and a gap is made.
                    if (NearOpening(c.x, c.y, 4f)) continue;
                    bool gate = false;
                    // A piece is dropped when its midpoint is within GateHalf plus half a step of
                    // a gate's z on this side, so the gap spans the gate even when a joint falls
                    // inside it.
                    if (alongZ)
                        foreach (GateRec g in _gateRecs)
                            if (g.side == side && Mathf.Abs(g.z - c.y) < GateHalf + step * 0.5f) { gate = true; break; }
                    if (gate) continue;
                    // Boxes stand on _top, centred at half their height. k also counts skipped
                    // pieces, so piers keep about 48 spacing across gaps, and a pier whose piece
                    // is skipped is not drawn.
                    AddBoxAt(v, t, new Vector3(c.x, _top + H * 0.5f, c.y) / U, new Vector3(step, H, Thick) / U, rot);
                    // A pier at every fourth joint.
                    if (k % 4 == 0)
                        AddBoxAt(v, t, new Vector3(c.x, _top + PierTop * 0.5f, c.y) / U, new Vector3(3.6f, PierTop, 3.6f) / U, rot);
                }
            }
            // The x-running sides span the full width, so at the corners they cross the z-running
            // ones.
            Run(new Vector2(_x0, _z0 + Inset), new Vector2(_x1, _z0 + Inset), 0f, false);
            Run(new Vector2(_x0, _z1 - Inset), new Vector2(_x1, _z1 - Inset), 0f, false);
            Run(new Vector2(_x0 + Inset, _z0), new Vector2(_x0 + Inset, _z1), -1f, true);
            Run(new Vector2(_x1 - Inset, _z0), new Vector2(_x1 - Inset, _z1), 1f, true);
            EmitMesh(root, "ParkWall", v, t, Mat("ParkWall", 0x7D776B, 0.92f, 0f), owned, true, true);
        }

        // ── The trees ────────────────────────────────────────────────

        /// <summary>The first trees: elms in a row on both edges of the Mall and trees set
        /// back from the walks; then the rest of the park grows round them (GrowMore), the
        /// outcrops are planned among them, and trunks and crowns are drawn.</summary>
        static void BuildTrees(Transform root, ref SwingSeededRng rng, List<Vector2> allPts, List<Lawn> lawns,
            float pondX, float pondZ, float pondR, float mallX, float mallZ0, float mallZ1,
            List<Mesh> owned, ref SwingSeededRng citeRng)
        {
            // tv and ti collect every trunk. cv and ci hold one crown list per tree kind 0, 1 and
            // 2, each emitted with its own leaf material.
            var tv = new List<Vector3>(8192); var ti = new List<int>(16384);
            var cv = new List<List<Vector3>> { new List<Vector3>(8192), new List<Vector3>(8192), new List<Vector3>(4096) };
            var ci = new List<List<int>> { new List<int>(16384), new List<int>(16384), new List<int>(8192) };
            var old = new List<Spot>(256);
            // Clearing first means trunks from an earlier build do not stay in the grid.
            _trunkGrid.Clear();
            // The Mall's elms stand on its two edges, NorthHalf from the centre line, where
            // GrowMore looks for them to arch a limb over the walk.
            for (float z = mallZ0; z <= mallZ1 + 0.01f; z += 24f)
                foreach (float side in Sides)
                {
                    // A spot's three draws come before any test, so a skipped spot uses up the
                    // same values as a kept one.
                    float h = 30f + rng.Next01() * 8f, s = 0.9f + rng.Next01() * 0.2f, yaw = rng.Next01() * 6.28f;
                    float x = mallX + side * NorthHalf;
                    if (NearOpening(x, z, 12f) || PondWithin(x, z, 9f) || InKeepOut(x, z, 6f) || TrunkNear(x, z, 12f)) continue;
                    AddTree(1, x, z, h, s, yaw, tv, ti, cv, ci);
                    // old records each first tree with its kind; GrowMore and PlanRocks work from
                    // it.
                    old.Add(new Spot { x = x, z = z, h = h, s = s, k = 1 });
                }
            // Trees set back from the walks, every sixth path point, on a side of its own.
            for (int i = 0; allPts != null && i < allPts.Count; i += 6)
            {
                // A spot is thrown 20..34 from the path point in a random direction.
                float ang = rng.Next01() * 6.28f, d = 20f + rng.Next01() * 14f;
                float pick = rng.Next01(), s = 0.8f + rng.Next01() * 0.4f, h = 26f + rng.Next01() * 24f, yaw = rng.Next01() * 6.28f;
                float x = allPts[i].x + Mathf.Cos(ang) * d, z = allPts[i].y + Mathf.Sin(ang) * d;
                // Kind 0 below 0.45, kind 1 below 0.85, else kind 2: about 45%, 40% and 15%.
                int k = pick < 0.45f ? 0 : pick < 0.85f ? 1 : 2;
                // half is the crown half-size passed to TreeOk, scaled by s. Kind 1 with s 1.1
                // gives 12.1.
                float half = (k == 0 ? GateHalf : k == 1 ? 11f : 9f) * s;
                if (!TreeOk(x, z, half, 24f, false)) continue;
                AddTree(k, x, z, h, s, yaw, tv, ti, cv, ci);
                old.Add(new Spot { x = x, z = z, h = h, s = s, k = k });
            }
            // GrowMore gets the same vertex and index lists and the root, so the trunk and crown
            // meshes are emitted only after it and PlanRocks.
            GrowMore(root, ref rng, old, mallX, mallZ0, mallZ1, tv, ti, cv, ci, owned);
            PlanRocks(ref citeRng, old);
            EmitMesh(root, "ParkTrunks", tv, ti, LendTrunk("ParkTrunk"), owned, true, false);
            for (int k = 0; k < 3; k++)
                EmitMesh(root, "ParkCrowns" + k, cv[k], ci[k], LendLeaf("ParkLeaf" + k, k), owned, true, false);
            Debug.Log($"[SWING] park · {old.Count} first trees ({lawns?.Count ?? 0} lawns kept clear), {_treeRecs.Count} in all");
        }

        // ── The furniture ────────────────────────────────────────────

        /// <summary>Lamp posts along the drives and walks, benches facing the walks and the
        /// pond, and a bin beside every third bench. The posts and heads are drawn as shared
        /// meshes whose per-lamp slices can be felled and darkened (BindLampPosts).</summary>
        static void BuildFurniture(Transform root, ref SwingSeededRng rng, List<Path> paths,
            float pondX, float pondZ, float pondR, List<Mesh> owned, ref SwingSeededRng citeRng)
        {
            // lamps grows while paths are walked, and Bench reads it. A bench must stand 8 from
            // every lamp already placed.
            var lamps = new List<Vector2>(128);
            // A spot is rejected within 8 of the park edge, near an opening (r + 4), in a keep-out
            // or course, in or near the pond, within 1 of a path, or near a trunk.
            bool Free(float x, float z, float r)
            {
                if (x < _x0 + 8f || x > _x1 - 8f || z < _z0 + 8f || z > _z1 - 8f) return false;
                if (NearOpening(x, z, r + 4f) || InKeepOut(x, z, r) || CourseWithin(x, z, r)) return false;
                if (IsInPond(x, z) || PondWithin(x, z, r + 2f) || PathWithin(x, z, 1f) || TrunkNear(x, z, r + 3f)) return false;
                return true;
            }
            // Squared distances are compared, so no square root is taken.
            bool NearAny(List<Vector2> list, float x, float z, float r)
            {
                foreach (Vector2 p in list) if ((p.x - x) * (p.x - x) + (p.y - z) * (p.y - z) < r * r) return true;
                return false;
            }
            void Bench(float x, float z, float fx, float fz)
            {
                if (!Free(x, z, 4f) || NearAny(lamps, x, z, 8f)) return;
                // 144 is 12 squared, so benches, pond benches included, keep at least 12 apart.
                foreach (BenchRec o in _benchRecs) if ((o.x - x) * (o.x - x) + (o.z - z) * (o.z - z) < 144f) return;
                // rot is the yaw of the facing direction (fx, fz), measured from +z.
                float rot = Mathf.Atan2(fx, fz);
                _benchRecs.Add(new BenchRec { x = x, z = z, rot = rot });
                // The count covers all kept benches, so every third kept bench tries for a bin;
                // the bin is dropped if its spot isn't free.
                if (_benchRecs.Count % 3 == 0)
                {
                    // The bin stands beside the bench, along its length.
                    Vector2 bin = new Vector2(x + Mathf.Cos(rot) * 6f, z - Mathf.Sin(rot) * 6f);
                    if (Free(bin.x, bin.y, 1.5f)) _binRecs.Add(bin);
                }
            }
            if (paths != null)
                foreach (Path p in paths)
                {
                    // Any tag but "foot" counts as a drive. Drives get lamps and a bench every 46;
                    // foot walks get only benches, every 64.
                    bool drive = p.tag != "foot";
                    // walked is the distance to the start of the current leg. nextLamp and
                    // nextBench are the distances at which the next one falls due, starting at 20
                    // and at a random 10..30.
                    float half = p.width * 0.5f, walked = 0f, nextLamp = 20f, nextBench = 10f + rng.Next01() * 20f;
                    int flip = 0;
                    for (int i = 0; i + 1 < p.pts.Count; i++)
                    {
                        Vector2 a = p.pts[i], b = p.pts[i + 1];
                        float leg = Vector2.Distance(a, b);
                        // Zero-length legs are skipped before dividing by leg.
                        if (leg < 1e-4f) continue;
                        // n is the right-hand normal: along (1, 0) gives n (0, −1).
                        Vector2 along = (b - a) / leg, n = new Vector2(along.y, -along.x);
                        while (drive && nextLamp <= walked + leg)
                        {
                            // flip alternates sides on every try, kept or not. Lamps stand half +
                            // 3 off the centre line, so a path 10 wide puts them 8 out. A lamp
                            // falls due every 70 and is kept only if 30 clear of the others.
                            Vector2 c = a + along * (nextLamp - walked) + n * ((flip++ & 1) == 0 ? 1f : -1f) * (half + 3f);
                            if (Free(c.x, c.y, 2f) && !NearAny(lamps, c.x, c.y, 30f)) lamps.Add(c);
                            nextLamp += 70f;
                        }
                        while (nextBench <= walked + leg)
                        {
                            float side = rng.Next01() < 0.5f ? 1f : -1f;
                            // The bench stands half + 5 to one side and faces back across the
                            // path.
                            Vector2 c = a + along * (nextBench - walked) + n * side * (half + 5f);
                            Bench(c.x, c.y, -n.x * side, -n.y * side);
                            nextBench += drive ? 46f : 64f;
                        }
                        walked += leg;
                    }
                }
            // Benches round the pond, facing the water.
            for (float a = 0f; pondR > 0f && a < Mathf.PI * 2f; a += 0.45f)
            {
                // Pond benches stand 12 beyond the lobed edge, one try every 0.45 radians (14
                // round the circle), with x stretched by 1.55 like the water.
                float rr = PondRadius(pondR, a) + 12f;
                float x = pondX + Mathf.Cos(a) * rr * 1.55f, z = pondZ + Mathf.Sin(a) * rr;
                // Each faces the pond centre.
                Vector2 f = new Vector2(pondX - x, pondZ - z).normalized;
                Bench(x, z, f.x, f.y);
            }

            // Posts and heads, one vertex slice per lamp.
            var pv = new List<Vector3>(lamps.Count * 24); var pi = new List<int>(lamps.Count * 60);
            var hv = new List<Vector3>(lamps.Count * 12); var hi = new List<int>(lamps.Count * 60);
            // Each list gets a lamp's first vertex index plus a final total, so lamp k's slice
            // runs from V0[k] to V0[k + 1].
            var postV0 = new List<int>(lamps.Count + 1); var headV0 = new List<int>(lamps.Count + 1);
            foreach (Vector2 l in lamps)
            {
                postV0.Add(pv.Count); headV0.Add(hv.Count);
                Vector3 foot = new Vector3(l.x, _top, l.y);
                AddTaper(pv, pi, foot / U, (foot + Vector3.up * LampPostH) / U, LampPostR / U, LampPostTopR / U, 8);
                // A plinth at the foot and a cap at the top join the tapered post.
                AddBox(pv, pi, (foot + Vector3.up * 0.4f) / U, new Vector3(2.2f, 0.8f, 2.2f) / U);
                AddBox(pv, pi, (foot + Vector3.up * (LampPostH + 0.3f)) / U, new Vector3(1.6f, 0.6f, 1.6f) / U);
                AddIco(hv, hi, (foot + Vector3.up * LampGlobeY) / U, LampGlobeR / U, 1f, 0f);
            }
            postV0.Add(pv.Count); headV0.Add(hv.Count);
            EmitMesh(root, "ParkLampPosts", pv, pi, Mat("ParkLampPost", 0x22262A, 0.62f, 0.42f), owned, true, true);
            Material lit = Mat("ParkLampGlobeLit", 0xFFE2A8, 0.3f, 0f);
            // The emission keyword must be on for the emission colour to show.
            lit.EnableKeyword("_EMISSION");
            lit.SetColor("_EmissionColor", LanternNight);
            _headDarkMat = Mat("ParkLampGlobeDark", 0xA8A496, 0.3f, 0f);
            EmitMesh(root, "ParkLampHeads", hv, hi, lit, owned, false);
            // The dark mesh gets its own copy of the vertices but shares the index list.
            EmitMesh(root, "ParkLampHeadsDark", new List<Vector3>(hv), hi, _headDarkMat, owned, false);
            Transform litT = root.Find("ParkLampHeads"), darkT = root.Find("ParkLampHeadsDark");
            // If either head object isn't found, the per-lamp state is cleared instead.
            _headLit = litT != null ? litT.GetComponent<MeshFilter>().sharedMesh : null;
            _headDark = darkT != null ? darkT.GetComponent<MeshFilter>().sharedMesh : null;
            if (_headLit != null && _headDark != null)
            {
                _headV0 = headV0.ToArray();
                // _headRest keeps the rest positions. _headLitV and _headDarkV are working copies
                // edited per lamp, and _headFelled marks lamps by their index.
                _headRest = _headLit.vertices;
                _headTris = _headLit.triangles;
                _headBounds = _headLit.bounds;
                _headLitV = (Vector3[])_headRest.Clone();
                _headDarkV = (Vector3[])_headRest.Clone();
                _headFelled = new bool[lamps.Count];
                // Lit heads show; the dark copies start collapsed.
                for (int k = 0; k < lamps.Count; k++) Show(_headDarkV, k, false);
                _headDark.SetVertices(_headDarkV);
                // The lit mesh's bounds are set so the dark mesh keeps the full extent instead of
                // that of its collapsed vertices.
                _headDark.bounds = _headBounds;
            }
            else { _headV0 = null; _headTris = null; _headFelled = null; }
            // BindLampPosts gets each lamp's post slice start and the lamp positions.
            BindLampPosts(root, postV0, lamps);
            LampPositions = lamps;

            // Benches: two slats, a back and iron ends; bins as short tapered drums.
            var bv = new List<Vector3>(_benchRecs.Count * 48); var bi = new List<int>(_benchRecs.Count * 180);
            var iv = new List<Vector3>(_benchRecs.Count * 32); var ii = new List<int>(_benchRecs.Count * 72);
            foreach (BenchRec b in _benchRecs)
            {
                Vector3 c = new Vector3(b.x, _top, b.z);
                // back points behind the seat, opposite the facing direction. len is at right
                // angles to it, along the bench; the bin offset uses the same axis.
                Vector3 back = new Vector3(-Mathf.Sin(b.rot), 0f, -Mathf.Cos(b.rot));
                Vector3 len = new Vector3(Mathf.Cos(b.rot), 0f, -Mathf.Sin(b.rot));
                // The seat board is 10 long at 2.9 up; the backrest sits 1.7 behind and 4.6 up;
                // iron ends stand at ±4.4 along the length.
                AddBoxAt(bv, bi, (c + Vector3.up * 2.9f) / U, new Vector3(10f, 0.35f, 3f) / U, b.rot);
                AddBoxAt(bv, bi, (c + back * 1.7f + Vector3.up * 4.6f) / U, new Vector3(10f, 2.4f, 0.35f) / U, b.rot);
                foreach (float e in Sides)
                    AddBoxAt(iv, ii, (c + len * e * 4.4f + Vector3.up * 1.6f) / U, new Vector3(0.4f, 3.2f, 3.2f) / U, b.rot);
            }
            foreach (Vector2 p in _binRecs)
            {
                Vector3 foot = new Vector3(p.x, _top, p.y);
                // Bins are 4.2-tall drums widening from 1.1 to 1.3, added to the iron mesh.
                AddTaper(iv, ii, foot / U, (foot + Vector3.up * 4.2f) / U, 1.1f / U, 1.3f / U, 8);
            }
            EmitMesh(root, "ParkBenches", bv, bi, Mat("ParkBenchWood", 0x6B4A2E, 0.85f, 0f), owned, true, true);
            EmitMesh(root, "ParkBenchIron", iv, ii, Mat("ParkBenchIron", 0x22262A, 0.62f, 0.42f), owned, true, true);
            Debug.Log($"[SWING] park · {lamps.Count} lamps, {_benchRecs.Count} benches, {_binRecs.Count} bins");
        }
    }
}
