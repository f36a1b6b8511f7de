using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Whether the eye is under the sea: the main camera below the water's live surface, off the
    /// land. Asked by the sound and the water effects; worked out once a frame.
    /// </summary>
    public static class SwingUnderwater
    {
        const float U = 6.76f;
        const float SeaLevel = -2.0710058f;
        static int _frame = -1;
        static bool _under;

        public static bool Under
        {
            get
            {
                if (_frame == Time.frameCount) return _under;
                _frame = Time.frameCount;
                Camera cam = Camera.main;
                if (cam == null) return _under = false;
                Vector3 p = cam.transform.position;
                _under = !SwingOcean.IsLand(p.x * U, p.z * U) && p.y < SeaLevel + SwingOcean.HeightAt(p.x, p.z);
                return _under;
            }
        }
    }
}
