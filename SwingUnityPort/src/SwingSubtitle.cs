using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // What somebody has just said, shown across the bottom of the screen for as long as it takes to read it. Lines
    // queue up and are shown one after another, so a short exchange reads back and forth.
    public static class SwingSubtitle
    {
        struct Line { public string who, text; public float seconds; public bool you; }
        /// <summary>
        /// The queue is a fixed array; lines past seven are dropped.
        /// </summary>
        const int Max = 7;
        static readonly Line[] _q = new Line[Max];
        static int _n;
        static float _age;
        // A line of conversation that ignores its own clock and simply stays where it was called from, for as
        // long as whatever is calling keeps drawing it.
        static Line _held; static int _heldFrame = -10; static float _heldAlpha = 1f;

        // The frame of whatever is being shown, and the stamp that fades each line in and out.
        static Rect _film; static int _filmFrame = -10;
        static SwingStamp _stamp; static Line _last;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            // Statics outlive play sessions when domain reload is off, so they are reset before
            // each run.
            Array.Clear(_q, 0, Max);
            _n = 0; _age = 0f; _held = default; _heldFrame = -10; _filmFrame = -10; _stamp = default; _last = default;
        }

        /// <summary>
        /// A held line counts as up for the frame after it was last requested, so drawing order
        /// within a frame doesn't make it flicker.
        /// </summary>
        public static bool Up { get { return _n > 0 || _heldFrame >= Time.frameCount - 1; } }

        // Append rather than replace: say the next line and the one before just has to finish on its own first, so
        // nothing cuts off or reads past the advertised time when a long line follows a short one. The same line
        // from the same speaker twice in a row is only queued once.
        public static void Say(string who, string line, float seconds, bool you = false)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (_n > 0 && _q[_n - 1].text == line && _q[_n - 1].who == who) return;
            // A full queue drops the incoming line rather than retiring the one on its way out.
            if (_n >= Max) return;
            // Shown for at least 1.2s plus 0.05s a character; a 40-character line stays 3.2s even
            // if asked for less.
            _q[_n++] = new Line { who = who, text = line, seconds = Mathf.Max(seconds, 1.2f + 0.05f * line.Length), you = you };
            // Only a line that arrives at an empty queue restarts the clock; otherwise the line
            // being shown keeps its time.
            if (_n == 1) _age = 0f;
        }

        // Stays up until the thing that put it out stops calling for it.
        public static void Hold(string who, string line, float alpha = 1f, bool you = false)
        {
            if (string.IsNullOrEmpty(line)) return;
            _held = new Line { who = who, text = line, you = you };
            _heldAlpha = Mathf.Clamp01(alpha); _heldFrame = Time.frameCount;
        }

        // A spoken line drawn centred at a given height, with the speaker's name above it and a drop shadow under both.
        internal static void OldLine(string who, Color whoInk, string line, float alpha, float y, int tag)
        {
            if (!SwingInk.Painting || alpha <= 0.002f || string.IsNullOrEmpty(line)) return;
            float sw = Screen.width, k = SwingUI.K;
            float fs = SwingType.Size(SwingType.Clean(line), SwingType.Step(28), false).y;
            float want = Mathf.Ceil(Mathf.Max(SwingUI.Width(line, 28), SwingUI.Width(who, 16, true)) + 24 * k);
            float top = Mathf.Min(y - 30 * k, y + 20 * k - fs * 0.5f - 6 * k);
            float bot = y + 20 * k + fs * 0.5f + 6 * k;
            var tray = SwingBox.Snap(new Rect(sw * 0.5f - want * 0.5f, top, want, bot - top));
            // Moved down past whatever the frame's map already holds there.
            y += SwingHud.Block(tray, tag).y - tray.y;
            var ink = new Color(0, 0, 0, 0.75f * alpha);
            SwingUI.Text(new Rect(2 * k, y - 24 * k + 2 * k, sw, 22 * k), who, 16, ink, TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(2 * k, y + 2 * k, sw, 40 * k), line, 28, ink, TextAnchor.MiddleCenter);
            SwingUI.Text(new Rect(0, y - 24 * k, sw, 22 * k), who, 16, new Color(whoInk.r, whoInk.g, whoInk.b, alpha), TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(0, y, sw, 40 * k), line, 28, new Color(SwingUI.Ink.r, SwingUI.Ink.g, SwingUI.Ink.b, alpha), TextAnchor.MiddleCenter);
            SwingHud.EndBlock();
        }

        // Everything off at once, for when the line has lost its reason for being there before its own time is up.
        public static void Clear()
        {
            Array.Clear(_q, 0, Max);
            _n = 0; _age = 0f; _heldFrame = -10;
        }

        // The frame the lines belong to being laid out in. Without one the line is centred on the screen instead.
        public static void Frame(Rect film) { _film = film; _filmFrame = Time.frameCount; }

        // Drops the oldest line once its time is up.
        internal static void Tick()
        {
            if (_n == 0) return;
            // A held line pauses the queue clock, so queued lines don't run out unseen beneath it.
            if (_heldFrame >= Time.frameCount - 1) return;
            // Paused while the title card is silent, so what is already up can finish.
            if (SwingTitleCard.Silent) return;
            _age += Time.unscaledDeltaTime;
            if (_age < _q[0].seconds) return;
            // Shifts the queue down to keep the line being shown at index 0.
            for (int i = 0; i < _n - 1; i++) _q[i] = _q[i + 1];
            _n--; _q[_n] = default; _age = 0f;
        }

        // Draws the current line on a plate whose bottom sits at floor, returns its box, and whether somebody is
        // actually speaking at all right now.
        internal static bool Paint(float floor, out Rect box, float span = -1f, float over = -1f)
        {
            box = default;
            float now = Time.unscaledTime;
            // A held line takes precedence over the queue while whatever asked for it keeps asking; the last line
            // shown is remembered so it can fade out once nothing is speaking.
            bool held = _heldFrame >= Time.frameCount - 1;
            bool talking = held || _n > 0; float alpha = 1f;
            // _last is left as it was when nothing is talking, so the stamp can fade the last line
            // out.
            if (talking) { _last = held ? _held : _q[0]; if (held) alpha = _heldAlpha; }
            float t = _stamp.Step(talking, now) * alpha;
            // Once the fade is done, draws nothing but still reports whether anyone is speaking.
            if (t <= 0.003f || string.IsNullOrEmpty(_last.text)) return talking;
            float k = SwingUI.K, sw = Screen.width, sh = Screen.height;
            // A film rect counts only if it was set this frame or the one before.
            bool has = _filmFrame >= Time.frameCount - 1;
            const int fz = 36;
            float inset = 20f * k, edge = 33f * k, tail = 18f * k;
            float maxW = Mathf.Min(1150f * k, sw - 720f * k);
            // Centred on the film when one was given this frame, otherwise on the screen.
            float cx = sw * 0.5f;
            if (has)
            {
                maxW = Mathf.Min(maxW, _film.width - 2f * edge - 80f * k);
                floor = Mathf.Min(floor, _film.yMax - 60f * k);
                cx = _film.center.x;
            }
            if (span > 0f && !has) maxW = Mathf.Min(maxW, span - 2f * edge);
            // Never narrower than 320 scaled units, even on a small film or a tight span.
            maxW = Mathf.Max(maxW, 320f * k);
            float ink = SwingType.ReadWidth(_last.text, fz);
            float contentW = ink;
            float blockH = Mathf.Round(41.4f * k); bool wrapped = ink > maxW;
            if (wrapped) { contentW = maxW; blockH = SwingType.ReadHeight(_last.text, fz, maxW); }
            float width = Mathf.Ceil(contentW + 2f * edge), height = Mathf.Ceil(blockH + inset + tail);
            bool saidAt = !_last.you && !string.IsNullOrEmpty(_last.who);
            Vector2 said = saidAt ? SwingBox.CaptionSize(_last.who, 27, false) : Vector2.zero;
            if (saidAt) width = Mathf.Max(width, said.x + 42 * k);
            // A line wider than the span it was given is lifted above the line passed in as over instead.
            if (span > 0f && !has && width > span && over > 0f) floor = Mathf.Min(floor, over - Mathf.Round(8f * k));
            // Sliding up into its place rather than just appearing.
            float raise = Mathf.Round(_stamp.Slide(now) * 9f * k);
            box = SwingHud.Clear(SwingBox.Snap(new Rect(cx - width * 0.5f, floor - height, width, height)));
            var card = new Rect(box.x, box.y + raise, box.width, box.height);
            var marks = new Rect(card.x + edge, card.y + inset, card.width - 2f * edge, blockH);
            SwingBox.Draw(card, t, false);
            // Paper for the player's own words, white for everybody else's.
            if (_last.you) SwingType.Read(marks, _last.text, fz, SwingBox.A(SwingUI.Paper, t), wrapped ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter, true, wrapped);
            else SwingType.Read(marks, _last.text, fz, SwingBox.A(SwingUI.White, t), wrapped ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, false, wrapped);
            if (saidAt)
            {
                // The speaker's name is hung across the top edge of the plate, so the box grows by half its height.
                SwingBox.Caption(new Vector2(card.x + 21 * k, card.y), TextAnchor.MiddleLeft, _last.who, 27, SwingUI.White, t);
                // Grown upward by half the name's height, so the returned box covers the hung name
                // as well.
                box.yMin -= said.y * 0.5f;
            }
            return talking;
        }
    }
}
