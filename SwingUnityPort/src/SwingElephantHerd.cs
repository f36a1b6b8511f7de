using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The zoo's elephant yard as the herd stands on it: the sunken floor, the pool, its
    /// wallow and the sandy yard. Plan coordinates come from SwingZooLand and SwingZooPlan.</summary>
    public static class SwingElephantHerd
    {
        const float PoolR = 6f;        // same as the yard's exhibit water radius
        const float PoolDeep = 1.4f;   // chosen: deep enough to wade a cow to the belly
        const float WallowR = 9f;      // chosen: a muddy ring three metres round the pool

        static float PoolE(Vector2 v) => (v - SwingZooPlan.ElephantPool).magnitude / PoolR;

        /// <summary>The ground height under w: the yard's sunken floor (dipping into the pool) or grade.</summary>
        public static float GroundAt(Vector3 w)
        {
            Vector2 v = SwingZooLand.L(w);
            float grade = SwingZooLand.Origin.y;
            if (!SwingZooPlan.PitFloorAt(v.x, v.y, out float floor)) return grade;
            float e = PoolE(v);
            // The pool's bed falls from its rim to full depth at its middle.
            if (e < 1f) floor -= PoolDeep * Mathf.SmoothStep(0f, 1f, 1f - e);
            return grade + floor;
        }

        /// <summary>The pool's surface over w, NaN where there is no water.</summary>
        public static float WaterTopAt(Vector3 w)
        {
            Vector2 v = SwingZooLand.L(w);
            if (!SwingZooPlan.ElephantYard.Contains(v) || PoolE(v) >= 1f) return float.NaN;
            return SwingZooLand.Origin.y + SwingZooPlan.ElephantFloor - 0.1f;   // chosen: a hand below the floor's rim
        }

        /// <summary>In the mud round the pool.</summary>
        public static bool InWallow(Vector3 w)
        {
            Vector2 v = SwingZooLand.L(w);
            return SwingZooPlan.ElephantYard.Contains(v) && (v - SwingZooPlan.ElephantPool).magnitude < WallowR;
        }

        /// <summary>On the yard's sand.</summary>
        public static bool InYard(Vector3 w) => SwingZooPlan.ElephantYard.Contains(SwingZooLand.L(w));
    }
}
