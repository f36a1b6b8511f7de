using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Lights a moving object (a prop, a car, a helicopter) from the city's baked lights: every
    /// few frames it samples SwingLightBake at a point a little above the object's pivot and
    /// hands the result to the object's renderers, as the bake does for the fixed city.
    /// </summary>
    public sealed class SwingDynamicLightProbe : MonoBehaviour
    {
        // Source units per world unit, as in SwingCityGenerator.
        private const float U = 6.76f;

        public float lift;
        public int everyFrames = 12;
        public Color light;

        private readonly List<Renderer> _renderers = new List<Renderer>();
        private MaterialPropertyBlock _block;
        private int _phase;

        /// <summary>
        /// Adds (or retunes) the probe on <paramref name="go"/>: it samples <paramref name="lift"/>
        /// metres above the pivot once every <paramref name="everyFrames"/> frames.
        /// </summary>
        public static SwingDynamicLightProbe Attach(GameObject go, float lift, int everyFrames)
        {
            if (go == null) return null;
            var probe = go.GetComponent<SwingDynamicLightProbe>();
            if (probe == null) probe = go.AddComponent<SwingDynamicLightProbe>();
            probe.lift = lift;
            probe.everyFrames = Mathf.Max(1, everyFrames);
            return probe;
        }

        private void OnEnable()
        {
            // Probes are spread over the frames so they don't all sample at once.
            _phase = (GetInstanceID() & 0x7fffffff) % Mathf.Max(1, everyFrames);
            _renderers.Clear();
            GetComponentsInChildren(false, _renderers);
            Sample();
        }

        private void Update()
        {
            if ((Time.frameCount + _phase) % Mathf.Max(1, everyFrames) != 0) return;
            Sample();
        }

        private void Sample()
        {
            light = SwingLightBake.LightAt((transform.position + Vector3.up * lift) * U);
            if (_block == null) _block = new MaterialPropertyBlock();
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer r = _renderers[i];
                if (r == null) continue;
                r.GetPropertyBlock(_block);
                _block.SetColor("_BakedLight", light);
                r.SetPropertyBlock(_block);
            }
        }
    }
}
