// Stand-in for UnityEngine.Time: the clocks of the stand-in player's frames (fixed step 1/60 s by default, timeScale on the scaled ones).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static double scaledTime, unscaledTimeValue, fixedTimeValue, fixedUnscaledTimeValue, virtualRealtime, levelLoadTime;
        internal static float delta, unscaledDelta;
        internal static bool inFixed;
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        static float scale = 1f;

        internal static void ResetClocks()
        {
            scaledTime = unscaledTimeValue = fixedTimeValue = fixedUnscaledTimeValue = virtualRealtime = levelLoadTime = 0;
            delta = unscaledDelta = 0f;
            inFixed = false;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 1f / 60f;
            maximumDeltaTime = 1f / 3f;
            clock.Restart();
        }

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedTimeValue : scaledTime;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble => inFixed ? fixedUnscaledTimeValue : unscaledTimeValue;
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => inFixed ? fixedDeltaTime : unscaledDelta;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        // Paced: the real clock. Unpaced: advances with the frames, so a wait in real time takes the same frames.
        public static double realtimeSinceStartupAsDouble => StandInPlayer.Paced ? clock.Elapsed.TotalSeconds : virtualRealtime;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    }
}
