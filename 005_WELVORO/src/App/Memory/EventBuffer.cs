/*
 * Keeps entries in four parallel arrays that share one index, and Count marks how many are live.
 * Add appends to all four arrays together and grows them when full. InsertionSort orders entries
 * by key from a given index onward. Clear rewinds for reuse, and Trim shrinks storage to Count.
 */
using System;
using MethodImplOptions = System.Runtime.CompilerServices.MethodImplOptions;
using MethodImplAttribute = System.Runtime.CompilerServices.MethodImplAttribute;
namespace App.Memory;
internal sealed class EventBuffer
{
    public int[] keys, starts, ends;
    public sbyte[] flags;
    public int Count;
    public EventBuffer(int capacity = 256)
    {
        keys = new int[capacity];
        starts = new int[capacity];
        ends = new int[capacity];
        flags = new sbyte[capacity];
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int key, int start, int end, sbyte flag)
    {
        if (Count == keys.Length)
            Grow();
        keys[Count] = key;
        starts[Count] = start;
        ends[Count] = end;
        flags[Count] = flag;
        Count++;
    }
    /// <summary>
    /// The arrays are kept, so old entries stay in place until later Adds overwrite them.
    /// </summary>
    public void Clear() => Count = 0;
    /// <summary>
    /// The sort is stable because the strict &gt; leaves equal keys in their existing order, and
    /// starts, ends and flags move with each key.
    /// </summary>
    public void InsertionSort(int from)
    {
        for (var i = from + 1; i < Count; i++)
        {
            var key = keys[i];
            var start = starts[i];
            var end = ends[i];
            var flag = flags[i];
            var j = i - 1;
            while (j >= from && keys[j] > key)
            {
                keys[j + 1] = keys[j];
                starts[j + 1] = starts[j];
                ends[j + 1] = ends[j];
                flags[j + 1] = flags[j];
                j--;
            }

            keys[j + 1] = key;
            starts[j + 1] = start;
            ends[j + 1] = end;
            flags[j + 1] = flag;
        }
    }
    public void Trim()
    {
        Array.Resize(ref keys, Count);
        Array.Resize(ref starts, Count);
        Array.Resize(ref ends, Count);
        Array.Resize(ref flags, Count);
    }
    private void Grow()
    {
        // Math.Max restarts the size at 256 after Trim on an empty buffer, where doubling a zero
        // length would stay zero.
        var size = Math.Max(256, keys.Length * 2);
        Array.Resize(ref keys, size);
        Array.Resize(ref starts, size);
        Array.Resize(ref ends, size);
        Array.Resize(ref flags, size);
    }
}
