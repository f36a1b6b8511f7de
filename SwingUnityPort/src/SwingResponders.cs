/*
 * Static facade forwarding responder dispatch and the live-incident count to SwingStoreResponders,
 * passing a fixed "a call" label and -1.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingResponders
    {
        public static bool Dispatch(Vector3 at, bool fire, bool police)
        {
            return SwingStoreResponders.DispatchTo(at, fire, police, "a call", -1);
        }

        public static int Live => SwingStoreResponders.LiveIncidents;
    }
}
