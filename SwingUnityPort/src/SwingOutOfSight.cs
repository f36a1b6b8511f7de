using UnityEngine;

namespace Swing.UnityPort
{
    // Decides whether a world point is out of sight of the main camera.
    //
    // Checks, in order:
    //   1) Inactive parent, missing camera, or too far away.
    //   2) Camera frustum, with a margin scaled by `size`.
    //   3) Points deep below the atmosphere floor.
    //   4) Line-of-sight ray from the camera to the point. Hits on the player's
    //      own hierarchy are skipped; any other hit further than `size` from
    //      the point counts as a blocker.
    public static class SwingOutOfSight
    {
        public const float Murk = 120.0f; // distance cap for points below the atmosphere floor

        private static readonly RaycastHit[] _hits = new RaycastHit[16];
        // Player root, resolved lazily on first use.
        private static Transform _me;

        // `size`: the thing's half-extent. It widens the frustum margin, and a
        // blocker must lie further than this from the point to count.
        public static bool Of(Vector3 p, Transform parent = null, float size = 10f)
        {
            if (parent != null && !parent.gameObject.activeInHierarchy) return true;
            Camera cam = Camera.main;
            if (cam == null || !cam.isActiveAndEnabled) return true;
            Vector3 camPos = cam.transform.position;
            // Lift the probe slightly above the point so the ray doesn't graze the ground.
            Vector3 probe = p + Vector3.up * Mathf.Min(2.0f, size * 0.2f);
            Vector3 to = probe - camPos;
            float dist = to.magnitude;
            if (dist > Mathf.Max(cam.farClipPlane, 3000f)) return true;

            Vector3 vp = cam.WorldToViewportPoint(probe);
            if (vp.z <= -size) return true;

            // Frustum cull with a pole-sized margin.
            float halfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Max(1f, vp.z);
            // Viewport units per world unit shrink with depth: at depth 20 with a 60° field of
            // view, halfH is about 11.5, so a size of 10 widens the margin by about 0.43 of the
            // screen height.
            float halfV = size / Mathf.Max(0.01f, 2f * halfH);
            float halfX = halfV / Mathf.Max(0.1f, cam.aspect);
            if (vp.z > 0f && (vp.x < -halfX || vp.x > 1f + halfX || vp.y < -halfV || vp.y > 1f + halfV)) return true;
            // Behind or level with the camera, a point still counts as visible while it lies
            // within `size` of the camera.
            if (vp.z <= 0f && dist > size) return true;

            // Below the atmosphere floor: hidden when the camera is above it or the point is far away.
            float topDeep = -2.0710058f;
            // A point more than 3 below the floor is hidden from a camera above the floor, and
            // from any camera further away than Murk.
            if (probe.y < topDeep - 3f && (camPos.y > topDeep + 0.5f || dist > Murk)) return true;

            if (_me == null)
            {
                // While no player motor exists, this search runs again on every call.
                var motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                _me = motor != null ? motor.transform.root : null;
            }
            // Only the first 16 hits are kept, and their order is not sorted, so any kept hit
            // further than `size` from the probe makes the point hidden.
            int n = Physics.RaycastNonAlloc(camPos, (probe - camPos) / Mathf.Max(0.01f, dist),
                                            _hits, dist, ~0, QueryTriggerInteraction.Ignore);
            // Tolerance: a blocker within `size` of the target doesn't count.
            for (int i = 0; i < n; i++)
            {
                var col = _hits[i].collider;
                // Skipping a null collider keeps the IsChildOf check off a missing transform.
                if (col == null) continue;
                // Hits on the player's own hierarchy never block.
                if (_me != null && col.transform.IsChildOf(_me)) continue;
                if ((_hits[i].point - probe).magnitude > size) return true;
            }
            return false;
        }
    }
}
