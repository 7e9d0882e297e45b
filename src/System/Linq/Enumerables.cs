/*
 * Supplies minimal LINQ-style extension methods in the System.Linq namespace and a List-based
 * HashSet in System.Collections.Generic. Where, Select and Concat are lazy iterators, while
 * OrderBy, Count, ToArray and ToDictionary run through the whole sequence when they are called.
 */
using SyriVik;
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Linq
{
    static class Enumerables
    {
        public static IEnumerable<T> Where<T>(this IEnumerable<T> collection, Func<T, bool> condition)
        {
            foreach (var item in collection)
                if (condition(item))
                    yield return item;
        }

        /// <summary>
        /// SortedList rejects a null key with ArgumentNullException, and a null comparer makes it
        /// use the default comparer for T2.
        /// </summary>
        public static IEnumerable<T> OrderBy<T, T2>(this IEnumerable<T> collection, Func<T, T2> keySelector, IComparer<T2> comparer)
        {
            // Each key holds its items in input order, so items with equal keys keep that order.
            var sortedList = new SortedList<T2, List<T>>(comparer);
            foreach (var item in collection)
            {
                var key = keySelector(item);
                List<T> items;
                if (!sortedList.TryGetValue(key, out items))
                    sortedList.Add(key, items = new List<T>());
                items.Add(item);
            }
            var sorted = new List<T>();
            foreach (var items in sortedList.Values)
                sorted.AddRange(items);
            return sorted;
        }

        /// <summary>
        /// Walks the entire sequence, even when it is a collection that already stores its count.
        /// </summary>
        public static int Count<T>(this IEnumerable<T> collection)
        {
            int count = 0;
            foreach (var item in collection)
                count++;
            return count;
        }

        public static T[] ToArray<T>(this IEnumerable<T> collection)
        {
            // The sequence is enumerated twice, once to count and once to copy, so the source must
            // yield the same items on both passes.
            int length = Enumerables.Count(collection);
            T[] values = new T[length];
            int i = 0;
            foreach (T item in collection)
            {
                values[i] = item;
                i++;
            }
            return values;
        }

        public static IEnumerable<T2> Select<T, T2>(this IEnumerable<T> collection, Func<T, T2> selector)
        {
            foreach (T item in collection)
            {
                yield return selector(item);
            }
        }

        public static Dictionary<TKey, TValue> ToDictionary<T,TKey, TValue>(this IEnumerable<T> collection, Func<T,TKey> keySelector, Func<T, TValue> valueSelector)
        {
            var dictionary = new Dictionary<TKey, TValue>();
            foreach (var item in collection)
            {
                // A repeated key throws ArgumentException from Dictionary.Add.
                dictionary.Add(keySelector(item), valueSelector(item));
            }
            return dictionary;
        }

        public static IEnumerable<T> Concat<T>(this IEnumerable<T> collection, IEnumerable<T> other)
        {
            foreach (T item in collection)
                yield return item;
            foreach (var item in other)
                yield return item;
        }
    }
}
namespace System.Collections.Generic
{
    /// <summary>
    /// List-based HashSet stand-in until .NET 4 is fully supported
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class HashSet<T> : List<T>
    {
        public HashSet() : base() { }

        /// <summary>
        /// Being a List, it keeps duplicates and insertion order, and this constructor copies every
        /// item, repeats included.
        /// </summary>
        public HashSet(IEnumerable<T> collection) : base(collection) { }
    }
}
