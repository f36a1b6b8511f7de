using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>One animation take read from a JSON text resource: per frame
    /// a time, position, velocity, root position and rotation, a row of
    /// joint values (<see cref="bones"/> says what they mean) and a ground
    /// flag. Loads once, cached; <see cref="At"/> finds the two frames around
    /// a time and how far between them.</summary>
    public sealed class SwingTake
    {
        public readonly List<Frame> frames = new List<Frame>();
        public string[] bones = new string[0];
        public string name;

        static readonly Dictionary<string, SwingTake> _cache
            = new Dictionary<string, SwingTake>();

        // Takes being parsed on a worker thread; Load finishes one if it
        // arrives first. No Unity object is touched off the main thread.
        static readonly Dictionary<string, Task<SwingTake>> _warming
            = new Dictionary<string, Task<SwingTake>>();

        /// <summary>
        /// Only the pending parses are dropped on reload; finished takes stay cached.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() => _warming.Clear();

        /// <summary>Start parsing <paramref name="resource"/> on a worker
        /// thread (no-op if cached, warming, or missing). The bytes are read
        /// on the main thread first via <see cref="TextAsset.bytes"/>.</summary>
        public static void Warm(string resource)
        {
            // A null or empty name is ignored instead of passed to the dictionaries.
            if (string.IsNullOrEmpty(resource)
                || _cache.ContainsKey(resource) || _warming.ContainsKey(resource)) return;
            var ta = Resources.Load<TextAsset>(resource);
            if (ta == null) return;
            // TextAsset may only be touched on the main thread, so the bytes are copied out before
            // Task.Run.
            byte[] raw = ta.bytes;   // bytes read before the worker spawns
            _warming[resource] = Task.Run(() => Parse(Text(raw), resource));
        }

        /// <summary>UTF-8 decode of the resource bytes; a leading BOM is
        /// skipped.</summary>
        static string Text(byte[] raw)
        {
            int skip = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
            return System.Text.Encoding.UTF8.GetString(raw, skip, raw.Length - skip);
        }

        public static SwingTake Load(string resource)
        {
            if (_cache.TryGetValue(resource, out var hit)) return hit;
            SwingTake parsed = null;
            if (_warming.TryGetValue(resource, out var warm))
            {
                _warming.Remove(resource);
                // Blocks the main thread until the worker finishes; a parse that threw falls back
                // to a synchronous load.
                try { parsed = warm.Result; }
                catch (System.Exception e) { Debug.LogException(e); parsed = null; }
            }
            if (parsed == null)
            {
                var ta = Resources.Load<TextAsset>(resource);
                if (ta == null)
                {
                    Debug.LogWarning($"[SWING] take · no {resource} in Resources");
                    return null;
                }
                parsed = Parse(ta.text, resource);
            }
            // A parse yielding no frames is cached like any other, so the resource is never
            // reread.
            _cache[resource] = parsed;
            Debug.Log($"[SWING] take · {resource}: {parsed.frames.Count} frames, " +
                $"{parsed.Length:0.0} s, {parsed.bones.Length} joints");
            return parsed;
        }

        /// <summary>Array keys read inside a frame, and their lengths.
        /// `t` and the optional `g` are read apart.</summary>
        static readonly string[] Keys = { "p", "v", "rp", "rr", "q" };
        static readonly int[] KeyLen = { 1, 1, 2, 2, 1 };

        public static SwingTake Parse(string text, string name)
        {
            var take = new SwingTake { name = name };
            if (text == null) return take;
            int len = text.Length;

            // "bones":["spine","neck",…]
            for (int i = text.IndexOf("\"bones\":", System.StringComparison.Ordinal);
                 i >= 0; i = text.IndexOf("\"bones\":", i + 1,
                     System.StringComparison.Ordinal))
            {
                // 8 is the length of "bones": including quotes and colon.
                int d = Spaces(text, i + 8, len);
                if (d >= len || text[d] != '[') continue;
                int end = text.IndexOf(']', d + 1);
                if (end < 0) continue;
                string list = text.Substring(d + 1, end - d - 1);
                // An empty list keeps the zero-length array instead of one empty name.
                if (list.Trim().Length == 0) break;   // "bones": []
                take.bones = list.Replace("\"", "").Split(',');
                break;
            }

            // frames: every {"t": opens one; it closes at the first '}'
            // followed by the next frame or the end of the array.
            for (int i = 0; ; )
            {
                i = text.IndexOf("{\"t\":", i, System.StringComparison.Ordinal);
                if (i < 0) break;
                int tOff = i + 5;
                int numEnd = tOff;
                if (numEnd < len && text[numEnd] == '-') numEnd++;
                int digits = numEnd;
                while (numEnd < len && ((text[numEnd] >= '0' && text[numEnd] <= '9') || text[numEnd] == '.'))
                    numEnd++;
                // No digits after the opening: not a frame; step one char and search on.
                if (numEnd == digits) { i++; continue; }
                int end = -1;
                // A '}' inside a frame is skipped unless the next frame or the array end follows,
                // so nested objects can't cut a frame short.
                for (int j = text.IndexOf('}', numEnd); j >= 0; j = text.IndexOf('}', j + 1))
                    if (FrameEnds(text, j + 1, len)) { end = j; break; }
                if (end < 0) { i++; continue; }
                var f = new Frame { t = Num(text, tOff, numEnd) };

                bool rootOnGround = false;
                for (int j = text.IndexOf('"', numEnd); j >= 0 && j < end;
                     j = text.IndexOf('"', j + 1))
                {
                    int k = Key(text, j + 1, end);
                    if (k < 0) continue;
                    // Points just past "key":[, e.g. for rp at j: j+1+2+3.
                    int arr = j + 1 + KeyLen[k] + 3;  // key, closing quote, ":[
                    int close = text.IndexOf(']', arr);
                    if (close < 0 || close >= end) continue;
                    var v = Nums(text, arr, close);
                    switch (k)
                    {
                        // A shorter array than the key implies throws IndexOutOfRange and fails
                        // the whole parse.
                        case 0: f.p = new Vector3(v[0], v[1], v[2]); break;
                        case 1: f.v = new Vector3(v[0], v[1], v[2]); break;
                        case 2: f.rp = new Vector3(v[0], v[1], v[2]); rootOnGround = true; break;
                        case 3: f.rr = new Quaternion(v[0], v[1], v[2], v[3]); break;
                        case 4: f.q = v; break;
                    }
                    j = close;
                }
                f.g = Ground(text, numEnd, end);
                if (!rootOnGround) f.rp = f.p;       // no rp → p is the ground point
                take.frames.Add(f);
                // The next search starts past this frame, so a {"t": inside it is never read as a
                // frame.
                i = end + 1;                          // frames never nest
            }
            return take;
        }

        static int Key(string s, int at, int end)
        {
            for (int k = 0; k < Keys.Length; k++)
            {
                string kk = Keys[k];
                int e = at + kk.Length;
                // Key must be followed by exactly ":[ with no spaces.
                if (e + 3 <= end
                    && string.CompareOrdinal(s, at, kk, 0, kk.Length) == 0
                    && s[e] == '"' && s[e + 1] == ':' && s[e + 2] == '[')
                    return k;
            }
            return -1;
        }

        static bool FrameEnds(string s, int at, int n)
        {
            if (at < n && s[at] == ',')
            {
                int j = Spaces(s, at + 1, n);
                if (j + 4 <= n && string.CompareOrdinal(s, j, "{\"t\"", 0, 4) == 0) return true;
            }
            int c = Spaces(s, at, n);
            return c < n && s[c] == ']';
        }

        static int Spaces(string s, int at, int n)
        {
            while (at < n && char.IsWhiteSpace(s[at])) at++;
            return at;
        }

        static bool Ground(string s, int from, int to)
        {
            for (int i = s.IndexOf("\"g\":", from, System.StringComparison.Ordinal);
                 i >= 0 && i < to; i = s.IndexOf("\"g\":", i + 1,
                     System.StringComparison.Ordinal))
            {
                int j = i + 4;
                // Only the first "g": whose value reads as true or false decides; none means off
                // the ground.
                if (j + 4 <= to && string.CompareOrdinal(s, j, "true", 0, 4) == 0) return true;
                if (j + 5 <= to && string.CompareOrdinal(s, j, "false", 0, 5) == 0) return false;
            }
            return false;
        }

        /// <summary>The two frames around time t and how far between them.
        /// The frames are taken as sorted by time, so this is a binary
        /// search, not a scan.</summary>
        public void At(float t, out Frame a, out Frame b, out float k)
        {
            int i = 0, j = frames.Count - 1;
            if (j <= 0)
            {
                a = b = frames.Count > 0 ? frames[0] : new Frame();
                k = 0f;
                return;
            }
            // Times outside the take clamp to the first or last frame with k 0.
            if (t <= frames[0].t) { a = b = frames[0]; k = 0f; return; }
            if (t >= frames[j].t) { a = b = frames[j]; k = 0f; return; }
            while (j - i > 1)
            {
                int m = (i + j) >> 1;
                // Keeps frames[i].t <= t < frames[j].t; a later frame with an equal time is chosen
                // as a.
                if (frames[m].t <= t) i = m; else j = m;
            }
            a = frames[i];
            b = frames[j];
            // Equal times give k 0 instead of dividing by zero.
            k = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
        }

        /// <summary>
        /// AllowThousands lets a ',' inside a number parse, but Nums splits on commas first, so one
        /// never reaches it.
        /// </summary>
        const NumberStyles Style = NumberStyles.Float | NumberStyles.AllowThousands;

        static float Num(string s, int from, int to)
            => float.Parse(s.AsSpan(from, to - from), Style, CultureInfo.InvariantCulture);

        /// <summary>Comma-separated numbers parsed straight out of the text,
        /// without copying substrings; an empty entry reads 0.</summary>
        static float[] Nums(string s, int from, int to)
        {
            // One value per comma plus one; "1,,2" gives 1, 0, 2.
            int n = 1;
            for (int i = from; i < to; i++) if (s[i] == ',') n++;
            var vs = new float[n];
            int a = from, k = 0;
            for (int i = from; i <= to; i++)
            {
                if (i < to && s[i] != ',') continue;
                vs[k++] = i > a ? Num(s, a, i) : 0f;
                a = i + 1;
            }
            return vs;
        }

        /// <summary>
        /// The last frame's time, not last minus first, so a take starting after 0 reads long.
        /// </summary>
        public float Length => frames.Count > 0 ? frames[frames.Count - 1].t : 0f;
        public Vector3 Start => frames.Count > 0 ? frames[0].p : Vector3.zero;

        public sealed class Frame
        {
            public float t;
            public Vector3 p;
            public Vector3 v;
            public Vector3 rp;
            public Quaternion rr = Quaternion.identity;
            public float[] q;
            public bool g;
        }
    }
}
