/*
 * Synthesises each sound cue as a mono 44.1 kHz AudioClip the first time its property is read, and
 * caches it by key. Each property passes its builder to GetOrBuild. Most builders give Build a
 * per-sample waveform closure, which Build samples, shapes with an attack/release envelope and
 * clamps to [-1, 1]. GasThrust and FartLoop fill their own buffers so they can crossfade hiss at
 * the loop seam. Oscillators store phase in cycles and add frequency/SampleRate per sample, so
 * each closure relies on being called once per sample, in order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// Generates the project's sound effects in code — short waveforms synthesised
    /// into AudioClips and cached.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>
        /// Used both as the clip's playback rate and as the time step between samples, so the two
        /// always agree.
        /// </summary>
        const int SampleRate = 44100;

        /// <summary>
        /// Unity reports a destroyed clip as equal to null, so a dead entry fails the check in
        /// GetOrBuild and is rebuilt rather than returned.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Keys must differ between properties; a shared key would make two cues return whichever
        /// clip was built first.
        /// </summary>
        public static AudioClip UiClick => GetOrBuild("ui-click", BuildUiClick);
        public static AudioClip ImpactThud => GetOrBuild("impact-thud", BuildImpactThud);
        public static AudioClip Explosion => GetOrBuild("explosion", BuildExplosion);
        public static AudioClip ElectricZap => GetOrBuild("electric-zap", BuildElectricZap);
        public static AudioClip BoostWhoosh => GetOrBuild("boost-whoosh", BuildBoostWhoosh);
        public static AudioClip CheckpointBlip => GetOrBuild("checkpoint-blip", BuildCheckpointBlip);
        public static AudioClip LapChime => GetOrBuild("lap-chime", BuildLapChime);
        public static AudioClip CountdownBeep => GetOrBuild("countdown-beep", BuildCountdownBeep);
        public static AudioClip GoChord => GetOrBuild("go-chord", BuildGoChord);
        public static AudioClip GoalFanfare => GetOrBuild("goal-fanfare", BuildGoalFanfare);
        public static AudioClip WinStinger => GetOrBuild("win-stinger", BuildWinStinger);
        public static AudioClip LoseStinger => GetOrBuild("lose-stinger", BuildLoseStinger);
        public static AudioClip GasThrust => GetOrBuild("gas-thrust", BuildGasThrust);
        public static AudioClip FartBrap => GetOrBuild("fart-brap", BuildFartBrap);
        public static AudioClip FartLoop => GetOrBuild("fart-loop", BuildFartLoop);
        public static AudioClip FartOut => GetOrBuild("fart-out", BuildFartOut);
        public static AudioClip MusicBed => GetOrBuild("music-bed", BuildMusicBed);

        static AudioClip GetOrBuild(string key, Func<AudioClip> factory)
        {
            if (_cache.TryGetValue(key, out var clip) && clip != null) return clip;
            // The factory runs only on a miss, and its result replaces any destroyed entry under
            // the same key.
            clip = factory();
            _cache[key] = clip;
            return clip;
        }

        /// <summary>
        /// Rounds to whole samples and never goes below one, so AudioClip.Create always gets a
        /// positive length; 0.05 s gives 2205 samples.
        /// </summary>
        static int SamplesFor(float seconds) => Mathf.Max(1, Mathf.RoundToInt(seconds * SampleRate));

        /// <summary>
        /// Linear fade-in over attack seconds and fade-out over the final release seconds, taking
        /// the smaller of the two; zero or negative times turn that side off. Example: dur 0.15,
        /// attack 0.004, release 0.1 at t 0.1 gives a = 1 and r = 0.5, so 0.5.
        /// </summary>
        static float Env(float t, float dur, float attack, float release)
        {
            float a = attack <= 0f ? 1f : Mathf.Clamp01(t / attack);
            float r = release <= 0f ? 1f : Mathf.Clamp01((dur - t) / release);
            return Mathf.Min(a, r);
        }

        /// <summary>Synthesise a mono clip: waveform(t) scaled by a smooth envelope.</summary>
        static AudioClip Build(
            string name, float seconds, Func<float, float> waveform, float attack, float release)
        {
            int n = SamplesFor(seconds);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                // t is time in seconds rather than the index, which lets waveforms write sweeps
                // and switch points in seconds.
                float t = i / (float)SampleRate;
                float env = Env(t, seconds, attack, release);
                // Clamping after the envelope keeps layered mixes whose weights sum above 1 inside
                // the valid sample range.
                data[i] = Mathf.Clamp(waveform(t) * env, -1f, 1f);
            }
            // One channel matches the mono buffer, and the clip is not streamed; SetData at offset
            // 0 fills it from the start.
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // --- individual cues --------------------------------------------------

        static AudioClip BuildUiClick()
        {
            // A fixed seed makes the noise identical each time the clip is rebuilt; the other
            // noisy cues each use their own fixed seed.
            var rnd = new System.Random(1);
            double phase = 0;
            // A 2 ms attack and a 40 ms release in a 50 ms clip leave about 8 ms at full level.
            return Build("ui-click", 0.05f, t =>
            {
                phase += 1800 / (double)SampleRate;                // 1800 Hz tick
                float tone = Mathf.Sin((float)(phase * Math.PI * 2));
                float click = (float)(rnd.NextDouble() * 2 - 1);   // noise transient
                return tone * 0.55f + click * 0.35f;
            }, 0.002f, 0.04f);
        }

        static AudioClip BuildImpactThud()
        {
            var rnd = new System.Random(2);
            double phase = 0;
            return Build("impact-thud", 0.28f, t =>
            {
                // Pitch glides from 140 to 55 Hz over the first 0.22 s, then holds; at t 0.11 it
                // is 97.5 Hz.
                float f = Mathf.Lerp(140f, 55f, Mathf.Clamp01(t / 0.22f));
                phase += f / (double)SampleRate;
                float body = Mathf.Sin((float)(phase * Math.PI * 2));
                // The noise decays with a 0.05 s time constant, so by 0.15 s it is about 5% of its
                // starting level.
                float snap = (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-t / 0.05f);
                return body * 0.8f + snap * 0.5f;
            }, 0.002f, 0.24f);
        }

        static AudioClip BuildExplosion()
        {
            var rnd = new System.Random(3);
            double phase = 0;
            float lp = 0f;
            return Build("explosion", 0.9f, t =>
            {
                float n = (float)(rnd.NextDouble() * 2 - 1);
                // One-pole smoothing: each sample moves 15% toward the new noise value, which
                // dulls the highs into a rumble.
                lp = Mathf.Lerp(lp, n, 0.15f);                         // low-pass noise
                phase += 55 / (double)SampleRate;
                float sub = Mathf.Sin((float)(phase * Math.PI * 2));
                return lp * 0.8f + sub * 0.5f;                          // noise burst + sub thump
            }, 0.005f, 0.75f);
        }

        static AudioClip BuildElectricZap()
        {
            var rnd = new System.Random(4);
            double phase = 0;
            return Build("electric-zap", 0.35f, t =>
            {
                // A fresh random frequency on every sample makes the square's rate jitter anywhere
                // from 90 to 990 Hz.
                float f = 90f + (float)rnd.NextDouble() * 900f;        // warbling square
                phase += f / (double)SampleRate;
                // Mathf.Sign returns 1 for zero, so the square is always +1 or -1.
                float sq = Mathf.Sign(Mathf.Sin((float)(phase * Math.PI * 2)));
                float crack = (float)(rnd.NextDouble() * 2 - 1);
                return sq * 0.5f + crack * 0.4f;
            }, 0.001f, 0.30f);
        }

        static AudioClip BuildBoostWhoosh()
        {
            var rnd = new System.Random(5);
            double phase = 0;
            return Build("boost-whoosh", 0.45f, t =>
            {
                // t/0.45 nearly reaches 1 on the last sample, so the sweep spans 150 Hz to just
                // under 650 Hz.
                float f = Mathf.Lerp(150f, 650f, t / 0.45f);           // rising sweep
                phase += f / (double)SampleRate;
                float sine = Mathf.Sin((float)(phase * Math.PI * 2));
                float air = (float)(rnd.NextDouble() * 2 - 1) * 0.3f;
                return sine * 0.6f + air;
            }, 0.05f, 0.25f);
        }

        static AudioClip BuildCheckpointBlip()
        {
            double phase = 0;
            return Build("checkpoint-blip", 0.12f, t =>
            {
                // The step is about 0.0237 cycles per sample; phase builds up in double even
                // though the step is computed in float.
                phase += 1046.5f / SampleRate;                         // soft high blip
                return Mathf.Sin((float)(phase * Math.PI * 2));
            }, 0.005f, 0.08f);
        }

        static AudioClip BuildLapChime()
        {
            double phase = 0;
            return Build("lap-chime", 0.35f, t =>
            {
                // Two ascending notes (E5 → B5).
                float f = t < 0.16f ? 659.25f : 987.77f;
                // The switch at 0.16 s gives about 7056 samples of the first note; phase carries
                // across the change, so the waveform does not jump.
                phase += f / SampleRate;
                return Mathf.Sin((float)(phase * Math.PI * 2));
            }, 0.005f, 0.18f);
        }

        static AudioClip BuildCountdownBeep()
        {
            double phase = 0;
            return Build("countdown-beep", 0.15f, t =>
            {
                phase += 880f / SampleRate;                            // A5
                return Mathf.Sin((float)(phase * Math.PI * 2));
            }, 0.004f, 0.10f);
        }

        static AudioClip BuildGoChord()
        {
            double p1 = 0, p2 = 0, p3 = 0;
            return Build("go-chord", 0.4f, t =>
            {
                // C5 + E5 + G5 — a bright C major chord.
                p1 += 523.25f / SampleRate;
                p2 += 659.25f / SampleRate;
                p3 += 784f / SampleRate;
                // The weights sum to 1.1, so peaks can exceed 1 and are then clamped by Build.
                float chord = Mathf.Sin((float)(p1 * Math.PI * 2)) * 0.4f
                            + Mathf.Sin((float)(p2 * Math.PI * 2)) * 0.35f
                            + Mathf.Sin((float)(p3 * Math.PI * 2)) * 0.35f;
                return chord;
            }, 0.01f, 0.30f);
        }

        static AudioClip BuildGoalFanfare()
        {
            // Ascending arpeggio C5 E5 G5 C6.
            double phase = 0;
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };
            // Length is 4 × 0.22 = 0.88 s, one 0.22 s slot per note.
            return Build("goal-fanfare", notes.Length * 0.22f, t =>
            {
                // The slot comes from time, so t 0.5 gives index 2 (G5); the clamp holds the final
                // samples on the last note.
                int idx = Mathf.Clamp(Mathf.FloorToInt(t / 0.22f), 0, notes.Length - 1);
                phase += notes[idx] / (double)SampleRate;
                float local = t - idx * 0.22f;
                // Each note gets its own 10 ms rise and 0.15 s decay, measured from the start of
                // its slot, on top of Build's overall envelope.
                float ev = Mathf.Clamp01(local / 0.01f) * Mathf.Exp(-local / 0.15f);
                return Mathf.Sin((float)(phase * Math.PI * 2)) * ev;
            }, 0.005f, 0.05f);
        }

        static AudioClip BuildWinStinger()
        {
            // C E G ascends to a high resolving chord.
            double phase = 0;
            double c1 = 0, c2 = 0, c3 = 0;
            float[] notes = { 523.25f, 659.25f, 783.99f };
            // Three notes make a 0.48 s arpeggio, and the clip adds 0.6 s for the chord.
            float seqDur = notes.Length * 0.16f;
            return Build("win-stinger", seqDur + 0.6f, t =>
            {
                if (t < seqDur)
                {
                    int idx = Mathf.Clamp(Mathf.FloorToInt(t / 0.16f), 0, notes.Length - 1);
                    phase += notes[idx] / (double)SampleRate;
                    float local = t - idx * 0.16f;
                    float ev = Mathf.Clamp01(local / 0.01f) * Mathf.Exp(-local / 0.12f);
                    return Mathf.Sin((float)(phase * Math.PI * 2)) * ev;
                }
                // The chord phases begin at zero when the arpeggio ends, because c1 to c3 advance
                // only in this branch.
                float lt = t - seqDur;
                c1 += 784f / SampleRate;
                c2 += 987.77f / SampleRate;
                c3 += 1174.66f / SampleRate;
                // The chord has a 20 ms rise and a 0.4 s decay counted from the end of the
                // arpeggio.
                float ce = Mathf.Clamp01(lt / 0.02f) * Mathf.Exp(-lt / 0.4f);
                return (Mathf.Sin((float)(c1 * Math.PI * 2)) * 0.4f
                      + Mathf.Sin((float)(c2 * Math.PI * 2)) * 0.3f
                      + Mathf.Sin((float)(c3 * Math.PI * 2)) * 0.3f) * ce;
            }, 0.01f, 0.30f);
        }

        static AudioClip BuildLoseStinger()
        {
            double phase = 0;
            return Build("lose-stinger", 1.0f, t =>
            {
                // Descending tone.
                float f = Mathf.Lerp(300f, 110f, Mathf.Clamp01(t / 0.8f));
                // The Lerp falls from 300 to 110 Hz over 0.8 s and then holds for the last 0.2 s.
                phase += f / SampleRate;
                return Mathf.Sin((float)(phase * Math.PI * 2));
            }, 0.02f, 0.60f);
        }

        static AudioClip BuildGasThrust()
        {
            // A gas-engine burn: a 96 Hz saw with a 24 Hz combustion flutter,
            // mixed with filtered hiss. The hiss seam is crossfaded so the
            // clip can loop.
            int n = SamplesFor(0.5f);
            // 0.5 s is 22050 samples; 96 Hz and 24 Hz both complete whole cycles in that time, so
            // the saw and flutter line up at the seam without blending.
            var data = new float[n];
            var hissBuf = new float[n];
            var rnd = new System.Random(6);
            float hiss = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float h = (float)(rnd.NextDouble() * 2 - 1);
                hiss = Mathf.Lerp(hiss, h, 0.2f);
                hissBuf[i] = hiss;
                // The fractional part of 96·t is mapped from [0, 1) to [-1, 1) to make a saw.
                float pulse = ((96f * t) % 1f) * 2f - 1f;   // 96 Hz saw rumble
                // burst swings between 0.2 and 1.0.
                float burst = 0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2f * 24f);   // 24 Hz combustion flutter
                data[i] = pulse * burst;
            }
            // Crossfade the final ~50 ms into the first so the seam is click-free.
            int xf = Mathf.Max(1, n / 10);
            // xf is n / 10 = 2205 samples. At i = 0 the head takes the value at n - xf, and by i =
            // xf it is back to its own samples; only the hiss is blended.
            for (int i = 0; i < xf; i++)
            {
                float w = i / (float)xf;
                hissBuf[i] = Mathf.Lerp(hissBuf[n - xf + i], hissBuf[i], w);
            }
            var outData = new float[n];
            // Each layer stays within ±1, so weights of 0.55 and 0.45 followed by halving keep the
            // sum within ±0.5 before the clamp.
            for (int i = 0; i < n; i++)
                outData[i] = Mathf.Clamp((data[i] * 0.55f + hissBuf[i] * 0.45f) * 0.5f, -1f, 1f);
            var clip = AudioClip.Create("gas-thrust", n, 1, SampleRate, false);
            clip.SetData(outData, 0);
            return clip;
        }

        // --- fart --------------------------------------------------------------
        // Cartoon farts: a low saw with frequency wobble (the "flap"), an
        // amplitude flutter and a wet noise layer.

        static AudioClip BuildFartBrap()
        {
            // A low wobbling bass blast.
            var rnd = new System.Random(7);
            // Unlike GasThrust, these cues go through Build, so each one fades in and out.
            double phase = 0;
            return Build("fart-brap", 0.55f, t =>
            {
                // k runs from 0 to nearly 1 across the clip and drives the pitch drop from 120 to
                // 68 Hz.
                float k = t / 0.55f;
                float baseF = Mathf.Lerp(120f, 68f, k);                      // descends: straining, then tapering
                // Pitch wobbles ±18% at 22 Hz, so at t 0 the frequency is 120 Hz.
                float wobble = 1f + 0.18f * Mathf.Sin(t * Mathf.PI * 2f * 22f);  // the flutter flap
                phase += baseF * wobble / SampleRate;
                // The fractional part of the accumulated cycles gives a saw in [-1, 1) at whatever
                // pitch the phase has reached.
                float body = (float)(phase - System.Math.Floor(phase)) * 2f - 1f;   // soft saw: rich, reedy
                float flutter = 0.7f + 0.3f * Mathf.Sin(t * Mathf.PI * 2f * 26f);   // non-steady push
                float wet = ((float)(rnd.NextDouble() * 2 - 1)) * 0.24f;     // a breath of wet flesh
                return (body * 0.92f + wet) * flutter;
            }, 0.008f, 0.12f);
        }

        /// <summary>
        /// A one-second loopable fart body: a saw whose pitch wanders around
        /// 62 Hz, with hiss, both shaped by the same vibration depth. The seam
        /// is crossfaded so a looping source does not click.
        /// </summary>
        static AudioClip BuildFartLoop()
        {
            // 1 s is 44100 samples. The 3 Hz pitch wander averages out over the second, so the
            // saw's phase totals about 62 whole cycles.
            int n = SamplesFor(1.0f);
            var data = new float[n];
            var hBuf = new float[n];
            var rnd = new System.Random(11);
            float hiss = 0f;
            double phase = 0;   // phase of the wandering pitch

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                hiss = Mathf.Lerp(hiss, (float)(rnd.NextDouble() * 2 - 1), 0.12f);
                hBuf[i] = hiss;
                float baseHz = 62f + 8f * Mathf.Sin(t * Mathf.PI * 2f * 3f);   // pitch wanders, not one flat tone
                phase += baseHz / SampleRate;
                float body = (float)(phase - System.Math.Floor(phase)) * 2f - 1f;
                // 0.5 ± 0.3 ± 0.2 keeps vib within 0 to 1; the 11 Hz and 7 Hz terms both complete
                // whole cycles in the second.
                float vib = Mathf.Clamp01(0.5f + 0.3f * Mathf.Sin(t * Mathf.PI * 2f * 11f) + 0.2f * Mathf.Sin(t * Mathf.PI * 2f * 7f));
                data[i] = body * vib;                           // vibration depth breathes in and out
                hBuf[i] *= vib;                                 // hiss follows the same gesture
            }
            {
                // n / 12 = 3675 samples, about 83 ms; as in GasThrust, only the hiss buffer is
                // blended.
                int xf = Mathf.Max(1, n / 12);                  // crossfade the seam so the loop does not click
                for (int i = 0; i < xf; i++)
                {
                    float w = i / (float)xf;
                    hBuf[i] = Mathf.Lerp(hBuf[n - xf + i], hBuf[i], w);
                }
            }
            var outData = new float[n];
            for (int i = 0; i < n; i++)
                outData[i] = Mathf.Clamp((data[i] * 0.6f + hBuf[i] * 0.55f) * 0.6f, -1f, 1f);
            var clip = AudioClip.Create("fart-loop", n, 1, SampleRate, false);
            clip.SetData(outData, 0);
            return clip;
        }

        static AudioClip BuildFartOut()
        {
            // A short falling sputter as the player lets go.
            var rnd = new System.Random(12);
            double phase = 0;
            return Build("fart-out", 0.18f, t =>
            {
                // Over 0.18 s the pitch falls from 85 to 45 Hz with a ±20% wobble at 20 Hz, and
                // the flutter swings from 0.2 to 1.0.
                float k = t / 0.18f;
                float f = Mathf.Lerp(85f, 45f, k);
                float wobble = 1f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f * 20f);
                phase += f * wobble / SampleRate;
                float body = (float)(phase - System.Math.Floor(phase)) * 2f - 1f;
                float flutter = 0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2f * 30f);
                float wet = ((float)(rnd.NextDouble() * 2 - 1)) * 0.3f;
                return (body * 0.9f + wet) * flutter;
            }, 0.004f, 0.06f);
        }

        static AudioClip BuildMusicBed()
        {
            double p1 = 0, p2 = 0, p3 = 0;
            // Zero attack and release make Env return 1 throughout, so nothing fades at the loop
            // point.
            return Build("music-bed", 4.0f, t =>
            {
                // A very quiet, low drone at 110, 165 and 220 Hz. Each partial
                // completes whole cycles in 4 seconds, so it loops seamlessly.
                p1 += 110f / SampleRate;
                p2 += 165f / SampleRate;
                p3 += 220f / SampleRate;
                // The partial weights 0.5, 0.3 and 0.2 are scaled by 0.35, so peaks never exceed
                // 0.35.
                return (Mathf.Sin((float)(p1 * Math.PI * 2)) * 0.5f
                      + Mathf.Sin((float)(p2 * Math.PI * 2)) * 0.3f
                      + Mathf.Sin((float)(p3 * Math.PI * 2)) * 0.2f) * 0.35f;
            }, 0f, 0f);
        }
    }
}
