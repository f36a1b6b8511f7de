/*
 * Calls SwingFire.LateBodies each LateUpdate, using execution order 30800.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(30800)]
    public sealed class SwingFireLate : MonoBehaviour
    {
        private void LateUpdate() => SwingFire.LateBodies();
    }
}
