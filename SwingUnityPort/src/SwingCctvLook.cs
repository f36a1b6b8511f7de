using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The security camera's look, as an image effect on the camera.
    /// It turns on and off with the camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class SwingCctvLook : MonoBehaviour
    {
        Material _m;

        /// <summary>True while the picture is being filtered. Off with the camera.</summary>
        public bool Graded => _m != null && isActiveAndEnabled;

        void OnEnable()
        {
            var s = Shader.Find("Hidden/Swing/Cctv");
            if (s == null)
            {
                Debug.LogWarning("[SWING] warehouse · no Hidden/Swing/Cctv shader: the security camera's picture is tinted by hand");
                return;
            }

            // Not saved with the scene and destroyed in OnDisable, so enabling and disabling never
            // leaks a material.
            _m = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        }

        void OnDisable()
        {
            if (_m)
                DestroyImmediate(_m);
            _m = null;
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // Without the shader the frame passes through unchanged.
            if (_m == null)
            {
                Graphics.Blit(src, dst);
                return;
            }
            // The seed cycles through 251 values, so the noise keeps changing without the number
            // growing.
            _m.SetFloat("_Seed", Time.frameCount % 251);
            // About one scan line per 3.2 pixels of height, never fewer than 120; a 720-pixel
            // frame gets 225.
            _m.SetFloat("_Lines", Mathf.Max(120, src.height / 3.2f));
            Graphics.Blit(src, dst, _m, 0);
        }
    }
}
