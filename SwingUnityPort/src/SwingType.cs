using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // Faces for the HUD.
    //
    // Two faces do every job: a display face for headlines, signs and
    // boards, set in capitals, and a handwritten reading face for every
    // other line. Each falls back to a second face of its own, and if that
    // is missing too, to a condensed OS font or the built-in one.
    public static class SwingType
    {
        // The preset sizes a caps line settles on.
        public const float Display = 144f;
        /// <summary>
        /// The four presets go down the ladder that Fit and Step use. Small is the floor for any
        /// line that fits nothing larger.
        /// </summary>
        public const float Title = 60f;
        public const float Label = 36f;
        public const float Small = 27f;

        static Font _lettering, _reading;
        static bool _loaded;
        /// <summary>
        /// _bebas and _comic mean a bundled face loaded in that role. _skyline means the first
        /// choice of display face loaded.
        /// </summary>
        static bool _bebas, _comic, _skyline;   // which faces made it
        static GUIStyle _caps, _read;

        // The extra bold display face is set a little smaller than Bebas at the
        // same size and nudged down less.
        static float LetterScale => _skyline ? 0.875f : 1f;
        /// <summary>
        /// The nudge is a fraction of the pixel size: at 60 px with Bebas, round(0.05 × 60) moves
        /// the text down 3 px.
        /// </summary>
        static float CapsNudge => _skyline ? 0.015f : 0.05f;

        public static Font Lettering { get { Load(); return _lettering; } }
        public static Font Reading { get { Load(); return _reading; } }

        static void Load()
        {
            if (_loaded) return;
            // Set before the loads, so a failed load is never tried again in this session. Fresh
            // is the only thing that clears it.
            _loaded = true;
            try
            {
                // The lettering and the reading each fall back on their own.
                _lettering = Resources.Load<Font>("Fonts/BigShouldersDisplay-ExtraBold");
                _skyline = _lettering != null;
                if (_lettering == null) _lettering = Resources.Load<Font>("Fonts/BebasNeue-Regular");
                _reading = Resources.Load<Font>("Fonts/ShantellSans-SemiBold");
                if (_reading == null) _reading = Resources.Load<Font>("Fonts/ComicNeue-Bold");
            }
            catch (System.Exception) { }

            _bebas = _lettering != null;
            _comic = _reading != null;
            // Both bundled faces loaded, so no OS font is needed.
            if (_bebas && _comic) return;

            // A system font takes whichever role is still empty; WebGL has no
            // OS fonts to ask, so it goes straight to the built-in one.
            Font sys = null;
            try
            {
                if (Application.platform != RuntimePlatform.WebGLPlayer)
                    sys = Font.CreateDynamicFontFromOSFont(new[] { "Avenir Next Condensed", "DIN Condensed", "Bahnschrift", "Arial Narrow", "Helvetica Neue" }, 32);
                // If the OS has none of the listed faces, or on WebGL, the built-in font is used
                // so neither role is left without a font.
                if (sys == null) sys = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch (System.Exception) { }

            if (_lettering == null) _lettering = sys;
            if (_reading == null) _reading = sys;
        }

        static GUIStyle Blank()
        {
            return new GUIStyle
            {
                richText = false, clipping = TextClipping.Overflow, wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(0, 0, 0, 0),
            };
        }

        // A nominal size scaled to the screen, in whole pixels and never below 8.
        internal static int Px(float size) => Mathf.Max(8, Mathf.RoundToInt(size * SwingUI.K));

        static GUIStyle CapsStyle(int px, TextAnchor a, bool wrap)
        {
            if (_caps == null) _caps = Blank();
            _caps.font = Lettering;
            // Only the fallback is asked for bold. A bundled display face is drawn at its own
            // weight.
            _caps.fontStyle = _bebas ? FontStyle.Normal : FontStyle.Bold;
            // The font size is scaled by LetterScale, but Measure caches by the unscaled px, so
            // the key still matches the size the caller asked for.
            _caps.fontSize = Mathf.Max(8, Mathf.RoundToInt(px * LetterScale));
            _caps.alignment = a;
            _caps.wordWrap = wrap;
            return _caps;
        }

        // The loaded reading faces are already bold; only the system fallback
        // is asked for bold.
        static GUIStyle ReadStyle(int px, TextAnchor a, bool italic, bool wrap)
        {
            if (_read == null) _read = Blank();
            _read.font = Reading;
            _read.fontStyle = italic ? FontStyle.Italic : (_comic ? FontStyle.Normal : FontStyle.Bold);
            _read.fontSize = px;
            _read.alignment = a;
            _read.wordWrap = wrap;
            return _read;
        }

        /// <summary>
        /// Shared by Put and Measure. This is safe only because IMGUI runs on the main thread
        /// alone.
        /// </summary>
        static readonly GUIContent _gc = new GUIContent();   // one box reused; a GUIContent per label was per-frame garbage
        static void Put(GUIStyle st, Rect r, string s, Color c)
        {
            st.normal.textColor = c;
            // GUI.color is reset to white so only the style's colour tints the text, then put back
            // for the callers.
            Color k = GUI.color; GUI.color = Color.white;
            _gc.text = s;
            st.Draw(r, _gc, false, false, false, false);
            GUI.color = k;
        }

        // All the display caps a scene shows.
        public static void Caps(Rect r, string s, float size, Color c, TextAnchor a = TextAnchor.MiddleCenter)
        {
            // Skipped without ever loading the face when nothing would show.
            if (!SwingInk.Painting || string.IsNullOrEmpty(s) || c.a <= 0.003f) return;

            int px = Px(size);
            // Load is called only for the first draw or when a bundled face exists. After loading
            // without one, the nudge is skipped.
            if (_bebas || !_loaded)
            {
                Load();
                if (_bebas) r.y += Mathf.Round(CapsNudge * px * LetterScale);
            }
            Put(CapsStyle(px, a, false), r, Upper(s), c);
        }

        // The lettering face, wrapped to the width.
        public static void CapsWrap(Rect r, string s, float size, Color c, TextAnchor a = TextAnchor.UpperLeft)
        {
            if (!SwingInk.Painting || string.IsNullOrEmpty(s) || c.a <= 0.003f) return;

            int px = Px(size);
            Load();
            if (_bebas) r.y += Mathf.Round(CapsNudge * px * LetterScale);
            Put(CapsStyle(px, a, true), r, Upper(s), c);
        }

        // Everything else, in the reading face.
        public static void Read(Rect r, string s, float size, Color c,
                                TextAnchor a = TextAnchor.MiddleCenter, bool italic = false, bool wrap = false)
        {
            if (!SwingInk.Painting || string.IsNullOrEmpty(s) || c.a <= 0.003f) return;
            Put(ReadStyle(Px(size), a, italic, wrap), r, SwingPrompt.Say(s), c);
        }

        // Two faces, so two measures, each keyed with its own face and wrap width.
        static Vector2 Measure(string s, int px, int kind, int wrap)
        {
            MKey k; k.s = s; k.px = px; k.kind = kind; k.wrap = wrap;
            Vector2 v;
            if (_sizes.TryGetValue(k, out v)) return v;
            // Every cache drops everything once it reaches 512 entries. That keeps memory bounded,
            // and the next frames rebuild what is on screen.
            if (_sizes.Count >= 512) _sizes.Clear();
            // kind is 0 for caps, 1 for reading, and 2 for italic reading. A wrap of 0 means a
            // single line.
            GUIStyle st = kind == 0 ? CapsStyle(px, TextAnchor.UpperLeft, wrap > 0) : ReadStyle(px, TextAnchor.UpperLeft, kind == 2, wrap > 0);
            _gc.text = s;
            // A wrapped measure reports the wrap width as its width and measures only the height.
            v = wrap > 0 ? new Vector2(wrap, st.CalcHeight(_gc, wrap)) : st.CalcSize(_gc);
            _sizes[k] = v;
            return v;
        }

        public static float CapsWidth(string s, float size)
            => string.IsNullOrEmpty(s) ? 0f : Measure(Upper(s), Px(size), 0, 0).x;

        // Caches for what is asked for every frame for every label on screen.
        static readonly System.Collections.Generic.Dictionary<MKey, Vector2> _sizes =
            new System.Collections.Generic.Dictionary<MKey, Vector2>(256);
        static readonly System.Collections.Generic.Dictionary<string, string> _upper =
            new System.Collections.Generic.Dictionary<string, string>(256);
        static readonly System.Collections.Generic.Dictionary<string, string> _clean =
            new System.Collections.Generic.Dictionary<string, string>(64);
        static readonly System.Collections.Generic.Dictionary<long, string> _ratio =
            new System.Collections.Generic.Dictionary<long, string>(64);
        static readonly System.Collections.Generic.Dictionary<int, string> _clock =
            new System.Collections.Generic.Dictionary<int, string>(128);
        static readonly System.Collections.Generic.Dictionary<int, string> _metres =
            new System.Collections.Generic.Dictionary<int, string>(128);
        static readonly System.Collections.Generic.Dictionary<string, string[]> _split =
            new System.Collections.Generic.Dictionary<string, string[]>(32);
        /// <summary>
        /// Ints from 0 to 9999 are cached here. Anything else is formatted fresh each call.
        /// </summary>
        static readonly string[] _ints = new string[10000];

        public static float ReadWidth(string s, float size)
            => string.IsNullOrEmpty(s) ? 0f : Measure(SwingPrompt.Say(s), Px(size), 1, 0).x;

        public static float ReadHeight(string s, float size, float width)
            => string.IsNullOrEmpty(s) ? 0f : Measure(SwingPrompt.Say(s), Px(size), 1, Mathf.Max(1, Mathf.RoundToInt(width))).y;

        // The height of the lines that will actually be drawn at this width.
        public static float CapsHeight(string s, float size, float width)
            => string.IsNullOrEmpty(s) ? 0f : Measure(Upper(s), Px(size), 0, Mathf.Max(1, Mathf.RoundToInt(width))).y;

        // Size of a line in either face; caps says which of the two it is.
        internal static Vector2 Size(string s, float size, bool caps)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            return Measure(caps ? Upper(s) : SwingPrompt.Say(s), Px(size), caps ? 0 : 1, 0);
        }

        // The one size a caps line settles on: the largest preset, no larger
        // than size, at which it fits the width.
        public static float Fit(string caps, float size, float width)
        {
            // A size between two presets falls to the lower one. Small is returned even when it
            // does not fit.
            if (size >= Display && CapsWidth(caps, Display) <= width) return Display;
            if (size >= Title && CapsWidth(caps, Title) <= width) return Title;
            if (size >= Label && CapsWidth(caps, Label) <= width) return Label;
            return Small;
        }

        // Maps an old pixel size onto the preset ladder.
        public static float Step(float oldSize)
            => oldSize <= 18f ? Small : oldSize < 40f ? Label : oldSize < 100f ? Title : Display;

        // Static state is cleared at the start of each play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Fresh()
        { _loaded = false; _reading = _lettering = null; _skyline = _comic = _bebas = false; _read = _caps = null; _sizes.Clear(); _upper.Clear(); _clean.Clear(); _ratio.Clear(); _clock.Clear(); _metres.Clear(); _split.Clear(); }

        // Display text in capitals, with button tokens resolved first.
        public static string Upper(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = SwingPrompt.Say(s);               // before measuring: a button name is wider than its token
            bool lower = false;
            for (int i = 0; i < s.Length; i++)
                if (char.IsLower(s[i])) { lower = true; break; }
            // Text already in capitals is returned without a cache entry.
            if (!lower) return s;
            string u;
            if (_upper.TryGetValue(s, out u)) return u;
            if (_upper.Count >= 512) _upper.Clear();
            u = s.ToUpperInvariant();
            _upper[s] = u;
            return u;
        }

        // Cached so the numbers drawn every frame make no garbage.
        public static string Int(int n)
            => (n >= 0 && n < _ints.Length) ? (_ints[n] ?? (_ints[n] = n.ToString())) : n.ToString();

        public static string Ratio(int a, int b)
        {
            // a fills the high 32 bits and b the low 32 bits. The uint cast keeps a negative b
            // from sign-extending into a's half.
            long k = ((long)a << 32) ^ (uint)b;
            string s;
            if (_ratio.TryGetValue(k, out s)) return s;
            if (_ratio.Count >= 512) _ratio.Clear();
            s = a + " / " + b;
            _ratio[k] = s;
            return s;
        }

        // Clock text, m:ss or m:ss.t, cached per displayed value.
        public static string Clock(float seconds, bool tenths = false)
        {
            if (float.IsNaN(seconds) || seconds < 0f) seconds = 0f;
            // The 0.0001 keeps a float just under a boundary, such as 59.99999, from showing one
            // tick less.
            int ticks = tenths ? Mathf.FloorToInt(seconds * 10f + 0.0001f) : Mathf.FloorToInt(seconds + 0.0001f);
            // Tenths keys are made negative (-1 - ticks) so they never collide with whole-second
            // keys. For example, 12.3 s with tenths gives key -124 and the text "0:12.3".
            int key = tenths ? -1 - ticks : ticks;
            string s;
            if (_clock.TryGetValue(key, out s)) return s;
            if (_clock.Count >= 512) _clock.Clear();
            int whole = tenths ? ticks / 10 : ticks;
            s = (whole / 60) + ":" + (whole % 60).ToString("00") + (tenths ? "." + (ticks % 10).ToString() : "");
            _clock[key] = s;
            return s;
        }

        // Distance text: 5 M steps below about a kilometre, then tenths of a KM.
        public static string Metres(float m)
        {
            if (float.IsNaN(m) || m < 0f) m = 0f;
            // Below 997.5 m the key is a count of 5 m steps, so 997.4 m shows as "995 M". From
            // 997.5 m it is 100000 plus the number of 100 m steps, so 1234 m shows as "1.2 KM".
            int key = m < 997.5f ? Mathf.RoundToInt(m / 5f) : 100000 + Mathf.RoundToInt(m / 100f);
            string s;
            if (_metres.TryGetValue(key, out s)) return s;
            if (_metres.Count >= 512) _metres.Clear();
            s = key < 100000 ? (key * 5) + " M" : ((key - 100000) / 10f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KM";
            _metres[key] = s;
            return s;
        }

        // Drops the arrows, symbols and emoji the faces do not carry (they
        // would draw as empty boxes), closing up the gaps they leave.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            bool any = false;
            for (int i = 0; i < s.Length; i++)
                if (Lacking(s[i])) { any = true; break; }
            if (!any) return s;
            string c;
            if (_clean.TryGetValue(s, out c)) return c;
            if (_clean.Count >= 512) _clean.Clear();
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (Lacking(ch)) { if (b.Length > 0 && b[b.Length - 1] != ' ') b.Append(' '); continue; }
                // A space that came right after a dropped character is skipped when one was
                // already added for the gap, so there is never a double space.
                if (ch == ' ' && b.Length > 0 && b[b.Length - 1] == ' ' && i > 0 && Lacking(s[i - 1])) continue;
                b.Append(ch);
            }
            c = b.ToString().Trim();
            _clean[s] = c;
            return c;
        }

        /// <summary>
        /// This covers the arrows, symbols and dingbats blocks, both halves of a surrogate pair,
        /// the emoji variation selector and the zero-width joiner.
        /// </summary>
        static bool Lacking(char ch)
            => (ch >= 0x2190 && ch <= 0x2BFF) || (ch >= 0xD800 && ch <= 0xDFFF) || ch == 0xFE0F || ch == 0x200D;

        // Two lines, broken at the space nearest the middle; a line with no
        // space stays whole with an empty second line.
        internal static string[] Split(string s)
        {
            string[] lines;
            if (_split.TryGetValue(s, out lines)) return lines;
            if (_split.Count >= 128) _split.Clear();
            int mid = s.Length / 2, best = -1;
            for (int i = 0; i < s.Length; i++)
                if (s[i] == ' ' && (best < 0 || Mathf.Abs(i - mid) < Mathf.Abs(best - mid))) best = i;
            lines = best < 0 ? new[] { s, "" }
                : new[] { s.Substring(0, best).TrimEnd(' ', '·'), s.Substring(best + 1).TrimStart(' ', '·') };
            _split[s] = lines;
            return lines;
        }

        struct MKey : System.IEquatable<MKey>
        {
            public string s; public int px, kind, wrap;
            public bool Equals(MKey o) => px == o.px && kind == o.kind && wrap == o.wrap && string.Equals(s, o.s);
            public override bool Equals(object o) => o is MKey && Equals((MKey)o);
            /// <summary>
            /// Hashes the string, so s must not be null. Every caller passes a non-empty string.
            /// </summary>
            public override int GetHashCode() => (s.GetHashCode() * 397) ^ px * 31 ^ kind * 7919 ^ wrap;
        }
    }

}
