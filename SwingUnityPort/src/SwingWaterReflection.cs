using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A planar water reflection kept to one material: the mirror is the plane at
    /// seaY. Nothing is drawn here; each frame it hands the material what a reflection pass
    /// would use — the mirror plane and the eye mirrored through it.</summary>
    public sealed class SwingWaterReflection : MonoBehaviour
    {
        public float seaY;
        public Material only;

        void LateUpdate()
        {
            if (only == null) return;
            only.SetVector("_ReflectPlane", new Vector4(0f, 1f, 0f, -seaY));
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 e = cam.transform.position;
            only.SetVector("_ReflectEye", new Vector4(e.x, 2f * seaY - e.y, e.z, 1f));
        }
    }
}
