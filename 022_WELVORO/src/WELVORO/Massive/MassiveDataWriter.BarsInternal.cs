/*
 * Loads stored trades from a tick file for merging and merges aggregate bars into a per-symbol
 * minute file. LoadTicksAsync checks that the file can be merged and has a standard price scale.
 * It then appends each stored trade to a caller-owned sorted dictionary, keyed by date and
 * millisecond of day. WriteBarsInternalAsync first passes the existing minute file, if any, and
 * its dictionary to WriteIntKeyedFileAsync. It then lays the new bars over that dictionary and
 * writes the whole sorted set with WriteLongIndexFileAsync.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Massive;

/// <summary>Builds native AMMB datasets from Massive responses.</summary>
public sealed partial class MassiveDataWriter
{
    /// <summary>Loads the trades of an existing tick file into buckets keyed by local date and time.</summary>
    private static async Task<PriceScale> LoadTicksAsync(
        string path,
        string symbol,
        AssetClass assetClass,
        SortedDictionary<long, List<TradeRecord>> buffers,
        CancellationToken cancellationToken)
    {
        NativeAmmbMetadata metadata = AmmbFileIntegrity.RequireCompatibleForMerge(
            path,
            3,
            5,
            NativeAmmbTimeframeType.Tick,
            null,
            true,
            ArchiveLayout.MergeSourceName(),
            10);
        PriceScale scale = new(metadata.PriceDivisor, metadata.RecordType == NativeAmmbRecordType.RichTradeTick);
        if (!IsStandardScale(scale))
        {
            // Files with a non-standard divisor are refused here, before any records are read, so
            // buffers stays untouched.
            throw CreateFormatException(
                path,
                $"{ArchiveLayout.PriceDivisorMessagePrefix()}{scale.Divisor}{ArchiveLayout.PriceDivisorMessageSuffix()}");
        }

        // An empty file has no timestamp range to read, so only the scale is returned and buffers
        // is left unchanged.
        if (metadata.RecordCount == 0) return scale;

        (DateTime First, DateTime Last)? range = BinaryBarReader.GetTimestampRange(path);
        if (!range.HasValue) throw CreateFormatException(path, ArchiveLayout.MissingTimestampRangeMessage());

        Symbol instrument = new(symbol.ToUpperInvariant(), assetClass, Market.USA, null);
        // The reader's end bound is exclusive, so adding one millisecond keeps the ticks at the
        // last timestamp.
        DateTime endExclusive = range.Value.Last.AddMilliseconds(1);

        await foreach (Tick tick in BinaryBarReader.ReadTicksExactAsync(
            instrument,
            path,
            range.Value.First,
            endExclusive,
            TimeZoneInfo.Utc,
            null,
            cancellationToken))
        {
            // Packs the date as yyyymmdd, so 15 March 2024 becomes 20240315.
            int date = tick.Timestamp.Year * 10_000 + tick.Timestamp.Month * 100 + tick.Timestamp.Day;
            int elapsedMilliseconds = (int)tick.Timestamp.TimeOfDay.TotalMilliseconds;
            long key = ComposeKey(date, elapsedMilliseconds);
            // Trades sharing a key are appended to one list in read order, so duplicates are kept
            // rather than replaced.
            if (!buffers.TryGetValue(key, out List<TradeRecord>? bucket))
            {
                bucket = [];
                buffers[key] = bucket;
            }
            bucket.Add(new TradeRecord(
                date,
                elapsedMilliseconds,
                tick.Price,
                tick.QuantitySize,
                NormalizeConditions(tick.TradeConditions),
                tick.TradeCorrection,
                tick.TradeExchange,
                tick.TradeId,
                tick.TradeSequenceNumber,
                tick.SipTimestampNanoseconds,
                tick.ParticipantTimestampNanoseconds,
                tick.TrfTimestampNanoseconds,
                RichTradeTickFlags.Encode(
                    new MassiveTradeUpdateRuleSet(
                        tick.UpdatesHighLow,
                        tick.UpdatesOpenClose,
                        tick.UpdatesVolume),
                    tick.Aggressor)));
        }

        return scale;
    }

    /// <summary>Writes aggregate bars to the symbol's AMMB minute file.</summary>
    private async partial Task WriteBarsInternalAsync(
        string symbol,
        AssetClass assetClass,
        IEnumerable<MassiveAggregateBar> bars,
        CancellationToken cancellationToken,
        MarketDataCoverageRange? coverageRange)
    {
        string directory = Path.Combine(dataFolder, GetAssetClassFolder(assetClass), "AMMB", "Bars");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, symbol.ToLowerInvariant() + ".M1.ammb.dat");
        SortedDictionary<long, BarBucket> barsByMinute = [];

        if (File.Exists(path))
        {
            // This runs before the new bars are added, so a new bar replaces any entry left at the
            // same key.
            await WriteIntKeyedFileAsync(path, barsByMinute, cancellationToken, coverageRange).ConfigureAwait(false);
        }

        foreach (MassiveAggregateBar bar in bars)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(bar.TimestampUtc, MarketZone);
            int date = local.Year * 10000 + local.Month * 100 + local.Day;
            int time = (int)local.TimeOfDay.TotalMilliseconds;
            // Time of day is at most 86,399,999 ms, below the 100,000,000 multiplier, so keys sort
            // by date and then time. For example, 20240315 at 09:30 (34,200,000 ms) gives
            // 2024031534200000.
            long key = date * 100_000_000L + time;
            // Indexer assignment means the last bar for a given minute wins.
            barsByMinute[key] = new BarBucket(
                date,
                time,
                EncodePrice(bar.Open),
                EncodePrice(bar.High),
                EncodePrice(bar.Low),
                EncodePrice(bar.Close),
                ToWholeQuantityInt(bar.Volume, ArchiveLayout.VolumeFieldName()));
        }

        await WriteLongIndexFileAsync(path, ArchiveLayout.MinuteTimeframe(), barsByMinute, cancellationToken).ConfigureAwait(false);
        // The count covers every entry in the dictionary, not only the bars passed in.
        logger?.LogDebug("Wrote {Count} Massive aggregate bars for {Symbol}.", barsByMinute.Count, symbol);
    }
}
