// Stand-in for the Unity engine (not Unity): Light (state only; nothing is lit).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Light keeps only the values assigned to it, and two of them are linked: spotAngle is clamped
    /// to 1–179, so 200 stores 179, and lowering it to 10 also pulls innerSpotAngle from 21.8 down
    /// to 10.
    /// </summary>
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public class Light : Behaviour
    {
        private float _spot = 30f;
        private float _inner = 21.8f;

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;

        public float spotAngle
        {
            get { return _spot; }
            set
            {
                _spot = Math.Max(1f, Math.Min(179f, value));
                _inner = Math.Min(_inner, _spot);
            }
        }

        public float innerSpotAngle
        {
            get { return _inner; }
            set { _inner = Math.Max(0f, Math.Min(value, _spot)); }
        }

        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightShadowResolution
    {
        FromQualitySettings = -1,
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }
}
