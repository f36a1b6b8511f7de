/*
 * Calls SwingCape.ReplayFrame once per LateUpdate, only while SwingReplay.Showing is true.
 */
using UnityEngine;
using Swing;
using Swing.UnityPort;

namespace Swing.UnityPort {
    /// <summary>
    /// Order 32010 runs this after scripts with lower execution order.
    /// </summary>
    [DefaultExecutionOrder(32010)]
    sealed class SwingCapeTape : MonoBehaviour {
        void LateUpdate() {
            if (SwingReplay.Showing) SwingCape.ReplayFrame();
        }
    }
}
