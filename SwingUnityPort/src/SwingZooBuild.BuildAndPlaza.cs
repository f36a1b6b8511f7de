/*
 * Builds the zoo's scene geometry by appending vertices, UVs and triangles to per-material bags,
 * plus collider meshes and lights. Build is the entry point. It stores the root and owned list,
 * seeds the random generator, makes a fresh material set with MakeMats, resets the rockwork
 * counters and then runs the section builders in a fixed order. Rim and Ribbon are shared helpers
 * that extrude walls or lay strips along outlines. KeptOut and OnLand are placement tests against
 * keep-out rects, the lake, the aviary, paths and the shore. Plaza lays the entrance plaza and
 * calls Pavilion twice, once for each facing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingZooBuild
    {
        // ---------------------------------------------------------------------
        // Materials
        // ---------------------------------------------------------------------
        private static void Rim(Material m, Vector2[] ring, float y0, float y1, float w, float o = 0f)
        {
            // Each edge gets one wall, shifted o + w/2 to the right of its direction, which is
            // outward for a counter-clockwise ring. For example, with w = 0.4 and o = 0.1 the wall
            // is shifted by 0.3.
            int n = ring.Length;
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last edge back to ring[0], so the ring is always treated as
                // closed.
                Vector2 a = ring[i], b = ring[(i + 1) % n], d = b - a;
                // Repeated points give a zero-length edge, which has no usable normal, so they are
                // skipped.
                if (d.sqrMagnitude < 1e-6f) continue;
                Vector2 outv = new Vector2(d.y, -d.x).normalized * (o + w * 0.5f);
                Wall(m, a + outv, b + outv, y0, y1, w);
            }
        }

        /// <summary>
        /// A flat strip along a polyline, half wide either side, at height y;
        /// open or closed.
        /// </summary>
        private static void Ribbon(Material m, IList<Vector2> pts, bool closed, float half, float y, float tile = 4f)
        {
            // The bag may already hold vertices from earlier calls, so the new indices are offset
            // by first.
            Bag b = Of(m);
            int n = pts.Count;
            if (n < 2) return;
            int first = b.v.Count;
            for (int i = 0; i < n; i++)
            {
                // The direction at each point is the difference of its two neighbours. On an open
                // strip the clamped indices make the ends one-sided: at i = 0, prev is pts[0] and
                // the direction is pts[1] − pts[0].
                Vector2 prev = closed ? pts[(i - 1 + n) % n] : pts[Mathf.Max(i - 1, 0)];
                Vector2 nx = ((closed ? pts[(i + 1) % n] : pts[Mathf.Min(i + 1, n - 1)]) - prev).normalized;
                // The tangent is turned 90° counter-clockwise to get the left side; each point
                // adds a left vertex, then a right one.
                Vector2 lft = new Vector2(-nx.y, nx.x);
                Vector2 l = pts[i] + lft * half, r = pts[i] - lft * half;
                b.v.Add(new Vector3(l.x, y, l.y));
                b.v.Add(new Vector3(r.x, y, r.y));
                // UVs come from plan position divided by tile, so the texture repeats every tile
                // metres whatever the strip's length (4 m by default).
                b.uv.Add(l / tile);
                b.uv.Add(r / tile);
            }
            // A closed strip gets one extra segment joining the last pair of vertices to the
            // first.
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                // The modulo only wraps on a closed strip's last segment; on an open strip i + 1
                // never reaches n.
                int a = first + i * 2, c = first + ((i + 1) % n) * 2;
                b.t.Add(a); b.t.Add(c); b.t.Add(a + 1);
                b.t.Add(a + 1); b.t.Add(c); b.t.Add(c + 1);
            }
        }

        /// <summary>
        /// A tree in the park's own forms: conifers take the spire form, the
        /// others alternate between two leaf forms.
        /// </summary>
        private static void Tree(Vector2 f, float h, bool conifer, int leaf, float yaw, bool solid = true)
        {
            // Conifers use form 2, and other trees use leaf % 2, so leaf 3 gives form 1 and leaf 4
            // gives form 0.
            ParkTree(f, h, conifer ? 2 : leaf % 2, yaw, solid);
        }

        private static void MakeMats(Material paving)
        {
            // A local shorthand for opaque colours; its third argument is the blue component.
            Color C(float r, float g, float e) => new Color(r, g, e);
            // _quiet is rebuilt on every call and refilled further down.
            _quiet.Clear();
            var z = new Mats();
            z.lawn = SwingCentralPark.LendGrass("Zoo lawn", mown: true);
            z.rough = SwingCentralPark.LendGrass("Zoo grass", mown: false);
            z.meadow = SwingCentralPark.LendGrass("Zoo long grass", 7307075);
            z.gravel = SwingCentralPark.LendGravel("Zoo path", 12102289);
            // The city's sidewalk material, or a stand-in if there is none.
            z.paving = paving != null ? paving
                     : SwingLairKit.Std("Zoo paving", new Color(0.6f, 0.6f, 0.57f), 0.15f, 0f);
            // The service road.
            z.asphalt = SwingLairKit.Std("Zoo service road", new Color(0.13f, 0.135f, 0.14f), 0.12f, 0f);
            z.sand = Surf("Zoo yard sand", 6, C(0.70f, 0.58f, 0.40f), C(0.60f, 0.49f, 0.33f), 1f, 0.05f, 0.7f, true);
            z.kerb = Surf("Zoo kerb", 9, C(0.62f, 0.62f, 0.60f), C(0.55f, 0.55f, 0.53f), 0.7f, 0.22f, 0.4f);
            z.concrete = Surf("Zoo concrete", 1, C(0.60f, 0.59f, 0.56f), C(0.55f, 0.54f, 0.51f), 1f, 0.12f, 0.6f);
            // The moat variants keep their base material's settings but add the wet line and band,
            // and concrete and stone are also slightly darker.
            z.concreteMoat = Surf("Zoo moat's concrete", 1, C(0.58f, 0.57f, 0.54f), C(0.55f, 0.54f, 0.51f), 1f, 0.12f, 0.6f,
                wetLine: -1f, wetBand: 0.5f);
            z.brick = Surf("Zoo brick", 2, C(0.52f, 0.25f, 0.17f), C(0.40f, 0.18f, 0.12f), 1f, 0.12f, 0.6f);
            z.stone = Surf("Zoo stone", 9, C(0.70f, 0.66f, 0.58f), C(0.62f, 0.58f, 0.50f), 1f, 0.18f, 0.5f);
            z.stoneMoat = Surf("Zoo moat's stone", 9, C(0.68f, 0.64f, 0.56f), C(0.60f, 0.56f, 0.48f), 1f, 0.18f, 0.5f,
                wetLine: -1f, wetBand: 0.5f);
            z.coping = Surf("Zoo coping", 9, C(0.77f, 0.74f, 0.67f), C(0.71f, 0.68f, 0.61f), 1.3f, 0.22f, 0.45f);
            z.render = Surf("Zoo render", 5, C(0.86f, 0.83f, 0.76f), C(0.86f, 0.83f, 0.76f), 1f, 0.1f, 0.5f);
            z.timber = Surf("Zoo timber", 3, C(0.44f, 0.30f, 0.18f), C(0.34f, 0.23f, 0.13f), 1f, 0.16f, 0.6f);
            z.deck = Surf("Zoo boardwalk", 3, C(0.47f, 0.37f, 0.26f), C(0.38f, 0.29f, 0.2f), 1f, 0.16f, 0.6f, true);
            z.blocks = Surf("Zoo block paving", 4, C(0.71f, 0.65f, 0.55f), C(0.6f, 0.54f, 0.45f), 1f, 0.16f, 0.55f, true);
            z.floorTile = Surf("Zoo house floor", 4, C(0.50f, 0.50f, 0.48f), C(0.44f, 0.44f, 0.42f), 1.5f, 0.42f, 0.2f);
            z.iron = Surf("Zoo iron", 7, new Color(0.08f, 0.11f, 0.09f), new Color(0.08f, 0.11f, 0.09f), 1f, 0.45f, 0.1f,
                false, -1000f, 0.35f, 0.5f);
            z.copper = SwingLairKit.Std("Zoo copper", new Color(0.24f, 0.46f, 0.39f), 0.35f, 0.30f);
            z.slate = Surf("Zoo slate", 9, C(0.21f, 0.22f, 0.24f), C(0.17f, 0.18f, 0.20f), 0.8f, 0.30f, 0.4f);
            z.zinc = Surf("Zoo zinc roof", 8, C(0.42f, 0.45f, 0.45f), C(0.42f, 0.45f, 0.45f), 1f, 0.35f, 0.3f,
                false, -1000f, 0.35f, 0.3f);
            z.rock = Surf("Zoo rock", 0, C(0.58f, 0.49f, 0.38f), C(0.43f, 0.35f, 0.26f), 1f, 0.08f, 0.65f);
            z.rockLump = Surf("Zoo rock (lumps)", 0, C(0.58f, 0.49f, 0.38f), C(0.43f, 0.35f, 0.26f), 1f, 0.08f, 0.65f);
            // The same grain in shade.
            z.rockDark = Surf("Zoo rock in shade", 0, C(0.45f, 0.39f, 0.31f), C(0.34f, 0.29f, 0.23f), 1f, 0.08f, 0.65f);
            // The moat's bed: the same rock, wet from the start.
            z.rockMoat = Surf("Zoo rock in the moat", 0, C(0.56f, 0.47f, 0.36f), C(0.42f, 0.34f, 0.25f), 1f, 0.08f, 0.65f,
                wetLine: -1f, wetBand: 0.55f);
            // The rock by the water, wet from 0.08.
            z.rockPool = Surf("Zoo rock by the water", 0, C(0.56f, 0.47f, 0.36f), C(0.42f, 0.34f, 0.25f), 1f, 0.08f, 0.65f,
                wetLine: 0.08f, wetBand: 0.32f);
            z.earth = Surf("Zoo earth", 6, C(0.40f, 0.32f, 0.22f), C(0.30f, 0.24f, 0.16f), 1f, 0.05f, 0.75f, true);
            z.mud = Surf("Zoo mud", 6, C(0.27f, 0.23f, 0.17f), C(0.20f, 0.17f, 0.12f), 1f, 0.30f, MapCellM, true, wetLine: 0.25f, wetBand: 0.5f);
            z.mulch = Surf("Zoo bark mulch", 6, C(0.33f, 0.21f, 0.13f), C(0.22f, 0.14f, 0.09f), 0.6f, 0.05f, 0.75f, true);
            z.straw = SwingLairKit.Std("Zoo straw", new Color(0.72f, 0.58f, 0.30f), 0.05f);
            z.hay = SwingLairKit.Std("Zoo hay", new Color(0.62f, 0.52f, 0.28f), 0.05f);
            z.trunk = SwingCentralPark.LendTrunk("Zoo bark");
            z.leaf = new[]
            {
                SwingCentralPark.LendLeaf("Zoo leaf 0", 0),
                SwingCentralPark.LendLeaf("Zoo leaf 1", 1),
                SwingCentralPark.LendLeaf("Zoo leaf 2", 2),
            };
            // The park's pond water if it has been built, else a plain stand-in.
            z.water = SwingCentralPark.PondWater != null ? SwingCentralPark.PondWater
                    : SwingLairKit.Std("Zoo water", new Color(0.05f, 0.20f, 0.22f), 0.94f);
            z.white = SwingLairKit.Std("Zoo white", new Color(0.86f, 0.85f, 0.8f), 0.3f);
            z.board = SwingLairKit.Std("Zoo green board", new Color(0.12f, 0.26f, 0.18f));
            z.panel = SwingLairKit.Std("Zoo panel's face", new Color(0.09f, 0.19f, 0.14f), 0.45f, 0f);
            z.panelInk = SwingLairKit.Std("Zoo panel's band", new Color(0.78f, 0.62f, 0.30f), 0.35f, 0f);
            z.gilt = SwingLairKit.Std("Zoo gilt", new Color(0.82f, 0.64f, 0.30f), 0.8f, 0.9f);
            z.glass = ZooGlass("Zoo glass", new Color(0.55f, 0.66f, 0.66f, 0.06f));
            z.roofTile = Surf("Zoo roof", 8, C(0.36f, 0.22f, 0.17f), C(0.36f, 0.22f, 0.17f), 1f, 0.25f, 0.4f);
            z.canopy = SwingLairKit.Std("Zoo canopy", new Color(0.86f, 0.84f, 0.76f), 0.2f);
            z.rope = SwingLairKit.Std("Zoo rope", new Color(0.55f, 0.45f, 0.30f), 0.1f);
            // Colour components above 1 make these emissive materials brighter than white.
            z.lantern = SwingLairKit.Glow("Zoo lantern", new Color(3.2f, 2.3f, 1.3f));
            z.signGlow = SwingLairKit.Glow("Zoo sign's light", new Color(2.4f, 1.9f, 1.1f));
            z.beacon = SwingLairKit.Glow("Zoo beacon", new Color(3.5f, 0.25f, 0.15f));
            z.aqua = SwingLairKit.Glow("Zoo tank", new Color(0.05f, 0.45f, 0.75f));
            z.terrarium = SwingLairKit.Glow("Zoo terrarium", new Color(0.55f, 0.6f, 0.25f));
            // Mesh over an enclosure, and the fence mesh.
            z.net = Wire("Zoo aviary net", 1, new Color(0.05f, 0.055f, 0.05f),
                0.05f, 0.0028f);
            z.mesh = Wire("Zoo fence mesh", 0, new Color(0.11f, 0.13f, 0.11f),
                0.06f, 0.004f);
            z.weld = Wire("Zoo welded mesh", 2, new Color(0.10f, 0.12f, 0.10f),
                0.05f, 0.004f);
            // If a wire material could not be made, fall back to a procedural
            // net texture and keep it quiet.
            if (z.net == null) { z.net = SwingLairKit.Fade("Zoo aviary net", NetTexture(false), 3000); _quiet.Add(z.net); }
            if (z.mesh == null) { z.mesh = SwingLairKit.Fade("Zoo fence mesh", NetTexture(true), 3000); _quiet.Add(z.mesh); }
            // If no welded-mesh material could be made, welds share the fence mesh material
            // instance.
            if (z.weld == null) { z.weld = z.mesh; }
            // Glass joins the glow materials in _quiet but is left out of GlowMaterials.
            foreach (Material g in new[] { z.lantern, z.signGlow, z.aqua, z.terrarium, z.glass }) _quiet.Add(g);
            // Cleared before refilling, so repeated builds do not pile up entries.
            GlowMaterials.Clear();
            GlowMaterials.AddRange(new[] { z.lantern, z.signGlow, z.aqua, z.terrarium });
            // These cached values are set to null, so nothing made from the previous material set
            // is reused.
            _crowns = null;
            _litTextMat = _textMat = null;
            // The new set is published only after every material is assigned.
            _m = z;
        }

        // A 16-texel grid: wires 3 texels wide for fence mesh, 2 for aviary net.
        private static Texture2D NetTexture(bool fence)
        {
            // The texture is 64 × 64 texels, so the 16-texel grid gives four cells each way.
            var px = new Color32[64 * 64];
            int w = fence ? 3 : 2;
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // A texel is wire if it is within w of a cell's low edge on either axis. For the
                // fence (w = 3) that is columns 0–2, 16–18, 32–34 and 48–50.
                bool cell = x % 16 < w || y % 16 < w;
                // Wire and gaps share one dark colour; only alpha differs (235 on the wire, 0
                // between), so the gaps show through.
                px[y * 64 + x] = cell ? new Color32(22, 26, 24, 235) : new Color32(22, 26, 24, 0);
            }
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = fence ? "ZooFenceMesh" : "ZooNet" };
            t.wrapMode = TextureWrapMode.Repeat;
            // Trilinear filtering with mipmaps and anisotropy is used because the texture is tiled
            // over large areas.
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true);
            return t;
        }

        // ---------------------------------------------------------------------
        // The build
        // ---------------------------------------------------------------------
        public static void Build(Transform root, Material paving, List<Mesh> owned)
        {
            // Stored in static fields that the section builders read during this build.
            _root = root;
            _owned = owned;
            // The seed depends only on SwingShoreline.Version, so a given version always lays out
            // the same way. For example, version 2 gives 2·31 + 1792 = 1854.
            _rng = new SwingSeededRng((uint)(SwingShoreline.Version * 31 + 1792));
            Lights.Clear();
            // The Lights object is parented under root; false keeps its local transform as it is
            // rather than its world position.
            _lights = new GameObject("Lights").transform; _lights.SetParent(root, false);
            // Materials must exist before any section builder runs, because those builders read
            // them.
            MakeMats(paving);
            KeepOuts();
            Holes();
            // The rockwork counters start at zero for each build; the log line below reports them.
            _rockVerts = 0;
            _rockMs = 0f;
            _jobs.Clear();
            _jobFrames = 0;
            _jobMs = 0f;

            // The sections run in this order, one after another.
            Ground();
            Shore();
            Plaza();
            Paths();
            Fences();
            Exhibits();
            Lamps();
            Forest();
            Grounds();
            Playground();
            PaintGround();
            Boxes();
            UnityEngine.Debug.Log($"[SWING] zoo · rockwork: {_rockVerts} vertices kept from before, " +
                $"{_jobs.Count} pieces to sculpt over the next frames " +
                $"(their beds laid in {_rockMs:0} ms)");
            SwingReplay.Keep(_lights);
        }

        /// <summary>
        /// Turns plan coordinates (u, v) and height y into world space, with u going to x and v
        /// going to z.
        /// </summary>
        private static Vector3 L3(float u, float y, float v) => new Vector3(u, y, v);

        // ---------------------------------------------------------------------
        private static void Ground()
        {
            Begin("Ground");
            var v = new List<Vector3>(512); var t = new List<int>(2048);
            // The ground triangles are built into these lists and then clipped; the same lists
            // feed the surface, the underside and the collider.
            SwingZooLand.GroundTriangles(v, t);
            // Cut the holes out of the ground.
            ClipHoles(v, t);

            // The ground wears by world mapping when a wear material is
            // available, and is plain lawn otherwise.
            bool wear = WearBegin(out Material om, out Vector2 wo, out Vector2 ws);
            Bag g = Of(wear ? om : _m.lawn);
            int go = g.v.Count;
            // With a wear material, UVs map world position into its rectangle. For example, if wo
            // = (−100, −50) and ws = (200, 100), the point x = 0, z = 0 gets (0.5, 0.5). Without
            // it, the lawn tiles every 6 m.
            foreach (Vector3 p in v) { g.v.Add(p); g.uv.Add(wear
                    ? new Vector2((p.x - wo.x) / ws.x, (p.z - wo.y) / ws.y)
                    : new Vector2(p.x, p.z) / 6f); }
            foreach (int k in t) g.t.Add(go + k);

            Bag ug = Of(_m.concrete);
            int uo = ug.v.Count;
            // A copy of the ground is laid 0.22 lower, in concrete; its UVs are all zero.
            foreach (Vector3 p in v) { ug.v.Add(p + Vector3.down * 0.22f); ug.uv.Add(Vector2.zero); }
            // Swapping the last two indices reverses the winding, so the copy faces downward.
            for (int i = 0; i < t.Count; i += 3) { ug.t.Add(uo + t[i]); ug.t.Add(uo + t[i + 2]); ug.t.Add(uo + t[i + 1]); }

            // 32-bit indices let the collider exceed 65 535 vertices.
            var col = new Mesh { name = "Zoo ground collider", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // The collider uses the clipped ground at its own height, not the lowered copy. The
            // mesh is added to the owned list only when a list was given.
            col.SetVertices(v); col.SetTriangles(t, 0); col.RecalculateBounds(); _owned?.Add(col);
            var go2 = new GameObject("Ground collider"); go2.transform.SetParent(_chunk, false);
            go2.AddComponent<MeshCollider>().sharedMesh = col;
            End();
        }

        private static void Shore()
        {
            var s = SwingZooLand.Shore;
            // The outline is copied into a new ring with each point scaled, leaving
            // SwingZooLand.Shore unchanged, and then handed on with ground at height 0.
            var ring = new Vector2[s.Length];
            for (int i = 0; i < s.Length; i++) ring[i] = s[i] * U;
            SwingWaterfront.Shore(_root, ring, ground: 0f, owned: _owned);
        }

        private static bool KeptOut(Vector2 f, float r)
        {
            // Each rect is grown by r on every side before the test.
            foreach (Rect b in _keepOut)
                if (f.x > b.xMin - r && f.x < b.xMax + r && f.y > b.yMin - r && f.y < b.yMax + r) return true;
            // The lake keeps a 2 m margin plus r, and the aviary keeps everything within 19 + r of
            // its centre; squared distances avoid a square root.
            if (SwingZooPlan.InLake(f, 2f + r)) return true;
            if ((f - SwingZooPlan.Aviary).sqrMagnitude < (19f + r) * (19f + r)) return true;
            foreach (var path in SwingZooPlan.Paths)
            {
                int n = path.pts.Length;
                int segs = path.closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    Vector2 a = path.pts[i], b = path.pts[(i + 1) % n] - a;
                    // q is the projection onto the segment, clamped to 0–1. The Max guard makes a
                    // zero-length segment measure from a. For example, with a = (0,0), segment
                    // (10,0), f = (4,3) and q = 0.4, the nearest point is (4,0) at distance 3.
                    // With half = 1.5 and r = 0.5, w = 4 and the point is kept out.
                    float q = Mathf.Clamp01(Vector2.Dot(f - a, b) / Mathf.Max(1e-6f, b.sqrMagnitude));
                    float w = path.half + 2f + r;
                    if ((a + b * q - f).sqrMagnitude < w * w) return true;
                }
            }
            return false;
        }

        // A candidate must be on land, and this far in from the shore in
        // every direction.
        private static bool OnLand(Vector2 f, float inFromShore)
        {
            Vector3 p = SwingZooLand.W(f.x, 0f, f.y);
            // Kind 0 counts as not land.
            if (SwingZooLand.KindAt(p.x, p.z) == 0) return false;
            if (inFromShore <= 0f) return true;
            // Eight samples 45° apart on a circle of radius inFromShore are checked. With a radius
            // of 3 they fall at (±3, 0), (0, ±3) and about (±2.12, ±2.12).
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                if (SwingZooLand.KindAt(p.x + Mathf.Cos(a) * inFromShore,
                                        p.z + Mathf.Sin(a) * inFromShore) == 0) return false;
            }
            return true;
        }
        private static void Plaza()
        {
            Begin("The plaza");
            // The plaza's walking height is taken from the city's sidewalk top.
            float top = SwingCityBoxes.SidewalkTop / U;
            // The plaza runs from v = −24 to +24, with its east edge at u = 46.
            const float hw = 24f, X1 = 46f;
            var outline = new List<Vector2> { new Vector2(X1, -hw), new Vector2(X1, hw) };
            // The west edge follows the coast every 3 m from v = 24 down to −24 (17 points),
            // clamped to u ≥ −40 and 0.05 inland. The −0.01 lets v = −24 through despite float
            // drift.
            for (float v = hw; v >= -hw - 0.01f; v -= 3f)
                outline.Add(new Vector2(Mathf.Max(-40f, SwingZooLand.CoastU(v)) + 0.05f, v));
            Flat(_m.paving, outline, top, 3f);
            // The kerb round the whole outline.
            for (int i = 0; i < outline.Count; i++)
            {
                // The modulo closes the outline, so the kerb also runs along the east edge.
                Vector2 a = outline[i], b = outline[(i + 1) % outline.Count];
                        Wall(_m.kerb, a, b, -0.02f, top, 0.06f);
            }
            var pc = new Mesh { name = "Zoo plaza collider" };
            var pv = new List<Vector3>(); foreach (var o in outline) pv.Add(new Vector3(o.x, top, o.y));
            var pt = new List<int>();
            // The collider is a fan from outline[0], with indices (0, i+1, i) to match the
            // ground's winding.
            for (int i = 1; i + 1 < outline.Count; i++) { pt.Add(0); pt.Add(i + 1); pt.Add(i); }
            pc.SetVertices(pv); pc.SetTriangles(pt, 0); pc.RecalculateBounds(); _owned?.Add(pc);
            var go = new GameObject("Plaza collider"); go.transform.SetParent(_chunk, false);
            go.AddComponent<MeshCollider>().sharedMesh = pc;
            // A strip 24 m wide continues east from the plaza to u = 99, just above the ground.
            FlatRect(_m.paving, Rect.MinMaxRect(X1, -12, 99f, 12), 0.03f, 3f);
            // Bollards along the west edge, iron black, 2.2 metres on centres.
            for (float v = -hw + 1.5f; v <= hw - 1.5f; v += 2.2f)
            {
                float u = Mathf.Max(-40f, SwingZooLand.CoastU(v)) + 1.2f;
                Drum(_m.iron, L3(u, top, v), 0.11f, 0.9f);
                // The collider box is centred at half the bollard's 0.9 m height.
                Solid(L3(u, top + 0.45f, v), new Vector3(0.22f, 0.9f, 0.22f));
            }
            // Boards on white poles along the north and south edges.
            foreach (float s in new[] { -1f, 1f })
                for (int i = 0; i < 3; i++)
                {
                    // Poles stand at u = 4, 13 and 22, 3.5 m in from each edge; only the middle
                    // board is green.
                    float u = 4f + i * 9f, v = s * (hw - 3.5f);
                    Rod(_m.white, L3(u, top, v), L3(u, top + 9f, v), 0.07f);
                    Box(i == 1 ? _m.board : _m.canopy, L3(u + 0.9f, top + 7.9f, v), new Vector3(1.7f, 1.1f, 0.03f));
                }
            // Benches and planted stone planters either side of the axis,
            // every twelve metres.
            for (float u = 6f; u < X1 - 6f; u += 12f)
                foreach (float s in new[] { -1f, 1f })
                {
                    float v = s * (hw - 8f);
                    Span(_m.timber, u - 1f, u + 1f, top + 0.42f, top + 0.5f, v - 0.25f, v + 0.25f);
                    Span(_m.iron, u - 0.9f, u - 0.8f, top, top + 0.42f, v - 0.2f, v + 0.2f);
                    Span(_m.iron, u + 0.8f, u + 0.9f, top, top + 0.42f, v - 0.2f, v + 0.2f);
                    Span(_m.stone, u + 3f, u + 5f, top, top + 0.6f, v - 1f, v + 1f, true);
                    Lump(_m.leaf[(int)u % 3], L3(u + 4f, top + 0.9f, v), new Vector3(0.9f, 0.5f, 0.9f), u * 13f);
                }
            // The ticket hall faces +1 and the shop −1, so each opens toward the plaza's middle.
            Pavilion(SwingZooPlan.TicketHall, +1, "TICKETS", top);
            Pavilion(SwingZooPlan.Shop, -1, "ZOO SHOP", top);
            Arch(top);
            End();
        }

        /// <summary>
        /// A plaza pavilion: brick on three sides, an iron and glass front
        /// facing the plaza, a canopy over the front and a lit name board.
        /// </summary>
        private static void Pavilion(Rect r, int faces, string name, float top)
        {
            // oy is the front edge and iy the back; with faces = +1 the front is yMax. Multiplying
            // offsets by faces mirrors every depth offset for the other side.
            float oy = faces > 0 ? r.yMax : r.yMin, iy = faces > 0 ? r.yMin : r.yMax;
            // The brick back wall and end walls.
            Span(_m.brick, r.xMin, r.xMax, top, top + 5.2f, iy - 0.15f * faces, iy + 0.15f * faces, true);
            // The end walls are 0.4 thick and run the full depth.
            Span(_m.brick, r.xMin, r.xMin + 0.4f, top, top + 5.2f, r.yMin, r.yMax, true);
            Span(_m.brick, r.xMax - 0.4f, r.xMax, top, top + 5.2f, r.yMin, r.yMax, true);
            // The ironwork front: uprights three metres apart, a transom and
            // glazing; where the counter sits, two low panes instead of the
            // tall one.
            for (float u = r.xMin + 0.4f; u < r.xMax - 0.5f; u += 3f)
            {
                Span(_m.iron, u, u + 0.15f, top, top + 5.2f - 0.5f, oy - 0.1f, oy + 0.1f);
                // A bay counts as a counter bay when its midpoint, u + 1.5, is within 1.6 of the
                // pavilion's centre.
                bool counter = Mathf.Abs(u + 1.5f - r.center.x) < 1.6f;
                float y = top + 5.2f - 1.6f;
                if (!counter)
                {
                    Pane(new Vector2(u + 0.15f, oy), new Vector2(u + 3f, oy),
                        top + 0.4f, top + 5.2f - 1.6f);
                    // Only full-height bays get a blocking box; counter bays get two low panes and
                    // no Solid.
                    Solid(L3(u + 1.57f, top + 2.6f, oy), new Vector3(2.85f, 5.2f, 0.2f));
                }
                else
                {
                    Pane(new Vector2(u + 0.15f, oy), new Vector2(u + 1.55f, oy), top, top + 2.3f);
                    Pane(new Vector2(u + 1.6f, oy), new Vector2(u + 3f, oy), top, top + 2.3f);
                }
                // Every bay also gets a clerestory pane above the transom at y.
                Pane(new Vector2(u + 0.15f, oy), new Vector2(u + 3f, oy), y + 0.08f, top + 5.2f - 0.6f);
                Span(_m.iron, u + 0.15f, u + 3f, y, y + 0.08f, oy - 0.05f, oy + 0.05f);
                Span(_m.stone, u + 0.15f, u + 3f, top, top + 0.4f, oy - 0.12f, oy + 0.12f);
            }
            // The cornice: a white course round the top, and a stone plinth
            // along the back wall.
            Span(_m.white, r.xMin - 0.3f, r.xMax + 0.3f, top + 5.2f, top + 5.2f + 0.35f, r.yMin - 0.3f, r.yMax + 0.3f, true);
            // The plinth sits mostly outside the back wall, 0.19 out and 0.04 in.
            Span(_m.stone, r.xMin - 0.04f, r.xMax + 0.04f, top, top + 0.45f, iy - 0.19f * faces, iy + 0.04f * faces);
            // Copings over the end walls.
            foreach (float e in new[] { r.xMin + 0.2f, r.xMax - 0.2f })
                Span(_m.coping, e - 0.28f, e + 0.28f, top + 5.2f - 0.05f, top + 5.2f + 0.05f, r.yMin - 0.05f, r.yMax + 0.05f);
            // Hall floor, render on the back wall, and the canopy out front
            // on its iron posts.
            FlatRect(_m.floorTile, Rect.MinMaxRect(r.xMin + 0.4f, r.yMin + 0.2f, r.xMax - 0.4f, r.yMax - 0.2f), top + 0.01f, 3f);
            Span(_m.render, r.xMin + 0.4f, r.xMax - 0.4f, top, top + 5.2f, iy + faces * 0.15f, iy + faces * 0.2f);
            // The canopy reaches 3.2 beyond the front. Min and Max order the bounds for either
            // facing: for example, with faces = −1 and oy = 10, the canopy spans 6.8 to 10.
            float g0 = oy, g1 = oy + faces * 3.2f;
            Span(_m.canopy, r.xMin, r.xMax, top + 3.6f, top + 3.8f, Mathf.Min(g0, g1), Mathf.Max(g0, g1));
            // Posts stand every 6 m, 0.2 in from the canopy's outer edge.
            for (float u = r.xMin + 1f; u <= r.xMax - 0.9f; u += 6f)
                Rod(_m.iron, L3(u, top, g1 - faces * 0.2f), L3(u, top + 3.6f, g1 - faces * 0.2f), 0.06f);
            // The name board: gold letters on green.
            Span(_m.board, r.center.x - 4.5f, r.center.x + 4.5f, top + 3.95f, top + 4.85f, oy + faces * 0.05f, oy + faces * 0.12f);
            // The label sits 0.14 out, just in front of the board's face (0.05–0.12), and is
            // turned 180° when the pavilion faces +1.
            Label(_chunk, name, L3(r.center.x, top + 4.4f, oy + faces * 0.14f), faces > 0 ? 180f : 0f, 0.62f, new Color(0.95f, 0.85f, 0.55f));
            // The lit strip is inside the building, 0.9–1.2 behind the front line, at a height of
            // 3 m.
            Span(_m.signGlow, r.xMin + 0.6f, r.xMax - 0.6f, top + 3f, top + 3.1f, oy - faces * 1.2f, oy - faces * 0.9f);
            // A timber bench along the back wall.
            Span(_m.timber, r.xMin + 2f, r.xMax - 2f, top, top + 1.05f, iy + faces * 1.2f, iy + faces * 2f, true);
        }
    }
}
