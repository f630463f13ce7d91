/*
 * Reinterprets a buffer value in place as consecutive elements of another type, giving either a
 * read-only span of a given length or a reference to one element.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Trading;

sealed class BufferAccess
{
	static public ReadOnlySpan<TElement> AsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length) =>
		MemoryMarshal.CreateReadOnlySpan(
			ref Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)),
			length);

	static public ref TElement ElementAt<TBuffer, TElement>(ref TBuffer buffer, int index) =>
		ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
}
