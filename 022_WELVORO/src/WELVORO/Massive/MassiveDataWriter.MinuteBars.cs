/*
 * Writes one ticker's daily or minute bars. Both entry points copy the incoming bars into a list,
 * validate them and call IsCachedFileCurrent. When that check passes, they hand the list to a
 * shared WriteBarsAsync overload with the matching NativeAmmbTimeframeType. Otherwise the daily
 * path merges the bars into a per-ticker file keyed by trading date, and the minute path calls
 * WriteBarsInternalAsync.
 */
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using WELVORO.Core.Models;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    /// <summary>
    /// Writes daily bars for one ticker. When the native engine store applies,
    /// the bars go through the native append path; otherwise the per-ticker
    /// daily file is loaded (if present), merged by trading date and rewritten.
    /// </summary>
    internal async partial Task WriteBarsAsync(
        string ticker,
        AssetClass assetClass,
        IEnumerable<MassiveAggregateBar> bars,
        MarketDataCoverageRange? coverageReplacement,
        CancellationToken cancellationToken)
    {
        // The bars are enumerated once here, so validation, the cache check and the write all use
        // the same list.
        var barList = bars.ToList();
        ValidateBars(barList, Resources.Messages.oj());

        if (IsCachedFileCurrent(ticker, assetClass, Resources.Messages.En(), barList))
        {
            // The early return below keeps this path from creating the folder or touching the
            // per-ticker file.
            await WriteBarsAsync(
                ticker, assetClass, Resources.Messages.En(), NativeAmmbTimeframeType.Daily,
                barList, cancellationToken, null, coverageReplacement).ConfigureAwait(false);
            return;
        }

        var directory = Path.Combine(dataFolder, GetAssetClassFolder(assetClass), Resources.Messages.bg(), Resources.Messages.En());
        Directory.CreateDirectory(directory);
        var filePath = Path.Combine(directory, ticker.ToLowerInvariant() + Resources.Messages.bS());

        // The sorted int keys keep the entries in ascending date order when the file is rewritten.
        var entryByDate = new SortedDictionary<int, BarBucket>();
        // The existing file is read into the dictionary before the new bars are applied, so
        // incoming bars replace entries on matching dates.
        if (File.Exists(filePath))
            await WriteIntKeyedFileAsync(filePath, entryByDate, cancellationToken, coverageReplacement).ConfigureAwait(false);

        foreach (var bar in barList)
        {
            // The time of day is dropped, so when several bars fall on one UTC date, the last one
            // in the list wins.
            var utcDate = DateTime.SpecifyKind(bar.TimestampUtc.Date, DateTimeKind.Utc);
            // This gives an eight-digit key: month 3 and day 5 add 305 to the year times 10000.
            var yyyymmdd = utcDate.Year * 10000 + utcDate.Month * 100 + utcDate.Day;
            entryByDate[yyyymmdd] = new BarBucket(
                yyyymmdd, 0,
                EncodePrice(bar.Open), EncodePrice(bar.High), EncodePrice(bar.Low), EncodePrice(bar.Close),
                ToWholeQuantityInt(bar.Volume, Resources.Messages.oK()));
        }

        // The whole merged dictionary is written, not just the new bars.
        await WriteIntIndexFileAsync(filePath, entryByDate, cancellationToken).ConfigureAwait(false);
        // The logged count is the total after the merge.
        logger?.LogDebug(Resources.Messages.ok(), entryByDate.Count, ticker);
    }

    /// <summary>
    /// Writes minute bars for one ticker, either through the native engine
    /// store or through the legacy minute-bar writer.
    /// </summary>
    internal async partial Task WriteMinuteBarsCoreAsync(
        string ticker,
        AssetClass assetClass,
        IEnumerable<MassiveAggregateBar> bars,
        MarketDataCoverageRange? coverageReplacement,
        CancellationToken cancellationToken)
    {
        var barList = bars.ToList();
        ValidateBars(barList, Resources.Messages.LV());

        if (IsCachedFileCurrent(ticker, assetClass, Resources.Messages.Ds(), barList))
        {
            await WriteBarsAsync(
                ticker, assetClass, Resources.Messages.Ds(), NativeAmmbTimeframeType.Minute,
                barList, cancellationToken, null, coverageReplacement).ConfigureAwait(false);
        }
        else
        {
            // When the check fails, the full validated list goes to the other minute-bar writer.
            await WriteBarsInternalAsync(ticker, assetClass, barList, cancellationToken, coverageReplacement).ConfigureAwait(false);
        }
    }
}
