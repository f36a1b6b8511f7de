/*
 * Paints the boxed HUD shapes (captions, paper labels, hatched panels, bands, scrims, the screen
 * frame and small markers) through SwingInk and immediate-mode GUI calls. Each one is skipped when
 * SwingInk.Painting is false or alpha is at most .003. Every filled surface records its snapped
 * rectangle through Ground, and Dim keeps the strongest wash, in buffers that the first such call
 * of each frame clears. Grounded and DimAt then answer point queries against that frame only.
 * Caption, PaperCaption and Pair compute their size before any paint check, so callers get a
 * layout rectangle even when nothing is drawn.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingBox
    {
        /// <summary>
        /// Box heights before multiplying by SwingUI.K; BoxH picks one of the three by type size.
        /// </summary>
        public const float H = 64f, SmallH = 45f, TitleH = 96f;
        const float MarkSide = 18f;
        static readonly Color SoftRule = new Color(1f, 1f, 1f, .52f);
        /// <summary>
        /// Narrow grounds live in a 64-entry ring that overwrites its oldest entry when full; wide
        /// grounds get 8 slots and any further ones are dropped. _ruleIn runs parallel to _ground
        /// and holds each entry's inset to the inner edge of its rule.
        /// </summary>
        static readonly Rect[] _ground = new Rect[64], _wide = new Rect[8];
        static readonly float[] _ruleIn = new float[64];
        /// <summary>
        /// _groundAt is the next ring slot to write, _groundN how many slots hold this frame's
        /// grounds (never more than 64), and _wideN the count used in _wide.
        /// </summary>
        static int _groundAt, _groundN, _wideN;
        /// <summary>
        /// Frame number the buffers belong to; -1 matches no frame, so the first call always starts
        /// empty.
        /// </summary>
        static int _groundFrame = -1;
        static Rect _dimRect;
        static float _dim;

        static bool Painting => SwingInk.Painting;

        // Grounds and the dim belong to one painting frame; the first call in a new frame clears them.
        static void NewFrame()
        {
            // Comparing against Time.frameCount means no end-of-frame hook is needed; old entries
            // simply stop counting once the frame number moves on.
            int t = Time.frameCount;
            if (t != _groundFrame) { _groundFrame = t; _wideN = _groundAt = _groundN = 0; _dim = 0f; }
        }

        internal static Color A(Color c, float alpha) { return new Color(c.r, c.g, c.b, c.a * alpha); }

        /// <summary>
        /// Rounds each edge rather than position and size, so x 10.4 with width 20.4 becomes 10 to
        /// 31 (width 21), and rectangles that meet before snapping still share an edge after it.
        /// </summary>
        internal static Rect Snap(Rect r)
        {
            return Rect.MinMaxRect(Mathf.Round(r.xMin), Mathf.Round(r.yMin),
                Mathf.Round(r.xMax), Mathf.Round(r.yMax));
        }

        /// <summary>
        /// At SwingUI.K of 1 the inset is 5, or 4 for small boxes; RuleW never drops below 1, so
        /// rules stay visible at low SwingUI.K.
        /// </summary>
        internal static float Edge(bool small) { return Mathf.Round((small ? 4f : 5f) * SwingUI.K); }

        internal static float RuleW(bool small) { return Mathf.Max(1f, Mathf.Round(1f * SwingUI.K)); }

        // A panel covering a fifth of the screen or more is kept as a wide ground.
        internal static bool Wide(Rect r) { return r.width * r.height >= Screen.width * Screen.height * 0.2f; }

        // The strongest wash this frame and its area; DimAt reports it for a point inside.
        internal static void Dim(Rect r, float alpha)
        {
            NewFrame();
            // Only a higher alpha replaces the stored one, so a later, fainter wash leaves the
            // earlier rectangle in place.
            if (alpha > _dim) { _dim = alpha; _dimRect = r; }
        }

        internal static float DimAt(Vector2 p)
        {
            // The frame check is needed because NewFrame runs only on Dim or Ground calls; without
            // it, last frame's dim would still answer before anything is painted this frame.
            return Time.frameCount == _groundFrame && _dim > 0f && _dimRect.Contains(p) ? _dim : 0f;
        }

        internal static void Ground(Rect r, float ruleIn = 0f)
        {
            NewFrame();     // first call in a frame clears last frame's grounds
            // Wide rectangles bypass the ring, so a large backdrop such as a full-screen scrim
            // cannot be pushed out by many small boxes.
            if (Wide(r)) { if (_wideN < _wide.Length) _wide[_wideN++] = r; return; }
            // Write, then advance modulo 64; the 65th ground of a frame overwrites the first, and
            // _groundN stays at 64.
            _ground[_groundAt] = r; _ruleIn[_groundAt] = ruleIn;
            _groundAt = (_groundAt + 1) % _ground.Length;
            if (_groundN < _ground.Length) _groundN++;
        }

        internal static bool Grounded(Vector2 p) { return Grounded(p, out _); }

        internal static bool Grounded(Vector2 p, out Rect inside)
        {
            inside = default;
            // Like DimAt, a previous frame's grounds report nothing even if no Ground call has
            // cleared them yet.
            if (Time.frameCount != _groundFrame) return false;
            for (int n = 0; n < _groundN; n++)
            {
                // Walks newest first. With _groundAt 0 and n 0, (0 - 1 - 0 + 128) % 64 = 63, the
                // slot written last. Adding twice the length keeps the left side non-negative,
                // since C# % keeps the sign of the dividend.
                int at = ((_groundAt - 1 - n) + _ground.Length * 2) % _ground.Length;
                if (_ground[at].Contains(p))
                {
                    float rule = _ruleIn[at];
                    // Only Draw records a nonzero inset; for any other ground, inside stays
                    // default even on a hit.
                    if (rule > 0f)
                        inside = new Rect(_ground[at].x + rule, _ground[at].y + rule,
                            _ground[at].width - 2f * rule, _ground[at].height - 2f * rule);
                    return true;
                }
            }
            // Wide grounds are checked after narrow ones and never supply an inner rectangle.
            for (int n = 0; n < _wideN; n++) if (_wide[n].Contains(p)) return true;
            return false;
        }

        // Reset when subsystems register, so a run without a domain reload starts clean.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _groundFrame = -1; _wideN = _groundAt = _groundN = 0; _dim = 0f; }

        /// <summary>Boxed caption: black fill with an inset rule in soft white.</summary>
        public static void Draw(Rect r, float alpha = 1f, bool small = false)
        { Draw(r, SwingUI.White, alpha, small); }

        /// <summary>The same box, ruled in the given colour.</summary>
        public static void Draw(Rect r, Color rule, float alpha, bool small = false)
        {
            // The alpha floor and Painting check come before Snap and Ground, so a skipped box
            // also grounds nothing.
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            float inset = Edge(small), t = RuleW(small);
            // The rule needs more than two pixels clear beyond inset and rule on each axis. At
            // SwingUI.K of 1, not small, inset 5 and t 1 give a threshold of 14, so a box 15 wide
            // is ruled and one 14 wide stays plain black.
            bool ruled = r.width > 2f * (inset + t) + 2f && r.height > 2f * (inset + t) + 2f;
            if (ruled)
            {
                // SwingUI.White is swapped for SoftRule, white at 52 percent, so the default rule
                // reads softer; any other colour is used as given.
                SwingInk.Outline(new Rect(r.x + inset, r.y + inset,
                    r.width - 2f * inset, r.height - 2f * inset), t, A(rule == SwingUI.White ? SoftRule : rule, alpha));
            }
            // Passing inset plus rule width lets Grounded report the area inside the rule; an
            // unruled box records 0.
            Ground(r, ruled ? inset + t : 0f);
        }

        /// <summary>Secondary ground: black, with a faint white hairline along the bottom.</summary>
        public static void Quiet(Rect r, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            // Hairline thickness is round(SwingUI.K) but at least 1, drawn as the bottom rows of
            // the snapped box.
            float t = Mathf.Max(1f, Mathf.Round(SwingUI.K));
            SwingInk.Fill(new Rect(r.x, r.yMax - t, r.width, t), A(new Color(1f, 1f, 1f, .44f), alpha));
            Ground(r, 0f);
        }

        /// <summary>The objective tab: a paper bar along the section's top edge with the
        /// caption on a black slab rising off it.</summary>
        public static void ObjectiveTab(Rect r, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            float K = SwingUI.K;
            // The paper bar lies along r's top edge inside r; the tab lies wholly above r, from
            // r.y - tabH to r.y, as wide as the caption measured at size 27 plus 22 × SwingUI.K.
            float bar = Mathf.Max(1f, Mathf.Round(2f * K));
            SwingInk.Fill(new Rect(r.x, r.y, r.width, bar), A(SwingUI.Paper, alpha));
            float tabH = Mathf.Round(32f * K);
            float tabW = Mathf.Ceil(SwingType.CapsWidth("CURRENT OBJECTIVE", 27f) + 22f * K);
            Rect tab = Snap(new Rect(r.x, r.y - tabH, tabW, tabH));
            // Slab grounds only the tab; neither the bar nor the rest of r is grounded.
            Slab(tab, alpha);
            SwingType.Caps(tab, "CURRENT OBJECTIVE", 27f, A(SwingUI.Paper, alpha), TextAnchor.MiddleCenter);
        }

        /// <summary>Paper label: a black edge, paper interior and a black inset rule.</summary>
        public static void Paper(Rect r, float alpha = 1f, bool small = false)
        {
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            float inset = Edge(small), t = RuleW(small);
            // Black border gap wide, paper inside it, then a black rule at the Edge inset; at
            // SwingUI.K of 1 the gap is 3 and the inset 5, so the rule sits two pixels into the
            // paper.
            float gap = Mathf.Max(1f, Mathf.Round(3f * SwingUI.K));
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            SwingInk.Fill(new Rect(r.x + gap, r.y + gap, r.width - 2f * gap, r.height - 2f * gap),
                A(SwingUI.Paper, alpha));
            if (r.width > 2f * (inset + t) + 2f && r.height > 2f * (inset + t) + 2f)
                SwingInk.Outline(new Rect(r.x + inset, r.y + inset,
                    r.width - 2f * inset, r.height - 2f * inset), t, A(SwingUI.Black, alpha));
            // No rule inset is recorded, so Grounded never returns an inner rectangle for a paper
            // label.
            Ground(r, 0f);
        }

        /// <summary>The locked container: the hatch tile over black, with a dashed inset rule.</summary>
        public static void Hatch(Rect r, float alpha = 1f, bool small = false)
        {
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            Texture2D t = SwingInk.HatchTile;
            float p = SwingInk.HatchPeriod;
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // Texture coordinates run width / p by height / p, so one tile spans p pixels.
            // GUI.color tints the draw and is restored at once so later GUI calls keep their
            // colour.
            GUI.DrawTextureWithTexCoords(r, t, new Rect(0f, 0f, r.width / p, r.height / p));
            GUI.color = prev;
            float inset = Edge(small), th = RuleW(small);
            Dashed(new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset),
                th, A(SwingUI.White, alpha));
            Ground(r, 0f);
        }

        // Dashes along the four sides; the side runs start one step below the top.
        static void Dashed(Rect r, float t, Color c)
        {
            // A rectangle too small to hold two rule widths gets no dashes.
            if (r.width <= 2f * t || r.height <= 2f * t) return;
            float run = Mathf.Max(3f, Mathf.Round(10f * SwingUI.K));
            // gap is the stride from one dash start to the next, not the space between. At
            // SwingUI.K of 1, run 10 plus space 8 gives 18, so dashes start at 0, 18, 36, and the
            // last is cut at the right edge.
            float gap = run + Mathf.Max(2f, Mathf.Round(8f * SwingUI.K));
            Color prev = GUI.color;
            GUI.color = c;
            Texture2D w = Texture2D.whiteTexture;
            // Top and bottom dashes share x positions, so they line up across the box.
            for (float x = r.x; x < r.xMax; x += gap)
            {
                float n = Mathf.Min(run, r.xMax - x);
                GUI.DrawTexture(new Rect(x, r.y, n, t), w);
                GUI.DrawTexture(new Rect(x, r.yMax - t, n, t), w);
            }
            // Side dashes begin one stride down, leaving the corner to the horizontal dash, and
            // stop above the bottom rule so they don't draw over it.
            for (float y = r.y + gap; y < r.yMax - t; y += gap)
            {
                float n = Mathf.Min(run, r.yMax - t - y);
                GUI.DrawTexture(new Rect(r.x, y, t, n), w);
                GUI.DrawTexture(new Rect(r.xMax - t, y, t, n), w);
            }
            GUI.color = prev;
        }

        /// <summary>A strip of Black behind a caption text run — text only, no box.</summary>
        public static void Slab(Rect r, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            r = Snap(r);
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            Ground(r, 0f);
        }

        /// <summary>A full-width black band with a white line inset at top and bottom.</summary>
        public static void Band(float y, float height, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            float K = SwingUI.K;
            float margin = Mathf.Round(7f * K), t = Mathf.Max(1f, Mathf.Round(2f * K));
            // The band spans the full screen width from x 0; its two white lines sit margin inside
            // the top and bottom edges.
            Rect r = Snap(new Rect(0f, y, Screen.width, height));
            SwingInk.Fill(r, A(SwingUI.Black, alpha));
            SwingInk.Fill(new Rect(0f, r.y + margin, r.width, t), A(SwingUI.White, alpha));
            SwingInk.Fill(new Rect(0f, r.yMax - margin - t, r.width, t), A(SwingUI.White, alpha));
            Ground(r, 0f);
        }

        /// <summary>62% Black over the whole screen; it grounds taps only when nearly opaque.</summary>
        public static void Scrim(float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            Rect whole = new Rect(0f, 0f, Screen.width, Screen.height);
            // The wash is 62 percent of alpha. Only at alpha 0.8 or more does the screen become a
            // ground, and as it passes Wide it lands in the wide list.
            SwingInk.Fill(whole, A(SwingUI.Black, 0.62f * alpha));
            if (alpha >= 0.8f) Ground(whole, 0f);
        }

        /// <summary>The screen frame: a 15 px black border on all four sides with a white rule
        /// inside it. It never grounds anything.</summary>
        public static void Frame(float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            float K = SwingUI.K;
            // At SwingUI.K of 1, Mathf.Round(19.5) gives 20, leaving 5 px of screen between each
            // 15 px bar and the rule.
            float bar = Mathf.Round(15f * K), inset = Mathf.Round(19.5f * K), t = Mathf.Max(1f, Mathf.Round(3f * K));
            float W = Screen.width, H = Screen.height;
            Color ink = A(SwingUI.Black, alpha);
            SwingInk.Fill(new Rect(0f, 0f, W, bar), ink);
            SwingInk.Fill(new Rect(0f, H - bar, W, bar), ink);
            SwingInk.Fill(new Rect(0f, bar, bar, H - 2f * bar), ink);
            SwingInk.Fill(new Rect(W - bar, bar, bar, H - 2f * bar), ink);
            // No Ground call here, so Grounded never reports the border.
            SwingInk.Outline(new Rect(inset, inset, W - 2f * inset, H - 2f * inset), t, A(SwingUI.White, alpha));
        }

        /// <summary>An outline in a chosen colour.</summary>
        public static void Rule(Rect r, Color c, float thick)
        {
            if (!Painting) return;
            // Rule takes no alpha; c is drawn as given, with only the rectangle and thickness
            // snapped.
            SwingInk.Outline(Snap(r), Mathf.Max(1f, Mathf.Round(thick)), c);
        }


        /// <summary>
        /// Type sizes of 60 and up take the title tier, 36 to under 60 the normal tier, and smaller
        /// sizes the small tier. Size 36 gives height 64, padding 26 and gap 15, each times
        /// SwingUI.K.
        /// </summary>
        static float BoxH(float size) { return (size >= 60f ? TitleH : size >= 36f ? H : SmallH) * SwingUI.K; }
        static float PadX(float size) { return (size >= 60f ? 36f : size >= 36f ? 26f : 17f) * SwingUI.K; }
        internal static float Gap(float size) { return (size >= 60f ? MarkSide : size >= 36f ? 15f : 12f) * SwingUI.K; }

        /// <summary>Outer size of a Caption at this size: side padding by type size, the caption's
        /// width and, with a marker, room for the diamond and its gap.</summary>
        public static Vector2 CaptionSize(string caps, float size = 36f, bool mark = false)
        {
            float K = SwingUI.K;
            // At SwingUI.K of 1 and size 36, a caption 200 wide gives 26 + 26 + 200 = 252; a
            // marker adds 27 + 15 for 294, and the height is 64.
            float w = PadX(size) * 2f + SwingType.CapsWidth(caps, size);
            if (mark) w += 27f * K + Gap(size);
            return new Vector2(Mathf.Ceil(w), Mathf.Round(BoxH(size)));
        }

        internal static Rect Place(Vector2 at, TextAnchor pivot, Vector2 size)
        {
            // TextAnchor numbers three rows (upper, middle, lower) of left, centre and right, so
            // pivot % 3 is the horizontal third and pivot / 3 the vertical. UpperCenter (1) gives
            // fx 1 and fy 0: the box sits half its width left of at.x, with its top at at.y.
            float fx = (int)pivot % 3, fy = (int)pivot / 3;
            return Snap(new Rect(at.x - size.x * .5f * fx, at.y - size.y * .5f * fy, size.x, size.y));
        }

        /// <summary>A boxed caption of intrinsic width with the text inside the box, optionally
        /// led by a diamond marker.</summary>
        public static Rect Caption(Vector2 at, TextAnchor pivot, string caps, float size,
            Color ink, float alpha = 1f, bool mark = false)
        {
            // Layout runs before the paint checks, so callers get the box for positioning even on
            // frames that draw nothing.
            Rect r = Place(at, pivot, CaptionSize(caps, size, mark));
            if (!Painting || alpha <= .003f) return r;
            float K = SwingUI.K;
            float tx = r.x + PadX(size);
            // Sizes under 36 take the small inset; Draw also grounds the box.
            Draw(r, alpha, size < 36f);
            if (mark)
            {
                // The diamond centre sits 12 × SwingUI.K past the padding, and text then starts 27
                // × SwingUI.K plus Gap later, the same width CaptionSize added for the marker.
                Diamond(new Vector2(tx + 12f * K, r.center.y), MarkSide * K, A(ink, alpha), 1f, false);
                tx += 27f * K + Gap(size);
            }
            SwingType.Caps(new Rect(tx, r.y, r.xMax - tx, r.height), caps, size, A(ink, alpha), TextAnchor.MiddleLeft);
            return r;
        }

        /// <summary>Boxed paper variant for light regions.</summary>
        public static Rect PaperCaption(Vector2 at, TextAnchor pivot, string caps, float size, float alpha = 1f)
        {
            Rect r = Place(at, pivot, CaptionSize(caps, size));
            if (!Painting || alpha <= .003f) return r;
            Paper(r, alpha, size < 36f);
            // The text is black on paper and starts after the left padding.
            SwingType.Caps(new Rect(r.x + PadX(size), r.y, r.width - PadX(size), r.height),
                caps, size, A(SwingUI.Black, alpha), TextAnchor.MiddleLeft);
            return r;
        }

        /// <summary>Label / white inset rule / value — the metric row.</summary>
        internal static Vector2 PairSize(string label, string value, float size = 36f)
        {
            // Mirrors PairIn's spacing: Gap plus 4.5 × SwingUI.K before the divider, its width t,
            // then 4.5 × SwingUI.K plus Gap after, which totals 2 × Gap + 9 × SwingUI.K + t.
            float K = SwingUI.K, t = RuleW(false);
            return new Vector2(Mathf.Ceil(PadX(size) * 2f
                + SwingType.CapsWidth(label, size) + SwingType.CapsWidth(value, size)
                + 2f * Gap(size) + 9f * K + t),
                Mathf.Round(BoxH(size)));
        }

        public static Rect Pair(Vector2 at, TextAnchor pivot, string label, string value, Color valueInk, float alpha = 1f)
        {
            // Pair always measures and paints at size 36.
            Rect box = Place(at, pivot, PairSize(label, value));
            if (!Painting || alpha <= .003f) return box;
            PairIn(box, label, value, valueInk, alpha, 36f);
            return box;
        }

        internal static void PairIn(Rect r, string label, string value, Color valueInk, float alpha, float size)
        {
            float K = SwingUI.K, inset = Edge(false), t = RuleW(false);
            float x = r.x + PadX(size);

            Draw(r, alpha, false);
            // The label is never set larger than 27, whatever the value size.
            float ls = size > 27f ? 27f : size;
            float lw = SwingType.CapsWidth(label, ls);
            SwingType.Caps(new Rect(x, r.y, lw, r.height), label, ls, A(SwingUI.Paper, alpha), TextAnchor.MiddleLeft);
            x += lw + Gap(size) + 4.5f * K;
            // A vertical divider spanning the inset height at 30 percent alpha, with x rounded to
            // a whole pixel.
            SwingInk.Fill(new Rect(Mathf.Round(x), r.y + inset, t, r.height - 2f * inset), A(SwingUI.White, alpha * .3f));
            x += t + 4.5f * K + Gap(size);
            SwingType.Caps(new Rect(x, r.y, r.xMax - x, r.height), value, size, A(valueInk, alpha), TextAnchor.MiddleLeft);
        }

        /// <summary>A diamond marker, optionally on a larger black keyline diamond.</summary>
        public static void Diamond(Vector2 centre, float size, Color fill, float alpha = 1f, bool keyline = true)
        {
            if (!Painting || alpha <= .003f) return;
            // size × 1.41421 is the diagonal of a square of side size, giving the box of that
            // square turned 45 degrees.
            float fill2 = size * 1.41421f;
            centre = new Vector2(Mathf.Round(centre.x), Mathf.Round(centre.y));
            if (keyline)
            {
                // Adding 2.82842 (twice the square root of 2) times d to the diagonal moves each
                // edge of the turned square out by d, so the black keyline shows d = max(1, 3.75 ×
                // SwingUI.K) wide all round.
                float ground = fill2 + 2.82842f * Mathf.Max(1f, 3.75f * SwingUI.K);
                SwingInk.Tex(new Rect(centre.x - ground * .5f, centre.y - ground * .5f, ground, ground),
                    SwingInk.Diamond(ground), A(SwingUI.Black, alpha));
            }
            SwingInk.Tex(new Rect(centre.x - fill2 * .5f, centre.y - fill2 * .5f, fill2, fill2),
                SwingInk.Diamond(fill2), A(fill, alpha));
        }

        /// <summary>A square marker with a Black keyline, or ruled: a black square with an
        /// inset outline in the fill colour.</summary>
        public static void Square(Vector2 centre, float size, Color fill, float alpha = 1f, bool ruled = false)
        {
            if (!Painting || alpha <= .003f) return;
            Rect r = Snap(new Rect(centre.x - size * .5f, centre.y - size * .5f, size, size));
            if (ruled)
            {
                SwingInk.Fill(r, A(SwingUI.Black, alpha));
                // The rule sits 19 percent in and is 12.5 percent of size thick; a 16 px square
                // gets inset 3 and rule 2.
                float inset = Mathf.Round(size * .19f), t = Mathf.Max(1f, Mathf.Round(size * .125f));
                SwingInk.Outline(new Rect(r.x + inset, r.y + inset,
                    r.width - 2f * inset, r.height - 2f * inset), t, A(fill, alpha));
                return;
            }
            float keyline = Mathf.Max(1f, Mathf.Round(2f * SwingUI.K));
            // The black square is grown by keyline on every side and drawn first, so the fill
            // covers its middle and leaves a border.
            SwingInk.Fill(new Rect(r.x - keyline, r.y - keyline, r.width + 2f * keyline, r.height + 2f * keyline),
                A(SwingUI.Black, alpha));
            SwingInk.Fill(r, A(fill, alpha));
        }

        /// <summary>A triangular arrow pointing along dir from its tip, over a black keyline
        /// triangle.</summary>
        public static void Arrow(Vector2 tip, Vector2 dir, float size, Color fill, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f || size < 2f) return;
            // A zero direction falls back to (0, -1), which is up on screen because GUI y grows
            // downward.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector2.up * -1f;
            // Gives 0 for (0, -1), so the unrotated triangle, apex at tip and base size pixels
            // below, points up; (1, 0) gives 90 degrees and (0, 1) gives 180.
            float angle = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
            float spread = size * 1.2f;
            float keyline = Mathf.Max(1f, 3f * SwingUI.K);
            float capHalf = Mathf.Atan2(spread * .5f, size);
            // capHalf is the apex half-angle. Moving the apex back by keyline / sin(capHalf)
            // offsets both slanted sides by keyline, and grow widens the base in step with the
            // taller shape. Size 10 at SwingUI.K of 1: spread 12, keyline 3, capHalf about 31
            // degrees, outset about 5.8, grow about 22.6.
            float outset = keyline / Mathf.Sin(capHalf), grow = spread * (size + outset + keyline) / size;
            Matrix4x4 prev = GUI.matrix;
            // RotateAroundPivot changes GUI.matrix, so it is saved before and restored after both
            // draws.
            GUIUtility.RotateAroundPivot(angle, tip);
            SwingInk.Tex(new Rect(tip.x - grow * .5f, tip.y - outset, grow, size + outset + keyline),
                SwingInk.Triangle(grow, size + outset + keyline), A(SwingUI.Black, alpha));
            SwingInk.Tex(new Rect(tip.x - spread * .5f, tip.y, spread, size), SwingInk.Triangle(spread, size), A(fill, alpha));
            GUI.matrix = prev;
        }

        // A line, optionally over a slightly longer and wider black keyline.
        public static void Line(Vector2 a, Vector2 b, float thick, Color c, float alpha = 1f, bool keyline = true)
        {
            if (!Painting || alpha <= .003f) return;
            thick = Mathf.Max(1f, Mathf.Round(thick));
            if (keyline)
            {
                float ring = Mathf.Max(1f, Mathf.Round(2f * SwingUI.K));
                Vector2 ext = b - a;
                // The keyline reaches ring pixels past each end and either side; for a zero-length
                // line ext stays the tiny raw difference.
                if (ext.sqrMagnitude > 1e-6f) ext = ext.normalized * ring;
                SwingInk.Line(a - ext, b + ext, thick + 2f * ring, A(SwingUI.Black, alpha));
            }
            SwingInk.Line(a, b, thick, A(c, alpha));
        }

        public static void Tick(Rect r, Color c, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            // The tick is fitted in the largest square centred in r.
            float side = Mathf.Min(r.width, r.height);
            SwingInk.Tex(new Rect(r.center.x - side * .5f, r.center.y - side * .5f, side, side),
                SwingInk.Tick(side), A(c, alpha));
        }

        public static void Padlock(Vector2 centre, float size, Color c, float alpha = 1f)
        {
            if (!Painting || alpha <= .003f) return;
            SwingInk.Tex(Snap(new Rect(centre.x - size * .5f, centre.y - size * .5f, size, size)),
                SwingInk.Padlock(size), A(c, alpha));
        }

        /// <summary>A strip of the halftone texture, tinted with the given colour.</summary>
        public static void Halftone(Rect r, bool fadeRight, Color c, float alpha = 1f)
        {
            // Strips under 4 px wide are skipped. The texture is built for the strip's width, so
            // horizontal coordinates span it once, while vertical ones run height / HalftonePitch.
            if (!Painting || alpha <= .003f || r.width < 4f) return;
            r = Snap(r);
            Texture2D t = SwingInk.Halftone(r.width, fadeRight);
            Color prev = GUI.color;
            GUI.color = A(c, alpha);
            GUI.DrawTextureWithTexCoords(r, t, new Rect(0f, 0f, 1f, r.height / SwingInk.HalftonePitch));
            GUI.color = prev;
        }
    }
}
