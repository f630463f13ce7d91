/*
 * Stores minute bars and trades for one asset in per-asset files, under a folder chosen by asset
 * class. SaveMinuteBarsAsync checks every incoming bar and holds the handle from OpenSourceAsync
 * while it works. It gathers the bars in a SortedDictionary keyed by Eastern date and time, picks
 * one price scale for all of them, encodes each bar and writes the marker and then the file.
 * WriteBarsAsync follows the same folder-and-handle steps but hands the trades to WriteQuotesAsync
 * unchanged.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace Orders
{
    internal sealed partial class AlpacaQuoteArchive
    {
        internal async Task SaveMinuteBarsAsync(
            string assetName,
            AssetClass asset,
            IEnumerable<Bar> bars,
            CancellationToken token)
        {
            var orderedBars = bars.OrderBy(static x => x.TimestampUtc).ToList();
            foreach (var bar in orderedBars)
            {
                // Validation runs before any folder or file work, so one bad bar throws and
                // nothing on disk changes.
                ProviderMarketDataValidation.RequireValidBar(Resources.Messages.fo(), bar.TimestampUtc, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
            }

            var directory = Path.Combine(dataFolder, GetAssetClassLabel(asset), tickMarketFolder, Resources.Messages.eF());
            Directory.CreateDirectory(directory);
            var filePath = Path.Combine(directory, assetName.ToLowerInvariant() + Resources.Messages.eo());
            // The handle is disposed only when the method returns, so it spans the read, marker
            // and write steps.
            using var handle = await OpenSourceAsync(filePath, token).ConfigureAwait(false);
            var dailyBars = new SortedDictionary<long, QuoteBar>();

            if (File.Exists(filePath))
            {
                EnsureSymbolModeMarker(filePath);
                // This runs before the new bars go in, so a new bar with the same key replaces any
                // entry this call put there.
                await WriteBarsByDateAsync(filePath, rawBarDataBasis, dailyBars, token).ConfigureAwait(false);
            }

            foreach (var bar in orderedBars)
            {
                var barTimestamp = TimeZoneInfo.ConvertTimeFromUtc(bar.TimestampUtc, EasternTimeZone);
                var date = barTimestamp.Year * 10000 + barTimestamp.Month * 100 + barTimestamp.Day;
                var msFromMidnight = (int)barTimestamp.TimeOfDay.TotalMilliseconds;
                // A day holds under 100,000,000 ms, so keys sort by date then time. For example,
                // 9:30 on 20240315 gives 2024031534200000.
                dailyBars[date * 100000000L + msFromMidnight] = new QuoteBar(date, msFromMidnight, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
            }

            var blockIndex = CountEncodedPrices(dailyBars.Values);
            var compressed = ValidateBars(dailyBars.Values, blockIndex);
            var encodedBlocks = dailyBars.Values
                .Select(bar => bar.ToBytes(blockIndex, compressed))
                .ToList();
            await WriteSymbolModeMarkerAsync(filePath, token).ConfigureAwait(false);
            // The checked cast throws OverflowException if 10^blockIndex exceeds uint range, which
            // happens once blockIndex is above 9.
            await WriteFileAsync(filePath, encodedBlocks, checked((uint)Math.Pow(10, blockIndex)), Resources.Messages.Er(), compressed ? (byte)6 : (byte)0, 0, token).ConfigureAwait(false);
            logger?.LogDebug(Resources.Messages.OF(), dailyBars.Count, assetName);
        }

        internal async Task WriteBarsAsync(
            string assetName,
            AssetClass asset,
            IEnumerable<Trade2> quotes,
            CancellationToken token)
        {
            var directory = Path.Combine(dataFolder, GetAssetClassLabel(asset), tickMarketFolder, Resources.Messages.eG());
            Directory.CreateDirectory(directory);
            var filePath = Path.Combine(directory, assetName.ToLowerInvariant() + Resources.Messages.eo());
            using var handle = await OpenSourceAsync(filePath, token).ConfigureAwait(false);
            // Unlike SaveMinuteBarsAsync, these trades are not sorted or checked here, and the
            // logged count is whatever WriteQuotesAsync returns.
            var count = await WriteQuotesAsync(filePath, quotes, token).ConfigureAwait(false);
            logger?.LogDebug(Resources.Messages.Of(), count, assetName);
        }
    }
}
