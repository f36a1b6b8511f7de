using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// How bodies meet the world. This piece holds what a gore body hands out about its drawn
    /// segments: the bone's transform, its two end nodes and whether it is the trunk.
    /// </summary>
    public static partial class SwingBodyWorld
    {
        public struct Drawn
        {
            public Transform t;
            public int a, b;
            public bool trunk;
        }
    }
}
