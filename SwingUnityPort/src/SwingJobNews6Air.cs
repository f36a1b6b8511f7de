using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What channel 6 puts on its screens when nothing is live: colour bars and the station's card,
    /// drawn into small textures and shown on unlit, glowing screen materials.
    /// </summary>
    public static class SwingJobNews6Air
    {
        private const int W = 64, H = 48;

        /// <summary>A screen material showing the picture, lit from within.</summary>
        public static Material Picture(Texture2D picture)
        {
            var m = new Material(Shader.Find("Standard")) { name = "News6 screen, " + picture.name, hideFlags = HideFlags.DontSave };
            m.mainTexture = picture;
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", picture);
            m.SetColor("_EmissionColor", Color.white);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }

        /// <summary>Seven bars across the top two thirds, a dark strip of blue, black and white below.</summary>
        public static Texture2D BarsTexture()
        {
            Color32[] bars =
            {
                new Color32(191, 191, 191, 255), new Color32(191, 191, 0, 255), new Color32(0, 191, 191, 255),
                new Color32(0, 191, 0, 255), new Color32(191, 0, 191, 255), new Color32(191, 0, 0, 255),
                new Color32(0, 0, 191, 255),
            };
            Color32[] low = { new Color32(0, 33, 76, 255), new Color32(255, 255, 255, 255), new Color32(19, 19, 19, 255) };
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    px[y * W + x] = y >= H / 3 ? bars[x * bars.Length / W] : low[x * low.Length / W];
            return Make("News6 bars", px);
        }

        /// <summary>The station's card: a big 6 in white on a deep blue ground with a red band.</summary>
        public static Texture2D CardTexture()
        {
            var blue = new Color32(16, 40, 96, 255);
            var red = new Color32(190, 30, 36, 255);
            var white = new Color32(240, 240, 240, 255);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    px[y * W + x] = y < 9 && y > 4 ? red : Six(x - W / 2, y - H / 2 - 3) ? white : blue;
            return Make("News6 card", px);
        }

        // A blocky 6, 12 wide and 20 tall, centred on the origin.
        private static bool Six(int x, int y)
        {
            if (x < -6 || x > 6 || y < -10 || y > 10) return false;
            bool left = x <= -3, right = x >= 3, bottom = y <= -7, middle = y >= -2 && y <= 1, top = y >= 7;
            return left || bottom || middle && !left || top || right && y < 0;
        }

        private static Texture2D Make(string name, Color32[] px)
        {
            var t = new Texture2D(W, H) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
