/*
 * Holds static helpers that judge from 1024-sample windows whether the microphone hears blowing.
 * Rms measures loudness, LowBandRatio gives the share of spectral power below about 500 Hz, and
 * FlutterScore gives the share of envelope power in a low modulation band. IsBlowing and LevelOf
 * compare loudness against gates scaled from a noise floor and sensitivity, and HysteresisStep
 * debounces the result. The spectral methods share static scratch buffers, so calls must not
 * overlap and each result depends only on the current call. Inputs must hold at least N samples.
 */
using System;

namespace TalbeRen.Input.Mic
{
    public static class RaspberryDetector
    {
        const float LowRatioThreshold = 0.6f;
        const float SoftMargin = 2f;
        const float HardMargin = 6f;

        public static bool IsBlowing(float rms, float lowRatio, float noiseFloor, float sensitivity)
        {
            // Sensitivity is floored at 0.25, so the gate is at most 8× the noise floor, and
            // higher sensitivity lowers it. For example, floor 0.01 and sensitivity 1 give a gate
            // of 0.02.
            float gate = noiseFloor * (SoftMargin / Math.Max(0.25f, sensitivity));
            return rms > gate && lowRatio > LowRatioThreshold;
        }

        public static float LevelOf(float rms, float noiseFloor, float sensitivity)
        {
            float soft = noiseFloor * (SoftMargin / Math.Max(0.25f, sensitivity));
            float hard = noiseFloor * (HardMargin / Math.Max(0.25f, sensitivity));
            // Hard is three times soft for any positive floor, so this branch only runs when the
            // floor is zero or below.
            if (hard <= soft) return rms > soft ? 1f : 0f;
            float t = (rms - soft) / (hard - soft);
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            // Applies smoothstep to t. With floor 0.01 and sensitivity 1, soft is 0.02 and hard is
            // 0.06, so rms 0.04 gives t 0.5 and level 0.5.
            return t * t * (3f - 2f * t);
        }

        public static bool HysteresisStep(bool prev, float level, float onT, float offT)
        {
            // Switching on needs level above onT, but staying on only needs it above offT. With
            // offT below onT, a level hovering near one threshold does not flicker.
            return prev ? level > offT : level > onT;
        }

        public static float Rms(float[] x, int count)
        {
            if (count <= 0) return 0f;
            double sum = 0;
            for (int i = 0; i < count; i++) sum += (double)x[i] * x[i];
            return (float)Math.Sqrt(sum / count);
        }

        static readonly float[] _re = new float[N];
        static readonly float[] _im = new float[N];

        static readonly float[] _env = new float[N];

        public static float FlutterScore(float[] x, int sampleRate)
        {
            float[] envelope = _env;
            double mean = 0;
            for (int i = 0; i < N; i++) { envelope[i] = Math.Abs(x[i]); mean += envelope[i]; }
            mean /= N;

            float[] wre = _re, wim = _im;
            Array.Clear(wim, 0, N);
            // Subtracting the mean keeps the DC component out of the envelope spectrum, and bin 0
            // is skipped below anyway.
            for (int i = 0; i < N; i++) wre[i] = (float)(envelope[i] - mean);
            FFT.Forward(wre, wim);

            // Bin k is k·rate/1024 Hz, so these bounds select roughly 15–60 Hz. At 16000 Hz, lo
            // computes to 0 and is raised to 1, while hi is 3.
            int lo = (int)(15360.0 / sampleRate);
            int hi = (int)(61440.0 / sampleRate);
            if (lo < 1) lo = 1;
            double flut = 0, total = 0;
            // Only bins below N/2 are summed, because the upper half mirrors them for real input.
            for (int k = 1; k < N / 2; k++)
            {
                double p = (double)wre[k] * wre[k] + (double)wim[k] * wim[k];
                total += p;
                if (k >= lo && k <= hi) flut += p;
            }
            // Near-silent windows return 0 instead of dividing by a tiny total.
            return total > 1e-12 ? (float)(flut / total) : 0f;
        }

        const int N = 1024;

        public static float LowBandRatio(float[] x, int sampleRate)
        {
            var re = _re;
            var im = _im;
            Array.Clear(im, 0, N);
            for (int i = 0; i < N; i++)
            {
                // Applies a Hann window over the 1024 samples (1023 = N−1) to reduce spectral
                // leakage before the FFT.
                float w = 0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * i / 1023);
                re[i] = x[i] * w;
            }
            FFT.Forward(re, im);
            // Computes the 500 Hz cutoff bin. At 16000 Hz, 500·1024/16000 = 32, so bins 1..32
            // count as low.
            int cut = (int)(500.0 * N / sampleRate);
            double low = 0, total = 0;
            for (int k = 1; k < N / 2; k++)
            {
                double p = (double)re[k] * re[k] + (double)im[k] * im[k];
                total += p;
                if (k <= cut) low += p;
            }
            return total > 1e-12 ? (float)(low / total) : 0f;
        }
    }
}
