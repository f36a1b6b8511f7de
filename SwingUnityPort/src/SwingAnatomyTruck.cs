/*
 * Returns a SwingAnatomy.Plan by delegating entirely to SwingAnatomyCar.MakeTruck.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingAnatomyTruck
    {
        public static SwingAnatomy.Plan Make() => SwingAnatomyCar.MakeTruck();
    }
}
