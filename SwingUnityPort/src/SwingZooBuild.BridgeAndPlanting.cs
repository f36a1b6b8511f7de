/*
 * Builds several parts of the zoo scene: a street cart, the rope bridge, the education yard's
 * cover, six fingerposts, a seeded thicket, benches and the lawn's wear map. Each scene builder
 * brackets its geometry between Begin and End. Geometry is appended to per-material groups fetched
 * with Of, whose vertex, triangle and UV lists must stay the same length; that is why raw meshes
 * pad their UVs. The wear map needs WearBegin first: it sizes the grid, fills the multipliers with
 * white and clears the tree list. Trail, Patch and PatchRect then darken cells, and each ParkTree
 * on the ground adds a map entry.
 */
using System;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    // ------------------------------------------------------------------
    // Street props, the rope bridge, the yard's cover, the fingerposts,
    // the thicket, trees and shrubs, benches, and the lawn's wear map.
    // ------------------------------------------------------------------
    public static partial class SwingZooBuild
    {
        // ------------------------------------------------------------------
        // The cart: a box on four wheels, a board and a spare on top, an
        // awning slab on four iron rods.
        // ------------------------------------------------------------------
        static void Cart(Vector2 f, float yaw)
        {
            // The yaw turns about the vertical, and every local offset below is rotated by r, so
            // the whole cart turns about its foot point.
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            Vector3 at = L3(f.x, 0f, f.y);
            // The box is centred 0.65 up with a height of 0.6, so it spans 0.35 to 0.95; the
            // awning rods start at 0.95, on its top.
            BoxQ(_m.white, at + Vector3.up * 0.65f, new Vector3(1.3f, 0.6f, 2.6f), r);           // box
            BoxQ(_m.board, at + Vector3.up * 1.0f + r * new Vector3(0, 0, -0.75f),
                new Vector3(1.25f, 0.12f, 1f), r);                                                  // travelling board
            BoxQ(_m.timber, at + Vector3.up * 1.0f + r * new Vector3(0, 0, 0.7f),
                new Vector3(1.25f, 0.18f, 1.1f), r);                                                // spare
            // Four rods at local x ±0.6 and z -1.2 and -0.3 all sit under the rear half, where the
            // awning slab centred at z -0.75 rests.
            foreach (float x in new float[] { -0.6f, 0.6f })
                foreach (float z in new float[] { -1.2f, -0.3f })
                    Rod(_m.iron, at + r * new Vector3(x, 0.95f, z), at + r * new Vector3(x, 2f, z), 0.025f, 4);
            BoxQ(_m.white, at + Vector3.up * 2.05f + r * new Vector3(0, 0, -0.75f),
                new Vector3(1.35f, 0.06f, 1.2f), r);                                                // awning slab
            // Each wheel is a rod 0.16 long along local x whose thickness argument matches its
            // 0.28 axle height, so the wheels touch the ground.
            foreach (float x in new float[] { -0.62f, 0.62f })
                foreach (float z in new float[] { -0.9f, 0.9f })
                    Rod(_m.slate, at + r * new Vector3(x - 0.08f, 0.28f, z),
                        at + r * new Vector3(x + 0.08f, 0.28f, z), 0.28f, 10);                     // wheels
            // One box collider covers the body to 1.4 m, turned with the cart; the awning above it
            // gets none.
            Solid(at + Vector3.up * 0.7f, new Vector3(1.3f, 1.4f, 2.6f), yaw);
        }

        // ------------------------------------------------------------------
        // The rope bridge: timber towers, stepped platforms at each end, a
        // sagging deck of sleepers, rope rails and iron handrails.
        // ------------------------------------------------------------------
        static void RopeBridge()
        {
            Begin("The rope bridge", cull: true);
            Vector2 w = SwingZooPlan.BridgeW, e = SwingZooPlan.BridgeE;
            // dir runs from the west anchor to the east one, and perp is dir turned a quarter turn
            // in the plan; perp offsets everything sideways from the centre line.
            Vector2 dir = (e - w).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            // Despite its name, this holds the whole distance between the anchors; it sets how
            // many sleepers are laid.
            float halfSpan = Vector2.Distance(w, e);
            // The drop is sag·u·(1-u), which peaks at u = 0.5, so the deck's middle hangs 4.4 ×
            // 0.25 = 1.1 m below its ends.
            float sag = 4.4f;               // the walking deck's sag factor

            // Towers: two stout timbers each end, either side of the deck,
            // and the cross-timber between them.
            foreach (Vector2 end in new[] { w - dir * 1.2f, e + dir * 1.2f })
            {
                // Each end gets two posts 1.35 m either side of the centre line, 1.2 m beyond the
                // anchor, outside the 2.2 m deck.
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector2 tp = end + perp * (side * 1.35f);
                    Rod(_m.timber, L3(tp.x, 0f, tp.y), L3(tp.x, 6.2f, tp.y), 0.16f, 6);
                    // The collider is 0.32 square, twice the rod's 0.16 thickness, and centred at
                    // half the 6.2 m height.
                    Solid(L3(tp.x, 3.1f, tp.y), new Vector3(0.32f, 6.2f, 0.32f), 0f);
                }
                // The cross-timber's yaw is the span's heading, so it lies across the
                // deck between the two timbers.
                Box(_m.timber, L3(end.x, 5.9f, end.y), new Vector3(3f, 0.25f, 0.3f),
                    Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
            }

            // The stepped platforms at each end.
            Stair(w - dir * 4.6f, w - dir * 1.2f, 0f, 2.6f, 2.2f, _m.deck);
            // The flights run from 4.6 m out to the tower line at 1.2 m, rising to the 2.6 m
            // height where the deck begins.
            Stair(e + dir * 4.6f, e + dir * 1.2f, 0f, 2.6f, 2.2f, _m.deck);

            // The walking deck: sleepers one cell apart along a parabola,
            // rope rails with hangers every third sleeper.
            int steps = Mathf.CeilToInt(halfSpan / MapCellM);
            // These carry the previous sleeper's rope and centre points into the next pass; their
            // defaults are never drawn, because segments start at i = 1.
            Vector3 prevL = default, prevR = default, prevC = default;
            // The loop includes both ends, so there are steps + 1 sleepers; a span 37.5 cells long
            // gives steps = 38 and 39 sleepers.
            for (int i = 0; i <= steps; i++)
            {
                // u runs from 0 at the west tower line to 1 at the east one.
                float u = (float)i / steps;
                // For example, at u = 0.25 the deck drops 4.4 × 0.25 × 0.75 = 0.825 m below the
                // platforms.
                float hang = sag * u * (1f - u);
                Vector2 mid = Vector2.Lerp(w - dir * 1.2f, e + dir * 1.2f, u);
                float topY = 2.6f - hang;       // the platforms stand flush with the deck's ends
                Box(_m.deck, L3(mid.x, topY, mid.y), new Vector3(2.2f, 0.07f, 0.5f),
                    Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
                // The rope rails follow the deck's curve 1 m above it, 1.1 m to either side; L is
                // on the +perp side.
                Vector3 L = L3(mid.x + perp.x * 1.1f, topY + 1.0f, mid.y + perp.y * 1.1f);
                Vector3 R = L3(mid.x - perp.x * 1.1f, topY + 1.0f, mid.y - perp.y * 1.1f);
                if (i > 0)
                {
                    Rod(_m.rope, prevL, L, 0.03f, 4);
                    Rod(_m.rope, prevR, R, 0.03f, 4);
                    Vector3 mC = L3(mid.x, topY, mid.y);
                    // Each collider spans from the previous sleeper to this one, with 0.05 of
                    // overlap. It is turned by LookRotation along the sloped gap, so the walkable
                    // surface follows the sag without holes.
                    SolidQ((prevC + mC) * 0.5f, new Vector3(2.2f, 0.12f, Vector3.Distance(prevC, mC) + 0.05f),
                        Quaternion.LookRotation((mC - prevC).normalized, Vector3.up));
                }
                // Hangers fall at i = 0, 3, 6 and so on, dropping 0.95 m from the rope to just
                // above the deck.
                if (i % 3 == 0)
                {
                    Rod(_m.rope, L, L + Vector3.down * 0.95f, 0.012f, 3);
                    Rod(_m.rope, R, R + Vector3.down * 0.95f, 0.012f, 3);
                }
                prevL = L; prevR = R; prevC = L3(mid.x, topY, mid.y);
            }
            // The iron handrails, one each side in line with the towers,
            // each along its own arc.
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 prev = default;
                // Each handrail has a fixed 24 segments and 25 points, independent of the deck's
                // sleeper count.
                for (int i = 0; i <= 24; i++)
                {
                    float u = i / 24f;
                    Vector2 outer = Vector2.Lerp(w - dir * 1.2f, e + dir * 1.2f, u) + perp * (side * 1.35f);
                    // The drop is 12·0.85 + 4.4·0.5 = 12.4 times u(1-u). It starts at the 5.9 m
                    // cross-timber and reaches 5.9 - 3.1 = 2.8 m at midspan, 1.3 m above the
                    // sagged deck.
                    Vector3 q = L3(outer.x, 5.9f - 12f * u * (1f - u) * 0.85f - 4.4f * u * (1f - u) * 0.5f, outer.y);
                    if (i > 0) Rod(_m.iron, prev, q, 0.035f, 5);
                    prev = q;
                }
            }
            // A railing crosses the west approach 4.8 m out, spanning 1.4 m either side of the
            // centre line.
            Railing(w - dir * 4.8f + perp * 1.4f, w - dir * 4.8f - perp * 1.4f, 0.4f);
            End();
        }

        // ------------------------------------------------------------------
        // The education building's yard: jersey barriers, the crate stack.
        // ------------------------------------------------------------------
        static void Cover()
        {
            Begin("The yard's cover", cull: true);
            float zn = SwingZooPlan.SouthRoadV - 4f;
            // A barrier is 3.6 m long along its local z: a 0.6 by 0.7 base, then a narrower cap
            // reaching 1.0 m, with a single 1 m collider over both.
            void Jersey(Vector2 f, float yaw)
            {
                BoxQ(_m.concrete, L3(f.x, 0.35f, f.y), new Vector3(0.6f, 0.7f, 3.6f), Quaternion.Euler(0f, yaw, 0f));
                BoxQ(_m.concrete, L3(f.x, 0.85f, f.y), new Vector3(0.28f, 0.3f, 3.6f), Quaternion.Euler(0f, yaw, 0f));
                Solid(L3(f.x, 0.5f, f.y), new Vector3(0.6f, 1f, 3.6f), yaw);
            }
            // With i % 3 the crates go 0 at (0,0), 1 at (1.15,0) and 2 at (0,1.15) in an L, and
            // any i ≥ 3 sits 1.1 m up. With n = 4 the fourth crate stacks on the first. Both calls
            // pass a yaw of 0.
            void Crates(Vector2 at, int n, float yaw)
            {
                for (int i = 0; i < n; i++)
                {
                    Vector2 f = at + (Vector2)(Quaternion.Euler(0f, 0f, -yaw) *
                        new Vector3(((i % 3) % 2) * 1.15f, ((i % 3) / 2) * 1.15f, 0f));
                    float y = i >= 3 ? 1.1f : 0f;
                    // Each crate is a 1.1 m cube centred on its footprint point.
                    Span(_m.timber, f.x - 0.55f, f.x + 0.55f, y, y + 1.1f, f.y - 0.55f, f.y + 0.55f, true);
                }
            }
            // Three barriers turned 90° so that their length runs east–west.
            foreach (float gx in new[] { 116f, 124f, 133f })
                Jersey(new Vector2(gx, zn - 1.4f), 90f);
            Crates(new Vector2(140f, zn - 2.4f), 4, 0f);
            Crates(new Vector2(158f, zn - 2.6f), 3, 0f);
            Jersey(new Vector2(166f, zn - 1.4f), 90f);
            // A raised stone border with shrubs each side of the approach.
            foreach (float ex in new[] { 117.2f, 175f })
                for (float z = -132f; z < -112f; z += 7f)
                {
                    // The loop places blocks at z -132, -125 and -118 on each side, one cell tall;
                    // -111 fails the z < -112 test.
                    Span(_m.stone, ex - 0.6f, ex + 0.6f, 0f, MapCellM, z - 1.4f, z + 1.4f, true);
                    // (int)z & 1 picks the leaf material: -132 and -118 give 0, and -125 gives 1,
                    // so the shrubs alternate.
                    Lump(_m.leaf[(int)z & 1], L3(ex, 1.05f, z), new Vector3(0.75f, 0.45f, 1.4f), z * 7f, 0f);
                }
            // A small hut: rendered walls, a zinc roof, a lit sign.
            Vector2 hut = new Vector2(115.5f, -128f);
            // The walls cover 2.8 by 3.2 m and are 2.6 m tall; the roof overhangs 0.4 m all round
            // and is 0.2 m thick.
            Span(_m.render, hut.x - 1.4f, hut.x + 1.4f, 0f, 2.6f, hut.y - 1.6f, hut.y + 1.6f, true);
            Span(_m.zinc, hut.x - 1.8f, hut.x + 1.8f, 2.6f, 2.8f, hut.y - 2f, hut.y + 2f, true);
            // The sign is a 4 cm panel standing just off the east wall, 1.2 to 2 m up.
            Span(_m.signGlow, hut.x + 1.41f, hut.x + 1.45f, 1.2f, 2f, hut.y - 1f, hut.y + 1f, false);
            Cart(new Vector2(110f, zn - 2.6f), 90f);
            End();
        }

        // ------------------------------------------------------------------
        // The junctions: six timber fingerposts.
        // ------------------------------------------------------------------
        static void Junctions()
        {
            Begin("The loop's fingerposts", cull: true);
            // Each post gets three (label, plan position) pairs. Some targets repeat: BEARS uses
            // the same point at two posts, and THE LAKE and MONKEY ISLAND share (110, -12).
            Fingerpost(new Vector2(118.2f, -83f), new[]
            {
                ("TIGERS", new Vector2(121, -104)), ("BEARS", new Vector2(212, -92)),
                ("AQUARIUM", new Vector2(72, 32)),
            });
            Fingerpost(new Vector2(176.2f, -83f), new[]
            {
                ("LIONS", new Vector2(179, -104)), ("SKYWAY", new Vector2(184, -96)),
                ("BIG CAT HOUSE", new Vector2(150, -95)),
            });
            Fingerpost(new Vector2(198.2f, -50f), new[]
            {
                ("ELEPHANTS", new Vector2(205, 8)), ("BEARS", new Vector2(212, -92)),
                ("BIG CATS", new Vector2(150, -95)),
            });
            Fingerpost(new Vector2(161.8f, 68.2f), new[]
            {
                ("MONKEY HOUSE", new Vector2(166, 60)), ("WOLF WOODS", new Vector2(136, 78)),
                ("AVIARY", SwingZooPlan.Aviary),
            });
            Fingerpost(new Vector2(101.8f, 38f), new[]
            {
                ("AQUARIUM", new Vector2(72, 40)), ("WOLF WOODS", new Vector2(136, 78)),
                ("MONKEY ISLAND", new Vector2(110, -12)),
            });
            Fingerpost(new Vector2(101.8f, -38f), new[]
            {
                ("REPTILES", new Vector2(72, -40)), ("BIG CATS", new Vector2(150, -95)),
                ("THE LAKE", new Vector2(110, -12)),
            });
            End();
        }

        // ------------------------------------------------------------------
        // The thicket: park trees, shrubs and ferns scattered off the paths
        // from a fixed seed, and two fallen logs.
        // ------------------------------------------------------------------
        static void Thicket()
        {
            Begin("The thicket", cull: true);
            Rect th = SwingZooPlan.Thicket;
            // The fixed seed gives the same layout every build. The number of draws differs by
            // branch, so changing any branch shifts every later placement.
            var rng = new System.Random(7307);
            // 90 candidates are tried; those near paths are dropped, so fewer than 90 plants are
            // placed.
            for (int i = 0; i < 90; i++)
            {
                Vector2 f = new Vector2(th.xMin + (float)rng.NextDouble() * th.width,
                                        th.yMin + (float)rng.NextDouble() * th.height);
                // The roll is drawn before the path test, so a rejected candidate still uses three
                // draws.
                double roll = rng.NextDouble();
                // Candidates that KeptOutPath flags with a 1.2 reach are skipped.
                if (KeptOutPath(f, 1.2f)) continue;
                // Trees get about 30% of the candidates, shrubs 50% and ferns 20%. Trees are 8 to
                // 13 m tall. A tree is kind 2 with chance 0.45, and otherwise kind 0 or 1 at
                // random.
                if (roll < 0.3)
                    ParkTree(f, 8f + (float)rng.NextDouble() * 5f, rng.NextDouble() < 0.45 ? 2 : (int)(rng.NextDouble() * 2),
                             (float)rng.NextDouble() * 6.28f);
                else if (roll < 0.8)
                    Shrub(f, 1.2f + (float)rng.NextDouble() * 0.9f, rng.Next(3), (float)rng.NextDouble() * 360f);
                else
                    Fern(f, 0.7f + (float)rng.NextDouble() * 0.4f, (float)rng.NextDouble() * 6.28f);
            }
            // Two logs at fixed offsets from opposite corners of the thicket, with fixed seeds 9
            // and 10.
            Log(L3(th.xMin + 14f, 0.3f, th.yMin + 7f), L3(th.xMin + 21f, 0.35f, th.yMin + 10f), 0.32f, 9);
            Log(L3(th.xMax - 18f, 0.3f, th.yMax - 6f), L3(th.xMax - 12f, 0.3f, th.yMax - 9f), 0.28f, 10);
            End();
        }

        // ------------------------------------------------------------------
        // The lawn's worn grass: a per-cell colour multiplier over the turf,
        // pulled toward ground colours along trails, in patches and around
        // raised borders, and handed to the worn grass material as a texture.
        // ------------------------------------------------------------------
        static bool WearBegin(out Material mat, out Vector2 uv0, out Vector2 uvSize)
        {
            // The outs are set first so that every false return still leaves them defined.
            mat = null; uv0 = Vector2.zero; uvSize = Vector2.one;
            // The tree list restarts here; ParkTree refills it as trees are built.
            _treesForMap.Clear();
            // Everything spans the outline, so the outline's bounds are the
            // worn ground's; cells stride 0.8 m with a cell of margin.
            Vector3 o = SwingZooLand.Origin;
            // The bounds are taken relative to the land origin; the outline's y is compared with
            // the origin's z.
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            foreach (Vector2 p in SwingZooLand.Outline)
            {
                u0 = Mathf.Min(u0, p.x - o.x); u1 = Mathf.Max(u1, p.x - o.x);
                v0 = Mathf.Min(v0, p.y - o.z); v1 = Mathf.Max(v1, p.y - o.z);
            }
            // An outline with no points, or with no width or depth, leaves no map to build.
            if (u1 <= u0 || v1 <= v0) return false;
            // Cells = span ÷ cell, rounded up, plus one margin cell on each side, clamped to
            // 16–2048. For example, a 200 m span with a 0.8 m cell gives 250 + 2 = 252.
            _ww = Mathf.Clamp(Mathf.CeilToInt((u1 - u0) / MapCellM) + 2, 16, 2048);
            _wh = Mathf.Clamp(Mathf.CeilToInt((v1 - v0) / MapCellM) + 2, 16, 2048);
            // The grid origin sits one cell outside the outline's minimum, which matches the
            // margin.
            _wu0 = u0 - MapCellM; _wv0 = v0 - MapCellM;   // cell centres: _wu0 + (i + 0.5) · cell

            // Any texture from an earlier build is destroyed before being replaced.
            if (_wear) UnityEngine.Object.Destroy(_wear);
            // The texture is RGBA32 with mipmaps. Clamp wrapping keeps edge cells from bleeding
            // across the opposite side.
            _wear = new Texture2D(_ww, _wh, TextureFormat.RGBA32, true)
            {
                name = "Zoo ground wear",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, anisoLevel = 4,
            };
            _wmul = new Color[_ww * _wh];
            // White is the neutral multiplier, so untouched cells keep the turf's own colour.
            for (int i = 0; i < _wmul.Length; i++) _wmul[i] = Color.white;
            _worn = SwingCentralPark.LendWornGrass("Zoo lawn (worn)", true, _wear);
            // Without a material the map is useless, so the texture and buffer are released and
            // later MapEach calls do nothing.
            if (_worn == null)
            {
                UnityEngine.Object.Destroy(_wear); _wear = null; _wmul = null;
                return false;
            }
            mat = _worn;
            uv0 = new Vector2(_wu0, _wv0);
            // uv0 and uvSize describe the whole grid, margins included, in the same units as the
            // cell centres.
            uvSize = new Vector2(_ww * MapCellM, _wh * MapCellM);
            return true;
        }

        // The multiplier that turns the shown grass colour into the given
        // ground colour, worked in linear space when the project renders
        // in linear colour.
        static Color Over(Color c)
        {
            bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Each channel is the ratio target ÷ grass colour, so the grass colour times the
            // multiplier gives the target. In gamma, grass at 0.5 and ground at 0.4 give 0.8. The
            // 1e-4 floor avoids dividing by a black channel, and a brighter ground gives values
            // above 1.
            float Lin(float a, float g) => lin
                ? Mathf.GammaToLinearSpace(a) / Mathf.Max(1e-4f, Mathf.GammaToLinearSpace(g))
                : a / Mathf.Max(1e-4f, g);
            return new Color(Lin(c.r, GrassSeen.r), Lin(c.g, GrassSeen.g), Lin(c.b, GrassSeen.b), 1f);
        }

        /// <summary>
        /// MapEach visits every cell inside the square of half-size reach around (cu, cv), clamped
        /// to the grid. It passes the flat index j·_ww + i and the cell centre. For example, with
        /// cu - _wu0 = 10, reach 2 and a 0.8 cell, i runs 10 to 16; the +1 takes in the partly
        /// covered cell.
        /// </summary>
        static void MapEach(float cu, float cv, float reach, System.Action<int, float, float> f)
        {
            if (_wmul == null) return;
            int i0 = Mathf.Max(0, (int)((cu - reach - _wu0) / MapCellM));
            int i1 = Mathf.Min(_ww - 1, (int)((cu + reach - _wu0) / MapCellM) + 1);
            int j0 = Mathf.Max(0, (int)((cv - reach - _wv0) / MapCellM));
            int j1 = Mathf.Min(_wh - 1, (int)((cv + reach - _wv0) / MapCellM) + 1);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    f(j * _ww + i, _wu0 + (i + 0.5f) * MapCellM, _wv0 + (j + 0.5f) * MapCellM);
        }
        /// <summary>
        /// k is clamped, so any value of 1 or more snaps the cell fully to the target. Calls
        /// compound: two calls at 0.5 leave a quarter of the original difference.
        /// </summary>
        static void Toward(int i, Color target, float k)
        {
            if (k <= 0f) return;
            _wmul[i] = Color.Lerp(_wmul[i], target, Mathf.Clamp01(k));
        }
        /// <summary>
        /// Gives the distance from p to the segment: t is clamped so the ends measure to the
        /// endpoints. A zero-length segment gives t = 0, the distance to a.
        /// </summary>
        static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (a + ab * t - p).magnitude;
        }
        // A travelled strip along a path segment: trampled turf in the
        // middle, a ragged edge outward.
        static void Trail(Vector2 a, Vector2 b, float w, Color ground, float strength)
        {
            Color g = Over(ground);
            Vector2 c = (a + b) * 0.5f;
            MapEach(c.x, c.y, Vector2.Distance(a, b) * 0.5f + w, (i, u, v) =>
            {
                float d = Seg(new Vector2(u, v), a, b);
                float ragged = Mathf.PerlinNoise(u * 0.7f, v * 0.7f) * 0.5f * w * 0.4f;
                float k = Mathf.Clamp01(1f - (d - w * 0.35f - ragged) / (w * 0.65f));
                Toward(i, g, k * strength);
            });
        }
        // A worn disc, its edge frayed by noise unless asked not to be.
        static void Patch(Vector2 c, float r, Color ground, float strength, bool ragged = true)
        {
            Color g = Over(ground);
            MapEach(c.x, c.y, r * 1.3f, (i, u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), c) / r;
                if (ragged) d += (Mathf.PerlinNoise(u * 0.45f + 3.1f, v * 0.45f) - 0.5f) * 0.6f;
                Toward(i, g, Mathf.Clamp01((1f - d) * 2.2f) * strength);
            });
        }
        // Wear over an axis-aligned rect, fraying at its edge.
        static void PatchRect(Rect r, Color ground, float strength, float ragged)
        {
            Color g = Over(ground);
            MapEach(r.center.x, r.center.y, Mathf.Max(r.width, r.height) * 0.5f + 1f, (i, u, v) =>
            {
                float dx = Mathf.Max(r.xMin - u, u - r.xMax);
                float dz = Mathf.Max(r.yMin - v, v - r.yMax);
                float d = Mathf.Max(dx, dz) + (Mathf.PerlinNoise(u * 0.5f, v * 0.5f + 7f) - 0.5f) * ragged;
                Toward(i, g, Mathf.Clamp01(-d * 1.5f + 0.5f) * strength);
            });
        }

        // ------------------------------------------------------------------
        // A park tree: trunk and crown meshes lent by the park builder, an
        // optional collider, and an entry for the map when it stands on the
        // ground.
        // ------------------------------------------------------------------
        static void ParkTree(Vector2 f, float h, int kind, float yaw, bool solid = true, float footY = 0f)
        {
            // The three crowns are fetched on first use and fetched again whenever the first slot
            // reads as null.
            if (_crowns == null || _crowns[0] == null)
            {
                // The crown materials for kinds 3 to 5, fetched once.
                _crowns = new[] {
                    SwingCentralPark.LendCrown("Zoo willow", 3),
                    SwingCentralPark.LendCrown("Zoo blossom", 4),
                    SwingCentralPark.LendCrown("Zoo copper beech", 5),
                };
            }
            // scale compares the requested height with a per-kind reference height. For example,
            // kind 4 at h = 11 gives scale 2 and a crown of 0.38 × 11 = 4.18.
            float scale = kind == 5 ? h / AquariumH : kind == 4 ? h / 5.5f : kind == 3 ? h / 9f : kind == 2 ? h / 9f : h / 8.5f;
            float crownR = kind == 5 ? h * 0.30f : kind == 4 ? h * 0.38f : kind == 3 ? h * 0.35f : kind == 2 ? h * 0.22f : h * 0.5f;
            var gTru = Of(_m.trunk);
            // Kinds 0–2 use the shared leaf materials; kinds 3–5 use the fetched crowns at index
            // kind - 3.
            var gCrn = Of(kind <= 2 ? _m.leaf[kind == 2 ? 2 : kind] : _crowns[kind - 3]);
            // The counts are taken before LendTree appends, so only the new vertices get padded.
            int tv0 = gTru.v.Count, cv0 = gCrn.v.Count;
            float radius = SwingCentralPark.LendTree(kind, new Vector3(f.x, footY, f.y), crownR, scale, yaw,
                gTru.v, gTru.t, gCrn.v, gCrn.t);
            // The tree's vertices come without UVs; pad them.
            for (int i = tv0; i < gTru.v.Count; i++) gTru.uv.Add(Vector2.zero);
            for (int i = cv0; i < gCrn.v.Count; i++) gCrn.uv.Add(Vector2.zero);
            // The collider is centred half a crown radius above the foot. It is 1.6 times the
            // returned radius wide, at least 0.3, and at least 2 tall.
            if (solid) Solid(new Vector3(f.x, footY + crownR * 0.5f, f.y),
                new Vector3(Mathf.Max(0.3f, radius * 1.6f), Mathf.Max(2f, crownR), Mathf.Max(0.3f, radius * 1.6f)), 0f);
            // The map height is a per-kind reference height times scale; kind 1 uses AquariumH and
            // kind 0 uses 15.
            float mapH = kind == 5 ? 18f * scale : kind == 4 ? 9f * scale : kind == 3 ? 14f * scale : (kind == 1 ? AquariumH : kind == 0 ? 15f : 9f) * scale;
            // Only trees footed below 0.5 go on the map. Each entry holds the plan position, the
            // height divided by U scaled by 1.3 plus one cell, and the radius plus 0.25.
            if (footY < 0.5f) _treesForMap.Add(new Vector4(f.x, f.y, mapH / U * 1.3f + MapCellM, radius + 0.25f));
        }

        // A shrub: two overlapping leaf lumps.
        static void Shrub(Vector2 f, float r, int leaf, float yaw)
        {
            // leaf % 3 keeps any leaf index within the three leaf materials. The second lump sits
            // 0.6·r toward the yaw heading, lower, uses the next material and is turned 40°
            // further.
            Lump(_m.leaf[leaf % 3], L3(f.x, r * 0.45f, f.y), new Vector3(r, r * 0.62f, r * 0.85f), yaw, 0f);
            Lump(_m.leaf[(leaf + 1) % 3], L3(f.x + Mathf.Cos(yaw) * r * 0.6f, r * 0.32f, f.y + Mathf.Sin(yaw) * r * 0.6f),
                new Vector3(r * 0.7f, r * 0.5f, r * 0.6f), yaw + 40f, 0f);
        }
        /// <summary>
        /// Seven blades spaced 0.898 rad apart ring the fern almost evenly. Each blade is a
        /// root–tip–far quad with its tip widened sideways, drawn twice with opposite winding so it
        /// shows from both sides.
        /// </summary>
        static void Fern(Vector2 f, float r, float yaw)
        {
            var g = Of(_m.leaf[0]);
            for (int blade = 0; blade < 7; blade++)
            {
                float ang = yaw + blade * 0.898f;
                var a = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var side = new Vector3(-a.z, 0f, a.x) * (r * 0.16f);
                var root = L3(f.x, 0.02f, f.y);
                var tip = root + a * (r * 0.55f) + Vector3.up * (r * 0.55f);
                var far = root + a * r + Vector3.up * (r * 0.22f);
                for (int side_ = 0; side_ < 2; side_++)
                {
                    int b = g.v.Count;
                    g.v.Add(root); g.v.Add(tip - side); g.v.Add(tip + side); g.v.Add(far);
                    for (int k = 0; k < 4; k++) g.uv.Add(Vector2.zero);
                    if (side_ == 0) { g.t.Add(b); g.t.Add(b + 1); g.t.Add(b + 2); g.t.Add(b + 1); g.t.Add(b + 3); g.t.Add(b + 2); }
                    else { g.t.Add(b); g.t.Add(b + 2); g.t.Add(b + 1); g.t.Add(b + 1); g.t.Add(b + 2); g.t.Add(b + 3); }
                }
            }
        }
        // A clump of reeds: nine thin two-sided blades, seeded by position.
        static void Reeds(Vector2 f, float r, float yaw)
        {
            var g = Of(_m.meadow);
            // The seed comes from the position, so a clump at the same spot always looks the same.
            var rng = new System.Random((int)(f.x * 131 + f.y * 977));
            // Each blade has a random angle, a foot within r of the centre and a height of 0.9–1.8
            // m. It leans outward by 0.18 of its height and is 0.07 wide at the base.
            for (int blade = 0; blade < 9; blade++)
            {
                float ang = yaw + (float)rng.NextDouble() * 6.28f;
                float rr = (float)rng.NextDouble() * r;
                float h = 0.9f + (float)rng.NextDouble() * 0.9f;
                var base_ = L3(f.x + Mathf.Cos(ang) * rr, 0.02f, f.y + Mathf.Sin(ang) * rr);
                var flat = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (h * 0.18f);
                var side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 0.035f;
                for (int s = 0; s < 2; s++)
                {
                    int b = g.v.Count;
                    g.v.Add(base_ - side); g.v.Add(base_ + side); g.v.Add(base_ + flat + Vector3.up * h);
                    for (int k = 0; k < 3; k++) g.uv.Add(Vector2.zero);
                    // The two passes wind the same triangle in opposite orders, so the blade shows
                    // from both sides.
                    if (s == 0) { g.t.Add(b); g.t.Add(b + 2); g.t.Add(b + 1); }
                    else { g.t.Add(b); g.t.Add(b + 1); g.t.Add(b + 2); }
                }
            }
        }
        static void Log(Vector3 a, Vector3 b, float r, int seed)
        {
            var d = b - a; float len = d.magnitude;
            // Logs shorter than 0.3 are skipped.
            if (len < 0.3f) return;
            var dir = d / len; var side = Vector3.Cross(Vector3.up, dir).normalized;
            // The trunk tapers from r to 0.72·r with 8 sides. AddTaper is given only the vertex
            // and triangle lists, so FillUv pads the UVs afterwards.
            SwingCentralPark.AddTaper(Of(_m.trunk).v, Of(_m.trunk).t, a, b, r, r * 0.72f, 8);
            FillUv(_m.trunk);
            var rng = new System.Random(seed);
            for (int i = 0; i < 2; i++)
            {
                var o = a + dir * (len * (0.35f + 0.3f * i)) + Vector3.up * (r * 0.6f);
                // Branch stubs start at 35% and 65% of the length on opposite sides. Their
                // unnormalised direction is scaled by one cell plus up to 0.6.
                var tip = o + (side * (i == 0 ? 1 : -1) * 0.6f + Vector3.up * 0.5f + dir * 0.3f) * (MapCellM + (float)rng.NextDouble() * 0.6f);
                Rod(_m.trunk, o, tip, r * 0.25f, 5);
            }
            // The root plate at the log's foot, square-on to the trunk.
            var bark = a - dir * (r * 0.4f) + Vector3.up * (r * 0.9f);
            Lump(_m.mulch, bark, new Vector3(r * 2.3f, r * 2.2f, r * 0.55f), Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
            // Root stubs fanning out from the plate.
            for (int i = 0; i < 6; i++)
            {
                // Six stubs about 60° apart, each turned by up to 0.4 rad, fan out in the plane
                // across the log.
                float ang = i * 1.047f + (float)rng.NextDouble() * 0.4f;
                var far = (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * (r * 1.6f);
                Rod(_m.trunk, bark + far * 0.4f, bark + far - dir * (r * 0.6f), r * 0.12f, 4);
            }
        }

        // Pads a group's UVs up to its vertex count.
        static void FillUv(Material m)
        {
            // This is needed after any geometry that adds vertices without UVs; otherwise the
            // group's lists would differ in length.
            var g = Of(m);
            while (g.uv.Count < g.v.Count) g.uv.Add(Vector2.zero);
        }

        // ------------------------------------------------------------------
        // Benches: iron ends, timber seat slats and a tilted timber back.
        // ------------------------------------------------------------------
        static void Bench(Vector2 f, float yaw, float y = 0f)
        {
            // face and rt are the bench's local forward and right, so every part below turns with
            // the yaw; y raises the whole bench.
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            Vector3 at = L3(f.x, y, f.y);
            Vector3 face = r * Vector3.forward, rt = r * Vector3.right;
            // Each end has a leg plate 0.44 tall, a back upright tilted 12° backward and an
            // armrest 0.62 up.
            foreach (float sx in new float[] { -0.82f, 0.82f })
            {
                Vector3 arm = at + rt * sx;
                BoxQ(_m.iron, arm + Vector3.up * 0.22f, new Vector3(0.06f, 0.44f, 0.5f), r);
                BoxQ(_m.iron, arm + Vector3.up * 0.62f - face * 0.24f, new Vector3(0.06f, 0.42f, 0.06f), r * Quaternion.Euler(-12f, 0f, 0f));
                BoxQ(_m.iron, arm + Vector3.up * 0.62f + face * 0.12f, new Vector3(0.06f, 0.05f, 0.42f), r);
            }
            // The four seat slats at 0.45 m sit at 0.18, 0.06, -0.06 and -0.18 along face.
            for (int i = 0; i < 4; i++)
                BoxQ(_m.timber, at + Vector3.up * 0.45f + face * (0.18f - i * 0.12f), new Vector3(1.85f, 0.035f, 0.09f), r);
            // The back slats rise at 0.6, 0.72 and 0.84 m and step back 0.26, 0.285 and 0.31, with
            // the same 12° tilt as the uprights.
            for (int i = 0; i < 3; i++)
                BoxQ(_m.timber, at + Vector3.up * (0.6f + i * 0.12f) - face * (0.26f + i * 0.025f),
                    new Vector3(1.85f, 0.08f, 0.03f), r * Quaternion.Euler(-12f, 0f, 0f));
            // A single collider covers the bench up to 0.5 m, turned with it.
            Solid(at + Vector3.up * 0.25f, new Vector3(1.8f, 0.5f, 0.5f), yaw);
        }

    }
}
