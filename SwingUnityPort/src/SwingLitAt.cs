using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// How brightly a point is lit, so effects can be tinted to their place: the ambient sky plus
    /// the sun, where the sun reaches it (a ray toward the sun), turned by the surface normal
    /// when one is given. About 1 in open daylight.
    /// </summary>
    public static class SwingLitAt
    {
        private static readonly RaycastHit[] _hit = new RaycastHit[1];

        /// <param name="normal">The surface's normal, or zero for a point in the air.</param>
        public static float At(Vector3 at, Vector3 normal)
        {
            Color a = RenderSettings.ambientSkyColor;
            float ambient = (a.r + a.g + a.b) / 3f;
            Light sun = RenderSettings.sun;
            if (sun == null || !sun.isActiveAndEnabled) return Mathf.Clamp(ambient * 2f, 0f, 1.1f);
            Vector3 toSun = -sun.transform.forward;
            // A point in the air takes the sun at half, as from every side at once.
            float facing = normal.sqrMagnitude > 1e-6f ? Mathf.Max(0f, Vector3.Dot(normal.normalized, toSun)) : 0.5f;
            if (facing > 0f && toSun.y > 0f
                && Physics.RaycastNonAlloc(new Ray(at + toSun * 0.1f, toSun), _hit, 600f, ~0, QueryTriggerInteraction.Ignore) > 0)
                facing = 0f;
            float sunK = sun.intensity * Mathf.Clamp01(toSun.y * 4f) * facing;
            return Mathf.Clamp(ambient * 2f + sunK * 0.8f, 0f, 1.1f);
        }
    }
}
