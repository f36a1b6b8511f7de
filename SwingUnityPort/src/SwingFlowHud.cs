/*
 * Shows the flow counter for the player motor outside the story and, until the player first flows,
 * a free-run prompt. Update finds the motor at most every half second and offers the hint while it
 * is still pending. Once FlowCount reaches 2, it passes a FLOW ×N header and the last move's name
 * to SwingHud, fading them near the end of the flow window. SwingAsk describes one prompt as pad
 * buttons, keyboard keys, gestures and a verb, built through static factories and And.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    // FLOW ×N — the HUD for SwingPlayerMotor's flow counter, plus a one-time
    // free-run hint for a player who has never flowed.
    public sealed class SwingFlowHud : MonoBehaviour
    {
        // Whether the counter is shown.
        public static bool Counter = true;

        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private string _head;
        private static bool _hintDone;
        /// <summary>
        /// Unscaled seconds spent grounded while the hint was on offer; after 20 the hint gives up.
        /// </summary>
        private float _hintOnFoot;

        // Set each frame the hint shows.
        public static bool Hinting { get; private set; }

        private void Update()
        {
            // Cleared first so it stays false on every frame that returns early.
            Hinting = false;
            // Suppressed while the pause menu or the HOME screen holds the frame.
            if (SwingHomeScreen.HudSuppressed || SwingPauseMenu.Up) return;
            // Inside the story nothing is shown here and the hint timer does not advance.
            if (SwingSaveGame.InStory) return;
            if (!_motor)
            {
                // _lookedAt starts at -10, so the first search happens on the first eligible
                // frame.
                if (Time.unscaledTime - _lookedAt < 0.5f) return;
                _lookedAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>(FindObjectsInactive.Exclude);
                if (!_motor) return;
                _input = _motor.GetComponent<SwingInput>();
            }
            if (!_hintDone) Hint();
            if (!_motor.FlowLive) return;
            int n = _motor.FlowCount;
            // A single move is not shown; the counter starts at ×2.
            if (n < 2) return;
            float idle = Time.time - _motor.FlowLastAt;
            // Full alpha until the last 0.5 s of the flow window, then a linear fall to zero; with
            // a 2 s window and 1.75 s idle, (2 - 1.75) / 0.5 = 0.5.
            float fade = Mathf.Clamp01((_motor.flowWindow - idle) / 0.5f);
            // The header string is rebuilt only when the count changes; _headCount starts at -1,
            // so the first count builds it.
            if (n != _headCount) { _headCount = n; _head = "FLOW ×" + SwingType.Int(n); }
            if (Counter) SwingHud.Flow(_head, SwingType.Upper(_motor.FlowLast), fade);
        }

        private void Hint()
        {
            // FlowLastAt stays negative until the first flow, so any recorded flow ends the hint
            // for good.
            if (_motor.FlowLastAt >= 0f) { _hintDone = true; return; }   // already flowed
            if (!SwingAbilityWheel.FreeRunEnabled) return;
            if (_input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)) return;
            if (!_motor.Grounded) return;
            _hintOnFoot += Time.unscaledDeltaTime;
            // Time here is unscaled, so the time scale does not change the 20 s limit.
            if (_hintOnFoot > 20f) { _hintDone = true; return; }
            // Tilt up on the left stick or W, joined by holding RT or left click; And pairs them
            // without setting plus.
            var ask = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "FREE RUN")
                .And(SwingBtn.RT, "LEFT CLICK", SwingGesture.Hold);
            SwingHud.Prompt(ask, SwingHud.Pri.Teach);
            Hinting = true;
        }

        private float _lookedAt = -10f;
        private int _headCount = -1;
    }

    // SwingAsk — a prompt: what one press does now, as button, key, gesture and
    // verb, for the pad and the keyboard alike.
    public struct SwingAsk
    {
        public SwingBtn pad, pad2;
        public string key, key2;
        public SwingGesture gesture, gesture2;
        public Vector2 dir, dir2;   // tilt direction (SwingGesture.Tilt hints)
        public string verb;
        public float hold01;
        public bool plus, either;   // plus: pressed together; either: whichever of the two
        public string row;          // row identity of a named ask
        /// <summary>
        /// Gestures and directions are not checked, so an ask carrying only a gesture still reads
        /// as None.
        /// </summary>
        public bool None { get { return pad == SwingBtn.None && pad2 == SwingBtn.None && string.IsNullOrEmpty(key) && string.IsNullOrEmpty(key2) && string.IsNullOrEmpty(verb) && string.IsNullOrEmpty(row); } }

        private static SwingAsk Make(SwingBtn pad, string key, string verb, SwingGesture g)
        {
            // Every factory sets hold01 to -1 rather than the struct default of 0.
            return new SwingAsk { pad = pad, key = key, verb = verb, gesture = g, hold01 = -1f };
        }
        public static SwingAsk Press(SwingBtn pad, string key, string verb)
        {
            return Make(pad, key, verb, SwingGesture.Press);
        }
        public static SwingAsk Hold(SwingBtn pad, string key, string verb, float hold01 = -1f)
        {
            // Built from Press and then switched to Hold, so it shares Make's other defaults.
            var a = Press(pad, key, verb);
            a.gesture = SwingGesture.Hold;
            a.hold01 = hold01;
            return a;
        }
        public static SwingAsk Tap(SwingBtn pad, string key, string verb)
        {
            return Make(pad, key, verb, SwingGesture.Tap);
        }
        public static SwingAsk DoubleTap(SwingBtn pad, string key, string verb)
        {
            return Make(pad, key, verb, SwingGesture.DoubleTap);
        }
        public static SwingAsk Release(SwingBtn pad, string key, string verb)
        {
            return Make(pad, key, verb, SwingGesture.Release);
        }

        public static SwingAsk Click(SwingBtn stick, string key, string verb)
        {
            return Make(stick, key, verb, SwingGesture.Click);
        }
        public static SwingAsk Tilt(SwingBtn stick, Vector2 dir, string key, string verb)
        {
            var a = Make(stick, key, verb, SwingGesture.Tilt);
            a.dir = dir;
            return a;
        }
        public static SwingAsk Together(SwingBtn a, SwingBtn b, string keyA, string keyB, string verb)
        {
            var x = Make(a, keyA, verb, SwingGesture.Press);
            x.pad2 = b;
            x.key2 = keyB;
            x.gesture2 = SwingGesture.Press;
            x.plus = true;
            return x;
        }
        /// <summary>
        /// Both inputs share the same gesture, which defaults to Press.
        /// </summary>
        public static SwingAsk Either(SwingBtn a, SwingBtn b, string keyA, string keyB, string verb, SwingGesture g = SwingGesture.Press)
        {
            var x = Make(a, keyA, verb, g);
            x.pad2 = b;
            x.key2 = keyB;
            x.gesture2 = g;
            x.either = true;
            return x;
        }
        /// <summary>
        /// Returns a changed copy, leaving the struct it was called on unchanged; plus is cleared,
        /// but either keeps its current value.
        /// </summary>
        public SwingAsk And(SwingBtn pad, string key, SwingGesture g, Vector2 dir = default)
        {
            var a = this;
            a.pad2 = pad;
            a.key2 = key;
            a.gesture2 = g;
            a.dir2 = dir;
            a.plus = false;
            return a;
        }

        // Words alone: a verb with no button or key.
        public static SwingAsk Words(string verb)
        {
            return new SwingAsk { verb = verb, hold01 = -1f };
        }

        // A named row's verb.
        public static SwingAsk Named(string row, string verb)
        {
            return new SwingAsk { row = row, verb = verb, hold01 = -1f };
        }

        // The common verbs with their pad buttons and keyboard keys.
        public static SwingAsk Interact(string verb) { return Press(SwingBtn.Y, "T", verb); }
        /// <summary>
        /// Like Interact above, each helper pairs one fixed pad button with one key and takes only
        /// the verb; Jump and Accept share A but use different keys.
        /// </summary>
        public static SwingAsk Jump(string verb) { return Press(SwingBtn.A, "SPACE", verb); }
        public static SwingAsk Accept(string verb) { return Press(SwingBtn.A, "ENTER", verb); }
        public static SwingAsk Back(string verb) { return Press(SwingBtn.B, "ESC", verb); }
        public static SwingAsk Fire(string verb) { return Press(SwingBtn.RT, "LEFT CLICK", verb); }
        public static SwingAsk Aim(string verb) { return Press(SwingBtn.LT, "RIGHT CLICK", verb); }
        public static SwingAsk Powers(string verb) { return Press(SwingBtn.LB, "TAB", verb); }
        public static SwingAsk Guns(string verb) { return Press(SwingBtn.RB, "ALT", verb); }
    }
}
