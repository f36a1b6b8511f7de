using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        // A path sampled from a curve: n + 1 points at t = 0..1, with the given tag and width.
        static Path loop(string tag, System.Func<float, Vector2> at, int n, float width)
        {
            var p = new Path { tag = tag, width = width };
            for (int k = 0; k <= n; k++) p.pts.Add(at(k / (float)n));
            return p;
        }
    }
}
