/*
 * Loads one archive block of quote ticks for a symbol and validates it at every step before
 * returning the ticks. The block's metadata bounds the sizes. The file length and SHA-256 hash of
 * the compressed bytes are checked. The Brotli body is decompressed into a buffer of the declared
 * size. A header and eight column arrays are then parsed and re-assembled row by row into ticks.
 * Any mismatch throws InvalidDataException rather than returning partial data.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    internal static async Task<List<MassiveQuoteTick>> ReadTicksAsync(string archiveFolder, ArchiveBlock block, string symbol, CancellationToken cancellationToken)
    {
        // Caps both sizes at 32 MiB and records at 50,000, so the later checked casts to int
        // cannot overflow and allocations stay bounded.
        if (block.Bytes <= 0 || block.Bytes > 32 * 1024 * 1024
            || block.BodyBytes is not long bodyBytes || bodyBytes <= 0 || bodyBytes > 32 * 1024 * 1024
            || block.Records < 0 || block.Records > 50_000)
        {
            throw new InvalidDataException(Resources.Messages.InvalidBlockHeader());
        }

        // FileShare.Delete lets other handles delete or rename the file while this read is open.
        await using var stream = new FileStream(Path.Combine(archiveFolder, block.Path), FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length != block.Bytes)
        {
            throw new InvalidDataException(Resources.Messages.BlockContentMismatch());
        }

        var compressed = new byte[checked((int)block.Bytes)];
        await stream.ReadExactlyAsync(compressed, cancellationToken).ConfigureAwait(false);
        // The hash is checked before decompression, so corrupted bytes never reach the decoder.
        if (ComputeSha256Hex(compressed) != block.Sha256)
        {
            throw new InvalidDataException(Resources.Messages.BlockContentMismatch());
        }

        var body = new byte[checked((int)bodyBytes)];
        var decoder = new BrotliDecoder();
        try
        {
            // A single call must finish, consume every compressed byte and fill the buffer
            // exactly; a body longer than declared would not report Done.
            if (decoder.Decompress(compressed, body, out int consumed, out int written) != OperationStatus.Done
                || consumed != compressed.Length
                || written != body.Length)
            {
                throw new InvalidDataException(Resources.Messages.BlockDecompressionFailed());
            }
        }
        finally
        {
            decoder.Dispose();
        }

        using var memory = new MemoryStream(body, false);
        using var reader = new BinaryReader(memory, new UTF8Encoding(false, true), true);
        // The header fields are read in order and must match a fixed marker, the value 3, the
        // block's record count and the two expected name strings.
        if (reader.ReadInt32() != 1364020545
            || reader.ReadInt32() != 3
            || reader.ReadInt32() != block.Records
            || ReadUtf8String(reader) != Resources.Messages.ArchiveFormatName()
            || ReadUtf8String(reader) != Resources.Messages.ArchiveCodecName())
        {
            throw new InvalidDataException(Resources.Messages.InvalidBlockFormat());
        }

        // Columns are stored one after another, each holding exactly Records entries, so this read
        // order must match the order in which they were written.
        var timestamps = ReadScaledDeltas(reader, block.Records);
        var bidPrices = ReadDecimals(reader, block.Records);
        var askPrices = ReadDecimals(reader, block.Records);
        var bidSizes = ReadScaledDeltas(reader, block.Records);
        var askSizes = ReadScaledDeltas(reader, block.Records);
        var conditions = ReadRows(reader, block.Records);
        var indicators = ReadRows(reader, block.Records);
        var issueCodes = ReadScaledDeltas(reader, block.Records);
        // Bytes left after the last column mean the layout disagrees with the header.
        if (memory.Position != memory.Length)
        {
            throw new InvalidDataException(Resources.Messages.TrailingBlockData());
        }

        var ticks = new List<MassiveQuoteTick>(block.Records);
        long? previous = null;
        for (int i = 0; i < block.Records; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long timestamp = checked((long)timestamps[i]);
            // Timestamps must be non-negative and non-decreasing; equal neighbours such as 5, 5, 7
            // pass, but 7 followed by 5 throws.
            if (timestamp < 0 || (previous.HasValue && timestamp < previous.Value))
            {
                throw new InvalidDataException(Resources.Messages.InvalidQuoteTimestamp());
            }

            previous = timestamp;
            var tick = new MassiveQuoteTick(
                symbol,
                DateTime.UnixEpoch.AddTicks(timestamp / 100L),
                bidPrices[i],
                askPrices[i],
                checked((long)bidSizes[i]),
                checked((long)askSizes[i]),
                timestamp,
                null,
                null,
                null,
                null,
                null,
                conditions[i],
                indicators[i],
                null);
            // The stored code indexes ArchiveBlockNames, and the issue recomputed from the rebuilt
            // tick must equal that name.
            if (issueCodes[i] < 0
                || issueCodes[i] >= ArchiveBlockNames.Length
                || GetQuoteIssue(tick) != ArchiveBlockNames[(int)issueCodes[i]])
            {
                throw new InvalidDataException(Resources.Messages.QuoteIssueMismatch());
            }

            ticks.Add(tick);
        }

        // With zero records both tick values are null, so an empty block passes only if its
        // FirstNs and LastNs are null too.
        if (ticks.FirstOrDefault()?.SipTimestampNanoseconds != block.FirstNs
            || ticks.LastOrDefault()?.SipTimestampNanoseconds != block.LastNs)
        {
            throw new InvalidDataException(Resources.Messages.BlockRangeMismatch());
        }

        return ticks;
    }
}
