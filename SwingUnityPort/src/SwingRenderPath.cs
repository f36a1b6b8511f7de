using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The city's render path: the main camera draws deferred, so local lights are cheap and fog
    /// is a post pass. Holds the render scale (the setting times the frame-rate guard's scale),
    /// the shadow distance and the local light budget, and applies them to the engine.
    /// </summary>
    public static class SwingRenderPath
    {
        private const float ShadowFloor = 40f;
        private const int ForwardLights = 4;

        private static float _renderScale = 1f, _autoScale = 1f, _shadowFar = 150f;
        private static int _deferredBudget = 32;
        private static Camera _cam;

        /// <summary>The main camera draws deferred.</summary>
        public static bool Deferred
        {
            get
            {
                Camera c = Main();
                return c != null && c.renderingPath == RenderingPath.DeferredShading;
            }
        }

        /// <summary>Built-in fog does not reach deferred surfaces, so fog is drawn as a pass.</summary>
        public static bool FogIsPostPass => Deferred;

        /// <summary>Local lights the deferred path may keep on.</summary>
        public static int DeferredBudget { get => _deferredBudget; set { _deferredBudget = Mathf.Max(0, value); Apply(); } }

        /// <summary>Local lights on at once: the deferred budget, or forward's per-pixel count.</summary>
        public static int LocalLightBudget => Deferred ? _deferredBudget : QualitySettings.pixelLightCount;

        /// <summary>The player's render scale setting.</summary>
        public static float RenderScale { get => _renderScale; set { _renderScale = Mathf.Clamp(value, 0.25f, 1f); Apply(); } }

        /// <summary>The frame-rate guard's scale.</summary>
        public static float AutoScale { get => _autoScale; set { _autoScale = Mathf.Clamp(value, 0.25f, 1f); Apply(); } }

        public static float EffectiveRenderScale => Mathf.Clamp(_renderScale * _autoScale, 0.25f, 1f);

        public static float ShadowFar { get => _shadowFar; set { _shadowFar = Mathf.Max(ShadowFloor, value); Apply(); } }

        /// <summary>A quality level change resets shadows and lights; the path's own values are
        /// put back over it.</summary>
        public static void ReassertQualityFloors()
        {
            Apply();
            Debug.Log("[SWING] render path · " + (Deferred ? "deferred" : "forward") + ", shadows " + _shadowFar.ToString("0") + " m, scale " + EffectiveRenderScale.ToString("0.00"));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            Camera c = Main();
            if (c != null) c.renderingPath = RenderingPath.DeferredShading;
            Apply();
        }

        private static Camera Main()
        {
            if (_cam == null) _cam = Camera.main;
            return _cam;
        }

        private static void Apply()
        {
            QualitySettings.shadowDistance = _shadowFar;
            if (QualitySettings.pixelLightCount < ForwardLights) QualitySettings.pixelLightCount = ForwardLights;
            float s = EffectiveRenderScale;
            ScalableBufferManager.ResizeBuffers(s, s);
            Camera c = Main();
            if (c != null) c.allowDynamicResolution = s < 0.999f;
        }
    }
}
