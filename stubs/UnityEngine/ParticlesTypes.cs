// Stand-in for the Unity engine (not Unity): particle value types (MinMaxCurve, MinMaxGradient, Burst, Particle, EmitParams) and particle enums.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float curveMultiplier;
            internal float m_constantMin;
            internal float m_constantMax;
            internal AnimationCurve m_curveMin;
            internal AnimationCurve m_curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                curveMultiplier = 1f;
                m_constantMin = constant;
                m_constantMax = constant;
                m_curveMin = null;
                m_curveMax = null;
            }

            public MinMaxCurve(float min, float max) : this(max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                m_constantMin = min;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(0f)
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                m_curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this(0f)
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                m_curveMin = min;
                m_curveMax = max;
            }

            public AnimationCurve curve
            {
                get => m_curveMax;
                set => m_curveMax = value;
            }

            internal float Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return m_constantMin + (m_constantMax - m_constantMin) * lerp;
                    case ParticleSystemCurveMode.Curve:
                        return m_curveMax != null ? m_curveMax.Evaluate(time) * curveMultiplier : curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        float lo = m_curveMin != null ? m_curveMin.Evaluate(time) : 0f;
                        float hi = m_curveMax != null ? m_curveMax.Evaluate(time) : 0f;
                        return (lo + (hi - lo) * lerp) * curveMultiplier;
                    default:
                        return m_constantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal ParticleSystemGradientMode m_mode;
            internal Color m_colorMin;
            internal Color m_colorMax;
            internal Gradient m_gradientMin;
            internal Gradient m_gradientMax;

            public MinMaxGradient(Color color)
            {
                m_mode = ParticleSystemGradientMode.Color;
                m_colorMin = color;
                m_colorMax = color;
                m_gradientMin = null;
                m_gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max) : this(max)
            {
                m_mode = ParticleSystemGradientMode.TwoColors;
                m_colorMin = min;
            }

            public MinMaxGradient(Gradient gradient) : this(Color.white)
            {
                m_mode = ParticleSystemGradientMode.Gradient;
                m_gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this(Color.white)
            {
                m_mode = ParticleSystemGradientMode.TwoGradients;
                m_gradientMin = min;
                m_gradientMax = max;
            }

            internal Color Evaluate(float time, float lerp)
            {
                switch (m_mode)
                {
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(m_colorMin, m_colorMax, lerp);
                    case ParticleSystemGradientMode.Gradient:
                        return m_gradientMax != null ? m_gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.TwoGradients:
                        Color lo = m_gradientMin != null ? m_gradientMin.Evaluate(time) : Color.white;
                        Color hi = m_gradientMax != null ? m_gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(lo, hi, lerp);
                    default:
                        return m_colorMax;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            internal float m_time;
            internal MinMaxCurve m_count;
            internal int m_cycleCount;
            internal float m_repeatInterval;

            public Burst(float time, short minCount, short maxCount) : this(time, minCount, maxCount, 1, 0.01f)
            {
            }

            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                m_time = time;
                m_count = new MinMaxCurve(minCount, maxCount);
                m_cycleCount = cycleCount;
                m_repeatInterval = repeatInterval;
            }
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float remainingLifetime;
            public float startLifetime;
            public Color32 startColor;
            public uint randomSeed;
            internal float m_angularVelocity;
            public Vector3 startSize3D;
            public Vector3 rotation3D;
            internal int m_meshIndex;

            /// <summary>
            /// This returns only the stored velocity. Unity's total velocity also adds the velocity
            /// contributed by animated modules such as velocity over lifetime.
            /// </summary>
            public Vector3 totalVelocity => velocity;

            public float startSize
            {
                get => startSize3D.x;
                set => startSize3D = new Vector3(value, value, value);
            }

            public float rotation
            {
                get => rotation3D.z;
                set => rotation3D = new Vector3(0f, 0f, value);
            }

            public void SetMeshIndex(int index) => m_meshIndex = index;

            public Vector3 GetCurrentSize3D(ParticleSystem system)
            {
                SizeOverLifetimeModule sol = system.sizeOverLifetime;
                return sol.enabled ? startSize3D * sol.size.Evaluate(AgeFraction(), Lerp()) : startSize3D;
            }

            public Color32 GetCurrentColor(ParticleSystem system)
            {
                ColorOverLifetimeModule col = system.colorOverLifetime;
                return col.enabled ? (Color32)((Color)startColor * col.color.Evaluate(AgeFraction(), Lerp())) : startColor;
            }

            private float AgeFraction() => startLifetime > 0f ? Mathf.Clamp01(1f - remainingLifetime / startLifetime) : 1f;

            private float Lerp() => (randomSeed % 1000u) / 1000f;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasColor, hasRotation, hasAngularVelocity, hasSeed, keepShapeOff;
            internal Vector3 m_position, m_velocity, m_size, m_rotation;
            internal float m_lifetime, m_angularVelocity;
            internal uint m_seed;
            internal Color32 m_color;

            public Vector3 position
            {
                get => m_position;
                set { m_position = value; hasPosition = true; }
            }

            /// <summary>
            /// keepShapeOff starts false, so a default EmitParams here applies the shape offset to
            /// a set position. In Unity, applyShapeToPosition starts false, so a set position is
            /// used without the shape offset.
            /// </summary>
            public bool applyShapeToPosition
            {
                get => !keepShapeOff;
                set => keepShapeOff = !value;
            }

            public Vector3 velocity
            {
                get => m_velocity;
                set { m_velocity = value; hasVelocity = true; }
            }

            public float startLifetime
            {
                get => m_lifetime;
                set { m_lifetime = value; hasLifetime = true; }
            }

            public float startSize
            {
                get => m_size.x;
                set { m_size = new Vector3(value, value, value); hasSize = true; }
            }

            public Vector3 startSize3D
            {
                get => m_size;
                set { m_size = value; hasSize = true; }
            }

            public Color32 startColor
            {
                get => m_color;
                set { m_color = value; hasColor = true; }
            }

            public float rotation
            {
                get => m_rotation.z;
                set { m_rotation = new Vector3(0f, 0f, value); hasRotation = true; }
            }

            public Vector3 rotation3D
            {
                get => m_rotation;
                set { m_rotation = value; hasRotation = true; }
            }

            public float angularVelocity
            {
                get => m_angularVelocity;
                set { m_angularVelocity = value; hasAngularVelocity = true; }
            }

            public uint randomSeed
            {
                get => m_seed;
                set { m_seed = value; hasSeed = true; }
            }
        }
    }

    // Keeps the values written through the particle module structs, keyed by property name.
    internal sealed class ParticleModuleState
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public T Get<T>(T fallback = default, [CallerMemberName] string key = null)
        {
            return m_values.TryGetValue(key, out object v) ? (T)v : fallback;
        }

        public void Set<T>(T value, [CallerMemberName] string key = null)
        {
            m_values[key] = value;
        }

        public ParticleModuleState Copy()
        {
            var copy = new ParticleModuleState();
            foreach (KeyValuePair<string, object> kv in m_values)
            {
                copy.m_values[kv.Key] = kv.Value is List<ParticleSystem> list ? new List<ParticleSystem>(list) : kv.Value;
            }
            return copy;
        }
    }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    internal enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSubEmitterType { Birth = 0, Collision = 1, Death = 2 }
    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, UV2 = 5, AnimBlend = 10 }
}
