/*
 * Decides whether a box in the world can be seen from the main camera. Boxes close to the camera,
 * or close to the player's position divided by U, always count as seen. Far boxes outside the view
 * are rejected. Otherwise nine points of the box are tested with raycasts, and one clear line is
 * enough. The overloads build that box from a point, an actor, an opponent's nodes or a
 * transform's renderers, then share one path. On that path, hits on moving bodies, the target
 * itself, the player, traffic, glass, thin props and transparent materials are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingJobUnseen
    {
        private const float U = 6.76f;
        /// <summary>
        /// Within NeverM a box always counts as seen; beyond NearM a box outside the camera view is
        /// rejected before any raycast.
        /// </summary>
        private const float NeverM = 6f, NearM = 20f;

        /// <summary>
        /// These scratch buffers are shared by every call, so calls must not overlap; this relies
        /// on Unity's API being used from the main thread only.
        /// </summary>
        private static readonly Plane[] _frame = new Plane[6];
        private static readonly Vector3[] _points = new Vector3[9];
        private static readonly RaycastHit[] _between = new RaycastHit[32];
        private static readonly List<Renderer> _renderers = new List<Renderer>(64);

        /// <summary>
        /// Each entry is matched as a case-insensitive substring of a hit object's name, so "bar"
        /// also matches a name such as "crowbar"; a matching hit never blocks sight.
        /// </summary>
        private static readonly string[] _thin =
        {
            "glass", "pane", "skylight", "gate", "rail", "post", "fence", "barrier", "wire", "pole",
            "lamp", "cable", "mesh", "cruiser", "police line", "cell bar", "cell front", "bar",
        };

        private static SwingPlayerMotor _him;
        private static Transform Him()
        {
            // Unity's overloaded null check makes a destroyed motor read as null, so the search
            // runs again; with no motor, null comes back and no player is skipped.
            if (_him == null) _him = Object.FindFirstObjectByType<SwingPlayerMotor>();
            return _him ? _him.transform : null;
        }

        public static bool Seen(Bounds b, Transform own = null)
        {
            var cam = Camera.main;
            if (cam == null) return false;
            var eye = cam.transform.position;

            float sq = b.SqrDistance(eye);
            if (sq < NeverM * NeverM || b.SqrDistance(SwingOpponent.PlayerPos / U + Vector3.up) < NeverM * NeverM) return true;
            // Within NearM an off-screen box still goes on to the ray tests, so something just
            // behind the camera can count as seen.
            if (sq >= NearM * NearM && OutOfFrame(b, cam)) return false;

            var lo = b.min; var hi = b.max;
            // The lower sample height is raised 0.2 to keep rays off the floor, but never above
            // the center of a flat box.
            lo.y = Mathf.Min(lo.y + 0.2f, b.center.y);
            _points[0] = b.center;
            // The bits of i pick the side on each axis: i = 5 (binary 101) gives (hi.x, lo.y,
            // hi.z).
            for (int i = 0; i < 8; i++)
                _points[i + 1] = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);

            var him = Him();
            for (int i = 0; i < _points.Length; i++)
                if (!Walled(eye, _points[i], own, him)) return true;
            return false;
        }

        public static bool Seen(Vector3 feet)
            => Seen(new Bounds(feet + Vector3.up * 0.95f, new Vector3(0.9f, 1.9f, 0.9f)));

        public static bool Seen(SwingActor a)
        {
            if (a == null || !a.isActiveAndEnabled || a.ghost) return false;
            // The 1.8 cube around the body is stretched to the feet and head unless Down is set.
            var b = new Bounds(a.Body, Vector3.one * 1.8f);
            if (!a.Down) { b.Encapsulate(a.Feet + Vector3.up * 0.1f); b.Encapsulate(a.Head + Vector3.up * 0.2f); }
            return Seen(b, a.transform);
        }

        public static bool Seen(SwingOpponent o)
        {
            if (o == null || o.corpseRemoved || o.populationDisabled || o.vanPassenger) return false;
            var dir = SwingOpponentDirector.Live;
            if (dir != null && !dir.Shows(o)) return false;

            Bounds b;
            // Without nodes, a fixed box around the anchor is used; otherwise the box spans every
            // node position divided by U and is then grown by 0.5.
            if (o.N == null || o.N.Length == 0) b = new Bounds(o.anchor / U + Vector3.up, new Vector3(1.2f, 2.2f, 1.2f));
            else
            {
                b = new Bounds(o.N[0].pos / U, Vector3.zero);
                for (int i = 1; i < o.N.Length; i++) b.Encapsulate(o.N[i].pos / U);
                b.Expand(0.5f);
            }
            return Seen(b);
        }

        public static bool SeenDrawn(Transform t)
        {
            if (t == null || !t.gameObject.activeInHierarchy) return false;
            _renderers.Clear();
            // Only active children are gathered and disabled renderers are skipped; if none
            // remain, the transform counts as unseen.
            t.GetComponentsInChildren(false, _renderers);
            bool any = false; Bounds b = default;
            foreach (var r in _renderers)
            {
                if (r == null || !r.enabled) continue;
                if (any) b.Encapsulate(r.bounds);
                else { b = r.bounds; any = true; }
            }
            _renderers.Clear();
            return any && Seen(b, t);
        }

        public static bool OutOfFrame(Bounds b, Camera cam = null)
        {
            if (cam == null) cam = Camera.main;
            if (cam == null) return true;
            GeometryUtility.CalculateFrustumPlanes(cam, _frame);
            // The 1.5 margin keeps boxes just past the screen edge counted as in view.
            b.Expand(1.5f);
            return !GeometryUtility.TestPlanesAABB(_frame, b);
        }

        public static bool Hidden(Vector3 eye, Vector3 p, Transform own = null) => Walled(eye, p, own, Him());

        private static bool Walled(Vector3 eye, Vector3 p, Transform own, Transform him)
        {
            var to = p - eye;
            float len = to.magnitude;
            // Points within 0.4 of the eye count as unobstructed.
            if (len < 0.4f) return false;

            // The ray stops 0.1 short of the point so the target's own surface is not hit; layer 2
            // (Ignore Raycast) and triggers are excluded. At most 32 hits come back, in no set
            // order, so each one is checked.
            int n = Physics.RaycastNonAlloc(eye, to / len, _between, len - 0.1f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            var traffic = SwingTraffic.Instance;
            for (int i = 0; i < n; i++)
            {
                var col = _between[i].collider;
                if (col == null || col.attachedRigidbody != null) continue;

                var t = col.transform;
                if (own != null && t.IsChildOf(own)) continue;
                if (him != null && t.IsChildOf(him)) continue;
                if (traffic != null && t.IsChildOf(traffic.transform)) continue;
                if (col.GetComponent<SwingApartmentGlass>() != null) continue;
                if (Thin(t.name)) continue;
                if (SwingBigCatCage.SeeThrough(col)) continue;

                var cr = col.GetComponent<Renderer>();
                // Render queue 2450 and above is Unity's alpha-test and transparent range, and
                // such surfaces are treated as see-through.
                if (cr != null && cr.sharedMaterial != null && cr.sharedMaterial.renderQueue >= 2450) continue;

                // The first hit left after all the skips blocks the line.
                return true;
            }
            return false;
        }

        private static bool Thin(string name)
        {
            foreach (var k in _thin) if (name.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
