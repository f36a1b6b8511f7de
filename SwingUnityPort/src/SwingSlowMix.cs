using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// How deep the slowed-time mix is: 0 at normal speed, rising to 1 as time stands still.
    /// </summary>
    public static class SwingSlowMix
    {
        public static float Depth => Mathf.Clamp01(1f - Time.timeScale);
    }
}
