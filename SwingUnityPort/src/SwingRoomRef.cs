using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The room behind a facade pane, as the window lookups (SwingFacadeWindows, SwingShellPanes,
    /// SwingTaperWindows) leave it in LastRoom: which run of panes shares one room, where the hit
    /// pane sits in that run, and the interior values read off the facade material.
    /// </summary>
    public struct SwingRoomRef
    {
        public bool valid;
        public Vector2 cellId;
        public float k;
        public float n;
        public float pitch;
        public float reveal;
        public float below;
        public float above;
        public float depth;
        public float seed;
        public float litChance;
        public float office;
        public float residential;

        // Columns are cut into groups of this many panes; rooms never cross a group edge.
        private const int GroupPanes = 6;

        /// <summary>
        /// Finds the run of panes that share one room for pane column <paramref name="column"/>
        /// on row <paramref name="row"/>: <paramref name="x0"/> is the run's first column and
        /// <paramref name="n"/> its length (1 to 3 panes), drawn from a hash of row, seed and
        /// run start so every lookup of the same pane gives the same room.
        /// </summary>
        public static void Span(float column, float row, float seed, out float x0, out float n)
        {
            float group = Mathf.Floor(column / GroupPanes) * GroupPanes;
            float start = group;
            float end = group + GroupPanes;
            float len = 1f;
            while (start < end)
            {
                len = Mathf.Min(1f + Hash(start, row, seed) % 3, end - start);
                if (column < start + len) break;
                start += len;
            }
            x0 = start;
            n = len;
        }

        private static uint Hash(float a, float b, float c)
        {
            unchecked
            {
                uint h = (uint)(int)a * 73856093u ^ (uint)(int)b * 19349663u ^ (uint)(int)(c * 1000f) * 83492791u;
                h ^= h >> 13;
                h *= 0x5bd1e995u;
                h ^= h >> 15;
                return h;
            }
        }
    }
}
