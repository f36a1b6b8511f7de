using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs the punching dummies' limp ticks at a fixed late point in the frame,
    /// except while a replay is playing.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class SwingLimpRunner : MonoBehaviour
    {
        private void LateUpdate()
        {
            // While a replay plays the dummies are not ticked at all, so their limp state holds
            // until playback stops.
            if (SwingReplay.Replaying) return;
            SwingFleshDummy.LimpAll(Time.deltaTime);
        }
    }
}
