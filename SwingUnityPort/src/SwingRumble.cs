/*
 * Queues vibration pulses in a shared static list and plays them on the current gamepad. The first
 * Pulse creates a hidden persistent host. Each frame the host's Update sums every live pulse,
 * fades those with a decay tail, drops expired ones and sends the clamped sums to the two motors.
 * A flag sends one final zero when the last pulse ends or rumble is switched off, and nothing
 * while idle. The named helpers map game events to fixed pulse shapes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The pad's rumble: short pulses on the low (left, heavy) and high (right, light) motors.
    /// Live pulses are summed each frame (capped at 1) and sent to the pad; nothing while off.
    /// </summary>
    public sealed class SwingRumble : MonoBehaviour
    {
        /// <summary>Settings: vibration on, and the strength on a PlayStation pad.</summary>
        public static bool Enabled { get; set; } = true;
        public static float PsGain { get; set; } = 1f;

        /// <summary>
        /// Times are in unscaled seconds, and from already includes the delay, so a pulse can wait
        /// in the list before it starts.
        /// </summary>
        struct Buzz { public float low, high, from, to, decay; }

        static readonly List<Buzz> _buzz = new List<Buzz>();
        static SwingRumble _it;
        bool _running;

        static void Ensure()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingRumble") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingRumble>();
        }

        /// <summary>
        /// Also registers an instance that did not come through Ensure, so Ensure will not build a
        /// second host.
        /// </summary>
        void Awake() => _it = this;

        void OnDestroy()
        {
            if (_it == this) _it = null;
            // Stops both motors so they are not left running after the host goes away.
            Gamepad.current?.SetMotorSpeeds(0f, 0f);
        }

        /// <summary>
        /// A pulse of low and high motor strength for seconds, starting after delay; decay is the
        /// share of it (0..1) spent fading out at the end.
        /// </summary>
        public static void Pulse(float low, float high, float seconds, float decay = 0f, float delay = 0f)
        {
            if (!Enabled || seconds <= 0f) return;
            Ensure();
            // Unscaled time keeps pulses at their real length when the time scale is changed or
            // set to zero.
            float now = Time.unscaledTime + Mathf.Max(0f, delay);
            _buzz.Add(new Buzz { low = Mathf.Clamp01(low), high = Mathf.Clamp01(high), from = now, to = now + seconds, decay = Mathf.Clamp01(decay) });
        }

        void Update()
        {
            float now = Time.unscaledTime, low = 0f, high = 0f;
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = _buzz.Count - 1; i >= 0; i--)
            {
                Buzz b = _buzz[i];
                if (now >= b.to) { _buzz.RemoveAt(i); continue; }
                if (now < b.from) continue;
                // Example: seconds 0.2 and decay 0.5 give a 0.1 s fade. With 0.05 s left, k is
                // 0.5. Earlier the ratio exceeds 1 and clamps to full strength.
                float k = b.decay > 0f ? Mathf.Clamp01((b.to - now) / ((b.to - b.from) * b.decay)) : 1f;
                low += b.low * k;
                high += b.high * k;
            }
            // Pausing the AudioListener silences the motors too.
            bool on = Enabled && AudioListener.pause == false && (low > 0f || high > 0f);
            if (!on && !_running) return;
            float g = SwingPrompt.PlayStation ? PsGain : 1f;
            Gamepad.current?.SetMotorSpeeds(on ? Mathf.Clamp01(low * g) : 0f, on ? Mathf.Clamp01(high * g) : 0f);
            _running = on;
        }

        public static void Shot(SwingGunner.Weapon w)
        {
            switch (w)
            {
                case SwingGunner.Weapon.Shotgun: Pulse(0.8f, 0.6f, 0.16f, 0.5f); break;
                case SwingGunner.Weapon.Sniper: Pulse(0.9f, 0.5f, 0.2f, 0.6f); break;
                case SwingGunner.Weapon.Rifle: Pulse(0.35f, 0.45f, 0.07f); break;
                case SwingGunner.Weapon.Dart: Pulse(0.1f, 0.3f, 0.05f); break;
                default: Pulse(0.3f, 0.5f, 0.08f); break;
            }
        }

        public static void Slam() => Pulse(1f, 0.7f, 0.35f, 0.6f);
        public static void Strike(bool heavy) => Pulse(heavy ? 0.7f : 0.35f, heavy ? 0.6f : 0.4f, heavy ? 0.2f : 0.1f, 0.5f);
        public static void Zap(bool left, bool hit) => Pulse(left ? 0.5f : 0.2f, left ? 0.2f : 0.5f, hit ? 0.18f : 0.1f, 0.4f);
        /// <summary>
        /// Example: amount 10 gives 0.5 on the low motor, and amounts of 35 or more reach 1.
        /// </summary>
        public static void Wound(float amount) => Pulse(Mathf.Clamp01(0.3f + amount * 0.02f), 0.4f, 0.18f, 0.5f);
        public static void Death() => Pulse(1f, 0.4f, 0.8f, 0.7f);
        public static void Catch() => Pulse(0.25f, 0.2f, 0.08f);
        public static void WebShot(bool left) => Pulse(left ? 0.2f : 0.08f, left ? 0.08f : 0.2f, 0.06f);
        public static void WebCatch(bool left) => Pulse(left ? 0.35f : 0.15f, left ? 0.15f : 0.35f, 0.1f, 0.5f);
        public static void ClimbTopOut() => Pulse(0.3f, 0.2f, 0.12f, 0.5f);
    }
}
