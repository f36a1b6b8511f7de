// Stand-in for the Unity engine (not Unity): Screen, Resolution, RefreshRate, FullScreenMode, Cursor, CursorLockMode.
using System;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }
    }

    // The screen has a fixed size (1920x1080, or SWING_SCREEN=WxH from the environment) until the
    // game sets another.
    // The one monitor: its native size is the screen's size at start.
    public sealed class Display
    {
        public static Display main { get; } = new Display();

        public int systemWidth { get; } = Screen.width;

        public int systemHeight { get; } = Screen.height;
    }

    public sealed class Screen
    {
        static int _width = 1920;
        static int _height = 1080;

        static Screen()
        {
            string env = Environment.GetEnvironmentVariable("SWING_SCREEN");
            if (string.IsNullOrEmpty(env)) return;
            string[] wh = env.ToLowerInvariant().Split('x');
            if (wh.Length == 2 && int.TryParse(wh[0], out int w) && int.TryParse(wh[1], out int h) && w > 0 && h > 0)
            {
                _width = w;
                _height = h;
            }
        }

        public static int width => _width;

        public static int height => _height;

        /// <summary>
        /// DPI is always 96 here, unlike Unity, which reports the device's DPI, or 0 when it cannot
        /// tell.
        /// </summary>
        public static float dpi => 96f;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => Res(_width, _height);

        /// <summary>
        /// This gives one entry, the current size, unlike Unity, which lists the monitor's
        /// supported full-screen modes.
        /// </summary>
        public static Resolution[] resolutions => new[] { Res(_width, _height) };

        /// <summary>
        /// The change takes effect at once here, unlike Unity, which switches resolution only when
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) _width = width;
            if (height > 0) _height = height;
            fullScreenMode = fullscreenMode;
        }

        static Resolution Res(int w, int h) => new Resolution
        {
            width = w,
            height = h,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 }
        };
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
