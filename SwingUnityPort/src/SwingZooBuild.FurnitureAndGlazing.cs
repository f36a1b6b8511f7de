/*
 * Builds the zoo grounds' street furniture (bins, lamp standards, lecterns, fingerposts, railings,
 * kerbs) and scatters benches, bins and shrub beds along the main loop path. It also supplies the
 * zoo's shader-backed materials, glass panes, glazed walls and chain-link fences. Visible geometry
 * is appended to per-material bags fetched with Of, and collision comes from Solid or from Wall
 * calls given a null material. The shaders are looked up once, and each material factory falls
 * back to a SwingLairKit material, or to a caller's fallback, when its shader is absent. Grounds
 * brackets its work between Begin and End and draws from a fixed-seed Random so the layout
 * repeats. The last helpers build rock primitives with a precomputed reach, copy a RockMesh into a
 * bag under a transform, and run SkinSteps to completion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Swing City Zoo - the build: the grounds' furniture, shaders, glazing, chain-link and the mesh helpers.
    /// Partial by topic.
    /// </summary>
    public static partial class SwingZooBuild
    {
        // A street bin: an iron foot, a board drum, an iron lip and a lid.
        private static void Bin(Vector2 f)
        {
            // Stacked from the ground up: the foot to .25, the drum from .22 to .90, the lip from
            // .90 to .96, then the lid at .97; the single 1 m collider covers the whole stack.
            Drum(_m.iron, L3(f.x, 0, f.y), .05f, .25f, 6);
            Drum(_m.board, L3(f.x, .22f, f.y), .26f, .68f, 12);
            Drum(_m.iron, L3(f.x, .90f, f.y), .28f, .06f, 12);
            Lump(_m.iron, L3(f.x, .97f, f.y), new Vector3(.26f, .08f, .26f));
            Solid(L3(f.x, .5f, f.y), new Vector3(.5f, 1f, .5f));
        }

        // A lamp standard: an iron pole on a drum foot, a lantern at the head.
        private static void Standard(Vector3 foot)
        {
            // The pole runs from .6 to h - .45 (3.65 m), and the lantern box is centred at h +
            // .05.
            float h = 4.1f;
            Drum(_m.iron, foot, .20f, .55f, 8);
            Drum(_m.iron, foot + Vector3.up * .55f, .15f, .08f, 8);
            // AddTaper gets only the bag's vertex and triangle lists, not its UVs, so FillUv runs
            // before any other helper appends to the iron bag.
            SwingCentralPark.AddTaper(Of(_m.iron).v, Of(_m.iron).t, foot + Vector3.up * .6f, foot + Vector3.up * (h - .45f), .085f, .055f, 8);
            FillUv(_m.iron);
            Drum(_m.iron, foot + Vector3.up * (h - .45f), .10f, .07f, 8);
            Drum(_m.iron, foot + Vector3.up * (h - .30f), .17f, .05f, 8);
            // The lantern at the head, its rain cap and four arms.
            Box(_m.lantern, foot + Vector3.up * (h + .05f), new Vector3(.26f, .5f, .26f));
            for (int i = 0; i < 4; i++)
            {
                // The angles are 45°, 135°, 225° and 315°, so the arms stand on the lantern's
                // diagonals; at radius .19 they clear its corners, which lie .13·√2 ≈ .184 out.
                float ya = i * Mathf.PI * .5f + Mathf.PI * .25f;
                Vector3 o = new Vector3(Mathf.Cos(ya), 0, Mathf.Sin(ya)) * .19f;
                Rod(_m.iron, foot + o + Vector3.up * (h - .25f), foot + o + Vector3.up * (h + .32f), .016f, 4);
            }
            BoxQ(_m.iron, foot + Vector3.up * (h + .38f), new Vector3(.42f, .06f, .42f), Quaternion.identity);
            // The rain cap is a four-sided cone from h + .4 to h + .62, narrowing from .24 to .02.
            SwingCentralPark.AddTaper(Of(_m.iron).v, Of(_m.iron).t, foot + Vector3.up * (h + .4f), foot + Vector3.up * (h + .62f), .24f, .02f, 4);
            FillUv(_m.iron);
            Rod(_m.iron, foot + Vector3.up * (h + .6f), foot + Vector3.up * (h + .78f), .02f, 4);
            // The collider covers only the pole's lower 3.2 m, not the lantern.
            Solid(foot + Vector3.up * 1.6f, new Vector3(.18f, 3.2f, .18f));
        }

        private static void Lectern(Vector2 f, float yaw, string name, string line)
        {
            // The legs stand ±.55 along the yawed right axis, and the reading board is tilted 50°
            // about its own x axis on top of the yaw.
            Quaternion q = Quaternion.Euler(0, yaw, 0);
            Vector3 foot = L3(f.x, 0, f.y);
            Vector3 ahead = q * Vector3.forward, side = q * Vector3.right;
            foreach (float sd in new float[] { -.55f, .55f })
                BoxQ(_m.iron, foot + side * sd + Vector3.up * .5f, new Vector3(.06f, 1f, .06f), q);
            Quaternion tq = q * Quaternion.Euler(50, 0, 0);                         // toward the reader
            Vector3 top = foot + Vector3.up * 1.08f + ahead * .05f;
            // The iron backing sits .03 along the tilted forward axis behind the parchment and is
            // slightly larger (1.34 × .78 against 1.28 × .72), so it shows as a rim.
            BoxQ(_m.iron, top - tq * Vector3.up * 0 + tq * Vector3.forward * .03f, new Vector3(1.34f, .78f, .04f), tq);
            BoxQ(_m.panel, top + tq * Vector3.forward * 0, new Vector3(1.28f, .72f, .03f), tq);    // parchment
            // The reading face is on the tilted back side. The ink band at .017 back with a .004
            // depth spans .015 to .019, just on the .03 panel's face, and the labels at .022 sit
            // in front of both.
            Vector3 back = tq * Vector3.back, up = tq * Vector3.up;
            BoxQ(_m.panelInk, top + up * .27f + back * .017f, new Vector3(1.28f, .16f, .004f), tq);
            BoxQ(_m.signGlow, top + up * .42f + back * .08f, new Vector3(1.1f, .025f, .03f), tq);
            BoxQ(_m.iron, top + up * .43f + back * .06f, new Vector3(1.3f, .02f, .14f), tq);
            LabelQ(name, top + up * .27f + back * .022f, tq, .11f, new Color(.09f, .16f, .12f));
            // Only the second line is optional; the name and the footer are always written.
            if (!string.IsNullOrEmpty(line))
                LabelQ(line, top + up * .06f + back * .022f, tq, .055f, new Color(.93f, .86f, .62f));
            LabelQ("SWING CITY ZOO", top - up * .26f + back * .022f, tq, .035f, new Color(.7f, .66f, .5f));
            // The collider is turned by the same yaw as the lectern.
            Solid(foot + Vector3.up * .6f, new Vector3(1.3f, 1.2f, .3f), yaw);
        }

        // A Label oriented to stand in the tilted plane (its own yaw reads as roll only at yaw 0).
        private static void LabelQ(string text, Vector3 at, Quaternion q, float tall, Color ink)
        {
            // This assumes Label has just added the label as _chunk's last child. The rotation q
            // then replaces whatever the zero yaw set.
            Label(_chunk, text, at, 0, tall, ink);
            _chunk.GetChild(_chunk.childCount - 1).localRotation = q;
        }

        private static void Fingerpost(Vector2 f, params (string name, Vector2 at)[] arms)
        {
            // The foot drum and the 3.1 m pole share one centre, with the gilt knob on top.
            Drum(_m.iron, L3(f.x, 0, f.y), .09f, .4f, 8);
            Rod(_m.iron, L3(f.x, 0, f.y), L3(f.x, 3.1f, f.y), .06f, 8);
            Lump(_m.gilt, L3(f.x, 3.2f, f.y), new Vector3(.1f, .1f, .1f));
            for (int i = 0; i < arms.Length; i++)
            {
                // Each arm points from the post toward its target. A target equal to the post
                // yields a zero direction, so that board is centred on the post at yaw 0.
                Vector2 d = (arms[i].at - f).normalized;
                // Atan2(x, y) makes +z 0° and +x 90°, matching the yaw Box and Label take.
                float yaw = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
                // The arms step down by .36 per index: 2.75, 2.39, 2.03 for three arms.
                float ah = 2.75f - i * .36f;
                Vector2 mid = f + d * .78f;
                // The board is 1.45 long, centred .78 out, so it spans about .055 to 1.505 from
                // the post, and the gilt tip at 1.52 caps its end.
                Box(_m.board, L3(mid.x, ah, mid.y), new Vector3(.05f, .27f, 1.45f), yaw);
                Box(_m.gilt, L3(f.x + d.x * 1.52f, ah, f.y + d.y * 1.52f), new Vector3(.055f, .12f, .06f), yaw);
                Vector3 pm = new Vector3(d.y, 0, -d.x);
                // The name goes on both faces of the board. The ±.03 sideways offset clears the
                // board's .025 half-thickness, and the ±90° yaws turn each label outward.
                Label(_chunk, arms[i].name, L3(mid.x, ah, mid.y) + pm * .03f, yaw + 90, .13f, new Color(.95f, .88f, .62f));
                Label(_chunk, arms[i].name, L3(mid.x, ah, mid.y) - pm * .03f, yaw - 90, .13f, new Color(.95f, .88f, .62f));
            }
            Solid(L3(f.x, 1.5f, f.y), new Vector3(.15f, 3, .15f));
        }

        // A waist-high iron rail between two points: posts, a top rail, two lower
        // rails and a collider along it.
        private static void Railing(Vector2 a, Vector2 b, float h = 1.05f, float y = 0)
        {
            float len = Vector2.Distance(a, b);
            // Spans under .2 m get nothing, not even a collider.
            if (len < .2f) return;
            // The bay count is rounded up so posts are at most 1.8 apart; 5 m gives 3 bays and 4
            // posts about 1.67 apart.
            int bays = Mathf.Max(1, Mathf.CeilToInt(len / 1.8f));
            for (int i = 0; i <= bays; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)bays);
                Rod(_m.iron, L3(p.x, y, p.y), L3(p.x, y + h, p.y), .028f, 6);
            }
            Rod(_m.iron, L3(a.x, y + h, a.y), L3(b.x, y + h, b.y), .03f, 6);
            foreach (float rh in new float[] { .36f, .68f })
                Rod(_m.iron, L3(a.x, y + h * rh, a.y), L3(b.x, y + h * rh, b.y), .012f, 4);
            // The collider is a .08-thick wall with no material, running the rail's full height.
            Wall(null, a, b, y, y + h, .08f, true);
        }

        // Kerbs along a path, offset to one side of it.
        private static void Kerbs(Vector2[] pts, bool closed, float o, float y)
        {
            Vector2[] k = Offset(pts, closed, o);
            int n = k.Length;
            // Closed paths include the wrap-around segment from the last point to the first, so n
            // kerbs; open paths get n - 1.
            for (int i = closed ? n : n - 1, j = 0; j < i; j++)
                Wall(_m.kerb, k[j], k[(j + 1) % n], y - .12f, y + .06f, .15f, false);
        }
        private static void Grounds()
        {
            // The seed is fixed, so every build places and sizes the shrubs identically. Any
            // change in the order of rng draws reshuffles everything after it.
            Begin("The grounds' dressing", cull: true);
            _bedsForMap.Clear();
            var rng = new System.Random(2311);

            // Benches and bins down the main loop, a shrub bed behind each.
            SwingZooPlan.Path loop = SwingZooPlan.Paths[0];
            int n = loop.pts.Length;
            // run is the distance along the loop to the current segment's start, and at is the
            // next site's distance: the first at 14, then every 34, carried across segments. A 20
            // m first segment places one site at 14, and the next segment picks up 28 m into
            // itself.
            float run = 0, at = 14;
            for (int i = 0; i < n; i++)
            {
                // The segment index wraps with % n whatever the path's closed flag, so the loop is
                // always treated as closed.
                Vector2 a = loop.pts[i], seg = loop.pts[(i + 1) % n] - a;
                float len = seg.magnitude;
                if (len < .01f) continue;
                // aside is the left-hand perpendicular of the walking direction; the bench sits
                // 4.8 off that side.
                Vector2 dir = seg / len, aside = new Vector2(-dir.y, dir.x);
                for (; at < run + len; at += 34)
                {
                    Vector2 mid = a + dir * (at - run) + aside * 4.8f;
                    // A rejected site still advances at by 34, so the spacing of later sites is
                    // unchanged.
                    if (SwingZooPlan.InLake(mid, 3) || KeptOutHard(mid)) continue;
                    // The bench's yaw comes from -aside, so it faces back toward the path.
                    Bench(mid, Mathf.Atan2(-aside.x, -aside.y) * Mathf.Rad2Deg);
                    Bin(mid + dir * 1.6f);
                    Vector2 bed = mid + aside * 2.6f;
                    // A bed in the lake drops only the shrubs and the map entry; the bench and bin
                    // already placed stay.
                    if (SwingZooPlan.InLake(bed, 2)) continue;
                    Shrub(bed, 1.2f + (float)rng.NextDouble() * .5f, rng.Next(3), (float)rng.NextDouble() * 360);
                    Shrub(bed + dir * 2.2f, .9f, rng.Next(3), (float)rng.NextDouble() * 360);
                    // The recorded point lies between the two shrubs, which are at 0 and 2.2 along
                    // dir.
                    _bedsForMap.Add(bed + dir);
                }
                run += len;
            }

            // Shrubs along the animal houses' long sides, clear of their middles and the paths.
            foreach (Rect h in new[] { SwingZooPlan.Aquarium, SwingZooPlan.Reptiles, SwingZooPlan.MonkeyHouse })
                for (float x = h.xMin + 1.5f; x < h.xMax - 1; x += 3.4f)
                    foreach (float zz in new[] { h.yMin - 1f, h.yMax + 1f })
                    {
                        Vector2 s = new Vector2(x, zz);
                        // Sites within 6 of the house's centre x, or too near a path by the margin
                        // MapCellM, are skipped before any rng draw, so a skip consumes no random
                        // numbers.
                        if (Mathf.Abs(x - h.center.x) < 6 || KeptOutPath(s, MapCellM)) continue;
                        Shrub(s, .75f + (float)rng.NextDouble() * .35f, rng.Next(3), (float)rng.NextDouble() * 360);
                    }

            // The lecterns, one at each exhibit.
            Lectern(new Vector2(194, -93.4f), 180, "BROWN BEAR", "Ursus arctos");
            Lectern(new Vector2(205.6f, -46), 90, "AFRICAN ELEPHANT", "Loxodonta africana");
            Lectern(new Vector2(113, -21.2f), 90, "RHESUS MACAQUE", "Macaca mulatta");
            Lectern(new Vector2(176, 66.2f), 180, "WHITE-HANDED GIBBON", "Hylobates lar");
            Lectern(new Vector2(122.8f, 77.6f), 0, "GREY WOLF", "Canis lupus");
            Lectern(new Vector2(SwingZooPlan.Aviary.x + 5.5f, SwingZooPlan.Aviary.y - 17f - 2.6f), 0, "BIRDS OF PREY", "The raptor aviary");
            Lectern(new Vector2(125.6f, -110), 90, "TIGER", "Panthera tigris");
            Lectern(new Vector2(174.4f, -110), -90, "LION", "Panthera leo");

            // Four fingerposts, one inside each corner of the grounds, pointing on to the
            // other quarters.
            float inX = 26, w_ = 98, e_ = 202, lo_ = -87, hi_ = 72;
            Vector2 Corner(float u, float v, float du, float dv) { return new Vector2(u, v) + new Vector2(du, dv).normalized * (inX - 6f); }
            Fingerpost(Corner(w_ + inX, lo_ + inX, -1, -1), ("BIG CATS", new Vector2(150, -95)), ("CAFE", new Vector2(125, -70)), ("WAY OUT", new Vector2(72, 0)));
            Fingerpost(Corner(e_ - inX, lo_ + inX, 1, -1), ("BEARS", new Vector2(214, -92)), ("ELEPHANTS", new Vector2(205, -10)), ("BIG CATS", new Vector2(150, -95)));
            Fingerpost(Corner(e_ - inX, hi_ - inX, 1, 1), ("AVIARY", SwingZooPlan.Aviary), ("MONKEY HOUSE", new Vector2(166, 64)), ("ELEPHANTS", new Vector2(205, 20)));
            Fingerpost(Corner(w_ + inX, hi_ - inX, -1, 1), ("WOLF WOODS", new Vector2(136, 77)), ("AQUARIUM", new Vector2(72, 32)), ("WAY OUT", new Vector2(72, 0)));
            End();
        }

        private static bool KeptOutHard(Vector2 f)
        {
            // The inequalities are strict, so a point exactly on a keep-out rectangle's edge is
            // not kept out.
            foreach (Rect r in _keepOut)
                if (f.x > r.xMin && f.x < r.xMax && f.y > r.yMin && f.y < r.yMax) return true;
            // the wolves, the habitats and the aviary's surroundings
            return InWolves(f) || InHabitat(f) || (f - SwingZooPlan.Aviary).sqrMagnitude < 19 * 19;
        }

        // A point too near a path's centreline to plant in.
        private static bool KeptOutPath(Vector2 f, float m)
        {
            foreach (SwingZooPlan.Path p in SwingZooPlan.Paths)
            {
                int n = p.pts.Length;
                for (int i = p.closed ? n : n - 1, j = 0; j < i; j++)
                    if (Seg(f, p.pts[j], p.pts[(j + 1) % n]) < p.half + m) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Shaders, vertex helpers, the mesh materials.
        // ---------------------------------------------------------------
        private static void LookShaders()
        {
            // A shader that is missing or unsupported on this hardware is logged and returned as
            // null.
            Shader S(string n)
            {
                Shader sh = Shader.Find(n);
                if (sh == null || !sh.isSupported)
                {
                    Debug.LogError("[SWING] zoo · shader " + n + " missing: the zoo falls back to Standard");
                    return null;
                }
                return sh;
            }
            // The flag is set before the lookups, so a failed lookup is not retried; the null
            // stays, and each factory checks its own shader.
            if (_shadersLooked) return;
            _shadersLooked = true;
            _surfSh = S("Swing/ZooSurface");
            _meshSh = S("Swing/ZooMesh");
            _glassSh = S("Swing/ZooGlass");
        }

        private static Material Surf(string name, int kind, Color a, Color b,
            float scale = 1, float gloss = .15f, float porous = .6f, bool puddles = false, float wetLine = -1000f, float wetBand = .35f,
            float metal = 0f, float relief = 1f, float grime = 1f)
        {
            LookShaders();
            // The fallback keeps only the first colour, gloss and metal; the second colour, the
            // kind, the wetness and the grain settings are lost.
            if (_surfSh == null) return SwingLairKit.Std(name, a, gloss, metal);
            var m = new Material(_surfSh) { name = name + " (zoo)" };
            m.SetColor("_Color", a); m.SetColor("_Color2", b); m.SetFloat("_Kind", kind);
            m.SetFloat("_Scale", scale); m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", metal);
            m.SetFloat("_Porous", porous); m.SetFloat("_Puddles", puddles ? 1 : 0);
            m.SetFloat("_WetLine", wetLine); m.SetFloat("_WetBand", wetBand);
            // The relief and the grime are registered with the surface grain.
            SwingSurfaceGrain.Register(m, "_Relief", relief, false);
            SwingSurfaceGrain.Register(m, "_Grime", grime, true);
            return m;
        }

        // Wire netting: the shader takes half the cell and half the wire width.
        private static Material Wire(string name, int kind, Color c, float cell, float wire, Material fallback = null)
        {
            LookShaders();
            // With no mesh shader the caller's fallback is returned, which is null when none was
            // given.
            if (_meshSh == null) return fallback;
            var m = new Material(_meshSh) { name = name + " (zoo)" };
            // The halving happens here, so a cell of 2 is stored as 1 and a wire of .04 as .02.
            m.SetColor("_Color", c); m.SetFloat("_Kind", kind); m.SetFloat("_Cell", cell * .5f); m.SetFloat("_Wire", wire * .5f);
            // Kind 1 is non-metallic; every other kind gets .55 metallic.
            m.SetFloat("_Glossiness", .35f); m.SetFloat("_Metallic", kind == 1 ? 0 : .55f);
            return m;
        }

        private static Material ZooGlass(string name, Color tint)
        {
            LookShaders();
            // The fallback builds its colour from the tint's rgb with a fixed alpha of .12, so the
            // tint's own alpha is ignored there.
            if (_glassSh == null) return SwingLairKit.Glass(name, new Color(tint.r, tint.g, tint.b, .12f), .94f);
            var m = new Material(_glassSh) { name = name + " (zoo)" };
            m.SetColor("_Tint", tint);
            return m;
        }

        // One quad, corners a-b-c-d, as two triangles into the material's bag.
        private static void Quad(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            SwingZooBuild.Bag bg = Of(m);
            // Indices are taken from the vertex count before adding, so the triangles address this
            // quad's four new vertices. That needs v and uv to stay the same length.
            int s = bg.v.Count;
            bg.v.Add(a); bg.v.Add(b); bg.v.Add(c); bg.v.Add(d);
            bg.uv.Add(ua); bg.uv.Add(ub); bg.uv.Add(uc); bg.uv.Add(ud);
            // The triangles are a-b-c and a-c-d, so the corner order sets which way the quad
            // faces.
            bg.t.Add(s); bg.t.Add(s + 1); bg.t.Add(s + 2);
            bg.t.Add(s); bg.t.Add(s + 2); bg.t.Add(s + 3);
        }

        // A glass pane between two plan points, with a collider unless asked otherwise.
        private static void Pane(Vector2 a, Vector2 b, float y0, float y1, bool solid = true, Material m = null)
        {
            m = m ?? _m.glass;
            Quad(m, L3(a.x, y0, a.y), L3(a.x, y1, a.y), L3(b.x, y1, b.y), L3(b.x, y0, b.y),
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            // The pane's collider is .06 thick; Glazing passes false and lays one collider over
            // all its bays.
            if (solid) Wall(null, a, b, y0, y1, .06f, true);
        }

        // A pane of any pitch: centre c, span sx along local x, span sz along local z.
        private static void PaneQ(Vector3 c, float sx, float sz, Quaternion q, Material m = null)
        {
            m = m ?? _m.glass;
            // px and pz are half-spans along the rotated axes, so the four corners lie ±sx/2 and
            // ±sz/2 from c.
            Vector3 px = q * Vector3.right * (sx * .5f), pz = q * Vector3.forward * (sz * .5f);
            Quad(m, c - px - pz, c - px + pz, c + px + pz, c + px - pz,
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        }

        // A glazed wall: bays of pane between iron mullions with an iron cap and sill,
        // the solid brick below/above handled by the caller's Walls. transom = each
        // bay split by a bar near its head.
        private static void Glazing(Vector2 a, Vector2 b, float y0, float y1, float bay = 1.6f, float bar = .07f, bool transom = false)
        {
            float len = Vector2.Distance(a, b);
            if (len < .05f) return;
            // The bay count is rounded to the nearest whole number, unlike Railing's ceiling: 5 m
            // with a 1.6 bay gives 3.125, so 3 bays of about 1.67.
            int bays = Mathf.Max(1, Mathf.RoundToInt(len / bay));
            for (int i = 0; i < bays; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)bays), q = Vector2.Lerp(a, b, (i + 1) / (float)bays);
                if (transom)
                {
                    // The transom sits 22% of the height below the head: y0 = 0 and y1 = 3 give
                    // 2.34.
                    float ty = y1 - (y1 - y0) * .22f;
                    Pane(p, q, y0, ty, false); Pane(p, q, ty, y1, false);
                    Wall(_m.iron, p, q, ty - bar * .5f, ty + bar * .5f, bar, false);
                }
                else Pane(p, q, y0, y1, false);
            }
            // There is one more mullion than bays, so both ends get one.
            for (int i = 0; i <= bays; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)bays);
                // Span takes axis-aligned x and z ranges, so each mullion is a bar-square post not
                // turned to the wall's direction.
                Span(_m.iron, p.x - bar * .5f, p.x + bar * .5f, y0, y1, p.y - bar * .5f, p.y + bar * .5f, false);
            }
            // The cap sits above y1 and the sill below y0, both 1.4 bars deep so they stand proud
            // of the mullions.
            Wall(_m.iron, a, b, y1, y1 + bar * 1.4f, bar * 1.4f, false);
            Wall(_m.iron, a, b, y0 - bar, y0, bar * 1.4f, false);
            Wall(null, a, b, y0, y1, .08f, true);
        }

        // ---------------------------------------------------------------
        // CHAIN-LINK: mesh between iron posts along a line, with a canted top
        // where a lean is asked.
        // ---------------------------------------------------------------
        private static void WirePanel(Material m, Vector2 a, Vector2 b, float y0, float y1)
        {
            float len = Vector2.Distance(a, b);
            Quad(m, L3(a.x, y0, a.y), L3(a.x, y1, a.y), L3(b.x, y1, b.y), L3(b.x, y0, b.y),
                new Vector2(0, y0 * .5f), new Vector2(0, y1 * .5f), new Vector2(len * .5f, y1 * .5f), new Vector2(len * .5f, y0 * .5f));
        }

        private static void ChainLink(Vector2 a, Vector2 b, float tall, float lean, Material mesh)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < .3f) return;
            Vector2 u = d / len, pm = new Vector2(-u.y, u.x);
            // Posts are at most 2.5 apart; 7 m gives 3 bays and 4 posts.
            int bays = Mathf.Max(1, Mathf.CeilToInt(len / 2.5f));
            float yaw = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
            // pm is the left-hand perpendicular; a negative lean pushes the cant to the right.
            Vector3 outPush = new Vector3(pm.x, 0, pm.y) * lean;                    // off the line
            for (int i = 0; i <= bays; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)bays);
                bool end = i == 0 || i == bays;
                // The end posts are .09 square and the intermediate ones .065.
                float ps = end ? .09f : .065f;
                Box(_m.iron, L3(p.x, tall * .5f, p.y), new Vector3(ps, tall, ps), yaw);
                Box(_m.concrete, L3(p.x, 0.04f, p.y), new Vector3(.3f, .08f, .3f), yaw);
                if (lean != 0)
                {
                    // Each cant iron rises .55 and leans out .55 × lean from its post top.
                    Vector3 top = L3(p.x, tall, p.y), head = top + outPush * .55f + Vector3.up * .55f;
                    Rod(_m.iron, top, head, .03f, 5);                               // the cant iron
                }
                // Since end holds at i == 0, this is just the first post. The stay runs from 1.2
                // along the line at .1 up to .85 of the post's height.
                if (end && i == 0) // a raking stay at the first post
                    Rod(_m.iron, L3(p.x, .1f, p.y) + new Vector3(u.x, 0, u.y) * 1.2f, L3(p.x, tall * .85f, p.y), .025f, 5);
            }
            Wall(_m.iron, a, b, tall - .05f, tall + .02f, .05f, false);             // top rail
            foreach (float rb in new float[] { .12f, tall * .5f })
                Rod(_m.iron, L3(a.x, rb, a.y), L3(b.x, rb, b.y), .006f, 4);
            // The netting runs from .06 to the full height, and a null mesh uses _m.mesh.
            WirePanel(mesh ?? _m.mesh, a, b, .06f, tall);
            if (lean != 0)
            {
                for (int i = 1; i <= 3; i++) // the wires along the cant
                {
                    // o is .183, .367 and .55, so the third wire meets the cant irons' heads.
                    float o = i / 3f * .55f;
                    Vector3 off = outPush * o + Vector3.up * o;
                    Rod(_m.iron, L3(a.x, tall, a.y) + off, L3(b.x, tall, b.y) + off, .007f, 4);
                }
            }
            // A leaning fence's collider is raised by .5 to cover the cant.
            Wall(null, a, b, 0, tall + (lean != 0 ? .5f : 0), .1f, true);
        }

        /// <summary>
        /// Returns how far a primitive extends from its centre along ax.
        /// </summary>
        private static float ReachAlong(in Prim p, Vector3 ax)
        {
            // This ignores ax: for kind 2 it is the largest radius plus k whatever the direction.
            if (p.kind == 2) return p.reach;                                        // sphere / ellipsoid: its whole reach
            Vector3 rx = p.q * Vector3.right, ry = p.q * Vector3.up, rz = p.q * Vector3.forward;
            // The other kinds project their rotated half-extents onto ax and add k: unrotated with
            // h = (1, 2, 3) and ax = up, this gives 2 + k.
            return Mathf.Abs(Vector3.Dot(rx, ax)) * p.h.x + Mathf.Abs(Vector3.Dot(ry, ax)) * p.h.y +
                Mathf.Abs(Vector3.Dot(rz, ax)) * p.h.z + p.k;
        }

        /// <summary>
        /// Bed and Joint differ only in kind (0 and 1); h.magnitude + k bounds the distance from
        /// the centre to a corner.
        /// </summary>
        static Prim Bed(Vector3 c, Vector3 h, Quaternion q, float round, float k)
        { return new Prim { kind = 0, c = c, h = h, q = q, round = round, k = k, reach = h.magnitude + k }; }
        static Prim Joint(Vector3 c, Vector3 h, Quaternion q, float round, float k)
        { return new Prim { kind = 1, c = c, h = h, q = q, round = round, k = k, reach = h.magnitude + k }; }
        /// <summary>
        /// The blob's h holds its radii, and its reach is the largest radius plus k.
        /// </summary>
        static Prim Blob(Vector3 c, Vector3 r, Quaternion q, float k)
        { return new Prim { kind = 2, c = c, h = r, q = q, k = k, reach = Mathf.Max(r.x, Mathf.Max(r.y, r.z)) + k }; }

        static void AddRockMesh(Material m, RockMesh r, Vector3 offset, Quaternion q, Vector3 scale)
        {
            SwingZooBuild.Bag bg = Of(m);
            // Normals are added only when the bag's normal list already matches its vertex count,
            // so a bag kept without normals stays without them.
            bool fn = bg.n.Count == bg.v.Count;
            int b = bg.v.Count;
            // With no rotation and unit scale, the vertices are only offset and the normals are
            // copied unchanged.
            bool id = q == Quaternion.identity && scale == Vector3.one;
            for (int i = 0; i < r.v.Length; i++)
            {
                // The scale is applied first, then the rotation, then the offset.
                Vector3 v = id ? r.v[i] + offset : offset + q * Vector3.Scale(r.v[i], scale);
                bg.v.Add(v);
                // The UVs are planar from the placed position, u = .3x and v = .3(z + y), so
                // adjacent rocks share one continuous grain.
                bg.uv.Add(new Vector2(v.x * .3f, v.z * .3f + v.y * .3f));
                if (fn)
                {
                    // The normals are divided by the scale before rotating, which keeps them
                    // perpendicular to surfaces stretched unevenly; they are then renormalised.
                    Vector3 nn = id ? r.n[i] : q * new Vector3(r.n[i].x / scale.x, r.n[i].y / scale.y, r.n[i].z / scale.z);
                    bg.n.Add(nn.normalized);
                }
            }
            // The rock's triangle indices are shifted by the vertex count the bag had before this
            // copy.
            foreach (int tt in r.t) bg.t.Add(b + tt);
            _rockVerts += r.v.Length;
        }

        /// <summary>
        /// Packs the arguments into a Leg unchanged.
        /// </summary>
        private static Leg MakeLeg(List<Prim> prims, float cutY, Vector3 a, Vector3 b,
            float step, int around, bool capA, bool capB, float tMax) =>
            new Leg { prims = prims, cutY = cutY, a = a, b = b, step = step, around = around, capA = capA, capB = capB, tMax = tMax };

        static RockMesh Skin(Leg L)
        {
            var parts = new List<RockMesh>(1);
            // Iterating SkinSteps to its end runs every step at once, without any time slicing
            // between them.
            foreach (int _ in SkinSteps(L, parts)) { }                              // no timer: run the steps to the end
            // parts[0] is read after the iterator ends, so SkinSteps must have added at least one
            // mesh to parts by then.
            return parts[0];
        }
    }
}
