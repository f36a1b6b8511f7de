/*
 * Shows a single shared on-screen prompt that dims the screen, brackets a world point and shows a
 * key to press, and slows the game clock while it is up. Hold fills in the text and marker and
 * starts the prompt. Release takes it down. The clock is taken over only when no other code holds
 * it, and it is handed back only if it still holds this component's value. Update lets the prompt
 * go after a time cap. OnGUI draws a fade-in over the first quarter second.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A stop-and-show prompt: slows the clock, marks a point in the world
    /// and shows the key to press.
    /// </summary>
    public sealed class SwingStopShow : MonoBehaviour
    {
        /// <summary>
        /// Slow is the clock override this prompt writes, Cap is the number of seconds before an
        /// automatic release, and In is the fade-in length in seconds.
        /// </summary>
        private const float Slow = 0.02f, Cap = 20f, In = 0.25f;

        private static SwingStopShow _it;
        /// <summary>
        /// The instance is created on first use and kept across scene loads.
        /// </summary>
        private static SwingStopShow It
        {
            get
            {
                if (_it == null)
                {
                    var g = new GameObject("~SwingStopShow");
                    DontDestroyOnLoad(g);
                    _it = g.AddComponent<SwingStopShow>();
                }
                return _it;
            }
        }
        /// <summary>
        /// Clearing the static reference at subsystem registration stops a destroyed instance from
        /// a previous play session being reused when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        /// <summary>True while the prompt is up.</summary>
        public static bool Holding => _it != null && _it._on;

        private string _key, _what, _sub;
        private System.Func<Vector3?> _mark;
        private float _at = -99f;
        /// <summary>
        /// _clock is true only while this prompt is the one that set SwingSpiderSense.Override.
        /// </summary>
        private bool _on, _clock;

        public static void Hold(string key, string what, string sub,
            System.Func<Vector3?> mark)
        {
            var s = It;
            s._key = key; s._what = what; s._sub = sub; s._mark = mark;
            // A repeated Hold while the prompt is up only swaps the text and marker, so the fade
            // and the 20 s cap are not restarted.
            if (!s._on) { s._on = true; s._at = Time.unscaledTime; }
            // A negative Override means no one holds the clock; a cutscene or director also keeps
            // the clock untouched.
            if (!s._clock && SwingSpiderSense.Override < 0f
                && !SwingCutscene.Playing && !SwingDirector.On)
            {
                SwingSpiderSense.Override = Slow;
                s._clock = true;
            }
            Debug.Log($"[SWING] stop and show · {what} ({key})"
                + (s._clock ? "" : " · the clock is someone else's: no stop"));
        }

        public static void Release(string why)
        {
            if (_it == null || !_it._on) return;
            _it._on = false;
            if (_it._clock)
            {
                _it._clock = false;
                // Override is reset only if it still equals Slow, so a value written by other code
                // afterwards is left alone.
                if (Mathf.Approximately(SwingSpiderSense.Override, Slow))
                    SwingSpiderSense.Override = -1f;
            }
            Debug.Log("[SWING] stop and show · let go: " + why
                + " after " + (Time.unscaledTime - _it._at).ToString("0.0") + " s");
        }

        private void Update()
        {
            if (_on && Time.unscaledTime - _at > Cap) Release("20 s with nothing done");
            // If other code has changed Override, ownership is dropped so a later Release does not
            // reset it.
            if (_clock && !Mathf.Approximately(SwingSpiderSense.Override, Slow)) _clock = false;
        }

        private void Awake() => useGUILayout = false;

        private void OnGUI()
        {
            if (!_on || Event.current.type != EventType.Repaint
                || SwingHomeScreen.HudSuppressed || SwingCutscene.Playing
                || SwingAbilityWheel.Open) return;
            GUI.depth = -38;
            float W = Screen.width, H = Screen.height, k = SwingUI.K;
            // The value a rises from 0 to 1 over In; for example, 0.125 s after Hold gives a = 0.5
            // and an overlay alpha of 0.21.
            float a = Mathf.Clamp01((Time.unscaledTime - _at) / In);
            SwingUI.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.42f * a));

            var m = _mark?.Invoke();
            var cam = Camera.main;
            if (m.HasValue && cam != null)
            {
                var s = cam.WorldToScreenPoint(m.Value);
                // Points behind the camera, or closer than 0.3 in depth, get no brackets.
                if (s.z > 0.3f)
                {
                    // Screen y counts from the bottom and GUI y from the top, hence the flip.
                    float mx = s.x, my = H - s.y;
                    float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 6f);
                    float reach = 70f * k * pulse;
                    float arm = 28f * k;
                    float thk = Mathf.Max(3f, 5f * k);
                    Color rk = new Color(SwingUI.SwingC.r, SwingUI.SwingC.g, SwingUI.SwingC.b, a);
                    // Each of the four corners draws an L whose arms point toward the centre; the
                    // pulse swings reach between about 64 and 76 times k.
                    for (int dx = -1; dx <= 1; dx += 2) for (int dy = -1; dy <= 1; dy += 2)
                    {
                        float x = mx + dx * reach, y = my + dy * reach;
                        SwingUI.Fill(new Rect(dx < 0 ? x : x - arm, y - thk * 0.5f,
                            arm, thk), rk);
                        SwingUI.Fill(new Rect(x - thk * 0.5f,
                            dy < 0 ? y : y - arm, thk, arm), rk);
                    }
                }
            }
            SwingUI.HintLine(H * 0.36f, _what, SwingUI.Ink, a, 64f);
            if (!string.IsNullOrEmpty(_sub))
                SwingUI.HintLine(H * 0.36f + 74f * k, _sub, SwingUI.SwingC, a, 28f);
            float keyW = SwingGlyph.PromptSize(SwingAsk.Named(_key, "")).x;
            var keyRect = new Rect(W * 0.5f - keyW * 0.5f,
                H * 0.62f + 15f * SwingUI.K - SwingGlyph.PromptSize(
                    SwingAsk.Named(_key, "")).y * 0.5f,
                keyW, SwingGlyph.PromptSize(SwingAsk.Named(_key, "")).y);
            // The y of the rectangle that Block returns, minus keyRect.y, sets the vertical offset
            // for the prompt. EndBlock below closes this block.
            float keyBottom = SwingHud.Block(keyRect,
                SwingHud.Id("stopshow.key")).y - keyRect.y;
            SwingUI.Prompt(W * 0.5f, H * 0.62f + keyBottom, _key, "", SwingUI.SwingC);
            SwingHud.EndBlock();
        }
    }
}
