// Stand-in for the Visual Effect Graph (UnityEngine.VFX): effects keep their play state; nothing is simulated or drawn.
namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        public bool isPlaying { get; private set; } = true;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Reinit() => isPlaying = true;
    }

    public class VFXRenderer : Renderer { }
}
