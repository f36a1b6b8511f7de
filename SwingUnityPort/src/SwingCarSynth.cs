using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The in-car engine sound, built in code (no asset file), driven by the car's state,
    /// gear shifts and thumps. The most recently awakened instance is the live one: it notes
    /// its shift and thump events for the replay and can be posed during playback.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingCarSynth : MonoBehaviour
    {
        SwingCarSynthCore _core;
        static SwingCarSynth _live;
        SwingCarSoundState _state;
        bool _has;
        bool _posed;
        bool _pauseWas;

        void Awake()
        {
            // At least 8000 is passed even if the reported output rate is lower.
            _core = new SwingCarSynthCore(Mathf.Max(8000, AudioSettings.outputSampleRate));
            _live = this;
        }

        public void Set(SwingCarSoundState s)
        {
            _state = s;
            _has = true;
            // While posed the core follows PoseSet only; the target is still stored for PoseEnd.
            if (!_posed && _core != null) _core.Set(s);
        }

        public void Shift()
        {
            // Only the live instance records events, so the replay sees one engine's shifts and
            // thumps.
            if (_live == this) SwingReplay.NoteEngineEvent(1, 0f);
            if (!_posed && _core != null) _core.Shift();
        }

        public void Thump(float strength)
        {
            if (_live == this) SwingReplay.NoteEngineEvent(2, strength);
            if (!_posed && _core != null) _core.Thump(strength);
        }

        /// <summary>The single live engine's current target, for playback posing. False when none / no data.</summary>
        public static bool State(out SwingCarSoundState s)
        {
            SwingCarSynth m = _live;
            if (m == null || !m._has) { s = default; return false; }
            s = m._state;
            return true;
        }

        public static void PoseBegin()
        {
            SwingCarSynth m = _live;
            // A second PoseBegin is ignored so the saved pause flag is not overwritten with the
            // forced value.
            if (m == null || m._posed) return;
            m._posed = true;
            AudioSource a = m.GetComponent<AudioSource>();
            // The old flag is saved so PoseEnd can restore it; forcing it on keeps the engine
            // audible while the listener is paused during playback.
            if (a != null) { m._pauseWas = a.ignoreListenerPause; a.ignoreListenerPause = true; }
        }

        public static void PoseSet(SwingCarSoundState s)
        {
            SwingCarSynth m = _live;
            if (m != null && m._posed && m._core != null) m._core.Set(s);
        }

        public static void PoseShift()
        {
            SwingCarSynth m = _live;
            if (m != null && m._posed && m._core != null) m._core.Shift();
        }

        public static void PoseThump(float k)
        {
            SwingCarSynth m = _live;
            if (m != null && m._posed && m._core != null) m._core.Thump(k);
        }

        public static void PoseEnd()
        {
            SwingCarSynth m = _live;
            if (m == null || !m._posed) return;
            m._posed = false;
            AudioSource a = m.GetComponent<AudioSource>();
            if (a != null) a.ignoreListenerPause = m._pauseWas;
            // Live updates were held back while posed, so the last target from Set is reapplied to
            // drop the pose.
            if (m._has && m._core != null) m._core.Set(m._state);
        }

        /// <summary>
        /// Runs on the audio thread; _core is copied to a local so the null check and Render use
        /// the same reference.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            SwingCarSynthCore core = _core;
            if (core != null) core.Render(data, channels);
        }
    }
}
