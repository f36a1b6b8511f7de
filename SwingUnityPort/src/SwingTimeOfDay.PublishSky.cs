using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingTimeOfDay : MonoBehaviour
    {
        // Width in day fraction of the ramp over which the sun disc comes up or goes down
        // around sunrise and sunset (chosen).
        const float DiscRamp = 0.05f;

        /// <summary>
        /// Hand the sky this frame's light: the sun's way and colour from the keys, the zenith
        /// and the far side from the keys, the horizon in the fog's colour, and the night (moon,
        /// stars, city glow) by how far the sun is down, all veiled by the weather.
        /// </summary>
        void PublishSky(float t, Key a, Key b, float f, Color fc)
        {
            // 1 between sunrise and sunset, ramping at each.
            float day = Mathf.Clamp01((t - RiseKey.t + DiscRamp) / DiscRamp)
                      * Mathf.Clamp01((SetKey.t + DiscRamp - t) / DiscRamp);
            float clear = 1f - Mathf.Clamp01(SwingWeather.Cloud);

            Vector3 toSun = Vector3.Lerp(a.sunOffset, b.sunOffset, f);
            if (toSun.sqrMagnitude < 1e-4f) toSun = Vector3.up;
            // The moon stands where the night key puts the light, whatever the hour.
            Vector3 toMoon = NightKey.sunOffset;

            Color sunColor = Color.Lerp(a.sun, b.sun, f);
            Color zenith = Color.Lerp(a.zen, b.zen, f);
            Color anti = Color.Lerp(a.anti, b.anti, f);
            float night = 1f - day;
            float glow = Mathf.Lerp(a.lampI, b.lampI, f);

            SwingSky.Publish(toSun, sunColor, day * clear, toMoon, night * clear,
                zenith, fc, anti, SwingWeather.Cloud, SwingWeather.Storm, SwingWeather.Fog,
                night * clear, glow);
        }
    }
}
