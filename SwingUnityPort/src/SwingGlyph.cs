/*
 * Button prompts are measured and drawn for an immediate-mode UI. Label picks the text for a cap:
 * an Xbox word, a PlayStation mark from Word, or the keyboard text. Width sizes the cap from that
 * text, and Draw places and animates it. AskSize and Ask lay out one or two caps, an optional
 * joint sign and a verb, and Prompt3 lines up to three asks in a row. The size functions repeat
 * the drawing functions' arithmetic, and every draw call returns its rectangle even when
 * SwingInk.Painting is false, so a layout pass and a paint pass get the same boxes.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Button glyphs and prompts: a keycap or pad button with its word, then the verb. Pad words
    /// follow the face in use (Xbox or PlayStation); on the keyboard the ask's key is shown.
    /// Sizes are screen pixels (scaled by SwingUI.K).
    /// </summary>
    public static class SwingGlyph
    {
        /// <summary>
        /// CapSize is the text size of cap labels and the joint sign; VerbSize is the verb size
        /// that Prompt and PromptSize always use.
        /// </summary>
        const float CapSize = 22f, VerbSize = 27f;

        /// <summary>
        /// The three tables are parallel and indexed by the button's integer value, so their order
        /// must stay in step with each other and with SwingBtn. Out-of-range values are clamped to
        /// the last entry, ANY, and an empty entry yields an empty label that Width turns into a
        /// zero-width cap.
        /// </summary>
        static readonly string[] Xbox = { "", "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LS", "RS", "LS", "RS", "D-PAD", "UP", "DOWN", "LEFT", "RIGHT", "MENU", "VIEW", "ANY" };
        static readonly string[] PsWords = { "", "CROSS", "CIRCLE", "SQUARE", "TRIANGLE", "L1", "R1", "L2", "R2", "L", "R", "L3", "R3", "D-PAD", "UP", "DOWN", "LEFT", "RIGHT", "OPTIONS", "CREATE", "ANY" };
        /// <summary>
        /// This table holds the same buttons as PsWords, but face buttons and the D-pad use symbols
        /// instead of words.
        /// </summary>
        static readonly string[] PsMarks = { "", "×", "○", "□", "△", "L1", "R1", "L2", "R2", "L", "R", "L3", "R3", "✚", "↑", "↓", "←", "→", "OPTIONS", "CREATE", "ANY" };

        /// <summary>The button a token names (A, LB, LSC, VIEW …).</summary>
        public static bool Named(string tok, out SwingBtn b)
        {
            // A null token becomes empty and falls to the default. Trimming and upper-casing let "
            // lb " match LB, and several cases accept two spellings for one button.
            switch (tok == null ? "" : tok.Trim().ToUpperInvariant())
            {
                case "A": b = SwingBtn.A; return true;
                case "B": b = SwingBtn.B; return true;
                case "X": b = SwingBtn.X; return true;
                case "Y": b = SwingBtn.Y; return true;
                case "LB": b = SwingBtn.LB; return true;
                case "RB": b = SwingBtn.RB; return true;
                case "LT": b = SwingBtn.LT; return true;
                case "RT": b = SwingBtn.RT; return true;
                case "LS": b = SwingBtn.LS; return true;
                case "RS": b = SwingBtn.RS; return true;
                case "LSC": b = SwingBtn.LSClick; return true;
                case "RSC": b = SwingBtn.RSClick; return true;
                case "DPAD": case "D-PAD": b = SwingBtn.DPad; return true;
                case "START": case "MENU": b = SwingBtn.Start; return true;
                case "BACK": case "VIEW": b = SwingBtn.Back; return true;
                case "ANY": b = SwingBtn.Any; return true;
                // The out value is always assigned, and it is None whenever the result is false.
                default: b = SwingBtn.None; return false;
            }
        }

        /// <summary>The PlayStation word for a button: spelled out or as its mark; share names the older pads' SHARE.</summary>
        public static string Word(SwingBtn b, bool spelled, bool share)
        {
            // Clamping keeps any enum value inside the table: negatives read entry 0 and large
            // values read ANY.
            int i = Mathf.Clamp((int)b, 0, PsWords.Length - 1);
            // The SHARE override comes before the spelled check, so it returns the word even when
            // marks were asked for.
            if (b == SwingBtn.Back && share) return "SHARE";
            return spelled ? PsWords[i] : PsMarks[i];
        }

        /// <summary>The keyboard spelling the game gives a button, or null when it has none.</summary>
        public static string KeyFor(SwingBtn b)
        {
            // Buttons with no case, such as X, return null, which makes Label fall back to the pad
            // word. B and Start both map to ESC.
            switch (b)
            {
                case SwingBtn.A: return "SPACE";
                case SwingBtn.B: return "ESC";
                case SwingBtn.Y: return "T";
                case SwingBtn.LB: return "TAB";
                case SwingBtn.RB: return "ALT";
                case SwingBtn.LT: return "RIGHT CLICK";
                case SwingBtn.RT: return "LEFT CLICK";
                case SwingBtn.LS: return "WASD";
                case SwingBtn.RS: return "MOUSE";
                case SwingBtn.LSClick: return "SHIFT";
                case SwingBtn.RSClick: return "MIDDLE MOUSE";
                case SwingBtn.DPad: return "WHEEL";
                case SwingBtn.Start: return "ESC";
                case SwingBtn.Back: return "M";
                default: return null;
            }
        }

        static string Label(SwingBtn pad, string key)
        {
            // The pad word wins when a pad is given and either pad prompts are on or there is no
            // key text. For example, with pad A and key "SPACE", keyboard mode shows "SPACE", and
            // Xbox pad mode shows "A". Label always asks Word for marks, not spelled words, and a
            // null key with no pad yields "".
            if (pad != SwingBtn.None && (SwingPrompt.Pad || string.IsNullOrEmpty(key)))
                return SwingPrompt.PlayStation ? Word(pad, false, SwingPrompt.ShareButton) : Xbox[Mathf.Clamp((int)pad, 0, Xbox.Length - 1)];
            return key ?? "";
        }

        /// <summary>
        /// K is the screen scale that every pixel constant below is multiplied by.
        /// </summary>
        static float K => SwingUI.K;

        /// <summary>The width of one button glyph.</summary>
        public static float Width(SwingBtn pad, string key)
        {
            string l = Label(pad, key);
            // An empty label gives width 0, and callers treat that as "no cap here".
            if (l.Length == 0) return 0f;
            // A cap is at least 44*K wide, otherwise the text width plus 20*K of padding, rounded
            // up to whole pixels. For example, at K=1 a 30-pixel label gives max(44, 50) = 50.
            return Mathf.Ceil(Mathf.Max(44f * K, SwingType.CapsWidth(l, CapSize) + 20f * K));
        }

        /// <summary>A button glyph at rest.</summary>
        public static Rect Still(Vector2 centre, SwingBtn pad, string key, float alpha)
            => Draw(centre, pad, key, SwingGesture.Press, default, alpha, -1f);

        /// <summary>
        /// A button glyph with its gesture: a press dips, a hold fills its underline to hold01, a
        /// tilt or flick leans the cap toward dir.
        /// </summary>
        public static Rect Draw(Vector2 centre, SwingBtn pad, string key, SwingGesture g, Vector2 dir, float alpha, float hold01 = -1f)
        {
            // The height is fixed at 44*K, the same as the minimum width, so short labels draw
            // square caps.
            float w = Width(pad, key), h = Mathf.Round(44f * K);
            // When there is nothing to show or the cap is nearly invisible, a zero-size rectangle
            // at the centre is returned and nothing is painted.
            if (w <= 0f || alpha <= 0.003f) return new Rect(centre, Vector2.zero);
            Vector2 at = centre;
            // Time.unscaledTime ignores Time.timeScale, so the animation keeps running while the
            // game is paused.
            float t = Time.unscaledTime;
            // Clamping the sine at 0 moves the cap by up to 3*K pixels along +y for half of each
            // cycle and leaves it still for the other half. One cycle lasts 2π/6, about 1.05 s.
            if (g == SwingGesture.Press || g == SwingGesture.Tap || g == SwingGesture.DoubleTap) at.y += Mathf.Round(Mathf.Max(0f, Mathf.Sin(t * 6f)) * 3f * K);
            else if ((g == SwingGesture.Tilt || g == SwingGesture.Flick) && dir.sqrMagnitude > 0f) at += new Vector2(dir.x, -dir.y).normalized * Mathf.Round((0.5f + 0.5f * Mathf.Sin(t * 4f)) * 4f * K);
            var r = SwingBox.Snap(new Rect(at.x - w * 0.5f, at.y - h * 0.5f, w, h));
            // Without painting, only the snapped rectangle is wanted for layout.
            if (!SwingInk.Painting) return r;
            SwingInk.Fill(r, new Color(0f, 0f, 0f, 0.55f * alpha));
            // The outline is never thinner than one pixel, whatever K is.
            SwingInk.Outline(r, Mathf.Max(1f, Mathf.Round(2f * K)), new Color(1f, 1f, 1f, alpha));
            SwingType.Caps(r, Label(pad, key), CapSize, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleCenter);
            // A negative hold01 means no progress bar; Still always passes -1. Otherwise a bar 4*K
            // tall sits 2*K below the cap, with its width filled by the clamped fraction.
            if (g == SwingGesture.Hold && hold01 >= 0f)
                SwingInk.Fill(new Rect(r.x, r.yMax + 2f * K, r.width * Mathf.Clamp01(hold01), Mathf.Round(4f * K)), new Color(1f, 1f, 1f, alpha));
            return r;
        }

        /// <summary>
        /// The verb text is cleaned and given a gesture prefix. A hold gets "HOLD " only when no
        /// progress bar will show and the verb is not empty.
        /// </summary>
        static string Verb(SwingAsk ask)
        {
            string v = SwingType.Clean(ask.verb ?? "");
            switch (ask.gesture)
            {
                case SwingGesture.Hold: return ask.hold01 >= 0f || v.Length == 0 ? v : "HOLD " + v;
                case SwingGesture.Tap: return "TAP " + v;
                case SwingGesture.DoubleTap: return "DOUBLE TAP " + v;
                case SwingGesture.Release: return "RELEASE " + v;
                default: return v;
            }
        }

        /// <summary>
        /// When both flags are set, plus wins over either.
        /// </summary>
        static string Joint(SwingAsk ask) => ask.plus ? "+" : ask.either ? "/" : "";

        /// <summary>The size of an ask laid out with its verb at the given size.</summary>
        public static Vector2 AskSize(SwingAsk ask, float size)
        {
            // This mirrors Ask's layout step for step. The first cap uses key, or row when key is
            // null. The joint sign and its gap are counted only when a second cap exists, and the
            // verb gap only when some cap comes before it.
            float gap = Mathf.Round(10f * K);
            float w = Width(ask.pad, ask.key ?? ask.row);
            float w2 = Width(ask.pad2, ask.key2);
            if (w2 > 0f) w += gap + w2 + (Joint(ask).Length > 0 ? SwingType.CapsWidth(Joint(ask), CapSize) + gap : 0f);
            string v = Verb(ask);
            if (v.Length > 0) w += (w > 0f ? gap : 0f) + SwingType.CapsWidth(v, size);
            // The height is at least 44*K, or 1.3 times the verb size. For example, at VerbSize 27
            // and K=1, max(44, 35.1) gives 44.
            return new Vector2(Mathf.Ceil(w), Mathf.Round(Mathf.Max(44f, size * 1.3f) * K));
        }

        /// <summary>An ask drawn centred at centre: its glyph(s), then its verb; returns what it covered.</summary>
        public static Rect Ask(Vector2 centre, SwingAsk ask, float alpha, float size)
        {
            Vector2 s = AskSize(ask, size);
            var box = new Rect(Mathf.Round(centre.x - s.x * 0.5f), Mathf.Round(centre.y - s.y * 0.5f), s.x, s.y);
            // The box is returned even when nothing is drawn, so callers still reserve the space.
            if (ask.None || alpha <= 0.003f) return box;
            float gap = Mathf.Round(10f * K), x = box.x;
            float w = Width(ask.pad, ask.key ?? ask.row);
            // Caps are placed from the box's left edge, each centred on its own half-width, and
            // advance x by the width plus one gap.
            if (w > 0f) { Draw(new Vector2(x + w * 0.5f, centre.y), ask.pad, ask.key ?? ask.row, ask.gesture, ask.dir, alpha, ask.hold01); x += w + gap; }
            float w2 = Width(ask.pad2, ask.key2);
            if (w2 > 0f)
            {
                string j = Joint(ask);
                if (j.Length > 0 && SwingInk.Painting)
                {
                    float jw = SwingType.CapsWidth(j, CapSize);
                    SwingType.Caps(new Rect(x, box.y, jw, box.height), j, CapSize, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleCenter);
                    x += jw + gap;
                }
                // The second cap has its own gesture and direction but shares the first cap's
                // hold01.
                Draw(new Vector2(x + w2 * 0.5f, centre.y), ask.pad2, ask.key2, ask.gesture2, ask.dir2, alpha, ask.hold01);
                x += w2 + gap;
            }
            string v = Verb(ask);
            if (v.Length > 0 && SwingInk.Painting)
                SwingType.Caps(new Rect(x, box.y, box.xMax - x + 1f, box.height), v, size, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleLeft);
            return box;
        }

        public static Vector2 PromptSize(SwingAsk ask) => AskSize(ask, VerbSize);
        public static Rect Prompt(Vector2 centre, SwingAsk ask, float alpha = 1f) => Ask(centre, ask, alpha, VerbSize);

        /// <summary>Up to three asks in a row (a None ask is skipped).</summary>
        public static Vector2 Size3(in SwingAsk a, in SwingAsk b, in SwingAsk c)
        {
            // The 28*K gap goes only between asks that are not None; the height is the tallest
            // one. If all three are None, the size is zero.
            float gap = Mathf.Round(28f * K), w = 0f, h = 0f;
            foreach (var ask in new[] { a, b, c })
            {
                if (ask.None) continue;
                Vector2 s = PromptSize(ask);
                w += (w > 0f ? gap : 0f) + s.x;
                h = Mathf.Max(h, s.y);
            }
            return new Vector2(w, h);
        }

        public static Rect Prompt3(Vector2 centre, in SwingAsk a, in SwingAsk b, in SwingAsk c, float alpha)
        {
            Vector2 all = Size3(a, b, c);
            // Drawing starts at the left edge of the measured row and steps by each prompt's own
            // width plus the gap. Each prompt is centred vertically on centre.y.
            float gap = Mathf.Round(28f * K), x = Mathf.Round(centre.x - all.x * 0.5f);
            foreach (var ask in new[] { a, b, c })
            {
                if (ask.None) continue;
                Vector2 s = PromptSize(ask);
                Prompt(new Vector2(x + s.x * 0.5f, centre.y), ask, alpha);
                x += s.x + gap;
            }
            return new Rect(Mathf.Round(centre.x - all.x * 0.5f), Mathf.Round(centre.y - all.y * 0.5f), all.x, all.y);
        }
    }
}
