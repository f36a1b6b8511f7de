using System.Runtime.CompilerServices;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Lane traffic under a power cut. Where the grid is dark the signals are out, so cars drive
    /// slower and take each dark junction as an all-way stop: brake to the line, wait there a
    /// moment, then cross. Lit junctions keep their signals.
    /// </summary>
    public static class SwingBlackoutStreets
    {
        private const float U = 6.76f;
        // The share of cruise kept on a dark street and the wait at a dark line are chosen values;
        // the code gives neither.
        private const float DarkCruise = 0.65f;
        private const float Wait = 1.1f;
        // A car within 9 units (about 1.3 m) of the line and slower than 6 units a second counts
        // as stopped at it.
        private const float AtLine = 9f, Still = 6f;
        // Junction returns this when the signal should decide; SwingTraffic reads anything at or
        // below -1.5 as "not mine".
        private const float SignalRules = -2f;

        private sealed class Hold
        {
            public int gx = int.MinValue, gz = int.MinValue;
            public float since = -1f;
            public bool crossing;
        }

        private static readonly ConditionalWeakTable<SwingTraffic.Car, Hold> _holds = new ConditionalWeakTable<SwingTraffic.Car, Hold>();

        /// <summary>The cruise speed a car keeps: cut on a dark street, unchanged on a lit one.</summary>
        public static float Cruise(SwingTraffic.Car c, float cruise)
        {
            if (c == null || !SwingJobPowerGrid.Live) return cruise;
            return SwingJobPowerGrid.DarkSource(c.WorldPos) ? cruise * DarkCruise : cruise;
        }

        /// <summary>
        /// The gap a car keeps to a dark junction's stop line: the gap itself while it brakes and
        /// waits, -1 once its wait is done and it may cross. Returns -2 when the junction is lit,
        /// so the signal decides.
        /// </summary>
        public static float Junction(SwingTraffic.Car c, float gap, int gx, int gz, float centre)
        {
            if (c == null || !SwingJobPowerGrid.Live) return SignalRules;
            float street = c.alongZ ? (gx + 0.5f) * SwingCityBoxes.CellX : (gz + 0.5f) * SwingCityBoxes.CellZ;
            Vector3 box = c.alongZ ? new Vector3(street, 0f, centre) : new Vector3(centre, 0f, street);
            if (!SwingJobPowerGrid.DarkSource(box)) return SignalRules;

            Hold h = _holds.GetOrCreateValue(c);
            if (h.gx != gx || h.gz != gz)
            {
                h.gx = gx;
                h.gz = gz;
                h.since = -1f;
                h.crossing = false;
            }
            if (h.crossing) return -1f;
            if (gap <= AtLine && c.speed < Still)
            {
                if (h.since < 0f) h.since = Time.time;
                if (Time.time - h.since >= Wait)
                {
                    h.crossing = true;
                    return -1f;
                }
            }
            return gap;
        }
    }
}
