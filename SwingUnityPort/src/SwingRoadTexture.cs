using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Paints the city's road textures at run time: one street-grid cell (asphalt bands with
    /// centre and edge lines round a kerbed block), Broadway's lanes, its four junction surfaces
    /// and the hatched crossing, plus the fine grain laid over the road material.
    /// </summary>
    public static class SwingRoadTexture
    {
        private const int CellPixels = 512;
        private const int StripPixels = 256;
        private static readonly Color Asphalt = new Color(0.19f, 0.19f, 0.2f);
        private static readonly Color Paving = new Color(0.52f, 0.5f, 0.47f);
        private static readonly Color Yellow = new Color(0.86f, 0.7f, 0.18f);
        private static readonly Color White = new Color(0.9f, 0.9f, 0.88f);
        private static readonly Color Gutter = new Color(0.13f, 0.13f, 0.13f);

        /// <summary>
        /// One cell of the street grid, centred on its block: street bands of the given widths
        /// along every edge, a yellow centre line down each band and white lines at its kerbs.
        /// Sizes are in source units.
        /// </summary>
        public static Texture2D Build(float cellW, float cellD, float streetW, float streetD, int seed)
        {
            int n = CellPixels;
            var px = new Color[n * n];
            var rng = new System.Random(seed);
            // Half a street at each edge, in texture units.
            float hx = 0.5f * streetW / Mathf.Max(1e-3f, cellW);
            float hz = 0.5f * streetD / Mathf.Max(1e-3f, cellD);
            float line = 0.6f / Mathf.Max(1e-3f, cellW);
            for (int y = 0; y < n; y++)
            {
                float v = (y + 0.5f) / n;
                float dz = Mathf.Min(v, 1f - v);
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    float dx = Mathf.Min(u, 1f - u);
                    bool roadX = dx < hx, roadZ = dz < hz;
                    Color c;
                    if (!roadX && !roadZ) c = Paving;
                    else
                    {
                        c = Asphalt;
                        bool junction = roadX && roadZ;
                        if (!junction && roadX && dx < line) c = Yellow;
                        else if (!junction && roadZ && dz < line) c = Yellow;
                        else if (roadX && Mathf.Abs(dx - hx) < line && !roadZ) c = White;
                        else if (roadZ && Mathf.Abs(dz - hz) < line && !roadX) c = White;
                    }
                    px[y * n + x] = Speckle(c, rng, 0.04f);
                }
            }
            return Make("RoadCell", n, n, px, TextureWrapMode.Repeat);
        }

        /// <summary>
        /// Scale and offset that repeat one cell texture over a ground plane of the given size,
        /// all in world units, with a block centre at the world origin.
        /// </summary>
        public static void Tiling(float groundX, float groundZ, float cellX, float cellZ, out Vector2 scale, out Vector2 offset)
        {
            scale = new Vector2(groundX / Mathf.Max(1e-3f, cellX), groundZ / Mathf.Max(1e-3f, cellZ));
            offset = new Vector2(Frac(0.5f - 0.5f * scale.x), Frac(0.5f - 0.5f * scale.y));
        }

        /// <summary>
        /// Lays a fine noise grain over the material as its detail map: one grain tile every
        /// <paramref name="tileMetres"/>, at <paramref name="strength"/>.
        /// </summary>
        public static void Grain(Material mat, float groundX, float groundZ, float tileMetres, float strength)
        {
            if (mat == null) return;
            var tex = Noise(64, 4242, strength);
            var scale = new Vector2(groundX / Mathf.Max(1e-3f, tileMetres), groundZ / Mathf.Max(1e-3f, tileMetres));
            mat.SetTexture("_DetailAlbedoMap", tex);
            mat.SetTextureScale("_DetailAlbedoMap", scale);
            mat.SetFloat("_GrainStrength", strength);
            mat.EnableKeyword("_DETAIL_MULX2");
        }

        /// <summary>
        /// Broadway across its width (source units): four lanes split by dashed white lines with
        /// a double yellow line down the middle. The texture repeats along the road.
        /// </summary>
        public static Texture2D BuildBroadway(float widthSource, int seed)
        {
            int w = StripPixels, h = StripPixels;
            var px = new Color[w * h];
            var rng = new System.Random(seed ^ 0x5b0a);
            float line = Mathf.Clamp(0.6f / Mathf.Max(1e-3f, widthSource), 0.002f, 0.05f);
            for (int y = 0; y < h; y++)
            {
                bool dash = y % 64 < 32;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    Color c = Asphalt;
                    if (Mathf.Abs(u - 0.5f + line * 1.5f) < line * 0.5f || Mathf.Abs(u - 0.5f - line * 1.5f) < line * 0.5f) c = Yellow;
                    else if (dash && (Mathf.Abs(u - 0.25f) < line * 0.5f || Mathf.Abs(u - 0.75f) < line * 0.5f)) c = White;
                    else if (u < line * 2f || u > 1f - line * 2f) c = White;
                    px[y * w + x] = Speckle(c, rng, 0.04f);
                }
            }
            return Make("Broadway", w, h, px, TextureWrapMode.Repeat);
        }

        /// <summary>
        /// Broadway's four junction surfaces, in the order the generator names them: base
        /// asphalt, paint (a stop bar), edge line, and gutter.
        /// </summary>
        public static Texture2D[] BuildJunctionSurfaces(int seed)
        {
            int n = StripPixels;
            var rng = new System.Random(seed ^ 0x7a11);
            var result = new Texture2D[4];
            string[] names = { "JunctionBase", "JunctionPaint", "JunctionEdge", "JunctionGutter" };
            for (int k = 0; k < 4; k++)
            {
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                        Color c;
                        switch (k)
                        {
                            case 0: c = Asphalt; break;
                            case 1: c = v < 0.12f ? White : Asphalt; break;
                            case 2: c = u < 0.06f ? White : Asphalt; break;
                            default: c = Color.Lerp(Gutter, Asphalt, u); break;
                        }
                        px[y * n + x] = Speckle(c, rng, 0.04f);
                    }
                result[k] = Make(names[k], n, n, px, TextureWrapMode.Repeat);
            }
            return result;
        }

        /// <summary>The hatched crossing: white bars on a clear background.</summary>
        public static Texture2D BuildBroadwayCrossing()
        {
            int w = StripPixels, h = 64;
            var px = new Color[w * h];
            var clear = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = (x / 16) % 2 == 0 && y > 4 && y < h - 4 ? White : clear;
            return Make("BroadwayCrossing", w, h, px, TextureWrapMode.Clamp);
        }

        private static Texture2D Noise(int n, int seed, float strength)
        {
            var rng = new System.Random(seed);
            var px = new Color[n * n];
            for (int i = 0; i < px.Length; i++)
            {
                float g = 0.5f + ((float)rng.NextDouble() - 0.5f) * strength;
                px[i] = new Color(g, g, g, 1f);
            }
            return Make("RoadGrain", n, n, px, TextureWrapMode.Repeat);
        }

        private static Color Speckle(Color c, System.Random rng, float amount)
        {
            float k = 1f + ((float)rng.NextDouble() - 0.5f) * 2f * amount;
            return new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        private static Texture2D Make(string name, int w, int h, Color[] px, TextureWrapMode wrap)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = wrap, filterMode = FilterMode.Bilinear };
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        private static float Frac(float f) => f - Mathf.Floor(f);
    }
}
