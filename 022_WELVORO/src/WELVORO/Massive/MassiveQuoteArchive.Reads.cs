/*
 * Reads one archived block of quote ticks from disk and rebuilds them as MassiveQuoteTick records
 * for the requested local symbol. The file's length and SHA-256 hash are checked against the block
 * metadata before the gzip payload is decoded. A header with a magic number, a schema version and
 * a record count is then validated. Schema 1 stores each field at fixed width, while schema 2
 * stores delta and zig-zag encoded values whose running state carries from record to record, so
 * records must be read strictly in order. Trailing bytes, or first and last timestamps that
 * disagree with the metadata, reject the whole block.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private static async Task<List<MassiveQuoteTick>> ReadAsync(
        string baselineRoot, ArchiveBlock file, string requestedLocal, CancellationToken ct)
    {
        // Blocks whose codec equals the value from Resources.Messages.Ph() are decoded by
        // ReadTicksAsync instead.
        if (file.Codec == Resources.Messages.Ph())
            return await ReadTicksAsync(baselineRoot, file, requestedLocal, ct).ConfigureAwait(false);
        var path = Path.Combine(baselineRoot, file.Path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 131_072, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (input.Length != file.Bytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false)) != file.Sha256)
            throw new InvalidDataException(Resources.Messages.Qz());
        // Hashing consumed the stream, so it is rewound; the GZipStream and BinaryReader leave it
        // open, and the await using above disposes it.
        input.Position = 0;
        using var decompressed = new GZipStream(input, CompressionMode.Decompress, true);
        using var reader = new BinaryReader(decompressed, Encoding.UTF8, true);
        if (reader.ReadInt32() != 1364020545) throw new InvalidDataException(Resources.Messages.qA());
        var schema = reader.ReadInt32();
        if (schema is < 1 or > 2) throw new InvalidDataException(Resources.Messages.qa());
        // The header count must equal the metadata count and lie in 0..50,000, which also bounds
        // the list preallocation below.
        if (reader.ReadInt32() != file.Records || file.Records < 0 || file.Records > 50_000) throw new InvalidDataException(Resources.Messages.qa());
        var ticks = new List<MassiveQuoteTick>(file.Records);
        long? previous = null;
        // Running state for schema 2 deltas; each starts at zero, so the first record's values are
        // effectively absolute.
        long participant = 0, previousBidSize = 0, previousAskSize = 0;
        decimal bidState = 0, askState = 0;
        for (var i = 0; i < file.Records; i++)
        {
            ct.ThrowIfCancellationRequested();
            long timestamp, bidSize, askSize;
            decimal bid, ask;
            long? finraTimestamp;
            long? participantTimestamp;
            int? tape;
            int? conditions, indicators;
            int[]? bidConditions, askConditions;
            string bidExchange;
            if (schema != 1)
            {
                // The timestamp is stored as an unsigned gap from the previous one, e.g. previous
                // 1,000 and gap 250 give 1,250; checked turns overflow into an OverflowException.
                timestamp = checked(previous.GetValueOrDefault() + (long)ReadVarUInt128(reader));
                bid = ReadDecimal(reader, ref bidState);
                ask = ReadDecimal(reader, ref askState);
                bidSize = checked(previousBidSize + ReadZigZagInt64(reader));
                previousBidSize = bidSize;
                askSize = checked(previousAskSize + ReadZigZagInt64(reader));
                previousAskSize = askSize;
                // Each flag bit marks an optional field present in the stream, read in bit order;
                // bit 1's value is an offset from this record's timestamp, bit 2's from the last
                // participant timestamp seen.
                var flags = reader.ReadByte();
                finraTimestamp = (flags & 1) == 0 ? null : checked(timestamp + ReadZigZagInt64(reader));
                participantTimestamp = (flags & 2) == 0 ? null : checked(participant + ReadZigZagInt64(reader));
                if (participantTimestamp.HasValue) participant = participantTimestamp.Value;
                tape = (flags & 4) == 0 ? null : checked((int)ReadZigZagInt64(reader));
                conditions = (flags & 8) == 0 ? null : checked((int)ReadZigZagInt64(reader));
                indicators = (flags & 16) == 0 ? null : checked((int)ReadZigZagInt64(reader));
                bidConditions = (flags & 32) == 0 ? null : ReadIntArrayWithLength(reader);
                askConditions = (flags & 64) == 0 ? null : ReadIntArrayWithLength(reader);
                // Without bit 128 the exchange takes the value from Resources.Messages.DJ().
                bidExchange = (flags & 128) == 0 ? Resources.Messages.DJ() : ReadUtf8String(reader);
            }
            else
            {
                timestamp = reader.ReadInt64();
                bid = reader.ReadDecimal();
                ask = reader.ReadDecimal();
                bidSize = reader.ReadInt64();
                askSize = reader.ReadInt64();
                finraTimestamp = ReadNullableInt64(reader);
                participantTimestamp = ReadNullableInt64(reader);
                tape = ReadNullableInt32(reader);
                conditions = ReadNullableInt32(reader);
                indicators = ReadNullableInt32(reader);
                bidConditions = ReadNullableIntArray(reader);
                askConditions = ReadNullableIntArray(reader);
                bidExchange = ReadUtf8String(reader);
            }
            // Timestamps must be non-decreasing; equal consecutive timestamps are accepted.
            if (timestamp < 0 || (previous.HasValue && timestamp < previous.Value) || bid < 0 || ask < 0 || bidSize < 0 || askSize < 0 || bidExchange.Length > 65_536)
                throw new InvalidDataException(Resources.Messages.qB());
            // Timestamps are nanoseconds, and dividing by 100 gives .NET ticks, e.g. 1,500 ns
            // becomes 15 ticks (1.5 µs); an empty exchange string is stored as null.
            ticks.Add(new MassiveQuoteTick(requestedLocal, DateTime.UnixEpoch.AddTicks(timestamp / 100), bid, ask, bidSize, askSize,
                timestamp, finraTimestamp, participantTimestamp, tape, conditions, indicators, bidConditions, askConditions, bidExchange.Length == 0 ? null : bidExchange));
            previous = timestamp;
        }
        // Any byte after the last record means the payload holds more than the declared count.
        if (decompressed.ReadByte() != -1) throw new InvalidDataException(Resources.Messages.qb());
        var first = ticks.FirstOrDefault()?.SipTimestampNanoseconds;
        var last = ticks.LastOrDefault()?.SipTimestampNanoseconds;
        // For an empty block both values are null, so the metadata must also carry null first and
        // last timestamps.
        if (file.FirstNs != first || file.LastNs != last) throw new InvalidDataException(Resources.Messages.qb());
        return ticks;
    }
}
