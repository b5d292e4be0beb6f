// Stand-in for the render pipeline packages (UnityEngine.Rendering's pipeline settings and URP): assets that keep their settings; nothing is rendered.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static GraphicsSettings() { StandInPlayer.OnReset += () => defaultRenderPipeline = null; }

        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        // No quality-level override is kept here, so the current pipeline is the default one.
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] float m_RenderScale = 1f;
        [SerializeField] int m_MSAA = 1;
        [SerializeField] bool m_SupportsHDR = true;
        [SerializeField] float m_ShadowDistance = 50f;

        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
    }
}
