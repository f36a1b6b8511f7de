using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The bars of a barred gate or cage front. The collider is one box, but rounds and aim rays
    /// only stop on its bars: the boxes kept here, in the collider object's own space.
    /// </summary>
    public sealed class SwingBars : MonoBehaviour
    {
        List<Bounds> _bars = new List<Bounds>();

        /// <summary>The object's bars, added the first time they are asked for.</summary>
        public static SwingBars On(GameObject go)
        {
            var b = go.GetComponent<SwingBars>();
            return b != null ? b : go.AddComponent<SwingBars>();
        }

        /// <summary>The box between two corners.</summary>
        public static Bounds Box(Vector3 p, Vector3 q)
        {
            var b = new Bounds(p, Vector3.zero);
            b.Encapsulate(q);
            return b;
        }

        /// <summary>One bar, from two corners in this object's space.</summary>
        public void Bar(Vector3 a, Vector3 b) => _bars.Add(Box(a, b));

        /// <summary>Takes a list of bar boxes (shared with the mesh that drew them).</summary>
        public void Share(List<Bounds> bars) => _bars = bars ?? new List<Bounds>();

        /// <summary>
        /// Whether a hit stops where it is: any other collider does; a barred one only on a bar,
        /// and then the hit is moved onto that bar (point and distance).
        /// </summary>
        public static bool Stops(ref RaycastHit h, Vector3 dir)
        {
            Collider c = h.collider;
            SwingBars bars = c != null ? c.GetComponent<SwingBars>() : null;
            if (bars == null) return true;
            Transform t = bars.transform;
            const float Back = 0.25f;   // the ray starts a little before the face, so a bar flush with it counts
            Vector3 start = t.InverseTransformPoint(h.point - dir.normalized * Back);
            Vector3 step = t.InverseTransformPoint(h.point) - start;
            var ray = new Ray(start, step);
            float best = float.MaxValue;
            foreach (Bounds b in bars._bars)
                if (b.IntersectRay(ray, out float s) && s < best) best = s;
            if (best == float.MaxValue) return false;
            Vector3 at = t.TransformPoint(start + ray.direction * best);
            h.distance += Vector3.Dot(at - h.point, dir.normalized);
            h.point = at;
            return true;
        }

        /// <summary>Physics.Raycast that passes between bars.</summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float range, int mask)
        {
            hit = default;
            bool found = false;
            float nearest = float.MaxValue;
            foreach (RaycastHit h0 in Physics.RaycastAll(origin, dir, range, mask, QueryTriggerInteraction.Ignore))
            {
                RaycastHit h = h0;
                if (h.distance >= nearest || !Stops(ref h, dir) || h.distance >= nearest) continue;
                nearest = h.distance;
                hit = h;
                found = true;
            }
            return found;
        }
    }
}
