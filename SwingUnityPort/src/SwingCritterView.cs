using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One camera, so one size for everything on screen. Any code that reads "how big is that on screen" and the one that puts it there must agree on what the camera is, so read it here instead.
    /// </summary>
    public static class SwingCritterView
    {
        private static int _frame = -1;
        private static float _zoom = 1f;
        private static Vector3 _eye;
        /// <summary>
        /// At a 60-degree field of view the factor is exactly 1.
        /// </summary>
        private static readonly float Tan30 = Mathf.Tan(30f * Mathf.Deg2Rad);

        private static void Look()
        {
            // Cached once per frame, so every caller that frame sees the same camera.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            var cam = Camera.main;
            // With no main camera the eye keeps its last position and only the zoom falls back to
            // 1.
            if (cam == null) { _zoom = 1f; return; }
            _eye = cam.transform.position;
            // a wider lens shows a body smaller; measured against a sixty-degree field of view.
            _zoom = Mathf.Clamp(Mathf.Tan(Mathf.Clamp(cam.fieldOfView, 1f, 170f) * 0.5f * Mathf.Deg2Rad) / Tan30, 0.02f, 3f);
        }

        public static float Zoom { get { Look(); return _zoom; } }
        public static float Seen(Vector3 p) { Look(); return Vector3.Distance(p, _eye) * _zoom; }
        public static float Looks(float metres) { Look(); return metres * _zoom; }
    }
}
