// Stand-in for Unity's profiler API (Unity.Profiling, UnityEngine.Profiling): markers cost nothing, recorders report not valid, memory sizes are unknown (0).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string _name;
        public ProfilerCategory(string name) { _name = name; }
        public string Name => _name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Ai => new ProfilerCategory("Ai");
        public static ProfilerCategory Gui => new ProfilerCategory("Gui");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public ProfilerMarker(ProfilerCategory category, string name) { }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) => default;
        public bool Valid => false;
        public bool IsRunning => false;
        public long LastValue => 0;
        public double LastValueAsDouble => 0;
        public long CurrentValue => 0;
        public int Count => 0;
        public void Start() { }
        public void Stop() { }
        public void Reset() { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
    }
}
