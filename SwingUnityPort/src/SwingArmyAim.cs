using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The army's aim bracket: one marked target (a point read fresh each frame) that a power's
    /// aim snaps onto when it points within the rules' snap angle of it, and the player's hover
    /// lock as the powers see it.
    /// </summary>
    public static class SwingArmyAim
    {
        private static Func<Vector3?> _mark;
        private static float _snapDeg;
        private static SwingLockOn _lock;

        /// <summary>Whether a target is marked and has a point now.</summary>
        public static bool Marked => _mark != null && Point().HasValue;

        /// <summary>Whether he is hovering with the lock-on.</summary>
        public static bool HoverOn => Lock() != null && _lock.InHover;

        /// <summary>Whether the hover has a target locked.</summary>
        public static bool HoverLocked => Lock() != null && _lock.HoverLocked;

        /// <summary>Mark a target: its point, and how far off it (degrees) an aim still snaps to it.</summary>
        public static void Mark(Func<Vector3?> at, float snapDeg)
        {
            _mark = at;
            _snapDeg = snapDeg;
        }

        public static void Unmark()
        {
            _mark = null;
            _snapDeg = 0f;
        }

        /// <summary>
        /// The marked point, when it is within range of the ray's origin and within the snap
        /// angle of its direction. A snap angle of 0 never snaps.
        /// </summary>
        public static bool Resolve(Ray ray, float range, out Vector3 at)
        {
            at = default;
            Vector3? p = _mark != null ? Point() : null;
            if (!p.HasValue || _snapDeg <= 0f) return false;
            Vector3 d = p.Value - ray.origin;
            if (d.sqrMagnitude > range * range || d.sqrMagnitude < 1e-6f) return false;
            if (Vector3.Angle(ray.direction, d) > _snapDeg) return false;
            at = p.Value;
            return true;
        }

        private static Vector3? Point()
        {
            try { return _mark(); }
            catch (Exception e) { Debug.LogError("[SWING] army · the aim mark threw: " + e); _mark = null; return null; }
        }

        private static SwingLockOn Lock()
        {
            if (_lock == null) _lock = UnityEngine.Object.FindFirstObjectByType<SwingLockOn>();
            return _lock;
        }
    }
}
