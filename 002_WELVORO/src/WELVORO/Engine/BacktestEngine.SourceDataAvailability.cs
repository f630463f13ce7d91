/*
 * Checks that a data loader yields at least one tick or bar for a symbol within a date range, and
 * finds a historical execution quote by scanning one-minute windows between a lower bound and a
 * target time. Both methods read run settings through xp. The quote search reports every window it
 * scans through a callback.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Ensures that source data (ticks or bars) exists for the symbol between the given start and the run's end date.
    /// </summary>
    private async Task EnsureSourceDataAvailableAsync(SymbolConfig sc, IDataLoader dataLoader, DateTime start)
    {
        var end = xp.EndDate;
        var resolution = SourceBarResolution.Resolve(sc.DataResolution, sc.SourceResolution);

        // The source resolution decides whether ticks or bars are scanned; either path returns on
        // the first in-range item for the symbol.
        if (resolution.IsTick)
        {
            await foreach (var tick in dataLoader.LoadTicksAsync(sc.Symbol, start, end, default).ConfigureAwait(false))
            {
                // Both bounds are inclusive, and items for other symbols are ignored.
                if (tick.Symbol == sc.Symbol && tick.Timestamp >= start && tick.Timestamp <= end)
                    return;
            }
        }
        else
        {
            var timeframe = B(sc);
            // Coarse timeframes load source bars directly; all others go through
            // SourceBarResolution.LoadStandard.
            IAsyncEnumerable<Bar> sourceBars = SourceBarResolution.IsCoarse(timeframe)
                ? dataLoader.LoadSourceBarsAsync(sc.Symbol, timeframe, start, end, default)
                : SourceBarResolution.LoadStandard(dataLoader, sc.Symbol, timeframe, start, end, CancellationToken.None);

            await foreach (var bar in sourceBars.ConfigureAwait(false))
            {
                if (bar.Symbol == sc.Symbol && bar.Timestamp >= start && bar.Timestamp <= end)
                    return;
            }
        }

        // This is reached when the loader yields nothing or no item matches the symbol and range.
        throw new InvalidOperationException(
            $"No source data available between {start:yyyy-MM-dd} and {end:yyyy-MM-dd}.");
    }

    /// <summary>
    /// Scans minute windows up to the target time and returns the latest quote within the maximum quote age,
    /// or null when the equity session is closed.
    /// </summary>
    private async Task<HistoricalExecutionQuote?> FindHistoricalExecutionQuoteAsync(DateTime signalTimeUtc,
        long? targetNanoseconds, IHistoricalExecutionQuoteSource quoteSource, SymbolConfig sc,
        CancellationToken ct, Action<DateTime, DateTime> onWindowScanned)
    {
        if (!xp.EquitySessionCalendar.IsOpen(signalTimeUtc))
            return null;

        var session = xp.EquitySessionCalendar.GetSession(IndexUniverse.ExchangeDate(signalTimeUtc));
        long targetNs = targetNanoseconds ?? f(signalTimeUtc);
        // This subtracts the maximum quote age in nanoseconds, rounded up. For example, 2.5
        // seconds becomes 2_500_000_000. The checked context throws OverflowException rather than
        // wrapping.
        long lowerNs = checked(targetNs - (long)decimal.Ceiling(xp.HistoricalQuoteExecution.MaxQuoteAgeSeconds * 1_000_000_000m));
        // The lower bound never reaches back before the session open.
        if (lowerNs < f(session.OpenUtc))
            lowerNs = f(session.OpenUtc);

        HistoricalExecutionQuote? best = null;
        // Integer division by 100 converts nanoseconds to 100-ns DateTime ticks, truncating any
        // remainder.
        var lowerTime = DateTime.UnixEpoch.AddTicks(lowerNs / 100);
        // This floors to the minute. For example, 09:30:45.2 becomes 09:30:00.
        var windowStart = new DateTime(lowerTime.Ticks - lowerTime.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);

        while (f(windowStart) < targetNs)
        {
            var windowEnd = windowStart.AddMinutes(1);
            await using (var enumerator = quoteSource.LoadQuotesAsync(sc.Symbol, windowStart, windowEnd, ct).GetAsyncEnumerator(ct))
            {
                var reader = new ExecutionQuoteStream(sc.Symbol, 0, quoteSource, enumerator);
                while (await reader.A(windowStart, windowEnd))
                {
                    var quote = reader.Current;
                    // The break only ends the current window; the outer loop still opens later
                    // windows while its condition holds.
                    if (quote.SourceTimestampNanoseconds >= targetNs)
                        break;
                    // Each qualifying quote overwrites the previous one, so best is the last one
                    // read.
                    if (quote.SourceTimestampNanoseconds >= lowerNs)
                        best = quote;
                }
                // The callback runs even when the window ended early through the break.
                onWindowScanned(windowStart, windowEnd);
            }
            windowStart = windowStart.AddMinutes(1);
        }

        // Returns null when no quote fell between lowerNs and targetNs.
        return best;
    }
}
