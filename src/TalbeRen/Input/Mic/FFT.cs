/*
 * Computes an in-place radix-2 forward FFT over separate real and imaginary arrays. A bit-reversal
 * permutation reorders the samples first, then butterfly passes of doubling length combine them.
 * The length is taken from re, the code assumes it is a power of two, and im must be at least as
 * long.
 */
using System;

namespace TalbeRen.Input.Mic
{
    public static class FFT
    {
        public static void Forward(float[] re, float[] im)
        {
            int N = re.Length;
            for (int i = 1, j = 0; i < N; i++)
            {
                int bit = N >> 1;
                // Counts j up in bit-reversed order by clearing set bits from the top down, then
                // setting the first clear bit. For N=8, j takes the values 4, 2, 6, 1 as i goes
                // 1..4.
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
                j ^= bit;
                // Swapping only when i < j exchanges each pair once instead of swapping it back.
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int len = 2; len <= N; len <<= 1)
            {
                // The negative angle gives the forward-transform twiddle e^(-2πi/len).
                double ang = -2.0 * Math.PI / len;
                float wRe0 = (float)Math.Cos(ang), wIm0 = (float)Math.Sin(ang);
                for (int i = 0; i < N; i += len)
                {
                    float wRe = 1f, wIm = 0f;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        float tRe = wRe * re[b] - wIm * im[b];
                        float tIm = wRe * im[b] + wIm * re[b];
                        re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                        re[a] += tRe;        im[a] += tIm;
                        // Advances the twiddle by complex multiplication with the base root rather
                        // than calling Cos/Sin for each k.
                        float nwRe = wRe * wRe0 - wIm * wIm0;
                        wIm = wRe * wIm0 + wIm * wRe0;
                        wRe = nwRe;
                    }
                }
            }
        }
    }
}
