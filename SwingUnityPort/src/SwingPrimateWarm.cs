using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Builds the primate bodies ahead, a short slice of work each frame, through
    /// SwingPrimateBody's Ready/Warm pair; it removes its own object once all are built.
    public sealed class SwingPrimateWarm : MonoBehaviour
    {
        static readonly SwingPrimateBody.Kind[] Order = {
            SwingPrimateBody.Kind.Macaque, SwingPrimateBody.Kind.Gibbon, SwingPrimateBody.Kind.Gorilla
        };

        void Update()
        {
            // About 2.5 ms of building per frame.
            long until = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 400L;
            foreach (SwingPrimateBody.Kind k in Order)
                if (!SwingPrimateBody.Ready(k)) { SwingPrimateBody.Warm(k, until); return; }
            Destroy(gameObject);
        }
    }
}
