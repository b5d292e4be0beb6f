// Stand-in for the Visual Effect Graph (UnityEngine.VFX): effects keep their play state; nothing is simulated or drawn.
namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        public bool pause { get; set; }
        public float playRate { get; set; } = 1f;
        public int aliveParticleCount => 0;
        public bool culled => true;
        public bool isPlaying { get; private set; } = true;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Reinit() { isPlaying = true; pause = false; }
        public void SendEvent(string eventName) { }
    }

    public class VFXRenderer : Renderer { }
}
