/*
 * Keeps player options in PlayerPrefs under one prefix, caches them in static fields with
 * clamping, and applies graphics settings. Every getter calls Load, which reads the preferences
 * once until Commit or Reset clears the loaded flag. Set writes a value and commits it. Only the
 * Quality, Fps and Adaptive integer keys reapply graphics and raise Changed.
 */
using System;
using TalbeRen.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public static class StudyGameOptions
{
    private const string Prefix = "Study.Options.";
    private static UniversalRenderPipelineAsset desktopPipeline;
    private static bool loaded;
    private static int quality, fps, webFrameTarget;
    private static bool adaptive, showFps, invert;
    private static float cameraSensitivity, zoomSensitivity;
    internal static int ReviewFrameTarget;

    public static event Action Changed;

    public static int DefaultFps { get { return Application.isMobilePlatform ? 30 : 120; } }
    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        // Out-of-range values are clamped, for example a stored quality of 5 reads as 3.
        quality = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Quality", 0), 0, 3);
        // Only 30, 60, 90 or 120 are kept, so a stored 45 becomes 60. A missing key uses
        // DefaultFps.
        fps = ValidFps(PlayerPrefs.GetInt(Prefix + "Fps", DefaultFps));
        adaptive = PlayerPrefs.GetInt(Prefix + "Adaptive", 0) == 1;
        showFps = PlayerPrefs.GetInt(Prefix + "ShowFps", 1) == 1;
        cameraSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "CameraSensitivity", 1), .25f, 2);
        zoomSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "ZoomSensitivity", 1), .5f, 2);
        invert = PlayerPrefs.GetInt(Prefix + "InvertCamera", 0) == 1;
    }
    /// <summary>
    /// Clears cached values, the cloned pipeline and event subscribers at subsystem registration,
    /// so nothing carries over from an earlier play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { loaded = false; desktopPipeline = null; webFrameTarget = ReviewFrameTarget = 0; Changed = null; }
    public static int Quality { get { Load(); return quality; } }
    public static int Fps { get { Load(); return fps; } }
    public static bool Adaptive { get { Load(); return adaptive; } }
    public static bool ShowFps { get { Load(); return showFps; } }
    public static float CameraSensitivity { get { Load(); return cameraSensitivity; } }
    public static float ZoomSensitivity { get { Load(); return zoomSensitivity; } }
    public static bool InvertCamera { get { Load(); return invert; } }
    /// <summary>
    /// Quality 1 lowers LOD detail to 0.7, quality 3 raises it to 1.2, and qualities 0 and 2 keep
    /// 1.
    /// </summary>
    public static float DetailScale { get { return Quality == 1 ? .7f : Quality == 3 ? 1.2f : 1; } }

    public static int TargetFps
    {
        get
        {
            // A positive review target overrides everything. Otherwise the frame rate is capped at
            // 30 while the front end is visible, so 120 becomes 30.
            if (ReviewFrameTarget > 0) return ReviewFrameTarget;
            return StudyFrontEnd.Visible ? Mathf.Min(30, Fps) : Fps;
        }
    }

    private static int ValidFps(int fps)
    {
        switch (fps) { case 30: case 60: case 90: case 120: return fps; default: return 60; }
    }

    public static void Set(string key, int value)
    {
        PlayerPrefs.SetInt(Prefix + key, value);
        // Any other integer key is reloaded without reapplying graphics or raising Changed.
        Commit(key == "Quality" || key == "Fps" || key == "Adaptive");
    }
    /// <summary>
    /// Float options never reapply graphics or raise Changed.
    /// </summary>
    public static void Set(string key, float value) { PlayerPrefs.SetFloat(Prefix + key, value); Commit(false); }
    public static void Commit(bool graphics = true)
    {
        // Clearing the flag makes Load read PlayerPrefs again, so cached fields pick up the values
        // just written.
        loaded = false; Load();
        if (graphics) { ApplyGraphics(); Changed?.Invoke(); }
    }

    public static StudyMobilePerformance.Budget Budget(StudyMobilePerformance.Budget budget)
    {
        float scale = Quality == 1 ? .75f : Quality == 2 ? .9f : 1;
        // Quality 1 scales by 0.75, so a long edge of 1920 becomes 1440 and the pixel budget is
        // multiplied by 0.5625.
        budget.longEdge = Mathf.RoundToInt(budget.longEdge * scale); budget.pixels *= scale * scale;
        return budget;
    }

    public static void ApplyFrameLimit()
    {
        // VSync is turned off because targetFrameRate has no effect while it is on; the rate is
        // assigned only when it differs.
        QualitySettings.vSyncCount = 0; if (Application.targetFrameRate != TargetFps) Application.targetFrameRate = TargetFps;
    }

    public static void ApplyGraphics()
    {
        ApplyFrameLimit();
        QualitySettings.lodBias = DetailScale;
        // Quality 1 skips the top mipmap level. Shadows and realtime reflection probes are off at
        // every quality.
        QualitySettings.globalTextureMipmapLimit = Quality == 1 ? 1 : 0;
        QualitySettings.shadows = ShadowQuality.Disable; QualitySettings.realtimeReflectionProbes = false;
        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // Only on the Windows player, the active URP asset is cloned once so that render-scale
            // changes affect the copy, not the shared asset. Later calls reuse that clone.
            if (!desktopPipeline && UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
            { desktopPipeline = UnityEngine.Object.Instantiate(pipeline); desktopPipeline.name = "Qualidade local do PC"; QualitySettings.renderPipeline = desktopPipeline; }
            if (desktopPipeline) desktopPipeline.renderScale = Quality == 1 ? .75f : Quality == 2 ? .9f : 1;
        }
    }
    /// <summary>
    /// Deleting the keys makes Load fall back to its defaults; Commit then reapplies graphics and
    /// raises Changed.
    /// </summary>
    public static void ResetGraphics() { foreach (string key in new string[] { "Quality", "Fps", "Adaptive" }) PlayerPrefs.DeleteKey(Prefix + key); Commit(); }
    public static void ResetControls() { foreach (string key in new string[] { "CameraSensitivity", "ZoomSensitivity", "InvertCamera" }) PlayerPrefs.DeleteKey(Prefix + key); Commit(); }
}
