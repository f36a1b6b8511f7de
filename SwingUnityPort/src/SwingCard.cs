/*
 * Holds one full-screen card at a time, a mission band, chapter intro or results table, posted by
 * Passed, Failed, Band, Chapter or Results and drawn later by Paint. Posting only stores fields
 * and stamps the frame number, so a card stays up only while it is posted every frame, with one
 * frame of grace. Paint layers SwingBox's scrim and band, the title, the caption or results box,
 * the screen frame and the action prompt, and draws nothing unless SwingHud.Now is the card owner.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The full-frame card channel: mission result, chapter intro and results table.
    /// Rows are copied into a fixed buffer at post time.
    /// </summary>
    public static class SwingCard
    {
        enum Kind { Band, Chapter, Results }

        static Kind _kind;
        /// <summary>
        /// -10 keeps Up false until the first post; Fresh restores it on subsystem registration.
        /// </summary>
        static int _stamp = -10;
        /// <summary>
        /// Holds at most 8 rows; extra rows passed to Results are dropped.
        /// </summary>
        static readonly SwingCardRow[] _rows = new SwingCardRow[8];
        static string _lead, _word, _caption, _kicker, _rank;
        static Color _ink;
        static SwingAsk _a, _b;
        static float _alpha;
        static int _count;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        { _stamp = -10; _count = 0; _rank = _kicker = _caption = _word = _lead = null; _a = _b = default; }

        /// <summary>A card was posted this frame or the one before.</summary>
        public static bool Up => _stamp >= Time.frameCount - 1;

        static void Post(Kind kind, string lead, string word, Color ink, string caption,
            SwingAsk a, SwingAsk b, float alpha)
        {
            _kind = kind; _lead = lead; _word = word; _ink = ink; _caption = caption;
            // Each post overwrites all shared fields. _kicker and _rank are set only by Chapter
            // and Results and are not cleared here, but Paint reads each only for its own kind.
            _a = a; _b = b; _alpha = Mathf.Clamp01(alpha); _stamp = Time.frameCount;
        }

        public static void Passed(string caption, float alpha = 1f)
        { Post(Kind.Band, "MISSION", "PASSED", SwingUI.GoodC, caption, default, default, alpha); }

        public static void Failed(string caption, SwingAsk retry, float alpha = 1f)
        { Post(Kind.Band, "MISSION", "FAILED", SwingUI.DangerC, caption, retry, default, alpha); }

        public static void Band(string lead, string word, Color ink, string caption,
            SwingAsk ask, float alpha = 1f)
        { Post(Kind.Band, lead, word, ink, caption, ask, default, alpha); }

        // Kicker line above the title, then the caption and one action.
        public static void Chapter(string kicker, string title, string line, SwingAsk ask,
            float alpha = 1f)
        {
            Post(Kind.Chapter, title, null, SwingUI.White, line, ask, default, alpha);
            // Set after Post, so the kicker belongs to this chapter post.
            _kicker = kicker;
        }

        // Label-value rows, an optional rank and up to two actions.
        public static void Results(string title, SwingCardRow[] rows, int count, string rank,
            SwingAsk a, SwingAsk b, float alpha = 1f)
        {
            Post(Kind.Results, title, null, SwingUI.White, null, a, b, alpha);
            _rank = rank;
            // Copying stops at the smallest of count, rows.Length and 8; null rows leave zero
            // rows, and with no rank PaintResults then draws no box.
            _count = 0;
            if (rows != null)
                for (int n = 0; n < count && n < rows.Length && _count < _rows.Length; n++)
                    _rows[_count++] = rows[n];
        }

        internal static void Paint()
        {
            if (!Up || SwingHud.Now != SwingHud.Owner.Card || _alpha <= .003f) return;
            float K = SwingUI.K, W = Screen.width, H = Screen.height, a = _alpha;
            float top = Mathf.Round(333f * K), band = Mathf.Round(300f * K);

            SwingBox.Scrim(a);
            SwingBox.Band(top, band, a);

            float avail = W - 2f * (SwingHud.Margin + 40f * K);
            float size = 144f, gap = 30f * K;
            float wordW = SwingType.CapsWidth(_lead, size), litW = SwingType.CapsWidth(_word, size);
            float wide = wordW + (wordW > 0f && litW > 0f ? gap : 0f) + litW;
            // The title tries size 144 and drops to 60 when lead, gap and word are wider than
            // avail; the gap counts only when both words have width, and size 60 is not checked
            // again.
            if (wide > avail)
            {
                size = 60f; gap = 14f * K;
                wordW = SwingType.CapsWidth(_lead, size); litW = SwingType.CapsWidth(_word, size);
                wide = wordW + (wordW > 0f && litW > 0f ? gap : 0f) + litW;
            }
            // The lead and the lit word are centred as one run; the lit word ends at its right edge.
            Rect line = new Rect((W - wide) * .5f, top, wide, band - 33f * K);

            if (_kind == Kind.Chapter && !string.IsNullOrEmpty(_kicker))
            {
                // The kicker sits above the title's centre by 92 or 50 × SwingUI.K, depending on
                // the title size, and the title moves down 14 × SwingUI.K to make room.
                float ks = (size >= 144f ? 92f : 50f) * K;
                SwingType.Caps(new Rect(0f, line.center.y - ks - 34f * K, W, 34f * K),
                    _kicker, 27f, SwingBox.A(SwingUI.Paper, a), TextAnchor.MiddleCenter);
                line.y += 14f * K;
            }

            // The lead sits at the run's left edge and the lit word ends at its right edge, so the
            // gap falls between them.
            SwingType.Caps(new Rect(line.x, line.y, wordW + 4f, line.height), _lead, size,
                SwingBox.A(SwingUI.White, a), TextAnchor.MiddleLeft);
            if (litW > 0f)
                SwingType.Caps(new Rect(line.xMax - litW, line.y, litW + 4f, line.height), _word, size,
                    SwingBox.A(_ink, a), TextAnchor.MiddleLeft);

            float baseline = Mathf.Round(582f * K);
            float bodyW = W - 2f * (SwingHud.Margin + 80f * K);
            if (_kind == Kind.Results) PaintResults(baseline, a);
            else if (!string.IsNullOrEmpty(_caption))
            {
                float cap = SwingType.Fit(_caption, 60f, bodyW);
                SwingBox.Caption(new Vector2(W * .5f, baseline), TextAnchor.UpperCenter,
                    _caption, cap, SwingUI.Paper, a);
            }

            // Painted after the body, so the frame lies over the band and boxes.
            SwingBox.Frame(a);

            // The prompt appears only when at least one action is set.
            if (!_a.None || !_b.None)
            { SwingGlyph.Prompt3(SwingHud.PromptHome(SwingGlyph.Size3(in _a, in _b, default)).center,
                in _a, in _b, default, a); }
        }

        static void PaintResults(float y, float a)
        {
            // H is the height left between y and the action area. At SwingUI.K of 1 on a 1080
            // screen with y 582, H is 1080 - 154 - 582 = 344.
            float K = SwingUI.K, W = Screen.width, H = Screen.height - 138f * K - 16f * K - y;
            // Rows share the height left above the actions, at most 52 px each.
            float pad = 22f * K;
            // With that H, 8 rows get (344 - 44) / 8 = 37.5 each and the 27 size; 4 rows would get
            // 75, capped to 52, and the 36 size.
            float pitch = _count > 0 ? Mathf.Min(52f * K, (H - 2f * pad) / _count) : 0f;
            float val = pitch >= 46f * K ? 36f : 27f;
            float widest = 0f, rowW = 0f;
            for (int n = 0; n < _count; n++)
            {
                widest = Mathf.Max(widest, SwingType.CapsWidth(_rows[n].key, val));
                rowW = Mathf.Max(rowW, SwingType.CapsWidth(_rows[n].value, val));
            }
            float contentW = widest + 60f * K + rowW;
            float contentH = pitch * _count;
            bool rank = !string.IsNullOrEmpty(_rank);
            // Rank text is large only when the rows stand at least 150 × SwingUI.K tall.
            float rankSize = contentH >= 150f * K ? 144f : 60f;
            float rankW = rank ? SwingType.CapsWidth(_rank, rankSize) + 60f * K : 0f;
            float padX = 36f * K;
            float w = Mathf.Ceil(contentW + rankW + 2f * padX), h = Mathf.Ceil(Mathf.Max(contentH,
                rank ? rankSize * .9f * K : 0f) + 2f * pad);
            // Sizes are computed first, but nothing is drawn or grounded when there are neither
            // rows nor a rank.
            if (_count == 0 && !rank) return;
            Rect box = SwingBox.Snap(new Rect((W - w) * .5f, y, w, h));
            SwingBox.Draw(box, a);

            float divider = Mathf.Max(1f, Mathf.Round(2f * K));
            float rx = box.x + padX;
            // Rows are centred vertically, since the box may be taller than them when the rank
            // sets the height.
            float ry = box.y + (box.height - contentH) * .5f;
            for (int n = 0; n < _count; n++)
            {
                Rect row = new Rect(rx, ry + n * pitch, contentW, pitch);
                SwingType.Caps(row, _rows[n].key, val, SwingBox.A(SwingUI.Paper, a), TextAnchor.MiddleLeft);
                SwingType.Caps(row, _rows[n].value, val,
                    SwingBox.A(_rows[n].ink.a > 0f ? _rows[n].ink : SwingUI.White, a), TextAnchor.MiddleRight);
                // Dividers go above every row but the first, so they only separate rows.
                if (n > 0)
                    SwingInk.Fill(new Rect(rx, Mathf.Round(row.y), contentW, divider),
                        SwingBox.A(SwingUI.White, a));
            }

            // The rank fills the space right of the rows, centred across the box height.
            if (rank)
                SwingType.Caps(new Rect(rx + contentW, box.y, rankW + padX * .5f, box.height), _rank,
                    rankSize, SwingBox.A(SwingUI.White, a), TextAnchor.MiddleCenter);
        }
    }
}
