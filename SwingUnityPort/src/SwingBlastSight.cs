using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// How much of a sound reaches a listener through what stands in between.  Armed for one source at a
    /// time with <see cref="Begin"/> and disarmed with <see cref="End"/>; while disarmed every query answers
    /// 1.  Each query casts rays from the source to a few weighted points on the listener and multiplies
    /// what each blocker on the way lets through.
    /// </summary>
    public static class SwingBlastSight
    {
        private static readonly int Env = Physics.DefaultRaycastLayers & ~((1 << 5) | (1 << 6) | (1 << 30));
        private static readonly RaycastHit[] _hits = new RaycastHit[16];

        /// <summary>
        /// Insertion sort over the first n hits by distance; RaycastNonAlloc gives no order, and n
        /// is at most 16.
        /// </summary>
        private static void Sort(int n)
        {
            for (int i = 1; i < n; i++)
            {
                var h = _hits[i];
                int j = i - 1;
                while (j >= 0 && _hits[j].distance > h.distance) { _hits[j + 1] = _hits[j]; j--; }
                _hits[j + 1] = h;
            }
        }

        private static bool _on;
        private static Vector3 _at;
        private static Transform _source;

        /// <summary>Arms the sight for a sound born at <paramref name="at"/>; <paramref name="source"/>'s own
        /// colliders never block it.  Pair with <see cref="End"/>.</summary>
        public static void Begin(Vector3 at, Transform source = null)
        {
            _on = true;
            _at = at;
            _source = source;
        }

        public static void End() { _on = false; _source = null; }

        /// <summary>Whether a source is armed.</summary>
        public static bool On => _on;

        /// <summary>Where the armed source was begun.</summary>
        public static Vector3 At => _at;
        private static readonly Vector3[] _pts = new Vector3[8];
        private static readonly float[] _wts = new float[8];

        /// <summary>0..1, how much of the armed sound reaches a standing body at <paramref name="feet"/>.
        /// <paramref name="self"/> is the listener's own root, whose colliders never block.</summary>
        public static float Standing(Vector3 feet, float height, Transform self = null)
        {
            // Disarmed, every query hears everything.
            if (!_on) return 1f;
            // The two side points spread across the line from the source, so a body turned
            // sideways to the blast is sampled across its width.
            var across = Across(feet + Vector3.up * height * 0.6f);
            int n = 0;
            Add(ref n, feet + Vector3.up * height * 0.12f, 0.6f);   // knees
            Add(ref n, feet + Vector3.up * height * 0.50f, 1f);     // belt
            Add(ref n, feet + Vector3.up * height * 0.72f, 1f);     // shoulders
            Add(ref n, feet + Vector3.up * height * 0.94f, 0.8f);   // head
            Add(ref n, feet + Vector3.up * height * 0.72f + across * 0.24f, 0.5f);
            Add(ref n, feet + Vector3.up * height * 0.72f - across * 0.24f, 0.5f);
            return Share(n, self);
        }

        /// <summary>
        /// 0..1 for a body lying on the ground, centred at <paramref name="middle"/> and
        /// <paramref name="length"/> long.
        /// </summary>
        public static float Lying(Vector3 middle, float length, Transform self = null)
        {
            if (!_on) return 1f;
            var across = Across(middle);
            float d = length * 0.4f;
            int n = 0;
            Add(ref n, middle + Vector3.up * 0.12f, 1f);
            Add(ref n, middle + Vector3.up * 0.30f, 0.7f);
            Add(ref n, middle + across * d + Vector3.up * 0.10f, 0.6f);
            Add(ref n, middle - across * d + Vector3.up * 0.10f, 0.6f);
            return Share(n, self);
        }

        /// <summary>
        /// 0..1 over a set of <paramref name="points"/>, sampled evenly; the first one weighs the most.
        /// </summary>
        public static float Points(Vector3[] points, int count, Transform self = null)
        {
            if (!_on || points == null || count <= 0) return 1f;
            int n = 0;
            // Samples about every sixth point; with 20 points, skip 3 gives points 0, 3, 6 and so
            // on, up to the 8 slots.
            int skip = Mathf.Max(1, count / 6);
            for (int i = 0; i < count && n < _pts.Length; i += skip)
                Add(ref n, points[i] + Vector3.up * 0.05f, i == 0 ? 1.5f : 1f);   // the first point weighs more
            return Share(n, self);
        }

        /// <summary>0..1 along a single line from the source to <paramref name="p"/>.</summary>
        public static float Point(Vector3 p, Transform self = null)
        {
            if (!_on) return 1f;
            return Line(_at, p, self);
        }

        /// <summary>Horizontal across the line from the blast to <paramref name="p"/> — where the feet spread.</summary>
        private static Vector3 Across(Vector3 p)
        {
            var a = p - _at;
            a.y = 0f;
            // Straight above or below the source there is no horizontal line, so an arbitrary
            // horizontal axis is used.
            return a.sqrMagnitude < 1e-4f ? Vector3.right : new Vector3(-a.z, 0f, a.x).normalized;
        }

        private static void Add(ref int n, Vector3 p, float w)
        {
            // Points past the 8 slots are dropped quietly.
            if (n >= _pts.Length) return;
            _pts[n] = p;
            _wts[n] = w;
            n++;
        }

        private static float Share(int n, Transform self)
        {
            float sum = 0f, of = 0f;
            for (int i = 0; i < n; i++) { sum += Line(_at, _pts[i], self) * _wts[i]; of += _wts[i]; }
            // Weighted mean of the lines; with no points it answers 1.
            return of > 0f ? sum / of : 1f;
        }

        /// <summary>
        /// The product of what every blocker between <paramref name="a"/> and <paramref name="b"/> lets
        /// through.  Actors and big cats never block; a body whose bounds hold the source is skipped.
        /// </summary>
        private static float Line(Vector3 a, Vector3 b, Transform self)
        {
            var d = b - a;
            float len = d.magnitude;
            // A point closer than 5 cm to the source always hears fully.
            if (len < 0.05f) return 1f;
            d /= len;

            // At most 16 hits are read; blockers beyond those do not count.
            int n = Physics.RaycastNonAlloc(a, d, _hits, len, Env, QueryTriggerInteraction.Ignore);
            if (n <= 0) return 1f;
            Sort(n);
            float heard = 1f;
            Rigidbody last = null;   // hits in a row on one body count once
            for (int i = 0; i < n; i++)
            {
                var col = _hits[i].collider;
                if (col == null) continue;
                if (self != null && col.transform.IsChildOf(self)) continue;   // the listener's own body
                if (_source != null && col.transform.IsChildOf(_source)) continue;   // the source's own colliders
                var rb = col.attachedRigidbody;
                // Needs the sorted order: consecutive hits on one rigidbody count once.
                if (rb != null && rb == last) continue;
                if (rb != null && rb.GetComponentInParent<SwingActor>() != null) continue;
                if (col.GetComponentInParent<SwingActor>() != null
                    || col.GetComponentInParent<SwingBigCat>() != null) continue;
                // A body hit within 0.6 m whose bounds hold the source is taken to be what the
                // source sits in or on, and does not block.
                if (rb != null && _hits[i].distance < 0.6f && col.bounds.Contains(a)) continue;
                last = rb;
                heard *= Passes(col, _hits[i]);
                // Below 2% the sound counts as gone, and the remaining hits are not looked at.
                if (heard < 0.02f) return 0f;
            }
            return heard;
        }

        /// <summary>What this blocker lets through, 0 for full wall.</summary>
        private static float Passes(Collider c, RaycastHit hit)
        {
            var rb = c.attachedRigidbody;
            if (rb != null)
            {
                // Bodies of 250 and more let a quarter through, lighter ones 0.7.
                if (rb.mass >= 250f) return 0.25f;
                return 0.7f;
            }
            if (Glass(c, hit)) return 0.55f;   // glass
            // Named doors are checked before size, so a door-sized collider counts as a panel
            // rather than a wall.
            if (c.name.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0) return 0.7f;   // panel, not the wall
            var size = Size(c);
            float big = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            // Narrow in both horizontal directions, whatever its height: a thin pole or post lets
            // most through.
            if (Mathf.Max(size.x, size.z) < 0.45f) return 0.85f;
            if (big < 1.6f) return 0.7f;   // posts, poles, rails, crates: human-scale props
            if (big < 2.4f && thin < 0.12f) return 0.7f;   // thin boards and panels
            // Anything larger is a full wall and stops the sound.
            return 0f;
        }

        /// <summary>A box's scaled size; other colliders (capsules, meshes) keep the bounds.</summary>
        private static Vector3 Size(Collider c)
        {
            if (c is BoxCollider box)
            {
                // lossyScale can be negative, so each axis is made positive.
                var s = box.transform.lossyScale;
                return new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z));
            }
            return c.bounds.size;
        }

        /// <summary>
        /// Whether the ray hit glass: a SwingShellPanes collider, a collider named for glass, a pane or a
        /// window, or a hit inside a window rect recorded by SwingFacadeWindows, SwingShellTowerGlass or
        /// SwingTaperWindows.
        /// </summary>
        private static bool Glass(Collider c, RaycastHit hit)
        {
            if (c.GetComponent<SwingShellPanes>() != null) return true;
            var name = c.name;
            if (name.IndexOf("glass", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("pane", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("window", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;

            Vector3 centre, right;
            float hw, hh; Vector3 normal;
            var f = c.GetComponent<SwingFacadeWindows>();
            if (f != null && f.TryRect(hit.point, hit.normal, out centre, out right, out hw, out hh, out normal)
                && Inside(centre, right, hw, hh, hit.point)) return true;
            var tg = c.GetComponent<SwingShellTowerGlass>();
            if (tg != null && tg.TryRect(hit.point, hit.normal, out centre, out right, out hw, out hh, out normal)
                && Inside(centre, right, hw, hh, hit.point)) return true;
            var tw = c.GetComponent<SwingTaperWindows>();
            if (tw != null && tw.TryRect(hit.point, out centre, out right, out hw, out hh, out normal)
                && Inside(centre, right, hw, hh, hit.point)) return true;
            return false;
        }

        private static bool Inside(Vector3 centre, Vector3 right, float hw, float hh, Vector3 at)
        {
            var d = at - centre;
            // Vertical extent is tested on world y, so the window rects are taken as upright.
            return Mathf.Abs(Vector3.Dot(d, right)) <= hw && Mathf.Abs(d.y) <= hh;
        }
    }
}
