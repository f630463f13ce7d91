/*
 * Reinterprets memory with Unsafe and MemoryMarshal, viewing a value of one type as a read-only
 * span of another element type, or yielding a reference to an indexed element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WELVORO.Core;

internal sealed class RuntimeMemory
{
    internal static ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(in TSource buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer)), length);

    internal static ref TElement ElementAt<TSource, TElement>(ref TSource source, int index) => ref Unsafe.Add(ref Unsafe.As<TSource, TElement>(ref source), index);
}
