using UnityEngine;

namespace Swing.UnityPort
{
    /// The old game's BRIGHT / DIM: a gamma lift on the current camera, between full and half.
    public sealed class SwingBrightness : MonoBehaviour
    {
        public static float Level = 1f;
        private static readonly int GammaId = Shader.PropertyToID("_Gamma");
        private static SwingBrightness _on;
        private static Material _mat;

        /// Puts the lift on the main camera when the level is below full, and takes it off at full.
        public static void Sync()
        {
            // Full brightness: don't sit a pass between the lens and the screen.
            if (Mathf.Abs(Level - 1f) < 0.001f)
            {
                // The component stays attached but disabled, so a later dim reuses it instead of
                // adding another.
                if (_on && _on.enabled) _on.enabled = false;
                return;
            }

            var cam = Camera.main;
            if (!cam) return;
            // The main camera can change; the pass moves to the current one and the old one is
            // switched off.
            if (!_on || _on.gameObject != cam.gameObject)
            {
                if (_on) _on.enabled = false;
                _on = cam.GetComponent<SwingBrightness>();
                if (!_on) _on = cam.gameObject.AddComponent<SwingBrightness>();
            }
            if (!_on.enabled) _on.enabled = true;
        }

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (!_mat)
            {
                // The shader is an asset: Resources/SwingBrightness.
                var sh = Resources.Load<Shader>("SwingBrightness");
                if (sh) _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }

            // Without the shader asset the frame is copied through unchanged, so the screen never
            // goes black.
            if (!_mat) { Graphics.Blit(src, dst); return; }
            // The shader gets the inverse of the level, floored at 0.1 so a zero level can't
            // divide by zero: level 0.5 sends 2, level 0 sends 10.
            _mat.SetFloat(GammaId, 1f / Mathf.Max(0.1f, Level));
            Graphics.Blit(src, dst, _mat);
        }
    }
}
