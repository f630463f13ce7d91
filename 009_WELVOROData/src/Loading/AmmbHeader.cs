/*
 * Holds the parsed AMMB header fields and derives where the fixed-size record region ends.
 */
namespace WELVORO.Data.Loading;

using static BinaryBarReader;

/// <summary>
/// AMMB file header.
/// </summary>
public sealed record AmmbHeader(
    long FileLength,
    ushort Version,
    uint RecordCount,
    uint PriceDivisor,
    string TimezoneId,
    BarType RecordType,
    TimeframeType? Timeframe,
    int RecordSize,
    int DataOffset)
{
    public const string FileExtension = ".ammb";
    /// <summary>
    /// Byte offset just past the last record, e.g. offset 64 with 100 records of 32 bytes gives
    /// 3264.
    /// </summary>
    public long RecordRegionEnd => DataOffset + RecordCount * RecordSize;
}
