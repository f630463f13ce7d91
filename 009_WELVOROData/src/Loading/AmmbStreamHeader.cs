using System;
using System.Buffers.Binary;

namespace WELVORO.Data.Loading;

/// <summary>
/// Parsed AmmbStream preamble.
/// </summary>
public sealed record AmmbStreamHeader(
    ushort Version,
    uint RecordCount,
    uint PriceDivisor,
    ushort TimezoneLength,
    byte RecordType,
    byte? Timeframe,
    byte[] Reserved,
    string TimezoneId)
{
    /// <summary>
    /// Per-record size declared by the writer (bytes), read as a UInt16 LE from the
    /// first two reserved bytes. Zero before version 3 or when too few reserved bytes exist.
    /// </summary>
    public ushort DeclaredRecordSize =>
        Version >= 3 && Reserved.Length >= 2
            ? BinaryPrimitives.ReadUInt16LittleEndian(Reserved)
            : (ushort)0;

    /// <summary>
    /// Byte offset (within the file) where the records block begins.
    /// </summary>
    public long DataOffset => 32 + TimezoneLength;
}
