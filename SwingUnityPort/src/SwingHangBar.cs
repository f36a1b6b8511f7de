/*
 * Registers each enabled bar in the static All list and drops it on disable; Closest projects a
 * point onto segment a–b and returns a when the bar has no length.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed class SwingHangBar : MonoBehaviour
    {
        public static readonly List<SwingHangBar> All = new List<SwingHangBar>();

        public Vector3 a, b;
        public float radius = 0.03f;

        public Vector3 Axis
        {
            get { return (b - a).sqrMagnitude > 1e-6f ? (b - a).normalized : Vector3.right; }
        }

        public Vector3 Closest(Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-6f) return a;
            // Clamping t to 0.12–0.88 keeps results off the ends: a point beyond b gives a +
            // 0.88·(b − a).
            float t = Mathf.Clamp(Vector3.Dot(p - a, ab) / l, 0.12f, 0.88f);
            return a + ab * t;
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }
    }
}
