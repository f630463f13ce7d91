/*
 * Extension helpers for IDictionary: copy all pairs into a new HashSet, or look up a key without
 * throwing when it is absent.
 */
using System.Collections.Generic;

namespace System
{
    internal static class HashMapHelperClass
    {
        internal static HashSet<KeyValuePair<TKey, TValue>> SetOfKeyValuePairs<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            var entries = new HashSet<KeyValuePair<TKey, TValue>>();
            foreach (var key in dictionary)
            {
                entries.Add(key);
            }
            return entries;
        }

        internal static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            // A missing key yields default(TValue): null for reference types, 0 for int.
            dictionary.TryGetValue(key, out value);
            return value;
        }
    }

}
