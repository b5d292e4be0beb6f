using System.Diagnostics;

/// <summary>
/// Main-thread time spent on the camera rig, on scenery drawing and on slices of map loading.
/// CameraMs and SceneryMs are the totals of the last finished frame; LoadingPeakMs is the longest
/// load slice since BeginLoading.
/// </summary>
public static class StudyPerformanceWork
{
    static int frame = -1; static float camera, scenery;
    public static float CameraMs { get { Roll(); return lastCamera; } }
    public static float SceneryMs { get { Roll(); return lastScenery; } }
    public static float LoadingPeakMs { get; private set; }
    static float lastCamera, lastScenery;

    static float Since(long start) { return (float)((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency); }
    static void Roll()
    {
        int now = UnityEngine.Time.frameCount;
        if (now == frame) return;
        // The first call of a new frame closes the previous one.
        lastCamera = camera; lastScenery = scenery; camera = scenery = 0; frame = now;
    }
    public static void Camera(long start) { Roll(); camera += Since(start); }
    public static void Scenery(long start) { Roll(); scenery += Since(start); }
    public static void BeginLoading() { LoadingPeakMs = 0; }
    public static void LoadSlice(long start) { float ms = Since(start); if (ms > LoadingPeakMs) LoadingPeakMs = ms; }
}
