/*
 * Applies a depth-of-field and colour-grade pass to the attached camera's image in OnRenderImage.
 * When every grade setting is neutral, the frame is copied straight through and no material is
 * built. Otherwise a material from the Hidden/SwingDirectorLook shader is created on first use,
 * given the current fields through cached property IDs, and blitted. The material is destroyed
 * along with the component.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    // SwingDirectorLook — a camera effect: depth of field (focus, blur, range)
    // and a colour grade (lift, gain, saturation, contrast, mono), plus
    // vignette and bars. At neutral settings the image passes through untouched.
    [RequireComponent(typeof(Camera))]
    public sealed class SwingDirectorLook : MonoBehaviour
    {
        public float focus = 10f;
        public float blur;
        public float range = 2f;
        public float sat = 1f;
        public float contrast = 1f;
        public Color lift = Color.black;
        public Color gain = Color.white;
        public float mono;
        public float vignette;
        public float bars;

        /// <summary>
        /// Property IDs are looked up once at class load, so the per-frame Set calls skip string
        /// lookups.
        /// </summary>
        private static readonly int FocusId = Shader.PropertyToID("_Focus");
        private static readonly int BlurId = Shader.PropertyToID("_Blur");
        private static readonly int RangeId = Shader.PropertyToID("_Range");
        private static readonly int LiftId = Shader.PropertyToID("_Lift");
        private static readonly int GainId = Shader.PropertyToID("_Gain");
        private static readonly int SatId = Shader.PropertyToID("_Sat");
        private static readonly int ContrastId = Shader.PropertyToID("_Contrast");
        private static readonly int MonoId = Shader.PropertyToID("_Mono");
        private static readonly int VignetteId = Shader.PropertyToID("_Vignette");
        private static readonly int BarsId = Shader.PropertyToID("_Bars");
        private Material _mat;

        /// <summary>
        /// focus and range are not tested, since with blur at 0.01 or less they have nothing to act
        /// on. A gain of (1, 1, 0.5) fails the gain test, so the shader pass runs.
        /// </summary>
        private bool Neutral
        {
            get
            {
                return blur <= 0.01f && Mathf.Abs(sat - 1f) < 0.001f && Mathf.Abs(contrast - 1f) < 0.001f &&
                       mono <= 0f && vignette <= 0f && bars <= 0f && lift.maxColorComponent <= 0.0001f &&
                       gain.r >= 0.999f && gain.g >= 0.999f && gain.b >= 0.999f;
            }
        }

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (Neutral) { Graphics.Blit(src, dst); return; }
            // If the shader is missing or unsupported, _mat stays null and the lookup repeats on
            // every later non-neutral frame, each of which falls back to a plain copy.
            if (_mat == null)
            {
                var sh = Shader.Find("Hidden/SwingDirectorLook");
                if (sh != null && sh.isSupported)
                    _mat = new Material(sh) { hideFlags = HideFlags.DontSave };
            }
            if (_mat == null) { Graphics.Blit(src, dst); return; }
            _mat.SetFloat(FocusId, focus);
            _mat.SetFloat(BlurId, blur);
            _mat.SetFloat(RangeId, range);
            _mat.SetColor(LiftId, lift);
            _mat.SetColor(GainId, gain);
            _mat.SetFloat(SatId, sat);
            _mat.SetFloat(ContrastId, contrast);
            _mat.SetFloat(MonoId, mono);
            _mat.SetFloat(VignetteId, vignette);
            _mat.SetFloat(BarsId, bars);
            Graphics.Blit(src, dst, _mat);
        }

        private void OnDestroy()
        {
            // A material made in code belongs to no asset, so it has to be destroyed here or it
            // outlives the camera.
            if (_mat != null) Destroy(_mat);
        }
    }
}
