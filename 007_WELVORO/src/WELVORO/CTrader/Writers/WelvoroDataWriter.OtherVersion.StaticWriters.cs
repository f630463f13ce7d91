/*
 * Turns quote bars or quote ticks into stored records and writes them to a file path. Ticks become
 * records holding a yyyymmdd date, milliseconds from midnight, prices scaled by the precision, and
 * sizes. Both tick methods first read the existing file header and return false if it is absent or
 * reports zero records. WriteTicksAsync drops repeated records within one time key and writes the
 * whole list, while AppendTicksAsync accepts only ticks strictly newer than the last stored key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    public static async Task<bool> WriteQuoteBarsAsync(
        string filePath,
        CancellationToken token,
        List<QuoteBar> bars,
        uint expectedChecksum)
    {
        var writer = new PayloadWriter();
        writer.Label = filePath;
        writer.Token = token;

        var records = GroupQuotes(bars, expectedChecksum);
        if (records == null) return false;

        writer.Data = await SaveIndexAsync(writer.Label, records, expectedChecksum, writer.Token).ConfigureAwait(false);
        if (writer.Data == null) return false;

        // The file is written only when the saved index has a non-empty Replacement; otherwise the
        // method still returns true.
        if (writer.Data.Replacement.Length != 0)
        {
            await WriteFileAsync(writer.Label, writer.Token, writer.WriteTo).ConfigureAwait(false);
        }

        return true;
    }

    public static async Task<bool> WriteTicksAsync(
        string path,
        uint precision,
        List<QuoteTick> ticks,
        CancellationToken token)
    {
        var job = new ArchiveJob();
        job.filePath = path;
        job.position = precision;

        // An empty tick list counts as success and reads or writes nothing.
        if (ticks.Count == 0) return true;

        var existing = ReadHeader(job.filePath, 3, 28, BarDateSelectors.Instance.ReadTimestampKeyAlt);
        if (!existing.HasValue) return false;

        job.header = existing.GetValueOrDefault();
        if (job.header.RecordCount == 0) return false;

        job.quotes = new List<QuoteRecord>(ticks.Count);
        var lastKey = long.MinValue;
        HashSet<QuoteRecord> seen = null;

        foreach (var tick in ticks)
        {
            // Year Y, month M and day D pack to Y*10000+M*100+D, and 13:00:00.500 gives 46800500
            // milliseconds.
            var yyyymmdd = tick.Timestamp.Year * 10000 + tick.Timestamp.Month * 100 + tick.Timestamp.Day;
            var msFromMidnight = (int)tick.Timestamp.TimeOfDay.TotalMilliseconds;

            var record = new QuoteRecord(
                yyyymmdd,
                msFromMidnight,
                ToScaledInt32(tick.Bid, job.position),
                ToScaledInt32(tick.Ask, job.position),
                ToSafeInt32(tick.BidSize),
                ToSafeInt32(tick.AskSize)
            );

            // The set is cleared whenever the key changes, so identical records are dropped only
            // within a run of ticks sharing one key.
            var key = ComputeTimeKey(record);
            if (key != lastKey)
            {
                lastKey = key;
                if (seen == null)
                    seen = new HashSet<QuoteRecord>();
                else
                    seen.Clear();
            }

            // Avoid duplicates within the same timestamp
            if (seen.Add(record))
            {
                job.quotes.Add(record);
            }
        }

        await AmmbAtomicFileWriter.WriteAsync(job.filePath, job.ReadQuotesAsync, token).ConfigureAwait(false);

        return true;
    }

    public static async Task<bool> AppendTicksAsync(
        List<QuoteTick> ticks,
        string path,
        uint precision,
        CancellationToken token)
    {
        var export = new TickExportContext();

        // Unlike WriteTicksAsync, an empty list here returns false.
        if (ticks.Count == 0) return false;

        var existing = ReadHeader(path, 3, 28, BarDateSelectors.Instance.ReadTimestampKey);
        if (!existing.HasValue) return false;

        var header = existing.GetValueOrDefault();
        // The precision must equal the stored PriceDivisor so appended prices use the same scale
        // as the existing records.
        if (header.RecordCount == 0 || header.PriceDivisor != precision) return false;

        var lastKey = header.LastRecordKey;
        export.Ticks = new List<QuoteRecord>(ticks.Count);

        foreach (var tick in ticks)
        {
            var yyyymmdd = tick.Timestamp.Year * 10000 + tick.Timestamp.Month * 100 + tick.Timestamp.Day;
            var msFromMidnight = (int)tick.Timestamp.TimeOfDay.TotalMilliseconds;

            // Only records newer than the last stored key can be appended
            long key = yyyymmdd * 100000000L + msFromMidnight;
            // A day has fewer than 100000000 ms, so keys order by date and then time. Any tick not
            // strictly newer rejects the whole batch, and nothing is saved because saving happens
            // only after the loop.
            if (key <= lastKey) return false;

            lastKey = key;
            export.Ticks.Add(new QuoteRecord(
                yyyymmdd,
                msFromMidnight,
                ToScaledInt32(tick.Bid, precision),
                ToScaledInt32(tick.Ask, precision),
                ToSafeInt32(tick.BidSize),
                ToSafeInt32(tick.AskSize)
            ));
        }

        // The existing header and the count of new records go to SaveBarsAsync, and
        // export.Serialize supplies the records.
        await SaveBarsAsync(path, header, export.Ticks.Count, export.Serialize, token);

        return true;
    }
}
