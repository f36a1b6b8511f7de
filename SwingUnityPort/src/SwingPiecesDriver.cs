using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Drives the engine from Unity's render loop.
    /// </summary>
    public sealed class SwingPiecesDriver : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update this frame, so engine ticks see final state.
        /// </summary>
        private void LateUpdate()
        {
            SwingPieces.Tick();
        }
    }
}
