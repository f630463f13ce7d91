/*
 * Patches an existing fixed-record archive, writes new archives through a temporary file, encodes
 * quote bar records, and chooses power-of-ten price scales. PatchFile checks the file against an
 * IndexData snapshot, copies its unchanged prefix into the caller's BinaryWriter, appends
 * replacement bytes and rewrites the count field. Each WriteBarGroupsAsync overload configures a
 * serializer object and passes its Serialize method to WriteFileAsync, which owns the temp-file
 * lifecycle. The scale helpers take the largest decimal scale and the largest absolute price from
 * a sequence, turn the scale into a power of ten, and pass both to ToScaledInt32 as a range check.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    // ── PATCHING AN EXISTING FILE ─────────────────────────────────────────────

    private static void PatchFile(
        string path, IndexData index, BinaryWriter bw, CancellationToken ct)
    {
        using FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0);

        // Byte offset where kept records end and replaced ones begin; for example DataOffset 64
        // and KeepCount 10 give 64 + 480 = 544.
        long keepBytes = index.DataOffset + index.KeepCount * 48L;

        // The three checks below compare the file with the IndexData snapshot: header bytes, exact
        // length, and the bytes about to be replaced. All three throw the same message.
        if (!ReadBytesAt(source, 0L, index.Header.Length).AsSpan().SequenceEqual(index.Header))
            throw new InvalidDataException(StringTable.StringEntry37() + path + StringTable.StringEntry38());

        // The length must equal exactly ExistingCount 48-byte records after the data offset, so a
        // file that grew or shrank since indexing is rejected; DataOffset 64 and ExistingCount 12
        // require 640 bytes.
        if (source.Length != index.DataOffset + (long)(index.ExistingCount * 48ul))
            throw new InvalidDataException(StringTable.StringEntry37() + path + StringTable.StringEntry38());

        // Only the stretch starting at keepBytes is compared, which confirms that the records to
        // be overwritten are the ones the index expected.
        if (!ReadBytesAt(source, keepBytes, index.Replaced.Length).AsSpan().SequenceEqual(index.Replaced))
            throw new InvalidDataException(StringTable.StringEntry37() + path + StringTable.StringEntry38());

        // Stream existing data
        byte[] buf = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            // The checks above moved the stream position, so copying must restart from the file's
            // beginning.
            source.Position = 0L;
            long remaining = keepBytes;
            while (remaining > 0)
            {
                // Reads at most one rented buffer per pass; the cast is in range because the
                // minimum never exceeds buf.Length.
                int n = source.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
                // A zero-byte read before keepBytes are copied means the file ended early despite
                // the length check.
                if (n == 0) throw new EndOfStreamException(StringTable.StringEntry37() + path + StringTable.StringEntry39());
                bw.Write(buf, 0, n);
                remaining -= n;
                // Cancellation is checked after each chunk, so an abort can leave only part of the
                // prefix in bw.
                ct.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // Runs on success, exception and cancellation alike, so the pooled buffer always goes
            // back.
            ArrayPool<byte>.Shared.Return(buf);
        }

        // Whatever followed keepBytes in the source is not copied; only Replacement takes its
        // place.
        bw.Write(index.Replacement);

        // ContentCount at byte 6 (after 6-byte header text)
        bw.Seek(6, SeekOrigin.Begin);
        // Overwrites the count copied in with the old header; the Seek needs bw's underlying
        // stream to support seeking.
        bw.Write(index.FinalCount);
    }

    /// <summary>
    /// Leaves the stream positioned after the bytes read; ReadExactly throws EndOfStreamException
    /// if fewer than count bytes remain, and count 0 yields an empty array.
    /// </summary>
    private static byte[] ReadBytesAt(FileStream fs, long offset, int count)
    {
        byte[] bytes = new byte[count];
        fs.Position = offset;
        fs.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Reads the first two int32 values of record recordIndex and merges them with CombineKey; the
    /// uint times long product cannot overflow, and index 3 at offset 64 reads from 64 + 144 = 208.
    /// </summary>
    private static long ReadOffsetAt(FileStream fs, long dataOffset, uint recordIndex)
    {
        Span<byte> raw = stackalloc byte[8];
        fs.Position = dataOffset + recordIndex * 48L;
        fs.ReadExactly(raw);
        return CombineKey(
            BinaryPrimitives.ReadInt32LittleEndian(raw),
            BinaryPrimitives.ReadInt32LittleEndian(raw[4..]));
    }

    // ── QUOTE BAR RECORD (48 bytes) ───────────────────────────────────────────

    private static QuoteBarRecord ParseQuoteBar(ReadOnlySpan<byte> raw) =>
        new QuoteBarRecord(
            BinaryPrimitives.ReadInt32LittleEndian(raw),
            BinaryPrimitives.ReadInt32LittleEndian(raw[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[12..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[16..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[20..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[24..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[28..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[32..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[36..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[40..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[44..]));

    /// <summary>
    /// Field offsets must stay in step with ParseQuoteBar: date at 0, time at 4, bid prices and
    /// volume at 8 to 24, ask at 28 to 44; raw must hold 48 bytes or the slices throw.
    /// </summary>
    private static void WriteQuoteBar(Span<byte> raw, QuoteBarRecord bar)
    {
        BinaryPrimitives.WriteInt32LittleEndian(raw, bar.DateYYYYMMDD);
        BinaryPrimitives.WriteInt32LittleEndian(raw[4..], bar.MsFromMidnight);
        BinaryPrimitives.WriteInt32LittleEndian(raw[8..], bar.BidOpen);
        BinaryPrimitives.WriteInt32LittleEndian(raw[12..], bar.BidHigh);
        BinaryPrimitives.WriteInt32LittleEndian(raw[16..], bar.BidLow);
        BinaryPrimitives.WriteInt32LittleEndian(raw[20..], bar.BidClose);
        BinaryPrimitives.WriteInt32LittleEndian(raw[24..], bar.BidVolume);
        BinaryPrimitives.WriteInt32LittleEndian(raw[28..], bar.AskOpen);
        BinaryPrimitives.WriteInt32LittleEndian(raw[32..], bar.AskHigh);
        BinaryPrimitives.WriteInt32LittleEndian(raw[36..], bar.AskLow);
        BinaryPrimitives.WriteInt32LittleEndian(raw[40..], bar.AskClose);
        BinaryPrimitives.WriteInt32LittleEndian(raw[44..], bar.AskVolume);
    }

    // ── COMMON INTERNAL WRITE ─────────────────────────────────────────────────

    /// <summary>
    /// Streams a new file to <paramref name="path"/> through <paramref name="writeRecords"/>,
    /// then moves it into place so readers never observe a partial archive at the
    /// destination path.
    /// </summary>
    private static async Task WriteFileAsync(
        string path, CancellationToken ct, Action<BinaryWriter> writeRecords)
    {
        // Resolving the full path first gives a relative file name a real directory; a null or
        // empty result skips creation.
        string? destDir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (destDir is not (null or { Length: 0 }))
            Directory.CreateDirectory(destDir);

        // The temp file sits beside the destination, so the later Move stays within one directory;
        // a leftover temp from an earlier run is truncated by FileMode.Create.
        string tempPath = path + ".ammwrite.tmp";
        bool committed = false;
        FileOptions options = FileOptions.Asynchronous | FileOptions.SequentialScan;
        await using (FileStream fs = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, options))
        await using (BufferedStream bs = new(fs, 64 * 1024))
        await using (BinaryWriter bw = new(bs, Encoding.UTF8, leaveOpen: false))
        {
            try
            {
                // The callback writes synchronously; any exception it throws lands in the catch
                // below, which removes the temp file.
                writeRecords(bw);

                await bw.BaseStream.FlushAsync(ct).ConfigureAwait(false);
                await bs.FlushAsync(ct).ConfigureAwait(false);
                // The token is passed to each flush, so a cancellation here also goes through the
                // temp cleanup.
                await fs.FlushAsync(ct).ConfigureAwait(false);

                // Order matters: dispose BinaryWriter/BufferedStream before FileStream so
                // every buffered byte reaches the OS prior to the move below.
                await bw.DisposeAsync().ConfigureAwait(false);
                // The FileStream itself is closed when the using block ends, before File.Move
                // runs.
                await bs.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // A failed delete is swallowed so the original exception is rethrown unchanged.
                try { File.Delete(tempPath); } catch { /* best-effort temp cleanup */ }
                throw;
            }
        }

        try
        {
            // overwrite: true replaces any existing archive at the destination in one step.
            File.Move(tempPath, path, overwrite: true);
            committed = true;
        }
        finally
        {
            // committed is still false only if Move threw; the temp is removed and the exception
            // keeps propagating.
            if (!committed)
            {
                try { File.Delete(tempPath); } catch { /* best-effort temp cleanup */ }
            }
        }
    }

    // ── FILE WRITERS ──────────────────────────────────────────────────────────

    private static Task WriteBarGroupsAsync(
        string path, string payload, uint dataStamp,
        SortedDictionary<int, DailyBar2> bars, CancellationToken ct)
    {
        // The writer's properties must all be set here, because Serialize runs only later, inside
        // WriteFileAsync.
        BlockSetWriter writer = new BlockSetWriter();
        writer.Bars = bars;
        writer.DataStamp = dataStamp;
        writer.Payload = Encoding.UTF8.GetBytes(payload);
        return WriteFileAsync(path, ct, writer.Serialize);
    }

    private static Task WriteBarGroupsAsync(
        string path, string extra, uint symbolId,
        SortedDictionary<long, List<QuoteRecord>> ticks, CancellationToken ct)
    {
        GroupedBlockWriter writer = new GroupedBlockWriter();
        writer.SymbolId = symbolId;
        writer.TicksByTime = ticks;
        writer.Extra = Encoding.UTF8.GetBytes(extra);
        // BaseDate is given CountAll's result for the same dictionary, computed before
        // serialization begins.
        writer.BaseDate = CountAll(writer.TicksByTime);
        return WriteFileAsync(path, ct, writer.Serialize);
    }

    private static Task WriteBarGroupsAsync(
        string path, string metadata, uint channel,
        SortedDictionary<long, List<TickRecord>> trades, CancellationToken ct)
    {
        ListGroupWriter writer = new ListGroupWriter();
        writer.Channel = channel;
        writer.TradesByTime = trades;
        writer.Metadata = Encoding.UTF8.GetBytes(metadata);
        writer.StartDate = CountAll(writer.TradesByTime);
        return WriteFileAsync(path, ct, writer.Serialize);
    }

    private static Task WriteBarGroupsAsync(
        string path, string header, uint startTime,
        SortedDictionary<long, QuoteBarRecord> bars, CancellationToken ct)
    {
        BarBlockWriter writer = new BarBlockWriter();
        writer.BarsByTime = bars;
        writer.StartTime = startTime;
        writer.Header = Encoding.UTF8.GetBytes(header);
        return WriteFileAsync(path, ct, writer.Serialize);
    }

    // ── DIGIT / RATE HELPERS ──────────────────────────────────────────────────

    private static uint GetDailyBarScale(IEnumerable<QuoteBar> bars)
    {
        // bars is enumerated twice, once here and once in the loop, so a lazily built sequence is
        // produced twice.
        decimal maxPrice = MaxAbsDailyPrice(bars);
        int precision = 0;
        foreach (QuoteBar bar in bars)
        {
            // The rate follows the largest scale among all eight prices; an empty sequence gives
            // precision 0 and a rate of 1.
            precision = Math.Max(precision, GetSignificantScale(bar.BidOpen));
            precision = Math.Max(precision, GetSignificantScale(bar.BidHigh));
            precision = Math.Max(precision, GetSignificantScale(bar.BidLow));
            precision = Math.Max(precision, GetSignificantScale(bar.BidClose));
            precision = Math.Max(precision, GetSignificantScale(bar.AskOpen));
            precision = Math.Max(precision, GetSignificantScale(bar.AskHigh));
            precision = Math.Max(precision, GetSignificantScale(bar.AskLow));
            precision = Math.Max(precision, GetSignificantScale(bar.AskClose));
        }

        return PowerOfTen(precision, maxPrice);
    }

    private static uint GetDailyBarScale(IEnumerable<DailyBar> bars)
    {
        int precision = 0;
        decimal maxPrice = MaxAbsDailyPrice(bars);
        foreach (DailyBar bar in bars)
        {
            precision = Math.Max(precision, GetSignificantScale(bar.Open));
            precision = Math.Max(precision, GetSignificantScale(bar.High));
            precision = Math.Max(precision, GetSignificantScale(bar.Low));
            precision = Math.Max(precision, GetSignificantScale(bar.Close));
        }

        return PowerOfTen(precision, maxPrice);
    }

    private static uint GetDailyBarScale(IEnumerable<QuoteTick> ticks)
    {
        decimal maxPrice = MaxAbsDailyPrice(ticks);
        int precision = 0;
        foreach (QuoteTick t in ticks)
        {
            precision = Math.Max(precision, GetSignificantScale(t.Bid));
            precision = Math.Max(precision, GetSignificantScale(t.Ask));
        }

        return PowerOfTen(precision, maxPrice);
    }

    private static uint GetDailyBarScale(IEnumerable<RawTick> ticks)
    {
        int precision = 0;
        decimal maxPrice = MaxAbsDailyPrice(ticks);
        foreach (RawTick tick in ticks)
            precision = Math.Max(precision, GetSignificantScale(tick.Price));

        return PowerOfTen(precision, maxPrice);
    }

    /// <summary>
    /// Multiplies 1 by ten precision times; a zero or negative precision returns 1.
    /// </summary>
    private static uint PowerOfTen(int precision, decimal maxPrice)
    {
        uint rate = 1u;
        for (int i = 0; i < precision; i++)
        {
            // The guard trips once rate passes 429496729, so precision 9 gives 1000000000 and
            // precision 10 throws.
            if (rate > uint.MaxValue / 10u)
                throw new InvalidDataException(
                    $"{StringTable.StringEntry40()}{precision}{StringTable.StringEntry41()}");

            rate *= 10u;
        }

        // After the rate is built, the largest absolute price is checked against it.
        CheckScale(maxPrice, rate);
        return rate;
    }

    private static uint ChooseScale(uint first, uint second, decimal maxPrice)
    {
        // Takes the larger of two rates, then checks maxPrice against that result.
        uint rate = Math.Max(first, second);
        CheckScale(maxPrice, rate);
        return rate;
    }

    private static void CheckScale(decimal value, uint rate)
    {
        // The result is discarded; the call is made only for whatever ToScaledInt32 does when
        // value times rate does not fit.
        ToScaledInt32(value, rate);
    }

    private static decimal MaxAbsDailyPrice(IEnumerable<DailyBar> bars)
    {
        // Starts from 0m, so an empty sequence gives 0, and Math.Abs makes negative prices count
        // by magnitude.
        decimal maxPrice = 0m;
        foreach (DailyBar bar in bars)
        {
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.Open));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.High));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.Low));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.Close));
        }

        return maxPrice;
    }

    private static decimal MaxAbsDailyPrice(IEnumerable<QuoteBar> bars)
    {
        // All eight bid and ask prices feed the maximum, matching the eight fields
        // GetDailyBarScale examines.
        decimal maxPrice = 0m;
        foreach (QuoteBar bar in bars)
        {
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.BidOpen));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.BidHigh));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.BidLow));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.BidClose));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.AskOpen));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.AskHigh));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.AskLow));
            maxPrice = Math.Max(maxPrice, Math.Abs(bar.AskClose));
        }

        return maxPrice;
    }

    private static decimal MaxAbsDailyPrice(IEnumerable<QuoteTick> ticks)
    {
        // Only Bid and Ask are considered, the same two fields whose scale the QuoteTick overload
        // reads.
        decimal maxPrice = 0m;
        foreach (QuoteTick t in ticks)
        {
            maxPrice = Math.Max(maxPrice, Math.Abs(t.Bid));
            maxPrice = Math.Max(maxPrice, Math.Abs(t.Ask));
        }

        return maxPrice;
    }
}
