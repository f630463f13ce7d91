/*
 * Reinterprets a buffer as elements of another type without copying, either as a read-only span of
 * a given count or as a reference to one element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Memory;

internal sealed class MemoryHelpers
{
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int count)
    {
        // Removes the readonly qualifier only so Unsafe.As can take a ref; the returned span still
        // allows reads only.
        ref TFrom source = ref Unsafe.AsRef(in buffer);
        ref TTo typedSource = ref Unsafe.As<TFrom, TTo>(ref source);
        return MemoryMarshal.CreateReadOnlySpan(ref typedSource, count);
    }

    internal static ref T ElementRef<TFrom, T>(ref TFrom buffer, int offset)
    {
        ref T typedSource = ref Unsafe.As<TFrom, T>(ref buffer);
        // The offset counts elements of T, not bytes or TFrom units.
        return ref Unsafe.Add(ref typedSource, offset);
    }
}
