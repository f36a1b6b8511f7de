using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A small loose item (a lamp, a box, a pot) that physics may move: it gets a collider and
    /// a resting rigidbody weighed from its size, and a blow nearby shoves it.
    /// </summary>
    public sealed class SwingProp : MonoBehaviour
    {
        /// <summary>Metres a second given per unit of shove to a one-kilogram prop.</summary>
        const float PerForce = 6f;
        /// <summary>Kilograms per cubic metre of the prop's box.</summary>
        const float Density = 250f;

        static readonly List<SwingProp> _live = new List<SwingProp>();
        /// <summary>Every enabled prop.</summary>
        public static IReadOnlyList<SwingProp> Live => _live;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _live.Clear(); }

        Rigidbody _rb;
        Collider _col;

        void OnEnable() { if (!_live.Contains(this)) _live.Add(this); }
        void OnDisable() { _live.Remove(this); }

        void Start()
        {
            _col = GetComponent<Collider>();
            if (_col == null) _col = gameObject.AddComponent<BoxCollider>();
            _rb = GetComponent<Rigidbody>();
            if (_rb == null)
            {
                _rb = gameObject.AddComponent<Rigidbody>();
                Vector3 s = _col.bounds.size;
                _rb.mass = Mathf.Clamp(s.x * s.y * s.z * Density, 0.3f, 40f);
            }
            _rb.isKinematic = false;
            _rb.Sleep();
        }

        /// <summary>
        /// Shoves every prop whose box comes within <paramref name="radius"/> of
        /// <paramref name="at"/> along <paramref name="dir"/>; the push falls off with distance
        /// and heavy props move less (by the square root of their mass).
        /// </summary>
        public static void Shove(Vector3 at, Vector3 dir, float radius, float force)
        {
            if (radius <= 0f || force == 0f) return;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                SwingProp p = _live[i];
                if (p == null || p._rb == null || p._col == null || p._rb.isKinematic) continue;
                Vector3 near = p._col.bounds.ClosestPoint(at);
                float d = Vector3.Distance(near, at);
                if (d > radius) continue;
                float k = 1f - d / radius;
                p._rb.WakeUp();
                p._rb.AddForceAtPosition(dir * (force * PerForce * k * Mathf.Sqrt(p._rb.mass)), near, ForceMode.Impulse);
            }
        }
    }
}
