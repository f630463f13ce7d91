using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Orders;

/// <summary>
/// Provides unsafe reinterpretation helpers.
/// </summary>
internal sealed class SpanHelpers
{
    /// <summary>
    /// Reinterprets the memory of <paramref name="buffer"/> as a read-only span of
    /// <typeparamref name="TTo"/>, without copying or bounds-checking the length.
    /// </summary>
    /// <param name="buffer">Value whose memory is reinterpreted.</param>
    /// <param name="length">Number of <typeparamref name="TTo"/> elements to expose.</param>
    /// <returns>A <see cref="ReadOnlySpan{T}"/> of <typeparamref name="TTo"/> backed by the same memory.</returns>
    internal static ReadOnlySpan<TTo> CreateSpan<TFrom, TTo>(in TFrom buffer, int length) =>
        MemoryMarshal.CreateReadOnlySpan(
            ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);

    /// <summary>
    /// Reinterprets a <see langword="ref"/> as <typeparamref name="TTo"/> and returns
    /// a <see langword="ref"/> offset by a number of <typeparamref name="TTo"/> elements.
    /// </summary>
    /// <param name="source">Source reference.</param>
    /// <param name="elementOffset">Number of <typeparamref name="TTo"/> elements added to <paramref name="source"/>.</param>
    /// <returns><see langword="ref"/> to the element at <paramref name="elementOffset"/>.</returns>
    internal static ref TTo AddElementRef<TFrom, TTo>(ref TFrom source, int elementOffset) =>
        ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), elementOffset);
}
