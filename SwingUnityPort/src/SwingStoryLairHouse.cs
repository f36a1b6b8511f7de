using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The lair's house, in the set's own frame (offsets from the set's centre, floor at y 0): its
    /// middle, the pod's pool, the sub pen's berth, and what counts as indoors. The house is one
    /// box from x -31 to 11, z -49 to 10, and from 3 below the floor to its roof at 7: the outline
    /// both dressings' outsides are laid round (the sea keeps its rocks 1.5 m off x -32.5..12.5,
    /// z -50.5..11.5; the station hangs its running lights on x -31 and 11 at z 10 and -49; both
    /// count the air above y 7 as outside).
    /// </summary>
    public static class SwingStoryLairHouse
    {
        internal const float X0 = -31f, X1 = 11f, Z0 = -49f, Z1 = 10f, Y0 = -3f, Y1 = 7f;

        /// <summary>The middle of the house's floor.</summary>
        public static Vector3 Middle => new Vector3((X0 + X1) * 0.5f, 0f, (Z0 + Z1) * 0.5f);

        /// <summary>
        /// The middle of the pod's pool, on the bay floor: the hole its cradle arms and floor
        /// leaves span runs from x -3 to 5 and z -19.5 to -14.5, and its hatch sill sits on the floor.
        /// </summary>
        public static Vector3 PoolMiddle => new Vector3(1f, 0f, -17f);

        /// <summary>
        /// Where the sub lies in the pen, her deck level with the bay floor: she lies along x, her
        /// brow reaching the floor at about z -13.85.
        /// </summary>
        public static Vector3 PenBerth => new Vector3(1.5f, -1.2f, -16.6f);   // chosen from the handover's marks

        /// <summary>True when a set-local point is inside the house, its walls pushed out by margin.</summary>
        public static bool Indoors(Vector3 local, float margin)
        {
            return local.x > X0 - margin && local.x < X1 + margin && local.z > Z0 - margin && local.z < Z1 + margin
                && local.y > Y0 - margin && local.y < Y1 + margin;
        }
    }
}
