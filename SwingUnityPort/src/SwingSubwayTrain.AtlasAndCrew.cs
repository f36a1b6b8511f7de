/*
 * Builds the subway train's shared art and runs its cab crews. PaintAtlas fills a 1024x1024 pixel
 * array through small drawing helpers (Fill, Dot, Stroke, Text, Led, StripMap, Ad) and uploads it
 * as one mipmapped texture. StrapsMesh copies a cached strap model once per bone into one skinned
 * mesh. Each StepCrew call keeps a Crew of seats per rig: it builds the crew on demand and ticks
 * every seat. It also moves the driver to the leading cab and spawns at most one body per rig,
 * only while under a shared cap and out of the player's sight. Seats are placed with Spot/Put,
 * which divide scene positions by U.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
    public sealed partial class SwingSubwayTrain : MonoBehaviour {
        /// <summary>
        /// Runs at most once, because _glassClear is set before any work. It switches the shared
        /// glass material to an unlit transparent shader with a 1x1 tint texture when that shader
        /// exists. Otherwise it sets the standard shader's premultiplied-transparent keywords and
        /// blend modes by hand. Both paths use render queue 3000, the transparent queue, so the
        /// glass draws after opaque geometry.
        /// </summary>
        static void ClearGlass() {
            if (_glassClear) return;
            var s = SwingStationSurfaces.Glass;
            if (s == null || s.mat == null) return;
            _glassClear = true;
            var m = s.mat;
            var sh = Shader.Find("Unlit/Transparent");
            if (sh != null && sh.isSupported) {
                var px = new Texture2D(1, 1, TextureFormat.RGBA32, false) {
                    name = "TrainGlassTint",
                    wrapMode = TextureWrapMode.Clamp,
                };
                var tintPx = px;
                tintPx.SetPixel(0, 0, new Color32(0x46, 0x5a, 0x64, 0x64));
                // No mipmaps are regenerated, and the CPU copy is released, which makes the
                // texture non-readable afterwards.
                tintPx.Apply(false, true);
                m.shader = sh;
                m.mainTexture = tintPx;
                m.renderQueue = 3000;
                return;
            }
            var c = m.color;
            c.a = TrimGlow;
            m.color = c;
            m.SetFloat("_Mode", 3f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)BlendMode.One);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
        }

        public static Texture2D CarAtlas { get { return _atlas; } }

        /// <summary>
        /// Layout in pixel rows, where row 0 is the bottom of the texture once uploaded. The
        /// palette cells start at row 0. A 256x256 speckle patch sits at (0,128). Two 768-wide
        /// strip maps sit at rows 128 and 192. Three fare panels are at row 256, and twelve 256x128
        /// ads at rows 384 to 767. Two 512x64 LED signs are at rows 768 and 832, and a 128x128
        /// round sign is at (512,768).
        /// </summary>
        internal static Texture2D PaintAtlas() {
            var px = new Color32[1024 * 1024];
            for (int n = 0; n < px.Length; n++)
                px[n] = new Color32(0x80, 0x80, 0x80, 255);

            // Cells are 32x32, laid 32 per row. For example, colour 33 lands at (32,32).
            for (int i = 0; i < Sw.Colours.Length; i++)
                Fill(px, (i % 32) * 32, (i / 32) * 32, 32, 32, Hex(Sw.Colours[i]));

            uint seed = 20261027u;
            // Fixed-seed linear congruential generator, so the speckle comes out the same on every
            // build. The top 24 bits of the state are divided by 2^24, giving a value in [0,1).
            float R() { seed = seed * 1664525u + 1013904223u; return (seed >> 8) / 16777216f; }

            Fill(px, 0, 128, 256, 256, Hex(0x8B8E92));
            for (int n = 0; n < 2600; n++) {
                float x = R(), y = R(), roll = R();
                // Colour weights follow the cumulative thresholds: 45%, 35%, 13% and 7% of the
                // 2600 dots.
                var c = roll < 0.45f ? Hex(0x45484C) :
                        roll < 0.8f ? Hex(0xE6E6E2) :
                        roll < 0.93f ? Hex(0x6D7074) : Hex(0x8A6A4E);
                Dot(px, 0, 128, 256, 256, x * 256f, y * 256f, 0.8f + R() * 1.4f, c);
            }

            StripMap(px, 256, 128, false);
            StripMap(px, 256, 192, true);

            var fares = new[] { "1871", "1872", "1873" };
            for (int i = 0; i < 3; i++) {
                Fill(px, 256 + i * 256, 256, 256, 64, Hex(Sw.Colours[1]));
                Text(px, fares[i], 256 + i * 256 + 128, 256 + 50, 5, Hex(0x141414));
            }

            Fill(px, 256 + 48, 256 + 72, 32, 32, Hex(0xC9CCD0));
            for (int i = 0; i < 12; i++) Ad(px, (i % 4) * 256, 384 + (i / 4) * 128, i);

            Led(px, 0, 768, "UPTOWN");
            Led(px, 0, 832, "DOWNTOWN");

            Fill(px, 512, 768, 128, 128, Hex(0x101010));
            Dot(px, 512, 768, 128, 128, 64f, 64f, 58f, Hex(0xEE352E));
            Stroke(px, 512, 768, 64f, 24f, 64f, 104f, 17f, Hex(0xFFFFFF));
            Stroke(px, 512, 768, 64f, 102f, 44f, 86f, 15f, Hex(0xFFFFFF));

            // Created with mipmaps. Apply(true) then rebuilds every mip level from the painted
            // base level and leaves the texture readable.
            var t = new Texture2D(1024, 1024, TextureFormat.RGBA32, true) {
                name = "TrainAtlas", filterMode = FilterMode.Trilinear, anisoLevel = 4,
            };
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Splits 0xRRGGBB into bytes with full alpha. For example, 0x8B8E92 becomes
        /// (139,142,146,255).
        /// </summary>
        static Color32 Hex(int rgb) {
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        /// <summary>
        /// Clips the rectangle to the 1024x1024 atlas, so negative or overhanging parts are
        /// dropped. A zero or negative w or h writes nothing.
        /// </summary>
        static void Fill(Color32[] px, int x, int y, int w, int h, Color32 c) {
            for (int yy = Mathf.Max(0, y); yy < Mathf.Min(1024, y + h); yy++)
                for (int xx = Mathf.Max(0, x); xx < Mathf.Min(1024, x + w); xx++)
                    px[yy * 1024 + xx] = c;
        }

        /// <summary>
        /// Paints a filled circle in a local w x h box whose corner is (x0,y0). A pixel is set when
        /// its centre lies within r of (cx,cy). The scan box is padded by one pixel and clipped to
        /// the local box, not the atlas. For example, r=58 at (64,64) scans rows 5 to 123.
        /// </summary>
        static void Dot(Color32[] px, int x0, int y0, int w, int h, float cx, float cy, float r, Color32 c) {
            int yA = Mathf.Max(0, Mathf.FloorToInt(cy - r - 1f));
            int yB = Mathf.Min(h - 1, Mathf.CeilToInt(cy + r + 1f));
            int xA = Mathf.Max(0, Mathf.FloorToInt(cx - r - 1f));
            int xB = Mathf.Min(w - 1, Mathf.CeilToInt(cx + r + 1f));
            for (int yy = yA; yy <= yB; yy++)
                for (int xx = xA; xx <= xB; xx++) {
                    float dx = xx + 0.5f - cx, dy = yy + 0.5f - cy;
                    if (dx * dx + dy * dy <= r * r) px[(y0 + yy) * 1024 + (x0 + xx)] = c;
                }
        }

        /// <summary>
        /// Paints a round-capped line of width wd. Each pixel centre is projected onto segment a-b,
        /// with t clamped to [0,1]. The pixel is set if its distance to that point is within half
        /// the width. Unlike Dot, clipping is only to the atlas edges.
        /// </summary>
        static void Stroke(Color32[] px, int x0, int y0, float ax, float ay, float bx, float by, float wd, Color32 c) {
            float r = wd * 0.5f;
            float dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            int yA = Mathf.FloorToInt(Mathf.Min(ay, by) - r - 1f);
            int yB = Mathf.CeilToInt(Mathf.Max(ay, by) + r + 1f);
            int xA = Mathf.FloorToInt(Mathf.Min(ax, bx) - r - 1f);
            int xB = Mathf.CeilToInt(Mathf.Max(ax, bx) + r + 1f);
            for (int yy = yA; yy <= yB; yy++)
                for (int xx = xA; xx <= xB; xx++) {
                    float px2 = xx + 0.5f - ax, py2 = yy + 0.5f - ay;
                    // A zero-length segment would divide by zero, so t is pinned to 0 and the
                    // stroke becomes a dot at a.
                    float t = len2 < 1e-9f ? 0 : Mathf.Clamp01((px2 * dx + py2 * dy) / len2);
                    float ox = px2 - t * dx, oy = py2 - t * dy;
                    int X = x0 + xx, Y = y0 + yy;
                    if (ox * ox + oy * oy <= r * r && X >= 0 && X < 1024 && Y >= 0 && Y < 1024)
                        px[Y * 1024 + X] = c;
                }
        }

        /// <summary>
        /// Returns a 5-bit mask for one of a glyph's 7 rows; bit 4 is the leftmost column. Each
        /// glyph takes 7 consecutive characters of GlyphRows, and each character is turned into
        /// 0-31 by its position in Base32. Characters not found, such as a space, give 0 and draw
        /// nothing. '-' is a bar across row 3 only.
        /// </summary>
        static int GlyphRow(char ch, int row) {
            if (ch == '-') return row == 3 ? 0x1F : 0;
            int i = GlyphOrder.IndexOf(ch);
            if (i < 0) return 0;
            int v = Base32.IndexOf(GlyphRows[i * 7 + row]);
            return v < 0 ? 0 : v;
        }

        static void Text(Color32[] px, string s, int cx, int yTop, int scale, Color32 c) {
            // Each glyph is 5 columns plus a 1-column gap, minus the trailing gap. For example,
            // "1871" at scale 5 is 4*30-5 = 115 pixels wide, so it starts 57 pixels left of cx.
            int w = s.Length * 6 * scale - scale;
            int x = cx - w / 2;
            for (int k = 0; k < s.Length; k++) {
                for (int row = 0; row < 7; row++) {
                    int bits = GlyphRow(s[k], row);
                    if (bits == 0) continue;
                    for (int col = 0; col < 5; col++)
                        if ((bits & (1 << (4 - col))) != 0)
                            Fill(px, x + col * scale, yTop - (row + 1) * scale, scale, scale, c);
                }
                x += 6 * scale;
            }
        }

        /// <summary>
        /// Draws a dot-matrix sign on a dark 512x64 panel, with every cell drawn as a lit or unlit
        /// dot. Cells are 7.4 pixels apart and the text is centred horizontally.
        /// </summary>
        static void Led(Color32[] px, int x0, int y0, string s) {
            Fill(px, x0, y0, 512, 64, Hex(0x070707));
            int w = s.Length * 6 - 1;
            // Despite its name, this value is the left margin. For example, "UPTOWN" has 6*6-1 =
            // 35 columns, 259 pixels wide, giving a margin of (512-259)/2 = 126.5.
            float dotPitch = (512f - w * 7.4f) * 0.5f;
            float baseline = 64f - 6f - 0.1f;
            for (int k = 0; k < s.Length; k++)
                for (int row = 0; row < 7; row++) {
                    int bits = GlyphRow(s[k], row);
                    // The sixth column is the inter-letter gap. It is always drawn unlit, so the
                    // dark dot grid stays unbroken between letters.
                    for (int col = 0; col < 6; col++) {
                        bool on = col < 5 && (bits & (1 << (4 - col))) != 0;
                        float cx = dotPitch + (k * 6 + col) * 7.4f + 3f + 0.7f;
                        float cy = baseline - row * 7.4f - 3f - 0.7f;
                        Dot(px, x0, y0, 512, 64, cx, cy, on ? SeatDeep : PelvisIn, on ? Hex(0xFFB22A) : Hex(0x2A1B0C));
                    }
                }
        }

        /// <summary>
        /// Draws a 768x64 route strip. The caller passes x0 = 256, so the strip ends exactly at the
        /// atlas edge. It has a pale background with 3-pixel rules at top and bottom, a red line,
        /// and a numbered bullet at the left. northFirst only reverses the order of the three
        /// station names.
        /// </summary>
        static void StripMap(Color32[] px, int x0, int y0, bool northFirst) {
            Fill(px, x0, y0, 768, 64, Hex(0xF1F0EA));
            Fill(px, x0, y0 + 61, 768, 3, Hex(0x202020));
            Fill(px, x0, y0, 768, 3, Hex(0x202020));
            Fill(px, x0 + 70, y0 + 38, 680, 8, Hex(0xEE352E));
            Dot(px, x0, y0, 768, 64, 36f, 42f, 20f, Hex(0xEE352E));
            Text(px, "1", x0 + 37, y0 + 51, 3, Hex(0xFFFFFF));
            var names = northFirst ? new[] { "59 ST", "TIMES SQ", "34 ST" }
                                   : new[] { "34 ST", "TIMES SQ", "59 ST" };
            for (int i = 0; i < 3; i++) {
                // Stations sit at x = 140, 430 and 720. Each is a dark ring of radius 12 filled
                // with white at 8.5.
                float cx = 140f + i * 290f;
                Dot(px, x0, y0, 768, 64, cx, 42f, 12f, Hex(0x202020));
                Dot(px, x0, y0, 768, 64, cx, 42f, 8.5f, Hex(0xFFFFFF));
                // The label's top edge is at y0+26, below the ring, which spans rows 30 to 54.
                Text(px, names[i], x0 + (int)cx, y0 + 42 - 16, 2, Hex(0x202020));
            }
        }

        /// <summary>
        /// Draws ad number n, which must be 0 to 11 to index the colour and text tables. Each ad
        /// has its background, two 4-pixel rules inset 6 pixels, and 2 or 3 centred lines.
        /// </summary>
        static void Ad(Color32[] px, int x0, int y0, int n) {
            var back = new[] { 0x1D4E9E, 0xF2C418, 0xC8261D, 0x1E7A46, 0xF3F1EA, 0x5B2A86,
                               0xEA7A1C, 0x14817F, 0x151515, 0xE86A9B, 0x16264A, 0x9AA0A6 };
            var fore = new[] { 0xFFFFFF, 0x151515, 0xFFFFFF, 0xFFFFFF, 0x151515, 0xFFFFFF,
                               0x151515, 0xFFFFFF, 0xF2C418, 0x151515, 0xFFFFFF, 0xB01E1E };
            Fill(px, x0, y0, 256, 128, Hex(back[n]));
            Fill(px, x0 + 6, y0 + 6, 244, 4, Hex(fore[n]));
            Fill(px, x0 + 6, y0 + 128 - 10, 244, 4, Hex(fore[n]));
            var L = new[] {
                new[] { "STAND CLEAR", "OF THE CLOSING", "DOORS PLEASE" },
                new[] { "SKIN CLEAR", "IN 30 DAYS", "CALL NOW" },
                new[] { "PIZZA", "1 DOLLAR", "A SLICE" },
                new[] { "NIGHT SCHOOL", "LEARN A TRADE" },
                new[] { "HURT AT WORK", "CALL 1 800", "SWING LAW" },
                new[] { "SEE A SHOW", "TONIGHT", "ON BROADWAY" },
                new[] { "OFFER YOUR", "SEAT", "COURTESY COUNTS" },
                new[] { "THE CITY", "NEVER SLEEPS" },
                new[] { "DRIVE A CAB", "EARN TODAY" },
                new[] { "READ A BOOK", "LIBRARY CARDS", "ARE FREE" },
                new[] { "MASKED MAN", "SEEN SWINGING", "UPTOWN" },
                new[] { "BAGELS", "HOT AND", "FRESH" },
            };
            var s = L[n];
            int total = 0;
            var sc = new int[s.Length];
            for (int i = 0; i < s.Length; i++) {
                // The scale fits the line into about 232 pixels. It is at least 2, and at most 4
                // for the first line and 3 for the rest. For example, "PIZZA" gives 232/30 = 7,
                // clamped to 4, while "STAND CLEAR" gives 232/66 = 3.
                sc[i] = Mathf.Clamp(232 / Mathf.Max(1, s[i].Length * 6), 2, i == 0 ? 4 : 3);
                total += sc[i] * 7 + 8;
            }
            // Each line takes 7 glyph rows plus 8 pixels of spacing. Starting half the total above
            // the panel centre, then stepping down, centres the block vertically.
            int ty = y0 + 64 + total / 2;
            for (int i = 0; i < s.Length; i++) {
                Text(px, s[i], x0 + 128, ty, sc[i], Hex(fore[n]));
                ty -= sc[i] * 7 + 8;
            }
        }

        /// <summary>
        /// Combines one copy of the strap per bone into a single skinned mesh. Each copy is baked
        /// into root space and weighted fully to its own bone. Triangle indices are offset by n*V
        /// so that every copy references its own vertices.
        /// </summary>
        static Mesh StrapsMesh(Transform[] bones, Transform root) {
            var rope = StrapMesh();
            Vector3[] rp = rope.vertices;
            Vector3[] rn = rope.normals;
            Vector2[] ruv = rope.uv;
            int[] rt = rope.triangles;
            int B = bones.Length, V = rp.Length;
            Vector3[] Bp = new Vector3[B * V];
            Vector3[] Bn = new Vector3[B * V];
            Vector2[] Buv = new Vector2[B * V];
            BoneWeight[] Bw = new BoneWeight[B * V];
            var bindPoses = new Matrix4x4[B];
            int[] Tt = new int[B * rt.Length];
            for (int n = 0; n < B; n++) {
                // This bind pose matches the bones' pose at build time. Skinning in that same pose
                // therefore reproduces the baked vertices exactly.
                bindPoses[n] = bones[n].worldToLocalMatrix * root.localToWorldMatrix;
                for (int i = 0; i < V; i++) {
                    int k = n * V + i;
                    Bp[k] = root.InverseTransformPoint(bones[n].TransformPoint(rp[i]));
                    Bn[k] = root.InverseTransformDirection(bones[n].TransformDirection(rn[i]));
                    Buv[k] = ruv[i];
                    Bw[k] = new BoneWeight { boneIndex0 = n, weight0 = 1f };
                }
                for (int i = 0; i < rt.Length; i++)
                    Tt[n * rt.Length + i] = n * V + rt[i];
            }
            var m = new Mesh { name = "TrainStraps" };
            // 16-bit indices top out at 65535, so large bone counts switch to 32-bit indices.
            if (Bp.Length > 65000) m.indexFormat = IndexFormat.UInt32;
            m.vertices = Bp;
            m.normals = Bn;
            m.uv = Buv;
            // Triangles are assigned after vertices, because Unity checks their indices against
            // the current vertex count.
            m.triangles = Tt;
            m.boneWeights = Bw;
            m.bindposes = bindPoses;
            m.RecalculateBounds();
            // Releases the CPU-side copy, so the mesh's vertex data can no longer be read from
            // script after this.
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>
        /// Built once and cached in _strapMesh, then shared by every call. The last Box argument,
        /// 26 or 27, is passed to Kit3 as-is.
        /// </summary>
        static Mesh StrapMesh() {
            if (_strapMesh != null) return _strapMesh;
            var kit = new Kit3(Vector3.zero);
            kit.Box(new Vector3(0, -0.95f, 0), new Vector3(0.26f, PelvisIn, 0.07f), 26);
            kit.Box(new Vector3(0, -1.95f, 0), new Vector3(0.36f, 0.2f, 0.16f), 27);
            var tL = Quaternion.AngleAxis(-30f, Vector3.forward);
            var tR = Quaternion.AngleAxis(30f, Vector3.forward);
            // The two side pieces are tilted by +30 and -30 degrees about the forward axis.
            kit.Box(new Vector3(-0.28f, -2.4f, 0), new Vector3(0.16f, 1.05f, 0.16f), tR, 27);
            kit.Box(new Vector3(0.28f, -2.4f, 0), new Vector3(0.16f, 1.05f, 0.16f), tL, 27);
            kit.Box(new Vector3(0, -2.86f, 0), new Vector3(1.0f, 0.18f, 0.18f), 27);
            _strapMesh = kit.Build("TrainStrap", true);
            return _strapMesh;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, even when domain reload is
        /// disabled. This clears these statics so that a new play session starts with no stale
        /// state.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshCrew() {
            _haltRig = -1;
            _resuming = false;
            _openForHim = false;
            _trainPanes.Clear();
        }

        /// <summary>
        /// Does nothing during replay, with no rigs, with no train spec or cars, or without a main
        /// camera. The body count is summed across all rigs first, so MaxTrainBodies is enforced
        /// for the whole train, not per rig.
        /// </summary>
        void StepCrew() {
            if (SwingReplay.Replaying) return;
            if (_rigs.Count == 0) return;
            var line = SwingSubway.Spec;
            if (line == null || line.train == null || line.train.carCount <= 0) return;
            var cam = Camera.main;
            if (cam == null) return;
            var eye = cam.transform.position;

            int bodies = 0;
            foreach (var r in _rigs) if (r.crew != null) bodies += Bodies(r.crew);

            int against = _sign >= 0 ? 1 : -1;
            foreach (var r in _rigs) {
                if (!r.root || r.index == JobTrain) continue;
                // A destroyed driver frame means the crew's scene objects are gone. Its bodies are
                // subtracted and the crew is rebuilt below.
                if (r.crew != null && r.crew.driver.frame == null) {
                    bodies -= Bodies(r.crew);
                    ClearCrew(r);
                    r.crew = null;
                }
                if (r.crew == null) r.crew = NewCrew(r, line.train);
                var c = r.crew;
                SwingCabCrew.Tick(c.driver);
                for (int i = 0; i < c.riders.Count; i++) SwingCabCrew.Tick(c.riders[i]);

                bool onMe = r == _ridden;
                float dist = Vector3.Distance(eye, TrainAt(r));
                // The ridden rig is never treated as far away, so its crew stays while the player
                // is aboard.
                bool gone = !r.root.gameObject.activeInHierarchy || (!onMe && dist > CrewDropOut);
                if (gone) {
                    // Leaving range only tears down spawned or hurt seats. The Crew object and its
                    // seat frames are kept for reuse.
                    if (Bodies(c) > 0 || Hurt(c)) {
                        bodies -= Bodies(c);
                        ClearCrew(r);
                    }
                    continue;
                }
                if (LaserCutRig(r)) continue;
                // c.cab records where the driver was last placed. The driver is moved only when
                // that differs from the current direction and DriverMayMove allows it.
                if (c.cab != against && DriverMayMove(r, line.train, c, against))
                    PlaceDriver(r, line.train, c, against);
                if (!onMe && dist > CrewMakeIn) continue;
                if (bodies >= MaxTrainBodies || !SwingCabCrew.Ready) continue;

                // The driver is preferred, then the riders in order. Only seats with no body that
                // are not dead qualify, and at most one body is made per rig per call.
                var seat = c.driver.civ == null && !c.driver.dead ? c.driver : null;
                for (int i = 0; seat == null && i < c.riders.Count; i++)
                    if (c.riders[i].civ == null && !c.riders[i].dead)
                        seat = c.riders[i];
                if (seat == null || !NobodySees(r, seat.frame.position)) continue;
                if (SwingCabCrew.Make(seat, r.root.gameObject.layer)) bodies++;
            }
        }

        /// <summary>
        /// Counts seats that currently have a spawned body (civ set).
        /// </summary>
        static int Bodies(Crew c) {
            int n = c.driver != null && c.driver.civ != null ? 1 : 0;
            for (int i = 0; i < c.riders.Count; i++) if (c.riders[i].civ != null) n++;
            return n;
        }

        static bool Hurt(Crew c) {
            if (c.driver != null && (c.driver.dead || c.driver.wounded)) return true;
            for (int i = 0; i < c.riders.Count; i++)
                if (c.riders[i].dead || c.riders[i].wounded) return true;
            return false;
        }

        /// <summary>
        /// Safe with a null rig or crew. It clears every seat but leaves the Crew in place.
        /// </summary>
        static void ClearCrew(Rig r) {
            var c = r == null ? null : r.crew;
            if (c == null) return;
            if (c.driver != null) SwingCabCrew.Clear(c.driver);
            for (int i = 0; i < c.riders.Count; i++) SwingCabCrew.Clear(c.riders[i]);
        }

        /// <summary>
        /// Works in positions multiplied by U. It reports unseen when the bystander system hides
        /// the point, when there is no camera, or beyond 1487.2 units. When the camera is inside
        /// this car's bounds it reports seen, as it does whenever the doors are even slightly open.
        /// </summary>
        bool NobodySees(Rig r, Vector3 at) {
            if (SwingBystanders.HiddenFromView(at * U)) return true;
            var cam = Camera.main;
            if (!cam) return true;
            var eye = cam.transform.position * U;
            if ((eye - at * U).magnitude > 1487.2f) return true;

            float tz = TrackOffset();
            // The car's box is padded by 3 vertically, 1 sideways and 2 lengthwise. Along the
            // length it is shifted by the current track offset.
            bool sameCar = eye.y > r.floorY - 3f && eye.y < r.topY + 3f && Mathf.Abs(eye.x - r.origin.x) < r.halfWide + 1f && Mathf.Abs(eye.z - (r.origin.z + tz)) < r.halfLen + 2f;
            if (sameCar || _doorOpen > 0.05f) return false;
            return SwingBystanders.OutOfSight(at * U, 1.2f);
        }

        /// <summary>
        /// Panes are gathered once per root, including inactive children, and cached in
        /// _trainPanes. Only panes named BayGlass or LeafGlass are kept. Panes added later are not
        /// picked up until FreshCrew clears the cache. Destroyed entries fail the null check and
        /// are skipped.
        /// </summary>
        static bool PaneOut(Rig r) {
            List<SwingCarGlass> panes;
            if (!_trainPanes.TryGetValue(r.root, out panes)) {
                panes = new List<SwingCarGlass>(48);
                foreach (var gl in r.root.GetComponentsInChildren<SwingCarGlass>(true)) {
                    var nm = gl.name;
                    if (nm == "BayGlass" || nm == "LeafGlass") panes.Add(gl);
                }
                _trainPanes[r.root] = panes;
            }
            for (int i = 0; i < panes.Count; i++) {
                var p = panes[i];
                if (p != null && p.Broken) return true;
            }
            return false;
        }

        Crew NewCrew(Rig r, SwingStationSpec.Train t) {
            var c = new Crew();
            // The skin is picked by rig index. For example, rig 0 uses entry 3 modulo the table
            // length, and rig 1 uses entry 5.
            int skin = SwingHeliCrew.Skins[(r.index * 2 + 3) % SwingHeliCrew.Skins.Length];
            var m = Operator;
            m.head = skin;
            m.hands = skin;

            var fr = new GameObject("seatedTrainDriverSeat").transform;
            fr.SetParent(r.root, false);
            c.driver = new SwingCabCrew.Seat {
                who = "a train's driver", frame = fr, idBase = 36000,
                outfit = m, dress = _ => { },
                marks = new SwingCabCrew.Marks {
                    standing = true, lean = 7f,
                    footL = new Vector3(-0.15f, 0.07f, -0.02f), footR = new Vector3(0.15f, 0.07f, 0.04f),
                    handL = new Vector3(-0.17f, 1.04f, 0.40f), handR = new Vector3(0.19f, 1.09f, 0.42f),
                    knees = Vector3.forward,
                },
                round = OperatorRound(t),
                died = (seat, _, __) => DriverDied(seat),
            };
            // The driver starts at the cab facing the current direction, and c.cab is set to
            // match.
            PlaceDriver(r, t, c, _sign >= 0 ? 1 : -1);

            // Riders by car count. One car gives a single seated rider in car 0. Two cars add a
            // seated rider in the last car. Three or more also add one standing and one seated
            // rider in car 1. The z offsets shift with rig index so that rigs do not look
            // identical.
            int tail = t.carCount - 1;
            c.riders.Add(Rider(r, t, 0, true, 11.2f, -44f - 2f * r.index));
            if (t.carCount > 2) c.riders.Add(Rider(r, t, 1, false, -6.5f, 45f - 3f * r.index));
            if (tail > 0) c.riders.Add(Rider(r, t, tail, true, 11.2f, 42f + 2f * r.index));
            if (t.carCount > 2) c.riders.Add(Rider(r, t, 1, true, 11.2f, -42f - 3f * r.index));
            return c;
        }

        /// <summary>
        /// Sitting riders are snapped to a bench, which also sets the seat height. Standing riders
        /// stay on the deck, and the 4.4 default only feeds footY. Sitting riders face -90 degrees
        /// and standing riders +90.
        /// </summary>
        static SwingCabCrew.Seat Rider(Rig r, SwingStationSpec.Train t, int car, bool sits, float x, float z) {
            float deck = r.origin.y + r.floorY;
            float lift = 4.4f;
            if (sits) SnapToBench(t, ref x, ref z, out lift);
            var at = new Vector3(r.origin.x + x, deck + (sits ? lift : 0f), r.origin.z + t.CarZ(car) + z);
            var face = Quaternion.Euler(0, sits ? -90f : 90f, 0);
            var fr = new GameObject("seatedTrainRiderSeat").transform;
            fr.SetParent(r.root, false);
            Put(r, fr, at, face);

            (Vector3 b, Vector3 size, Quaternion rot) Slab(float bx, float by, float bz, float w, float h, float d) {
                var inv = Quaternion.Inverse(face);
                var centre = new Vector3(r.origin.x + bx, deck + by, r.origin.z + t.CarZ(car) + bz);
                // Turns a box given in car coordinates into seat-local coordinates. It takes the
                // offset from the seat, rotates it by the inverse facing and divides by U.
                return (inv * (centre - at) / U, new Vector3(w, h, d) / U, inv);
            }

            float W = t.carWidth;
            float front = SeatFront(t);
            float hx = (W / 2f - 2f);
            // Near the car's middle, the bench box is short (reach 7.2) and centred. Otherwise it
            // is 24 long and centred 48.5 toward the car end on z's side.
            bool near = Mathf.Abs(z) < PierZ;
            float end = near ? 0f : Mathf.Sign(z) * 97f * 0.5f;
            float reach = near ? 7.2f : 24f;
            float footY = -lift / U + 0.07f;
            // Sitting riders get the bench, a wall strip, the window region and the floor.
            // Standing riders get the floor and both side walls.
            var round = sits
                ? new[] {
                    Slab((front + hx) / 2f, lift / 2f, end, hx - front, lift, reach),
                    Slab(W / 2f - 1f, 2.5f, z, 2f, 5f, 30f),
                    Slab(W / 2f + 0.25f, 12.5f, z, 0.5f, 14f, 30f),
                    Slab(0f, -1f, z, W, 2f, TunnelLampEvery),
                }
                : new[] {
                    Slab(0f, -1f, z, W, 2f, TunnelLampEvery),
                    Slab(W / 2f - 1f, t.carHeight / 2f, z, 2f, t.carHeight, 30f),
                    Slab(-W / 2f + 1f, t.carHeight / 2f, z, 2f, t.carHeight, 30f),
                };
            return new SwingCabCrew.Seat {
                who = "a rider on a train", frame = fr, idBase = 36500,
                marks = sits ? new SwingCabCrew.Marks {
                    hips = new Vector3(0f, 0.10f, 0.03f), lean = -5f,
                    footL = new Vector3(-0.15f, footY, 0.50f), footR = new Vector3(0.15f, footY, 0.55f),
                    handL = new Vector3(-0.15f, 0.17f, 0.36f), handR = new Vector3(0.16f, 0.17f, 0.38f),
                    knees = new Vector3(0f, 0.40f, 1f),
                } : new SwingCabCrew.Marks {
                    standing = true, hang = true,
                    footL = new Vector3(-0.15f, 0.07f, 0.00f), footR = new Vector3(0.15f, 0.07f, 0.05f),
                    knees = Vector3.forward,
                },
                round = () => round,
            };
        }

        /// <summary>
        /// Boxes around the driver, in seat-local units, shifted 7/U sideways: a wall 4.7 ahead,
        /// two side walls, the floor and the ceiling. The closure returns the same array on every
        /// call.
        /// </summary>
        static Func<(Vector3 b, Vector3 size, Quaternion rot)[]> OperatorRound(SwingStationSpec.Train t) {
            float W = t.carWidth, H = t.carHeight;
            float cx0 = 7f / U;
            var round = new[] {
                (new Vector3(cx0, H / 2f / U, 4.7f / U), new Vector3(W, H, 2f) / U, Quaternion.identity),
                (new Vector3(cx0 - (W / 2f - 1) / U, H / 2f / U, 0f), new Vector3(2, H, TunnelLampEvery) / U, Quaternion.identity),
                (new Vector3(cx0 + (W / 2f - 1) / U, H / 2f / U, 0f), new Vector3(2, H, TunnelLampEvery) / U, Quaternion.identity),
                (new Vector3(cx0, -1f / U, 0f), new Vector3(W, 2, 60f) / U, Quaternion.identity),
                (new Vector3(cx0, H / U, 0f), new Vector3(W, 2, 60f) / U, Quaternion.identity),
            };
            return () => round;
        }

        static void PlaceDriver(Rig r, SwingStationSpec.Train t, Crew c, int lead) {
            Vector3 at; Quaternion face;
            Spot(r, t, lead, out at, out face);
            Put(r, c.driver.frame, at, face);
            c.cab = lead;
        }

        /// <summary>
        /// A positive lead uses the last car, otherwise the first. The seat is 7 to one side and
        /// 5.7 in from the car end. For example, a car length of 60 puts it 24.3 from the car
        /// centre. The seat faces along +z when leading forward and is turned 180 degrees
        /// otherwise.
        /// </summary>
        static void Spot(Rig r, SwingStationSpec.Train t, int lead, out Vector3 at, out Quaternion face) {
            int car = lead > 0 ? t.carCount - 1 : 0;
            at = new Vector3(
                r.origin.x - lead * 7f,
                r.origin.y + r.floorY,
                r.origin.z + t.CarZ(car) + lead * (t.carLength / 2f - 2f - 3.7f)
            );
            face = lead > 0 ? Quaternion.identity : Quaternion.Euler(0, 180, 0);
        }

        /// <summary>
        /// The frame is moved under the root if needed. Its target position is divided by U and
        /// converted through the root's parent, not the root itself, and its rotation through the
        /// parent's inverse rotation.
        /// </summary>
        static void Put(Rig r, Transform frame, Vector3 at, Quaternion face) {
            if (frame == null || !r.root) return;
            if (frame.parent != r.root) frame.SetParent(r.root, false);
            var parent = r.root.parent;
            frame.localPosition = parent ? parent.InverseTransformPoint(at / U) : at / U;
            frame.localRotation = (parent ? Quaternion.Inverse(parent.rotation) : Quaternion.identity) * face;
        }
    }
}
