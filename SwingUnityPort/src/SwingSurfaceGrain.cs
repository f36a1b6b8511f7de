using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Fine-scale stone surface: a grain relief + its own specular response
    /// (the "Swing/Surface" shader), and one master lever that strengthens or
    /// removes it — whatever land the scene uses now or is given later.</summary>
    public static class SwingSurfaceGrain
    {
        static float _normals = 1f, _grime = 1f;

        /// <summary>Multiplier on every grain surface's own micro-normal and
        /// glint strength (0 = flat hone, authored = as shipped,
        /// 2 = strong grain).</summary>
        public static float NormalStrength
        {
            get => _normals;
            // Clamped to 0..2 and pushed to every registered material straight away; setting the
            // same value again still rewrites them all.
            set { _normals = Mathf.Clamp(value, 0f, 2f); Apply(); }
        }
        /// <summary>Weathering strength (dirt settled in the grain, faded
        /// end-grain bands) on the same 0..2 scale as <see cref="NormalStrength"/>.</summary>
        public static float GrimeStrength
        {
            get => _grime;
            set { _grime = Mathf.Clamp(value, 0f, 2f); Apply(); }
        }
        struct Entry { public Material m; public string prop; public float authored; public bool grime; }
        static readonly List<Entry> _entries = new List<Entry>(64);

        /// <summary>Track a material's tunable scalar so the slider scales it from
        /// its authored value. Harmless for a target without the property.</summary>
        public static void Register(Material m, string prop, float authored, bool grime = false)
        {
            if (m == null || !m.HasProperty(prop)) return;
            // Drops entries whose material was destroyed, and any earlier entry for the same
            // material and property, so a re-register replaces the authored value instead of
            // scaling it twice.
            _entries.RemoveAll(e => e.m == null || (e.m == m && e.prop == prop));
            _entries.Add(new Entry { m = m, prop = prop, authored = authored, grime = grime });
            // Applied at once so a material registered after a slider moved starts at the current
            // level, e.g. authored 0.3 with grime at 2 gives 0.6.
            m.SetFloat(prop, authored * (grime ? _grime : _normals));
        }

        static void Apply()
        {
            // Destroyed materials compare equal to null in Unity, so they are pruned here before
            // SetFloat would touch them.
            _entries.RemoveAll(e => e.m == null);
            foreach (var e in _entries)
                e.m.SetFloat(e.prop, e.authored * (e.grime ? _grime : _normals));
        }

        /// <summary>The paving stone surface applied to a material: the hone
        /// "paving" programs, in the "Swing/Surface" shader with procedural maps,
        /// slider-registered. Falls back to the source material if the shader is
        /// unavailable.</summary>
        public static Material Paving(Material src)
        {
            var m = Maps();
            return Convert(src, "paving", m.pavingNormal, m.pavingColour,
                     null, 3f, 0.7f, 9f, 0.3f);
        }

        /// <summary>The mill roofing: the same converted surface over the gravel
        /// maps, tinted a near-white warm grey, with gravel grain and grime
        /// registered on the shared sliders.</summary>
        public static Material Roofing(Material src)
        {
            var m = Maps();
            return Convert(src, "roofing", m.gravelNormal, m.gravelColour,
                     new Color(0.92f, 0.91f, 0.88f), 1.2f, 0.8f, 12f, 0.35f);
        }

        /// <summary>The Convert step both ground materials share: a copy of the
        /// source material in the "Swing/Surface" shader with the given grain
        /// and albedo maps, optional tint, and the shared grime map. Returns
        /// null for a null source and the source itself when the shader is
        /// unavailable or already in use.</summary>
        static Material Convert(Material src, string what, Texture2D grain,
                                Texture2D albedo, Color? tint,
                                float grainTile, float grainStrength,
                                float grimeTile, float grimeStrength)
        {
            if (src == null) return null;
            var shader = Shader.Find("Swing/Surface");
            if (shader == null || !shader.isSupported) return src;
            // A source already in the surface shader is returned unchanged, so converting twice
            // never stacks copies or registrations.
            if (src.shader == shader) return src;
            // The copy is a new material the caller owns; the source is left in its own shader.
            var m = new Material(src) { name = src.name + " (" + what + ")" };
            // Swapping the shader keeps the copied colour and floats whose names the new shader
            // shares, so only the maps, tiles and strengths are set below.
            m.shader = shader;
            m.SetTexture("_Grain", grain);
            m.SetTexture("_Albedo", albedo);
            if (tint.HasValue) m.color = tint.Value;
            m.SetFloat("_GrainTile", grainTile);
            m.SetTexture("_Grime", Maps().grime);
            m.SetFloat("_GrimeTile", grimeTile);
            Register(m, "_GrainStrength", grainStrength);
            Register(m, "_GrimeStrength", grimeStrength, true);
            return m;
        }

        // ---------- surface maps ------
        // Loaded from the "StreetSurfaces" resource, else painted procedurally.

        static SwingStreetSurfaces _maps;

        static SwingStreetSurfaces Maps()
        {
            // The maps are built once per domain and shared by every converted material; a later
            // StreetSurfaces asset is not picked up after the first call.
            if (_maps != null) return _maps;
            _maps = Resources.Load<SwingStreetSurfaces>("StreetSurfaces");
            // With no resource, the procedural set is painted, which is deterministic because
            // every painter seeds its own generator.
            if (_maps == null) _maps = PaintSurfaces();
            return _maps;
        }

        /// <summary>Paint the paired maps and the grime map — the fallback
        /// library.</summary>
        internal static SwingStreetSurfaces PaintSurfaces()
        {
            var maps = ScriptableObject.CreateInstance<SwingStreetSurfaces>();
            PavingMaps(out maps.pavingNormal, out maps.pavingColour);
            GravelMaps(out maps.gravelNormal, out maps.gravelColour);
            maps.grime = Grime();
            return maps;
        }

        /// <summary>The paving: four 128px slabs, each with its own slight tilt
        /// and light base grey, framed by a darker (0.55) sunken bond, with fine
        /// noise and scattered pits in the relief.</summary>
        static void PavingMaps(out Texture2D normal, out Texture2D albedo)
        {
            const int n = 256;
            var h = new float[n * n];
            var gray = new float[n * n];
            var rng = new System.Random(1501);
            var x1 = new float[4]; var y1 = new float[4]; var baseGray = new float[4];
            for (int p = 0; p < 4; p++)
            {
                x1[p] = ((float)rng.NextDouble() - 0.5f) * 1.2f;
                y1[p] = ((float)rng.NextDouble() - 0.5f) * 1.2f;
                baseGray[p] = 0.9f + (float)rng.NextDouble() * 0.16f;
            }
            for (int py = 0; py < n; py++)
            for (int px = 0; px < n; px++)
            {
                // Quadrant index 0..3 over the 256px tile: left/right from px, top/bottom from py,
                // so px 200, py 50 is slab 1.
                int q = (px / 128) + 2 * (py / 128);
                int i = py * n + px;
                // 128px quadrant cell, weathering with a soft bond
                float cx = (px % 128 + 0.5f) / 128f, cy = (py % 128 + 0.5f) / 128f;
                // Distance in pixels to the nearest slab edge; the bond ramps from 1 at the edge
                // to 0 at 2.5px in.
                float d = Mathf.Min(Mathf.Min(cx, 1f - cx), Mathf.Min(cy, 1f - cy)) * 128f;
                float bond = Mathf.Clamp01(1f - d / 2.5f);
                float n0 = (float)rng.NextDouble() - 0.5f;
                // Per-slab tilt of up to ±0.6·0.6 across the slab, minus a squared bond groove
                // down to -1.4, plus small noise.
                h[i] = (x1[q] * (cx - 0.5f) + y1[q] * (cy - 0.5f)) * 0.6f
                       - bond * bond * 1.4f + n0 * 0.05f;
                // Squared bond both sinks and darkens the joint toward 0.55 so relief and colour
                // line up.
                gray[i] = Mathf.Lerp(baseGray[q] + n0 * 0.07f, 0.55f, bond * bond);
            }
            // Pits draw from the same generator after the field, so their placement depends on the
            // pixel loop consuming exactly n·n numbers first.
            Pits(h, n, rng, 260, 1.2f, 2.8f, 0.35f);
            normal = NormalMap("PavingGrain", h, n, 2f);
            var px2 = new Color32[n * n];
            for (int i = 0; i < px2.Length; i++)
            { byte g = (byte)(Mathf.Clamp01(gray[i]) * 255f); px2[i] = new Color32(g, g, g, 255); }
            // MIPPED like the map: non-mipped it aliased into moire at distance
            albedo = Colour("PavingColour", px2, n);
        }

        /// <summary>The mill roofing: a quilt of opaque round domed patches in
        /// light, slightly warm or cool greys scattered over a dark ground, the
        /// higher patch winning where they overlap.</summary>
        static void GravelMaps(out Texture2D normal, out Texture2D albedo)
        {
            const int n = 256;
            const float ground = 0.26f;
            var h = new float[n * n];
            var colour = new Color[n * n];
            for (int i = 0; i < colour.Length; i++) colour[i] = new Color(ground, ground, 0.27f);
            var rng = new System.Random(3303);
            for (int t = 0; t < 900; t++)
            {
                // Patch centres may lie anywhere; the modulo wrap below keeps the tile seamless
                // across its edges.
                float px = (float)rng.NextDouble() * n, py = (float)rng.NextDouble() * n;
                float r = 5f + (float)rng.NextDouble() * 7f;
                float slope = 0.6f + (float)rng.NextDouble() * 0.5f;
                float g = 0.52f + (float)rng.NextDouble() * 0.36f;
                float gh = (float)rng.NextDouble();
                var tone = new Color(g * (1f + 0.06f * gh), g * (1f + 0.02f * gh), g * (1f - 0.05f * gh));
                int re = Mathf.CeilToInt(r);
                for (int dy = -re; dy <= re; dy++)
                for (int dx = -re; dx <= re; dx++)
                {
                    float e = Mathf.Sqrt((dx * dx + dy * dy)) / r;
                    if (e >= 1f) continue;
                    int i = ((int)py + dy + n) % n * n + (((int)px + dx + n) % n);
                    float y = slope * Mathf.Sqrt(1f - e * e);
                    // Only a higher dome overwrites height and colour, which is what lets the
                    // taller patch win at overlaps.
                    if (y <= h[i]) continue;
                    h[i] = y;
                    // Dome colour shades from 100% at the centre to 82% at the rim.
                    colour[i] = tone * (0.82f + 0.18f * Mathf.Sqrt(1f - e * e));
                }
            }
            var px0 = new Color32[n * n];
            for (int i = 0; i < px0.Length; i++)
            {
                // a fine mottle off one stream, in both relief and colour
                float m = (float)rng.NextDouble() - 0.5f;
                // The mottle value is reused in relief and colour so the two stay correlated pixel
                // for pixel.
                h[i] += m * 0.04f;
                var c = colour[i] * (1f + m * 0.08f);
                px0[i] = new Color32((byte)(Mathf.Clamp01(c.r) * 255f),
                                     (byte)(Mathf.Clamp01(c.g) * 255f),
                                     (byte)(Mathf.Clamp01(c.b) * 255f), 255);
            }
            normal = NormalMap("RoofGravel", h, n, 1.6f);
            // MIPPED: non-mipped the round dots aliased into moire at distance
            albedo = Colour("RoofGravelColour", px0, n);
        }

        static Texture2D Colour(string name, Color32[] px, int n)
        {
            // Albedo is mipped and sRGB (last argument false), unlike the grain and grime maps.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = name };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        /// <summary>Weathering map: grey value noise at two scales with its
        /// contrast restored, a few smoother low patches and a little fine
        /// noise, stored as linear data.</summary>
        static Texture2D Grime()
        {
            const int n = 256;
            var px = new Color32[n * n];
            var rng = new System.Random(707);
            // two wrapping lattices of random values, smoothly interpolated
            var big = new float[16 * 16];
            var small = new float[32 * 32];
            for (int i = 0; i < big.Length; i++) big[i] = (float)rng.NextDouble();
            for (int i = 0; i < small.Length; i++) small[i] = (float)rng.NextDouble();
            float Lattice(float[] l, int n, float x, float y)
            {
                int i0 = Mathf.FloorToInt(x), j0 = Mathf.FloorToInt(y);
                float fx = x - i0, fy = y - j0;
                // Smoothstep weights remove the creases plain linear blending leaves at lattice
                // cells.
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                // Double modulo keeps negative indices in range, and wrapping at the lattice size
                // keeps the noise tiling with the 256px texture.
                float V(int a, int b) => l[((b % n) + n) % n * n + ((a % n) + n) % n];
                return Mathf.Lerp(Mathf.Lerp(V(i0, j0), V(i0 + 1, j0), fx),
                                  Mathf.Lerp(V(i0, j0 + 1), V(i0 + 1, j0 + 1), fx), fy);
            }
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float fx = x / (float)n, fy = y / (float)n;
                // Blend weights sum to 1, so w stays in 0..1 before the contrast stretch.
                float w = Lattice(big, 16, fx * 16f, fy * 16f) * 0.65f
                        + Lattice(small, 32, fx * 32f, fy * 32f) * 0.35f;
                // Stretch by 1.6 about 0.5 can push w outside 0..1; the clamp below absorbs it.
                w = 0.5f + (w - 0.5f) * 1.6f;   // restore the contrast bilinear crushed
                // a handful of cleaner patches from an offset sample of the
                // large lattice
                w -= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.95f,
                    Lattice(big, 16, fx * 16f + 7.3f, fy * 16f + 2.1f))) * 0.3f;
                w += ((float)rng.NextDouble() - 0.5f) * 0.04f;
                byte c = (byte)(Mathf.Clamp01(w) * 255f);
                px[y * n + x] = new Color32(c, c, c, 255);
            }
            // MIPPED: unmipped noise below one-pixel-per-pixel is white speckle
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "SurfaceGrime" };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        static void Pits(float[] h, int n, System.Random rng, int count,
                         float rMin, float rMax, float depth)
        {
            for (int t = 0; t < count; t++)
            {
                float cx = (float)rng.NextDouble() * n, cy = (float)rng.NextDouble() * n;
                float r = rMin + (float)rng.NextDouble() * (rMax - rMin);
                int re = Mathf.CeilToInt(r);
                for (int dy = -re; dy <= re; dy++)
                for (int dx = -re; dx <= re; dx++)
                {
                    float e = Mathf.Sqrt((float)(dx * dx + dy * dy)) / r;
                    if (e >= 1f) continue;
                    // Wraps at n so pits crossing the edge continue on the far side.
                    int i = (((int)cy + dy + n) % n) * n + (((int)cx + dx + n) % n);
                    // Parabolic dish: full depth at the centre, zero at radius r.
                    h[i] -= depth * (1f - e * e);
                }
            }
        }

        static Texture2D NormalMap(string name, float[] h, int n, float k)
        {
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Central differences with wrap so the normal map tiles without a seam at the
                // edges.
                float dx = h[y * n + ((x + 1) % n)] - h[y * n + ((x + n - 1) % n)];
                float dy = h[((y + 1) % n) * n + x] - h[((y + n - 1) % n) * n + x];
                // k scales slope; a larger k gives steeper normals from the same height field.
                var v = new Vector3(-dx * k, -dy * k, 1f).normalized;
                // Maps each component from -1..1 to 0..255; z is always positive so blue stays at
                // 128 or above.
                px[y * n + x] = new Color32((byte)(v.x * 127.5f + 127.5f),
                                            (byte)(v.y * 127.5f + 127.5f),
                                            (byte)(v.z * 127.5f + 127.5f), 255);
            }
            // MIPPED: the grain frequency folds under at the horizon and an
            // unmipped normal map aliases the street into moire at distance
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = name };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
    }
}
