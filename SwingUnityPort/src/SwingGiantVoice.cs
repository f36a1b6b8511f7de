/*
 * Plays voice lines loaded from the VO resource folder, either as recorded or reshaped into a
 * creature's voice by an offline sound pipeline. A line is first loaded and checked (Raw), then
 * looked up in a small recently-used cache of treated clips (Ready). On a miss, the DSP work is
 * handed to a thread-pool job (Prepare/Work), and Update moves finished results into the cache
 * (Keep). Say returns Wait until the clip exists, while Film renders synchronously. All playback
 * goes through one lazily created, scene-persistent instance with a single AudioSource, whose
 * low-pass, chorus and reverb filters are set per treatment and eased each frame for underwater
 * listening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Update and LateUpdate run after scripts with a lower execution order, such as the default of
    /// zero, within each frame.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class SwingGiantVoice : MonoBehaviour
    {
        /// <summary>
        /// When false, For returns null for every form, so every line plays untreated.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Semitones of drop for APE; Table clamps it to 0..12 and negates it, so 4 becomes semis
        /// -4.
        /// </summary>
        public static float ApeDeeper = 4f;
        /// <summary>
        /// Clamped to 0..1 for APE; it scales body, chest and space. At 0.7: body 0.42, chest 0.29,
        /// space 0.7.
        /// </summary>
        public static float ApeSize = 0.7f;
        /// <summary>
        /// Clamped to 1..3 and stored as sStretch for SNAKE; any value at or below 1.01 disables
        /// stretching in Dsp.Run.
        /// </summary>
        public static float SnakeS = 1.7f;
        /// <summary>
        /// Clamped to 0..1 for SNAKE: it becomes sHiss directly and hiss = 0.2 + 0.5·value, so 0.5
        /// gives hiss 0.45.
        /// </summary>
        public static float SnakeHiss = 0.5f;
        /// <summary>
        /// Used only when a water form's mouth and the ear are both under. The cutoff is
        /// interpolated in log frequency between 480 and 22000 Hz, so 0.45 gives about 2.7 kHz.
        /// </summary>
        public static float SharkClearer = 0.45f;
        /// <summary>
        /// HearAs indexes this list in DevHear, and each entry is also a case in Table.
        /// </summary>
        public static readonly string[] Forms = new string[]
        {
            "APE", "SNAKE", "CAT", "WOLF", "BEAR", "EAGLE", "ELEPHANT", "CROCODILE", "MEGALODON"
        };

        /// <summary>
        /// An index into Forms for DevHear; anything out of range, including negatives, previews
        /// the line untreated.
        /// </summary>
        public static int HearAs;

        /// <summary>
        /// The single live instance. Awake sets it, It creates it on demand, and OnDestroy and
        /// Fresh clear it.
        /// </summary>
        private static SwingGiantVoice _it;
        /// <summary>
        /// Position source for lines started by Say, set through Speaker; Where falls back to the
        /// main camera when it is null.
        /// </summary>
        private static Func<Vector3> _from;
        /// <summary>
        /// WantCut treats a returned value above 0.3 as the speaker's mouth being underwater; null
        /// skips the water logic unless a preview forces it.
        /// </summary>
        private static Func<float> _mouthUnder;
        /// <summary>
        /// The form Say uses for the current speaker; null means the line plays in the recorded
        /// voice.
        /// </summary>
        private static string _form;

        /// <summary>
        /// Line waiting to be previewed by StepHear; null when no preview is pending.
        /// </summary>
        private static string _hear;
        private static string _hearForm;
        private static string _hearWho;
        private static string _hearText;
        /// <summary>
        /// World position captured when the preview was requested, about 30 units ahead of the
        /// camera.
        /// </summary>
        private static Vector3 _hearAt;
        /// <summary>
        /// Unscaled time after which StepHear gives up on the preview.
        /// </summary>
        private static float _hearUntil;
        /// <summary>
        /// Forces WantCut to treat both mouth and ear as underwater, so a water form is previewed
        /// fully submerged.
        /// </summary>
        private static bool _hearBoth;

        private UnityEngine.AudioSource _src;
        private UnityEngine.AudioReverbFilter _verb;
        private UnityEngine.AudioLowPassFilter _lp;
        private UnityEngine.AudioChorusFilter _water;
        /// <summary>
        /// Treatment of the clip now playing; null for an untreated clip. WantCut and Apply read it
        /// every frame.
        /// </summary>
        private Treat _t;
        /// <summary>
        /// Film playback keeps going during cutscenes, which stop any other playback in LateUpdate.
        /// </summary>
        private bool _film;
        private Func<Vector3> _at;
        /// <summary>
        /// Current low-pass cutoff after easing; Apply moves it toward WantCut's target in log
        /// frequency.
        /// </summary>
        private float _cut = 22000f;
        /// <summary>
        /// Current chorus amount, 0 to 1, eased toward the target each frame.
        /// </summary>
        private float _wet;
        /// <summary>
        /// Current volume multiplier, eased like the cutoff and multiplied by the treatment's
        /// level.
        /// </summary>
        private float _gain = 1f;

        /// <summary>
        /// Cap on cached treated clips. Keep evicts the oldest entries, except the one on the
        /// source, until the count is back to this.
        /// </summary>
        private const int MadeMost = 30;
        /// <summary>
        /// Treated clips keyed by KeyOf(line, treatment), so the same line in two forms is cached
        /// twice.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _made = new Dictionary<string, AudioClip>(32);
        /// <summary>
        /// Recency order of the cache keys, oldest first; Ready and Keep move a key to the end on
        /// each use.
        /// </summary>
        private static readonly List<string> _madeOrder = new List<string>(32);
        /// <summary>
        /// Jobs in flight, keyed like the cache, so one key is never rendered twice at once. Only
        /// the main thread touches the dictionary.
        /// </summary>
        private static readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(16);
        /// <summary>
        /// Unscaled time of the last failed load per line; Raw skips Resources.Load for 20 seconds
        /// after a miss.
        /// </summary>
        private static readonly Dictionary<string, float> _missingAt = new Dictionary<string, float>(32);
        /// <summary>
        /// Messages already logged, so each missing or unreadable line is reported once. Unreadable
        /// clips use a "#read " prefix so they do not collide with line names.
        /// </summary>
        private static readonly HashSet<string> _told = new HashSet<string>();

        /// <summary>
        /// Outcome of Say. Wait means a treated clip is being rendered and the caller should try
        /// again later.
        /// </summary>
        public enum Said
        {
            Said = 0,
            Missing = 1,
            Wait = 2,
            Busy = 3,
        }

        /// <summary>
        /// Data handed to a thread-pool worker. The worker writes got or err before setting the
        /// volatile done flag, so Update can read them once it sees done.
        /// </summary>
        private sealed class Job
        {
            public string key;
            public string line;
            public float[] mono;
            public int sr;
            public Treat t;
            public volatile bool done;
            public float[] got;
            public string err;
        }

        /// <summary>
        /// Parameters for one creature voice. Dsp.Run reads the fields up to chest; space, near,
        /// level, lowpass and water only shape playback and are left out of Key.
        /// </summary>
        public sealed class Treat
        {
            public string form;
            public float semis;
            public float formant;
            public float body;
            public float growl;
            public float growlHz = 26f;
            public float hiss;
            public float sStretch = 1f;
            public float sHiss;
            public float rasp;
            public float wet;
            public float presence;
            public float chest;
            public float space;
            public float near = 30f;
            public float level = 1f;
            public float lowpass = 22000f;
            public bool water;

            /// <summary>
            /// A memberwise clone is a complete copy here, since every field is a value type or a
            /// string.
            /// </summary>
            public Treat Copy()
            {
                return (Treat)MemberwiseClone();
            }

            /// <summary>
            /// Builds the cache key from only the fields the DSP reads. Invariant culture fixes the
            /// decimal point, and rounding to two places means, for example, semis -4 becomes
            /// "-4.00".
            /// </summary>
            public string Key()
            {
                var c = CultureInfo.InvariantCulture;
                return string.Join("|", new string[]
                {
                    form ?? "-",
                    semis.ToString("0.00", c),
                    formant.ToString("0.00", c),
                    body.ToString("0.00", c),
                    growl.ToString("0.00", c),
                    growlHz.ToString("0.0", c),
                    hiss.ToString("0.00", c),
                    sStretch.ToString("0.00", c),
                    sHiss.ToString("0.00", c),
                    rasp.ToString("0.00", c),
                    wet.ToString("0.00", c),
                    presence.ToString("0.00", c),
                    chest.ToString("0.00", c)
                });
            }
        }

        /// <summary>
        /// Runs only on plain float arrays with no Unity calls, which is why Prepare can run it on
        /// a thread-pool thread.
        /// </summary>
        public static class Dsp
        {
            private const double TwoPi = 6.283185307179586;

            /// <summary>
            /// The pipeline runs in this order: track pitch, find held sibilants, build a time
            /// warp, place pitch marks, then overlap-add grains at a lower pitch and formant. It
            /// then adds body, growl, rasp, hiss, wet, chest and presence layers, removes rumble,
            /// and matches loudness to the input. The same seed gives the same output. The result
            /// is longer than the input by any stretch plus a 1/20 s tail.
            /// </summary>
            public static float[] Run(float[] x, int sr, Treat t, int seed)
            {
                int n = x.Length;
                // Input shorter than 1/20 s (2205 samples at 44.1 kHz), or no treatment, comes
                // back as an untouched copy.
                if (t == null || n < sr / 20) return (float[])x.Clone();
                var rnd = new System.Random(seed);
                // Analysis frames are 10 ms apart: 441 samples at 44.1 kHz, and never less than
                // one sample.
                int hop = Math.Max(1, sr / 100);

                float[] per;
                bool[] voiced;
                bool[] sib;
                float[] lpx;
                Track(x, sr, hop, out per, out voiced, out sib, out lpx);
                // One frame per hop, plus one frame covering the remainder.
                int F = per.Length;

                // only the serpent stretches the held note, because only the serpent
                // cannot let go of its sound
                var svA = new List<int>();
                var svB = new List<int>();
                // Only unvoiced, noisy runs of at least four frames (40 ms) are kept, as sample
                // ranges in the input with the end clamped to the clip.
                if (t.sStretch > 1.01f)
                {
                    int i = 0;
                    while (i < F)
                    {
                        if (!sib[i]) { i++; continue; }
                        int j = i;
                        while (j < F && sib[j]) j++;
                        if (j - i >= 4) { svA.Add(i * hop); svB.Add(Math.Min(n, j * hop)); }
                        i = j;
                    }
                }

                // the time warp: (onset in x, onset in y)
                var bpIn = new List<double> { 0 };
                var bpOut = new List<double> { 0 };
                var sA = new List<int>();
                var sB = new List<int>();
                double extra = 0;
                for (int k = 0; k < svA.Count; k++)
                {
                    int a = svA[k], b = svB[k];
                    // Each run grows by its length times (sStretch − 1), capped at 0.2 s. A 100 ms
                    // run at 44.1 kHz with sStretch 1.7 gains 3087 samples.
                    double add = Math.Min((b - a) * (t.sStretch - 1.0), 0.2 * sr);
                    // Breakpoints pair input and output positions. extra holds the growth of all
                    // earlier runs, so each later breakpoint shifts by that much.
                    bpIn.Add(a); bpOut.Add(a + extra);
                    // sA/sB are the same runs in output time; the hiss stage uses them to place
                    // the slip.
                    sA.Add((int)(a + extra));
                    extra += add;
                    bpIn.Add(b); bpOut.Add(b + extra);
                    sB.Add((int)(b + extra));
                }
                bpIn.Add(n); bpOut.Add(n + extra);
                // nOut is the stretched output length before the tail.
                int nOut = (int)(n + extra);

                // pitch marks: one per period where the sound is voiced, a fixed step elsewhere
                int inter = Math.Max(8, (int)(0.006 * sr));
                var stA = new List<int>(n / inter + 16);
                var stB = new List<int>(n / inter + 16);
                var stCarry = new List<bool>(n / inter + 16);
                {
                    double at = 0;
                    bool carrying = false;
                    while (at < n)
                    {
                        // The frame index is clamped because the last partial frame can point past
                        // F − 1.
                        int f = Math.Min((int)at / hop, F - 1);
                        if (voiced[f] && per[f] > 8f)
                        {
                            // nudged to the peak of its own low-passed wave
                            int pk = (int)Math.Round(per[f]);
                            int lo, hi;
                            // After an unvoiced stretch, the search covers a whole period forward.
                            // While voiced, it looks only ±period/5 around the predicted spot; a
                            // 200-sample period gives ±40.
                            if (carrying) { lo = (int)at - pk / 5; hi = (int)at + pk / 5; }
                            else { lo = (int)at; hi = (int)at + pk; }
                            lo = Math.Max(0, lo);
                            hi = Math.Min(n - 1, hi);
                            int best = (int)at;
                            float bv = float.MinValue;
                            for (int m = lo; m <= hi; m++)
                                if (lpx[m] > bv) { bv = lpx[m]; best = m; }
                            // Keeps marks strictly increasing. A peak at or before the previous
                            // mark is replaced by a point 4/5 of a period past it.
                            if (stA.Count > 0 && best <= stA[stA.Count - 1])
                                best = stA[stA.Count - 1] + Math.Max(1, pk * 4 / 5);
                            if (best >= n) break;
                            // stB holds the grain half-width (the period) and stCarry says the
                            // mark is voiced.
                            stA.Add(best); stB.Add((int)Math.Round(per[f])); stCarry.Add(true);
                            at = best + (int)Math.Round(per[f]);
                            carrying = true;
                        }
                        else
                        {
                            // Unvoiced marks sit on a fixed grid with half-width inter, so noise
                            // is copied without pitch handling.
                            stA.Add((int)at); stB.Add(inter); stCarry.Add(false);
                            at += inter;
                            carrying = false;
                        }
                    }
                }
                // Synth needs at least two marks to pick a nearest one.
                if (stA.Count < 2) return (float[])x.Clone();

                // Pitch is only ever lowered; positive semis count as zero. For -4, invF0 is
                // 2^(-4/12) ≈ 0.794, so grains are spaced about 1.26 periods apart.
                double invF0 = Math.Pow(2.0, Math.Min(0f, t.semis) / 12.0);
                // The extra 1/20 s holds grain tails that reach past nOut.
                var y = new float[nOut + sr / 20];
                // ymask records how strongly a voiced grain window covers each output sample. pout
                // records the output spacing of voiced grains there; the body tone follows it.
                var ymask = new float[y.Length];
                var pout = new float[y.Length];
                // Formant shift is limited to 0..−2 semitones; −1 gives a read-out rate of about
                // 0.944.
                double envF = Math.Pow(2.0, Math.Max(-2f, Math.Min(0f, t.formant)) / 12.0);
                Synth(x, y, ymask, pout, stA, stB, stCarry, bpIn, bpOut, svA, svB, invF0, envF, inter, nOut, rnd, false);

                // the body: the voiced part again an octave down, low-passed, with a
                // tone that follows the pitch and a slow swell over it
                if (t.body > 0.001f || t.growl > 0.001f)
                {
                    // A second pass at half the spacing factor lands an octave below. With
                    // bodyOnly set, held and unvoiced stretches are skipped, so only voiced sound
                    // feeds the body.
                    var low = new float[y.Length];
                    Synth(x, low, null, null, stA, stB, stCarry, bpIn, bpOut, svA, svB,
                        invF0 * 0.5, envF, inter, nOut, rnd, true);
                    // Two 700 Hz low-pass passes and a 35 Hz high-pass leave a low band for the
                    // body.
                    Low(low, sr, 700f); Low(low, sr, 700f); HighCut(low, sr, 35f);

                    double bPh = 0, gPh = 0;
                    double bHz = Math.Max(4.0, t.growlHz);
                    // Growl depth of the breath swell, capped at 0.85; growl 0.22 gives 0.308.
                    float wobAmt = Math.Min(0.85f, t.growl * 1.4f);
                    // For APE at size 0.7: 1.2·0.42 + 1.1·0.22 ≈ 0.746.
                    float gain = 1.2f * t.body + 1.1f * t.growl;
                    float[] slow = Env(y, sr, 0.030f);
                    double phase = 0;
                    float ph = 0, gLow = 0;
                    // Smoothing of the voiced mask with a 12 ms time constant, so the tone fades
                    // in and out rather than clicking.
                    double cool = Math.Exp(-1.0 / (0.012 * sr));
                    var tone = new float[low.Length];
                    for (int i = 0; i < low.Length; i++)
                    {
                        // ph keeps the last voiced output period. The phase advances π/ph per
                        // sample, so a cycle takes two periods and the tone sits an octave under
                        // the shifted voice.
                        if (pout[i] > 1f) ph = pout[i];
                        gLow = (float)(cool * gLow + (1 - cool) * ymask[i]);
                        if (ph > 1f) phase += Math.PI / ph;
                        tone[i] = (float)(Math.Sin(phase) + 0.45 * Math.Sin(2 * phase)) * slow[i] * gLow;
                    }
                    // The combined peak sets the saturation scale, so the tanh below works
                    // relative to the material's own level.
                    float cPeak = Peak(low) + Peak(tone) + 1e-6f;
                    for (int i = 0; i < low.Length; i++)
                    {
                        // Every 256 samples the breath rate takes a small random step that decays
                        // by 0.92, keeping the swell from sounding mechanical.
                        if ((i & 255) == 0) gPh = gPh * 0.92 + (rnd.NextDouble() - 0.5) * 0.08;
                        bPh += TwoPi * bHz * (1 + gPh) / sr;
                        // breath swings between 1 − wobAmt and 1 at about bHz.
                        float breath = 1f - wobAmt + wobAmt * (float)(0.5 + 0.5 * Math.Sin(bPh));
                        float v = (low[i] * gain + tone[i] * 1.5f * t.body) * breath;
                        // Small values pass at about 1.15×; large ones saturate near 0.72 of
                        // cPeak.
                        v = (float)Math.Tanh(v / cPeak * 1.6) * cPeak / 1.6f * 1.15f;
                        y[i] += v;
                    }
                    if (t.growl > 0.001f)
                    {
                        // Noise band-limited to about 80–600 Hz, swelling at half the breath rate
                        // and gated by ymask, so it sounds only under voiced grains.
                        var g = new float[y.Length];
                        for (int i = 0; i < g.Length; i++) g[i] = (float)(rnd.NextDouble() * 2 - 1);
                        Low(g, sr, 600f); Low(g, sr, 600f); HighCut(g, sr, 80f);
                        bPh = 0;
                        for (int i = 0; i < g.Length; i++)
                        {
                            bPh += TwoPi * bHz * 0.5 / sr;
                            float wob = 0.35f + 0.65f * (float)(0.5 + 0.5 * Math.Sin(bPh));
                            y[i] += g[i] * slow[i] * ymask[i] * t.growl * 2.2f * wob;
                        }
                    }
                }

                // rasp: the vocal folds ride on their own vibration, harmonics on harmonics
                if (t.rasp > 0.001f)
                {
                    // Drive runs from 2 to 7. Dividing by tanh(drive) maps the peak back to
                    // itself, and the shaped signal is mixed in at min(1, 0.8·rasp). EAGLE at 0.35
                    // gives drive 3.75 and a 0.28 mix.
                    float drive = 2f + 5f * t.rasp;
                    float norm = (float)Math.Tanh(drive);
                    float pk0 = Peak(y) + 1e-6f;
                    for (int i = 0; i < y.Length; i++)
                    {
                        float v = y[i] / pk0;
                        float sh = (float)Math.Tanh(drive * v) / norm * pk0;
                        y[i] = y[i] + (sh - y[i]) * Math.Min(1f, t.rasp * 0.8f);
                    }
                    // Noise between about 1.5 and 5 kHz, following a 20 ms envelope of the voice
                    // so it sits only where there is sound.
                    var g = Noise(y.Length, rnd);
                    HighCut(g, sr, 1500f); Low(g, sr, 5000f);
                    float[] slow = Env(y, sr, 0.020f);
                    for (int i = 0; i < y.Length; i++) y[i] += g[i] * slow[i] * t.rasp * 0.9f;
                }

                // hiss and breath: steady where it is held, audibly slipping between pitches
                if (t.hiss > 0.001f || (t.sHiss > 0.001f && svA.Count > 0))
                {
                    // Two 3.2 kHz high-pass passes and a 10 kHz low-pass shape the noise into a
                    // hiss.
                    var g = Noise(y.Length, rnd);
                    HighCut(g, sr, 3200f); HighCut(g, sr, 3200f);
                    Low(g, sr, 10000f);
                    float[] slow = Env(y, sr, 0.025f);
                    // slip ramps up and down over 10 ms at each stretched run's edges in output
                    // time; overlapping runs keep the larger value.
                    var slip = new float[y.Length];
                    for (int k = 0; k < svA.Count; k++)
                    {
                        int a = Math.Max(0, sA[k]), b = Math.Min(y.Length, sB[k]);
                        int r = Math.Max(1, sr / 100);
                        for (int i = a; i < b; i++)
                        {
                            // With r = 441, slip is 0 at the run's first sample and reaches 1 at
                            // 441 samples in.
                            float edge = Math.Min(1f, (float)Math.Min(i - a, b - 1 - i) / r);
                            slip[i] = Math.Max(slip[i], edge);
                        }
                    }
                    for (int i = 0; i < y.Length; i++)
                        y[i] += g[i] * slow[i] * (t.hiss * 1.1f + slip[i] * t.sHiss * 2.4f);
                }

                // wet: a slow, wandering dip in level
                if (t.wet > 0.001f)
                {
                    // wob takes a random step every 64 samples, and m follows it slowly at 0.0009
                    // per sample. The level dips by 0 to wet·0.45, so CROCODILE's 0.45 dips by up
                    // to about 20%.
                    double m = 0, wob = 0;
                    for (int i = 0; i < y.Length; i++)
                    {
                        if ((i & 63) == 0) wob = wob * 0.9 + (rnd.NextDouble() - 0.5) * 0.6;
                        m += (wob - m) * 0.0009;
                        y[i] *= 1f - t.wet * 0.45f * (float)(0.5 + 0.5 * Math.Tanh(m * 6));
                    }
                }

                // the chest (under 200 hertz) that no microphone ever asked for
                if (t.chest > 0.001f)
                {
                    // Two 190 Hz low-pass passes pull out the low end, which is added back at
                    // chest·1.2.
                    var lowb = (float[])y.Clone();
                    Low(lowb, sr, 190f); Low(lowb, sr, 190f);
                    for (int i = 0; i < y.Length; i++) y[i] += lowb[i] * t.chest * 1.2f;
                }

                // the rumble under 32 hertz goes
                HighCut(y, sr, 32f); HighCut(y, sr, 32f);
                if (t.presence > 0.001f)
                {
                    // Presence is a 2–5 kHz band added back at presence·1.4.
                    var hb = (float[])y.Clone();
                    HighCut(hb, sr, 2000f); Low(hb, sr, 5000f);
                    for (int i = 0; i < y.Length; i++) y[i] += hb[i] * t.presence * 1.4f;
                }

                // Loudness is matched in the 300–5000 Hz band, ignoring silent stretches, so the
                // added lows and noise don't make the treated line louder than the recording. A
                // silent output keeps fit 1.
                float refr = ActiveRms(Band(x, sr), sr);
                float outr = ActiveRms(Band(y, sr), sr);
                float fit = outr > 1e-7f ? refr / outr : 1f;
                for (int i = 0; i < y.Length; i++)
                {
                    float v = y[i] * fit;
                    float m = Math.Abs(v);
                    // Soft knee above 0.8: the excess is squeezed by tanh, so the output never
                    // exceeds 1.
                    if (m > 0.8f) v = Math.Sign(v) * (0.8f + 0.2f * (float)Math.Tanh((m - 0.8f) / 0.2f));
                    y[i] = v;
                }
                // Fades of 5 ms at each end (220 samples at 44.1 kHz), limited to a quarter of the
                // length.
                int f2 = Math.Min(y.Length / 4, sr / 200);
                for (int i = 0; i < f2; i++)
                {
                    float w = i / (float)f2;
                    y[i] *= w; y[y.Length - 1 - i] *= w;
                }
                return y;
            }

            /// <summary>
            /// Overlap-add synthesis. Output position fI is mapped back into the input through the
            /// breakpoints, and each step adds one Hann-windowed grain two periods wide. Inside a
            /// long enough held run, the grain comes from a random spot in the run. On voiced
            /// input, it comes from the nearest pitch mark and steps per/beta. Otherwise it steps
            /// on the fixed grid.
            /// </summary>
            private static void Synth(float[] x, float[] y, float[] vmask, float[] pout,
                List<int> mPos, List<int> mPer, List<bool> mVoiced,
                List<double> bpIn, List<double> bpOut, List<int> segA, List<int> segB,
                double beta, double gamma, int Pu, int nOut, System.Random rnd, bool bodyOnly)
            {
                int n = x.Length;
                double fI = mPos[0];
                int ip = 0, ig = 0, sg = 0;
                // Gain that offsets the changed grain overlap. For beta 0.794 it is about 1.15,
                // and for the octave-down pass (0.397) about 1.72; the 0.05 floor keeps it finite.
                float deg = (float)(1.0 / Math.Sqrt(Math.Max(0.05, 0.75 * beta + 0.25 * beta * beta)));
                while (fI < nOut)
                {
                    while (ip < bpOut.Count - 2 && bpOut[ip + 1] <= fI) ip++;
                    double a = bpOut[ip], b = bpOut[ip + 1], ia = bpIn[ip], ib = bpIn[ip + 1];
                    // Linear interpolation inside the current warp segment; a zero-length segment
                    // maps to its start.
                    double inPos = b > a ? ia + (fI - a) * (ib - ia) / (b - a) : ia;
                    while (sg < segA.Count && segB[sg] <= inPos) sg++;
                    // A run counts as held only if it is longer than 2·Pu + 2, so the clamp window
                    // from segA + Pu to segB − Pu is never empty.
                    bool held = sg < segA.Count && segA[sg] <= inPos && inPos < segB[sg]
                                && (segB[sg] - segA[sg]) > 2 * Pu + 2;
                    while (ig < mPos.Count - 1 && mPos[ig + 1] <= inPos) ig++;
                    int near = ig;
                    // Takes whichever neighbouring mark is closer to the mapped position.
                    if (ig < mPos.Count - 1 && Math.Abs(mPos[ig + 1] - inPos) < Math.Abs(mPos[ig] - inPos)) near = ig + 1;
                    double step; int per, onset; float amp; bool voice = false;
                    if (held)
                    {
                        if (bodyOnly) { fI += Pu; continue; }
                        per = Pu;
                        int cac = segA[sg] + per, cbc = segB[sg] - per;
                        // A random onset within ±Pu, kept one period inside the run, refills the
                        // stretched sibilant with fresh noise instead of one repeated grain.
                        onset = (int)(inPos + (rnd.NextDouble() * 2 - 1) * Pu);
                        onset = Math.Max(cac, Math.Min(cbc, onset));
                        step = Pu;
                        amp = 1.155f;
                    }
                    else if (mVoiced[near])
                    {
                        per = mPer[near];
                        onset = mPos[near];
                        step = per / beta; amp = deg;
                        voice = true;
                    }
                    else
                    {
                        if (bodyOnly) { fI += Pu; continue; }
                        per = Pu; onset = (int)inPos;
                        step = Pu; amp = 1f;
                    }
                    int onY = (int)Math.Round(fI);
                    // The formant-lowering path reads the input at gamma samples per output sample
                    // and widens the grain to per/gamma. Dividing by sqrt(gamma) offsets the added
                    // width. A 200-sample period at gamma 0.944 reads out over ±212 samples.
                    if (voice && gamma < 0.999)
                    {
                        // formants lowered: the grain is read out more slowly and widened
                        int per2 = (int)Math.Round(per / gamma);
                        double wSig = Math.PI / per2;
                        float norm = (float)Math.Sqrt(gamma);
                        for (int k = -per2; k <= per2; k++)
                        {
                            double ia2 = onset + k * gamma;
                            int ja = (int)Math.Floor(ia2);
                            int oi = onY + k;
                            if (ja < 0 || ja + 1 >= n || oi < 0 || oi >= y.Length) continue;
                            float fr = (float)(ia2 - ja);
                            float wnd = (float)(0.5 + 0.5 * Math.Cos(k * wSig));
                            // Linear interpolation between neighbouring input samples, since the
                            // read position is fractional.
                            y[oi] += amp * norm * wnd * (x[ja] + (x[ja + 1] - x[ja]) * fr);
                            if (vmask != null) vmask[oi] = Math.Max(vmask[oi], wnd);
                            // pout is only written where the window is above half, so the grain's
                            // centre sets the local period.
                            if (pout != null && wnd > 0.5f) pout[oi] = (float)step;
                        }
                    }
                    else
                    {
                        double wSig = Math.PI / per;
                        for (int k = -per; k <= per; k++)
                        {
                            int oi = onset + k;
                            int oy = onY + k;
                            if (oi < 0 || oi >= n || oy < 0 || oy >= y.Length) continue;
                            float wh = (float)(0.5 + 0.5 * Math.Cos(k * wSig));
                            y[oy] += amp * wh * x[oi];
                            if (voice)
                            {
                                if (vmask != null) vmask[oy] = Math.Max(vmask[oy], wh);
                                if (pout != null && wh > 0.5f) pout[oy] = (float)step;
                            }
                        }
                    }
                    // The step is at least one sample so the loop always advances.
                    fI += Math.Max(1.0, step);
                }
            }

            /// <summary>
            /// Pitch tracker. It low-passes at 900 Hz and keeps every fourth sample, then measures
            /// each frame's level and its first-difference-to-energy ratio. Normalized
            /// autocorrelation at the quarter rate gives a period, which is refined by a parabola.
            /// A median smooths the periods, one-frame gaps are filled, and runs shorter than three
            /// frames are dropped. Loud unvoiced frames with high-frequency content are marked
            /// sibilant.
            /// </summary>
            static void Track(float[] x, int sr, int hop, out float[] per, out bool[] voiced,
                out bool[] sib, out float[] lpx)
            {
                int n = x.Length;
                int F0 = n / hop + 1;
                per = new float[F0]; voiced = new bool[F0]; sib = new bool[F0];
                lpx = new float[n];

                // two-pole low-pass at 900 hertz
                double a = Math.Exp(-5654.8667764616275 / sr);
                double y1 = 0, y2 = 0;
                var filt = new float[n / 4 + 1];
                for (int i = 0; i < n; i++)
                {
                    y1 = (1 - a) * x[i] + a * y1;
                    y2 = (1 - a) * y1 + a * y2;
                    lpx[i] = (float)y2;
                    // filt is the filtered signal at a quarter of the rate, which makes the lag
                    // search four times cheaper.
                    if (i % 4 == 0 && i / 4 <= n / 4) filt[i / 4] = (float)y2;
                }

                var loudW = new float[F0];
                var dIntW = new float[F0];
                float loudMax = 1e-9f;
                for (int t = 0; t < F0; t++)
                {
                    int a0 = t * hop, s0 = Math.Min(n, a0 + hop);
                    double sumSq = 0, dsum = 0;
                    for (int i = Math.Max(1, a0); i < s0; i++)
                    {
                        sumSq += x[i] * x[i];
                        double du = x[i] - x[i - 1];
                        dsum += du * du;
                    }
                    int len = Math.Max(1, s0 - a0);
                    loudW[t] = (float)Math.Sqrt(sumSq / len);
                    // For white noise the difference energy is about twice the signal energy,
                    // giving near 2, while a low tone gives near 0. A silent frame gets 0.
                    dIntW[t] = sumSq > 1e-12 ? (float)(dsum / sumSq) : 0f;
                    if (loudW[t] > loudMax) loudMax = loudW[t];
                }

                // At 44.1 kHz the quarter rate is 11025 Hz. The window is 352 samples (32 ms), and
                // lags run from 26 to 200, about 424 down to 55 Hz.
                int Pfl = sr / 4;
                int w = Math.Max(16, (int)(0.032 * Pfl));
                int pMin = Math.Max(2, Pfl / 420);
                int pMax = Math.Max(pMin + 4, Pfl / 55);
                var cs = new double[n / 4 + 2];
                for (int i = 0; i <= n / 4; i++) cs[i + 1] = cs[i] + filt[i] * (double)filt[i];
                var cand = new float[pMax + 2];
                for (int t = 0; t < F0; t++)
                {
                    // Frames under 2% of the loudest frame's level are left unvoiced.
                    if (loudW[t] < loudMax * 0.02f) continue;
                    // The window is roughly centred on the frame in quarter-rate samples and moved
                    // back near the end so window plus largest lag stays in range; a clip too
                    // short for that stays unvoiced.
                    int kf = t * hop / 4 + hop / 8 - w / 2;
                    if (kf + w + pMax > n / 4) kf = n / 4 - w - pMax;
                    if (kf < 0) continue;
                    // The window energies come from a prefix sum of squares, so each lag's energy
                    // costs two lookups.
                    double e = cs[kf + w] - cs[kf];
                    if (e < 1e-12) continue;
                    float strongest = 0f;
                    for (int pI = pMin; pI <= pMax; pI++)
                    {
                        double r = 0;
                        for (int i = 0; i < w; i++) r += (double)filt[kf + i] * filt[kf + i + pI];
                        double e2 = cs[kf + pI + w] - cs[kf + pI];
                        float sc = (float)(r / Math.Sqrt(e * e2 + 1e-18));
                        cand[pI] = sc;
                        if (sc > strongest) strongest = sc;
                    }
                    // A best normalized correlation under 0.55 leaves the frame unvoiced.
                    if (strongest < 0.55f) continue;
                    int pb = -1;
                    for (int pI = pMin + 1; pI < pMax; pI++)
                        if (cand[pI] >= 0.9f * strongest && cand[pI] >= cand[pI - 1] && cand[pI] >= cand[pI + 1]) { pb = pI; break; }
                    if (pb < 0) continue;
                    float left = cand[pb - 1], mid = cand[pb], right = cand[pb + 1];
                    float q = (left - 2 * mid + right);
                    // Parabolic fit through the peak and its neighbours, with the offset limited
                    // to half a lag.
                    float shift = Math.Abs(q) > 1e-6f ? 0.5f * (left - right) / q : 0f;
                    shift = Math.Max(-0.5f, Math.Min(0.5f, shift));
                    // A peak at lag 50 with shift 0.2 gives 200.8 samples, about 220 Hz at 44.1
                    // kHz.
                    per[t] = (pb + shift) * 4f;   // four-sample steps, by construction
                    voiced[t] = true;
                }

                // a median across the voiced frames among five neighbours
                var win = new float[5];
                var per2 = (float[])per.Clone();
                for (int t = 0; t < F0; t++)
                {
                    if (!voiced[t]) continue;
                    int c = 0;
                    for (int dd = -2; dd <= 2; dd++)
                    {
                        int s2 = t + dd;
                        if (s2 >= 0 && s2 < F0 && voiced[s2]) win[c++] = per[s2];
                    }
                    Array.Sort(win, 0, c);
                    per2[t] = win[c / 2];
                }
                per = per2;

                for (int t = 1; t < F0 - 1; t++)
                {
                    if (voiced[t]) continue;
                    // A single unvoiced frame between two voiced ones whose periods differ by
                    // under 15% becomes voiced at their mean.
                    if (voiced[t - 1] && voiced[t + 1] && Math.Abs(per[t - 1] - per[t + 1]) < 0.15f * per[t - 1])
                    { voiced[t] = true; per[t] = 0.5f * (per[t - 1] + per[t + 1]); }
                }
                int tAB = 0;
                while (tAB < F0)
                {
                    if (!voiced[tAB]) { tAB++; continue; }
                    int tE = tAB;
                    while (tE < F0 && voiced[tE]) tE++;
                    // Voiced runs shorter than three frames (30 ms) are dropped as unreliable.
                    if (tE - tAB < 3) for (int ifield = tAB; ifield < tE; ifield++) voiced[ifield] = false;
                    tAB = tE;
                }
                for (int t = 0; t < F0; t++)
                    sib[t] = !voiced[t] && loudW[t] > loudMax * 0.04f && dIntW[t] > 0.4f;
            }

            /// <summary>
            /// Uniform noise in −1..1 from the shared generator, so the layers are the same for a
            /// given seed.
            /// </summary>
            private static float[] Noise(int n, System.Random rnd)
            {
                var v = new float[n];
                for (int i = 0; i < n; i++) v[i] = (float)(rnd.NextDouble() * 2 - 1);
                return v;
            }

            /// <summary>
            /// One-pole low-pass in place, starting from zero state.
            /// </summary>
            private static void Low(float[] v, int sr, float hz)
            {
                double a = Math.Exp(-Math.PI * 2.0 * hz / sr);
                double s = 0;
                for (int i = 0; i < v.Length; i++) { s = (1 - a) * v[i] + a * s; v[i] = (float)s; }
            }

            /// <summary>
            /// One-pole high-pass in place: each sample minus its own one-pole low-pass.
            /// </summary>
            private static void HighCut(float[] v, int sr, float hz)
            {
                double a = Math.Exp(-Math.PI * 2.0 * hz / sr);
                double s = 0;
                for (int i = 0; i < v.Length; i++) { s = (1 - a) * v[i] + a * s; v[i] = (float)(v[i] - s); }
            }

            /// <summary>
            /// |v| is smoothed forward, scaled by 1.4, then smoothed again backward. Running both
            /// directions stops the envelope from lagging behind the signal.
            /// </summary>
            private static float[] Env(float[] v, int sr, float secs)
            {
                var env = new float[v.Length];
                double a = Math.Exp(-1.0 / Math.Max(1.0, secs * sr));
                double s = 0;
                for (int i = 0; i < v.Length; i++) { s = (1 - a) * Math.Abs(v[i]) + a * s; env[i] = (float)s * 1.4f; }
                s = 0;
                for (int i = v.Length - 1; i >= 0; i--) { s = (1 - a) * env[i] + a * s; env[i] = (float)s; }
                return env;
            }

            /// <summary>
            /// A filtered copy for loudness comparison: two 300 Hz high-pass passes, then a 5 kHz
            /// low-pass.
            /// </summary>
            private static float[] Band(float[] v, int sr)
            {
                var b = (float[])v.Clone();
                HighCut(b, sr, 300f); HighCut(b, sr, 300f); Low(b, sr, 5000f);
                return b;
            }

            private static float Peak(float[] v)
            {
                float p = 0;
                for (int i = 0; i < v.Length; i++) { float a = Math.Abs(v[i]); if (a > p) p = a; }
                return p;
            }

            /// <summary>
            /// Splits the signal into 20 ms windows and averages the power of those within 30 dB of
            /// the loudest, so pauses do not lower the result. A trailing partial window is
            /// ignored, and input shorter than one window gives 0.
            /// </summary>
            private static float ActiveRms(float[] v, int sr)
            {
                int w = Math.Max(1, sr / 50);
                int wins = v.Length / w;
                if (wins == 0) return 0f;
                var pw = new double[wins];
                double pk = 0;
                for (int k = 0; k < wins; k++)
                {
                    double s = 0;
                    for (int i = k * w; i < (k + 1) * w; i++) s += v[i] * v[i];
                    pw[k] = s / w;
                    if (pw[k] > pk) pk = pw[k];
                }
                double sum = 0; int cnt = 0;
                for (int k = 0; k < wins; k++) if (pw[k] > pk * 0.001) { sum += pw[k]; cnt++; }
                return cnt > 0 ? (float)Math.Sqrt(sum / cnt) : 0f;
            }
        }

        // ------------------------------------------------------------------ public

        public static Treat Table(string form, float apeDeeper, float apeSize, float snakeS, float snakeHiss)
        {
            var t = new Treat { form = form };
            switch (form)
            {
                case "APE":
                {
                    float sz = Math.Max(0f, Math.Min(1f, apeSize));
                    t.semis = -Math.Max(0f, Math.Min(12f, apeDeeper));
                    t.formant = -1f;
                    t.body = 0.60f * sz;
                    t.growl = 0.22f; t.growlHz = 24f;
                    t.presence = 0.35f;
                    t.chest = 0.15f + 0.20f * sz;
                    t.space = sz;
                    t.near = 40f;
                    break;
                }
                case "SNAKE":
                {
                    float hiss = Math.Max(0f, Math.Min(1f, snakeHiss));
                    t.semis = -2f;
                    t.body = 0.10f;
                    t.sStretch = Math.Max(1f, Math.Min(3f, snakeS));
                    t.sHiss = hiss;
                    t.hiss = 0.20f + 0.50f * hiss;
                    t.presence = 0.30f;
                    t.space = 0.30f;
                    t.near = 16f;
                    t.level = 0.90f;
                    break;
                }
                case "CAT":
                    t.semis = -3f; t.formant = -0.5f;
                    t.body = 0.25f; t.growl = 0.30f; t.growlHz = 30f;
                    t.presence = 0.30f; t.chest = 0.15f; t.space = 0.45f; t.near = 25f;
                    break;
                case "WOLF":
                    t.semis = -2f; t.formant = -0.5f;
                    t.body = 0.20f; t.growl = 0.30f; t.growlHz = 38f;
                    t.rasp = 0.12f;
                    t.presence = 0.30f; t.space = 0.45f; t.near = 25f;
                    break;
                case "BEAR":
                    t.semis = -5f; t.formant = -1.5f;
                    t.body = 0.45f; t.growl = 0.32f; t.growlHz = 20f;
                    t.presence = 0.30f; t.chest = 0.30f; t.space = 0.55f; t.near = 30f;
                    break;
                case "EAGLE":
                    t.semis = -1.5f;
                    t.body = 0.10f; t.rasp = 0.35f; t.hiss = 0.06f;
                    t.presence = 0.35f; t.space = 0.60f; t.near = 30f;
                    break;
                case "ELEPHANT":
                    t.semis = -5f; t.formant = -1.5f;
                    t.body = 0.55f; t.growl = 0.15f; t.growlHz = 16f;
                    t.chest = 0.35f; t.presence = 0.30f; t.space = 0.65f; t.near = 40f;
                    break;
                case "CROCODILE":
                    t.semis = -4f; t.formant = -1f;
                    t.body = 0.35f; t.growl = 0.18f; t.growlHz = 12f;
                    t.wet = 0.45f;
                    t.presence = 0.25f; t.chest = 0.25f; t.space = 0.35f; t.near = 25f;
                    // Only CROCODILE lowers the fixed playback low-pass; the others keep the 22000
                    // default.
                    t.lowpass = 3600f;
                    break;
                case "MEGALODON":
                    t.semis = -4f; t.formant = -1f;
                    t.body = 0.45f; t.growl = 0.10f; t.growlHz = 14f;
                    t.presence = 0.35f; t.chest = 0.30f; t.space = 0.55f; t.near = 40f;
                    // Only MEGALODON enables the underwater filtering in WantCut.
                    t.water = true;
                    break;
                default:
                    t.semis = -3f; t.formant = -0.5f;
                    t.body = 0.30f; t.presence = 0.30f; t.chest = 0.20f; t.space = 0.50f; t.near = 30f;
                    break;
            }
            return t;
        }

        /// <summary>
        /// Null means play untreated: either no form was given or the global switch is off.
        /// </summary>
        public static Treat For(string form)
        {
            if (string.IsNullOrEmpty(form) || !On) return null;
            return Table(form, ApeDeeper, ApeSize, SnakeS, SnakeHiss);
        }

        /// <summary>
        /// Sets who Say voices: where the sound comes from, which form, and optionally how far
        /// under water the mouth is. An empty form is stored as null, meaning the recorded voice.
        /// </summary>
        public static void Speaker(Func<Vector3> from, string form, Func<float> mouthUnder = null)
        {
            _from = from;
            _form = string.IsNullOrEmpty(form) ? null : form;
            _mouthUnder = mouthUnder;
        }

        public static string Form
        {
            get { return _form; }
        }

        /// <summary>
        /// True while the single source is playing anything, including film lines.
        /// </summary>
        public static bool Busy
        {
            get { return _it != null && _it._src != null && _it._src.isPlaying; }
        }

        /// <summary>
        /// Returns Busy when a cutscene, the source, a subtitle, death or a title card blocks
        /// speech. It returns Missing when the recording isn't there. When a treated clip isn't
        /// cached it queues one and returns Wait, so the caller tries again later. When something
        /// plays, other sound effects are lowered for the clip's length plus 0.25 s and the
        /// subtitle is timed to the clip.
        /// </summary>
        public static Said Say(string line, string who, string text)
        {
            if (SwingCutscene.Playing || Busy || SwingSubtitle.Up || SwingPlayerDamage.Dead || SwingTitleCard.Silent)
                return Said.Busy;
            var raw = Raw(line);
            if (raw == null) return Said.Missing;
            var t = For(_form);
            var clip = t == null ? raw : Ready(line, t);
            if (clip == null)
            {
                Prepare(line, _form);
                // Reached only when a treatment exists. A job under this key means rendering is
                // under way.
                if (_jobs.ContainsKey(KeyOf(line, t))) return Said.Wait;
                // Nothing could be queued (samples unreadable or not loaded yet), so the line
                // plays untreated this time.
                clip = raw;
                t = null;
            }
            // It creates the instance if needed, so it is null only if creation failed.
            var it = It;
            if (it == null) return Said.Busy;
            it.Play(clip, t, false, _from, line);
            SwingSfx.UnderVoice(clip.length + 0.25f);
            SwingSubtitle.Say(who, text, clip.length, false);
            Log("\"" + text + "\" (" + line + (t != null ? ", as the " + t.form.ToLowerInvariant() : ", his own voice") + ")");
            return Said.Said;
        }

        /// <summary>
        /// Renders the treated clip synchronously on the calling thread if it isn't cached, then
        /// plays it at once with no busy checks, replacing whatever was playing.
        /// </summary>
        public static void Film(string line, string form, Func<Vector3> from)
        {
            var raw = Raw(line);
            if (raw == null) return;
            var t = For(form);
            var clip = t == null ? raw : Ready(line, t, true);
            var it = It;
            if (clip == null || it == null) return;
            it.Play(clip, t, true, from, line);
            Log("in a film: " + line + (t != null ? ", as the " + t.form.ToLowerInvariant() : ", his own voice"));
        }

        /// <summary>
        /// The treated length if the clip is cached, else an estimate. A 10 s line at sStretch 1.7
        /// estimates 10·1.042 + 0.05 = 10.47 s.
        /// </summary>
        public static float Length(string line, string form)
        {
            var raw = Raw(line);
            if (raw == null) return 0f;
            var t = For(form);
            if (t == null) return raw.length;
            var clip = Ready(line, t);
            if (clip != null) return clip.length;
            return raw.length * (1f + 0.06f * Mathf.Max(0f, t.sStretch - 1f)) + 0.05f;
        }

        /// <summary>
        /// Also records a miss in the 20-second cooldown.
        /// </summary>
        public static bool Exists(string line)
        {
            return Raw(line) != null;
        }

        public static void Stop()
        {
            if (_it != null && _it._src != null) _it._src.Stop();
        }

        private static void Log(string s)
        {
            Debug.Log("[SWING] the man's voice · " + s);
        }

        /// <summary>
        /// Clears the static caches and state before the first scene loads, so nothing carries over
        /// between play sessions when the domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
            _from = null;
            _mouthUnder = null;
            _form = null;
            _made.Clear();
            _madeOrder.Clear();
            _jobs.Clear();
            _missingAt.Clear();
            _told.Clear();
            _hear = null;
            _hearBoth = false;
        }

        /// <summary>
        /// Creates the instance on a new object that survives scene loads. AddComponent runs Awake,
        /// which also sets _it.
        /// </summary>
        private static SwingGiantVoice It
        {
            get
            {
                if (_it != null) return _it;
                var go = new GameObject("~SwingGiantVoice (the man's voice)");
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingGiantVoice>();
                return _it;
            }
        }

        /// <summary>
        /// A miss is remembered for 20 seconds, so callers polling every frame don't reload from
        /// Resources each time. tell = false still records the miss but doesn't log it.
        /// </summary>
        private static AudioClip Raw(string line, bool tell = true)
        {
            if (string.IsNullOrEmpty(line)) return null;
            float at;
            if (_missingAt.TryGetValue(line, out at) && Time.unscaledTime - at < 20f) return null;
            var clip = Resources.Load<AudioClip>("VO/" + line);
            if (clip == null)
            {
                _missingAt[line] = Time.unscaledTime;
                if (tell && _told.Add(line))
                    Log("no VO/" + line + " yet: the line is skipped till it's voiced");
                return null;
            }
            _missingAt.Remove(line);
            return clip;
        }

        private static string KeyOf(string line, Treat t)
        {
            return line + "#" + t.Key();
        }

        /// <summary>
        /// A cache hit is moved to the recent end of the order. Without now, a miss returns null.
        /// With now, it renders synchronously, and samples that can't be read return the raw clip
        /// untreated.
        /// </summary>
        private static AudioClip Ready(string line, Treat t, bool now = false)
        {
            string key = KeyOf(line, t);
            AudioClip made;
            if (_made.TryGetValue(key, out made) && made != null)
            {
                _madeOrder.Remove(key);
                _madeOrder.Add(key);
                return made;
            }
            if (!now) return null;
            var raw = Raw(line);
            if (raw == null) return null;
            float[] mono;
            if (!Mono(raw, out mono)) return raw;
            var got = Dsp.Run(mono, raw.frequency, t, Seed(line));
            return Keep(key, line, t, got, raw.frequency);
        }

        /// <summary>
        /// Queues at most one render per line and form key, skipping keys already cached or in
        /// flight. Enabling the instance lets Update collect the result.
        /// </summary>
        public static void Prepare(string line, string form)
        {
            var t = For(form);
            if (t == null) return;
            string key = KeyOf(line, t);
            if (_made.ContainsKey(key) || _jobs.ContainsKey(key)) return;
            var raw = Raw(line, false);
            if (raw == null) return;
            float[] mono;
            if (!Mono(raw, out mono)) return;
            var job = new Job { key = key, line = line, mono = mono, sr = raw.frequency, t = t };
            _jobs[key] = job;
            It.enabled = true;
            ThreadPool.QueueUserWorkItem(_ => Work(job));
        }

        /// <summary>
        /// Runs on a pool thread. An exception is stored as a message, and done is set either way
        /// so the job always leaves the queue.
        /// </summary>
        private static void Work(Job j)
        {
            try
            {
                j.got = Dsp.Run(j.mono, j.sr, j.t, Seed(j.line));
            }
            catch (Exception e)
            {
                j.err = e.GetType().Name + ": " + e.Message;
            }
            j.done = true;
        }

        /// <summary>
        /// Loads the audio data if needed, reads the interleaved samples, and averages the channels
        /// into one. It returns false when the data isn't loaded or can't be read.
        /// </summary>
        private static bool Mono(AudioClip raw, out float[] mono)
        {
            mono = null;
            if (raw.loadState != AudioDataLoadState.Loaded)
            {
                raw.LoadAudioData();
                if (raw.loadState != AudioDataLoadState.Loaded) return false;
            }
            int ch = Mathf.Max(1, raw.channels);
            int len = raw.samples;
            var all = new float[len * ch];
            if (!raw.GetData(all, 0))
            {
                if (_told.Add("#read " + raw.name))
                    Log("VO/" + raw.name + "'s samples can't be read (its import's load type must be Decompress On Load): it plays as his own voice");
                return false;
            }
            mono = new float[len];
            for (int i = 0; i < len; i++)
            {
                float s = 0f;
                for (int c = 0; c < ch; c++) s += all[i * ch + c];
                mono[i] = s / ch;
            }
            return true;
        }

        /// <summary>
        /// A 32-bit FNV-1a style hash over the line's characters, so each line always gets the same
        /// random texture.
        /// </summary>
        private static int Seed(string s)
        {
            int h = unchecked((int)2166136261);
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619;
            return h;
        }

        /// <summary>
        /// Stores a finished render unless a live clip already holds the key, then trims the cache
        /// from oldest to newest. Any clip assigned to the source is skipped, so the cache can stay
        /// above the cap while it plays. After a removal, i steps back so the next key isn't
        /// skipped.
        /// </summary>
        private static AudioClip Keep(string key, string line, Treat t, float[] got, int sr)
        {
            if (got == null || got.Length == 0) return null;
            AudioClip have;
            if (_made.TryGetValue(key, out have) && have != null) return have;
            // A mono clip at the source's sample rate, created on the main thread; Keep is called
            // from Update or Ready.
            var clip = AudioClip.Create(line + " (as the " + t.form.ToLowerInvariant() + ")", got.Length, 1, sr, false);
            clip.SetData(got, 0);
            _made[key] = clip;
            _madeOrder.Remove(key);
            _madeOrder.Add(key);
            for (int i = 0; i < _madeOrder.Count && _madeOrder.Count > MadeMost; i++)
            {
                string k = _madeOrder[i];
                AudioClip old;
                bool playing = _made.TryGetValue(k, out old) && old != null
                               && _it != null && _it._src != null && _it._src.clip == old;
                if (playing) continue;
                if (old != null) Destroy(old);
                _made.Remove(k);
                _madeOrder.RemoveAt(i);
                i--;
            }
            return clip;
        }

        /// <summary>
        /// Also registers an instance added by other means as the single one.
        /// </summary>
        private void Awake()
        {
            _it = this;
            useGUILayout = false;
        }

        /// <summary>
        /// Adds the source and filters once. Filters run in component order, so the chain is
        /// low-pass, then chorus, then reverb; each starts disabled or neutral.
        /// </summary>
        private void Build()
        {
            if (_src != null) return;
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = false;
            _src.dopplerLevel = 0f;
            _src.priority = 0;
            _src.rolloffMode = AudioRolloffMode.Linear;
            _lp = gameObject.AddComponent<AudioLowPassFilter>();
            _lp.cutoffFrequency = 22000f;
            _lp.lowpassResonanceQ = 1f;
            _lp.enabled = false;
            _water = gameObject.AddComponent<AudioChorusFilter>();
            _water.dryMix = 1f;
            _water.wetMix1 = 0f;
            _water.wetMix2 = 0f;
            _water.wetMix3 = 0f;
            _water.delay = 14f;
            _water.rate = 0.6f;
            _water.depth = 0.22f;
            _water.enabled = false;
            _verb = gameObject.AddComponent<AudioReverbFilter>();
            _verb.reverbPreset = AudioReverbPreset.User;
            _verb.enabled = false;
        }

        /// <summary>
        /// Sets spatial feel from the treatment, maps space onto the reverb, snaps the filters to
        /// their targets, moves the source, and restarts it with the new clip. A different line
        /// clears the forced-underwater flag from a preview.
        /// </summary>
        private void Play(AudioClip c, Treat t, bool film, Func<Vector3> from, string line)
        {
            Build();
            if (line != _hear) _hearBoth = false;
            _t = t;
            _film = film;
            _at = from;
            bool treated = t != null;
            // Film lines are mostly non-positional (0.15), treated lines half-way (0.55), and the
            // recorded voice more positional (0.75).
            _src.spatialBlend = film ? 0.15f : treated ? 0.55f : 0.75f;
            _src.spread = treated ? 140f : 60f;
            _src.minDistance = treated ? t.near : 12f;
            // Linear roll-off reaches silence at ten times near; for APE that is 40 and 400 units.
            _src.maxDistance = treated ? t.near * 10f : 160f;
            _src.pitch = 1f;
            _src.bypassListenerEffects = false;
            if (treated && t.space > 0.01f)
            {
                float sp = Mathf.Clamp01(t.space);
                _verb.reverbPreset = AudioReverbPreset.User;
                _verb.dryLevel = 0f;
                // space 0.7 gives room −1030 and decay 2.65 s; space at or below 0.01 turns the
                // reverb off.
                _verb.room = Mathf.Lerp(-1800f, -700f, sp);
                _verb.roomHF = -1400f;
                _verb.roomLF = 0f;
                _verb.decayTime = Mathf.Lerp(0.9f, 3.4f, sp);
                _verb.decayHFRatio = 0.45f;
                _verb.reflectionsLevel = Mathf.Lerp(-2600f, -1200f, sp);
                _verb.reflectionsDelay = 0.025f;
                _verb.reverbLevel = Mathf.Lerp(-2400f, -500f, sp);
                _verb.reverbDelay = 0.045f;
                _verb.hfReference = 4000f;
                _verb.lfReference = 250f;
                _verb.diffusion = 100f;
                _verb.density = 100f;
                _verb.enabled = true;
            }
            else
            {
                _verb.enabled = false;
            }
            // Gets fresh targets, then Apply(true) jumps straight to them instead of easing from
            // the last line's values.
            _cut = WantCut(out _wet, out _gain);
            Apply(true);
            _src.transform.position = Where();
            _src.Stop();
            _src.clip = c;
            _src.Play();
        }

        private Vector3 Where()
        {
            if (_at != null) return _at();
            var cam = Camera.main;
            return cam != null ? cam.transform.position : transform.position;
        }

        /// <summary>
        /// Returns the target cutoff and sets target chorus and gain. Untreated lines get no
        /// filtering. For water forms: mouth and ear both under gives a cutoff set by SharkClearer
        /// plus full chorus; mouth under only gives 480 Hz at 0.8 gain; otherwise the preset
        /// low-pass.
        /// </summary>
        private float WantCut(out float wet, out float gain)
        {
            wet = 0f;
            gain = 1f;
            if (_t == null) return 22000f;
            float cut = _t.lowpass;
            if (_t.water && (_mouthUnder != null || _hearBoth))
            {
                // The 2f stands in for the mouth depth during a forced preview, so the 0.3 test
                // passes without calling _mouthUnder.
                bool mouthUnder = (_hearBoth ? 2f : _mouthUnder()) > 0.3f;
                bool earUnder = _hearBoth || SwingUnderwater.Under;
                if (mouthUnder && earUnder)
                {
                    cut = Mathf.Exp(Mathf.Lerp(Mathf.Log(480f), Mathf.Log(22000f), Mathf.Clamp01(SharkClearer)));
                    wet = 1f;
                }
                else if (mouthUnder)
                {
                    cut = 480f;
                    gain = 0.8f;
                }
            }
            return Mathf.Min(cut, 22000f);
        }

        /// <summary>
        /// Eases toward the targets with k = 1 − e^(−5·dt), about 0.08 per frame at 60 fps. The
        /// cutoff moves in log frequency from at least 100 Hz. The low-pass is disabled above 21
        /// kHz and the chorus below 0.02. Listener-effect bypass follows the target, not the eased
        /// value.
        /// </summary>
        private void Apply(bool snap)
        {
            if (_src == null) return;
            float wet, gain;
            float cut = WantCut(out wet, out gain);
            float k = snap ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 5f);
            // Working in log frequency makes the sweep even in pitch, so 480 Hz to 22 kHz doesn't
            // rush through the lows.
            _cut = Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(100f, _cut)), Mathf.Log(cut), k));
            _wet = Mathf.Lerp(_wet, wet, k);
            _gain = Mathf.Lerp(_gain, gain, k);
            _lp.cutoffFrequency = _cut;
            _lp.enabled = _cut < 21000f;
            _water.enabled = _wet > 0.02f;
            if (_water.enabled)
            {
                _water.wetMix1 = 0.35f * _wet;
                _water.dryMix = 1f - 0.2f * _wet;
            }
            _src.bypassListenerEffects = wet > 0.5f;
            _src.volume = Mathf.Clamp01((_t != null ? _t.level : 1f) * _gain);
        }

        /// <summary>
        /// Finished jobs are collected first and removed afterwards, because a dictionary can't be
        /// changed while it is being enumerated. Results become clips here, on the main thread.
        /// </summary>
        private void Update()
        {
            if (_jobs.Count > 0)
            {
                List<string> done = null;
                foreach (var kv in _jobs)
                {
                    if (!kv.Value.done) continue;
                    if (done == null) done = new List<string>(4);
                    done.Add(kv.Key);
                }
                if (done != null)
                {
                    foreach (var key in done)
                    {
                        var job = _jobs[key];
                        _jobs.Remove(key);
                        if (job.err != null)
                            Log(job.line + " as the " + job.t.form.ToLowerInvariant() + " couldn't be made (" + job.err + "): it's skipped as that form");
                        else
                            Keep(key, job.line, job.t, job.got, job.sr);
                    }
                }
            }
            StepHear();
        }

        /// <summary>
        /// Stops non-film lines when a cutscene is playing; otherwise keeps the source on its
        /// speaker and eases the filters.
        /// </summary>
        private void LateUpdate()
        {
            if (_src == null || !_src.isPlaying) return;
            if (!_film && SwingCutscene.Playing)
            {
                _src.Stop();
                return;
            }
            _src.transform.position = Where();
            Apply(false);
        }

        private void OnDestroy()
        {
            if (_it == this) _it = null;
        }

        /// <summary>
        /// Previews a line for testing. It takes the first voiced entry of tryFirst, or a fixed
        /// fallback line and text, and places the sound 30 units ahead of the camera on the
        /// horizontal and 10 up. It queues the render in the form picked by HearAs and lets
        /// StepHear play it within six seconds.
        /// </summary>
        public static void DevHear(bool colonel, string[] tryFirst)
        {
            string line = null;
            string text;
            if (tryFirst != null)
            {
                foreach (var l in tryFirst)
                {
                    if (!string.IsNullOrEmpty(l) && Resources.Load<AudioClip>("VO/" + l) != null)
                    {
                        line = l;
                        break;
                    }
                }
            }
            if (line == null)
            {
                line = colonel ? "ch2_colonel_3" : "dam_blue_advised";
                text = colonel
                    ? "The man in the submarine has been building something under our noses for six years. The dam was just the start."
                    : "Be advised — he's been exposed. His strength, his senses, his abilities... will be unpredictable.";
            }
            else
            {
                text = SwingStoryApex.ManText(line);
            }
            if (Resources.Load<AudioClip>("VO/" + line) == null)
            {
                SwingCompass.Say("NONE OF HIS LINES IS VOICED", SwingUI.Ink, 3f);
                return;
            }
            var cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : Vector3.forward;
            fwd.y = 0f;
            // Looking straight down or up leaves almost no horizontal direction, so world forward
            // is used instead.
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            _hearAt = (cam != null ? cam.transform.position : Vector3.zero) + fwd * 30f + Vector3.up * 10f;
            _hearForm = HearAs >= 0 && HearAs < Forms.Length ? Forms[HearAs] : null;
            _hear = line;
            _hearWho = colonel ? "THE COLONEL" : "THE SHARK MAN";
            _hearText = text;
            _hearUntil = Time.unscaledTime + 6f;
            Prepare(line, _hearForm);
            Log("hear it: " + line + (_hearForm != null ? " as the " + _hearForm.ToLowerInvariant() : " in his own voice"));
            It.enabled = true;
        }

        /// <summary>
        /// Runs every Update while a preview is pending. It gives up after the deadline or if the
        /// recording is gone, and otherwise plays as soon as Ready finds the clip. A water form is
        /// previewed as if speaker and listener were both under.
        /// </summary>
        private void StepHear()
        {
            if (_hear == null) return;
            if (Time.unscaledTime > _hearUntil)
            {
                Log("hear it: " + _hear + " wasn't made in time");
                _hear = null;
                return;
            }
            var t = For(_hearForm);
            var raw = Raw(_hear);
            if (raw == null)
            {
                _hear = null;
                return;
            }
            var clip = t == null ? raw : Ready(_hear, t);
            if (clip == null) return;
            // A local copy, so the position delegate keeps this fixed point even if a later
            // preview changes _hearAt.
            Vector3 at = _hearAt;
            _hearBoth = t != null && t.water;
            Play(clip, t, false, () => at, _hear);
            SwingSubtitle.Say(_hearWho, _hearText, clip.length, false);
            _hear = null;
        }
    }
}
