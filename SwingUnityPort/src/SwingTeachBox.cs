using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingTeachBox
    {
        // A control taught to the player all over again after switching controllers: the action's name on top,
        // with one or two boxes holding glyphs for whichever buttons drive it under the device in use, and a line
        // saying what it does underneath. The whole box is sized to whichever line runs longest; a control with no
        // buttons draws no boxes at all.
        public static void Draw(string title, SwingAsk first, SwingAsk second, string how)
        {
            if (!SwingInk.Painting) return;
            float k = SwingUI.K;
            float sw = Screen.width, sh = Screen.height;
            const int face = 27;
            float gap = Mathf.Round(12 * k);
            // The gap is only counted before the second prompt, so a single prompt has no trailing
            // space.
            float prompt = (first.None ? 0f : SwingGlyph.PromptSize(first).x) + (second.None ? 0f : SwingGlyph.PromptSize(second).x + gap);
            const int headSz = 60;
            float titleW = SwingType.CapsWidth(title, headSz);
            float howW = SwingType.ReadWidth(how, face);
            float maxW = SwingHud.ColumnW;
            // 72 scaled units of padding, 36 per side, matching the inset of the wrapped text.
            float width = Mathf.Round(Mathf.Max(prompt, Mathf.Max(titleW, howW)) + 72 * k);
            bool wrap = false;
            // The worded line wraps rather than widening the box past the column.
            if (width > maxW && howW > Mathf.Max(prompt, titleW)) { width = Mathf.Round(Mathf.Max(maxW, Mathf.Max(prompt, titleW) + 72 * k)); wrap = true; }
            float lead = Mathf.Round(70 * k);
            float mid = Mathf.Round(64 * k) + Mathf.Round(10 * k);
            float sub = wrap ? Mathf.Max(Mathf.Round(40 * k), Mathf.Ceil(SwingType.ReadHeight(how, face, width - 72 * k) + 12 * k)) : Mathf.Round(40 * k);
            float height = lead + mid + sub + Mathf.Round(24 * k);
            Rect shot = SwingHud.Crosshair;
            // Above the crosshair and whatever else is kept clear, or below the crosshair when that would run off the top.
            float by = Mathf.Min(SwingHud.KeepClear.yMin, shot.yMin) - Mathf.Round(14 * k) - height;
            // Falls below the crosshair when placing it above would come within 6.5% of the screen
            // top.
            if (by < Mathf.Round(sh * 0.065f)) by = shot.yMax + Mathf.Round(14 * k);
            var r = new Rect(Mathf.Round(sw * 0.5f - width * 0.5f), Mathf.Round(by), width, height);
            // Claimed the instant it has been worked out, so what draws after it this frame keeps clear of it.
            SwingHud.Claim(r);
            SwingBox.Draw(r, 1f, false);
            SwingHud.Solid(r);
            // A throbbing outline to draw the eye to what has changed.
            float bw = Mathf.Max(3, Mathf.Round(5 * k));
            float throb = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            Color c = SwingUI.HeroC;
            SwingInk.Outline(SwingBox.Snap(new Rect(r.x - bw, r.y - bw, r.width + 2 * bw, r.height + 2 * bw)), bw, new Color(c.r, c.g, c.b, Mathf.Lerp(0.15f, 1f, throb)));
            float y0 = r.y + Mathf.Round(12 * k);
            SwingType.Caps(new Rect(r.x, y0, r.width, lead), title, headSz, SwingUI.White, TextAnchor.MiddleCenter);
            float boxesY = Mathf.Round(y0 + lead + mid * 0.5f);
            // The prompt row is centred on the screen; each glyph is placed by its centre, so half
            // its width is added.
            float rowX = sw * 0.5f - prompt * 0.5f;
            if (!first.None)
            {
                var s = SwingGlyph.PromptSize(first);
                SwingGlyph.Prompt(new Vector2(Mathf.Round(rowX + s.x * 0.5f), boxesY), first, 1f);
                rowX += s.x + gap;
            }
            if (!second.None) SwingGlyph.Prompt(new Vector2(Mathf.Round(rowX + SwingGlyph.PromptSize(second).x * 0.5f), boxesY), second, 1f);
            float y1 = y0 + lead + mid;
            // Wrapped inside a padded column when it would overrun the box, shown whole and centred when it fits.
            if (wrap) SwingType.Read(new Rect(r.x + 36 * k, y1, r.width - 72 * k, sub), how, face, SwingUI.Paper, TextAnchor.UpperCenter, false, true);
            else SwingType.Read(new Rect(r.x, y1, r.width, sub), how, face, SwingUI.Paper, TextAnchor.MiddleCenter, false, false);
        }
    }
}
