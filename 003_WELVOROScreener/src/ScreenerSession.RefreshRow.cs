/*
 * Refreshes one screener row: it gathers bars for the row's effective timeframe and for any extra
 * requested timeframes, stores them on the row, then hands the row to ProcessRowAsync. When the
 * data source supports batch history, all timeframes are requested in one call, and any timeframe
 * missing or empty in that result is loaded on its own. Bars are written under syncRoot and only
 * while the row is still registered, so a row removed during the refresh is left untouched.
 */
using WELVORO.Core.Models;
using WELVORO.Screener.Data;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private async Task RefreshRowAsync(IScreenerDataSource above, ScreenerRowState item, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var coreCount = ComputeLookbackBars(item);
        IReadOnlyList<Timeframe> timeframes;
        // The extra timeframes are read under syncRoot, and the loop below checks the row's
        // current list again before applying each result.
        lock (syncRoot) timeframes = item.AdditionalRequestedTimeframes;
        IReadOnlyDictionary<Timeframe, IReadOnlyList<Bar>> barsByTimeframe = new Dictionary<Timeframe, IReadOnlyList<Bar>>();
        if (above is IScreenerBatchHistoryDataSource batch)
        {
            var lookbackByTimeframe = new Dictionary<Timeframe, int>
            {
                [item.EffectiveTimeframe] = coreCount
            };
            foreach (var timeframe in timeframes)
            {
                // For USA symbols, extras get at least the core lookback: coreCount 300 and
                // LookbackBars 100 give 300. Other markets use LookbackBars, raised to 1 if it is
                // zero or negative.
                lookbackByTimeframe[timeframe] = item.Symbol.Market == Market.USA
                    ? Math.Max(coreCount, item.Spec.LookbackBars)
                    : Math.Max(1, item.Spec.LookbackBars);
            }
            barsByTimeframe = await batch.GetRecentBarsBatchAsync(item.Symbol, lookbackByTimeframe, cancellationToken).ConfigureAwait(false);
        }
        IReadOnlyList<Bar> bars;
        if (barsByTimeframe.TryGetValue(item.EffectiveTimeframe, out var coreBars) && coreBars.Count > 0)
        {
            bars = coreBars;
        }
        else
        {
            bars = await LoadBarsAsync(above, item.Symbol, item.EffectiveTimeframe, coreCount, cancellationToken).ConfigureAwait(false);
        }
        // With fewer than two bars, a second fetch is tried, and its result is kept only if it
        // returns more bars.
        if (bars.Count < 2)
        {
            var fallbackBars = await FetchBarsAsync(above, item.Symbol, item.EffectiveTimeframe, coreCount, cancellationToken).ConfigureAwait(false);
            if (fallbackBars.Count > bars.Count)
            {
                bars = fallbackBars;
            }
        }
        lock (syncRoot)
        {
            if (rowStates.ContainsKey(item.Spec.RowId))
                ApplyBars(item, bars);
        }
        foreach (var extra in timeframes)
        {
            IReadOnlyList<Bar> extraBars;
            if (barsByTimeframe.TryGetValue(extra, out var batchBars) && batchBars.Count > 0)
            {
                extraBars = batchBars;
            }
            else
            {
                var lookback = item.Symbol.Market == Market.USA
                    ? coreCount
                    : Math.Max(1, item.Spec.LookbackBars);
                extraBars = await LoadBarsAsync(above, item.Symbol, extra, lookback, cancellationToken).ConfigureAwait(false);
            }
            lock (syncRoot)
            {
                // Skips timeframes that were dropped from the row while their bars were loading.
                if (rowStates.ContainsKey(item.Spec.RowId) && item.AdditionalRequestedTimeframes.Contains(extra))
                {
                    ApplyBarsForTimeframe(item, extra, extraBars);
                }
            }
        }
        await ProcessRowAsync(above, item, cancellationToken).ConfigureAwait(false);
    }
}
