/*
 * Dictionary extensions that copy all entries into a set or look up a key without throwing.
 */
using System.Collections;
using System.Collections.Generic;

namespace System
{
    internal static class HashMapHelperClass
    {
        internal static HashSet<KeyValuePair<TKey, TValue>> SetOfKeyValuePairs<TKey, TValue>(
            this IDictionary<TKey, TValue> dictionary)
        {
            HashSet<KeyValuePair<TKey, TValue>> hashSet = new HashSet<KeyValuePair<TKey, TValue>>();
            foreach (KeyValuePair<TKey, TValue> entry in dictionary)
                hashSet.Add(entry);

            return hashSet;
        }

        /// <summary>
        /// On a miss TryGetValue leaves result at default, so this returns null for reference types
        /// and the type's default for value types, the same as a stored default.
        /// </summary>
        internal static TValue GetValueOrNull<TKey, TValue>(
                this IDictionary<TKey, TValue> dictionary,
                TKey key)
        {
            TValue result;
            dictionary.TryGetValue(key, out result);
            return result;
        }
    }
}
