using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The button prompt: a round pill with the button's letter in it, drawn where the HUD says.
    /// </summary>
    public static class SwingButtonBadge
    {
        /// <summary>How big badges come out on this screen: the HUD's own scale.</summary>
        public static float Scale => SwingUI.K;

        /// <summary>The pill's width for a label at this size: round for one letter, longer for a word.</summary>
        public static float Width(string label, float size)
        {
            if (string.IsNullOrEmpty(label)) return size;
            // The letter is set at 60% of the pill's height, with half a pill of room around it.
            return Mathf.Max(size, SwingUI.Width(label, size * 0.6f, true) + size * 0.5f);
        }

        /// <summary>Draws the badge centred on 'centre', faded by 'alpha'.</summary>
        public static void Draw(Vector2 centre, float size, string label, float alpha)
        {
            float w = Width(label, size);
            var r = new Rect(centre.x - w * 0.5f, centre.y - size * 0.5f, w, size);
            SwingUI.Pill(r, new Color(1f, 1f, 1f, 0.9f * alpha));
            if (!string.IsNullOrEmpty(label))
                SwingUI.Text(r, label, size * 0.6f, new Color(0f, 0f, 0f, alpha), TextAnchor.MiddleCenter, true);
        }
    }
}
