// Stand-in for the Unity engine (not Unity): Time, advanced by the stand-in player loop in fixed frame steps.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float frameDelta;
        private static float frameUnscaledDelta;
        private static double frameTime;
        private static double frameUnscaledTime;
        private static double fixedClock;
        private static double levelLoadTime;
        private static bool inFixed;
        private static float scale = 1f;
        private static float fixedStep = 0.02f;

        public static float deltaTime
        {
            get { return inFixed ? fixedStep : frameDelta; }
        }

        public static float unscaledDeltaTime
        {
            get { return inFixed ? fixedStep : frameUnscaledDelta; }
        }

        public static float time
        {
            get { return inFixed ? (float)fixedClock : (float)frameTime; }
        }

        public static float unscaledTime
        {
            get { return (float)frameUnscaledTime; }
        }

        public static float fixedTime
        {
            get { return (float)fixedClock; }
        }

        public static float timeSinceLevelLoad
        {
            get { return (float)(frameTime - levelLoadTime); }
        }

        // Real time, as on a real clock (budget loops in the game rely on it moving within a frame).
        public static float realtimeSinceStartup
        {
            // Counts from when this class's static clock is first set up, not from the start of
            // the game as Unity's realtimeSinceStartup does, so early reads here are smaller.
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return clock.Elapsed.TotalSeconds; }
        }

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        public static float fixedDeltaTime
        {
            get { return fixedStep; }
            set { fixedStep = value > 0.0001f ? value : 0.0001f; }
        }

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float captureDeltaTime { get; set; }

        public static int frameCount { get; private set; }

        internal static void StandInBeginFrame(float step)
        {
            frameCount++;
            float unscaled = captureDeltaTime > 0f ? captureDeltaTime : step;
            frameUnscaledDelta = unscaled;
            frameDelta = System.Math.Min(unscaled, maximumDeltaTime) * scale;
            frameUnscaledTime += unscaled;
            frameTime += frameDelta;
        }

        internal static bool StandInFixedDue()
        {
            return fixedClock + fixedStep <= frameTime + 1e-6;
        }

        // After the loop's cap of fixed rounds, the fixed clock catches up instead of lagging for ever.
        internal static void StandInDropFixedBacklog()
        {
            if (StandInFixedDue())
            {
                fixedClock = frameTime;
            }
        }

        internal static void StandInEnterFixed()
        {
            fixedClock += fixedStep;
            inFixed = true;
        }

        internal static void StandInLeaveFixed()
        {
            inFixed = false;
        }

        internal static void StandInLevelLoaded()
        {
            levelLoadTime = frameTime;
        }
    }
}
