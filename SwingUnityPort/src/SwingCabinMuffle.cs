using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// In-cabin muffle. While the driver view is active, the mix passing through this filter gets
    /// a low-pass that slides from 20 kHz down to 1 kHz and a gain cut to 0.6. Sources registered
    /// with Exempt bypass listener effects while the muffle is on.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingCabinMuffle : MonoBehaviour
    {
        /// <summary>
        /// Registered sources persist across scenes; destroyed ones are pruned in Update,
        /// duplicates are refused in Exempt.
        /// </summary>
        static readonly List<AudioSource> _inside = new List<AudioSource>(16);

        /// <summary>Muffle amount, 0 (open) to 1 (fully in the cabin).</summary>
        public static float K { get; private set; }
        public static bool On => K > 0.01f;

        float _rate = 48000f;
        volatile float _b0 = 1f, _b1, _b2, _a1, _a2, _gain = 1f;
        volatile bool _active;
        readonly float[] _z1 = new float[8], _z2 = new float[8];

        public static void Exempt(AudioSource s)
        {
            if (s != null && !_inside.Contains(s)) _inside.Add(s);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            K = 0f;
            _inside.Clear();
        }

        void Awake()
        {
            // Coefficients are computed against this rate; the floor of 8000 keeps the cutoff
            // clamp and the divisions sane if the reported rate is zero.
            _rate = Mathf.Max(8000, AudioSettings.outputSampleRate);
        }

        void Update()
        {
            bool inCabin = SwingDriver.Active && !SwingDriver.Exiting && SwingDriverCamera.Mode == 0 && !SwingCutscene.Playing;
            // Takes a third of a second to go fully in or out; unscaled time so pausing the game
            // does not freeze the muffle halfway.
            K = Mathf.MoveTowards(K, inCabin ? 1f : 0f, Time.unscaledDeltaTime * 3f);
            bool active = K > 0.01f;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _inside.Count - 1; i >= 0; i--)
            {
                var s = _inside[i];
                if (s == null) _inside.RemoveAt(i);
                else if (s.bypassListenerEffects != active) s.bypassListenerEffects = active;
            }

            // Butterworth low-pass (Q = 0.7071), cutoff swept on a log scale.
            float cutoff = Mathf.Min(Mathf.Exp(Mathf.Lerp(Mathf.Log(20000f), Mathf.Log(1000f), K)), _rate * 0.45f);
            // Example: K = 0.5 gives exp((ln 20000 + ln 1000) / 2), about 4472 Hz; the 0.45 x rate
            // clamp keeps the cutoff below Nyquist at low output rates.
            float w = 2f * Mathf.PI * cutoff / _rate;
            float cos = Mathf.Cos(w);
            float alpha = Mathf.Sin(w) / 1.4142f;
            float a0 = 1f + alpha;
            _b0 = (1f - cos) * 0.5f / a0;
            _b1 = (1f - cos) / a0;
            _b2 = (1f - cos) * 0.5f / a0;
            _a1 = -2f * cos / a0;
            _a2 = (1f - alpha) / a0;
            _gain = Mathf.Lerp(1f, 0.6f, K);
            // Written last, so the render thread sees fresh coefficients before it starts
            // filtering.
            _active = active;
        }

        /// <summary>Render thread. Transposed direct form II, up to eight channels.</summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            // Clearing the state while off means the filter restarts from silence instead of
            // replaying stale history when the muffle comes back on.
            if (!_active)
            {
                for (int i = 0; i < 8; i++) { _z1[i] = 0f; _z2[i] = 0f; }
                return;
            }
            // Snapshot once per buffer so a mid-buffer Update cannot mix old and new coefficients.
            float b0 = _b0, b1 = _b1, b2 = _b2, a1 = _a1, a2 = _a2, gain = _gain;
            // Channels beyond the eighth pass through unfiltered because there is state for only
            // eight.
            int ch = Mathf.Min(channels, 8);
            for (int n = 0; n < data.Length; n += channels)
            {
                for (int c = 0; c < ch; c++)
                {
                    float x = data[n + c];
                    float y = b0 * x + _z1[c];
                    _z1[c] = b1 * x - a1 * y + _z2[c];
                    _z2[c] = b2 * x - a2 * y;
                    data[n + c] = y * gain;
                }
            }
        }
    }
}
