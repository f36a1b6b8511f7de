using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The coming and going of a plate that is stamped on and lifted off: a fade that rises while
    /// something is up and falls after it goes, and a slide that starts each showing a little low.
    /// Kept as a value in its owner's field and stepped once a frame.
    /// </summary>
    public struct SwingStamp
    {
        // Seconds to fade fully in, to fade fully out, and for the slide to settle (chosen).
        const float In = 0.18f, Out = 0.35f, SlideFor = 0.25f;

        float _t, _last, _shownAt;

        /// <summary>The plate's strength now (0 to 1), with on saying whether it is up.</summary>
        public float Step(bool on, float now)
        {
            float dt = _last > 0f ? Mathf.Max(0f, now - _last) : 0f;
            _last = now;
            // A showing that starts from nothing slides in afresh.
            if (on && _t <= 0.003f) _shownAt = now;
            _t = Mathf.MoveTowards(_t, on ? 1f : 0f, dt / (on ? In : Out));
            return _t;
        }

        /// <summary>How far the plate still sits below its place: 1 as it appears, 0 settled.</summary>
        public float Slide(float now)
        {
            float u = 1f - Mathf.Clamp01((now - _shownAt) / SlideFor);
            return u * u;
        }
    }
}
