/*
 * Carries a rich trade tick file's header values as an immutable record struct whose equality
 * compares all six properties, WidePrice included.
 */
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Collections.Concurrent;

namespace WELVORO.Data.OrderFlow;

public readonly record struct RichTradeTickFileHeader(long Count, long DataOffset, uint PriceDivisor, long SizeScale, bool PoolLess)
{
	/// <summary>
	/// Not a constructor parameter, so it can only be set through an object initializer or a with
	/// expression; otherwise it stays false.
	/// </summary>
	public bool WidePrice { get; init; } = false;
}
