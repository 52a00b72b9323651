/*
 * Adds dictionary helpers for reordering, searching values by predicate, merging with later
 * sources winning, and comparing contents key by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasario.Common
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Rebuilds the dictionary from the sorted pairs. The new order is only visible if the
        /// IDictionary implementation enumerates in insertion order.
        /// </summary>
        public static void Sort<TKey,TValue>(this IDictionary<TKey,TValue> dictionary, Comparison<KeyValuePair<TKey,TValue>> comparison)
        {
            var list = dictionary.ToList();
            list.Sort(comparison);

            dictionary.Clear();
            foreach (var kvp in list)
            {
                dictionary.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Copies the values to a list and returns the first match in enumeration order, or
        /// default(TValue) when nothing matches.
        /// </summary>
        public static TValue FindValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Predicate<TValue> match)
        {
            var valuesList = dictionary.Values.ToList();
            return valuesList.Find(match);
        }

        public static bool ContainsValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Predicate<TValue> match)
        {
            var valuesList = dictionary.Values.ToList();
            return valuesList.Exists(match);
        }

        /// <summary>
        /// Later dictionaries overwrite earlier ones, so me loses on shared keys: {a:1} merged with
        /// {a:2} gives {a:2}. The result is a new dictionary that uses the default key comparer,
        /// not me's comparer.
        /// </summary>
        public static Dictionary<TKey, TValue> MergeLeft<TKey, TValue>(this Dictionary<TKey, TValue> me, params Dictionary<TKey, TValue>[] others)
        {
            Dictionary<TKey, TValue> dst = new Dictionary<TKey, TValue>();
            foreach (var kv in new[] { me }.Concat(others).SelectMany(src => src))
            {
                dst[kv.Key] = kv.Value;
            }
            return dst;
        }

        /// <summary>
        /// Two nulls count as equal, and a single null as unequal. Equal counts plus every key
        /// being present on the other side means the key sets match. Values are compared with this
        /// side's Equals, so a null value on this side throws NullReferenceException.
        /// </summary>
        public static bool DtdEquals<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other)
        {
            if (dictionary == null || other == null)
            {
                return dictionary == other;
            }
            if (dictionary.Count != other.Count)
            {
                return false;
            }

            foreach (var value in dictionary)
            {
                if (!other.ContainsKey(value.Key))
                {
                    return false;
                }
                if (!value.Value.Equals(other[value.Key]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
