// Stand-in for the Unity engine (not Unity): AnimationCurve, Keyframe, Gradient and its keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// AnimationCurve keeps its keys sorted by time, and Evaluate blends the pair around the time
    /// with a cubic Hermite scaled by the keys' tangents. Gradient keeps separate colour and alpha
    /// key arrays, each sorted by time. Its Evaluate clamps time to 0..1, uses Segment to find the
    /// key pair and lerps linearly between them. With keys at 0 and 1, time 0.25 lands a quarter of
    /// the way from the first key to the second.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                    m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
                }
            }
        }

        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        // Inserts a key with a smooth tangent (slope across its neighbours); -1 when a key already sits at that time.
        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0)
            {
                SmoothTangents(index);
            }
            return index;
        }

        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time)
            {
                index++;
            }
            if (index < m_Keys.Count && m_Keys[index].time == key.time)
            {
                return -1;
            }
            m_Keys.Insert(index, key);
            return index;
        }

        void SmoothTangents(int index)
        {
            Keyframe k = m_Keys[index];
            Keyframe prev = index > 0 ? m_Keys[index - 1] : k;
            Keyframe next = index + 1 < m_Keys.Count ? m_Keys[index + 1] : k;
            float slope = next.time > prev.time ? (next.value - prev.value) / (next.time - prev.time) : 0f;
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }

        // Cubic Hermite between neighbouring keys; holds the end values outside the key range.
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            if (time >= m_Keys[n - 1].time)
            {
                return m_Keys[n - 1].value;
            }
            int i = 0;
            while (i < n - 2 && time >= m_Keys[i + 1].time)
            {
                i++;
            }
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = value == null ? Array.Empty<GradientColorKey>() : (GradientColorKey[])value.Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = value == null ? Array.Empty<GradientAlphaKey>() : (GradientAlphaKey[])value.Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                int i = Segment(n, k => m_ColorKeys[k].time, time, out float f);
                c = f <= 0f ? m_ColorKeys[i].color : Color.LerpUnclamped(m_ColorKeys[i].color, m_ColorKeys[i + 1].color, f);
            }
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                int i = Segment(m, k => m_AlphaKeys[k].time, time, out float f);
                c.a = f <= 0f ? m_AlphaKeys[i].alpha : Mathf.LerpUnclamped(m_AlphaKeys[i].alpha, m_AlphaKeys[i + 1].alpha, f);
            }
            else
            {
                c.a = 1f;
            }
            return c;
        }

        // Index of the key at or before time and the blend towards the next (0 past the ends).
        int Segment(int count, Func<int, float> timeOf, float time, out float f)
        {
            f = 0f;
            if (time <= timeOf(0))
            {
                return 0;
            }
            if (time >= timeOf(count - 1))
            {
                return count - 1;
            }
            int i = 0;
            while (i < count - 2 && time >= timeOf(i + 1))
            {
                i++;
            }
            float span = timeOf(i + 1) - timeOf(i);
            f = span > 0f ? (time - timeOf(i)) / span : 1f;
            return i;
        }
    }
}
