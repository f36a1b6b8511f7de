using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Builds the zoo: its gate, paths, lamps, fences, trees, building footprints and labels.
    /// </summary>
    public static partial class SwingZooBuild
    {
        /// The gate: twin masonry piers, a laid stone arch between them, gilt lettering on a
        /// board under the crown, lanterns, iron uprights, railings to either side and two
        /// lamp posts.
        static void Arch(float top)
        {
            // The gate's centre line is at x = 46. Half the opening is 9, so each pier's centre
            // sits at ±10.3 in z. Boxes() records the same 44.7–47.3 by ±10.3 footprint, so any
            // change here must be matched there.
            float gx = 46f, hz = 9f;
            // piers
            foreach (float s in new[] { -1f, 1f })
            {
                float z = s * (hz + 1.3f);
                // The pier stops at top + 8.6. The arch springs 0.3 lower (bz = top + 8.3), so its
                // end voussoirs sink into the pier tops and leave no visible seam.
                Span(_m.stone, gx - 1.3f, gx + 1.3f, top, top + 8.6f, z - 1.3f, z + 1.3f);  // capped below the voussoirs
                // a cap over the pier, and a dark plinth at its foot
                Span(_m.white, gx - 1.3f - 0.312f, gx + 1.3f + 0.312f, top + 8.6f,
                    top + 8.6f + 0.4f, z - 1.3f - 0.312f, z + 1.3f + 0.312f);
                // The plinth is shallow and wider than the pier by 0.13 on each side. It does not
                // cast shadows, so it adds no shadow cost for so small a lip.
                Span(_m.rockDark, gx - 1.3f - 0.13f, gx + 1.3f + 0.13f, top, top + 0.9f, z - 1.3f - 0.13f, z + 1.3f + 0.13f, cast: false);
                // The lantern's centre is 0.95 above the cap's base, so it sits on the 0.4 cap.
                // The iron plate at + 1.5 caps the lantern's 0.9 height.
                Box(_m.lantern, L3(gx, top + 8.6f + 0.95f, z), new Vector3(0.6f, 0.9f, 0.6f));
                Box(_m.iron, L3(gx, top + 8.6f + 1.5f, z), new Vector3(0.8f, 0.12f, 0.8f));
                // a single tall slab on the pier's outer face
                Box(_m.rock, L3(gx - 1.3f - 0.04f, top + 4.2f, z), new Vector3(0.1f, 2.6f, 1.8f));
            }
            // a really arched arch — voussoirs along a semicircle, not a beam on two posts
            float halfz = hz, spring = 2.4f, bz = top + 8.6f - 0.3f;
            // Every voussoir uses the same stone material as the piers.
            var cols = _m.stone;
            // Fourteen segments sample the half-sine from z = -9 to +9. Each one spans 18 / 14 ≈
            // 1.29 in z.
            int vs = 14;
            for (int i = 0; i < vs; i++)
            {
                // At i = 7 the sine reaches 1, so the crown stands at bz + 2.4. Both ends return
                // to bz at z = ±9.
                float z0 = Mathf.Lerp(-halfz, halfz, i / (float)vs), z1 = Mathf.Lerp(-halfz, halfz, (i + 1) / (float)vs);
                float y0 = bz + spring * Mathf.Sin(i / (float)vs * Mathf.PI),
                      y1 = bz + spring * Mathf.Sin((i + 1) / (float)vs * Mathf.PI);
                // each voussoir spans two neighbouring points of the curve
                Vector3 a0 = L3(gx, y0, z0), a1 = L3(gx, y1, z1);
                // Each block is lengthened by 0.06 so neighbouring voussoirs overlap and no gap
                // shows at the bends. The up hint is Vector3.right, so the block's 0.9 side lies
                // along x, the thickness of the arch.
                BoxQ(cols, (a0 + a1) * 0.5f, new Vector3(0.9f, 1.6f, (a1 - a0).magnitude + 0.06f), Quaternion.LookRotation((a1 - a0).normalized, Vector3.right));
            }
            // One box collider stands in for the whole curved arch. It reaches from bz to about bz
            // + 3.1, covering the crown at bz + 2.4, and spans the full 18 between the piers.
            Solid(L3(gx, bz + spring * 0.6f, 0f), new Vector3(1.6f, spring * 1.3f, halfz * 2f));
            // the board under the crown, with glowing strips along its edges
            float boardY = bz - 1.25f;
            // The board is 0.36 thick and 14.4 long. The glow strips (±7) and gilt trim (±7.3) are
            // sized against its ±0.85 height and this length, so change them together.
            Span(_m.board, gx - 0.18f, gx + 0.18f, boardY - 0.85f, boardY + 0.85f, -7.2f, 7.2f, cast: false);
            Span(_m.signGlow, gx - 0.24f, gx - 0.19f, boardY - 0.85f, boardY - 0.72f, -7f, 7f, cast: false);
            Span(_m.signGlow, gx + 0.19f, gx + 0.24f, boardY - 0.85f, boardY - 0.72f, -7f, 7f, cast: false);
            Span(_m.signGlow, gx - 0.24f, gx - 0.19f, boardY + 0.72f, boardY + 0.85f, -7f, 7f, cast: false);
            Span(_m.signGlow, gx + 0.19f, gx + 0.24f, boardY + 0.72f, boardY + 0.85f, -7f, 7f, cast: false);
            // gilt trim along the top and bottom
            Span(_m.gilt, gx - 0.26f, gx + 0.26f, boardY - 0.95f, boardY - 0.85f, -7.3f, 7.3f, cast: false);
            // The trim overlaps the board edge by 0.1, so the board's corners stay hidden.
            Span(_m.gilt, gx - 0.26f, gx + 0.26f, boardY + 0.85f, boardY + 0.95f, -7.3f, 7.3f, cast: false);
            // Each hanger runs from the top trim up to the arch's underside at the same z. For
            // side = 5: t = 5 / 9 · 0.5 + 0.5 ≈ 0.778 and sin(0.778π) ≈ 0.643, so the rod ends at
            // bz + 1.54. This matches the voussoir curve, because the loop above maps z = lerp(-9,
            // 9, t).
            foreach (float side in new[] { -5f, 5f })
                Rod(_m.iron, L3(gx, boardY + 0.95f, side), L3(gx, bz + spring * Mathf.Sin((side / halfz * 0.5f + 0.5f) * Mathf.PI), side), 0.05f);
            // the lettering gilt and facing outward on both faces
            Label(_chunk, "SWING CITY ZOO", L3(gx - 0.27f, boardY, 0f), 90f, 1f, new Color(1f, 0.92f, 0.7f), lit: true);
            // The two faces sit just outside the board's 0.26 trim and are turned ±90° to read
            // outward. One is lit, using the glow material, so it shows at night.
            Label(_chunk, "SWING CITY ZOO", L3(gx + 0.27f, boardY, 0f), -90f, 1f, new Color(1f, 0.92f, 0.7f), lit: true);
            // the gate — six iron uprights across the opening, each with a drum beside it
            for (int i = 0; i < 6; i++)
            {
                // The six uprights run from z = -2.6 to z = 2.65, 1.05 apart. Each drum sits 0.5
                // beyond its upright.
                float x = -2.6f + i * 1.05f;
                Span(_m.iron, gx - 1.2f, gx + 1.2f, top, top + 1.05f, x - 0.08f, x + 0.08f);
                Drum(_m.iron, L3(gx, top, x + 0.5f), 0.12f, 1f);
            }
            // iron railings running back from each pier: a top rail, a kick-plate, mesh between
            // and a post at the far end
            foreach (float s in new[] { -1f, 1f })
            {
                // The rail narrows slightly, from |z| = 8.9 at the pier to 8.7 at its far end 4.6
                // back.
                Vector2 a = new Vector2(gx, s * (halfz - 0.1f)), b = new Vector2(gx - 4.6f, s * (halfz - 0.3f));
                Wall(_m.iron, a, b, top + 2.45f, top + 2.6f, 0.08f, cast: false);
                Wall(_m.iron, a, b, top + 0.10f, top + 0.22f, 0.08f, cast: false);
                // The mesh spans from the kick-plate's base to the top rail's top, so the two
                // rails frame it.
                Wall(_m.mesh, a, b, top + 0.10f, top + 2.6f, 0.02f, cast: false);
                Rod(_m.iron, L3(b.x, top, b.y), L3(b.x, top + 2.6f, b.y), 0.05f);
            }
            // lamp posts either side of the gate
            foreach (float s in new[] { -1f, 1f })
            {
                // The lamp bases stand 9 back from the gate, at z = ±6. Each spot aims at the
                // board 2 in from its side, so the two beams cross onto the lettering.
                Vector3 g = L3(gx - 9f, top + 0.4f, s * 6f);
                Box(_m.iron, g, new Vector3(0.5f, 0.4f, 0.5f));
                Lights.Add(SwingLairKit.Spot(_lights, g + Vector3.up * 0.3f, L3(gx, boardY, s * 2f), new Color(1f, 0.88f, 0.7f), 4f, 26f, 34f, false, "the arch"));
            }
        }

        /// Paths and roads as ribbons: roads in asphalt with a white centre line, wide paths in
        /// blocks with kerbs, narrow ones in gravel with an iron edge. A zebra of painted bars
        /// lies on concrete wherever there is land across the forecourt.
        static void Paths()
        {
            // Culling is off for the path meshes.
            Begin("Paths and roads", cull: false, y: 0f);
            // how far each surface stands above the ground
            const float Pave = 0.018f, Turf = 0.028f;
            foreach (var p in SwingZooPlan.Paths)
            {
                // a wide path that is not a road is paved in blocks
                bool flags = !p.road && p.half >= 2.9f;
                Material m = p.road ? _m.asphalt : flags ? _m.blocks : _m.gravel;
                float d = p.road ? Pave : Turf;
                Ribbon(m, p.pts, p.closed, p.half, d, p.road ? 6f : 3f);
                if (p.road)
                {
                    // a white centre line on the asphalt
                    Ribbon(_m.white, p.pts, p.closed, 0.07f, d + 0.004f, 2f);
                }
                else if (flags)
                {
                    // wide paths are kerbed on both sides
                    Kerbs(p.pts, p.closed, p.half + 0.075f, d);
                    // A negative offset puts the kerb on the right-hand side of the path,
                    // mirroring the one above.
                    Kerbs(p.pts, p.closed, -p.half - 0.075f, d);
                }
                else
                {
                    // narrow paths get a thin iron edge
                    Ribbon(_m.iron, Offset(p.pts, p.closed, p.half + 0.01f), p.closed, 0.01f, d + 0.02f, 4f);
                    // Offset() pushes to the left, so a negative distance gives the right-hand
                    // edge.
                    Ribbon(_m.iron, Offset(p.pts, p.closed, -p.half - 0.01f), p.closed, 0.01f, d + 0.02f, 4f);
                }
            }

            // the zebra: white bars on concrete, with a wider gap between -60 and -70
            for (float x = -36f; x > SwingZooPlan.SouthRoadV + 12f; x -= x < -60f && x > -70f ? 12f : 6f)
                for (float z = 40f; z > -22f; z -= 2.8f)
                    if (OnLand(new Vector2(z, x), 5f))
                    {
                        // Each concrete slab is 2.8 deep in z, which equals the z step, so the
                        // slabs tile without gaps. The white bar takes the first 0.08 of each
                        // slab.
                        Span(_m.concrete, z - 1.4f, z + 1.4f, 0.012f, 0.016f, x - 2.9f, x + 2.9f, cast: false);
                        Span(_m.white, z - 1.4f, z - 1.32f, 0.016f, 0.02f, x - 2.5f, x + 2.5f, cast: false);
                    }
            End();
        }

        /// The line `d` to the left of a polyline, each point pushed out along its local normal.
        static Vector2[] Offset(Vector2[] pts, bool closed, float d)
        {
            // Open lines clamp to their end points, so the first and last tangents are one-sided.
            // Closed lines wrap around. If two consecutive points coincide, the tangent normalises
            // to zero and that point is not moved.
            int n = pts.Length;
            var o = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var a = closed ? pts[(i - 1 + n) % n] : pts[Mathf.Max(i - 1, 0)];
                var b = closed ? pts[(i + 1) % n] : pts[Mathf.Min(i + 1, n - 1)];
                var t = (b - a).normalized;
                // (-t.y, t.x) is t turned 90° anticlockwise, i.e. to the left. A negative d gives
                // the right side.
                o[i] = pts[i] + new Vector2(-t.y, t.x) * d;
            }
            return o;
        }

        static readonly List<Vector4> _treesForMap = new List<Vector4>(512);
        static readonly Color GrassSeen = new Color(0.3574902f, 0.6039216f, 0.17882355f);
        static readonly Color GEarth = new Color(0.43f, 0.36f, 0.27f);
        static readonly Color GTrodden = new Color(0.38f, 0.32f, 0.24f);
        static readonly Color GWet = new Color(0.26f, 0.24f, 0.18f);
        static readonly Color GLitter = new Color(0.34f, 0.27f, 0.18f);
        static readonly Color GMulch = new Color(0.25f, 0.17f, 0.11f);
        static readonly Color GVerge = new Color(0.46f, 0.47f, 0.27f);
        static readonly Color TShade = new Color(0.72f, 0.8f, 0.78f);
        static readonly Color TDry = new Color(1.22f, 1.08f, 0.78f);
        static readonly Color TLush = new Color(0.82f, 0.97f, 0.9f);

        /// A standard lamp at each of the plan's points, raised onto the pavement where it stands
        /// on one; each bulb's world position is recorded.
        static void Lamps()
        {
            Begin("Lamps");
            // The list is cleared first so a rebuild does not duplicate bulbs.
            BulbsSource.Clear();
            var o = SwingZooLand.Origin;
            foreach (var at in SwingZooPlan.Lamps)
            {
                // Kind 3 raises the lamp to the sidewalk's height. The sidewalk height is in world
                // units, so dividing by U brings it into local units.
                float k = SwingZooLand.KindAt(o.x + at.x, o.z + at.z), top = k == 3 ? SwingCityBoxes.SidewalkTop / U : 0;
                Standard(new Vector3(at.x, top, at.z));
                // The bulb is recorded in world units: the origin is added and the sum scaled by
                // U. It sits 4.1 above the lamp's base.
                BulbsSource.Add(new Vector3((o.x + at.x) * U, (top + 4.1f) * U, (o.z + at.z) * U));
            }
            End();
        }

        /// A chain-link fence between two points.
        static void FenceRun(Vector2 a, Vector2 b, float tall = 2.4f, Material mesh = null, float lean = 0f)
        {
            ChainLink(a, b, tall, lean, mesh);
        }

        /// The perimeters, with a service gate in the south run.
        static void Fences()
        {
            Begin("Fences", true, y: 0f);
            float x = 48f, nv = SwingZooLand.NorthV;
            float bay = SwingZooPlan.SouthRoadV;

            // north boundary
            FenceRun(new Vector2(x, 11.6f), new Vector2(x, nv - 5f));
            // south boundary, broken by the service gate
            FenceRun(new Vector2(x, -11.6f), new Vector2(x, bay + 4.5f));
            // The gap runs from bay - 4.5 to bay + 4.5. The concrete posts below are centred
            // exactly on these two ends.
            FenceRun(new Vector2(x, bay - 4.5f), new Vector2(x, -160f));
            // the service gate: concrete posts either side, a bar, and a sign so a visitor knows
            // it is not theirs to use
            foreach (float s in new[] { -1f, 1f })
            {
                Span(_m.concrete, x - 0.5f, x + 0.5f, 0f, 3f, bay + s * 4.5f - 0.5f, bay + s * 4.5f + 0.5f);
            }
            Span(_m.iron, x - 0.35f, x - 0.25f, 0f, 2.4f, bay + 5f, bay + 12.6f, cast: false);
            // The board is 4 long from bay + 5.2, so its centre is at bay + 7.2. The label is
            // placed there, 0.02 proud of the board's face.
            Span(_m.board, x - 0.6f, x - 0.55f, 1.6f, 2.6f, bay + 5.2f, bay + 5.2f + 4, cast: false);
            Label(_chunk, "SERVICE ENTRANCE · KEEPERS ONLY", L3(x - 0.62f, 2.1f, bay + 7.2f), 90f, 0.22f,
                                                        Color.white, false);

            // along the shore, east of the gate line
            var shore = SwingZooLand.Shore;
            var l = SwingZooLand.Origin;
            Vector2 runFrom = default;
            bool running = false;
            // Only every second shore point is used. The normal at each point comes from its
            // neighbours on either side, clamped at the ends.
            for (int i = 0; i < shore.Length; i += 2)
            {
                var p = shore[i];
                var q = shore[Mathf.Min(i + 1, shore.Length - 1)];
                var u = shore[Mathf.Max(i - 1, 0)];
                var dir = (q - u).normalized;
                // 5 m in from the shore
                var wp = p + new Vector2(-dir.y, dir.x) * 5f - new Vector2(l.x, l.z);
                // Clearing `running` means no fence is drawn across a stretch where the shore dips
                // west of the line. The run restarts at the next eastern point.
                if (wp.x < x + 1f) { running = false; continue; }   // nothing west of the gate line
                if (running) FenceRun(runFrom, wp);
                runFrom = wp; running = true;
            }
            End();
        }

        /// Trees on a jittered grid over the park's outline, kept off the water's edge, the
        /// wolves, the elephant yard and the keep-out areas.
        static void Forest()
        {
            Begin("Trees", y: 0);
            var o = SwingZooLand.Origin;
            var loop = SwingZooLand.Outline;
            // If the outline is empty, the bounds stay inverted, neither loop runs, and no trees
            // are planted.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var p in loop)
            {
                x0 = Mathf.Min(x0, p.x - o.x); x1 = Mathf.Max(x1, p.x - o.x);
                z0 = Mathf.Min(z0, p.y - o.z); z1 = Mathf.Max(z1, p.y - o.z);
            }
            int kept = 0;
            const float Spacing = 8.5f;
            for (float z = z0; z < z1; z += Spacing)
                for (float x = x0; x < x1; x += Spacing)
                {
                    // All six random draws happen before any test rejects the cell. Every grid
                    // cell therefore uses the same number of draws, and changing a rejection test
                    // does not shift the trees in later cells.
                    var at = new Vector2(x + (_rng.Next01() - 0.5f) * Spacing * MapCellM, z + (_rng.Next01() - 0.5f) * Spacing * MapCellM);
                    float h = 7f + _rng.Next01() * 7f;
                    // roughly one in three is a shrub
                    bool shrub = _rng.Next01() < 0.3f;
                    int stage = (int)(_rng.Next01() * 3);
                    float yaw = _rng.Next01() * 6.283f;
                    float keep = _rng.Next01();
                    if (!OnLand(at, 4.5f)) continue;
                    if (InWolves(at) || InHabitat(at) || KeptOut(at, 1.5f)) continue;
                    // near the land's edge or the gate line the trees stand thicker; west of the
                    // gate line a little thicker than east of it
                    bool nwOpen = !(OnLand(at, 22f) && Mathf.Abs(at.x - 48f) >= 10f);
                    bool carLot = at.x < 48f;
                    float limit = nwOpen ? 0.85f : carLot ? 0.45f : 0.38f;
                    if (keep > limit) continue;
                    // 0 shade · 1 pine · 2 shrub · 3 lakeside · 4 orchard in dry · 5 bare in wet
                    int sp = shrub ? 2 : stage == 1 ? 1 : 0;
                    // Interior cells only keep keep ≤ 0.45, so near the lake they always pass keep
                    // < 0.6. The 0.6 test only thins lakeside trees on open ground.
                    if (SwingZooPlan.InLake(at, 12f) && keep < 0.6f) sp = 3;
                    else if (carLot && stage == 2) sp = 4;
                    else if (!nwOpen && keep < 0.05f) sp = 5;
                    ParkTree(at, h, sp, yaw, solid: true);
                    kept++;
                }
            End();
            Debug.Log($"[SWING] zoo · {kept} trees planted");
        }

        // ------------------------------------------------------------------
        // ground the trees keep off
        // ------------------------------------------------------------------

        static bool InWolves(Vector2 f)
        {
            var w = SwingZooPlan.Wolves;
            // The wolf pen is enlarged by 1 on every side.
            return f.x > w.xMin - 1f && f.x < w.xMax + 1f && f.y > w.yMin - 1f && f.y < w.yMax + 1f;
        }

        /// the elephant yard, bare ground with no tree
        static bool InHabitat(Vector2 f)
        {
            var y = SwingZooPlan.ElephantYard;
            // The yard's west edge is a fixed x = 206, not the yard's own xMin. The other three
            // edges have a 1 margin.
            if (f.x > 206f && f.x < y.xMax + 1f && f.y > y.yMin - 1f && f.y < y.yMax + 1f) return true;
            return false;
        }

        /// The buildings' footprints, handed to the city's box list at their roof heights.
        static void Boxes()
        {
            var o = SwingZooLand.Origin;
            float kerb = SwingCityBoxes.SidewalkTop / U;
            // The ticket hall and shop stand on the kerb, so their roofs are measured from it. The
            // other buildings use absolute heights.
            Footprint(SwingZooPlan.TicketHall, kerb + 5.55f);
            Footprint(SwingZooPlan.Shop, kerb + 5.55f);
            Footprint(SwingZooPlan.Aquarium, 11.5f);
            Footprint(SwingZooPlan.Reptiles, 8.4f);
            Footprint(SwingZooPlan.Keepers, 6.4f);
            Footprint(SwingZooPlan.MonkeyHouse, 9.4f);
            Footprint(SwingZooPlan.Barn, BarnH);
            Footprint(SwingZooPlan.Cafe, 4.4f);
            var cats = SwingZooPlan.CatsO;
            // The cats' footprint lies north of CatsO, from y + 8 to y + 17.3, and is 22.8 wide.
            Footprint(Rect.MinMaxRect(cats.x - 11.4f, cats.y + 8f, cats.x + 11.4f, cats.y + 17.3f), 4.9f);
            // the gate's piers
            foreach (float s in new[] { -1f, 1f })
                Footprint(Rect.MinMaxRect(44.7f, s * 10.3f - 1.3f, 47.3f, s * 10.3f + 1.3f), kerb + 9f);

            void Footprint(Rect r, float top)
            {
                var c = r.center;
                // The footprint is shifted by the origin and scaled by U into world units, like
                // the bulbs in Lamps().
                SwingCityBoxes.Add((o.x + c.x) * U, (o.z + c.y) * U, r.width * U, r.height * U, top * U, 0f);
            }
        }

        /// Text in the built-in font, standing at `local` under `under`, culled when small on screen.
        static void Label(Transform under, string text, Vector3 local, float yaw, float tall, Color ink, bool lit = false)
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Without the built-in font, no label is made at all.
            if (_font == null) return;
            if (_textMat == null)
            {
                var shader = Shader.Find("Swing/Label3D");
                // If the shader is missing, both fields point at the font's own material. The lit
                // label then looks like the plain one and is not added to GlowMaterials.
                _textMat = shader != null
                    ? new Material(shader) { name = "Zoo label", mainTexture = _font.material.mainTexture }
                    : _font.material;
                _litTextMat = shader != null
                    ? new Material(shader) { name = "Zoo label, lit", mainTexture = _font.material.mainTexture }
                    : _font.material;
                if (shader != null)
                {
                    // Components above 1 make the lettering glow bright.
                    _litTextMat.SetColor("_Color", new Color(3.2f, 2.8f, 2f, 1f));
                    GlowMaterials.Add(_litTextMat);
                }
                // The handler is attached only once, even if the materials are made again.
                if (!_hooked)
                {
                    _hooked = true;
                    Font.textureRebuilt += Rebuilt;
                }
            }
            // "~nomerge" in the name keeps the label as its own object.
            var go = new GameObject(text + "~nomerge");
            go.transform.SetParent(under, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // With font size 96, the character size is scaled by tall, so tall comes out as the
            // letter height in world units.
            tm.characterSize = tall * 0.1f;
            tm.color = ink;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = lit ? _litTextMat : _textMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var lod = go.AddComponent<LODGroup>();
            // The label is culled below 2% of screen height.
            lod.SetLODs(new[] { new LOD(0.02f, new Renderer[] { mr }) });
            lod.localReferencePoint = Vector3.zero;
            // Text is estimated at 0.62 × tall per character. For example, "SWING CITY ZOO" (14
            // characters, tall 1) gives a size of 8.68.
            lod.size = Mathf.Max(tall, tall * 0.62f * text.Length);
        }

        /// The font's atlas was rebuilt: point the label materials at the new texture.
        static void Rebuilt(Font f)
        {
            // Labels only use _font, so rebuilds of other fonts are ignored. A rebuild can replace
            // the atlas texture, which would leave the materials sampling the old one.
            if (f != _font) return;
            if (_textMat != null) _textMat.mainTexture = f.material.mainTexture;
            if (_litTextMat != null) _litTextMat.mainTexture = f.material.mainTexture;
        }

        /// A board on an iron post, lettered on both faces.
        static void Sign(string text, Vector2 at, float yaw)
        {
            Rod(_m.iron, L3(at.x, 0f, at.y), L3(at.x, 2.2f, at.y), 0.05f);
            Box(_m.board, L3(at.x, 1.9f, at.y), new Vector3(2.2f, 0.62f, 0.07f), yaw);
            var face = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The board is 0.07 thick, so its faces are at ±0.035 and the text stands 0.01 proud
            // of each. The front label is turned 180° so both faces read from outside.
            Label(_chunk, text, L3(at.x, 1.9f, at.y) + face * 0.045f, yaw + 180f, 0.36f, new Color(0.95f, 0.85f, 0.55f), false);
            Label(_chunk, text, L3(at.x, 1.9f, at.y) - face * 0.045f, yaw, 0.36f, new Color(0.95f, 0.85f, 0.55f), false);
        }

        static readonly Dictionary<Material, Bag> _bags = new Dictionary<Material, Bag>(32);
        static readonly HashSet<Material> _quiet = new HashSet<Material>();
        public static readonly List<Light> Lights = new List<Light>(16);
        public static readonly List<Material> GlowMaterials = new List<Material>(8);
        public static readonly List<Vector3> BulbsSource = new List<Vector3>(160);
        static readonly List<Rect> _keepOut = new List<Rect>(64);

        /// A timber tower: four posts, two platforms and ropes between them.
        internal static void Tower(Vector2 at, float s, float h, float yaw)
        {
            var q = Quaternion.Euler(0, yaw, 0);
            var feet = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 chooses x and bit 1 chooses z. In index order 0→1→2→3, steps 1→2 and 3→0
                // cross diagonally, and the ropes below follow this order.
                var c = q * new Vector3((i & 1) == 0 ? -s : s, 0, (i & 2) == 0 ? -s : s);
                feet[i] = L3(at.x, 1.2f, at.y) + c;
                Rod(_m.timber, feet[i] + Vector3.down * 0.6f, feet[i] + Vector3.up * h, 0.14f);
                // a collider per post
                Solid(feet[i] + Vector3.up * h * 0.5f, new Vector3(0.28f, h, 0.28f));
            }
            foreach (var lift in new[] { h * .38f, h * .75f })
            {
                BoxQ(_m.timber, L3(at.x, 1.2f + lift, at.y), new Vector3(s * 2 + .3f, .12f, s * 2 + .3f), q);
                // The collider is 0.3 narrower than the visible platform, so the overhang has no
                // collider.
                Solid(L3(at.x, 1.2f + lift, at.y), new Vector3(s * 2, .12f, s * 2), yaw);
            }
            for (int i = 0; i < 4; i++)
                Rod(_m.rope, feet[i] + Vector3.up * h, feet[(i + 1) % 4] + Vector3.up * (h * .38f), .03f, 4);
            // A loose rope hangs from post 0's upper platform, 2.5 out and 0.6 × h down.
            Rod(_m.rope, feet[0] + Vector3.up * h * .75f, feet[0] + Vector3.up * h * .75f + q * new Vector3(-2.5f, -h * .6f, 0), .03f, 4);
        }

        /// One pane of glass across the thinnest dimension of a box.
        internal static void Pane(Vector3 c, Vector3 size, Quaternion q)
        {
            Vector3 n, u;
            // The pane lies across the box's thinnest axis. n and u are half-extents along the
            // other two axes, so the quad covers that face.
            if (size.x <= size.y && size.x <= size.z) { n = q * Vector3.forward * (size.z * .5f); u = q * Vector3.up * (size.y * .5f); }
            else if (size.y <= size.z) { n = q * Vector3.right * (size.x * .5f); u = q * Vector3.forward * (size.z * .5f); }
            else { n = q * Vector3.right * (size.x * .5f); u = q * Vector3.up * (size.y * .5f); }
            Quad(_m.glass, c - n - u, c - n + u, c + n + u, c + n - u,
                 new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        }

        /// A collider-only wall from the floor up to 1.2, half a metre thick.
        static void RetainingWall(Vector2 a, Vector2 b, float floor)
        {
            Wall(null, a, b, floor, 1.2f, 0.5f, true);
        }

        /// A rough rock wall along a run, bowed slightly out at its middle.
        static void RockWall(Vector2 a, Vector2 b, int seed, float floor)
        {
            var d = (b - a).normalized;
            // The run extends one map cell past each end. Its midpoint is pushed 0.25 to the left.
            RockRun(_m.rock, new[] { a - d * MapCellM, Vector2.Lerp(a, b, .5f) + new Vector2(-d.y, d.x) * 0.25f, b + d * MapCellM },
                    -floor + .7f, -floor + 1.2f, 2.2f, seed, 1f, floor);
        }

        /// Keeps trees off a rectangle and a margin around it.
        internal static void KeepOut(Rect r, float m = 2f)
        {
            // Rects are stored already grown by the margin, so later tests need no margin for
            // this.
            _keepOut.Add(Rect.MinMaxRect(r.xMin - m, r.yMin - m, r.xMax + m, r.yMax + m));
        }

        static readonly List<Vector2> _bedsForMap = new List<Vector2>(128);

        static readonly Dictionary<string, RockMesh> _rockCache = new Dictionary<string, RockMesh>(64);

        static readonly List<RockJob> _jobs = new List<RockJob>(24);
        static readonly RockMesh[] _boulders = new RockMesh[6];
        static readonly List<Rect> _holes = new List<Rect>(4);

        sealed class RockMesh
        {
            public Vector3[] v;
            public Vector3[] n;
            public int[] t;
        }

        sealed class Leg
        {
            public List<Prim> prims;
            public float cutY;
            public float step;
            public float tMax;
            public Vector3 a;
            public Vector3 b;
            public int around;
            public bool capA;
            public bool capB;
        }

        sealed class RockJob
        {
            public Mesh prepared;
            public string key;
            public string name;
            public Material m;
            public bool solid;
            public Transform chunk;
            public GameObject go;
            public List<Leg> legs;
            public List<RockMesh> parts;
            public IEnumerator<int> it;
            public List<Mesh> owned;
        }

        sealed class Bag
        {
            public readonly List<Vector3> v = new List<Vector3>(1024);
            public readonly List<int> t = new List<int>(2048);
            public readonly List<Vector2> uv = new List<Vector2>(1024);
            /// <summary>
            /// The normals list starts empty.
            /// </summary>
            public readonly List<Vector3> n = new List<Vector3>(0);
        }
    }
}
