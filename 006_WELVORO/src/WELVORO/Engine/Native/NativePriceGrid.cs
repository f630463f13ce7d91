/*
 * Keeps a tiered price grid as two parallel arrays, holding the lower edges and the increment for
 * each edge, converted once to CompactDecimal at construction. Round and Floor hand both arrays,
 * with the price, to NativeEngine, which does the snapping. SpanHelpers reinterprets a reference
 * to a buffer either as a read-only span of another type or as a ref to one element of that type,
 * with no bounds or size check.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Layouts;

namespace WELVORO.Engine.Native
{
    public sealed class NativePriceGrid
    {
        private readonly CompactDecimal[] lowerEdges;
        private readonly CompactDecimal[] increments;

        public NativePriceGrid(
            ReadOnlySpan<decimal> lowerEdges,
            ReadOnlySpan<decimal> increments)
        {
            // Rejects an empty grid and mismatched counts, for example three edges with two
            // increments, since index i of each array forms one tier.
            if (lowerEdges.Length == 0 || lowerEdges.Length != increments.Length)
            {
                throw new ArgumentException();
            }

            this.lowerEdges = new CompactDecimal[lowerEdges.Length];
            this.increments = new CompactDecimal[increments.Length];

            for (int i = 0; i < lowerEdges.Length; i++)
            {
                this.lowerEdges[i] = CompactDecimal.FromDecimal(lowerEdges[i]);
                this.increments[i] = CompactDecimal.FromDecimal(increments[i]);
            }
        }

        public decimal Round(decimal price)
        {
            return NativeEngine.RoundToPriceGrid(
                price,
                this.lowerEdges,
                this.increments);
        }

        public decimal Floor(decimal price)
        {
            return NativeEngine.FloorToPriceGrid(
                price,
                this.lowerEdges,
                this.increments);
        }
    }
}

namespace Layouts
{
    internal sealed class SpanHelpers
    {
        /// <summary>
        /// The caller must make sure that length elements of TTo fit inside the memory at buffer,
        /// because nothing here checks it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(
            in TFrom buffer,
            int length)
        {
            ref TFrom buf =
                ref Unsafe.AsRef<TFrom>(
                    in buffer);

            ref TTo all =
                ref Unsafe.As<TFrom, TTo>(
                    ref buf);

            var span =
                MemoryMarshal.CreateReadOnlySpan<TTo>(
                    in all,
                    length);

            return span;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ref TTo ElementAt<TFrom, TTo>(
            ref TFrom buffer,
            int index)
        {
            // The element sits index times the size of TTo after the start; for example, index 2
            // with 16-byte elements is 32 bytes in.
            ref TTo start =
                ref Unsafe.As<TFrom, TTo>(
                    ref buffer);

            ref TTo element =
                ref Unsafe.Add(
                    ref start,
                    index);

            return ref element;
        }
    }
}
