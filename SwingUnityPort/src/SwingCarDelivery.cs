using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// His own car: it becomes his when the car perk is granted (the grant writes the perk's told
    /// key), and while a delivery is under way the radar shows where it is.
    /// </summary>
    public static class SwingCarDelivery
    {
        static Transform _coming;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _coming = null; }

        /// <summary>The car is his once the car perk has been granted.</summary>
        public static bool His => SwingPowerGrant.PerkTold(SwingPowerGrant.PerkCar);

        /// <summary>Where the car being delivered is, while one is on its way.</summary>
        public static bool OnItsWay(out Vector3 at)
        {
            bool on = _coming != null && !His;
            at = on ? _coming.position : Vector3.zero;
            return on;
        }
    }
}
