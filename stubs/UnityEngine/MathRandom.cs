// Stand-in for the Unity engine (not Unity): Random, a seeded xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        // Fixed start seed so a run repeats exactly.
        static uint s0 = 0x12345678u, s1 = 0x9ABCDEF1u, s2 = 0x0F1E2D3Cu, s3 = 0x4B5A6978u;

        static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Uniform in [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + (long)(NextUInt() % (ulong)((long)maxExclusive - minInclusive)));
            }
            return (int)(minInclusive - (long)(NextUInt() % (ulong)((long)minInclusive - maxExclusive)));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float a = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(value);
                return new Vector2(r * MathF.Cos(a), r * MathF.Sin(a));
            }
        }

        // Uniformly distributed unit quaternion (three uniform numbers mapped onto the 3-sphere).

        // Uniformly distributed unit quaternion (three uniform numbers mapped onto the 3-sphere).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = Range(0f, 2f * MathF.PI), u3 = Range(0f, 2f * MathF.PI);
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return Quaternion.Normalize(new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3)));
            }
        }

    }
}
