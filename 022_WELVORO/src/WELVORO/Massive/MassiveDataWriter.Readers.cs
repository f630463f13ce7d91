using System.Text;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    // These load a file written by IndexFileContent, Int64KeyedWriter or BarFileWriter back into
    // the dictionary the writer fills, so new bars merge with the stored ones. Stored records
    // inside the replacement range are left out, so the new bars replace that span.

    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<int, BarBucket> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement) =>
        ReadRecordsAsync(path, cancellationToken, (date, ms, reader) =>
        {
            var bucket = new BarBucket(date, ms, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            // Daily keys are UTC dates.
            if (!IsWithinCoverageDate(replacement, date, 0, true))
                entries[date] = bucket;
        });

    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<long, BarBucket> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement) =>
        ReadRecordsAsync(path, cancellationToken, (date, ms, reader) =>
        {
            var bucket = new BarBucket(date, ms, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            if (!IsWithinCoverageDate(replacement, date, ms))
                entries[ComposeKey(date, ms)] = bucket;
        });

    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<long, EncodedBar> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement) =>
        ReadRecordsAsync(path, cancellationToken, (date, ms, reader) =>
        {
            var bar = new EncodedBar(date, ms, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32());
            if (!IsWithinCoverageDate(replacement, date, ms))
                entries[ComposeKey(date, ms)] = bar;
        });

    /// <summary>
    /// Reads the 30-byte header and the symbol, then hands each record's date and time to
    /// <paramref name="readRecord"/>, which reads the rest of the record.
    /// </summary>
    private static async Task ReadRecordsAsync(string path, CancellationToken cancellationToken, Action<int, int, BinaryReader> readRecord)
    {
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        using var reader = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
        if (reader.ReadUInt32() != 0x424D4D41u || reader.ReadUInt16() != 2)
            throw CreateFormatException(path, "is not a Massive bar file");
        var count = reader.ReadUInt32();
        if (reader.ReadUInt32() != PriceDivisor)
            throw CreateFormatException(path, "has a non-standard decimal divisor");
        var symbolLength = reader.ReadUInt16();
        reader.ReadBytes(16 + symbolLength);
        for (var i = 0u; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            readRecord(reader.ReadInt32(), reader.ReadInt32(), reader);
        }
    }
}
