using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Carries a rider with whatever moving floor he stands on (a lift car, a train, a boat, a
    /// car roof). Each call moves him by the floor's velocity over the step; the sum given this
    /// frame is kept so the camera and the motor can take it out of their own motion.
    /// </summary>
    public static class SwingPlatformCarry
    {
        static int _frame = -1;
        static Vector3 _carry, _lead;

        /// <summary>How far the riders were carried this frame; zero on a frame with no carry.</summary>
        public static Vector3 FrameCarry => _frame == Time.frameCount ? _carry : Vector3.zero;

        /// <summary>
        /// Where the floor will be one step on, relative to now: queries made before physics
        /// moves the floor start this far ahead so they see it where he will stand.
        /// </summary>
        public static Vector3 QueryLead => _frame >= Time.frameCount - 1 ? _lead : Vector3.zero;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _frame = -1; _carry = _lead = Vector3.zero; }

        /// <summary>
        /// Moves <paramref name="rider"/> by <paramref name="velocity"/> over this step. With an
        /// anchor (in <paramref name="platform"/>'s space) his height follows the anchor, so a
        /// floor that rises or tilts keeps him on it.
        /// </summary>
        public static void Carry(Rigidbody rider, Vector3 velocity, Component platform, Vector3 anchorLocal)
        {
            if (rider == null) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Vector3 step = velocity * dt;
            if (platform != null && anchorLocal != Vector3.zero)
                step.y = platform.transform.TransformPoint(anchorLocal).y - rider.position.y;
            rider.position += step;
            if (_frame != Time.frameCount) { _frame = Time.frameCount; _carry = Vector3.zero; }
            _carry += step;
            _lead = velocity * dt;
        }
    }
}
