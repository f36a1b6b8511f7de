/*
 * Supplies the sea lair's surface textures: planks, stone, marble and five art textures. Load uses
 * a "SeaLairSurfaces" asset from Resources when one exists and otherwise falls back to Generate,
 * which builds the set in memory from colours through SwingLairKit.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    internal sealed class SwingSeaLairSurfaces : ScriptableObject
    {
        public Texture2D planks, stone, marble;
        public Texture2D[] art;

        internal static SwingSeaLairSurfaces Load()
        {
            SwingSeaLairSurfaces s = Resources.Load<SwingSeaLairSurfaces>("SeaLairSurfaces");
            // Unity's overloaded != also treats a missing asset as null, so Load always returns an
            // instance.
            return s != null ? s : Generate();
        }

        internal static SwingSeaLairSurfaces Generate()
        {
            // ScriptableObjects must come from CreateInstance rather than new.
            SwingSeaLairSurfaces s = CreateInstance<SwingSeaLairSurfaces>();
            s.planks = SwingLairKit.Planks(new Color(0.27f, 0.18f, 0.12f), new Color(0.40f, 0.28f, 0.18f), 7);
            s.stone = SwingLairKit.Marble(new Color(0.50f, 0.48f, 0.45f), new Color(0.32f, 0.30f, 0.28f), 3);
            // Only stone is set to Repeat here; the other textures keep whatever wrap mode
            // SwingLairKit gives them.
            s.stone.wrapMode = TextureWrapMode.Repeat;
            s.marble = SwingLairKit.Marble(new Color(0.11f, 0.11f, 0.12f), new Color(0.78f, 0.62f, 0.36f), 5);
            Color deep = new Color(0.07f, 0.08f, 0.09f), teal = new Color(0.05f, 0.25f, 0.28f),
                  gold = new Color(0.62f, 0.47f, 0.22f), night = new Color(0.03f, 0.10f, 0.16f);
            // Colour scaling multiplies alpha too, so gold * 0.8f has alpha 0.8, not 1.
            s.art = new[]
            {
                SwingLairKit.Art(deep, teal, gold, new Color(0.90f, 0.70f, 0.30f), 1),
                SwingLairKit.Art(night, new Color(0.02f, 0.05f, 0.08f), teal, gold, 2),
                SwingLairKit.Art(new Color(0.16f, 0.12f, 0.10f), gold * 0.8f, deep, teal, 3),
                SwingLairKit.Art(teal * 0.6f, night, new Color(0.5f, 0.12f, 0.08f), gold, 4),
                SwingLairKit.Art(deep, new Color(0.30f, 0.08f, 0.06f), teal * 0.8f, gold, 5)
            };
            return s;
        }
    }
}
