using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Granular engine voice hosted in MonoBehaviour.OnAudioFilterRead. The engine model lives in
    /// SwingCarGrainCore; this is the host: one child AudioSource playing a silent looping clip,
    /// one SwingCarGrainCore per engine voice, a voice swap that lets the outgoing core fade out,
    /// and a pose (OPTIONS) that can steer the cores while the game's own values are kept.
    /// Exempt from SwingCabinMuffle like every other car source.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingCarGrain : MonoBehaviour
    {
        /// <summary>
        /// Index + 1 in this order is each core's random seed, so reordering changes every voice's
        /// grain pattern.
        /// </summary>
        public static readonly string[] Voices = { "v8", "super", "cop", "diesel", "four", "six" };
        public const string Default = "v8";
        public string Voice => _voice;

        readonly Dictionary<string, SwingCarGrainCore> _cores = new Dictionary<string, SwingCarGrainCore>();
        string _voice = "v8";                                  // which core plays; see Use for the swap
        float _rpm = 800, _pedal, _gain;                       // always what the game computed, posed or not
        bool _posed;                                            // an OPTIONS pose is steering the cores
        string _gameVoice;                                      // the voice the game chose, held through the pose
        bool _pauseWas;

        // Core is whichever the mixer hears; Old is the voice leaving, kept rendering until it has faded out.
        SwingCarGrainCore _core, _old;

        public static SwingCarGrain Make(GameObject host)
        {
            // WebGL: OnAudioFilterRead does not run there.
            if (Application.platform == RuntimePlatform.WebGLPlayer) return null;
            // The core and the silent bed clip both run at the output rate, floored like the
            // muffle's.
            int rate = Mathf.Max(8000, AudioSettings.outputSampleRate);
            var cores = new Dictionary<string, SwingCarGrainCore>();
            var what = new List<string>();
            for (int i = 0; i < Voices.Length; i++)
            {
                SwingCarGrainCore c = Load(Voices[i], rate, i + 1, out string w);
                if (c != null) cores[Voices[i]] = c;
                what.Add(w);
            }
            // Without the default voice there is nothing to fall back on in Use, so the whole
            // engine is abandoned and SwingCarSamples uses its clip loop.
            if (!cores.ContainsKey(Default))
            {
                Debug.Log("[SWING] car engine · no sweeps in CarAudio: the three takes");
                return null;
            }
            var go = new GameObject("~SwingCarGrain");
            go.transform.SetParent(host.transform, false);
            var src = go.AddComponent<AudioSource>();
            // One second of stereo zeros; the looping source only exists to drive
            // OnAudioFilterRead, which adds the grains onto this silence.
            var clip = AudioClip.Create("car grain bed", rate, 2, rate, false);
            clip.SetData(new float[rate * 2], 0);
            src.clip = clip; src.loop = true; src.playOnAwake = false;
            src.spatialBlend = 0; src.reverbZoneMix = 0; src.volume = 1;
            src.priority = 40;
            SwingCabinMuffle.Exempt(src);
            var g = go.AddComponent<SwingCarGrain>();
            foreach (var kv in cores) g._cores[kv.Key] = kv.Value;
            g._core = cores[Default];
            // The pose methods reach the engine through this static, so the latest Make wins.
            _live = g;
            src.Play();
            Debug.Log("[SWING] car engine · granular, " + cores.Count + " engines: " + string.Join(" · ", what));
            return g;
        }

        static SwingCarGrainCore Load(string voice, int rate, int seed, out string what)
        {
            // The default voice uses unsuffixed asset names; every other voice is looked up as
            // eng_<voice>_grain, _on and _off.
            bool stock = voice == Default;
            var tj = Resources.Load<TextAsset>(stock ? "CarAudio/eng_grain" : "CarAudio/eng_" + voice + "_grain");
            var on = Resources.Load<AudioClip>(stock ? "CarAudio/eng_sweep_on" : "CarAudio/eng_" + voice + "_on");
            var off = Resources.Load<AudioClip>(stock ? "CarAudio/eng_sweep_off" : "CarAudio/eng_" + voice + "_off");
            if (tj == null || on == null || off == null) { what = voice + " missing"; return null; }
            var t = SwingCarGrainCore.Parse(tj.text);
            float[] don = Samples(on), doff = Samples(off);
            if (t == null || don == null || doff == null) { what = voice + " would not load"; return null; }
            what = $"{voice} {t.On.Mark.Length}+{t.Off.Mark.Length} cycles";
            var core = new SwingCarGrainCore(rate, t, don, on.channels, on.frequency, doff, off.channels, off.frequency, seed);
            // Only safe because Samples copied the data into managed arrays first.
            on.UnloadAudioData(); off.UnloadAudioData();        // the core owns its PCM now
            return core;
        }

        static float[] Samples(AudioClip c)
        {
            // Returns null rather than throwing when the clip cannot be decoded, so Load reports
            // it and skips that voice.
            if (c.loadState != AudioDataLoadState.Loaded && !c.LoadAudioData()) return null;
            var d = new float[c.samples * c.channels];
            return c.GetData(d, 0) ? d : null;
        }

        /// <summary>Switch the engine voice. The swap must not click, so the old core is muted and
        /// keeps rendering until its gain has faded, then goes off the render thread.</summary>
        public void Use(string voice)
        {
            if (string.IsNullOrEmpty(voice)) voice = Default;
            // Compares the requested name, so an unknown voice that fell back to the default still
            // returns early on repeat.
            if (voice == _voice) return;
            _voice = voice;
            if (!_cores.TryGetValue(voice, out var fresh)) fresh = _cores[Default];
            var was = _core;
            // Two names can map to the same core (unknown voice falls back), and a core must not
            // be muted while it keeps playing.
            if (ReferenceEquals(fresh, was)) return;
            // If a swap happens while an earlier core is still fading, that one is dropped from
            // _old and stops rendering at once.
            if (was != null) { was.Mute(); _old = was; }
            _core = fresh;
        }

        /// <summary>The numbers that arrive from the game are always recorded; a pose (OPTIONS)
        /// only takes the cores while it is open and hands them back at PoseEnd.</summary>
        public void Set(float rpm, float pedal, float gain)
        {
            _rpm = rpm; _pedal = pedal; _gain = gain;
            // While posed the game's values are only stored; PoseEnd replays them.
            if (_posed) return;
            var c = _core;
            if (c != null) c.Set(rpm, pedal, gain);
        }

        // --- The OPTIONS pose ---

        static SwingCarGrain _live;

        public static bool State(out string voice, out float rpm, out float pedal, out float gain)
        {
            var g = _live;
            if (g == null) { voice = null; rpm = pedal = gain = 0; return false; }
            // Reports the game's own voice during a pose, not the one the pose chose.
            voice = g._posed ? g._gameVoice : g._voice;
            rpm = g._rpm; pedal = g._pedal; gain = g._gain;
            return true;
        }

        /// <summary>Begin the OPTIONS pose: the game's numbers keep arriving into the ledger, and the
        /// source ignores the listener pause until the pose ends.</summary>
        public static void PoseBegin()
        {
            var g = _live;
            if (g == null || g._posed) return;
            g._posed = true; g._gameVoice = g._voice;
            var src = g.GetComponent<AudioSource>();
            // Remembers the previous setting so PoseEnd restores it rather than forcing false.
            if (src != null) { g._pauseWas = src.ignoreListenerPause; src.ignoreListenerPause = true; }
        }

        public static void PoseSet(string voice, float rpm, float pedal, float gain)
        {
            var g = _live;
            if (g == null || !g._posed) return;
            g.Use(voice);
            var c = g._core;
            if (c != null) c.Set(rpm, pedal, gain);
        }

        public static void PoseEnd()
        {
            var g = _live;
            if (g == null || !g._posed) return;
            g._posed = false;
            var src = g.GetComponent<AudioSource>();
            if (src != null) src.ignoreListenerPause = g._pauseWas;
            // Restores the game's voice first, then its latest numbers, so the returning core does
            // not play the pose's values.
            g.Use(g._gameVoice);
            var c = g._core;
            if (c != null) c.Set(g._rpm, g._pedal, g._gain);
        }

        /// <summary>Render thread. The departing core first, then the current one over the top.</summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            var o = _old;
            if (o != null)
            {
                o.Render(data, channels);
                // Compare-exchange clears _old only if Use has not meanwhile put a different core
                // there.
                if (o.Silent) System.Threading.Interlocked.CompareExchange(ref _old, null, o);
            }
            var c = _core;
            // If the current core is also the departing one, rendering it twice would double its
            // level and advance it twice.
            if (c != null && !ReferenceEquals(c, o)) c.Render(data, channels);
        }
    }

    /// <summary>
    /// The engine grain instrument without any Unity wiring: it is fed the on-load and off-load
    /// sweep samples plus their cycle table, and renders overlapping Hann-windowed grains picked
    /// from cycles near the current engine pitch. Nothing here names a path, a GameObject or an asset.
    /// </summary>
    public sealed class SwingCarGrainCore
    {
        // ---------------- parse ----------------

        public sealed class SweepSpec
        {
            public string Name;
            public int[] Mark;
            public float[] Hz, Lv;
            public float Rms;
            public float DbIdle, DbTop;
        }

        public sealed class Table
        {
            public int Rate = 44100;
            public float IdleRpm = 800, IdleHz = 50, Beta = 1, LevelRef, Gain = 1f;
            public SweepSpec On, Off;
        }

        public static Table Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var t = new Table();
            var inv = CultureInfo.InvariantCulture;
            var db = new Dictionary<string, float[]>();
            string[] lines = text.Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] tok = line.Split(' ');
                switch (tok[0])
                {
                    case "rate": t.Rate = int.Parse(tok[1], inv); break;
                    case "idleRpm": t.IdleRpm = float.Parse(tok[1], inv); break;
                    case "idleHz": t.IdleHz = float.Parse(tok[1], inv); break;
                    case "beta": t.Beta = float.Parse(tok[1], inv); break;
                    case "levelRef": t.LevelRef = float.Parse(tok[1], inv); break;
                    case "gain": t.Gain = float.Parse(tok[1], inv); break;
                    case "level": db[tok[1]] = new[] { float.Parse(tok[2], inv), float.Parse(tok[3], inv) }; break;
                    case "sweep":
                    {
                        int n = int.Parse(tok[2], inv);
                        var s = new SweepSpec { Name = tok[1], Mark = new int[n], Hz = new float[n], Lv = new float[n],
                            Rms = tok.Length > 4 ? float.Parse(tok[4], inv) : 0f };
                        for (int k = 0; k < n; k++)
                        {
                            // The sweep header is followed by exactly n row lines; the loop
                            // advances li past them so the outer loop does not parse them as keys.
                            string[] r = lines[++li].Trim().Split(' ');
                            s.Mark[k] = int.Parse(r[0], inv); s.Hz[k] = float.Parse(r[1], inv);
                            s.Lv[k] = r.Length > 2 ? float.Parse(r[2], inv) : 0f;
                        }
                        // A level line only applies if it appears before its sweep.
                        if (db.TryGetValue(s.Name, out float[] l)) { s.DbIdle = l[0]; s.DbTop = l[1]; }
                        if (s.Name == "on") t.On = s; else if (s.Name == "off") t.Off = s;
                        break;
                    }
                }
            }
            // Each sweep needs more than eight cycles to give the grain picker a neighbourhood to
            // choose from.
            return t.On == null || t.Off == null || t.On.Mark.Length <= 8 || t.Off.Mark.Length <= 8 ? null : t;
        }

        // Hann window over a grain's whole life, 1025 points built once per core.
        readonly float[] _hann = new float[1025];

        sealed class Layer
        {
            public float[] pcm;
            public int rate;
            public int[] mark;
            public float[] hz, lv;
            public float ref0, dbIdle, dbTop;        // ref0 == 0: no per-grain gain
            public float level = 1f;
            public int[] byHz;
            public float[] logHz;
            public float loHz, hiHz;
            public readonly Grain[] g = new Grain[MaxGrains];
            public readonly int[] recent = new int[Recent];
            public int recentAt;
            public double phi;                        // engine phase in cycles
            public int countdown;                     // samples until the next grain

            public Layer(float[] mono, int srcRate, SweepSpec s, float tableRate, float levelRef)
            {
                pcm = mono; rate = srcRate;
                // Example: marks taken at 44100 on a 48000 clip scale by about 1.088, so mark
                // 44100 becomes 48000.
                double scale = srcRate / (double)tableRate;    // marks were taken at the table's rate
                int n = s.Mark.Length;
                mark = new int[n]; hz = new float[n]; lv = new float[n];
                for (int i = 0; i < n; i++)
                {
                    mark[i] = (int)Math.Round(s.Mark[i] * scale);
                    hz[i] = s.Hz[i];
                    lv[i] = s.Lv != null ? s.Lv[i] : 0f;
                }
                dbIdle = s.DbIdle; dbTop = s.DbTop; ref0 = levelRef;
                byHz = new int[n];
                for (int i = 0; i < n; i++) byHz[i] = i;
                var keys = new float[n];
                for (int i = 0; i < n; i++) keys[i] = hz[i];
                // byHz maps rank-by-frequency back to the original cycle index; logHz is in that
                // sorted order for the binary search in Start.
                Array.Sort(keys, byHz);
                logHz = new float[n];
                for (int i = 0; i < n; i++) logHz[i] = (float)Math.Log(hz[byHz[i]]);
                loHz = hz[byHz[0]]; hiHz = hz[byHz[n - 1]];
                double sum = 0;
                for (int i = 0; i < pcm.Length; i++) sum += (double)pcm[i] * pcm[i];
                double rms = Math.Sqrt(sum / Math.Max(1, pcm.Length));
                // Level scales the clip to the table's stated rms; left at 1 when either is absent
                // or the clip is near silent.
                if (s.Rms > 0 && rms > 1e-6) level = (float)(s.Rms / rms);
                for (int i = 0; i < Recent; i++) recent[i] = -1;
            }
        }

        SwingCarGrainCore.Layer _on, _off;
        int _rate;
        float _idleRpm, _idleHz, _invBeta, _topHz, _voiceGain;
        readonly System.Random _rng;

        public SwingCarGrainCore(int outRate, Table table, float[] onPcm, int onChannels, int onRate,
                                 float[] offPcm, int offChannels, int offRate, int seed = 1)
        {
            _rate = Math.Max(8000, outRate);
            _idleRpm = table.IdleRpm; _idleHz = table.IdleHz;
            // Beta is floored at 0.2, so the exponent in HzAt is at most 5.
            _invBeta = 1f / Math.Max(0.2f, table.Beta);
            _voiceGain = Math.Max(0f, table.Gain);         // never negative
            _on = new Layer(Mono(onPcm, onChannels), onRate, table.On, table.Rate, table.LevelRef);
            _off = new Layer(Mono(offPcm, offChannels), offRate, table.Off, table.Rate, table.LevelRef);
            _topHz = Math.Max(_on.hiHz, _off.hiHz);
            _rng = new System.Random(seed);
            // 1025 points so the interpolation in Run can read index i + 1 when u reaches 1024.
            for (int i = 0; i <= 1024; i++) _hann[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / 1024));
            _rpmW = _rpm = _idleRpm;
            _kRpm = Pole(0.012f); _kPedal = Pole(0.06f); _kGain = Pole(0.03f);
        }

        /// <summary>
        /// One-pole coefficient per sample for the given time constant; example, 0.012 s at 48000
        /// Hz gives about 0.00174.
        /// </summary>
        float Pole(float seconds) { return 1f - (float)Math.Exp(-1d / (seconds * _rate)); }

        static float[] Mono(float[] x, int ch)
        {
            if (ch <= 1) return x;
            var m = new float[x.Length / ch];
            for (int i = 0; i < m.Length; i++)
            {
                float s = 0;
                for (int c = 0; c < ch; c++) s += x[i * ch + c];
                m[i] = s / ch;
            }
            return m;
        }

        // ---------------- game side ----------------

        volatile float _rpmW, _pedalW, _gainW; float _rpm, _pedal, _gain; readonly float _kRpm, _kPedal, _kGain;
        /// <summary>Game thread. Smoothed on the render side.</summary>
        public void Set(float rpm, float pedal, float gain)
        {
            // Clamped so HzAt never sees zero or a wild rpm.
            _rpmW = Math.Max(200, Math.Min(9000, rpm));
            _pedalW = Math.Max(0, Math.Min(1, pedal));
            _gainW = Math.Max(0, gain) * _voiceGain;
        }

        /// <summary>Fade this core out; Silent turns true once its smoothed gain has reached zero.</summary>
        public void Mute() { _gainW = 0; }
        /// <summary>
        /// Both conditions are needed: a target of zero alone would report silence while the gain
        /// is still fading down.
        /// </summary>
        public bool Silent { get { return _gainW <= 0 && _gain < 1e-5f; } }

        /// <summary>
        /// Example: idle 800 rpm at 50 Hz, beta 1, 1600 rpm gives 100 Hz.
        /// </summary>
        float HzAt(float rpm) { return _idleHz * (float)Math.Pow(rpm / _idleRpm, _invBeta); }

        // ---------------- render side ----------------

        /// <summary>Render thread: mixes this core into the buffer, on and off layers crossfaded by pedal.</summary>
        public void Render(float[] data, int channels)
        {
            int frames = data.Length / Math.Max(1, channels);
            float trg = _rpmW, ptr = _pedalW, gtr = _gainW;
            // Snaps tiny gain to zero so Silent holds and the layers' phase and grains freeze
            // while muted.
            if (gtr <= 0 && _gain < 1e-5f) { _gain = 0; return; }   // silent
            for (int n = 0; n < frames; n++)
            {
                _rpm += (trg - _rpm) * _kRpm; _pedal += (ptr - _pedal) * _kPedal; _gain += (gtr - _gain) * _kGain;
                float hz = HzAt(_rpm);
                float wh = _pedal * Mathf.PI * 0.5f;       // equal-power crossfade between on and off
                float wo = (float)Math.Sin(wh), wf = (float)Math.Cos(wh);
                float s = Run(_on, hz) * wo * _on.level + Run(_off, hz) * wf * _off.level;
                s *= _gain;
                int o = n * channels;
                if (channels >= 2) { data[o] += s; data[o + 1] += s; } else data[o] += s;
            }
        }

        const int MaxGrains = 12, Recent = 3, Near = 12;

        struct Grain
        {
            public double pos, per;
            public int age, len;
            public float gain;
            public bool on;
        }

        // Render-thread only. The no-repeat memory is per layer.
        float Run(Layer L, float hz)
        {
            float h = hz;
            // Beyond the recorded range the pitch is compressed with exponent 0.7 instead of
            // followed exactly; example, twice hiHz becomes about 1.62 times hiHz.
            if (h > L.hiHz) h = L.hiHz * (float)Math.Pow(h / L.hiHz, 0.7);
            else if (h < L.loHz) h = L.loHz * (float)Math.Pow(h / L.loHz, 0.7);
            double adv = h / (double)_rate;
            L.phi += adv;
            // Drops the whole cycles before double precision erodes the fractional phase that
            // Start uses.
            if (L.phi > 1e6) L.phi -= Math.Floor(L.phi);
            if (--L.countdown <= 0) Start(L, h);
            float y = 0, w = 0;
            for (int k = 0; k < MaxGrains; k++)
            {
                if (!L.g[k].on) continue;
                float u = L.g[k].age / (float)L.g[k].len * 1024f;
                int i = (int)u;
                float win = _hann[i] + (_hann[Math.Min(1024, i + 1)] - _hann[i]) * (u - i);
                y += win * L.g[k].gain * Hermite(L.pcm, L.g[k].pos);
                w += win;
                L.g[k].pos += adv * L.g[k].per;
                if (++L.g[k].age >= L.g[k].len) L.g[k].on = false;
            }
            // Normalises by window sum only when overlapping grains exceed unity, so fade-ins are
            // not boosted.
            return w > 1f ? y / w : y;
        }

        void Start(Layer L, float h)
        {
            float lh = (float)Math.Log(Math.Max(L.loHz, Math.Min(L.hiHz, h)));
            int lo = 0, hi = 0;
            for (float t = 0.025f; ; t *= 1.5f)           // widen the log-Hz window until Near cycles fit, at most +/-0.25
            {
                lo = Lower(L.logHz, lh - t);
                hi = Lower(L.logHz, lh + t) - 1;
                if (hi - lo + 1 >= Near || t > 0.25f) break;
            }
            // An empty window (pitch between two sparse cycles) falls back to the nearest cycle at
            // or above it.
            if (hi < lo) { lo = Math.Max(0, Math.Min(L.logHz.Length - 1, lo)); hi = lo; }
            int pick = -1;
            for (int t = 0; t < 6 && pick < 0; t++)       // up to six tries to avoid the last three picks
            {
                int i = L.byHz[lo + _rng.Next(hi - lo + 1)];
                bool seen = false;
                for (int k = 0; k < Recent; k++) if (L.recent[k] == i) seen = true;
                // The sixth try takes whatever came up, so a pick always exists even when the
                // window holds only recent cycles.
                if (!seen || t == 5) pick = i;
            }
            L.recent[L.recentAt] = pick; L.recentAt = (L.recentAt + 1) % Recent;
            double per = L.rate / (double)L.hz[pick];      // source samples per engine cycle
            // The new grain starts at the same phase as the running engine cycle, keeping
            // overlapping grains aligned.
            double off = L.phi - Math.Floor(L.phi);        // phase within the current cycle
            // Example at 48000 Hz: 100 Hz gives 1440 samples (30 ms); 20 Hz would give 7200,
            // capped at 5280 (110 ms).
            int len = (int)Math.Max(0.03 * _rate, Math.Min(0.11 * _rate, 3 * _rate / (double)h)); // ~3 cycles, 30-110 ms
            float g = 1f;                                  // per-grain gain toward the level table, relative to ref0
            if (L.ref0 > 0 && L.lv[pick] > 1e-5f)
            {
                double o = Math.Max(0, Math.Min(1, Math.Log(h / (double)_idleHz) / Math.Log(Math.Max(1.01, _topHz / (double)_idleHz))));
                double target = L.ref0 * Math.Pow(10, (L.dbIdle + (L.dbTop - L.dbIdle) * o) / 20);
                // Gain toward the target level is limited to 1/16 through 16.
                g = (float)Math.Max(0.0625, Math.Min(16, target / L.lv[pick]));
            }
            // When all twelve slots are busy the grain is skipped, but the countdown still resets.
            for (int k = 0; k < MaxGrains; k++)
                if (!L.g[k].on) { L.g[k] = new Grain { pos = L.mark[pick] + off * per, per = per, age = 0, len = len, gain = g, on = true }; break; }
            L.countdown = Math.Max(1, (int)(len / 4 * (0.5 + _rng.NextDouble()))); // about 4x overlap, jittered
        }

        static int Lower(float[] s, float v)
        {
            int lo = 0, hi = s.Length;
            while (lo < hi) { int mid = (lo + hi) >> 1; if (s[mid] < v) lo = mid + 1; else hi = mid; }
            return lo;
        }

        static float Hermite(float[] x, double pos)
        {
            int i = (int)pos; float f = (float)(pos - i);
            // Reading outside the clip returns silence instead of throwing.
            if (i < 1 || i + 2 >= x.Length) return 0;
            float ym1 = x[i - 1], y0 = x[i], y1 = x[i + 1], y2 = x[i + 2];
            float c1 = 0.5f * (y1 - ym1), c2 = ym1 - 2.5f * y0 + 2 * y1 - 0.5f * y2, c3 = 0.5f * (y2 - ym1) + 1.5f * (y0 - y1);
            return ((c3 * f + c2) * f + c1) * f + y0;
        }
    }
}
