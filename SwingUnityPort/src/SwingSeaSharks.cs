using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The sharks of the open sea, as the jobs steer them.</summary>
    public static class SwingSeaSharks
    {
        /// <summary>
        /// Where a job wants the sharks to gather, asked each time it is needed; null, or a null
        /// answer, leaves them to roam. A job clears it only while it is still its own.
        /// </summary>
        public static Func<Vector3?> Gather { get; set; }

        /// <summary>
        /// An electric shock through the water at at: every shark body within reach is stunned and
        /// counted. A stunned stalking fin gives up; one that has him already is left to finish.
        /// </summary>
        public static int Shocked(Vector3 at, float reach)
        {
            var home = UnityEngine.Object.FindFirstObjectByType<SwingShark>();
            if (home == null) return 0;
            int n = 0;
            foreach (Transform shark in home.transform)
                if (shark.gameObject.activeInHierarchy && (shark.position - at).sqrMagnitude <= reach * reach) n++;
            if (n > 0 && !SwingShark.Holding) SwingShark.Cancel();
            return n;
        }
    }
}
