using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The streets the tower siege shuts, as boxes on the ground plane in traffic units. The lane
    /// graph asks it on every route check, so a closure starts and ends without a rebuild. The
    /// siege chapter itself is not among this build's files, so no box is shut and every point
    /// reads open.
    /// </summary>
    public static class SwingStoryTowerSiege
    {
        private static readonly Rect[] _shut = new Rect[0];

        /// <summary>Whether a point lies strictly inside a shut box (an edge counts as open).</summary>
        public static bool Closed(float x, float z)
        {
            for (int i = 0; i < _shut.Length; i++)
            {
                Rect r = _shut[i];
                if (x > r.xMin && x < r.xMax && z > r.yMin && z < r.yMax) return true;
            }
            return false;
        }
    }
}
