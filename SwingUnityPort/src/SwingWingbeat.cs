using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Wingbeat cycle. phase may exceed 1 turn; cos/sin take the fractional remainder.
    /// Down-stroke is 55% of the cycle with cos(π·t/0.55); rest is 45% with π + π·(t-0.55)/0.45.
    /// </summary>
    public struct SwingWingbeat
    {
        public float phase, beat, rate, amp, mid;
        private float _beatV, _rateV, _ampV, _midV;
        private bool _set;
        public float lead;
        public const float Down = 0.55f;

        // outputs of the last Step()
        public float lift, flex, bend, push;

        /// <summary>
        /// Ease toward the target state and return the wing outputs at the current phase:
        /// lift (incidence in the units of midDeg/ampDeg, mid + amp·cos blended from glide by beat), plus flex, bend and push.
        /// </summary>
        public void Step(float dt, bool beating, float hz, float ampDeg, float midDeg, float glide, float ease = 0.09f)
        {
            // First Step after Hold (or construction) snaps to the targets with zero velocities,
            // so nothing eases in from stale values.
            if (!_set)
            {
                _set = true;
                rate = hz; amp = ampDeg; mid = midDeg; beat = beating ? 1 : 0;
                _beatV = _rateV = _ampV = _midV = 0;
            }
            if (dt > 0)
            {
                // Re-phase only when the beat has almost fully faded and amp is large enough that
                // dividing by it is meaningful.
                if (beating && beat < 0.02f && amp > 1f)
                {
                    // re-join at the same incidence the wings hold while folded (no pop on power-on)
                    float x = Mathf.Clamp((glide - mid) / amp, -1, 1);
                    // Acos(x)/π maps the folded incidence back to down-stroke time, so
                    // cos(π·t/0.55) reproduces it. With glide=mid, x=0, giving t=0.275. The clamp
                    // on lead caps the skip-ahead at 0.2 turn.
                    phase = Mathf.Floor(phase) + Down * Mathf.Acos(x) / Mathf.PI + Mathf.Clamp(lead, 0f, 0.2f);
                }
                // Spin-up (0.05 s) is faster than fold-down (0.13 s). The clamp stops SmoothDamp
                // overshoot from pushing beat outside 0…1.
                beat = Mathf.Clamp01(Mathf.SmoothDamp(beat, beating ? 1f : 0f, ref _beatV, beating ? 0.05f : 0.13f, float.PositiveInfinity, dt));
                rate = Mathf.SmoothDamp(rate, hz, ref _rateV, ease, float.PositiveInfinity, dt);
                amp = Mathf.SmoothDamp(amp, ampDeg, ref _ampV, ease, float.PositiveInfinity, dt);
                mid = Mathf.SmoothDamp(mid, midDeg, ref _midV, ease, float.PositiveInfinity, dt);
                // Phase freezes while folded, so the re-join above starts from a stable turn
                // count.
                if (beat > 0.001f) phase += Mathf.Max(0f, rate) * dt;
                if (phase > 4096f) phase -= Mathf.Floor(phase); // keep sin/cos argument small without moving the phase by a visible amount
            }
            float t = phase - Mathf.Floor(phase);
            // Both branches give s=π at t=0.55 and s=2π at t=1, so the angle is continuous across
            // the two strokes.
            float s = t < Down ? Mathf.PI * t / Down : Mathf.PI + Mathf.PI * (t - Down) / 0.45f;
            float c = Mathf.Cos(s), n = Mathf.Sin(s);
            lift = Mathf.Lerp(glide, mid + amp * c, beat);
            // Bend is nonzero only in the up-stroke half (s in π…2π), and push only in the
            // down-stroke half.
            bend = s > Mathf.PI ? n * n : 0f;
            flex = bend * beat;
            push = s < Mathf.PI ? n * beat : 0f;
        }

        /// <summary>cos of the wing elevation at the phase this wingbeat was at `behind` seconds ago</summary>
        public float Elev(float behind)
        {
            float t = phase - behind * Mathf.Max(0f, rate);
            t -= Mathf.Floor(t);
            return Mathf.Cos(t < Down ? Mathf.PI * t / Down : Mathf.PI + Mathf.PI * (t - Down) / 0.45f);
        }

        /// <summary>Drive the wingbeat from the animation dial while the bird is live: x = wings-down 0…1,
        /// xv = dx/dt; bend on the upstroke, push on the down-stroke.</summary>
        public void Drive(float x, float xv, float v0, float ampDeg, float midDeg, float glide, float active)
        {
            _set = true; amp = ampDeg; mid = midDeg; beat = Mathf.Clamp01(active);
            x = Mathf.Clamp01(x);
            float ang = Mathf.PI * x, c = Mathf.Cos(ang), n = Mathf.Sin(ang);
            // Maps the dial onto the down-stroke only (t 0…0.55) and keeps the whole turns, so
            // Step resumes from here.
            phase = Mathf.Floor(phase) + Down * x;
            // The 0.1 floor keeps a zero or tiny v0 from blowing up the ratio.
            float up = Mathf.Clamp01(-xv / Mathf.Max(0.1f, v0));
            float dn = Mathf.Clamp01(xv / Mathf.Max(0.1f, v0));
            lift = Mathf.Lerp(glide, mid + amp * c, beat);
            bend = up * (0.35f + 0.65f * n * n); flex = bend * beat;
            push = dn * Mathf.Max(0.3f, n) * beat;
        }

        public void Hold(float phase0) { _set = false; phase = phase0; beat = 0f; lift = 0f; flex = 0f; bend = 0f; push = 0f; }
    }
}
