using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The city's shared grading, so facades, trims, roofs and glass from different builders sit
    /// in one palette: colours are pulled part-way toward a warm grey of their own brightness,
    /// surfaces toward one shared sheen and surface grain, and glass gets the shared tint and a
    /// chance of a lit window.
    /// </summary>
    public static class SwingCityLook
    {
        // The palette's key: a warm stone grey. Scaled to each colour's own brightness.
        private static readonly Color Key = new Color(1f, 0.95f, 0.87f);
        // Trims lean toward a pale stone by this much.
        private const float TrimPull = 0.35f;
        private static readonly Color TrimStone = new Color(0.82f, 0.79f, 0.73f);
        // The shared sheen surfaces are pulled toward.
        private const float Sheen = 0.2f;
        private static readonly Color GlassTint = new Color(0.55f, 0.63f, 0.68f);

        /// <summary>Pulls a colour by <paramref name="amount"/> toward the key at its own brightness.</summary>
        public static Color Unify(Color c, float amount)
        {
            float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            Color target = Key * lum;
            target.a = c.a;
            return Color.Lerp(c, target, Mathf.Clamp01(amount));
        }

        /// <summary>The same as Unify, on a packed 0xRRGGBB colour.</summary>
        public static int Unify(int rgb, float amount) => Pack(Unify(Unpack(rgb), amount));

        /// <summary>Pulls a packed trim colour toward pale stone, then through the palette.</summary>
        public static int UnifyTrim(int rgb)
        {
            Color c = Color.Lerp(Unpack(rgb), TrimStone, TrimPull);
            return Pack(Unify(c, 0.28f));
        }

        /// <summary>Pulls a material's smoothness by <paramref name="amount"/> toward the shared sheen.</summary>
        public static void UnifySurface(Material m, float amount)
        {
            if (m == null) return;
            float k = Mathf.Clamp01(amount);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Lerp(m.GetFloat("_Glossiness"), Sheen, k));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Lerp(m.GetFloat("_Smoothness"), Sheen, k));
        }

        /// <summary>
        /// Gives a glass or facade material the shared glass tint and the chance
        /// <paramref name="litChance"/> that a room behind a pane is lit.
        /// </summary>
        public static void UnifyGlass(Material m, float litChance)
        {
            if (m == null) return;
            m.SetFloat("_LitChance", Mathf.Clamp01(litChance));
            m.SetColor("_GlassTint", GlassTint);
        }

        private static Color Unpack(int rgb) =>
            new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        private static int Pack(Color c) =>
            (Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255) << 16)
            | (Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255) << 8)
            | Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
    }
}
