/*
 * Extension helpers for lists, arrays and sequences: random picks and in-place shuffles, reversal
 * and swaps, linear searches, per-item actions, and single-pass minimum or maximum by key.
 * GetRandom and Shuffle draw from Unity's global random generator, so seeding it with
 * Random.InitState repeats their results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Utils
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// The integer overload of Random.Range excludes its maximum, so the index falls in
        /// 0..Count-1; on an empty list the indexer throws.
        /// </summary>
        public static T GetRandom<T>(this IList<T> array)
        {
            return array[UnityEngine.Random.Range(0, array.Count)];
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle from the last slot down to slot 1; each pass swaps slot i
        /// with a random slot in 0..i, so lists of zero or one item are left unchanged.
        /// </summary>
        public static void Shuffle<T>(this IList<T> array)
        {
            for (int i = array.Count - 1; i > 0; i--)
            {
                // i + 1 because the maximum is exclusive; allowing i lets an item stay put.
                int randomIndex = UnityEngine.Random.Range(0, i + 1);
                (array[i], array[randomIndex]) = (array[randomIndex], array[i]);
            }
        }

        /// <summary>
        /// Reverses the caller's array itself and returns that same instance, not a copy.
        /// </summary>
        public static T[] ReverseArray<T>(this T[] array)
        {
            Array.Reverse(array);
            return array;
        }

        public static void Swap<T>(this IList<T> array, int index1, int index2)
        {
            if (index1 < 0 || index1 >= array.Count || index2 < 0 || index2 >= array.Count)
            {
                throw new ArgumentOutOfRangeException();
            }

            (array[index2], array[index1]) = (array[index1], array[index2]);
        }

        public static bool Contains<T>(this T[] array, T value)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            // The default comparer uses IEquatable<T> when T implements it, so a null value
            // matches null items.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            foreach (T item in array)
            {
                if (comparer.Equals(item, value))
                {
                    return true;
                }
            }

            return false;
        }
        
        public static void Foreach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
        
        public static bool IsNullOrEmpty<T>(this IList<T> array)
        {
            return array == null || array.Count == 0;
        }
        
        /// <summary>
        /// One pass, calling the selector once per item; ties keep the first item because only a
        /// strictly smaller key replaces it. Keys 3, 1, 1 return the second item. An empty sequence
        /// throws InvalidOperationException.
        /// </summary>
        public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
            where TKey : IComparable<TKey>
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (selector == null) throw new ArgumentNullException(nameof(selector));

            using var enumerator = source.GetEnumerator();
            if (!enumerator.MoveNext())
                throw new InvalidOperationException("Sequence contains no elements.");

            var min = enumerator.Current;
            var minKey = selector(min);

            while (enumerator.MoveNext())
            {
                var key = selector(enumerator.Current);
                if (key.CompareTo(minKey) < 0)
                {
                    min = enumerator.Current;
                    minKey = key;
                }
            }

            return min;
        }
        
        /// <summary>
        /// Mirrors MinBy with a strictly greater test, so keys 2, 5, 5 return the second item.
        /// </summary>
        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
            where TKey : IComparable<TKey>
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (selector == null) throw new ArgumentNullException(nameof(selector));

            using var enumerator = source.GetEnumerator();
            if (!enumerator.MoveNext())
                throw new InvalidOperationException("Sequence contains no elements.");

            var max = enumerator.Current;
            var maxKey = selector(max);

            while (enumerator.MoveNext())
            {
                var key = selector(enumerator.Current);
                if (key.CompareTo(maxKey) > 0)
                {
                    max = enumerator.Current;
                    maxKey = key;
                }
            }

            return max;
        }
        
        /// <summary>
        /// List&lt;T&gt; gets its bulk AddRange; any other IList&lt;T&gt; receives the items one at
        /// a time in order.
        /// </summary>
        public static void AddRange<T>(this IList<T> list, params T[] items)
        {
            if (list is List<T> concreteList)
            {
                concreteList.AddRange(items);
                return;
            }

            for (var i = 0; i < items.Length; i++)
            {
                list.Add(items[i]);
            }
        }

    }
}
