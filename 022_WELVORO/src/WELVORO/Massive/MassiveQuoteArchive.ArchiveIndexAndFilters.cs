/*
 * Serializes quote ticks into a gzip-compressed binary stream and holds the small matcher types
 * used to pick archives, entries and ticks by symbol, time window, hash and path. GzipWriter
 * writes a header, then one delta-encoded record per tick, carrying running "previous" values from
 * one record to the next, so ticks must be written in order. The index, cursor, context, file and
 * SIP-time classes each hold a few fields set by the caller and expose one predicate or clamp over
 * them. SaveReceiptAsync reads a file, checks its SHA-256 and only then hands the bytes to the
 * snapshot parser.
 */
using System.IO.Compression;
using System.Text;
using WELVORO.Massive.Models;
using Archive;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private sealed partial class GzipWriter
    {
        public IReadOnlyList<MassiveQuoteTick> Ticks = [];

        internal async Task WriteGzipAsync(Stream destination, CancellationToken cancellationToken)
        {
            await using var gzip = new GZipStream(destination, CompressionLevel.Optimal, leaveOpen: true);
            using var writer = new BinaryWriter(gzip, Encoding.UTF8, leaveOpen: true);

            // Header: a fixed marker, format number 2, then the tick count, so a reader knows how
            // many records follow.
            writer.Write(0x514D4D41);
            writer.Write(2);
            writer.Write(Ticks.Count);

            long previousDevice = 0;
            long previousSequence = 0;
            long previousBidSize = 0;
            long previousAskSize = 0;
            decimal previousBidUnits = 0;
            decimal previousAskUnits = 0;

            foreach (var record in Ticks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var timestamp = record.SipTimestampNanoseconds ?? throw new InvalidDataException(Resources.ArchiveLayout.rP());
                // The timestamp is stored as the gap from the previous tick; for 1000 then 1500 it
                // writes 1000, then 500. A decreasing timestamp makes the difference negative, and
                // the checked cast to ulong throws OverflowException.
                WriteVarUInt128(writer, checked((ulong)(timestamp - previousDevice)));
                previousDevice = timestamp;
                // Passing the previous units by ref lets the helper carry its own running value
                // from one record to the next.
                WriteDecimal(writer, record.BidPrice, ref previousBidUnits);
                WriteDecimal(writer, record.AskPrice, ref previousAskUnits);
                WriteZigZagInt64(writer, checked(record.BidSize - previousBidSize));
                previousBidSize = record.BidSize;
                WriteZigZagInt64(writer, checked(record.AskSize - previousAskSize));
                previousAskSize = record.AskSize;
                // One bit per optional field; for example, a participant timestamp plus a tape
                // gives 1 | 16 = 17. The optional values follow in this same bit order, and a
                // reader must use it too.
                byte flags = (byte)((record.ParticipantTimestampNanoseconds.HasValue ? 1 : 0) |
                                    (record.SequenceNumber.HasValue ? 2 : 0) |
                                    (record.BidExchange.HasValue ? 4 : 0) |
                                    (record.AskExchange.HasValue ? 8 : 0) |
                                    (record.Tape.HasValue ? 16 : 0) |
                                    (record.Conditions is not null ? 32 : 0) |
                                    (record.Indicators is not null ? 64 : 0) |
                                    (record.AdditionalFieldsJson is not null ? 128 : 0));
                writer.Write(flags);
                if (record.ParticipantTimestampNanoseconds is { } participant)
                    WriteZigZagInt64(writer, checked(participant - timestamp));
                if (record.SequenceNumber is { } sequence)
                {
                    // The delta is taken against the last tick that had a sequence number, not
                    // necessarily the one just before.
                    WriteZigZagInt64(writer, checked(sequence - previousSequence));
                    previousSequence = sequence;
                }
                if (record.BidExchange is { } bidExchange)
                    WriteZigZagInt64(writer, bidExchange);
                if (record.AskExchange is { } askExchange)
                    WriteZigZagInt64(writer, askExchange);
                if (record.Tape is { } tape)
                    WriteZigZagInt64(writer, tape);
                if (record.Conditions is not null)
                    WriteIntList(writer, record.Conditions);
                if (record.Indicators is not null)
                    WriteIntList(writer, record.Indicators);
                if (record.AdditionalFieldsJson is not null)
                {
                    // The limit counts string characters; BinaryWriter then writes the string as
                    // length-prefixed UTF-8.
                    if (record.AdditionalFieldsJson.Length > 64 * 1024) throw new InvalidDataException("Quote diagnostics exceed 64 KiB.");
                    writer.Write(record.AdditionalFieldsJson);
                }
            }

            // Pushes the BinaryWriter's buffer into the gzip stream before that stream is flushed;
            // disposing gzip at the end of the method completes it, while leaveOpen keeps
            // destination open for the caller.
            writer.Flush();
            await gzip.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class ArchiveIndex
    {
        public (DateTime, DateTime) Range;
        public ArchiveManifest Archive;

        /// <summary>
        /// Half-open overlap test: a range of 10:00 to 11:00 and a window of 11:00 to 12:00 do not
        /// overlap.
        /// </summary>
        internal bool Overlaps(SelectionWindow window) =>
            window.StartUtc < Range.Item2 && window.EndUtc > Range.Item1;

        /// <summary>
        /// Returns the intersection of window and range; this is meaningful only when Overlaps is
        /// true.
        /// </summary>
        internal SelectionWindow Clamp(SelectionWindow window) =>
            new(window.StartUtc > Range.Item1 ? window.StartUtc : Range.Item1,
                window.EndUtc < Range.Item2 ? window.EndUtc : Range.Item2);
    }

    private sealed class ArchiveCursor
    {
        public SelectionWindow Window;
        public ArchiveIndex RangeFilter;

        /// <summary>
        /// True when the range is for this archive's symbol and covers the whole window.
        /// </summary>
        internal bool Matches(SecurityDateRange range) =>
            range.Symbol == RangeFilter.Archive.Symbol &&
            range.FromUtc <= Window.StartUtc &&
            range.ToUtc >= Window.EndUtc;
    }

    private sealed class ArchiveContext
    {
        public ArchiveManifest Archive;
        public string EntryKey;

        internal bool IsMatch(KeyValuePair<string, string> entry) =>
            entry.Value == Archive.ContentSha256 && IsMatchingPath(entry.Key, EntryKey);
    }

    private sealed class ArchiveFile
    {
        public string Key;

        internal bool Matches(KeyValuePair<string, string> entry) => IsMatchingPath(entry.Key, Key);
    }

    private sealed class SipTimeFilter
    {
        public long MinNanoseconds;
        public long MaxNanoseconds;
        public Func<MassiveQuoteTick, bool> Condition;

        /// <summary>
        /// Keeps ticks in [Min, Max); a tick with no SIP timestamp compares false and is excluded.
        /// </summary>
        internal bool InSipRange(MassiveQuoteTick tick) =>
            tick.SipTimestampNanoseconds >= MinNanoseconds && tick.SipTimestampNanoseconds < MaxNanoseconds;
    }

    private static async Task SaveReceiptAsync(
        string path,
        string expectedHash,
        bool force,
        DateTime asOfUtc,
        string symbol,
        List<SecurityDateRange> requests,
        CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory means there is nothing to load; any other read error
            // propagates.
            return;
        }

        // Ordinal string comparison, so hex case must match; on a mismatch nothing is parsed.
        if (ComputeSha256Hex(bytes) == expectedHash)
            MassiveDataService.ParseSnapshotRows(bytes, force, Resources.ArchiveLayout.bI(), asOfUtc, symbol, requests);
    }
}
