using UnityEngine;

namespace Swing.UnityPort
{
    // ---------------------------------------------------------------------------
    // SwingContactPose
    //
    // Picks the moment for the contact pose: the very end of LateUpdate, after
    // everything else has written the body this frame. The calculation itself
    // lives in SwingContact; this component only stamps the time and calls it.
    // ---------------------------------------------------------------------------
    [DefaultExecutionOrder(31000)]
    public sealed class SwingContactPose : MonoBehaviour
    {
        /// <summary>
        /// Runs at execution order 31000, after the other LateUpdates have posed the body, so the
        /// contact pose is written last this frame.
        /// </summary>
        private void LateUpdate()
        {
            // The time is stamped before the pose call, so LatePose sees this frame's time.
            SwingContact.PoseTime = Time.time;
            SwingContact.LatePose();
        }
    }
}
