/*
 * Wraps the Unity Microphone API as a mic source. Start picks the saved device (or the first one),
 * fits 16 kHz into the device caps and records into a looping one-second clip. TryReadWindow
 * copies the whole clip into a ring buffer and extracts the dst.Length samples that end at the
 * current record position, wrapping around the start. Exceptions from Microphone are caught and
 * reported as not running or as no data.
 */
using UnityEngine;

namespace TalbeRen.Input.Mic
{
    public sealed class StandaloneMicSource : IMicSource
    {
        const int RequestRate = 16000;
        const int LengthSec = 1;

        string _device;
        AudioClip _clip;
        int _rate;
        float[] _ring;

        bool _running;

        public bool Available
        {
            get
            {
                try { return Microphone.devices != null && Microphone.devices.Length > 0; }
                catch { return false; }
            }
        }

        public void Start()
        {
            if (_running || !Available) return;
            try
            {
                _device = PickDevice();

                Microphone.GetDeviceCaps(_device, out int minRate, out int maxRate);
                // Caps of 0/0 mean any rate is accepted. Otherwise 16000 is clamped into [min,
                // max], with a zero bound treated as 16000.
                _rate = (minRate == 0 && maxRate == 0)
                    ? RequestRate
                    : Mathf.Clamp(RequestRate, minRate == 0 ? RequestRate : minRate,
                                                maxRate == 0 ? RequestRate : maxRate);

                _clip = Microphone.Start(_device, true, LengthSec, _rate);
                // The ring holds one second at _rate, matching the clip length, so record
                // positions index it directly.
                _ring = new float[_rate];
                _running = _clip != null;
            }
            catch { _running = false; _clip = null; }
        }

        static string PickDevice()
        {
            var devs = Microphone.devices;
            string saved = TalbeRen.Settings.GameSettings.MicDeviceName;
            if (!string.IsNullOrEmpty(saved))
                foreach (var n in devs)
                    if (n == saved) return n;
            // Falls back to the first device when no name is saved or the saved one is absent.
            return devs[0];
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _clip = null;
            try { Microphone.End(_device); } catch { }
        }

        public bool TryReadWindow(float[] dst, out int sampleRate)
        {
            sampleRate = _rate;
            if (!_running || _clip == null) return false;
            int pos;
            try
            {
                pos = Microphone.GetPosition(_device);
                // A negative position means no usable write position.
                if (pos < 0) return false;
                _clip.GetData(_ring, 0);
            }
            catch { return false; }

            int n = dst.Length;
            for (int i = 0; i < n; i++)
            {
                // The window ends just before the write position. For example, with pos 100, n
                // 1024 and rate 16000, i=0 gives p = −924, which wraps to 15076.
                int p = pos - n + i;
                if (p < 0) p += _ring.Length;
                dst[i] = _ring[p];
            }
            return true;
        }
    }
}
