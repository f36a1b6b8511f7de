using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The station's spaceplane bay: a parked frame whose mouth the ship goes out and in by, and
    /// whose clamps hold while a ride runs. While any bay holds, it owns the Y key so nothing
    /// else answers it mid-ride.
    /// </summary>
    public sealed class SwingSpaceplaneBay : MonoBehaviour
    {
        // The mouth lies 20 m out along the bay's facing, as SwingSpaceplane takes it without a
        // bay; a bay stands in for that guess with its own frame.
        private static readonly Vector3 MouthLocal = new Vector3(0f, 0f, 20f);
        private static int _holding;
        private bool _held;

        /// <summary>Whether a bay is holding for a ride.</summary>
        public static bool OwnsY => _holding > 0;

        /// <summary>The bay's mouth in world space.</summary>
        public Vector3 Mouth => transform.TransformPoint(MouthLocal);

        /// <summary>Holds or lets go of the bay for a ride.</summary>
        public void Hold(bool on)
        {
            if (on == _held) return;
            _held = on;
            _holding += on ? 1 : -1;
        }

        private void OnDestroy() => Hold(false);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _holding = 0; }
    }
}
