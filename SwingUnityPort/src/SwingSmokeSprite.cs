using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The one soft smoke puff every particle effect can fall back on: a round, clumpy, soft-edged
    /// white sprite drawn on first use, on a material shared by all who ask.
    /// </summary>
    public static class SwingSmokeSprite
    {
        const int Size = 64;
        static Material _mat;

        /// <summary>The shared smoke material, made on first use.</summary>
        public static Material Material
        {
            get
            {
                if (_mat != null) return _mat;
                Shader sh = Shader.Find("Particles/Standard Unlit");
                if (sh == null) sh = Shader.Find("Sprites/Default");
                _mat = new Material(sh) { name = "Smoke sprite", mainTexture = Puff(), renderQueue = 3000 };
                return _mat;
            }
        }

        /// <summary>A white puff whose alpha falls off from the middle, broken up by two octaves of noise.</summary>
        static Texture2D Puff()
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Smoke puff",
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f, v = (y + 0.5f) / Size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float fall = Mathf.Clamp01(1f - r);
                    fall *= fall * (3f - 2f * fall);
                    float n = 0.65f * Mathf.PerlinNoise(x * 0.09f, y * 0.09f) + 0.35f * Mathf.PerlinNoise(x * 0.23f + 17f, y * 0.23f + 5f);
                    px[y * Size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(fall * (0.55f + 0.9f * n)));
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
