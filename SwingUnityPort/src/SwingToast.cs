using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The toast — one queue, one surface. Three kinds on one plain field: SAY (a caption,
    /// <c>[What ·]Line</c>, a <c>·</c> splitting a kicker off the rest), BIG (a kicker over a
    /// heading word) and ABILITY (a new ability's name, its ask glyph and an optional line).
    /// The highest rank shows first, oldest first within a rank; each card fades in, holds for its
    /// own seconds (at most 1.5 s when another waits behind it) and fades out. On the menu only
    /// system hints show.
    /// </summary>
    public static class SwingToast
    {
        // At most nine entries; when full, a fresh one displaces the oldest Info entry that is
        // not on screen, or is dropped.
        private const int Max = 9;

        private enum Kind { Say, Big, Ability }
        public enum Rank { Info, Reward, State, Danger }

        // ── The record ──────
        struct Entry
        {
            public Kind kind;
            public Rank rank;
            public string text, kicker, body, line, key;
            public Color ink;
            public float seconds;
            public bool system;
            public SwingAsk how;   // the ability's ask glyph
            public int seq;        // FIFO tiebreak inside a rank
        }

        private static readonly Entry[] _q = new Entry[Max];
        private static int _n, _seq, _cur = -1;
        private static float _age;        // the displaying entry's own clock
        private static float _holdFor;    // how long it stands at rest — capped to 1.5 s when
                                          // something else is already waiting behind it,
                                          // else its own seconds
        private static string _lastText;
        private static float _lastAt = -10f;
        // The kicker/body cut, keyed on a toast's text; capped all the same.
        private static readonly Dictionary<string, string[]> _cut = new Dictionary<string, string[]>(32);

        // ── The lifecycle ──
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            Array.Clear(_q, 0, Max);
            _n = 0; _seq = 0; _cur = -1; _age = 0f; _lastText = null; _lastAt = -10f;
            _cut.Clear();
        }

        /// A caption under the given rank; Danger wears the danger ink, everything else white.
        public static void Say(string text, Rank rank = Rank.Info, float seconds = 4f,
                               string key = null, bool system = false)
        {
            // The same keyless text is dropped within a second whatever rank it came with.
            Say(text, rank, rank == Rank.Danger ? SwingUI.DangerC : SwingUI.White, seconds, key, system);
        }

        /// A caption whose rank and ink are inferred from a colour: red reads as danger, green and
        /// amber as reward, blue as the swing ink, anything else as plain info.
        public static void Say(string text, Color colour, float seconds)
        {
            Rank r = Rank.Info;
            Color ink = SwingUI.White;
            // The tests run in order, so a strong red is always taken as Danger before the green
            // and amber tests see it; a red green channel under 0.3 picks the villain ink.
            if (colour.r > 0.8f && colour.g < 0.56f && colour.b < 0.45f)
            {
                r = Rank.Danger; ink = colour.g < 0.3f ? SwingUI.VillainC : SwingUI.DangerC;
            }
            else if (colour.g > colour.r + 0.2f && colour.g > colour.b + 0.2f)
                { r = Rank.Reward; ink = SwingUI.GoodC; }
            else if (colour.r > 0.8f && colour.g > 0.6f && colour.b < 0.5f)
                { r = Rank.Reward; ink = SwingUI.HeroC; }
            else if (colour.b > 0.8f && colour.r < 0.6f)
                ink = SwingUI.SwingC;
            Say(text, r, ink, seconds, null, false);
        }

        private static void Say(string text, Rank rank, Color ink, float seconds, string key, bool system)
        {
            if (string.IsNullOrEmpty(text)) return;
            text = SwingType.Clean(text);
            float t = UnityEngine.Time.unscaledTime;
            // The same keyless text again within a second is dropped.
            if (key == null && _lastText == text && t - _lastAt < 1f) return;
            _lastText = text;
            _lastAt = t;
            // The same keyless caption already queued: no second card; a showing one is
            // brought back to full.
            if (key == null)
            {
                for (int i = 0; i < _n; i++)
                    if (_q[i].kind == Kind.Say && _q[i].key == null && string.Equals(_q[i].text, text))
                    {
                        // _cur holds a seq, not an index, so the match is on seq; a card already
                        // past its fade-in is set back to 0.12 s, which is full alpha, and its
                        // hold starts again.
                        if (_q[i].seq == _cur) _age = Mathf.Min(_age, 0.12f);
                        return;
                    }
            }
            // The kicker/body cut at the first '·'.
            if (!_cut.TryGetValue(text, out var sd))
            {
                // The cache is wiped whole at 128 entries rather than evicting one, which bounds
                // its size at the cost of recutting.
                if (_cut.Count >= 128) _cut.Clear();
                int dot = text.IndexOf('·');
                // A dot at index 0 or none leaves no kicker; the whole trimmed text becomes the
                // body.
                sd = dot <= 0
                    ? new[] { (string)null, text.Trim() }
                    : new[] { text.Substring(0, dot).Trim(), text.Substring(dot + 1).Trim() };
                // Example: "ALERT ·" cuts to "ALERT" and "", so the kicker moves to the body and
                // the card shows "ALERT" alone.
                if (string.IsNullOrEmpty(sd[1])) { sd[1] = sd[0]; sd[0] = null; }
                _cut[text] = sd;
            }
            Add(new Entry { kind = Kind.Say, rank = rank, text = text, kicker = sd[0], body = sd[1],
                            ink = ink, seconds = Mathf.Max(0.5f, seconds), key = key, system = system });
        }

        /// The big card: a kicker over a word, ranked as State.
        public static void Big(string kicker, string word, Color ink, float seconds = 4f, string key = null)
        {
            if (string.IsNullOrEmpty(word)) return;
            Add(new Entry { kind = Kind.Big, rank = Rank.State, kicker = kicker, body = word, ink = ink,
                            seconds = Mathf.Max(0.5f, seconds), key = key });
        }

        /// The ability line: the name and its ask glyph in the given colour under a NEW ABILITY
        /// kicker, and the line under it.
        public static void Ability(string name, SwingAsk how, Color ink, string line = null)
        {
            if (string.IsNullOrEmpty(name)) return;
            Add(new Entry { kind = Kind.Ability, rank = Rank.Reward, kicker = "NEW ABILITY",
                            body = name, ink = ink, seconds = 4f, how = how, line = line,
                            key = "ability:" + name });
        }

        /// Let go of every non-system entry.
        public static void Forget()
        {
            for (int i = _n - 1; i >= 0; i--)
            {
                if (_q[i].system) continue;                 // a system hint keeps its card
                // A removed showing card frees the slot, so Tick picks the next entry.
                if (_q[i].seq == _cur) { _cur = -1; _age = 0f; }
                RemoveAt(i);
            }
            // Clearing the last text lets the same caption be spoken again at once.
            _lastText = null; _lastAt = -10f;
        }

        /// The keyed card goes now: a showing one starts its fade out, a queued one is removed.
        public static void Clear(string key)
        {
            if (key == null) return;
            for (int i = _n - 1; i >= 0; i--)
                if (_q[i].key == key)
                {
                    // Pushing the age past show and hold starts the fade-out from full; the entry
                    // is removed by Tick when that fade ends.
                    if (_q[i].seq == _cur) _age = Mathf.Max(_age, SHOW + _holdFor);   // out at once
                    else RemoveAt(i);
                }
        }

        // The queue's own dedup/displacement, then the record enters.
        static void Add(Entry e)
        {
            // The same key re-spoken refreshes its entry in place.
            if (e.key != null)
                for (int i = 0; i < _n; i++)
                    if (_q[i].key == e.key)
                    {
                        // The refreshed entry keeps its old seq, so it stays on screen if showing
                        // and keeps its place in its rank.
                        e.seq = _q[i].seq;
                        _q[i] = e;
                        // A showing card drops back to the end of its fade-in and holds again,
                        // without fading out and in.
                        if (e.seq == _cur) _age = Mathf.Min(_age, SHOW);
                        return;
                    }
            if (_n >= Max)
            {
                // Full: the oldest Info entry not on screen makes room; with none, the fresh one
                // is dropped.
                int lo = -1;
                for (int i = 0; i < _n; i++)
                    if (_q[i].rank == Rank.Info && _q[i].seq != _cur)
                        if (lo < 0 || _q[i].seq < _q[lo].seq) lo = i;
                // With no Info entry that is off screen, the queue is full of higher ranks or the
                // showing card, and the fresh entry is lost.
                if (lo < 0) return;
                RemoveAt(lo);
            }
            // Seq only grows, so a lower seq means older within a rank.
            e.seq = _seq++;
            _q[_n++] = e;
        }

        static void RemoveAt(int i)
        {
            for (int j = i; j < _n - 1; j++) _q[j] = _q[j + 1];
            _n--;
            // The freed slot is cleared so stale strings are not kept.
            _q[_n] = default;
        }

        static int IndexOf(int seq)
        {
            // A seq of -1 means no card is showing.
            if (seq < 0) return -1;
            for (int i = 0; i < _n; i++) if (_q[i].seq == seq) return i;
            return -1;
        }

        // The next entry to show: highest rank, oldest first; on the menu only system hints.
        static int Next(bool menu, int skip)
        {
            int best = -1;
            for (int i = 0; i < _n; i++)
            {
                if (i == skip) continue;
                if (menu && !_q[i].system) continue;
                // Higher rank wins; within one rank the lower seq, the older entry, wins.
                if (best < 0 || (int)_q[i].rank > (int)_q[best].rank
                    || _q[i].rank == _q[best].rank && _q[i].seq < _q[best].seq) best = i;
            }
            return best;
        }

        const float SHOW = 0.12f, OUT = 0.2f;                        // fade in, fade out

        /// Advances the card on show; a card whose time ran out is removed, and the next queued
        /// entry takes its place on the next tick.
        internal static void Tick()
        {
            switch (SwingHud.Now)
            {
                case SwingHud.Owner.Play: case SwingHud.Owner.Menu:
                    bool menu = SwingHud.Now == SwingHud.Owner.Menu;
                    int card = IndexOf(_cur);
                    // The menu shows only the system hint; a non-system card waits.
                    if (card >= 0 && menu && !_q[card].system) card = -1;
                    if (card < 0)
                    {
                        card = Next(menu, -1);
                        // On the menu _cur is kept, so a card set aside there can come back in
                        // play.
                        if (card < 0) { if (!menu) _cur = -1; return; }
                        _cur = _q[card].seq;
                        _age = 0f;
                    }
                    _age += UnityEngine.Time.unscaledDeltaTime;
                    // The cap is worked out every tick, so a card queued mid-hold cuts the current
                    // one short to 1.5 s.
                    _holdFor = Next(menu, card) >= 0 ? Mathf.Min(_q[card].seconds, 1.5f) : _q[card].seconds;
                    // Example: a 4 s caption alone runs 0.12 + 4 + 0.2 = 4.32 s; with another
                    // waiting, 0.12 + 1.5 + 0.2 = 1.82 s.
                    if (_age >= SHOW + _holdFor + OUT) { RemoveAt(card); _cur = -1; }   // next card
                    return;
                default: break;
            }
        }

        internal static void Paint()
        {
            switch (SwingHud.Now)
            {
                case SwingHud.Owner.Play: case SwingHud.Owner.Menu:
                    int card = IndexOf(_cur);
                    // On the menu only a system hint is painted.
                    if (card < 0 || SwingHud.Now == SwingHud.Owner.Menu && !_q[card].system) return;
                    ref Entry e = ref _q[card];
                    float show = Mathf.Clamp01(_age / SHOW);
                    // The fade-out term reaches zero at SHOW + hold + OUT, the same point Tick
                    // removes the card.
                    float alpha = show * (1f - Mathf.Clamp01((_age - SHOW - _holdFor) / OUT));   // show fades in, advance out
                    if (alpha <= 0.003f) return;                    // a fully faded-out card paints nothing
                    float K = SwingUI.K, W = Screen.width;
                    float top = 22f * K, pad = 36f * K, bottom = 26f * K;
                    // The panel's width ceiling is the space beside the HUD's centre column; at
                    // narrow windows the floor of 300 wins and the notice may overlap it.
                    float edge = (W - SwingHud.ColumnW) * 0.5f - SwingHud.Margin - 12f * K;
                    // An edge under 220 is raised to at least 300, which can exceed the space
                    // beside the column.
                    float wide = edge >= 220 * K ? edge : Mathf.Max(300 * K, edge);
                    float maxCol = wide - 2 * pad;

                    bool kicker = !string.IsNullOrEmpty(e.kicker);
                    float kickerH = kicker ? 51f * K + Mathf.Max(1f, Mathf.Round(2 * K)) : 0f;
                    float kickerW = kicker ? SwingType.CapsWidth(e.kicker, 27f) : 0f;

                    // Say captions keep a fixed 36; big and ability words are fit to the column
                    // from 60 or 144.
                    float bodyPx = e.kind == Kind.Say ? 36f : SwingType.Fit(e.body, e.kind == Kind.Ability ? 144f : 60f, maxCol);
                    float bodyW = SwingType.CapsWidth(e.body, bodyPx);
                    float bodyH = Mathf.Round(bodyPx * 1.1f * K);
                    bool wraps = bodyW > maxCol;
                    // A body wider than the column wraps at the column width and grows in height.
                    if (wraps) { bodyW = maxCol; bodyH = SwingType.CapsHeight(e.body, bodyPx, maxCol); }
                    kickerW = Mathf.Max(kickerW, bodyW);

                    float askH = 0f, lineBelowH = 0f;
                    Vector2 glyph = Vector2.zero;
                    if (e.kind == Kind.Ability)
                    {
                        if (!e.how.None)
                        {
                            glyph = SwingGlyph.AskSize(e.how, 36f);
                            askH = Mathf.Max(glyph.y, 48f * K) + 8f * K;
                            kickerW = Mathf.Max(kickerW, glyph.x);
                        }
                        if (!string.IsNullOrEmpty(e.line))
                        {
                            // The line widens the panel up to the column, but never past it.
                            float fit = Mathf.Min(maxCol, Mathf.Max(kickerW, SwingType.ReadWidth(e.line, 27f)));
                            kickerW = Mathf.Max(kickerW, fit);
                            lineBelowH = SwingType.ReadHeight(e.line, 27f, Mathf.Min(maxCol, kickerW)) + 8f * K;
                        }
                    }
                    // The width is clamped between 354 and the ceiling, with the floor never above
                    // the ceiling.
                    Vector2 chrome = new Vector2(Mathf.Ceil(Mathf.Clamp(kickerW + 2 * pad, Mathf.Min(354 * K, wide), wide)),
                                                 Mathf.Ceil(top + kickerH + bodyH + askH + lineBelowH + bottom));
                    // The HUD places the panel; with no room the card is not painted this frame
                    // but its clock still runs.
                    if (!SwingHud.ToastPlace(chrome, out Rect inset)) return;
                    inset = SwingHud.Clear(inset);
                    SwingHud.Used(inset);
                    // Example: at the start of its fade-in the panel sits 9 px right and slides to
                    // 0 as show reaches 1.
                    inset.x += Mathf.Round((1f - show) * 9f * K);                // slides in from the right as it shows
                    SwingBox.Draw(inset, alpha, false);
                    float x = inset.x + pad, y = inset.y + top, w = inset.width - 2 * pad;
                    if (kicker)
                    {
                        SwingType.Caps(new Rect(x, y, w, 30f * K), e.kicker, 27f,
                                       SwingBox.A(SwingUI.White, alpha), TextAnchor.MiddleLeft);
                        // A crisp divider at the block width.
                        float dy = Mathf.Max(1f, Mathf.Round(2 * K));
                        SwingInk.Fill(new Rect(x, Mathf.Round(y + 39 * K), w, dy),
                                      SwingBox.A(SwingUI.White, alpha));
                        y += kickerH;
                    }
                    if (wraps)
                        SwingType.CapsWrap(new Rect(x, y, w, bodyH), e.body, bodyPx,
                                           SwingBox.A(e.ink, alpha), TextAnchor.UpperLeft);
                    else
                        SwingType.Caps(new Rect(x, y, w, bodyH), e.body, bodyPx,
                                       SwingBox.A(e.ink, alpha), TextAnchor.MiddleLeft);
                    y += bodyH;
                    if (askH > 0f)
                    {
                        SwingGlyph.Ask(new Vector2(x + glyph.x * 0.5f, y + askH * 0.5f), e.how, alpha, 36f);
                        y += askH;
                    }
                    if (lineBelowH > 0f)                            // the ability's line beneath
                        SwingType.Read(new Rect(x, y + 4 * K, w, lineBelowH), e.line, 27f,
                                       SwingBox.A(SwingUI.Paper, alpha), TextAnchor.UpperLeft,
                                       false, true);
                    return;
                default: return;
            }
        }
    }
}
