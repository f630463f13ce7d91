/*
 * Merges trade ticks for one symbol into a file in a directory built from the data folder and
 * asset class. Existing records are loaded into buckets keyed by date and millisecond. Stored
 * buckets that fall within the new ticks' time range are dropped, and the new ticks are added.
 * WriteBucketsAsync then flattens the buckets, packs trade IDs into a body buffer and writes the
 * file atomically.
 */
using System.Runtime.InteropServices;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    public async partial Task WriteTradeTicksAsync(
        string symbol,
        AssetClass assetClass,
        IEnumerable<MassiveTradeTick> ticks,
        CancellationToken cancellationToken)
    {
        var tradesDir = Path.Combine(
            dataFolder,
            GetAssetClassFolder(assetClass),
            Messages.bg(),
            Messages.DU());

        Directory.CreateDirectory(tradesDir);
        var path = Path.Combine(tradesDir, symbol.ToLowerInvariant() + Messages.bS());

        // Sorting by timestamp lets the first and last elements give the time span of the new
        // data.
        var ordered = ticks
            .OrderBy(t => t.TimestampUtc)
            .ToList();

        var byDate = new SortedDictionary<long, List<TradeRecord>>();
        // An existing file fills byDate and supplies its scale. With no file, DefaultScale is used
        // only when there are ticks.
        var existingScale = File.Exists(path)
            ? await LoadTicksAsync(path, symbol, assetClass, byDate, cancellationToken).ConfigureAwait(false)
            : ordered.Count > 0 ? DefaultScale : default(PriceScale);

        if (ordered.Count > 0)
        {
            var range = new DayFileInfo
            {
                RangeStart = ToTimeKey(ordered[0].TimestampUtc),
                RangeEnd = ToTimeKey(ordered[^1].TimestampUtc),
            };

            // Stored buckets inside the new span are replaced rather than merged, while buckets
            // outside it stay.
            foreach (var replacedKey in byDate.Keys.Where(range.IsInRange).ToList())
            {
                byDate.Remove(replacedKey);
            }
        }

        foreach (var tick in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var timestamp = tick.TimestampUtc;
            // Packs the date as a yyyyMMdd integer, so numeric order follows calendar order.
            var date = timestamp.Year * 10000 + timestamp.Month * 100 + timestamp.Day;
            // Sub-millisecond parts are truncated; for example, 09:30:00.250 gives 34,200,250,
            // well within int range.
            var msFromMidnight = (int)timestamp.TimeOfDay.TotalMilliseconds;
            var key = ComposeKey(date, msFromMidnight);
            if (!byDate.TryGetValue(key, out var bucket))
            {
                bucket = new List<TradeRecord>();
                byDate[key] = bucket;
            }

            bucket.Add(new TradeRecord(
                date,
                msFromMidnight,
                tick.Price,
                tick.Size,
                NormalizeConditions(tick.Conditions),
                tick.Correction,
                tick.Exchange,
                string.IsNullOrWhiteSpace(tick.TradeId) ? null : tick.TradeId,
                tick.SequenceNumber,
                tick.SipTimestampNanoseconds,
                tick.ParticipantTimestampNanoseconds,
                tick.TrfTimestampNanoseconds,
                MassiveTradeUpdateRules.ToFlags(MassiveTradeUpdateRules.Resolve(tick.Conditions, tick.Correction))));
        }

        // The scale takes into account both the new prices and the scale read from the existing
        // file.
        var scale = ComputeScale(ordered.Select(t => t.Price), existingScale, cancellationToken);

        await WriteBucketsAsync(path, byDate, scale, cancellationToken).ConfigureAwait(false);

        logger?.LogDebug(Messages.oO(), CountBars(byDate), symbol);
    }

    private static async Task WriteBucketsAsync(
        string path,
        SortedDictionary<long, List<TradeRecord>> buckets,
        PriceScale scale,
        CancellationToken cancellationToken)
    {
        // A SortedDictionary yields its buckets in key order, so the flattened records come out
        // chronologically.
        var records = buckets.Values
            .SelectMany(bucket => bucket)
            .ToList();

        var batch = new FileBatch();
        batch.SymbolBytes = Encoding.UTF8.GetBytes(Messages.Fd());
        batch.PriceEncoder = scale;
        // Any fractional size, such as 0.5, switches the whole file to a size scale of
        // 1,000,000,000; otherwise sizes are stored unscaled.
        batch.SizeScale = records.Any(record => record.Size != decimal.Truncate(record.Size)) ? 1000000000L : 1L;
        batch.BodyBuffer = new MemoryStream();
        batch.TradeRecords = new List<TradeEntry>(records.Count);

        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An offset of -1 with a length of 0 marks a record that has no trade ID.
            var offset = -1L;
            var length = 0;
            if (!string.IsNullOrWhiteSpace(record.TradeId))
            {
                var tradeIdBytes = Encoding.UTF8.GetBytes(record.TradeId);
                // The offset is read before writing, so it points at this ID's first byte.
                offset = batch.BodyBuffer.Position;
                length = tradeIdBytes.Length;
                batch.BodyBuffer.Write(tradeIdBytes, 0, tradeIdBytes.Length);
            }

            batch.TradeRecords.Add(new TradeEntry(record, offset, length));
        }

        // The batch serializes itself through WriteTradesAsync inside the atomic writer.
        await AmmbAtomicFileWriter.WriteAsync(path, batch.WriteTradesAsync, cancellationToken).ConfigureAwait(false);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ColumnBuffers
    {
        public bool[] Flags;
        public int[] Offsets;
        public long Length;
    }
}
