using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The pieces the menus share: a boxed button with its word, and a scroll bar beside a list.
    /// </summary>
    public static class SwingMenu
    {
        /// <summary>
        /// A button: the chosen one is paper with black letters, the others a black box with
        /// white ones; a button that can't be pressed is drawn at half strength.
        /// </summary>
        public static void Button(Rect r, string word, bool selected, bool enabled, float alpha)
        {
            float a = enabled ? alpha : alpha * 0.5f;
            if (a <= 0.003f) return;
            if (selected) SwingBox.Paper(r, a);
            else SwingBox.Draw(r, a);
            Color ink = selected ? SwingUI.Black : SwingUI.White;
            ink.a *= a;
            SwingUI.Text(r, word ?? "", SwingUI.Label, ink);
        }

        /// <summary>
        /// A scroll bar in its track: at is how far down the list is scrolled (0 to 1), shown the
        /// part of the list in view (0 to 1), which sets the thumb's length.
        /// </summary>
        public static void Scroll(Rect track, float at, float shown, float alpha)
        {
            if (alpha <= 0.003f || track.height <= 0f) return;
            Color rail = SwingUI.White;
            rail.a = 0.18f * alpha;
            float w = Mathf.Max(2f, Mathf.Round(track.width * 0.35f));
            var line = new Rect(track.center.x - w * 0.5f, track.y, w, track.height);
            SwingUI.Fill(line, rail);
            float len = Mathf.Max(track.width, track.height * Mathf.Clamp01(shown));
            float y = track.y + (track.height - len) * Mathf.Clamp01(at);
            Color thumb = SwingUI.Paper;
            thumb.a = alpha;
            SwingUI.Fill(new Rect(track.x, y, track.width, len), thumb);
        }
    }
}
