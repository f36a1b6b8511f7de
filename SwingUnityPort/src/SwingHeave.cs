/*
 * Static helpers that turn gait timing and motion into smooth offsets and weights. Girdle builds a
 * height curve over one cycle from two touchdowns, using Rise for flight arcs and DipFor for
 * contact dips. Band, Beats and MoveTime are easing and timing helpers. Give runs two springs
 * kicked by landings, and Ground smooths horizontal velocity into speed, acceleration and an
 * overrun score.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingHeave
    {
        /// <summary>
        /// Fractional part in [0,1), negatives included: Frac(−0.25) = 0.75.
        /// </summary>
        private static float Frac(float x)
        {
            return x - Mathf.Floor(x);
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// phase and touchdowns are in cycles, and each contact lasts stance. Contacts sink by a
        /// sine dip and flights rise by a 4s(1−s) arc, all on a base of −low·hip.
        /// </summary>
        public static float Girdle(float phase, float tdA, float tdB,
            float stance, float cycleT, float hip,
            float lo = 0.065f, float hi = 0.09f, float low = 0.008f, float deep = 0.055f)
        {
            stance = Mathf.Clamp(stance, 0.05f, 0.95f);
            float third = Frac(tdB - tdA);
            float b = low * hip;

            float fPlant, fSwing, f;
            // When one touchdown starts while the other is still down, the contacts merge into one
            // from the earlier touchdown and f = 0 marks it. Example: stance 0.6 and third 0.5
            // merge into 1.1; stance 0.3 and third 0.5 stay separate.
            if (third <= stance)       { fPlant = tdA; fSwing = third + stance; f = 0f; }
            else if (1f - third <= stance) { fPlant = tdB; fSwing = 1f - third + stance; f = 0f; }
            else                       { fPlant = tdA; fSwing = stance; f = stance; }

            if (f <= 0f)
            {
                // The merged contact covers nearly the whole cycle, leaving no flight, so the
                // result stays at −b.
                if (fSwing >= 0.995f) return -b;
                float fG = 1f - fSwing;
                float rG = Rise(fG * cycleT, hip, lo, hi);
                float u = Frac(phase - fPlant);
                if (u >= fSwing)
                {
                    float s0 = (u - fSwing) / fG;
                    // 4s(1−s) is 0 at both ends and 1 at s 0.5, so the flight peaks rG above the
                    // base.
                    return -b + rG * 4f * s0 * (1f - s0);
                }

                float dip = Mathf.Min(DipFor(rG, fG, rG, fG, fSwing), deep * hip);
                return -b - dip * Mathf.Sin(Mathf.PI * u / fSwing);
            }

            // Separate contacts run A stance, flight la, B stance, flight lb, all measured from
            // tdA.
            float la = third - stance, lb = 1f - third - stance;
            float ra = Rise(la * cycleT, hip, lo, hi);
            float rb = Rise(lb * cycleT, hip, lo, hi);
            float v = Frac(phase - fPlant);

            if (v < stance)
            {
                // The dip before each flight blends the arc that just ended with the one about to
                // start.
                float dip = Mathf.Min(DipFor(rb, lb, ra, la, stance), deep * hip);
                return -b - dip * Mathf.Sin(Mathf.PI * v / stance);
            }

            if (v < third)
            {
                float s1 = (v - stance) / Mathf.Max(1e-4f, la);
                return -b + ra * 4f * s1 * (1f - s1);
            }

            if (v < third + stance)
            {
                float dip = Mathf.Min(DipFor(ra, la, rb, lb, stance), deep * hip);
                return -b - dip * Mathf.Sin(Mathf.PI * (v - third) / stance);
            }

            {
                float s2 = (v - third - stance) / Mathf.Max(1e-4f, lb);
                return -b + rb * 4f * s2 * (1f - s2);
            }
        }

        /// <summary>
        /// Peak of a ballistic arc lasting the given seconds, g·t²/8, clamped to lo·hip..hi·hip and
        /// faded in over the first 0.08 s. Example: 0.2 s with hip 1 gives 0.049, raised to 0.065.
        /// </summary>
        public static float Rise(float seconds, float hip, float lo, float hi)
        {
            if (seconds <= 0.001f) return 0f;
            float depth = Mathf.Clamp(G * seconds * seconds / 8f, lo * hip, hi * hip);
            return depth * Smooth(seconds / 0.08f);
        }

        /// <summary>
        /// 4F/l is an arc's end slope; the dip's sine has end slope π·dip/len, so dip is chosen to
        /// match the mean of both neighbouring slopes.
        /// </summary>
        private static float DipFor(float Fin, float lin, float Fout, float lout, float len)
        {
            float ain = 4f * Fin / Mathf.Max(1e-3f, lin);
            float aout = 4f * Fout / Mathf.Max(1e-3f, lout);
            return 0.5f * (ain + aout) * len / Mathf.PI;
        }

        private const float G = 9.81f;

        /// <summary>
        /// Horizontal gap beyond 1.5, divided by a speed scale of at least 2. Example: 3.5 apart at
        /// speed 10 gives 2/5.5 ≈ 0.36.
        /// </summary>
        public static float Overrun(Vector3 left, Vector3 now, float speed)
        {
            Vector3 d = now - left; d.y = 0f;
            return Mathf.Max(0f, d.magnitude - 1.5f) / Mathf.Max(2f, 0.35f * speed + 2f);
        }

        /// <summary>
        /// w moves only when a bound passes it: it rises with up once fr passes upFrom and is
        /// pushed up by down after downFrom.
        /// </summary>
        public static float Band(float fr, float upFrom, float upTo,
            float downFrom, float downTo, ref float w)
        {
            float up = Smooth((fr - upFrom) / Mathf.Max(1e-3f, upTo - upFrom));
            float down = Smooth((fr - downFrom) / Mathf.Max(1e-3f, downTo - downFrom));
            w = Mathf.Clamp(w, down, up);
            return w;
        }

        /// <summary>
        /// Fifth root of size, never below 1: size 32 gives 2.
        /// </summary>
        public static float MoveTime(float size)
        {
            return Mathf.Pow(Mathf.Max(1f, size), 0.2f);
        }

        /// <summary>
        /// windK eases in over wind, hitK eases out cubically from wind to hit, followK eases from
        /// hit to hold, and on fades out from hold to end; all are 0 outside [0, end).
        /// </summary>
        public static void Beats(float t, float wind, float hit, float hold, float end,
            out float windK, out float hitK, out float followK, out float on)
        {
            if (t < 0f || t >= end) { windK = 0f; hitK = 0f; followK = 0f; on = 0f; return; }
            windK = Smooth(t / Mathf.Max(1e-3f, wind));
            float strike = Mathf.Clamp01((t - wind) / Mathf.Max(1e-3f, hit - wind));
            hitK = 1f - (1f - strike) * (1f - strike) * (1f - strike);
            followK = Smooth((t - hit) / Mathf.Max(1e-3f, hold - hit));
            on = 1f - Smooth((t - hold) / Mathf.Max(1e-3f, end - hold));
        }

        /// <summary>
        /// Springs fore and hind through SwingSpine.Spring; Land kicks fore at once and hind after
        /// a delay, both scaled by size.
        /// </summary>
        public sealed class Give
        {
            public float fore, hind;
            private float _fv, _hv, _kick, _kickIn;
            private float _size = 1f;

            public void Reset()
            {
                fore = hind = _fv = _hv = _kick = 0f;
                // −1 means no hind kick is pending.
                _kickIn = -1f;
            }

            public void Land(float downSpeed, float size)
            {
                _size = Mathf.Max(0.1f, size);
                float s = Mathf.Sqrt(_size);
                // Down speed is capped at 9·√size, then scaled by 0.7. Example: size 1 landing at
                // 12 adds 6.3 to fore's velocity and queues 5.36 for hind after 0.06 s.
                float v = Mathf.Clamp(downSpeed, 0f, 9f * s) * 0.7f;
                if (v <= 0f) return;
                _fv += v;
                _kick = Mathf.Max(_kick, 0.85f * v);
                _kickIn = 0.06f * s;
            }

            public void Step(float dt, float most)
            {
                if (dt <= 0f) return;
                if (_kickIn >= 0f)
                {
                    _kickIn -= dt;
                    if (_kickIn < 0f) { _hv += _kick; _kick = 0f; }
                }

                float s = Mathf.Sqrt(_size);
                // Larger size divides the rate by √size, so settling slows.
                SwingSpine.Spring(ref fore, ref _fv, 0f, 12f / s, 0.55f, dt);
                SwingSpine.Spring(ref hind, ref _hv, 0f, 11.5f / s, 0.55f, dt);
                // Caps each value at most and drops any further upward velocity.
                if (fore > most) { fore = most; _fv = Mathf.Min(_fv, 0f); }
                if (hind > most) { hind = most; _hv = Mathf.Min(_hv, 0f); }
            }
        }

        /// <summary>
        /// Smooths horizontal velocity and reports speed, its rate of change, and overrun for
        /// braking or turning beyond what brakeG and gripG allow.
        /// </summary>
        public sealed class Ground
        {
            public float speed, accel, overrun;
            public Vector3 vel;
            private Vector3 _velV;
            private float _accV, _speedWas;
            private bool _has;

            public void Step(Vector3 velocity, float dt, float brakeG, float gripG)
            {
                Vector3 now = new Vector3(velocity.x, 0f, velocity.z);
                // The first step, or a step with no time, only seeds the state.
                if (!_has || dt <= 0f)
                {
                    _has = true;
                    vel = now;
                    speed = now.magnitude;
                    _speedWas = speed;
                    accel = 0f;
                    overrun = 0f;
                    return;
                }

                Vector3 was = vel;
                vel = Vector3.SmoothDamp(vel, now, ref _velV, 0.05f, float.PositiveInfinity, dt);
                speed = vel.magnitude;
                float a = (speed - _speedWas) / dt;
                _speedWas = speed;
                accel = Mathf.SmoothDamp(accel, a, ref _accV, 0.05f, float.PositiveInfinity, dt);

                // Splits the raw change from the smoothed velocity into along (negative when
                // slowing) and across parts.
                Vector3 d = now - was;
                float along = was.sqrMagnitude > 1e-4f ? Vector3.Dot(d, was.normalized) : 0f;
                float across = (d - (was.sqrMagnitude > 1e-4f
                    ? was.normalized * along : Vector3.zero)).magnitude;
                float step = G * dt;
                // Only change beyond 2.5·g·dt times each limit counts, scaled down with speed.
                // Example: dt 0.02 with brakeG 1 allows about 0.49 of braking per step.
                float need = Mathf.Max(0f, -along - 2.5f * brakeG * step)
                    / Mathf.Max(1f, 0.35f * was.magnitude + 2f)
                    + Mathf.Max(0f, across - 2.5f * gripG * step)
                    / Mathf.Max(1f, 0.35f * was.magnitude + 2f);
                // Keeps the largest recent value, decaying by e^(−6·dt), about 11% per 0.02 s.
                overrun = Mathf.Max(need, overrun * Mathf.Exp(-dt * 6f));
            }

            public void Reset()
            {
                // The next Step reseeds from the velocity it is given.
                _has = false;
            }
        }
    }
}
