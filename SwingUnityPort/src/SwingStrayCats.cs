using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The stray cats about him: whether they are out and how many (both set from the settings
    /// menu), and the loud noises they hear (blasts, shots), which send them off.
    /// </summary>
    public static class SwingStrayCats
    {
        public static bool On = true;
        /// <summary>How many cats are about him (a starting value chosen here).</summary>
        public static int Count = 6;

        // The loudest noise still ringing: where (metres), how far it carries (metres) and when.
        static Vector3 _noiseAt;
        static float _noiseReach, _noiseTime = -100f;

        /// <summary>
        /// A noise at a point (metres) carrying this far. A louder noise, or one after the last has
        /// died away (two seconds), takes the place of the one kept.
        /// </summary>
        public static void Heard(Vector3 at, float reach)
        {
            if (!On || reach <= 0f) return;
            bool faded = Time.time - _noiseTime > 2f;
            if (!faded && reach < _noiseReach) return;
            _noiseAt = at;
            _noiseReach = reach;
            _noiseTime = Time.time;
        }
    }
}
