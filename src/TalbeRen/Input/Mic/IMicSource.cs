namespace TalbeRen.Input.Mic
{
    /// <summary>A microphone the game reads the latest samples from.</summary>
    public interface IMicSource
    {
        bool Available { get; }
        void Start();
        void Stop();
        /// <summary>Fills dst with the newest samples; false when the microphone is not running.</summary>
        bool TryReadWindow(float[] dst, out int sampleRate);
    }
}
