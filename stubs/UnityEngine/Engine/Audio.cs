// Stand-in for UnityEngine audio: clips keep their samples (an imported clip from a 16-bit PCM .wav), sources keep their settings and play for the clip's length on the real clock; no sound is output and no microphone is present.
using System;
using System.Text;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        [SerializeField] float[] m_Data = new float[0];
        [SerializeField] int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        /// <summary>
        /// loadState is always Loaded and LoadAudioData always succeeds here, while in Unity a clip
        /// whose data is not preloaded starts Unloaded and loads only when asked.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        // The audio importer's part for a 16-bit PCM .wav file: its format chunk, then its samples.
        internal static AudioClip FromWav(string name, byte[] wav)
        {
            int channels = 1, frequency = 44100;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(wav, pos + 10); frequency = BitConverter.ToInt32(wav, pos + 12); }
                else if (id == "data")
                {
                    var data = new float[size / 2];
                    for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(wav, pos + 8 + 2 * i) / 32768f;
                    var clip = Create(name, data.Length / channels, channels, frequency, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                pos += 8 + size + (size & 1);
            }
            return null;
        }

        // offsetSamples counts sample frames; the data is interleaved by channel, and reading wraps around the clip.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            int start = (offsetSamples % m_Samples + m_Samples) % m_Samples * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f, m_Pitch = 1f;
        [SerializeField] bool m_Loop, m_PlayOnAwake = true, m_Mute;
        [SerializeField] float m_SpatialBlend, m_MinDistance = 1f, m_MaxDistance = 500f, m_DopplerLevel = 1f;
        [SerializeField] AudioRolloffMode m_Rolloff;

        // Playback position in seconds is kept as a start on the unscaled clock, as audio runs in real time.
        bool playing, paused;
        float startClock, pausedAt, oneShotsEnd;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = value; }
        public AudioRolloffMode rolloffMode { get => m_Rolloff; set => m_Rolloff = value; }

        float Elapsed => (paused ? pausedAt : Time.unscaledTime - startClock) * Mathf.Abs(m_Pitch);

        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return Time.unscaledTime < oneShotsEnd;
                if (m_Clip == null || (!m_Loop && Elapsed >= m_Clip.length)) playing = false;
                return playing || Time.unscaledTime < oneShotsEnd;
            }
        }

        public float time
        {
            get
            {
                if (!playing || m_Clip == null || m_Clip.length <= 0f) return 0f;
                float t = Elapsed;
                return m_Loop ? t % m_Clip.length : Mathf.Min(t, m_Clip.length);
            }
            set
            {
                float t = m_Pitch != 0f ? value / Mathf.Abs(m_Pitch) : 0f;
                if (paused) pausedAt = t; else startClock = Time.unscaledTime - t;
            }
        }

        public void Play()
        {
            if (m_Clip == null) return;
            playing = true; paused = false; startClock = Time.unscaledTime;
        }
        public void Stop() { playing = false; paused = false; oneShotsEnd = 0f; }
        public void Pause() { if (playing && !paused) { pausedAt = Time.unscaledTime - startClock; paused = true; } }
        public void UnPause() { if (paused) { startClock = Time.unscaledTime - pausedAt; paused = false; } }

        // A one-shot plays beside the source's own clip; the source counts as playing until it ends.
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float end = Time.unscaledTime + clip.length / Mathf.Max(0.01f, Mathf.Abs(m_Pitch));
            if (end > oneShotsEnd) oneShotsEnd = end;
        }
    }

    public class AudioListener : Behaviour
    {
        static float masterVolume = 1f;
        static AudioListener() { StandInPlayer.OnReset += () => { masterVolume = 1f; pause = false; }; }
        public static float volume { get => masterVolume; set => masterVolume = Mathf.Clamp01(value); }
        /// <summary>
        /// pause only stores the flag in this stub, so sources keep counting time and isPlaying is
        /// unchanged, while Unity halts the sources while the listener is paused.
        /// </summary>
        public static bool pause { get; set; }
    }

    // No capture device exists on these machines.
    public static class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) { Debug.LogError("Microphone: no recording device found."); return null; }
        public static void End(string deviceName) { }
        public static int GetPosition(string deviceName) => 0;
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
    }
}

