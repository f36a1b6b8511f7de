using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A taut line from a (the high end) to b that he can grab and ride down; enabled lines
    /// register themselves in All.
    /// </summary>
    public sealed class SwingZipLine : MonoBehaviour
    {
        public static readonly List<SwingZipLine> All = new List<SwingZipLine>();

        public Vector3 a, b;
        /// <summary>Only for a rider set on it by a scene, never caught on the fly.</summary>
        public bool ridersOnly;

        /// <summary>
        /// The point of the line nearest to p, and how far along it that is: 0 at a, 1 at b.
        /// </summary>
        public Vector3 Closest(Vector3 p, out float btw)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            btw = l < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return a + ab * btw;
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
