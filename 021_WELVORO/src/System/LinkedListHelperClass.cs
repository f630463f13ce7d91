/*
 * Appends every item of a collection to the end of a linked list, in the collection's enumeration
 * order.
 */
using System.Collections;
using System.Collections.Generic;

namespace System
{
    static class LinkedListHelperClass
    {
        internal static void AddAll<T>(this LinkedList<T> list, ICollection<T> colleciton)
        {
            foreach (T item in colleciton)
            {
                list.AddLast(item);
            }
        }
    }
}
