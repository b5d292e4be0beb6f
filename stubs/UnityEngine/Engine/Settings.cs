// Stand-in for the UnityEngine screen, quality, system, render settings and graphics statics: a fixed 1920x1080 screen and an idle desktop machine whose settings keep the values set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public static class QualitySettings
    {
        static readonly string[] levels = { "Low", "Medium", "High" };
        static int level = levels.Length - 1;
        static QualitySettings() { StandInPlayer.OnReset += () => { level = levels.Length - 1; vSyncCount = 1; lodBias = 1f; shadows = ShadowQuality.All; globalTextureMipmapLimit = 0; realtimeReflectionProbes = true; }; }

        public static string[] names => (string[])levels.Clone();
        public static int GetQualityLevel() => level;
        /// <summary>
        /// The applyExpensiveChanges argument is ignored, while in Unity passing false holds back
        /// costly changes such as anti-aliasing; an index outside the three names leaves the level
        /// as it was.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { if (index >= 0 && index < levels.Length) level = index; }
        /// <summary>
        /// Always Linear here, while Unity reports the color space chosen in the project's player
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class SystemInfo
    {
        public static string deviceModel => "Stand-in PC";
        public static string processorType => "Stand-in CPU";
        public static string graphicsDeviceName => "Null Device";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsShaderLevel => 50;
        public static bool supportsInstancing => true;
        public static int supportsMultisampledTextures => 1;
    }

    public static class RenderSettings
    {
        static RenderSettings() { StandInPlayer.OnReset += Defaults; }
        static void Defaults()
        {
            fog = false; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f); fogMode = FogMode.ExponentialSquared; fogDensity = 0.01f;
            fogStartDistance = 0f; fogEndDistance = 300f; ambientMode = Rendering.AmbientMode.Skybox;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f); ambientIntensity = 1f; 
        }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class DynamicGI
    {
        // No global illumination is computed: refreshing the environment lighting has nothing to redo.
        public static void UpdateEnvironment() { }
    }

    public static class Graphics
    {
        // With no renderer, a draw call draws nothing.
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties = null,
            Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null,
            Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes)
        {
            // Only the upper bound is checked, so a negative count or one larger than
            // matrices.Length passes silently here, while Unity throws for both.
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null,
            Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null,
            Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes)
        {
            if (matrices.Count > 1023) throw new ArgumentOutOfRangeException(nameof(matrices), "Count must be in the range of 0 to 1023.");
        }
    }

    public static class Gizmos
    {
        // Gizmos are drawn only in the editor's scene view: these calls keep the state and draw nothing.
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        static FrameTiming latest;
        // The main thread's time is the frame's unscaled time; no render thread or GPU works here.
        public static void CaptureFrameTimings() => latest = new FrameTiming { cpuFrameTime = Time.unscaledDeltaTime * 1000.0, cpuMainThreadFrameTime = Time.unscaledDeltaTime * 1000.0 };
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            // At most one frame is ever written and 1 returned, whatever numFrames asks for; Unity
            // can return up to numFrames recorded frames.
            if (timings == null || timings.Length == 0 || numFrames == 0) return 0;
            timings[0] = latest;
            return 1;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so the screenshot is a blank screen-sized PNG.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            var tex = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
            // The file is written at once, and a relative name resolves against the process's
            // working directory; Unity takes the screenshot at the end of the frame.
            string path = Path.GetFullPath(filename);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Object.DestroyImmediate(tex);
        }
    }
}
