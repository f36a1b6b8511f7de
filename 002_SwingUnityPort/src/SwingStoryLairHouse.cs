using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The lair's house, in the set's own frame (offsets from the set's centre, floor at y 0): its
    /// middle, the pod's pool, the sub pen's berth, and what counts as indoors. The house is one
    /// box from x -16 to 16, z -22 to 14, and from 3 below the floor to its roof at 7.
    /// </summary>
    public static class SwingStoryLairHouse
    {
        private const float HalfX = 16f, Z0 = -22f, Z1 = 14f, Y0 = -3f, Y1 = 7f;   // chosen to hold the handover's marks

        /// <summary>The middle of the house's floor.</summary>
        public static Vector3 Middle => new Vector3(0f, 0f, (Z0 + Z1) * 0.5f);

        /// <summary>The middle of the pod's pool, at its water.</summary>
        public static Vector3 PoolMiddle => new Vector3(9f, -0.9f, 6f);     // chosen: the east end, clear of the pen

        /// <summary>
        /// Where the sub lies in the pen, her deck level with the bay floor: she lies along x, her
        /// brow reaching the floor at about z -13.85.
        /// </summary>
        public static Vector3 PenBerth => new Vector3(1.5f, -1.2f, -16.6f);   // chosen from the handover's marks

        /// <summary>True when a set-local point is inside the house, its walls pushed out by margin.</summary>
        public static bool Indoors(Vector3 local, float margin)
        {
            return Mathf.Abs(local.x) < HalfX + margin && local.z > Z0 - margin && local.z < Z1 + margin
                && local.y > Y0 - margin && local.y < Y1 + margin;
        }
    }
}
