/*
 * Assembles trade ticks over UTC windows by walking one day at a time. ReadTicksByTickerAsync
 * takes a coverage range per ticker and spans the days from the earliest start to the latest end.
 * For each day it passes that day's dated key to ProcessDayAsync, then calls
 * GetTradeTicksDetailedAsync for every ticker whose range overlaps the day, clipped to that day.
 * FetchTradeTicksAsync serves one ticker: it reads ticks from the day's file when ProcessDayAsync
 * runs its callback. On days where the callback does not finish, it falls back to the same clipped
 * per-day call.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Massive
{
    /// <summary>
    /// Downloads historical aggregate bars and normalized trade ticks from the external flat-file API,
    /// keeps a local archive of downloaded source files, and assembles the requested window from
    /// downloaded raw files.
    /// </summary>
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<Dictionary<string, List<MassiveTradeTick>>> ReadTicksByTickerAsync(
            IReadOnlyDictionary<string, MarketDataCoverageRange> coverageByTicker,
            CancellationToken ct)
        {
            var earliest = coverageByTicker.Values.Min(static value => value.FromUtc);
            var latest = coverageByTicker.Values.Max(static value => value.ToUtc);
            var effectiveCoverage = coverageByTicker;
            var requestedTickers = effectiveCoverage.Keys.ToHashSet(StringComparer.Ordinal);
            // Every requested ticker gets an entry up front, so tickers with no ticks still appear
            // with an empty list.
            var result = requestedTickers.ToDictionary(
                static symbol => symbol,
                static _ => new List<MassiveTradeTick>(),
                StringComparer.Ordinal);

            foreach (var dayUtc in EnumerateDays(earliest, latest, Messages.bk()))
            {
                var dayWindow = GetDayRange(dayUtc, Messages.bk());
                // This is an overlap test on half-open ranges: a ticker counts for the day only if
                // its range starts before the day ends and ends after the day starts.
                var tickersForDay = effectiveCoverage
                    .Where(pair =>
                        pair.Value.FromUtc < dayWindow.ToUtc &&
                        dayWindow.FromUtc < pair.Value.ToUtc)
                    .Select(static pair => pair.Key)
                    .ToHashSet(StringComparer.Ordinal);

                // Days that no ticker covers are skipped without processing their key.
                if (tickersForDay.Count == 0)
                {
                    continue;
                }

                await ProcessDayAsync(
                    BuildDatedKey(Messages.bk(), dayUtc),
                    async body => await WriteZstdTemporaryAndDecompressGzipAsync(body, ct).ConfigureAwait(false),
                    ct,
                    null).ConfigureAwait(false);

                foreach (var ticker in tickersForDay)
                {
                    var symbolCoverage = effectiveCoverage[ticker];
                    var ticks = result[ticker];
                    // The start is the later of the coverage start and the day start. The end is
                    // the earlier of the coverage end and one tick before the day's end. For
                    // example, coverage from 10:00 to 02:00 the next day yields 10:00 through
                    // 23:59:59.9999999 for the first day.
                    var ticksForDay = await GetTradeTicksDetailedAsync(
                        ticker,
                        symbolCoverage.FromUtc > dayWindow.FromUtc ? symbolCoverage.FromUtc : dayWindow.FromUtc,
                        symbolCoverage.ToUtc < dayWindow.ToUtc ? symbolCoverage.ToUtc : dayWindow.ToUtc.AddTicks(-1),
                        ct,
                        false,
                        false).ConfigureAwait(false);
                    // Days are visited in order, so each ticker's list is appended day by day.
                    ticks.AddRange(ticksForDay);
                }
            }

            return result;
        }

        private async Task<List<MassiveTradeTick>> FetchTradeTicksAsync(
            string ticker,
            DateTime fromUtc,
            DateTime toUtc,
            CancellationToken ct)
        {
            var ticks = new List<MassiveTradeTick>();
            foreach (var dayUtc in EnumerateDays(fromUtc, toUtc, Messages.bk()))
            {
                ct.ThrowIfCancellationRequested();
                var key = BuildDatedKey(Messages.bk(), dayUtc);
                // The flag stays false unless the callback runs to completion.
                var tradesDone = false;
                await ProcessDayAsync(
                    key,
                    async body =>
                    {
                        ticks.AddRange(await ReadTradeTicksFromFileAsync(body, ticker, dayUtc, fromUtc, toUtc, ct).ConfigureAwait(false));
                        tradesDone = true;
                    },
                    ct,
                    null).ConfigureAwait(false);

                if (tradesDone)
                {
                    continue;
                }

                // The fallback uses the same day clipping as ReadTicksByTickerAsync.
                var dayWindow = GetDayRange(dayUtc, Messages.bk());
                var ticksForDay = await GetTradeTicksDetailedAsync(
                    ticker,
                    fromUtc > dayWindow.FromUtc ? fromUtc : dayWindow.FromUtc,
                    toUtc < dayWindow.ToUtc ? toUtc : dayWindow.ToUtc.AddTicks(-1),
                    ct,
                    false,
                    false).ConfigureAwait(false);
                ticks.AddRange(ticksForDay);
            }

            // OrderBy is stable, so ticks with equal timestamps keep their insertion order.
            return ticks.OrderBy(x => x.TimestampUtc).ToList();
        }
    }
}
