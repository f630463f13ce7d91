/*
 * Validates and stores quote bars and daily bars in per-symbol files that hold prices as integers
 * scaled by a per-file factor. Each write validates its whole input and reads any scale already
 * stored in the file. Daily writes then load the stored records, rescale them if the factor
 * changes, merge the new bars over them by key and rewrite the file. Quote writes first try a
 * shorter path through SaveIndexAsync when the factor is unchanged, and otherwise do the same
 * load, rescale, merge and rewrite.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;
using System.IO;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>Validates the bid and ask sides of the bars and writes them to the symbol's quote bar file.</summary>
    public async Task WriteBarsAsync(
        string symbolName,
        AssetClass assetClass,
        IEnumerable<QuoteBar> bars,
        CancellationToken cancellationToken = default)
    {
        // The list is sorted once and reused, and every bar is validated before any folder or file
        // is touched.
        var list = bars.OrderBy(b => b.Timestamp).ToList();
        foreach (var b in list)
        {
            // Each bar is checked twice, once for its bid fields and once for its ask fields;
            // volume is cast to decimal to fit the validator's signature.
            ProviderMarketDataValidation.RequireValidBar(StringTable.LoadString538(), b.Timestamp, b.BidOpen, b.BidHigh, b.BidLow, b.BidClose, (decimal)b.BidVolume);
            ProviderMarketDataValidation.RequireValidBar(StringTable.LoadString539(), b.Timestamp, b.AskOpen, b.AskHigh, b.AskLow, b.AskClose, (decimal)b.AskVolume);
        }

        await WriteQuoteFileAsync(symbolName, assetClass, list, cancellationToken);
    }

    /// <summary>Validates the daily bars and merges them into the symbol's daily bar file, one record per date.</summary>
    public async Task WriteDailyBarsAsync(
        string symbolName,
        AssetClass assetClass,
        IEnumerable<DailyBar> bars,
        CancellationToken cancellationToken = default)
    {
        var list = bars.OrderBy(b => b.Date).ToList();
        foreach (var b in list)
            ProviderMarketDataValidation.RequireValidBar(StringTable.LoadString536(), b.Date, b.Open, b.High, b.Low, b.Close, (decimal)b.Volume);

        string assetFolder = AssetClassName(assetClass);
        string symbolFolder = Path.Combine(dataFolder, assetFolder, marketIdentifier, StringTable.StringEntry140());
        Directory.CreateDirectory(symbolFolder);
        string path = Path.Combine(symbolFolder, DataPathResolver.GetFileNameStem(symbolName, assetClass) + StringTable.StringEntry35());

        // A SortedDictionary keeps stored and new records in ascending date-key order for writing,
        // and gives one slot per date.
        var recordsByDate = new SortedDictionary<int, DailyBar2>();
        ValidateExistingFile(path);
        uint? existingScale = ReadStoredScale(path);

        if (File.Exists(path))
            await LoadRecordsAsync(path, recordsByDate, cancellationToken);

        // Without a stored scale, the factor comes from the new bars alone; otherwise ChooseScale
        // weighs the stored factor against the new bars' factor and largest absolute price.
        uint scale = existingScale.HasValue
            ? ChooseScale(existingScale.Value, GetDailyBarScale(list), MaxAbsDailyPrice(list))
            : GetDailyBarScale(list);

        // Stored records were scaled with the previous scale; bring them in line with the new one.
        if (existingScale.HasValue && scale != existingScale.Value)
        {
            // Rescaling runs before the new bars are inserted, so every record in the dictionary
            // ends up at the same factor and new records are not scaled twice.
            ThrowIfDisabled(path, existingScale.Value, scale);
            RescaleDailyBars(recordsByDate, existingScale.Value, scale);
        }

        foreach (var bar in list)
        {
            // Year*10000 + Month*100 + Day gives an eight-digit key whose numeric order matches
            // calendar order, since month and day each fit in two digits.
            int dateKey = bar.Date.Year * 10000 + bar.Date.Month * 100 + bar.Date.Day;
            // A new bar replaces any stored record with the same date, and for duplicate dates in
            // the input, the last one in input order wins.
            recordsByDate[dateKey] = new DailyBar2(
                dateKey,
                ToScaledInt32(bar.Open, scale),
                ToScaledInt32(bar.High, scale),
                ToScaledInt32(bar.Low, scale),
                ToScaledInt32(bar.Close, scale),
                ToSafeInt32(bar.Volume));
        }

        await WriteBarGroupsAsync(path, StringTable.LoadString534(), scale, recordsByDate, cancellationToken);
        // The logged count is the merged total of stored and new records, not the number of bars
        // passed in.
        logger?.LogDebug(StringTable.LoadString537(), recordsByDate.Count, symbolName);
    }

    // -------------------------------------------------------------------------
    // Internals
    // -------------------------------------------------------------------------

    private async Task WriteQuoteFileAsync(string symbolName, AssetClass assetClass, List<QuoteBar> bars, CancellationToken cancellationToken)
    {
        string symbolFolder = Path.Combine(dataFolder, AssetClassName(assetClass), marketIdentifier, StringTable.StringEntry139());
        Directory.CreateDirectory(symbolFolder);
        string path = Path.Combine(symbolFolder, DataPathResolver.GetFileNameStem(symbolName, assetClass) + StringTable.StringEntry35());

        ValidateExistingFile(path);
        uint? existingScale = ReadStoredScale(path);
        uint scale = existingScale.HasValue
            ? ChooseScale(existingScale.Value, GetDailyBarScale(bars), MaxAbsDailyPrice(bars))
            : GetDailyBarScale(bars);

        // The shorter path needs an existing file, an unchanged factor and a true result from
        // SaveIndexAsync; if any of these fails, the code falls through to a full load and
        // rewrite.
        if (existingScale.HasValue && scale == existingScale.Value
            && await SaveIndexAsync(path, bars, scale, cancellationToken))
        {
            logger?.LogDebug(StringTable.LoadString533(), bars.Count, symbolName);
            return;
        }

        var recordsByTime = new SortedDictionary<long, QuoteBarRecord>();
        if (File.Exists(path))
            await LoadRecordsAsync(path, recordsByTime, cancellationToken);

        // Stored records were scaled with the previous scale; bring them in line with the new one.
        if (existingScale.HasValue && scale != existingScale.Value)
        {
            ThrowIfDisabled(path, existingScale.Value, scale);
            RescaleDailyBars(recordsByTime, existingScale.Value, scale);
        }

        foreach (var bar in bars)
        {
            var record = ToQuoteBarRecord(bar, scale);
            // QuoteBarSortKey decides which records count as duplicates; a new record replaces a
            // stored one with the same key.
            recordsByTime[QuoteBarSortKey(record)] = record;
        }

        await WriteBarGroupsAsync(path, StringTable.LoadString534(), scale, recordsByTime, cancellationToken);
        logger?.LogDebug(StringTable.LoadString535(), recordsByTime.Count, symbolName);
    }
}
