using UnityEngine;

namespace Swing.UnityPort
{
    // Runs after other behaviours so the convoy job acts after the camera has moved.
    [DefaultExecutionOrder(10000)]
    public sealed class SwingJobConvoyEyes : MonoBehaviour
    {
        /// <summary>
        /// May stay unassigned; then each frame does nothing.
        /// </summary>
        public SwingJobConvoy job;

        void LateUpdate()
        {
            // Unity's overloaded null check also skips a job whose object was destroyed.
            if (job != null) job.AfterTheCamera();
        }
    }
}
