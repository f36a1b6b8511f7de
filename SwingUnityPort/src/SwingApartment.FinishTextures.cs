/*
 * Procedurally paints small repeating grayscale finish patterns for building shells, derives
 * normal maps from their brightness, and binds both onto cached materials. FinishTexture draws
 * marks on a 96×96 white canvas whose coordinates wrap, so the pattern tiles seamlessly.
 * FinishNormal reads that texture's pixels back and turns brightness slopes into surface normals.
 * ShellMat combines the two, and each of these three keeps its result in a static dictionary that
 * is rebuilt once the cached object is destroyed. WorldUVs projects vertex positions into UVs so
 * these tiles repeat in world units, and Jitter shifts a packed RGB colour in HSV space.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        internal static Texture2D FinishTexture(string kind)
        {
            // Unity objects test false once destroyed, so a destroyed cached texture is painted
            // again instead of being returned.
            if (_finishTex.TryGetValue(kind, out var cached) && cached) return cached;
            const int N = 96;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "Finish_" + kind };
            t.wrapMode = TextureWrapMode.Repeat;
            // Mipmaps are generated on Apply; the positive bias picks smaller, softer levels,
            // which damps shimmer from the fine lines at a distance.
            t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4; t.mipMapBias = 0.6f;
            var px = new Color[N * N];
            // Blends a pixel toward a warm dark gray by 35% of a. The double modulo wraps
            // coordinates, e.g. x = -1 gives (-1 % 96 + 96) % 96 = 95, so marks crossing an edge
            // continue on the opposite side.
            void Dark(int x, int y, float a)
            {
                x = ((x % N) + N) % N; y = ((y % N) + N) % N;
                var c = px[y * N + x];
                px[y * N + x] = Color.Lerp(c, new Color(0.3f, 0.28f, 0.26f), a * 0.35f);
            }
            // Blends toward white by half of a; because the canvas starts white, this only shows
            // on pixels already darkened.
            void Light(int x, int y, float a)
            {
                x = ((x % N) + N) % N; y = ((y % N) + N) % N;
                var c = px[y * N + x];
                px[y * N + x] = Color.Lerp(c, Color.white, a * 0.5f);
            }
            // Seeded from the kind, so the random flecks depend only on the kind string and its
            // hash.
            var prng = new System.Random(kind.GetHashCode());
            for (int i = 0; i < px.Length; i++) px[i] = Color.white;
            switch (kind)
            {
                case "siding":   // horizontal lap courses, faint shadow line on the lower edge
                    // Courses fall at y = 0, 9, …, 90, each a dark line with a two-pixel fading
                    // shadow below it.
                    for (int y = 0; y < N; y += 9)
                        for (int x = 0; x < N; x++) { Dark(x, y, 0.28f); Dark(x, y + 1, 0.10f); Dark(x, y + 2, 0.05f); }
                    break;
                case "boardbatten":
                    // Eight battens, 12 px apart, each a four-pixel strip with darker outer edges.
                    for (int x = 0; x < N; x += 12)
                        for (int y = 0; y < N; y++)
                        { Dark(x, y, 0.24f); Dark(x + 1, y, 0.10f); Dark(x + 2, y, 0.10f); Dark(x + 3, y, 0.22f); }
                    break;
                case "wood":     // grain streaks varying across the width
                    for (int y = 0; y < N; y += 12)
                    {
                        for (int x = 0; x < N; x++)
                        {
                            Dark(x, y, 0.26f);
                            // The sine wobble rounds to at most one pixel, so the mid-board line
                            // waves slightly between course lines.
                            float wob = Mathf.Sin((x + y) * 0.15f) * 1.1f;
                            Dark(x, y + 6 + Mathf.RoundToInt(wob), 0.12f);
                        }
                    }
                    // Forty faint grain lines, each at a random row and wavering by up to one
                    // pixel.
                    for (int k = 0; k < 40; k++)
                    {
                        int kx = prng.Next(N);
                        for (int x = 0; x < N; x++)
                            Dark(x, kx + Mathf.RoundToInt(Mathf.Sin(x * 0.16f + k) * 0.8f), 0.07f);
                    }
                    break;
                case "brick":    // running bond mortar grid
                    for (int y = 0; y < N; y += 14)
                    {
                        for (int x = 0; x < N; x++) { Dark(x, y, 0.42f); Dark(x, y + 1, 0.18f); }
                        // Odd courses shift their head joints by 12 px, half the 24 px brick
                        // length, giving running bond; courses start at y = 0, 14, …, 84.
                        int off = (y / 14) % 2 == 1 ? 12 : 0;
                        // Running to N + off keeps full coverage on shifted courses; joints past
                        // the right edge wrap to the left.
                        for (int x = off; x < N + off; x += 24)
                            for (int yy = y; yy < y + 14; yy++)
                            { Dark(x, yy, 0.40f); Dark(x + 1, yy, 0.16f); }
                    }
                    // Nine hundred single-pixel flecks, chosen dark or light by coin toss.
                    for (int i = 0; i < 900; i++)  // fleck
                    {
                        int x = prng.Next(N), y = prng.Next(N);
                        if (prng.Next(2) == 0) Dark(x, y, 0.06f); else Light(x, y, 0.06f);
                    }
                    break;
                case "metal":    // standing seams, faint highlight
                    for (int x = 0; x < N; x += 12)
                        for (int y = 0; y < N; y++)
                        { Dark(x, y, 0.30f); Dark(x + 1, y, 0.12f); Light(x + 2, y, 0.10f); }
                    break;
                case "shingle":
                case "shake":  // offset courses of scales
                {
                    // Shake uses taller, narrower pieces (11 × 14) than shingle (9 × 16).
                    int ch = kind == "shake" ? 11 : 9, cw = kind == "shake" ? 14 : 16;
                    for (int y = 0; y < N; y += ch)
                    {
                        for (int x = 0; x < N; x++) Dark(x, y, 0.30f);   // hard course line at each course start
                        // Every other course is shifted by half a piece width, e.g. shingle course
                        // 1 at y = 9 shifts by 8.
                        int sh = (y / ch) % 2 * (cw / 2);
                        for (int x = sh; x < N + sh; x += cw)
                            for (int yy = y; yy < y + ch; yy++)
                                Dark(x, yy, 0.24f);
                    }
                    for (int i = 0; i < 700; i++) Dark(prng.Next(N), prng.Next(N), 0.05f);
                    break;
                }
                case "plaster":  // subtle stucco noise
                    for (int i = 0; i < 1400; i++)
                    {
                        int x = prng.Next(N), y = prng.Next(N);
                        if (prng.Next(2) == 0) Dark(x, y, (float)prng.NextDouble() * 0.05f);
                        else Light(x, y, (float)prng.NextDouble() * 0.05f);
                    }
                    for (int y = 0; y < N; y++)
                        for (int x = 0; x < N; x++)
                        {
                            // The two sines sum to between -2 and 2; only the tails beyond ±1.2
                            // are marked, giving sparse broad patches.
                            float noise = Mathf.Sin(x * 0.07f + y * 0.03f) + Mathf.Sin(y * 0.05f - x * 0.02f);
                            if (noise > 1.2f) Light(x, y, 0.05f);
                            else if (noise < -1.2f) Dark(x, y, 0.04f);
                        }
                    break;
                case "fabric":
                    // A 3 px grid of dark threads in both directions.
                    for (int y = 0; y < N; y += 3)
                        for (int x = 0; x < N; x++) Dark(x, y, 0.10f);
                    for (int x = 0; x < N; x += 3)
                        for (int y = 0; y < N; y++) Dark(x, y, 0.10f);
                    // Highlights sit inside grid cells and shift by 3 px on alternate rows, giving
                    // a woven look.
                    for (int y = 0; y < N; y += 3)
                        for (int x = (y / 3) % 2 * 3; x < N; x += 6)
                        { Light(x + 1, y + 1, 0.14f); Light(x + 2, y + 1, 0.10f); }
                    // Random speckle of up to 0.07 darkening per pixel.
                    for (int i = 0; i < 1200; i++) Dark(prng.Next(N), prng.Next(N), (float)prng.NextDouble() * 0.07f);
                    break;
                case "tile":  // roof tile — wide-spaced course lines and joints
                    for (int y = 0; y < N; y += 16)
                        for (int x = 0; x < N; x++) { Dark(x, y, 0.34f); Dark(x, y + 1, 0.12f); }
                    for (int x = 0; x < N; x += 16)
                        for (int y = 0; y < N; y++)
                        { Dark(x, y, 0.34f); Dark(x + 1, y, 0.12f); }
                    break;
                case "stone":  // hand-cut coursed stonework — running bond, bold mortar
                    for (int y = 0; y < N; y += 15)
                    {
                        int off = (y / 15) % 2 == 1 ? 9 : 0;
                        // Starting at -off lets an offset course begin left of the canvas; the
                        // wrapped drawing supplies the cut-off part. Each stone is outlined as a
                        // 21 × 14 box and the next begins 22 px on.
                        for (int x = -off; x < N; x += 22)
                        {
                            for (int xx = x; xx < x + 21; xx++) { Dark(xx, y, 0.30f); Dark(xx, y + 14, 0.30f); }
                            for (int yy = y; yy < y + 15; yy++) { Dark(x, yy, 0.30f); Dark(x + 21, yy, 0.30f); }
                        }
                    }
                    break;
                // Covers "stucco" and any kind not listed above, so an unknown name still gets a
                // texture.
                default:  // stucco
                    for (int i = 0; i < 2600; i++)
                    {
                        int x = prng.Next(N), y = prng.Next(N);
                        if (prng.Next(2) == 0) Dark(x, y, (float)prng.NextDouble() * 0.12f);
                        else Light(x, y, (float)prng.NextDouble() * 0.10f);
                    }
                    break;
            }
            t.SetPixels(px);
            // Kept readable because FinishNormal reads these pixels back with GetPixels.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            _finishTex[kind] = t;
            return t;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB, rotates hue with wraparound, scales saturation and value, clamps them
        /// to [0, 1] and repacks; e.g. hue 0.5 turns pure red into cyan.
        /// </summary>
        private static int Jitter(int rgb, float hue, float sat, float val)
        {
            Color.RGBToHSV(new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f),
                out var h, out var s, out var v);
            h = Mathf.Repeat(h + hue, 1f);
            s = Mathf.Clamp01(s * sat);
            v = Mathf.Clamp01(v * val);
            var c = Color.HSVToRGB(h, s, v);
            return (Mathf.RoundToInt(c.r * 255) << 16) | (Mathf.RoundToInt(c.g * 255) << 8) | Mathf.RoundToInt(c.b * 255);
        }

        // Per-building finish identity (SwingCityLook) — the shell rgb is unified
        // toward the shared city palette.
        private static int Towerise(int rgb) => SwingCityLook.Unify(rgb, 0.28f);
        /// <summary>
        /// Derived tangent-space normal map from a finish texture's luminance gradient.
        /// Brick/stone get the strongest relief, stucco the softest.
        /// </summary>
        internal static Texture2D FinishNormal(string kind)
        {
            // Calling FinishTexture first also creates and caches the colour texture if needed.
            if (_finishNormal.TryGetValue(kind, out var cached) && cached) return cached;
            var tex = FinishTexture(kind);
            int N = tex.width;
            var px = tex.GetPixels();
            // Height is mean brightness, so darker marks read as grooves; coordinates wrap like
            // the painting helpers.
            float Hgt(int x, int y)
            {
                x = ((x % N) + N) % N; y = ((y % N) + N) % N;
                var c = px[y * N + x];
                return (c.r + c.g + c.b) / 3f;
            }
            // Relief scale: 6 for brick and stone, 1.5 for the name "stucco" only, and 4 for
            // everything else, including unknown kinds.
            float strength = kind == "brick" || kind == "stone" ? 6.0f
                : kind == "stucco" ? 1.5f : 4.0f;
            var n = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Central differences across neighbours. Example: heights 1.0 right and 0.7
                    // left with strength 6 give dx = 1.8, normal (-1.8, 0, 1) normalized ≈ (-0.87,
                    // 0, 0.49), stored as (0.06, 0.5, 0.74).
                    float dx = (Hgt(x + 1, y) - Hgt(x - 1, y)) * strength;
                    float dy = (Hgt(x, y + 1) - Hgt(x, y - 1)) * strength;
                    var nn = new Vector3(-dx, -dy, 1f).normalized;
                    // Components in -1..1 are remapped to 0..1 colour values.
                    n[y * N + x] = new Color(nn.x * 0.5f + 0.5f, nn.y * 0.5f + 0.5f, nn.z * 0.5f + 0.5f, 1f);
                }
            // Linear so the stored vectors are not gamma-converted.
            var nt = new Texture2D(N, N, TextureFormat.RGBA32, true, linear: true)
            { name = "FinishN_" + kind, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            nt.SetPixels(n);
            nt.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            _finishNormal[kind] = nt;
            return nt;
        }

        private static Material ShellMat(int rgb, string finish, float rough = 0.88f, float metal = 0f)
        {
            // Every argument goes into the key, so colours differing only in roughness or
            // metalness get separate materials.
            string key = rgb + "|" + finish + "|" + rough + "|" + metal;
            if (_shellMats.TryGetValue(key, out var cached) && cached) return cached;
            var m = Std("Shell" + rgb.ToString("x6") + finish, rgb, rough, metal);
            // Only "smooth" skips the finish textures.
            if (finish != "smooth")
            {
                SwingCityLook.UnifySurface(m, 0.22f);
                m.mainTexture = FinishTexture(finish);
                m.SetTexture("_BumpMap", FinishNormal(finish));   // relief normal map
                SwingSurfaceGrain.Register(m, "_BumpScale", 1f, false);
                // Shaders that gate normal mapping on this keyword, such as Unity's built-in
                // Standard shader, ignore _BumpMap without it.
                m.EnableKeyword("_NORMALMAP");
            }
            _shellMats[key] = m;
            return m;
        }

        /// <summary>World-space-continuous tiling UVs: each vertex position is projected onto
        /// the two axes across its dominant normal axis, over <paramref name="metresPerTile"/>,
        /// so finishes run across box corners/stories instead of stretching one panel over a face.</summary>
        private static void WorldUVs(Mesh mesh, float metresPerTile)
        {
            var v = mesh.vertices; var nm = mesh.normals;
            var uv = new Vector2[v.Length];
            // A metresPerTile of zero makes this infinite, giving non-finite UVs.
            float inv = 1f / metresPerTile;
            for (int i = 0; i < v.Length; i++)
            {
                var p = v[i];
                // Vertices without a normal fall back to up and receive top-down projection.
                Vector3 nn = i < nm.Length ? nm[i] : Vector3.up;
                float ax = Mathf.Abs(nn.x), ay = Mathf.Abs(nn.y), az = Mathf.Abs(nn.z);
                // Y-facing surfaces use (x, z), X-facing use (z, y), others use (x, y); ties
                // favour Y, then X, e.g. normal (0.7, 0, 0.7) takes (z, y).
                uv[i] = ay >= ax && ay >= az ? new Vector2(p.x, p.z) * inv
                      : ax >= az ? new Vector2(p.z, p.y) * inv
                      : new Vector2(p.x, p.y) * inv;
            }
            // Replaces UV channel 0 for every vertex.
            mesh.uv = uv;
        }
    }
}
