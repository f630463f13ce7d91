/*
 * Stores quote ticks for one instrument in a per-asset-class file and tries the cheapest write
 * first. When the file already has a scale and that scale is kept, it tries to append, then to
 * merge. If both fail, or the scale changes, it loads every stored record, rescales it if needed,
 * adds the new ticks and rewrites the whole file.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    public async Task WriteQuotesAsync(string instrumentName, AssetClass assetClass, IEnumerable<QuoteTick> quotes, CancellationToken cancellationToken)
    {
        // Every write path below uses this sorted list, so the ticks reach the file in key order.
        List<QuoteTick> orderedQuotes = quotes.OrderBy(ComputeTimeKey).ToList();

        string assetFolder = AssetClassName(assetClass);
        string folder = Path.Combine(dataFolder, assetFolder, marketIdentifier, StringTable.StringEntry34());
        Directory.CreateDirectory(folder);
        string filePath = Path.Combine(folder, DataPathResolver.GetFileNameStem(instrumentName, assetClass) + StringTable.StringEntry35());

        PrepareTargetFile(filePath);
        uint? existingScale = ReadExistingScale(filePath);
        // With no stored scale, the scale comes from the new quotes alone; otherwise ChooseScale
        // weighs the stored scale against the new quotes' scale and largest daily price.
        uint scale = existingScale.HasValue
            ? ChooseScale(existingScale.Value, GetDailyBarScale(orderedQuotes), MaxAbsDailyPrice(orderedQuotes))
            : GetDailyBarScale(orderedQuotes);

        bool written = existingScale.HasValue && scale == existingScale.Value;
        if (written)
        {
            written = await TryAppendQuotesAsync(filePath, orderedQuotes, scale, cancellationToken);
        }
        if (written)
        {
            logger?.LogDebug(StringTable.LoadString544(), orderedQuotes.Count, instrumentName);
            return;
        }

        // The check is repeated here because a failed append left written false even when the
        // scales match.
        written = existingScale.HasValue && scale == existingScale.Value;
        if (written)
        {
            written = await TryMergeQuotesAsync(filePath, orderedQuotes, scale, cancellationToken);
        }
        if (written)
        {
            logger?.LogDebug(StringTable.LoadString545(), orderedQuotes.Count, instrumentName);
            return;
        }

        SortedDictionary<long, List<QuoteRecord>> groups = new SortedDictionary<long, List<QuoteRecord>>();
        if (File.Exists(filePath))
        {
            await LoadQuoteGroupsAsync(filePath, groups, cancellationToken);
        }

        // Stored integers were encoded with the old scale, so they must be converted before new
        // records are added at the new scale.
        if (existingScale.HasValue && scale != existingScale.Value)
        {
            ThrowIfDisabled(filePath, existingScale.Value, scale);
            RescaleDailyBars(groups, existingScale.Value, scale);
        }

        foreach (QuoteTick quote in orderedQuotes)
        {
            DateTime timestamp = quote.Timestamp;
            int date = timestamp.Year * 10000 + timestamp.Month * 100 + timestamp.Day;
            int msFromMidnight = (int)timestamp.TimeOfDay.TotalMilliseconds;
            // A day has fewer than 100,000,000 ms, so keys sort by date first and then by time of
            // day.
            long key = date * 100000000L + msFromMidnight;
            AddIfAbsent(groups, key, new QuoteRecord(
                date,
                msFromMidnight,
                ToScaledInt32(quote.Bid, scale),
                ToScaledInt32(quote.Ask, scale),
                ToSafeInt32(quote.BidSize),
                ToSafeInt32(quote.AskSize)));
        }

        await WriteBarGroupsAsync(filePath, StringTable.LoadString534(), scale, groups, cancellationToken);
        logger?.LogDebug(StringTable.LoadString546(), CountAll(groups), instrumentName);
    }
}
