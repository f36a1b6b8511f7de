using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE TITLE CARD — one surface for every full-screen change of place, so a title word can never
    /// stand over a game still drawn.
    ///
    /// The cut comes down, the kicker, heading and line fade in, the work runs under the black, the
    /// words hold, step away, and only then does the cut lift. Outside a room the game is frozen and
    /// the audio paused for as long as the cut owns the screen.
    ///
    /// The three words are drawn with SwingType caps: KICKER (32) over HEADING (96) over LINE (32),
    /// the heading stepping down to 72 and then 54 when it would not fit the width, all centred
    /// around the middle of the screen.
    /// </summary>
    public sealed class SwingTitleCard : MonoBehaviour
    {
        /// How long the words hold once the work has landed.
        public const float Hold = 1.6f;

        /// A shorter hold, for a visit with little of its own to say.
        public const float ShortHold = 0.9f;

        // The motions: the cut comes down, the words come in, the hold has a ceiling,
        // and the words step away before the cut lifts.
        private const float Down = 0.28f;
        private const float WordsIn = 0.30f;
        private const float MaxHold = 12f;
        private const float Free = 0.40f;   // the cut steps away before the words do

        // A frame shorter than SmoothFrame counts as smooth; SmoothRun of them in a row
        // let the card move on.
        private const float SmoothFrame = 0.07f;
        private const int SmoothRun = 4;

        // The ceiling on the words stepping away, for a frame rate that never steadies.
        const float MaxFree = 4f;

        // The cut's lift, and the alpha of the kicker and line.
        const float Out = 0.6f;

        private static SwingTitleCard _it;
        private static Phase _phase;
        private static string _kicker, _title, _line;
        private static Action _work;
        private static float _black;         // 0..1: the cut
        private static float _words;         // 0..1: KICKER + TITLE + LINE stepping in
        private static float _pt;             // paced time — each step capped at 0.1 s
        private static float _real;
        // How long the cut holds its words once the work is done.
        private static float _hold;
        // The cut draws twice before the work runs.
        private static int _drawn;
        private static int _smooth;
        private static bool _frozen;
        private static bool _muted;
        private static bool _audioWas;

        private enum Phase { Off, Down, Held, Free, Out }

        // Nothing carries over from a previous play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _phase = Phase.Off; _work = null;
                                      _black = _words = 0f; _frozen = _muted = false;
                                      SwingSpiderSense.Carded = false; }
        // Up while any part of the cut can still be seen.
        public static bool Up => _phase != Phase.Off;

        // The cut is all the way down.
        public static bool Black => _phase != Phase.Off && _black >= 0.999f;

        // The game's audio is paused under the cut.
        public static bool Silent => _muted;

        /// Brings the cut down, runs the work under the black and holds the words for
        /// <paramref name="hold"/> seconds before lifting.
        public static void Cut(string kicker, string title, string line, Action work, float hold = Hold)
        {
            if (work == null) return;
            if (_it == null)
            {
                var go = new GameObject("~SwingTitleCard");
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingTitleCard>();
            }
            _kicker = kicker; _title = title; _line = line; _work = work; _hold = hold;
            // A cut already on screen keeps its current black and words, so a second call mid-lift
            // or mid-hold comes back down from where it stands rather than flashing to clear.
            if (_phase == Phase.Off) { _black = _words = 0f; }   // else ride the cut down on its own line
            // Only a fresh phase resets the clocks and draw count; a call during Down keeps its
            // progress, so repeated calls never stall the descent.
            if (_phase != Phase.Down)
            {
                _phase = Phase.Down; _pt = _real = 0f; _drawn = _smooth = 0;
            }
            // Inside a room the game is never frozen; the cut only covers the screen there.
            if (!SwingNet.InRoom)
            {
                // Freeze the game under the cut until the words are released,
                // SpiderSense included.
                _frozen = true;
                SwingSpiderSense.Carded = true;
                Time.timeScale = 0f;
            }
            _it.enabled = true;
        }

        private void Awake() { useGUILayout = false; }

        private void Update()
        {
            // The component disables itself when idle, and Cut enables it again.
            if (_phase == Phase.Off) { enabled = false; return; }
            float dt = Time.unscaledDeltaTime;
            // A long frame counts at most a tenth of a second.
            float step = Mathf.Min(dt, 0.1f);
            _pt += step;
            // The real clock is uncapped, so MaxHold and MaxFree measure wall time even when steps
            // are capped.
            _real += dt;
            switch (_phase)
            {
                case Phase.Down:
                    _black = Mathf.MoveTowards(_black, 1f, step / Down);
                    if (_black >= 1f)
                    {
                        // The game goes quiet behind the cut, so the words land over silence.
                        if (!_muted) { _muted = true; _audioWas = AudioListener.pause; AudioListener.pause = true; }
                        _words = Mathf.MoveTowards(_words, 1f, step / WordsIn);
                        // The work runs no earlier than the second frame with the words fully in,
                        // so a screen is never swapped under a partly drawn cut.
                        if (_words >= 1f
                            // Draw twice first, so every surface has seen the freeze.
                            && ++_drawn >= 2)
                        {
                            // The work lands over the black; a throw inside it is logged and
                            // swallowed — the cut must still reveal.
                            Action work = _work; _work = null;
                            try { work?.Invoke(); }
                            catch (Exception e) { Debug.LogException(e); }
                            // From here both clocks count the hold from the moment the work
                            // landed.
                            _phase = Phase.Held; _pt = _real = 0f; _smooth = 0;
                        }
                    }
                    break;
                case Phase.Held:
                    _smooth = dt < SmoothFrame ? _smooth + 1 : 0;
                    // The hold needs its seconds and four smooth frames in a row, unless twelve
                    // real seconds have passed; any frame of 0.07 s or more resets the run.
                    if ((_pt >= _hold && _smooth >= SmoothRun) || _real >= MaxHold)
                    {
                        Debug.Log($"[SWING] title card · {_title}: held {_real:0.0} s"
                            + (_real >= MaxHold ? " (its longest: the game was still being set)" : ""));
                        // Freeze and mute end here, while the black is still fully down, so the
                        // game is running again before the words leave.
                        Release();
                        // The words step away first; the cut holds behind them until they are gone.
                        _phase = Phase.Free; _pt = _real = 0f; _smooth = 0;
                    }
                    break;
                case Phase.Free:
                    // The cut goes only once the words are gone and the frame rate has steadied,
                    // or the step away has taken far too long.
                    _words = Mathf.MoveTowards(_words, 0f, step / Free);
                    _smooth = dt < SmoothFrame ? _smooth + 1 : 0;
                    if ((_pt >= Free && _smooth >= SmoothRun) || _real >= MaxFree)
                    {
                        // The words may not be at zero when the ceiling fires; Out zeroes them at
                        // once.
                        _phase = Phase.Out; _pt = 0f;
                    }
                    break;
                case Phase.Out:
                    _words = 0f;   // never let a title overlay its own lift
                    _black = Mathf.MoveTowards(_black, 0f, step / Out);
                    // The component turns itself off once the black is clear, which runs OnDisable
                    // with the phase already Off, so nothing is released twice.
                    if (_black <= 0f) { _phase = Phase.Off; enabled = false; }
                    break;
            }
        }

        private void LateUpdate()
        {
            // Keep the game frozen while the cut owns it.
            if (_frozen) Time.timeScale = 0f;
        }

        // Let go — hand the SpiderSense and the audio back to the game.
        private static void Release()
        {
            if (_frozen) { _frozen = false; SwingSpiderSense.Carded = false; }
            if (_muted) { _muted = false; AudioListener.pause = _audioWas; }
        }

        private void OnDisable()
        {
            if (_phase == Phase.Off) return;
            // Release clears _frozen, so it is copied first to decide below whether the time scale
            // must be restored.
            bool frozen = _frozen;      // Release zeroes it; this needs to remember
            Release();

            // Ended mid-cut: undo the freeze this card set, so the game is not left frozen.
            if (frozen && Mathf.Approximately(Time.timeScale, 0f)) Time.timeScale = 1f;

            _phase = Phase.Off; _work = null; _black = _words = 0f;
        }

        private void OnGUI()
        {
            if (_phase == Phase.Off || _black <= 0.003f) return;
            // A low depth draws the card over other IMGUI surfaces.
            GUI.depth = -2000;
            // Layout events are skipped; with useGUILayout off, only the repaint draws.
            if (Event.current.type != EventType.Repaint) return;
            Paint(_kicker, _title, _line, _words, new Color(0f, 0f, 0f, _black));
        }

        /// The card itself, public so it can be repainted over any screen: a ground fill, then the
        /// kicker, heading and line centred around the middle of the screen.
        public static void Paint(string kicker, string title, string line, float words, Color ground)
        {
            if (!SwingInk.Painting) return;
            // k scales authored pixels to the screen; the text sizes passed to SwingType are left
            // unscaled.
            float k = SwingUI.K;                              // one authored pixel
            float W = Screen.width, H = Screen.height;
            float w = Mathf.Clamp01(words);
            if (ground.a > 0.003f) SwingInk.Fill(new Rect(0, 0, W, H), ground);
            if (w <= 0.003f || string.IsNullOrEmpty(title)) return;

            // The heading fits the card: 96 while it fits, then 72, then 54.
            float maxW = W - 2f * (SwingHud.Margin + 80f * k);
            float headingPx = 96f;
            if (SwingType.CapsWidth(title, headingPx) > maxW) headingPx = 72f;
            if (SwingType.CapsWidth(title, headingPx) > maxW) headingPx = 54f;

            // Example: a 96 px heading gives a gap of 34.56 px at k = 1, so the kicker and line
            // spread further from a larger heading.
            float gap = headingPx * 0.36f * k;
            // The middle is rounded to a whole pixel so the text does not sit on half pixels.
            float halfY = Mathf.Round(H * 0.5f);
            // Out doubles here as the 0.6 alpha ceiling of kicker and line, so they stay dimmer
            // than the heading.
            Color ink = new Color(1f, 1f, 1f, Out * w);
            if (!string.IsNullOrEmpty(kicker))
                SwingType.Caps(new Rect(0, halfY - gap - 30f * k - 44f * k, W, 44f * k), kicker,
                    32f, ink, TextAnchor.MiddleCenter);
            SwingType.Caps(new Rect(0, halfY - 90f * k, W, 180f * k), title,
                headingPx, new Color(1f, 1f, 1f, w), TextAnchor.MiddleCenter);
            if (!string.IsNullOrEmpty(line))
                // A line too wide for the card steps down a size.
                SwingType.Caps(new Rect(0, halfY + gap + 30f * k, W, 44f * k), line,
                    SwingType.CapsWidth(line, 32f) > maxW ? 27f : 32f, ink, TextAnchor.MiddleCenter);
        }
    }
}
