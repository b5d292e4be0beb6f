using System;
using UnityEngine;

namespace TalbeRen.Utils
{
    /// <summary>
    /// Lobi dizilimi için saf matematik yardımcıları.
    /// </summary>
    public static class CrewLayoutMath
    {
        /// <summary>
        /// <paramref name="count"/> oyuncu için [0, skinCount) havuzundan karıştırılmış skin
        /// indeksleri — havuz <paramref name="count"/>'tan küçükse sıra baştan tekrarlanır.
        /// </summary>
        public static int[] DistinctSkins(int count, int skinCount, System.Random rng)
        {
            // Clamping to at least 1 keeps the pool non-empty and the modulo below from dividing
            // by zero.
            skinCount = Mathf.Max(1, skinCount);
            int[] pool = new int[skinCount];
            for (int i = 0; i < skinCount; i++)
                pool[i] = i;
            // This is a Fisher–Yates shuffle; rng.Next(i + 1) picks from 0..i.
            for (int i = skinCount - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }
            // A negative count gives an empty array.
            var result = new int[Mathf.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
                result[i] = pool[i % skinCount];
            return result;
        }

        /// <summary>
        /// 0..count-1 için hiçbir elemanın yerinde kalmadığı (result[i] != i) karıştırılmış permütasyon.
        /// </summary>
        public static int[] Derangement(int count, System.Random rng)
        {
            var result = new int[Mathf.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
                result[i] = i;
            for (int i = result.Length - 1; i > 0; i--)
            {
                // rng.Next(i) never returns i, which is Sattolo's variant. It yields a single
                // cycle, so no index stays in place when count is 2 or more. For count 1 the
                // result is [0].
                int j = rng.Next(i);
                (result[i], result[j]) = (result[j], result[i]);
            }
            return result;
        }
    }
}
