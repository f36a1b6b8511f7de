/*
 * Calls SwingCabCrew.LateStep every frame and disables itself once it returns false.
 */
using UnityEngine;
using Swing;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed class SwingCabCrewLate : MonoBehaviour
    {
        void Update()
        {
            if (!SwingCabCrew.LateStep()) enabled = false;
        }
    }
}
