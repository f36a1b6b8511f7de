using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The light fixtures' numbers and the two falloff laws: the source scene's (inverse power
    /// with a smooth cutoff at the range) and the engine's point light (an inverse square that
    /// reaches zero at the range). Fixtures carry their range in source units and find the
    /// intensity that keeps their brightness when their range changes.
    /// </summary>
    public static class SwingLightRig
    {
        private const float U = 6.76f;
        // Fixtures are matched at this share of their range.
        private const float MatchAt = 0.25f;

        public sealed class Fixture
        {
            public readonly float RangeSource;
            private readonly float _intensity;

            public Fixture(float rangeSource, float intensity) { RangeSource = rangeSource; _intensity = intensity; }

            public float RangeMetres => RangeSource / U;

            public float Intensity(float scale) => _intensity * scale;

            /// <summary>The intensity that gives, at a quarter of this fixture's own range, the
            /// brightness it gives there with its own range and intensity.</summary>
            public float FullIntensityForRange(float rangeSource)
            {
                float d = RangeSource * MatchAt / U, r = Mathf.Max(0.01f, rangeSource / U);
                return _intensity * UnityAttenuation(d, RangeMetres) / Mathf.Max(1e-4f, UnityAttenuation(d, r));
            }
        }

        public static readonly Fixture Lamp = new Fixture(16f * U, 2.2f);
        public static readonly Fixture Sign = new Fixture(120f, 1.6f);
        public static readonly Fixture SignTimesSquare = new Fixture(120f, 2.6f);

        /// <summary>The source scene's falloff: 1/d^decay, smoothly cut to zero at the range.</summary>
        public static float ThreeAttenuation(float distance, float range, float decay)
        {
            float f = 1f / Mathf.Max(Mathf.Pow(distance, decay), 0.01f);
            if (range > 0f)
            {
                float q = distance / range;
                float cut = Mathf.Clamp01(1f - q * q * q * q);
                f *= cut * cut;
            }
            return f;
        }

        /// <summary>The engine's point light falloff: 1/(1 + 25 (d/r)²), faded out near the range.</summary>
        public static float UnityAttenuation(float distance, float range)
        {
            if (range <= 0f || distance >= range) return 0f;
            float q = distance / range;
            return 1f / (1f + 25f * q * q) * Mathf.Clamp01((1f - q) * 5f);
        }

        /// <summary>Lights needed at once so every source in reach of a place can be lit: the
        /// most sources whose ranges overlap any one source's.</summary>
        public static int RequiredSlots(List<Vector3> sources, float rangeSource)
        {
            float reach2 = 4f * rangeSource * rangeSource;
            int most = 0;
            for (int i = 0; i < sources.Count; i++)
            {
                int n = 0;
                for (int j = 0; j < sources.Count; j++)
                    if ((sources[j] - sources[i]).sqrMagnitude <= reach2) n++;
                if (n > most) most = n;
            }
            return most;
        }
    }
}
