/*
 * Counts up to six likely witnesses near a point: active bystanders, standing actors whose Takes
 * is set, and unparked cars. Each must lie within a horizontal radius, sit within half that radius
 * vertically, and have clear sight to a spot 1.2 above the point. Clear does the sight test with
 * one reused hit buffer.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public static class SwingWitness
    {
        public static float Reach = 45f;
        private const float U = 6.76f;
        private const int Most = 6;
        /// <summary>
        /// RaycastNonAlloc fills at most 12 hits per test; any further hits along a line are not
        /// examined.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[12];

        public static int Count(Vector3 at)
        {
            int n = 0;
            Vector3 from = at + Vector3.up * 1.2f;
            var civs = SwingBystanders.Instance;
            if (civs != null) foreach (var c in civs.Civs)
            {
                if (c == null || c.root == null || !c.root.gameObject.activeSelf || c.isDead || !c.routeActive) continue;
                // Bystander positions are divided by U, so a pos of (67.6, 0, 0) is tested at (10,
                // 0, 0).
                var d = c.pos / U;
                // Squared horizontal distance avoids a square root: with Reach 45 the limit is
                // 2025, with 22.5 allowed vertically.
                if (Flat(d - at) > Reach * Reach || Mathf.Abs(d.y - at.y) > Reach * 0.5f) continue;
                if (!Clear(d + Vector3.up * 1.6f, from)) continue;
                // Returns early once Most is reached, skipping the remaining groups.
                if (++n >= Most) return n;
            }

            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                var v = SwingActor.All[i];
                if (v == null || v.Down || !v.Takes) continue;
                var d = v.Feet;
                if (Flat(d - at) > Reach * Reach || Mathf.Abs(d.y - at.y) > Reach * 0.5f) continue;
                if (!Clear(d + Vector3.up * 1.6f, from)) continue;
                if (++n >= Most) return n;
            }

            var tr = SwingTraffic.Instance;
            if (tr != null) foreach (var car in tr.Cars)
            {
                if (car == null || car.parked || car.root == null || !car.root.gameObject.activeInHierarchy) continue;
                var d = car.root.position;
                // Cars use 0.44 of the squared limit, a radius of about 29.85.
                if (Flat(d - at) > Reach * Reach * 0.44f || Mathf.Abs(d.y - at.y) > Reach * 0.5f) continue;
                if (!Clear(d + Vector3.up * 1.8f, from)) continue;
                if (++n >= Most) return n;
            }
            return n;
        }

        static float Flat(Vector3 d) => d.x * d.x + d.z * d.z;

        internal static bool Clear(Vector3 a, Vector3 b)
        {
            var d = b - a;
            float dist = d.magnitude;
            // Very short lines count as clear, which also avoids dividing by a near-zero distance.
            if (dist < 0.5f) return true;
            // The mask skips layer 2, and trigger colliders are ignored.
            int n = Physics.RaycastNonAlloc(a, d / dist, _hits, dist, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i].collider;
                if (h == null || h.attachedRigidbody != null) continue;
                var s = h.bounds.size;
                // Only static colliders wider than 2 and taller than 2 block sight, so small props
                // do not.
                if (Mathf.Max(s.x, s.z) > 2f && s.y > 2f) return false;
            }
            return true;
        }
    }
}
