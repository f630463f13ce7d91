/*
 * Replays one symbol's ticks from the warm-up start through the backtest end date into pre-warm
 * bars. It takes ticks from a cached list if one is found, otherwise a loaded list, otherwise an
 * async stream, and sends each through the same per-tick replay step. Non-tick resolutions build
 * bars in a consolidator that is flushed at the end. A separate helper advances replay cursors
 * until each has an observation in its requested interval.
 */
using System.Runtime.CompilerServices;
using WELVORO.Algorithms;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    #region Async replay

    internal async Task<List<Bar>> ReplayPreWarmAsync(SymbolConfig symbolConfig, BacktestConfig config, DateTime warmupStart, CancellationToken cancellationToken)
    {
        var symbol = symbolConfig.Symbol;
        var dataResolution = symbolConfig.DataResolution;
        var bars = new List<Bar>();
        var symbolState = GetSymbolState(symbolConfig);
        // Tick resolution gets no consolidator, so the final flush is skipped for it.
        var consolidator = dataResolution.IsTick ? null : new TickConsolidator(dataResolution, GetConsolidationInterval(config, symbolConfig));
        var replayedTicks = 0L;
        var replayFailed = false;

        // A lookup that succeeds but yields a null list counts as a miss and falls through to the
        // next source.
        if (TryGetCachedTicks(_tickSource, symbol, warmupStart, config.EndDate, out IReadOnlyList<WELVORO.Data.Loading.CachedTickData> cachedTicks) && cachedTicks != null)
        {
            foreach (var tickData in cachedTicks)
                ReplayPreWarmTick(in tickData, symbolConfig, config, symbolState, consolidator, bars, ref replayedTicks, ref replayFailed, cancellationToken);
        }
        else if (TryGetLoadedTicks(_tickSource, symbol, warmupStart, config.EndDate, out IReadOnlyList<Tick> loadedTicks) && loadedTicks != null)
        {
            foreach (var tick in loadedTicks)
            {
                var tickData = WELVORO.Data.Loading.CachedTickData.FromTick(tick);
                ReplayPreWarmTick(in tickData, symbolConfig, config, symbolState, consolidator, bars, ref replayedTicks, ref replayFailed, cancellationToken);
            }
        }
        else
        {
            await foreach (var tick in StreamTicks(_tickSource, symbol, warmupStart, config.EndDate, cancellationToken).ConfigureAwait(false))
            {
                var tickData = WELVORO.Data.Loading.CachedTickData.FromTick(tick);
                ReplayPreWarmTick(in tickData, symbolConfig, config, symbolState, consolidator, bars, ref replayedTicks, ref replayFailed, cancellationToken);
            }
        }

        var bar = consolidator?.FlushBar();
        if (bar != null)
            bars.Add(bar);
        // The counter is updated by reference inside the per-tick step, so this logs only when no
        // tick was replayed.
        if (replayedTicks == 0L)
            Log($"Pre-warm: {symbol} from {config.StartDate:d} to {config.EndDate:d}");
        // Conversion-only symbols return their bars without being finalized.
        if (symbolConfig.IsCurrencyConversionOnly)
            return bars;
        // Finalization is skipped once any per-tick replay sets the failure flag.
        if (!replayFailed)
            FinalizeSymbols(config, [symbol]);
        return bars;
    }
    #endregion

    private static async Task AdvanceToRequestedObservationsAsync(IReadOnlyList<ReplayCursor> cursors, CancellationToken cancellationToken)
    {
        foreach (ReplayCursor cursor in cursors)
        {
            while (!cursor.HasRequestedIntervalObservation)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WELVORO.Data.Loading.CachedTickData current = cursor.CurrentTickData;
                // A default timestamp is not copied, so LastTimestamp keeps its previous value.
                if (current.Timestamp != default(DateTime))
                    cursor.LastTimestamp = current.Timestamp;
                // If the cursor cannot advance, the loop stops and moves on to the next cursor,
                // even without an observation.
                if (!await AdvanceCursorAsync(cursor, cancellationToken))
                    break;
            }
        }
    }
}
