// Stand-in for Unity's profiler API (Unity.Profiling, UnityEngine.Profiling): markers cost nothing, recorders report not valid, memory sizes are unknown (0).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string _name;
        public ProfilerCategory(string name) { _name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) => default;
        /// <summary>
        /// Never valid, and LastValue always stays 0, whereas Unity's recorder collects the named
        /// stat when that stat exists.
        /// </summary>
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
