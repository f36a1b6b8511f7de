/*
 * Builds the developed park's furnishings: carts, fingerposts, drinking fountains, rowing boats,
 * hedges and trees. Most builders add geometry to shared static kits such as _kColour, _kIron,
 * _kStone and _kSolid, or to per-kind vertex lists, and register walk blockers as they go.
 * BuildDeveloped sets the call order: DevMaterials and BuiltBegin first, then each builder, then
 * BuiltEmit to turn the kits into objects under root, then the surface map and the life
 * components. BuildBoats is the exception: it emits its own two boat groups. AddTree records each
 * trunk in a 40-unit grid so that TreeOk can keep later trees a set distance apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
            /// <summary>
            /// Builds one cart per record in _cartRecs in a local frame. fwd and side are unit axes
            /// turned by r.yaw, and L(a, t, s) maps offsets along, up and across onto world points
            /// above the ground height gy. Each cart gets a body, a top band, a glass block, two
            /// wheels, a push handle, a side panel, an eight-panel umbrella, a glow cube, and an
            /// invisible solid box with a matching walk blocker.
            /// </summary>
            static void BuildCarts()
            {
                var tops = new[] { new Color(0.2f, 0.42f, 0.3f), new Color(0.62f, 0.14f, 0.12f),
                                   new Color(0.18f, 0.3f, 0.52f), new Color(0.82f, 0.8f, 0.76f) }; // the carts' colours, in turn
                int runs = 0;
                foreach (var r in _cartRecs)
                {
                    float gy = SurfaceHeightAt(r.x, r.z);
                    float cs = Mathf.Cos(r.yaw), sn = Mathf.Sin(r.yaw);
                    // Worked example: at yaw 0, fwd is (1,0,0) and side is (0,0,1). At yaw π/2,
                    // fwd is (0,0,-1) and side is (1,0,0).
                    Vector3 fwd = new Vector3(cs, 0f, -sn), side = new Vector3(sn, 0f, cs);
                    Vector3 o = new Vector3(r.x, gy, r.z);
                    Vector3 L(float a, float t, float s) { return o + fwd * a + Vector3.up * t + side * s; }
                    // runs counts the carts built so far, so runs++ % 4 picks indices 0,1,2,3,0,…
                    // and the fifth cart repeats the first colour.
                    var top = tops[runs++ % tops.Length];
                    // the body
                    _kColour.col = new Color(0.74f, LampPostR, 0.77f);
                    Vector3 cs1 = L(0f, 6.2f, 0f); _kColour.Box(cs1.x, cs1.y, cs1.z, 10f, 4.4f, 4.8f, r.yaw);
                    _kColour.col = top;
                    Vector3 ct = L(0f, 3.4f, 0f); _kColour.Box(ct.x, ct.y, ct.z, 10.2f, 1.4f, 5f, r.yaw);
                    _kColour.col = new Color(0.62f, 0.78f, 0.86f);
                    Vector3 en = L(1.5f, 9.4f, 0.4f); _kColour.Box(en.x, en.y, en.z, 5.5f, 2f, 3.6f, r.yaw);
                    _kColour.col = new Color(KnollQ, KnollQ, 0.11f); // the wheels
                    // Each wheel is a strut only 0.6 long, running along side. The two wheels sit
                    // 2.7 either side of the centre line and 3 behind the middle.
                    foreach (float s in new[] { -1f, 1f })
                    { Vector3 w = L(-3f, 2.2f, s * 2.7f); _kColour.Strut(w - side * 0.3f, w + side * 0.3f, 4.2f); }
                    // the push handle
                    Vector3 arm1 = L(5f, 5.6f, 0f), port = L(8.2f, 6.4f, 0f);
                    _kColour.Strut(arm1, port, 0.4f);
                    // the side panel
                    _kColour.col = top;
                    Vector3 hr = L(0f, 6.6f, 2.5f);
                    _kColour.Box(hr.x, hr.y, hr.z, 7.4f, 2.6f, 0.2f, r.yaw);
                    Vector3 pin = L(-1.5f, 8.4f, -1f);
                    _kIron.Strut(pin, pin + Vector3.up * 8.6f, TurfLift); // the umbrella pole
                    // Eight panels each span π/4. Every panel runs from the apex at the pole top
                    // (8.6 up) to two rim points 8 out and 6.4 up, so the canopy drops 2.2 to its
                    // edge. The colour alternates between top for even k and cream for odd k.
                    for (int k = 0; k < 8; k++)
                    {
                        _kColour.col = k % 2 == 0 ? top : new Color(0.93f, 0.9f, 0.82f);
                        float ak = k * Mathf.PI / 4f, ek = (k + 1) * Mathf.PI / 4f;
                        Vector3 p0 = pin + Vector3.up * 8.6f, pk = pin + new Vector3(Mathf.Cos(ak) * 8f, 6.4f, Mathf.Sin(ak) * 8f),
                                         pr = pin + new Vector3(Mathf.Cos(ek) * 8f, 6.4f, Mathf.Sin(ek) * 8f);
                        // The normal points out toward the panel's mid-angle, with a y of 2 so it
                        // leans mostly upward. The panel is added twice, with n and with -n, so it
                        // has a face on each side.
                        Vector3 n = new Vector3(Mathf.Cos((ak + ek) * 0.5f), 2f, Mathf.Sin((ak + ek) * 0.5f));
                        _kColour.Tri(pk, pr, p0, n);
                        _kColour.Tri(pk, pr, p0, -n);
                    }
                    var s2 = pin + Vector3.up * 6.6f + side * 0.8f;
                    // The glow cube sits 6.6 up the pole and 0.8 to the side. GlowAt chooses the
                    // lamp kit from the cart's ground position.
                    GlowAt(r.x, r.z).Box(s2.x, s2.y, s2.z, 0.6f, 0.6f, 0.6f, 0f); // the lamp reads at night
                    // The solid box and the walk blocker share the same centre, 4.6 above ground,
                    // and the same size. The blocker's values are divided by U, and its yaw is
                    // given in degrees.
                    _kSolid.Box(cs1.x, gy + 4.6f, cs1.z, 10.4f, PierTop, 5.2f, r.yaw);
                    SwingWalkBlockers.BoxMetres(4, new Vector3(cs1.x, gy + 4.6f, cs1.z) / U, new Vector3(10.4f, PierTop, 5.2f) / U, r.yaw * Mathf.Rad2Deg);
                }
            }
            // === WAYFINDING ============================================
            // Where two paved roads cross, a fingerpost: a post, a ball on top and two or three green boards.

            static void BuildSignposts(ref SwingSeededRng rng)
            {
                // Looks for crossings between pairs of raster paths and puts at most one
                // fingerpost on each accepted crossing. It stops once 14 crossings are recorded.
                // With no paths it builds nothing.
                if (_rasterPaths == null) return;
                // Both path loops test the count against 14, so the search ends as soon as the
                // fourteenth junction is added.
                var junctions = new List<Vector2>(16);
                for (int i = 0; i < _rasterPaths.Count && junctions.Count < 14; i++)
                {
                    // Only the outer path i is checked for the "foot" tag. The inner path j is not
                    // tested here.
                    if (_rasterPaths[i].tag == "foot") continue; // gravel has none
                    for (int j = i + 1; j < _rasterPaths.Count && junctions.Count < 14; j++)
                    {
                        var A = _rasterPaths[i].pts; var B = _rasterPaths[j].pts;
                        for (int a = 0; a + 1 < A.Count; a++)
                            for (int b = 0; b + 1 < B.Count; b++)
                            {
                                // Every segment of path i is tested against every segment of path
                                // j. SegCross returns the crossing point in X.
                                if (!SegCross(A[a], A[a + 1], B[b], B[b + 1], out var X)) continue;
                                bool near = false;
                                // A crossing within 90 units of an accepted one is dropped, so
                                // roads that cross several times close together get only one post.
                                foreach (var j2 in junctions) if ((j2 - X).sqrMagnitude < 90f * 90f) { near = true; break; }
                                if (near) continue;
                                var da = (A[a + 1] - A[a]).normalized; var db = (B[b + 1] - B[b]).normalized;
                                // Worked example: widths of 20 and 12 give off = 32 × 0.25 + 5 =
                                // 13. The post then stands 19.5 from the crossing.
                                float off = (_rasterPaths[i].width + _rasterPaths[j].width) * 0.25f + 5f; // clear of the asphalt
                                // spot bisects the two road directions. normalized gives a unit
                                // vector, so the 0.5 test only passes when da + db is small enough
                                // to normalize to zero, as when the roads run head-on. In that
                                // case the post goes perpendicular to da.
                                var spot = (da + db).normalized; if (spot.sqrMagnitude < 0.5f) spot = new Vector2(da.y, -da.x);
                                Vector2 p = X + spot * off * 1.5f; // in a corner wedge, not on a laneway
                                // If the first corner fails any clearance test, the opposite
                                // corner (X − spot·off·1.5) is tried. If that also fails, the
                                // crossing is skipped and not recorded, so a nearby crossing found
                                // later can still receive a post.
                                if (PathWithin(p.x, p.y, 1.5f) || InKeepOut(p.x, p.y, 4f) || CourseWithin(p.x, p.y, 3f) || NearOpening(p.x, p.y, SouthRun) || PondWithin(p.x, p.y, 4f) || SiteWithin(p.x, p.y, 2f))
                                { p = X - spot * off * 1.5f; if (PathWithin(p.x, p.y, 1.5f) || InKeepOut(p.x, p.y, 4f) || CourseWithin(p.x, p.y, 3f) || NearOpening(p.x, p.y, SouthRun) || PondWithin(p.x, p.y, 4f) || SiteWithin(p.x, p.y, 2f)) continue; }
                                // The crossing X is stored, not the post position p, so the
                                // 90-unit spacing is measured between crossings.
                                junctions.Add(X);
                                float gy = SurfaceHeightAt(p.x, p.y);
                                _kIron.Prism(p.x, p.y, gy, gy + GateHalf, 0.5f, 0.38f, 6, 0f, true, false); // the post
                                _kIron.Ico(p.x, gy + 15.4f, p.y, 0.7f, 1f, 0f);                 // the ball on top
                                int s = 0;
                                // Building this array draws once from rng, and the s == 2 check
                                // draws again. Each accepted junction therefore consumes two
                                // draws, and the order of draws shapes every later placement from
                                // the same seed.
                                foreach (var dir in new[] { da, -db, db * (rng.Next01() < 0.5f ? 1f : -1f) }) // up to three signs, one up each road
                                {
                                    if (s == 2 && rng.Next01() < 0.5f) break;
                                    // Boards step down by 1.9: their centres sit 13.2, 11.3 and
                                    // 9.4 above ground.
                                    float by = gy + 13.2f - s * 1.9f;
                                    // Atan2(dir.x, dir.y) measures the angle from +z toward +x.
                                    // Hedge uses the same convention to lay its length along a
                                    // segment.
                                    float yaw = Mathf.Atan2(dir.x, dir.y);
                                    _kColour.col = new Color(0.12f, 0.24f, 0.17f); // the board, parkkeeper green
                                    _kColour.Box(p.x + dir.x * 3.6f, by, p.y + dir.y * 3.6f, 0.25f, 1.5f, 7f, yaw);
                                    _kColour.col = new Color(0.86f, 0.82f, 0.68f); // its lettering
                                    // The lettering is a little thicker than the board (0.3
                                    // against 0.25) and shorter (6.2 against 7), so it shows on
                                    // both faces with board around it.
                                    _kColour.Box(p.x + dir.x * 3.6f, by, p.y + dir.y * 3.6f, 0.3f, TurfLift, 6.2f, yaw);
                                    s++;
                                }
                                SwingWalkBlockers.Round(4, p.x, gy, p.y, 0.6f, GateHalf);
                            }
                    }
                }
            }

            // === DRINKING FOUNTAINS ====================================
            // Set in front of or behind a bench: a stone kerb, a standing stock rising to a bowl, and a spigot.

            static void BuildDrinkingFountains()
            {
                // Benches 3, 10, 17, … are tried. The fountain goes 10 units in front of the
                // bench, or 10 behind it if a bin lies within 7 of the front spot. The behind spot
                // is not checked against bins again, but it still goes through the clearance tests
                // below. made counts only the fountains actually built.
                int made = 0;
                for (int i = 3; i < _benchRecs.Count; i += 7) // every seventh bench brings its own dipper
                {
                    var b = _benchRecs[i];
                    float cs = Mathf.Cos(b.rot), sn = Mathf.Sin(b.rot);
                    // ahead uses the same (cos, −sin) form as the carts' fwd axis.
                    Vector2 ahead = new Vector2(cs, -sn);
                    Vector2 at = new Vector2(b.x, b.z);
                    Vector2 p = at + ahead * 10f;
                    foreach (var bn in _binRecs) if ((bn - p).sqrMagnitude < 7f * 7f) { p = at - ahead * 10f; break; }
                    if (InKeepOut(p.x, p.y, 4f) || CourseWithin(p.x, p.y, 3f) || NearOpening(p.x, p.y, SouthRun) || PondWithin(p.x, p.y, 4f) || PathWithin(p.x, p.y, 0.5f) || SiteWithin(p.x, p.y, 1f))
                        continue;
                    float gy = SurfaceHeightAt(p.x, p.y);
                    _kStone.Box(p.x, gy + 0.3f, p.y, 4.2f, 0.6f, 4.2f, 0f);                 // the basin: a gathered stone kerb,
                    // The stock runs from 0.6 to 5.4 above ground. The dish starts at 5.2, so the
                    // two overlap by 0.2. The dish top is at 6, and the spigot is centred at 6.3.
                    _kStone.Prism(p.x, p.y, gy + 0.6f, gy + 5.4f, 1.6f, 1.15f, 8, 0f, true, false); // a standing stock rising under the dish
                    _kStone.Prism(p.x, p.y, gy + 5.2f, gy + 6f, 1.2f, 2.2f, 10, 0f, true, false);
                    _kIron.Box(p.x + 1.2f, gy + 6.3f, p.y, 0.4f, 0.6f, 0.4f, 0f);           // the spigot, proud to one side
                    SwingWalkBlockers.Round(4, p.x, gy, p.y, 1.8f, 6f);
                    made++;
                }
                Debug.Log($"[SWING] park · {made} drinking fountains");
            }

            // === ROWING BOATS ==========================================
            // Five berths along the shore, taken in turn by two groups. A berth is used only where the boat sits
            // wholly in the pond and clear of the courses.

            static void BuildBoats(Transform root)
            {
                // Builds nothing unless the terrace site was found. There are five berths at x
                // offsets −48 to 48 from _ox. Odd berths sit 3 further north and are turned −0.06
                // instead of 0.08. A berth is kept only if points 8 fore and aft and 3 to each
                // side all lie in the pond and no course is within 6.
                if (!_terOK) return;
                Kit za = new Kit(true, false), zb = new Kit(true, false);
                var cs = new[] { new Color(0.2f, 0.36f, 0.3f), new Color(0.9f, 0.88f, 0.82f),
                                 new Color(0.58f, 0.16f, 0.13f), new Color(0.2f, 0.3f, 0.48f) };
                float wy = _pondY;
                Vector3 cA = Vector3.zero, cB = Vector3.zero; int nA = 0, nB = 0;
                var wharf = new List<Vector3>(6);
                int n = 0;
                foreach (float dx in new[] { -48f, -24f, 0f, 24f, 48f })
                {
                    float x = _ox + dx, z = _shore + NorthRun + (n % 2) * 3f;
                    float yaw = n % 2 == 0 ? 0.08f : -0.06f;
                    if (IsInPond(x, z - 8f) && IsInPond(x, z + 8f)
                        && IsInPond(x - 3f, z) && IsInPond(x + 3f, z) && !CourseWithin(x, z, 6f))
                        wharf.Add(new Vector3(x, yaw, z));
                    n++;
                }
                // Groups alternate by index among the kept berths, not the original five. If the
                // second berth is dropped, the third berth becomes index 1 and goes to group B.
                int m = wharf.Count;
                for (int i = 0; i < m; i++)
                {
                    var w = wharf[i];
                    Rowboat(i % 2 == 0 ? za : zb, w.x, wy, w.z, w.y, cs[i % cs.Length]);
                    if (i % 2 == 0) { cA += new Vector3(w.x, wy, w.z); nA++; }
                    else { cB += new Vector3(w.x, wy, w.z); nB++; }
                    _kColour.col = new Color(0.62f, LampPostTopR, 0.4f); // the mooring line to the terrace
                    // The mooring line runs from the terrace edge, 5.6 above _top, to a point 7
                    // behind the boat and 1.8 above the water. It goes into _kColour rather than
                    // the boat kits, so it is not part of the emitted boat groups.
                    _kColour.Strut(new Vector3(w.x, _top + 5.6f, _oz + Rp - 0.5f), new Vector3(w.x, wy + 1.8f, w.z - 7f), 0.22f);
                }

                if (nA > 0)
                {
                    // cA becomes the mean of the group's boat points. After Shift(cA), the emitted
                    // object is placed at cA / U, so that point is the group's transform origin.
                    // If Emit returns null, _boatsA keeps its earlier value.
                    cA /= nA; za.Shift(cA);
                    var go = za.Emit(root, "ParkBoatsA~nomerge", _mColour, true, false, null);
                    if (go != null) { go.transform.position = cA / U; _boatsA = go.transform; }
                }
                if (nB > 0)
                {
                    cB /= nB; zb.Shift(cB);
                    var go = zb.Emit(root, "ParkBoatsB~nomerge", _mColour, true, false, null);
                    if (go != null) { go.transform.position = cB / U; _boatsB = go.transform; }
                }
            }

            // One rowing boat at the world point (x, surface wy, z), turned by yaw: seven stations from stern to bow,
            // each with a port, a starboard and a keel point.

            static void Rowboat(Kit k, float x, float wy, float z, float yaw, Color hull, bool oarsIn = true)
            {
                // P takes (across, up, along). Its first argument is scaled by (cs, −sn) in x and
                // z, and its third by (sn, cs). The loop passes the station's along-offset a as
                // the third argument.
                float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
                Vector3 P(float a, float t, float u) => new Vector3(x + a * cs + u * sn, wy + t, z - a * sn + u * cs);
                const int SEGS = 7;
                var Rb = new Vector3[SEGS]; var Lb = new Vector3[SEGS]; var Bc = new Vector3[SEGS];
                for (int i = 0; i < SEGS; i++)
                {
                    float t = i / (float)(SEGS - 1);       // 0 stern -> 1 bow
                    // Seven stations run from −7 at the stern to 7.4 at the bow, with t stepping
                    // by 1/6.
                    float a = Mathf.Lerp(-7f, 7.4f, t);
                    float w = (t - 0.45f) / LampPostTopR;  // fullest just forward of amidships
                    // Worked example: where w is 0, the half-beam h is 2.3, the gunwale height cv
                    // is 1.1 and the keel is at −0.9. Away from that point the boat narrows and
                    // the sheer and keel rise with w². The stern station is cut to 0.8 of its
                    // width.
                    float h = 2.3f * (1f - 0.88f * w * w) * (i == 0 ? 0.8f : 1f);
                    float cv = 1.1f + 0.5f * w * w;
                    Rb[i] = P(-h, cv, a);
                    Lb[i] = P(h, cv, a);
                    Bc[i] = P(0f, -0.9f + 0.4f * w * w, a);
                }
                // rgt lies along the boat and up lies across it. The transom uses ±rgt as its
                // normals, and the hull strips use ±up tilted up or down.
                var rgt = new Vector3(sn, 0f, cs);    // ∂/∂a
                var up = new Vector3(cs, 0f, -sn);    // ∂/∂h
                for (int i = 0; i + 1 < SEGS; i++)
                {
                    // Each strip between two stations is a quad on each side. It is added once in
                    // hull colour with an outward normal tilted down, then again in the inside
                    // colour with the opposite normal tilted up, so both faces are shaded.
                    k.col = hull;                                                        // the planking
                    k.Quad(Bc[i], Bc[i + 1], Rb[i + 1], Rb[i], -up + Vector3.down * 0.3f);
                    k.Quad(Bc[i], Lb[i], Lb[i + 1], Bc[i + 1], up + Vector3.down * 0.3f);
                    k.col = new Color(0.52f, 0.4f, 0.27f);                               // the inside
                    k.Quad(Bc[i], Bc[i + 1], Rb[i + 1], Rb[i], up + Vector3.up * 0.5f);
                    k.Quad(Bc[i], Lb[i], Lb[i + 1], Bc[i + 1], -up + Vector3.up * 0.5f);
                }
                k.col = new Color(0.52f, 0.4f, 0.27f);
                // The transom triangle is added twice with opposite normals so it shows from
                // inside and outside.
                k.Tri(Rb[0], Lb[0], Bc[0], -rgt);                                        // the transom
                k.Tri(Rb[0], Lb[0], Bc[0], rgt);
                k.col = new Color(0.12f, 0.11f, KnollQ);
                for (int i = 0; i + 1 < SEGS; i++)
                { k.Strut(Rb[i], Rb[i + 1], TurfLift); k.Strut(Lb[i], Lb[i + 1], TurfLift); } // the gunwales
                k.col = new Color(0.58f, 0.46f, 0.31f);                                  // the thwarts
                foreach (float a in new[] { -1.6f, 3f })
                { var p = P(0f, 0.7f, a); k.Box(p.x, p.y, p.z, 4f, 0.3f, 1.3f, yaw); }
                // With oarsIn false the oars are left off. The call in BuildBoats uses the default
                // of true.
                if (!oarsIn) return;
                k.Strut(P(-1.2f, 0.4f, -4.5f), P(-1.4f, 0.9f, 6f), 0.3f);                // the oars, in their rowlocks
                k.Strut(P(1.2f, 0.4f, -4.5f), P(1.4f, 0.9f, 6f), 0.3f);
            }

            // A clipped hedge along the world segment a→b: a body, a narrower top, and a walk blocker.

            static void Hedge(Vector2 a, Vector2 b, float h, float w)
            {
                // Segments shorter than 2 are skipped. Ground height is sampled at the midpoint
                // only. Worked example: h = 6, w = 4 gives a body 4.8 tall centred 2.4 up, and a
                // top 1.2 tall, 2.9 wide and 1.1 shorter, centred 5.4 up. The walk blocker covers
                // the full h by w.
                float len = (b - a).magnitude;
                if (len < 2f) return;
                float yaw = Mathf.Atan2(b.x - a.x, b.y - a.y);
                var m = (a + b) * 0.5f;
                float gy = SurfaceHeightAt(m.x, m.y);
                _kHedge.Box(m.x, gy + (h - 1.2f) * 0.5f, m.y, w, h - 1.2f, len, yaw);
                _kHedge.Box(m.x, gy + h - 0.6f, m.y, w - 1.1f, 1.2f, len - 1.1f, yaw);
                SwingWalkBlockers.BoxMetres(4, new Vector3(m.x, gy + h * 0.5f, m.y) / U, new Vector3(w, h, len) / U, yaw * Mathf.Rad2Deg);
            }

            // === ASSEMBLY ==============================================

            // Emits every kit of the developed park under root, then the lamp groups one by one.

            static void BuiltEmit(Transform root, List<Mesh> owned)
            {
                // All kits receive the same owned list. _kSolid goes through EmitCollider instead
                // of Emit.
                _kStone.Emit(root, "ParkStone", _mStone, true, true, owned);
                _kPave.Emit(root, "ParkPaving", _mPave, true, true, owned);

                _kTimber.Emit(root, "ParkTimberwork", _mTimber, true, true, owned);
                _kPaint.Emit(root, "ParkPavilions", _mPaint, true, false, owned);
                _kRoof.Emit(root, "ParkPavilionRoofs", _mRoof, true, true, owned);
                _kColour.Emit(root, "ParkPainted", _mColour, true, false, owned);
                _kIron.Emit(root, "ParkIronwork", _mIron, true, false, owned);
                _kRubber.Emit(root, "ParkPlayFloor", _mRubber, false, true, owned);
                _kSolid.EmitCollider(root, "ParkBuiltSolid", owned);
                _kWater.Emit(root, "ParkFountainWater", PondWater, false, false, owned);
                _kFall.Emit(root, "ParkFountainFall", _mFall, false, false, owned);
                _kGravel.Emit(root, "ParkGateAprons", _mPath, false, true, owned);

                // the lamps, each its own lump so the night cycle can dim them one by one
                _glowR.Clear(); _glowAt.Clear();
                // Lamp group i maps to cell (−1 + i % 3, 2 + i / 3), so i = 0 gives (−1, 2) and i
                // = 4 gives (0, 3). A renderer and its position are added together or not at all,
                // so _glowR and _glowAt stay paired by index.
                for (int i = 0; i < _kGlow.Length; i++)
                {
                    var go = _kGlow[i].Emit(root, "ParkGlow" + i + "~nomerge", _mGlow, false, false, owned);
                    if (go == null) continue;
                    int cx = -1 + i % 3, cz = 2 + i / 3;
                    _glowR.Add(go.GetComponent<Renderer>()); _glowAt.Add(new Vector3(cx * _cellX, 0f, cz * _cellZ) / U);
                }
            }

            // === ASSEMBLY ==============================================

            static void BuildDeveloped(Transform root, ref SwingSeededRng dev, List<Mesh> owned)
            {
                // The order matters. Each builder adds to the kits before BuiltEmit runs, and dev
                // is passed by reference through BuildSignposts, BuildUnderstorey and PaintMap, so
                // the draws follow that sequence. The map, turf materials and BuildTurf run only
                // when _surfShader is set. PlanPeople runs before SwingParkPeople is added.
                DevMaterials();
                BuiltBegin();
                BuildTerrace(root);
                BuildGates(root);
                BuildPlayground(root);
                BuildCarousel(root);
                BuildGazebos(root);
                BuildCarts();
                BuildSignposts(ref dev);
                BuildDrinkingFountains();
                BuildBoats(root);
                BuildRocks(root, owned);
                BuildUnderstorey(root, ref dev, owned);
                BuiltEmit(root, owned);
                if (_surfShader != null)
                {
                    MapBegin();
                    PaintMap(ref dev);
                    MapFinish();
                    _turfMat = MapGrass("ParkTurf", 0x4F7A3D, GrassTexture(), 1f);
                    // Both the turf and lawn materials take _mapTex as their main texture, each
                    // only if it exists.
                    if (_turfMat != null) _turfMat.SetTexture("_MainTex", _mapTex);
                    if (_lawnMat != null) _lawnMat.SetTexture("_MainTex", _mapTex);
                    BuildTurf(root, owned);
                }

                // the life layer hangs on, holding live refs to the spinning parts and to each kit's own materials
                var life = root.gameObject.AddComponent<SwingParkLife>();
                PlanPeople();
                root.gameObject.AddComponent<SwingParkPeople>();
                life.carousel = _caroSpin; life.horsesA = _horsesA; life.horsesB = _horsesB; life.jet = _jet; life.boatsA = _boatsA; life.boatsB = _boatsB;
                life.swings.AddRange(_swings);
                life.glows.AddRange(_glowR); life.glowAt.AddRange(_glowAt);
                life.carouselBulbs = _caroBulbs; life.fall = _mFall; life.carouselAt = new Vector3(_caro.x, 0f, _caro.y) / U; life.fountainAt = new Vector3(_ox, 0f, _oz) / U;
                life.birdMat = _mColour; life.lanternDay = LanternDay; life.lanternNight = LanternNight;
                life.posts.AddRange(PostSpots);
                // Trees 0, 7, 14, … are tried. Each needs a trunk radius of at least 1.8 and
                // clearance from keep-outs and courses. In AddTree terms, a round or conifer tree
                // needs s ≥ 0.72, a blossom tree s ≥ 1.125 and a beech s ≥ 0.6. Each home stores
                // x, z, trunk radius and _top + lift + h.
                for (int i = 0; i < _treeRecs.Count; i += 7) // every seventh tree with a stout enough trunk makes a squirrel home
                {
                    var tr = _treeRecs[i];
                    if (tr.tr >= 1.8f && !InKeepOut(tr.x, tr.z, 10f) && !CourseWithin(tr.x, tr.z, 4f))
                        life.homes.Add(new Vector4(tr.x, tr.z, tr.tr, _top + tr.lift + tr.h));
                }
                int man = _glowR.Count;
                Debug.Log("[SWING] park · developed: terrace " + (_terOK ? "and fountain at the pond's head" : "(no clear site)") + ", "
                    + $"{_gateRecs.Count} gates, playground {(_playOK ? "up" : "(no site)")}, carousel {(_caroOK ? "up" : "(no site)")}, "
                    + $"{_gazebos.Count} gazebos, {_cartRecs.Count} carts, {_knolls.Count} knolls, {_rockRecs.Count} outcrops, "
                    + $"{_treeRecs.Count} trees, {life.homes.Count} squirrel trees, {PostSpots.Count} day posts, {man} lantern groups");
            }
            // Trunk positions, bucketed on a 40-unit grid for the spacing checks.
            static long TrunkKey(int cx, int cz) { return ((long)cx << 32) ^ (uint)cz; }
            /// <summary>
            /// Worked example: x = 85, z = −5 falls in cell (2, −1), because FloorToInt rounds
            /// down. TrunkKey puts cx in the high 32 bits and cz, as an unsigned value, in the low
            /// 32 bits.
            /// </summary>
            static void TrunkAdd(float x, float z)
            {
                long k = TrunkKey(Mathf.FloorToInt(x / 40f), Mathf.FloorToInt(z / 40f));
                if (!_trunkGrid.TryGetValue(k, out var ls)) { ls = new List<Vector2>(4); _trunkGrid[k] = ls; }
                ls.Add(new Vector2(x, z));
            }
            /// <summary>
            /// k = ceil(r / 40) sets how many cells around the point are scanned. r = 25 gives a
            /// 3×3 block, and r = 50 gives 5×5. A trunk exactly r away does not count as near.
            /// </summary>
            static bool TrunkNear(float x, float z, float r)
            {
                int cx = Mathf.FloorToInt(x / 40f), cz = Mathf.FloorToInt(z / 40f), k = Mathf.CeilToInt(r / 40f);
                for (int i = cx - k; i <= cx + k; i++)
                    for (int j = cz - k; j <= cz + k; j++)
                        if (_trunkGrid.TryGetValue(TrunkKey(i, j), out var ls))
                            foreach (var p in ls) if ((p.x - x) * (p.x - x) + (p.y - z) * (p.y - z) < r * r) return true;
                return false;
            }
            /// <summary>
            /// Rejects spots within SouthRun of the park edge, and spots near keep-outs, openings,
            /// courses, lawns, paths, sites or an existing trunk. With bank true, a tree may stand
            /// as close as 3 to the pond but not in it. Otherwise it must be 9 away.
            /// </summary>
            static bool TreeOk(float x, float z, float cr, float spacing, bool bank = false)
            {
                if (x < _x0 + SouthRun || x > _x1 - SouthRun || z < _z0 + SouthRun || z > _z1 - SouthRun) return false;
                if (InKeepOut(x, z, cr) || NearOpening(x, z, Mathf.Max(NorthHalf, cr)) || CourseWithin(x, z, 6f)) return false;
                if (bank ? (IsInPond(x, z) || PondWithin(x, z, 3f)) : PondWithin(x, z, 9f)) return false;
                if (LawnWithin(x, z, 4f) || PathWithin(x, z, 9f) || SiteWithin(x, z, 6f)) return false;
                if (TrunkNear(x, z, spacing)) return false;
                return true;
            }
            /// <summary>
            /// Kinds 0–2 put their crowns in cv[kind] and ci[kind]. Kind 3 is the willow, kind 4
            /// the blossom tree, and any other kind gets the beech domes. Trunks always go into tv
            /// and ti. Ground height comes from KnollAt. Every tree records a TreeRec, a walk
            /// blocker with the trunk radius and height h, and a trunk grid entry so later TreeOk
            /// calls see it.
            /// </summary>
            static void AddTree(int kind, float x, float z, float h, float s, float yaw, List<Vector3> tv, List<int> ti,
                                List<List<Vector3>> cv, List<List<int>> ci)
            {
                float gy = KnollAt(x, z);
                float tr;
                if (kind <= 2) // two round-crowned kinds and the conifer
                {
                    tr = 2.5f * s;
                    AddTaper(tv, ti, new Vector3(x, gy, z) / U, new Vector3(x, gy + h, z) / U, tr / U, 1.5f * s / U, 6);
                    float crown = (kind == 0 ? GateHalf : kind == 1 ? 11f : 9f) * s;
                    // c is the height of the crown's foot. For the conifer, the shape is centred
                    // half its height ch below that.
                    float c = h + (kind == 2 ? crown * 0.9f : crown * LampPostTopR);       // foot of the crown
                    float ch = (kind == 1 ? crown * 1.24f : kind == 0 ? crown * 0.86f : crown * 1.5f);
                    // AddConifer receives the height ch, while AddIco receives the ratio ch /
                    // crown. Worked example: kind 1 at s = 1 gives crown 11, ch 13.64 and a ratio
                    // of 1.24.
                    if (kind == 2) AddConifer(cv[2], ci[2], new Vector3(x, gy + c - ch * 0.5f, z) / U, crown / U, ch / U, 8, yaw);
                    else AddIco(cv[kind], ci[kind], new Vector3(x, gy + c, z) / U, crown / U, ch / crown, yaw);
                    _treeRecs.Add(new TreeRec { x = x, z = z, cr = crown, tr = tr, h = h, lift = gy });
                }
                else if (kind == 3) // the weeping willow by the water
                {
                    tr = 2.7f * s;
                    AddTaper(tv, ti, new Vector3(x, gy, z) / U, new Vector3(x, gy + h, z) / U, tr / U, LampGlobeR * s / U, 7);
                    float crown = NorthRun * s;
                    AddIco(_willowV, _willowI, new Vector3(x, gy + h + crown * 0.32f, z) / U, crown / U, 0.62f, yaw);
                    WillowCurtain(x, gy + h + crown * 0.18f, z, crown, gy + 6.5f, yaw);
                    _treeRecs.Add(new TreeRec { x = x, z = z, cr = crown * 1.1f, tr = tr, h = h, lift = gy });
                }
                else if (kind == 4) // the blossom tree in May
                {
                    tr = 1.6f * s;
                    AddTaper(tv, ti, new Vector3(x, gy, z) / U, new Vector3(x, gy + h, z) / U, tr / U, s / U, 6);
                    float crown = 7.5f * s;
                    // The first dome sits on the trunk, 0.5 crown up, at full size. The other
                    // three are offset by crown·LampPostR at angles stepped by LampGlobeR, 0.15
                    // crown up, at 0.8 size.
                    for (int j = 0; j < 4; j++)
                    {
                        float a = yaw + j * LampGlobeR, o = j == 0 ? 0f : crown * LampPostR;
                        AddIco(_blossomV, _blossomI, new Vector3(x + Mathf.Cos(a) * o, gy + h + crown * (j == 0 ? 0.5f : 0.15f), z + Mathf.Sin(a) * o) / U,
                               crown * (j == 0 ? 1f : 0.8f) / U, 0.72f, yaw + j);
                    }
                    _treeRecs.Add(new TreeRec { x = x, z = z, cr = crown * 1.6f, tr = tr, h = h, lift = gy });
                }
                else // the beech — broad bright domes, two of them, neighbours
                {
                    tr = 3f * s;
                    AddTaper(tv, ti, new Vector3(x, gy, z) / U, new Vector3(x, gy + h, z) / U, tr / U, 1.8f * s / U, 7);
                    float crown = 18f * s;
                    AddIco(_beechV, _beechI, new Vector3(x, gy + h + crown * TurfLift, z) / U, crown / U, 0.82f, yaw);
                    // The second beech dome sits 0.45 crown out along yaw, 0.6 crown up, at 0.6
                    // size.
                    AddIco(_beechV, _beechI, new Vector3(x + Mathf.Cos(yaw) * crown * 0.45f, gy + h + crown * 0.6f, z + Mathf.Sin(yaw) * crown * 0.45f) / U,
                           crown * 0.6f / U, 0.8f, yaw + 1f);
                    _treeRecs.Add(new TreeRec { x = x, z = z, cr = crown * 1.1f, tr = tr, h = h, lift = gy });
                }
                SwingWalkBlockers.Round(4, x, gy, z, tr, h);
                TrunkAdd(x, z);
            }
            // A weeping willow's curtain: a ring of fronds hung from under the crown, each wedge reaching down
            // to a different depth, faced both ways.

            static void WillowCurtain(float x, float top, float z, float r, float bottom, float yaw)
            {
                // Each frond quad joins an upper ring at 0.95 r and height top to a lower ring at
                // 1.12 r. Its lower edge sits at bottom + ((i·7) % 5)·0.9, so stations 0 to 4
                // reach 0, 1.8, 3.6, 0.9 and 2.7 above bottom, and the ragged hem repeats every
                // five stations.
                for (int i = 0; i < 14; i++)
                {
                    float a0 = yaw + i * 2f * Mathf.PI / NorthRun, a1 = yaw + (i + 1) * 2f * Mathf.PI / NorthRun;
                    float e0 = bottom + (i * 7 % 5) * 0.9f, e1 = bottom + ((i + 1) * 7 % 5) * 0.9f;
                    var u0 = new Vector3(x + Mathf.Cos(a0) * r * 0.95f, top, z + Mathf.Sin(a0) * r * 0.95f);
                    var u1 = new Vector3(x + Mathf.Cos(a1) * r * 0.95f, top, z + Mathf.Sin(a1) * r * 0.95f);
                    var l0 = new Vector3(x + Mathf.Cos(a0) * r * 1.12f, e0, z + Mathf.Sin(a0) * r * 1.12f);
                    var l1 = new Vector3(x + Mathf.Cos(a1) * r * 1.12f, e1, z + Mathf.Sin(a1) * r * 1.12f);
                    var n = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0f, Mathf.Sin((a0 + a1) * 0.5f));
                    foreach (float s in new[] { +1f, -1f })
                    {
                        Vector3 p0 = l0, p1 = l1, p2 = u1, p3 = u0;
                        // If the quad's winding faces against n·s, p1 and p3 are swapped to
                        // reverse it. One copy then faces outward and the other inward. Each copy
                        // adds four vertices, divided by U, and two triangles, (0,1,2) and
                        // (0,2,3), offset from bi.
                        if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n * s) < 0f) { var t = p1; p1 = p3; p3 = t; }
                        int bi = _willowV.Count;
                        _willowV.Add(p0 / U); _willowV.Add(p1 / U); _willowV.Add(p2 / U); _willowV.Add(p3 / U);
                        _willowI.Add(bi); _willowI.Add(bi + 1); _willowI.Add(bi + 2); _willowI.Add(bi); _willowI.Add(bi + 2); _willowI.Add(bi + 3);
                    }
                }
            }
    }
}
