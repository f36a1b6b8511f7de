/*
 * Runs a single persistent component, created after the first scene load, that teaches flips and
 * poses only once, as recorded in PlayerPrefs. Update finds the player motor and its air-tricks
 * component, then waits until Due reports the player is on the way home with SWING selected and
 * nothing else holds the controls. It then marks the lesson as told and steps through Flips, Poses
 * and Nice. Each step advances on the trick state read from SwingAirTricks or after 12 seconds,
 * and time counts only while Free holds. OnGUI draws the matching prompts on repaint events.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    // SwingFlipLesson — a one-time lesson on the way home with SWING selected:
    // first flips, then poses, then "NICE". Each step passes when done or after
    // ~12 seconds. Told once — PlayerPrefs ToldKey.
    public sealed class SwingFlipLesson : MonoBehaviour
    {
        public const string ToldKey = "swing.story.told.flips";
        private enum State { Off, Flips, Poses, Nice }

        private const float StepFor = 12f;
        private const float NiceFor = 1.6f;

        /// <summary>
        /// The one live instance, which Boot and Teaching read.
        /// </summary>
        private static SwingFlipLesson _it;
        private State _state;
        private float _t;
        private float _trickT;               // seconds in trick mode
        private static bool _mapRun;         // map launches: the lesson defers

        public static bool Teaching { get { return _it != null && _it._state != State.Off; } }

        /// <summary>
        /// Clears the statics at subsystem registration, so a play session without a domain reload
        /// starts with no instance and no deferred map run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _mapRun = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Prevents a second instance if Boot runs again while the first still exists.
            if (_it != null) return;
            var go = new GameObject("~SwingFlipLesson");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingFlipLesson>();
        }

        // A map launch: now is the wrong moment for the lesson.
        public static void MapRun() { _mapRun = true; }

        private void Awake() { useGUILayout = false; }

        private SwingPlayerMotor _motor;
        private SwingAirTricks _tricks;

        private void Update()
        {
            // Leaving the story clears the map-run deferral and halts any running step; the told
            // key was already set in Begin, so a halted lesson does not restart.
            if (!SwingSaveGame.InStory) { _mapRun = false; if (_state != State.Off) Stop("out of the story"); return; }
            // The motor search runs at most once a second; _lookedAt starts at -10, so the first
            // frame searches at once.
            if (_motor == null && Time.unscaledTime - _lookedAt > 1f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>(FindObjectsInactive.Exclude);
                if (_motor != null) _tricks = _motor.GetComponent<SwingAirTricks>();
            }
            if (_motor == null) return;
            if (_state == State.Off)
            {
                if (Due()) Begin();
                return;
            }
            // While Free fails, _t and _trickT stand still, so a menu or cutscene pauses the step
            // timers instead of running them out.
            if (!Free()) return;
            float dt = Time.unscaledDeltaTime;
            _t += dt;
            switch (_state)
            {
                case State.Flips:
                    // _trickT adds up all trick-mode time during the Flips step, not just one
                    // continuous stretch.
                    if (_tricks != null && _tricks.TrickModeActive) _trickT += dt;
                    if (Flipped()) { SwingSfx.HitConfirm(true); Debug.Log("[SWING] flip lesson · he flipped"); Go(State.Poses); }
                    else if (_t > StepFor) Go(State.Poses);
                    break;
                case State.Poses:
                    // A pose counts once PoseKind is non-zero and its blend passes 0.25.
                    if (_tricks != null && (int)_tricks.PoseKind != 0 && _tricks.PoseBlend > 0.25f) { SwingSfx.HitConfirm(true); Debug.Log("[SWING] flip lesson · he posed (" + _tricks.PoseKind + ")"); Go(State.Nice); }
                    else if (_t > StepFor) Go(State.Nice);
                    break;
                case State.Nice:
                    if (_t > NiceFor) Stop(null);
                    break;
            }
        }

        private bool Due()
        {
            if (!SwingStoryGuide.GoingHome || SwingSaveGame.Lent || _mapRun) return false;
            if (PlayerPrefs.GetInt(ToldKey, 0) == 1) return false;
            if (SwingAbilityWheel.SelectedName != "SWING") return false;
            if (SwingWheelLesson.Running || SwingPowerGrant.Surging || SwingSkydive.Running) return false;
            return Free();
        }

        // Nobody else's hand on the controls and no menu, cutscene or card up.
        private bool Free()
        {
            if (_motor == null || _motor.Seated) return false;
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingParachute.Holding) return false;
            if (SwingCutscene.Playing || SwingTitleCard.Up || SwingStoryGuide.Talking || SwingPlayerDamage.Dead || SwingSwim.Holding) return false;
            if (SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen || SwingHomeScreen.Active || SwingCharacterEditor.Active) return false;
            return true;
        }

        private bool Flipped()
        {
            // Passing needs trick mode on right now, plus either 0.45 s of accumulated trick time
            // or a pitch or cork beyond 2.4 radians (about 137 degrees) in either direction.
            if (_tricks == null || !_tricks.TrickModeActive) return false;
            // Held a moment, or tipped past a far arc on either axis.
            return _trickT > 0.45f || Mathf.Abs(_tricks.TrickPitchRadians) > 2.4f ||
                   Mathf.Abs(_tricks.TrickCorkRadians) > 2.4f;
        }

        private void Begin()
        {
            // The told key is written and saved before the first step, so quitting or leaving
            // mid-lesson still counts as told.
            PlayerPrefs.SetInt(ToldKey, 1);
            PlayerPrefs.Save();
            _trickT = 0f;
            Go(State.Flips);
            Debug.Log("[SWING] flip lesson · SWING in his hand on the way home: flips, then poses (" + (SwingPrompt.Pad ? "pad" : "keys") + ")");
        }

        /// <summary>
        /// Every step change restarts _t, which both the 12 s timeout and the OnGUI fade-in read.
        /// </summary>
        private void Go(State s) { _state = s; _t = 0f; }

        /// <summary>
        /// Leaves the told key set; a null reason adds nothing to the log line.
        /// </summary>
        private void Stop(string why)
        {
            _state = State.Off;
            Debug.Log("[SWING] flip lesson · done" + (why != null ? " (" + why + ")" : ""));
        }

        private float _lookedAt = -10f;

        // One or two prompts in a row share one HUD block; returns how far the
        // block was moved down.
        private static readonly int RowTag = SwingHud.Id("flip.lesson.row");

        /// <summary>
        /// Both prompts are centred vertically on y + 15 * K. With a second prompt, the block
        /// widens to run from the left prompt's left edge near cx - off to the right prompt's right
        /// edge near cx + off, and takes the taller of the two heights. key1 and key2 go to
        /// SwingAsk.Named as row names.
        /// </summary>
        private static float Row(float cx, float off, float y, string key1, string what1, string key2, string what2)
        {
            float s = SwingUI.K;
            Vector2 one = SwingGlyph.PromptSize(SwingAsk.Named(key1, SwingType.Clean(what1)));
            float left = key2 == null ? cx : cx - off;
            Rect block = new Rect(left - one.x * 0.5f, y + 15f * s - one.y * 0.5f, one.x, one.y);
            if (key2 != null)
            {
                Vector2 two = SwingGlyph.PromptSize(SwingAsk.Named(key2, SwingType.Clean(what2)));
                block = Rect.MinMaxRect(block.xMin, Mathf.Min(block.yMin, y + 15f * s - two.y * 0.5f),
                    cx + off + two.x * 0.5f, Mathf.Max(block.yMax, y + 15f * s + two.y * 0.5f));
            }
            return SwingHud.Block(block, RowTag).y - block.y;
        }

        private void OnGUI()
        {
            // Only Repaint events draw; every other OnGUI pass returns at once.
            if (_state == State.Off || Event.current.type != EventType.Repaint) return;
            if (!Free() || SwingHud.Now == SwingHud.Owner.Card) return;
            if (SwingSettingsMenu.MapShowing) return;
            float w = Screen.width, h = Screen.height, s = SwingUI.K;
            GUI.depth = -36;
            bool pad = SwingPrompt.Pad;
            // Prompts fade in over 0.25 s, and the key prompts appear once a passes 0.5, which is
            // 0.125 s into a step.
            float a = Mathf.Clamp01(_t / 0.25f);
            float y0 = h * 0.24f;
            switch (_state)
            {
                case State.Flips:
                    SwingUI.HintLine(y0, "IN THE AIR", SwingUI.Ink, a, 16f);
                    if (a > 0.5f) {
                        // With no second key, off is 0 and the block is centred on cx; the
                        // returned shift is added to the prompt's y so the prompt lands where
                        // SwingHud placed the block.
                        float y = Row(w * 0.5f, 0f, y0 + 50f * s, pad ? "D-PAD" : "ARROWS", "FLIP", null, null);
                        SwingUI.Prompt(w * 0.5f, y0 + 50f * s + y, pad ? "D-PAD" : "ARROWS", "FLIP", SwingUI.Ink);
                        SwingHud.EndBlock();
                    }
                    break;
                case State.Poses:
                    SwingUI.HintLine(y0, "IN THE AIR", SwingUI.Ink, a, 16f);
                    if (a > 0.5f) {
                        // The two prompts sit 170 * K on either side of centre.
                        float off = 170f * s;
                        float y = Row(w * 0.5f, off, y0 + 50f * s,
                            pad ? "RB + A" : "1", "TUCK", pad ? "RB + B" : "2", "ARCH");
                        SwingUI.Prompt(w * 0.5f - off, y0 + 50f * s + y, pad ? "RB + A" : "1", "TUCK", SwingUI.Ink);
                        SwingUI.Prompt(w * 0.5f + off, y0 + 50f * s + y, pad ? "RB + B" : "2", "ARCH", SwingUI.Ink);
                        SwingHud.EndBlock();
                    }
                    break;
                case State.Nice:
                    // Fades in over 0.15 s and out over the last 0.4 s. At _t = 1.4, (1.4 - 1.6 +
                    // 0.4) / 0.4 = 0.5 gives half alpha, reaching 0 at 1.6, when Update stops the
                    // lesson.
                    float fade = Mathf.Clamp01(_t / 0.15f) * (1f - Mathf.Clamp01((_t - NiceFor + 0.4f) / 0.4f));
                    SwingUI.Text(new Rect(0, y0, w, 44f * s), "NICE", 28f, new Color(SwingUI.GoodC.r, SwingUI.GoodC.g, SwingUI.GoodC.b, fade), TextAnchor.MiddleCenter, true);
                    break;
            }
        }
    }
}
