using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The note a scene leaves for the chapter that takes over from it: whether he ended the scene
    /// clinging to a wall, and where on the wall. The chapter reads it once when it hands control
    /// back, then clears it, so a retry or a load does not read it again.
    /// </summary>
    public static class SwingStoryHandoff
    {
        /// <summary>He was left on a wall at the scene's end.</summary>
        public static bool OnWall { get; set; }
        /// <summary>Where on the wall he hangs.</summary>
        public static Vector3 WallPoint { get; set; }
        /// <summary>The wall's outward face there.</summary>
        public static Vector3 WallNormal { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Clear(); }

        /// <summary>The note is used up: nothing is left for the next hand-off.</summary>
        public static void Clear()
        {
            OnWall = false;
            WallPoint = Vector3.zero;
            WallNormal = Vector3.zero;
        }
    }
}
