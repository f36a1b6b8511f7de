using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Walkers step between the centres of grid cells. A node sits on the street surface,
    /// and an edge between two nodes is checked against the roads along its length.
    public static class SwingStreetWalk
    {
        private const float U = 6.76f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _edges.Clear();

        private static float CellX => SwingCityBoxes.CellX;
        private static float CellZ => SwingCityBoxes.CellZ;

        /// The world position of a grid node, on the street surface.
        public static Vector3 NodeAt(int gx, int gz)
        {
            Vector3 p = new Vector3((gx + 0.5f) * CellX / U, 0f, (gz + 0.5f) * CellZ / U);
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }

        /// The node nearest a position.
        public static void NodeOf(Vector3 p, out int gx, out int gz)
        {
            // The inverse of NodeAt: the half-cell offset is taken away, then rounded to the
            // nearest centre.
            gx = Mathf.RoundToInt(p.x * U / CellX - 0.5f);
            gz = Mathf.RoundToInt(p.z * U / CellZ - 0.5f);
        }

        public static bool NodeOk(int gx, int gz)
            => SwingRoads.RoadAllowed((gx + 0.5f) * CellX, (gz + 0.5f) * CellZ, 0f);

        public static bool EdgeOk(int ax, int az, int bx, int bz)
        {
            // The endpoints are put in order, so A to B and B to A share one cache entry.
            if (ax > bx || (ax == bx && az > bz)) { int t = ax; ax = bx; bx = t; t = az; az = bz; bz = t; }
            // Each coordinate is packed into 16 bits, so cells whose coordinates agree in their
            // low 16 bits get the same key.
            long key = ((long)(ax & 0xFFFF) << 48) | ((long)(az & 0xFFFF) << 32)
                     | ((long)(bx & 0xFFFF) << 16) | (uint)(bz & 0xFFFF);
            if (_edges.TryGetValue(key, out bool ok)) return ok;
            float ax0 = (ax + 0.5f) * CellX, az0 = (az + 0.5f) * CellZ;
            float bx0 = (bx + 0.5f) * CellX, bz0 = (bz + 0.5f) * CellZ;
            // The edge is sampled about every 24 street units along its longer axis, with at least
            // one step. Both ends are included.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(bx0 - ax0), Mathf.Abs(bz0 - az0)) / 24f));
            ok = true;
            for (int i = 0; i <= steps && ok; i++)
                ok = SwingRoads.RoadAllowed(Mathf.Lerp(ax0, bx0, i / (float)steps),
                                            Mathf.Lerp(az0, bz0, i / (float)steps), 0f);
            // Past 4096 entries the whole cache is dropped rather than trimmed.
            if (_edges.Count > 4096) _edges.Clear();
            _edges[key] = ok;
            return ok;
        }

        /// One walker step: among the four neighbours reachable by an open edge, score
        /// toward the heading point plus noise; doubling back scores low.
        public static bool Next(int gx, int gz, int px, int pz, Vector3 him, float toward, float pick, out int nx, out int nz)
        {
            nx = gx; nz = gz;
            Vector3 here = NodeAt(gx, gz);
            Vector3 to = him - here; to.y = 0f;
            float best = float.MinValue;
            bool found = false;
            for (int k = 0; k < 4; k++)
            {
                int cx = gx + StepX[k], cz = gz + StepZ[k];
                if (!EdgeOk(gx, gz, cx, cz)) continue;
                bool back = cx == px && cz == pz;
                Vector3 dir = new Vector3(StepX[k], 0f, StepZ[k]);
                // Doubling back costs 3, so it wins only when it is the sole open edge or the
                // noise is strong. The sine term gives repeatable jitter from pick and the
                // direction index.
                float score = (back ? -3f : 0f)
                            + toward * (to.sqrMagnitude > 1f ? Vector3.Dot(dir, to.normalized) : 0f) * 1.4f
                            + Mathf.Sin((pick + k * 0.37f) * 12.9898f) * 0.9f;
                if (score > best) { best = score; nx = cx; nz = cz; found = true; }
            }
            // False when no neighbour has an open edge; nx and nz then stay on the current node.
            return found;
        }

        private static readonly int[] StepX = { 1, -1, 0, 0 }, StepZ = { 0, 0, 1, -1 };
        private static readonly Dictionary<long, bool> _edges = new Dictionary<long, bool>(512);
    }
}
