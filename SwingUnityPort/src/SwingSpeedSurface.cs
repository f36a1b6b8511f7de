using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The speed-surface switch on the player: while enabled, the surface solver owns his wall
    /// contact and velocity, so the motor's ground path and the wall slide leave them alone.
    /// </summary>
    public sealed class SwingSpeedSurface : MonoBehaviour
    {
        public bool enableSpeedSurface;
    }
}
