/*
 * Creates the materials for station and train surfaces, each paired with the span one texture
 * repeat covers. EnsureBuilt makes two procedural grid textures and two seeded speckle textures,
 * then builds every Surface from them through Make. Because the speckle seeds are fixed, each
 * build gives the same grime. All results are kept in static fields. Callers are expected to run
 * EnsureBuilt before reading a field, since the fields are null until then.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The subway's surfaces: one material each, with the size in source units one repeat of its
    /// texture covers. Tiled surfaces get a drawn tile-and-grout texture, worn ones a seeded
    /// grime texture, lit ones an emission. Built once, on first use.
    /// </summary>
    public static class SwingStationSurfaces
    {
        public sealed class Surface
        {
            public Material mat;
            /// <summary>Source units one texture repeat covers.</summary>
            public float ts;
        }

        public static Surface Tile, Floor, Tread, Nose, Ceil, Grime, Rail, Grn, SignFace, Globe,
            Car, CarFloor, Door, Glass, Glow, Bin, BinTop, ExitFace, ExitBack;

        public static void EnsureBuilt()
        {
            // Builds again if Tile's material has been destroyed, not only when Tile is null.
            if (Tile != null && Tile.mat != null) return;
            // Wall tiles are 4 columns by 1 row per repeat; floor squares are 2 by 2.
            Texture2D tiles = Grid(new Color(0.92f, 0.91f, 0.86f), new Color(0.55f, 0.54f, 0.5f), 4, 1);
            Texture2D squares = Grid(new Color(0.52f, 0.5f, 0.47f), new Color(0.33f, 0.32f, 0.3f), 2, 2);
            Texture2D grime = Speckle(new Color(0.3f, 0.29f, 0.27f), 0.35f, 7);
            Texture2D worn = Speckle(new Color(0.62f, 0.6f, 0.56f), 0.15f, 11);
            // The fourth argument is the repeat span, e.g. one wall-tile repeat covers 12 units.
            Tile = Make("StationTile", Color.white, tiles, 12f, 0.7f);
            Floor = Make("StationFloor", Color.white, squares, 20f, 0.35f);
            Tread = Make("StationTread", new Color(0.8f, 0.8f, 0.78f), worn, 10f, 0.25f);
            Nose = Make("StationNose", new Color(0.95f, 0.78f, 0.15f), null, 1f, 0.3f);
            Ceil = Make("StationCeil", new Color(0.85f, 0.84f, 0.8f), worn, 30f, 0.1f);
            Grime = Make("StationGrime", Color.white, grime, 25f, 0.05f);
            Rail = Make("StationRail", new Color(0.6f, 0.61f, 0.63f), null, 1f, 0.75f, 0.8f);
            Grn = Make("StationGreen", new Color(0.08f, 0.3f, 0.16f), null, 1f, 0.5f, 0.3f);
            SignFace = Make("StationSignFace", new Color(0.06f, 0.06f, 0.06f), null, 1f, 0.6f, 0f, new Color(0.9f, 0.9f, 0.85f) * 0.6f);
            Globe = Make("StationGlobe", new Color(0.2f, 0.9f, 0.3f), null, 1f, 0.8f, 0f, new Color(0.2f, 1f, 0.35f) * 2f);
            Car = Make("TrainBody", new Color(0.7f, 0.72f, 0.74f), null, 1f, 0.7f, 0.85f);
            CarFloor = Make("TrainFloor", Color.white, squares, 8f, 0.3f);
            Door = Make("TrainDoor", new Color(0.55f, 0.57f, 0.6f), null, 1f, 0.6f, 0.7f);
            Glass = Make("TrainGlass", new Color(0.2f, 0.25f, 0.28f, 0.45f), null, 1f, 0.95f);
            Glow = Make("TrainGlow", new Color(1f, 0.97f, 0.88f), null, 1f, 0.5f, 0f, new Color(1f, 0.96f, 0.85f) * 1.8f);
            Bin = Make("StationBin", new Color(0.15f, 0.2f, 0.3f), null, 1f, 0.4f, 0.6f);
            BinTop = Make("StationBinTop", new Color(0.1f, 0.1f, 0.1f), null, 1f, 0.4f, 0.7f);
            ExitFace = Make("StationExitFace", new Color(0.8f, 0.1f, 0.08f), null, 1f, 0.6f, 0f, new Color(1f, 0.15f, 0.1f) * 1.5f);
            ExitBack = Make("StationExitBack", new Color(0.12f, 0.12f, 0.12f), null, 1f, 0.4f, 0.5f);
            Debug.Log("[SWING] station surfaces built");
        }

        /// <summary>
        /// Sets the Standard shader's gloss and metal values. A glow colour also turns on the
        /// emission keyword, which the emission colour needs in order to show.
        /// </summary>
        private static Surface Make(string name, Color c, Texture2D tex, float ts, float gloss, float metal = 0f, Color? glow = null)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            if (tex != null) m.mainTexture = tex;
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", metal);
            if (glow.HasValue) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", glow.Value); }
            return new Surface { mat = m, ts = ts };
        }

        /// <summary>A 64² texture of tiles (cols × rows) with grout lines between them.</summary>
        private static Texture2D Grid(Color face, Color grout, int cols, int rows)
        {
            const int N = 64;
            var t = new Texture2D(N, N) { name = "StationTiles", wrapMode = TextureWrapMode.Repeat };
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    px[y * N + x] = (x % (N / cols) < 2 || y % (N / rows) < 2) ? grout : face;
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>A 64² seeded speckle: the base colour darkened in random spots by up to amount.</summary>
        private static Texture2D Speckle(Color c, float amount, int seed)
        {
            const int N = 64;
            var rng = new System.Random(seed);
            var t = new Texture2D(N, N) { name = "StationGrime", wrapMode = TextureWrapMode.Repeat };
            var px = new Color[N * N];
            for (int i = 0; i < px.Length; i++)
            {
                // Each pixel gets its own factor; with amount 0.35, every channel is scaled by a
                // value between 0.65 and 1.
                float k = 1f - amount * (float)rng.NextDouble();
                px[i] = new Color(c.r * k, c.g * k, c.b * k, 1f);
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
