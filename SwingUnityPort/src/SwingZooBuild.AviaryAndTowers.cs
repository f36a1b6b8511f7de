/*
 * Builds the aviary, the gallery around the big cat house and the playground's towers, skyway and
 * keepers' corridor at runtime, from positions in SwingZooPlan and hard-coded world coordinates.
 * Each builder sits between a Begin call and an End call. In between it lays down visible geometry
 * through the shared helpers and adds separate box colliders where people should be blocked. Plan
 * points are 2D, and their y becomes the world z through L3(x, height, y). The lower helpers build
 * the common pieces: rotated colliders, worn-ground fans, pit floors, retaining walls, stairs and
 * lit signs. The aviary net is the one mesh assembled by hand here, and it also becomes its own
 * MeshCollider.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The zoo's standing structures, built once at runtime from the simulation's plan.
    /// </summary>
    public static partial class SwingZooBuild
    {
        // ------------------------------------------------------------------ aviary

        static void Aviary()
        {
            // Every geometry call below runs between this Begin and the End at the bottom of the
            // method.
            Begin("The raptor aviary", true);
            Vector2 c = SwingZooPlan.Aviary;
            // R is the outer radius, and R - LowE = 12 is the inner ring used by the rocks and the
            // eave points.
            const float R = 17f;
            const float LowE = 5f;
            // The crown ends up at RimH + Roof = 18.45 above the ground.
            const float Roof = 18f;       // crown of the net above the rim
            const float RimH = 0.45f, Eave = 1.6f;

            // A point on the inner ring at eave height, as a fraction of a half turn.
            Vector3 ToEave(float at)
            {
                // Example: at = 0.5 gives aw = π/2, so the point is (c.x, 1.6, c.y + 12).
                float aw = Mathf.PI * at;
                return L3(c.x + Mathf.Cos(aw) * (R - LowE), Eave, c.y + Mathf.Sin(aw) * (R - LowE));
            }

            // Floor and rim.
            Flat(_m.meadow, Ellipse(c, R, R, 40), 0.025f, 5f);
            // The rim uses the same 40-segment ellipse as the floor, so the two edges line up.
            Rim(_m.concrete, Ellipse(c, R, R, 40), 0f, RimH, 0.5f);

            // One dome of net.
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            // The grid has (rows + 1) × (cols + 1) = 11 × 41 = 451 vertices. Column 40 repeats
            // column 0's position, so the u coordinate can run on past the seam without wrapping.
            const int rows = 10, cols = 40;
            float dome = Roof, span = Mathf.PI * 0.5f;
            for (int row = 0; row <= rows; row++)
            {
                // Latitude runs from 0 at the rim to π/2 at the crown. At row 10, rho is 0, so all
                // 41 vertices of that row meet at the crown point.
                float la = row / (float)rows * span;
                for (int col = 0; col <= cols; col++)
                {
                    float lo = col / (float)cols * Mathf.PI * 2f;
                    float rho = R * Mathf.Cos(la);
                    v.Add(L3(c.x + Mathf.Cos(lo) * rho, RimH + dome * Mathf.Sin(la), c.y + Mathf.Sin(lo) * rho));
                    // u is half the arc length around the rim: col 40 gives 17π ≈ 53.4 for a 106.8
                    // m circumference. v reaches 18 × 1.3 / 2 = 11.7 at the crown, so the texture
                    // repeats roughly every two metres.
                    uv.Add(new Vector2(col / (float)cols * R * 2f * Mathf.PI / 2f, row / (float)rows * dome * 1.3f / 2f));
                }
            }
            // Quad (r, cl) starts at vertex a = r × 41 + cl, and a + cols + 1 is the vertex
            // straight above it. Each quad adds two triangles.
            for (int r = 0; r < rows; r++)
                for (int cl = 0; cl < cols; cl++)
                {
                    // Leave a gap in the lowest row above the door.
                    float lo = (cl + 0.5f) / cols * Mathf.PI * 2f;
                    // Quad centres fall at 4.5°, 13.5° and so on in 9° steps. Only 265.5° (cl =
                    // 29) and 274.5° (cl = 30) lie within 7° of 270°, the −z side facing the door.
                    // That opens about 5.3 m of the bottom band, which reaches roughly 3.3 m high.
                    if (r == 0 && Mathf.Abs(Mathf.DeltaAngle(lo * Mathf.Rad2Deg, 270f)) < 7f) continue;
                    int a = r * (cols + 1) + cl;
                    t.Add(a); t.Add(a + cols + 1); t.Add(a + 1);
                    t.Add(a + 1); t.Add(a + cols + 1); t.Add(a + cols + 2);
                }
            var net = new Mesh { name = "Zoo aviary net", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            net.SetVertices(v); net.SetUVs(0, uv); net.SetTriangles(t, 0);
            // Plain white vertex colours.
            var tint = new Color32[v.Count];
            for (int i = 0; i < tint.Length; i++) tint[i] = new Color32(255, 255, 255, 255);
            net.colors32 = tint;
            net.RecalculateNormals();
            net.RecalculateBounds();
            // The mesh is recorded only when _owned is set. Otherwise the null-conditional skips
            // the call.
            _owned?.Add(net);
            var netgo = new GameObject("Net", typeof(MeshFilter), typeof(MeshRenderer));
            netgo.transform.SetParent(_chunk, false);
            netgo.GetComponent<MeshFilter>().sharedMesh = net;
            var nr = netgo.GetComponent<MeshRenderer>();
            nr.sharedMaterial = _m.net; nr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The collider shares the net mesh, so the dome blocks movement everywhere except
            // through the untriangulated door gap.
            netgo.AddComponent<MeshCollider>().sharedMesh = net;      // physical

            // Ribs from the rim to the crown.
            for (int rib = 0; rib < 12; rib++)
            {
                float lo = rib / 12f * Mathf.PI * 2f;
                Vector3 prev = default;
                for (int cl = 0; cl <= 8; cl++)
                {
                    float la = cl / 8f * Mathf.PI * 0.5f;
                    Vector3 p = L3(c.x + Mathf.Cos(lo) * R * Mathf.Cos(la), RimH + dome * Mathf.Sin(la),
                                   c.y + Mathf.Sin(lo) * R * Mathf.Cos(la));
                    // On the first point there is no earlier point, so no rod is drawn until cl is
                    // 1.
                    if (cl > 0) Rod(_m.iron, prev, p, 0.09f, 5);
                    prev = p;
                }
            }
            // The kingpost reaches 21 m, above the 18.45 m crown, and the lantern sits on top at
            // 21.2 m.
            Rod(_m.iron, L3(c.x, 0f, c.y), L3(c.x, Roof + 3f, c.y), 0.28f, 8);     // kingpost
            Box(_m.lantern, L3(c.x, Roof + 3.2f, c.y), Vector3.one * 0.4f);
            // This collider is centred at half of 21 m and is 21 m tall, so it spans from the
            // ground to the kingpost's tip.
            Solid(L3(c.x, (Roof + 3f) * 0.5f, c.y), new Vector3(0.56f, Roof + 3f, 0.56f));

            // A band ringing the dome.
            Ribbon(_m.iron, Ellipse(c, R * Mathf.Cos(0.6f), R * Mathf.Cos(0.6f), cols), true, 0.12f,
                   RimH + dome * Mathf.Sin(0.6f), 4f);

            // Rock pile along the inner ring, merged into one crag.
            var spots = new Vector3[9];
            var sizes = new Vector3[9];
            var turns = new Quaternion[9];
            for (int k = 0; k < 9; k++)
            {
                // Each step adds 0.06π rad (10.8°), so the nine rocks run from 45° to about 131°
                // around the inner ring.
                float lo = Mathf.PI * (0.25f + k * 0.06f);
                // k % 3 is taken before the multiply, so the heights cycle 1.5, 2.9, 4.3.
                spots[k] = L3(c.x + Mathf.Cos(lo) * (R - LowE), 1.5f + k % 3 * 1.4f, c.y + Mathf.Sin(lo) * (R - LowE));
                sizes[k] = new Vector3(2.6f, 2.2f + k % 3, 2.2f);
                turns[k] = Quaternion.Euler(6f, k * 40f, 3f);
            }
            // The three eave points (at = 0.27, 0.49, 0.71, or about 49°, 88° and 128°) lie over
            // the same arc as the rocks.
            CragUnion(_m.rock, spots, sizes, turns, new[] { ToEave(0.27f), ToEave(0.49f), ToEave(0.71f) }, 0.45f, 4801);

            // Planting against the wire.
            for (int i = 0; i < 8; i++)
            {
                // Eight ferns step 1.7 m in x from c.x − 6. Odd indices sit 0.5 m further in +z,
                // and the index is passed through as the last argument.
                Fern(new Vector2(c.x - 6f + i * 1.7f, c.y + R - 9.6f + i % 2 * 0.5f), 0.6f, i);
            }
            Solid(L3(c.x, 2.5f, c.y + R - 5f), new Vector3(9f, 5f, 5f));     // the fern mass

            // Two bare trees to perch on.
            foreach (var (p, ht) in new[] { (new Vector2(c.x - 7f, c.y - 2f), 8f), (new Vector2(c.x + 6f, c.y - 6f), 6.5f) })
            {
                Rod(_m.trunk, L3(p.x, 0f, p.y), L3(p.x, ht, p.y), 0.2f, 6);
                Rod(_m.trunk, L3(p.x, ht * 0.6f, p.y), L3(p.x + 2.6f, ht * 0.85f, p.y + 1f), 0.09f, 5);
                Rod(_m.trunk, L3(p.x, ht * 0.8f, p.y), L3(p.x - 2.2f, ht + 0.6f, p.y - 0.8f), 0.08f, 5);
                // Only the trunk gets a collider, centred at half height. The two branches have
                // none.
                Solid(L3(p.x, ht * 0.5f, p.y), new Vector3(0.4f, ht, 0.4f));
            }

            // The bath.
            Flat(_m.water, Ellipse(new Vector2(c.x + 4f, c.y + 2f), 3f, 2.2f, 16), 0.07f, 3f);

            // Entrance: door frame, lintel and an open leaf.
            float dy0 = c.y - R - 2.6f, dy1 = c.y - R + 0.4f;
            FenceRun(new Vector2(c.x - 1.6f, dy0), new Vector2(c.x - 1.6f, dy1), 2.8f, _m.weld);
            FenceRun(new Vector2(c.x + 1.6f, dy0), new Vector2(c.x + 1.6f, dy1), 2.8f, _m.weld);
            // The lintel spans 2.8 to 2.95 m, just above the 2.8 m posts.
            Span(_m.iron, c.x - 1.7f, c.x + 1.7f, 2.8f, 2.95f, dy0, dy1);
            // The open leaf is a 0.06 m slab along dy0 that covers only the left part of the
            // opening.
            Span(_m.iron, c.x - 1.6f, c.x - 0.7f, 0f, 2.3f, dy0 - 0.03f, dy0 + 0.03f);
            Sign("THE RAPTOR AVIARY", new Vector2(c.x + 3.4f, dy0 - 1f), 0f);
            // A flood lighting the dome from inside.
            Flood(L3(c.x, 0.6f, c.y - 6f), L3(c.x, Roof, c.y), 1.1f, 26f, 50f, "the aviary");

            End();
        }

        // ------------------------------------------------------------------ big cats

        static void CatsSurround()
        {
            // The gallery rect's y axis is the world z axis here.
            Begin("Round the big cat house", true);
            Rect gal = SwingZooPlan.CatGallery;
            // The gallery floor, its posts and a slatted pergola roof.
            FlatRect(_m.blocks, gal, 0.03f, 3f);
            for (float x = gal.xMin + 2f; x <= gal.xMax - 2f; x += 4f)
                Rod(_m.timber, L3(x, 0f, gal.yMax - 0.6f), L3(x, 3.4f, gal.yMax - 0.6f), 0.12f, 6);
            Span(_m.timber, gal.xMin + 1f, gal.xMax - 1f, 3.4f, 3.6f, gal.yMax - MapCellM, gal.yMax - 0.4f);
            // Slats 0.14 m wide are laid every 1.2 m across the gallery's full depth, above the
            // 3.4 to 3.6 m beam.
            for (float x = gal.xMin + 1f; x <= gal.xMax - 1f; x += 1.2f)
                Span(_m.timber, x - 0.07f, x + 0.07f, 3.6f, 3.75f, gal.yMin + 0.3f, gal.yMax - 0.3f);
            // The name board is 12 m wide and centred on the cat house's x, not on the gallery's.
            Span(_m.board, SwingZooPlan.CatsO.x - 6f, SwingZooPlan.CatsO.x + 6f, 3.75f, 4.6f, gal.yMax - 0.5f, gal.yMax - 0.42f);
            Label(_chunk, "THE BIG CAT HOUSE", L3(SwingZooPlan.CatsO.x, 4.18f, gal.yMax - 0.4f), 180f, 0.6f, new Color(0.95f, 0.85f, 0.55f), true);
            // Benches.
            for (int i = 0; i < 3; i++)
            {
                // The benches stand at xMin + 8, + 24 and + 40. Each one is a timber seat on an
                // iron frame.
                float x = gal.xMin + 8f + i * 16f;
                Span(_m.timber, x - 1f, x + 1f, 0.42f, 0.5f, gal.yMax - 2f, gal.yMax - 1.5f);
                Span(_m.iron, x - 0.9f, x + 0.9f, 0f, 0.42f, gal.yMax - 1.95f, gal.yMax - 1.55f);
            }
            // The two signs use fixed world points and opposite yaws, so they face each other
            // across x.
            Sign("TIGERS", new Vector2(118.6f, -100f), 90f);
            Sign("LIONS", new Vector2(181.4f, -100f), -90f);
            End();
        }

        // ------------------------------------------------------------------ shared pieces

        /// <summary>A box collider turned by a full rotation.</summary>
        static void SolidQ(Vector3 c, Vector3 s, Quaternion q)
        {
            // The object carries only a BoxCollider and no renderer. Because it is parented under
            // _solids, c and q are local to that parent.
            var go = new GameObject("Solid");
            go.transform.SetParent(_solids, false);
            go.transform.localPosition = c;
            go.transform.localRotation = q;
            go.AddComponent<BoxCollider>().size = s;
        }

        /// <summary>A flat fan of the worn ground texture, mapped over the whole map; rough paving without it.</summary>
        static void WornFlat(IList<Vector2> poly, float y)
        {
            // When there is no worn texture, the polygon falls back to rough paving with a 6 m
            // tiling value.
            if (_worn == null)
            {
                Flat(_m.rough, poly, y, 6f);
                return;
            }
            int n = poly.Count;
            // Each call appends to the same bag for _worn, so start offsets the new triangle
            // indices past any earlier vertices.
            var bag = Of(_worn);
            int start = bag.v.Count;
            float w = _ww * MapCellM;
            float h = _wh * MapCellM;
            for (int i = 0; i < n; i++)
            {
                bag.v.Add(new Vector3(poly[i].x, y, poly[i].y));
                // UVs come from the world position relative to the map origin, divided by the map
                // size in metres. Every polygon therefore samples one shared map-wide texture at
                // the right spot.
                bag.uv.Add(new Vector2((poly[i].x - _wu0) / w, (poly[i].y - _wv0) / h));
            }
            // This is a fan from the first vertex, which suits convex polygons. A polygon with
            // fewer than three points adds vertices but no triangles. For a RectPoly quad the
            // triangles are (0,2,1) and (0,3,2).
            for (int i = 1; i + 1 < n; i++)
            {
                bag.t.Add(start);
                bag.t.Add(start + i + 1);
                bag.t.Add(start + i);
            }
        }

        /// <summary>
        /// The corners run from (xMin, yMin) through (xMax, yMin) and (xMax, yMax) to (xMin, yMax),
        /// the order WornFlat's fan expects.
        /// </summary>
        static Vector2[] RectPoly(Rect r)
        {
            return new[]
            {
                new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin),
                new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax)
            };
        }

        /// <summary>A sunken floor with a solid slab under it.</summary>
        static void PitFloor(Rect r, float y, Material m = null)
        {
            // Without a material the floor uses the worn ground, which also falls back to rough
            // paving.
            if (m == null) WornFlat(RectPoly(r), y);
            else FlatRect(m, r, y, 4f);
            // The slab is 0.6 m thick, has no material and ends exactly at the floor height y.
            Span(null, r.xMin, r.xMax, y - 0.6f, y, r.yMin, r.yMax, true);
        }

        /// <summary>A retaining wall set back from the line, with drain holes and an optional coping.</summary>
        static void Retaining(Vector2 a, Vector2 b, float y0, float y1, float side, Material m = null, bool coping = true)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than 5 cm are skipped, which also keeps the division by len below
            // away from zero.
            if (len < 0.05f) return;
            Vector2 dir = d / len;
            // n is the left-hand normal of a→b, flipped when side is −1. The wall itself is pushed
            // 0.2 m the other way.
            Vector2 n = new Vector2(-dir.y, dir.x) * side;
            Vector2 from = a - n * 0.2f;
            Vector2 to = b - n * 0.2f;
            Wall(m ?? _m.concrete, from, to, y0, y1, 0.4f, true);
            // Example: a 6 m run has drains at 1.2 and 3.6. The next step, 6.0, fails the test s <
            // 5.4.
            for (float s = 1.2f; s < len - 0.6f; s += 2.4f)
            {
                Vector2 p = a + dir * s + n * 0.01f;
                // Each drain sits 1 cm to the n side of the line and 0.45 m above the base. Its
                // yaw from atan2(n.x, n.y) turns it to face along n.
                Box(_m.slate, L3(p.x, y0 + 0.45f, p.y), new Vector3(0.12f, 0.12f, 0.04f), Mathf.Atan2(n.x, n.y) * Mathf.Rad2Deg);
            }
            if (coping)
                Wall(_m.coping, from, to, y1, y1 + 0.1f, 0.55f, false);
        }

        /// <summary>A straight flight of steps with a sloped collider and handrails on both sides.</summary>
        static void Stair(Vector2 top, Vector2 bottom, float y0, float y1, float w, Material tread = null)
        {
            // The parameter names aside, "top" is simply the end that has height y0.
            tread = tread ?? _m.stone;
            Vector2 d = bottom - top;
            float len = d.magnitude;
            if (len < 0.1f) return;
            Vector2 dir = d / len;
            Vector2 side = new Vector2(-dir.y, dir.x);
            float rise = y0 - y1;
            // Steps are about 0.17 m high, with at least two. Example: the skyway's 4.9 m rise
            // gives round(28.8) = 29 steps of 0.169 m each.
            int steps = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(rise) / 0.17f));
            float run = len / steps;
            float step = Mathf.Abs(rise) / steps;
            float yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
            for (int i = 0; i < steps; i++)
            {
                Vector2 p = top + dir * (run * (i + 0.5f));
                // Tread i sits at the height of its far edge, (i + 1) / steps of the way from y0
                // to y1. The box is step + 0.12 tall, so it reaches down to meet the tread before
                // it.
                float y = Mathf.Lerp(y0, y1, (i + 1f) / steps);
                Box(tread, L3(p.x, y - 0.06f, p.y), new Vector3(w, 0.12f + step, run + 0.02f), yaw);
            }
            // Yaw makes local z point from top to bottom. A positive pitch, when y0 is above y1,
            // tilts that axis downward along the flight.
            float pitch = Mathf.Atan2(rise, len) * Mathf.Rad2Deg;
            Vector2 mid = (top + bottom) * 0.5f;
            // The slope collider is as long as the hypotenuse and is lowered 0.15 m, half its
            // thickness, so its top face runs along the midline between the two end heights.
            SolidQ(L3(mid.x, (y0 + y1) * 0.5f - 0.15f, mid.y), new Vector3(w, 0.3f, Mathf.Sqrt(len * len + rise * rise)),
                   Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f));
            foreach (float s in new[] { -1f, 1f })
            {
                // Rails run 0.08 m in from each edge and 0.95 m above both ends.
                Vector2 o = side * (s * (w * 0.5f - 0.08f));
                Rod(_m.iron, L3(top.x + o.x, y0 + 0.95f, top.y + o.y), L3(bottom.x + o.x, y1 + 0.95f, bottom.y + o.y), 0.025f, 6);
            }
        }

        /// <summary>A lit name board.</summary>
        static void WindowSign(string name, Vector3 at, float yaw, float width)
        {
            Box(_m.board, at, new Vector3(width, 0.62f, 0.06f), yaw);
            // The glow strip sits 0.36 m below the centre, just under the 0.62 m board's lower
            // edge.
            Box(_m.signGlow, at + Vector3.down * 0.36f, new Vector3(width * 0.94f, 0.04f, 0.04f), yaw);
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The text is pushed 0.04 m along the board's forward direction and turned 180°, so it
            // reads from that face.
            Label(_chunk, name, at + fwd * 0.04f, yaw + 180f, 0.44f, new Color(1f, 0.92f, 0.7f), true);
        }

        // ------------------------------------------------------------------ playground

        static void Playground()
        {
            // The pieces are built in this fixed sequence.
            WaterTower();
            LightTowers();
            Skyway();
            Corridor();
            RopeBridge();
            Cover();
            Junctions();
            Thicket();
        }

        static void WaterTower()
        {
            Begin("The water tower", true);
            Vector2 c = SwingZooPlan.WaterTower;
            const float H = 19f;
            const float Tank = 3.4f;

            // Four splayed legs with cross bracing between neighbours.
            for (int leg = 0; leg < 4; leg++)
            {
                // The legs stand at 45°, 135°, 225° and 315°. Each splays from a 4.6 m foot radius
                // to a 3.4 m head radius at 19 m.
                float ang = leg * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                Vector2 foot = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (Tank + 1.2f);
                Vector2 head = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Tank;
                Rod(_m.iron, L3(foot.x, 0f, foot.y), L3(head.x, H, head.y), 0.16f, 8);
                Drum(_m.concrete, L3(foot.x, 0f, foot.y), 0.45f, 0.5f, 8);
                Vector3 along = L3(head.x, H, head.y) - L3(foot.x, 0f, foot.y);
                // The leg collider is centred on the leg's midpoint and turned from vertical onto
                // the leg's direction.
                SolidQ(L3((foot.x + head.x) * 0.5f, H * 0.5f, (foot.y + head.y) * 0.5f), new Vector3(0.36f, H, 0.36f),
                       Quaternion.FromToRotation(Vector3.up, along.normalized));

                // For leg 3 this angle is 405°, so the bracing wraps round to leg 0 without any
                // modulo.
                float nextAng = (leg + 1) * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                Vector2 nextFoot = c + new Vector2(Mathf.Cos(nextAng), Mathf.Sin(nextAng)) * (Tank + 1.2f);
                Vector2 nextHead = c + new Vector2(Mathf.Cos(nextAng), Mathf.Sin(nextAng)) * Tank;
                for (int tier = 0; tier < 3; tier++)
                {
                    // The tiers span 1.5 to 7.17, 7.17 to 12.83 and 12.83 to 18.5 m. Lerping by
                    // height / H finds the leg's position at that height, because each leg is
                    // straight from 0 to H.
                    float lo = 1.5f + tier * (H - 2f) / 3f;
                    float hi = lo + (H - 2f) / 3f;
                    Vector2 a0 = Vector2.Lerp(foot, head, lo / H);
                    Vector2 b0 = Vector2.Lerp(nextFoot, nextHead, lo / H);
                    Vector2 a1 = Vector2.Lerp(foot, head, hi / H);
                    Vector2 b1 = Vector2.Lerp(nextFoot, nextHead, hi / H);
                    Rod(_m.iron, L3(a0.x, lo, a0.y), L3(b0.x, lo, b0.y), 0.07f, 5);
                    // These two thin diagonals cross the tier in an X above its horizontal strut.
                    Rod(_m.iron, L3(a0.x, lo, a0.y), L3(b1.x, hi, b1.y), 0.035f, 4);
                    Rod(_m.iron, L3(b0.x, lo, b0.y), L3(a1.x, hi, a1.y), 0.035f, 4);
                }
            }

            // Ring beam and walkway deck.
            Drum(_m.iron, L3(c.x, H, c.y), Tank + 0.4f, 0.35f, 24);
            Drum(_m.timber, L3(c.x, H + 0.35f, c.y), Tank + 1.6f, 0.12f, 24);
            // The deck collider is (3.4 + 1.6) × 1.6 = 8 m square.
            Solid(L3(c.x, H + 0.3f, c.y), new Vector3((Tank + 1.6f) * 1.6f, 0.25f, (Tank + 1.6f) * 1.6f), 0f);

            // Walkway railing.
            for (int i = 0; i < 24; i++)
            {
                float a0 = i * Mathf.PI * 2f / 24f;
                float a1 = (i + 1) * Mathf.PI * 2f / 24f;
                Vector2 p = c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * (Tank + 1.5f);
                Vector2 q = c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * (Tank + 1.5f);
                Rod(_m.iron, L3(p.x, H + 0.47f, p.y), L3(p.x, H + 1.5f, p.y), 0.03f, 4);
                Rod(_m.iron, L3(p.x, H + 1.5f, p.y), L3(q.x, H + 1.5f, q.y), 0.035f, 4);
                // Each of the 24 railing segments also gets a 0.08 m wall with no material,
                // running from post foot to rail height.
                Wall(null, p, q, H + 0.47f, H + 1.5f, 0.08f, true);
            }

            // Tank, conical roof and beacon.
            Drum(_m.render, L3(c.x, H + 0.47f, c.y), Tank + 0.2f, 4.6f, 28);
            // The tank runs from H + 0.47 to H + 5.07, and the roof taper starts at that top edge.
            Solid(L3(c.x, H + 2.8f, c.y), new Vector3(Tank * 2.2f, 4.6f, Tank * 2.2f), 0f);
            SwingCentralPark.AddTaper(Of(_m.zinc).v, Of(_m.zinc).t, L3(c.x, H + 5.07f, c.y), L3(c.x, H + 7f, c.y), Tank + 0.55f, 0.25f, 28);
            // The zinc UVs are filled after the taper is appended to the zinc bag.
            FillUv(_m.zinc);
            Solid(L3(c.x, H + 5.6f, c.y), new Vector3(Tank * 1.7f, 1f, Tank * 1.7f), 0f);
            Rod(_m.iron, L3(c.x, H + 7f, c.y), L3(c.x, H + 7.8f, c.y), 0.05f, 6);
            Box(_m.beacon, L3(c.x, H + 7.95f, c.y), new Vector3(0.3f, 0.3f, 0.3f), 0f);

            // Ladder up the south side.
            Vector2 low = c + new Vector2(0f, -(Tank + 1.2f));
            // The ladder leans from a 4.6 m radius on the south (−z) side out to 4.95 m at the
            // top. Both rail feet start a further 0.5 m out.
            Vector2 high = c + new Vector2(0f, -(Tank + 1.55f));
            foreach (float s in new[] { -0.25f, 0.25f })
                Rod(_m.iron, L3(low.x + s, 0f, low.y - 0.5f), L3(high.x + s, H + 0.4f, high.y), 0.025f, 4);
            // Rungs every 0.35 m from 0.4 m give 54 rungs, the last at 18.95 m.
            for (float y = 0.4f; y < H; y += 0.35f)
            {
                Vector2 p = Vector2.Lerp(low + Vector2.down * 0.5f, high, y / H);
                Rod(_m.iron, L3(p.x - 0.25f, y, p.y), L3(p.x + 0.25f, y, p.y), 0.015f, 4);
            }

            // The zoo's name on all four sides of the tank.
            foreach (float yaw in new[] { 0f, 90f, 180f, 270f })
            {
                // At yaw 0 back is −z, so the name goes on the south face, 3.64 m out from the
                // centre, just outside the 3.6 m tank.
                Vector3 back = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
                Label(_chunk, "SWING CITY ZOO", L3(c.x, H + 2.8f, c.y) + back * (Tank + 0.24f), yaw, 0.85f, new Color(0.12f, 0.26f, 0.18f), false);
            }
            End();
        }

        static void LightTowers()
        {
            Begin("The yard's light towers", true);
            // lit is post-incremented, so only the first two towers in plan order get a flood. The
            // rest keep only their lamp boxes.
            int lit = 0;
            foreach (Vector2 d in SwingZooPlan.LightTowers)
            {
                // Three-legged lattice mast.
                for (int leg = 0; leg < 3; leg++)
                {
                    // The three legs stand 120° apart, from a 0.9 m foot radius to a 0.35 m head
                    // radius at 16 m.
                    float ang = leg * Mathf.PI * 2f / 3f;
                    Vector2 foot = d + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.9f;
                    Vector2 head = d + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.35f;
                    Rod(_m.iron, L3(foot.x, 0f, foot.y), L3(head.x, 16f, head.y), 0.07f, 5);
                    // Nine braces per leg, at 1.2 through 14.0 m, each rising 0.8 m onto the next
                    // leg.
                    for (float y = 1.2f; y < 15.5f; y += 1.6f)
                    {
                        float nextAng = (leg + 1) * Mathf.PI * 2f / 3f;
                        Vector2 p = Vector2.Lerp(foot, head, y / 16f);
                        Vector2 q = Vector2.Lerp(d + new Vector2(Mathf.Cos(nextAng), Mathf.Sin(nextAng)) * 0.9f,
                                                 d + new Vector2(Mathf.Cos(nextAng), Mathf.Sin(nextAng)) * 0.35f, (y + 0.8f) / 16f);
                        Rod(_m.iron, L3(p.x, y, p.y), L3(q.x, y + 0.8f, q.y), 0.025f, 4);
                    }
                }
                Drum(_m.concrete, L3(d.x, 0f, d.y), 1.25f, 0.4f, 10);
                Solid(L3(d.x, 8f, d.y), new Vector3(1.2f, 16f, 1.2f), 0f);
                Box(_m.iron, L3(d.x, 16.1f, d.y), new Vector3(2.6f, 0.2f, 1.2f), 0f);
                Solid(L3(d.x, 16.1f, d.y), new Vector3(2.6f, 0.2f, 1.2f), 0f);

                // Lamps aimed at the big cat house; only the first two towers cast light.
                Vector2 aim = (SwingZooPlan.CatsO - d).normalized;
                // The yaw turns local +z toward the cat house, so the three lamps sit 0.8 m apart
                // sideways and 0.35 m forward.
                float yaw = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
                for (int i = -1; i <= 1; i++)
                    Box(_m.lantern, L3(d.x, 16.55f, d.y) + Quaternion.Euler(0f, yaw, 0f) * new Vector3(i * 0.8f, 0f, 0.35f), new Vector3(0.6f, 0.5f, 0.25f), yaw);
                if (lit++ < 2)
                {
                    // The flood is aimed at the ground 4 m beyond the cat house centre, along the
                    // same line.
                    Vector2 target = SwingZooPlan.CatsO + aim * 4f;
                    Flood(L3(d.x, 16.4f, d.y) + new Vector3(aim.x, 0f, aim.y) * 0.6f, L3(target.x, 0f, target.y), 2.2f, 48f, 48f, "the yard's light tower");
                }
            }
            End();
        }

        static void Skyway()
        {
            Begin("The skyway", true);
            const float H = 4.9f;
            const float Z = -102.6f;
            const float X0 = 160.6f, X1 = 186.2f;
            Rect st = SwingZooPlan.SkywayStair;
            // The stair climbs from ground level at st.yMax to deck height just inside st.yMin.
            Stair(new Vector2(st.center.x, st.yMax), new Vector2(st.center.x, st.yMin + 0.4f), 0f, H, st.width - 0.2f, _m.deck);
            foreach (Vector2 p in new[] { new Vector2(st.xMin + 0.1f, st.yMin + 0.3f), new Vector2(st.xMax - 0.1f, st.yMin + 0.3f) })
                Rod(_m.iron, L3(p.x, 0f, p.y), L3(p.x, H - 0.15f, p.y), 0.08f, 6);

            // Deck, landing, columns and cross beams.
            Span(_m.deck, X0, X1, H - 0.15f, H, Z - 1.2f, Z + 1.2f, true);
            // The landing fills the stair's width from the deck's far edge to where the stair
            // arrives.
            Span(_m.deck, st.xMin, st.xMax, H - 0.15f, H, Z - 1.2f, st.yMin + 0.4f, true);
            // Columns stand every 6 m from x = 161.6 to 185.6, five pairs in all. The cross beams
            // below reuse the same x values.
            for (float x = X0 + 1f; x <= X1; x += 6f)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    Rod(_m.iron, L3(x, 0f, Z + s * 1.1f), L3(x, H - 0.15f, Z + s * 1.1f), 0.09f, 6);
                    Solid(L3(x, H * 0.5f, Z + s * 1.1f), new Vector3(0.18f, H, 0.18f), 0f);
                }
            }
            for (float x = X0 + 1f; x <= X1; x += 6f)
                Span(_m.iron, x - 0.1f, x + 0.1f, H - 0.45f, H - 0.15f, Z - 1.25f, Z + 1.25f, false);
            foreach (float s in new[] { -1f, 1f })
                Railing(new Vector2(X0 + 0.6f, Z + s * 1.15f), new Vector2(X1, Z + s * 1.15f), 1.1f, H);

            Label(_chunk, "SKYWAY", L3(st.center.x, H + 1.4f, st.yMax - 0.2f), 180f, 0.4f, new Color(0.95f, 0.88f, 0.62f), false);
            End();
        }

        static void Corridor()
        {
            Begin("The keepers' corridor", true);
            Rect r = SwingZooPlan.Corridor;
            FlatRect(_m.concrete, r, 0.03f, 3f);

            // Brick side walls with slate vents.
            foreach (float x in new[] { r.xMin, r.xMax })
            {
                // Both side walls are 0.3 m thick. The slate vents are 0.34 m wide, so they show
                // on both faces.
                Span(_m.brick, x - 0.15f, x + 0.15f, 0f, 3.1f, r.yMin, r.yMax, true);
                // Vents start 6 m in and repeat every 9 m while at least 4 m remain.
                for (float z = r.yMin + 6f; z < r.yMax - 4f; z += 9f)
                    Span(_m.slate, x - 0.17f, x + 0.17f, 1.6f, 2f, z, z + 1.6f, false);
            }

            // Roof slab and coping.
            Span(_m.concrete, r.xMin - 0.3f, r.xMax + 0.3f, 3.1f, 3.35f, r.yMin, r.yMax, true);
            Span(_m.coping, r.xMin - 0.35f, r.xMax + 0.35f, 3.35f, 3.35f + 0.07f, r.yMin, r.yMax, false);

            // Both ends: lintel, lamp and a keepers-only board facing out.
            foreach (float z in new[] { r.yMin, r.yMax })
            {
                // s is −1 at the yMin end and +1 at the other, which pushes the lamp, board and
                // label outward at each end.
                float s = z == r.yMin ? -1f : 1f;
                Span(_m.brick, r.xMin, r.xMax, 2.4f, 3.1f, z - 0.15f, z + 0.15f, true);
                Span(_m.iron, r.xMin + 0.3f, r.xMax - 0.3f, 2.3f, 2.42f, z - 0.18f, z + 0.18f, false);
                Box(_m.lantern, L3(r.center.x, 2.65f, z + s * 0.3f), new Vector3(0.3f, 0.3f, 0.2f), 0f);
                Box(_m.board, L3(r.center.x, 2.95f, z + s * 0.2f), new Vector3(2.6f, 0.3f, 0.04f), 0f);
                // The label sits 0.03 m in front of the board. Its yaw flips between the ends so
                // that each faces outward.
                Label(_chunk, "KEEPERS ONLY", L3(r.center.x, 2.95f, z + s * 0.23f), z == r.yMin ? 0f : 180f, 0.16f, Color.white, false);
            }

            // Crates and a cart along the way.
            Span(_m.timber, r.xMin + 0.4f, r.xMin + 1.5f, 0f, 1.1f, r.yMin + 9f, r.yMin + 10.1f, true);
            Span(_m.timber, r.xMax - 1.4f, r.xMax - 0.3f, 0f, 0.9f, r.yMin + 18f, r.yMin + 19f, true);
            Cart(new Vector2(r.center.x - 0.4f, r.yMin + 26f), 0f);
            End();
        }
    }
}
