using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The one pinned waypoint: a flat target in world units (metres × U, x and z) with its label.
    /// </summary>
    public static class SwingWaypoint
    {
        const float U = 6.76f;

        public static bool Active { get; private set; }
        /// <summary>x and z of the pin, in world units.</summary>
        public static Vector2 Target { get; private set; }
        public static string Label { get; private set; } = "";

        public static void Set(float x, float z, string label)
        {
            Target = new Vector2(x, z);
            Label = label ?? "";
            Active = true;
        }

        public static void Clear()
        {
            Active = false;
            Label = "";
        }

        /// <summary>Flat metres from a position (in metres) to the pin; 0 with no pin.</summary>
        public static float DistanceMetres(Vector3 from)
            => Active ? Vector2.Distance(new Vector2(from.x, from.z), Target / U) : 0f;
    }
}
