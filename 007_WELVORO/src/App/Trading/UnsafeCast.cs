/*
 * Reads memory of one type as another type without copying, producing spans or element references
 * over the same storage.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Trading {
    internal sealed class UnsafeCast {
        /// <summary>
        /// The length is counted in TTo elements, and the span shares the memory of buffer.
        /// </summary>
        internal static ReadOnlySpan<TTo> ReinterpretAsSpan<TFrom, TTo>(in TFrom buffer, int length) => MemoryMarshal.CreateReadOnlySpan<TTo>(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);
        /// <summary>
        /// The offset counts TTo elements from the start of source, not bytes.
        /// </summary>
        internal static ref TTo RefAtOffset<TFrom, TTo>(ref TFrom source, int offset) => ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), offset);
    }
}
