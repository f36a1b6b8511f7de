using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Registered blocking boxes for walking, grouped by owner and
    /// filed in a coarse grid, plus a physics overlap check for solids that
    /// were never registered.</summary>
    public static class SwingWalkBlockers
    {
        /// <summary>
        /// Metres-to-world scale; Bounds and metre inputs are multiplied by it.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// A rect is filed in every cell it overlaps, so lookups read only the single cell under
        /// the query point.
        /// </summary>
        private const float Cell = 120f;     // grid cell size in world units
        private const float MinHeight = 1.2f;

        // Owners. Clear removes every block of one owner.
        public const int Lots      = 1;
        public const int Plazas    = 2;
        public const int Sidewalk  = 3;
        public const int Park      = 4;
        public const int Course    = 5;
        public const int Sites     = 6;
        public const int Rooms     = 7;

        // Smallest footprint, in world units, that is registered at all.
        const float MinFootprint = 2.7040002f;

        static readonly List<Rect> _rects = new List<Rect>(1024);
        static readonly Dictionary<long, List<int>> _grid
            = new Dictionary<long, List<int>>();

        struct Rect
        {
            public float x0, x1, z0, z1, bottom, top;
            public int owner;
        }

        // ---- adding ------------------------------------------------------

        public static void OnFloor(int owner, Bounds metres)
        {
            Vector3 c = metres.center * U;
            Vector3 s = metres.size * U;
            // Skips boxes whose footprint is too thin or too low. Unlike Box, this does not check
            // the street height.
            if (Mathf.Max(s.x, s.z) < MinFootprint || s.y < MinHeight)
                return;
            var r = new Rect
            {
                x0 = c.x - s.x * 0.5f, x1 = c.x + s.x * 0.5f,
                z0 = c.z - s.z * 0.5f, z1 = c.z + s.z * 0.5f,
                bottom = c.y - s.y * 0.5f, top = c.y + s.y * 0.5f,
                owner = owner,
            };
            _rects.Add(r);
            File(_rects.Count - 1, r);
        }

        /// <summary>An oriented box given in metres, registered by its
        /// world-space footprint after yaw.</summary>
        public static void BoxMetres(int owner, Vector3 centre, Vector3 size,
                                     float yawDeg = 0f)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            float c = Mathf.Abs(Mathf.Cos(yaw));
            float s = Mathf.Abs(Mathf.Sin(yaw));
            // Axis-aligned extent of the yawed box; at 45 degrees a 2x2 box spans about 2.83 on
            // each axis.
            float fx = (size.x * c + size.z * s) * U;
            float fz = (size.x * s + size.z * c) * U;
            // The size test uses the unrotated dimensions, so a yaw never changes whether a box is
            // kept.
            if (Mathf.Max(size.x, size.z) * U < MinFootprint)
                return;
            Box(owner, centre.x * U, centre.y * U, centre.z * U,
                fx, size.y * U, fz);
        }

        /// <summary>A post or column of the given radius and height, in
        /// world units, standing on footY; registered as its bounding
        /// box.</summary>
        public static void Round(int owner, float x, float footY, float z,
                                 float radius, float height)
        {
            if (radius * 2f < MinFootprint)
                return;
            Box(owner, x, footY + height * 0.5f, z, radius * 2f, height,
                radius * 2f);
        }

        public static void Clear(int owner)
        {
            // Removal shifts indices, so the grid must be rebuilt from scratch.
            _rects.RemoveAll(r => r.owner == owner);
            Rebucket();
        }

        public static void Box(int owner, float cx, float cy, float cz,
                               float w, float h, float d)
        {
            if (h < MinHeight)
                return;
            float bottom = cy - h * 0.5f;
            float top = cy + h * 0.5f;
            // A slab starting well above the street is overhead, not in the
            // way.
            float streetY = SwingCityBoxes.StreetSurfaceHeightAt(cx, cz);
            // Both tests use the street height under the box centre only.
            if (bottom > streetY + 4f) return;
            // Geometry whose top barely rises above the street is no wall.
            if (top < streetY + MinHeight) return;

            var r = new Rect
            {
                x0 = cx - w * 0.5f, x1 = cx + w * 0.5f,
                z0 = cz - d * 0.5f, z1 = cz + d * 0.5f,
                bottom = bottom, top = top, owner = owner,
            };
            _rects.Add(r);
            File(_rects.Count - 1, r);
        }

        // ---- reading -----------------------------------------------------

        public static float TopAt(float x, float z, float y, float pad)
        {
            float best = float.NegativeInfinity;
            if (!_grid.TryGetValue(Key(Mathf.FloorToInt(x / Cell),
                                       Mathf.FloorToInt(z / Cell)),
                                   out var bucket))
                return best;
            for (int i = 0; i < bucket.Count; i++)
            {
                Rect r = _rects[bucket[i]];
                // A box counts only if the query height is under its top by more than 0.5 and no
                // more than 6 below its bottom.
                if (y > r.top - 0.5f || y < r.bottom - 6f)
                    continue;
                // The edges are exclusive, while pad grows the box on each side.
                if (x <= r.x0 - pad || x >= r.x1 + pad ||
                    z <= r.z0 - pad || z >= r.z1 + pad)
                    continue;
                if (r.top > best) best = r.top;
            }
            return best;
        }

        /// <summary>Every box of one owner within radius of a point, as
        /// (x0, z0, x1, z1) rects with their tops.</summary>
        public static int Near(int owner, float x, float z, float y,
                               float radius, List<Vector4> into,
                               List<float> tops)
        {
            into.Clear();
            tops.Clear();
            // This reads every rect, not the grid, so the radius may span several cells.
            for (int i = 0; i < _rects.Count; i++)
            {
                Rect r = _rects[i];
                if (r.owner != owner || y > r.top - 0.5f || y < r.bottom - 6f)
                    continue;
                // Measure to the rect's closest point, not its centre.
                float qx = Mathf.Clamp(x, r.x0, r.x1);
                float qz = Mathf.Clamp(z, r.z0, r.z1);
                if ((qx - x) * (qx - x) + (qz - z) * (qz - z)
                    > radius * radius)
                    continue;
                into.Add(new Vector4(r.x0, r.z0, r.x1, r.z1));
                tops.Add(r.top);
            }
            return into.Count;
        }

        /// <summary>
        /// The high 32 bits hold gx and the low 32 bits hold gz; casting gz to uint stops sign
        /// extension from overwriting gx.
        /// </summary>
        static long Key(int gx, int gz) => ((long)gx << 32) ^ (uint)gz;

        static void File(int i, Rect r)
        {
            int x0 = Mathf.FloorToInt(r.x0 / Cell);
            int x1 = Mathf.FloorToInt(r.x1 / Cell);
            int z0 = Mathf.FloorToInt(r.z0 / Cell);
            int z1 = Mathf.FloorToInt(r.z1 / Cell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                {
                    long k = Key(gx, gz);
                    if (!_grid.TryGetValue(k, out var l))
                        _grid[k] = l = new List<int>(8);
                    l.Add(i);
                }
        }

        static void Rebucket()
        {
            _grid.Clear();
            for (int i = 0; i < _rects.Count; i++)
                File(i, _rects[i]);
        }

        // ---- use -----------------------------------------------------------

        /// <summary>Whether a walker at (x, y, z) is blocked: registered
        /// boxes first, then, if <paramref name="solids"/>, the physics
        /// overlap.</summary>
        public static bool Blocked(float x, float z, float y, float pad = 1.6f,
                                   bool solids = true)
        {
            if (Registered(x, z, y, pad))
                return true;
            return solids && Solid(x, z, y);
        }

        static bool Registered(float x, float z, float y, float pad)
        {
            if (!_grid.TryGetValue(Key(Mathf.FloorToInt(x / Cell),
                                       Mathf.FloorToInt(z / Cell)),
                                   out var bucket))
                return false;
            for (int i = 0; i < bucket.Count; i++)
            {
                Rect r = _rects[bucket[i]];
                if (y > r.top - 0.5f || y < r.bottom - 6f)
                    continue;
                if (x > r.x0 - pad && x < r.x1 + pad &&
                    z > r.z0 - pad && z < r.z1 + pad)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// At most 8 overlaps are seen per query; any beyond that are dropped.
        /// </summary>
        static readonly Collider[] _hits = new Collider[8];

        /// <summary>True for a static, non-trigger collider near the point
        /// whose horizontal extents are small; the player's own colliders
        /// and rigidbodies are ignored.</summary>
        static bool Solid(float x, float z, float y)
        {
            // World units are turned back into metres, and the probe is raised 0.62 m above the
            // feet.
            Vector3 p = new Vector3(x / U, y / U + 0.62f, z / U);
            // Layer 2 is excluded from the mask.
            int n = Physics.OverlapSphereNonAlloc(p, 0.2f, _hits, ~(1 << 2),
                                                  QueryTriggerInteraction.Ignore);
            if (n == 0)
                return false;
            // The player root is looked up once, then cached; the search repeats only while no
            // motor exists.
            if (_player == null)
            {
                var pm = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (pm != null) _player = pm.transform.root;
            }
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i];
                if (c == null || c.attachedRigidbody != null)
                    continue;
                if (_player != null && c.transform.root == _player)
                    continue;
                Vector3 e = c.bounds.extents;
                // Only narrow colliders block here, such as posts or props; wide ones are left to
                // other checks.
                if (e.x <= 1.6f && e.z <= 1.6f)
                    return true;
            }
            return false;
        }

        static Transform _player;
    }
}
