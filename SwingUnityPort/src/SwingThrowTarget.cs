using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Direction-aware aim target. Scans traffic, vans, opponents, the rival and bystanders once,
    /// keeping only those in range and inside the cone along the travel direction, and ranks them
    /// by kind, alignment and nearness. Also gives the clamped lift for a ballistic throw.
    /// </summary>
    public static class SwingThrowTarget
    {
        const float U = 6.76f;
        public const float MinRange = 45f;
        public const float MaxRange = 900f;
        public const float ConeDot = 0.72f;

        public static bool Best(float ox, float oz, float ax, float az, object skip, out Vector3 target)
        {
            target = Vector3.zero;
            float bestScore = -1f;
            Vector3 best = Vector3.zero;

            void Consider(float tx, float ty, float tz, float weight)
            {
                float u = tx - ox, v = tz - oz;
                float dist = Mathf.Sqrt(u * u + v * v);
                // Targets closer than MinRange are rejected, which also keeps dist away from zero
                // in the divisions below.
                if (dist < MinRange || dist > MaxRange) return;
                // Assumes (ax, az) is unit length; otherwise the dot product is scaled and the
                // ConeDot test shifts.
                float align = (u / dist) * ax + (v / dist) * az;   // along travel
                if (align < ConeDot) return;                       // outside the arc: a whiff
                // The score is zero at the cone edge and at MaxRange, so a target there is still
                // accepted (0 > -1) but loses to anything better aimed or nearer. Example: weight
                // 2, align 0.86, dist 450 gives 2 * 0.14 * 0.5 = 0.14.
                float score = weight * (align - ConeDot) * (1f - dist / MaxRange);
                if (score > bestScore) { bestScore = score; best = new Vector3(tx, ty, tz); }
            }

            var traffic = SwingTraffic.Instance;                   // traffic cars: 2.0x
            if (traffic != null)
                foreach (var c in traffic.Cars)
                    if (c != null && (object)c != skip && c.root != null)
                        { var p = c.root.position * U; Consider(p.x, p.y + 5f, p.z, 2f); }

            var vans = SwingVanController.Instance;                // vans: 2.4x
            if (vans != null)
                foreach (var c in vans.Vans)
                    if (c != null && (object)c != skip && c.root != null && c.root.gameObject.activeSelf)
                        Consider(c.pos.x, c.pos.y + 9f, c.pos.z, 2.4f);

            var rules = Object.FindFirstObjectByType<SwingOpponentDirector>();     // 3.0x
            if (rules != null && rules.AnyShown)
                foreach (var r in rules.Opponents)
                    if (r != null && (object)r != skip && !r.populationDisabled && rules.Shows(r) &&
                        (r.state == "stand" || r.state == "recover"))
                        { var w = r.N[1].pos; Consider(w.x, w.y, w.z, 3f); }

            var rival = Object.FindFirstObjectByType<SwingRival>();                // 3.0x
            if (rival != null && (object)rival != skip && !rival.Down)
                Consider(rival.pos.x, rival.pos.y + 8f, rival.pos.z, 3f);

            var civs = SwingBystanders.Instance;                   // bystanders: 1.0x
            if (civs != null)
                foreach (var c in civs.Civs)
                    if (c != null && (object)c != skip && c.routeActive && c.root != null && c.root.gameObject.activeInHierarchy &&
                        c.state == "stand")
                        Consider(c.pos.x, c.pos.y + 8f, c.pos.z, 1f);

            // bestScore stays -1 only when no candidate passed the range and cone tests.
            if (bestScore < 0f) return false;
            target = best;
            return true;
        }

        // Upward launch speed that carries a throw at horizontal speed v onto the target, clamped.
        public static float BallisticLift(Vector3 src, Vector3 target, float v, float gravity, float min, float max)
        {
            float dx = target.x - src.x, dz = target.z - src.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // Zero horizontal distance or speed would divide by zero below, so the floor value is
            // returned instead.
            if (dist < 0.0001f || v < 0.0001f) return min;
            float t = dist / v;
            // Vertical speed vy that meets target height after time t: dy = vy*t - g*t²/2, so vy =
            // g*t/2 + dy/t. Example: dist 60, v 30 gives t 2; with gravity 10 and dy 0, lift is
            // 10.
            float climb = 0.5f * gravity * t + (target.y - src.y) / t;
            return Mathf.Clamp(climb, min, max);
        }
    }
}
