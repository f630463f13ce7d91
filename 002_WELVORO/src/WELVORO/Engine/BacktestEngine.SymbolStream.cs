/*
 * Runs one symbol's backtest stream end to end, first building a per-symbol state object and the
 * consolidators its subscriptions need, then feeding every tick into that state's ProcessTick.
 * Ticks come from the first source that answers: cached tick data, then a loaded tick list, then
 * an async stream. Each loop stops early once _stopRequested is set. After the ticks run out,
 * leftover bars are flushed and replayed in end-time order, with the engine clock advanced before
 * each bar. The algorithm is initialized here if no tick triggered it, and any tick count not yet
 * reported is published as final progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Main backtest engine for executing trading algorithms on historical data.
/// Processes tick streams and manages bar consolidation across multiple timeframes.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private async Task RunSymbolStreamAsync(BacktestSettings settings, SymbolDataConfiguration stream, DateTime loadStart, CancellationToken cancellationToken)
    {
        var state = new SymbolStreamState(this, settings, stream, cancellationToken);
        state.Symbol = stream.Symbol;
        state.Resolution = stream.DataResolution;
        state.TickCallbacksEnabled = stream.EnableTickCallbacks;
        state.BarFeed = ResolveBarFeed(stream);
        // Renko applies only when both the global bar settings ask for it and the symbol at this
        // resolution supports it.
        state.UseRenko = _barSettings.IsRenko && SupportsRenko(state.Symbol, state.Resolution);

        _logger?.LogInformation(
            "Streaming {Symbol} at {Resolution} (tick callbacks: {TickCallbacks})",
            state.Symbol, state.Resolution, state.TickCallbacksEnabled);

        if (state.UseRenko)
        {
            _renkoSymbols.Add(state.Symbol);
        }

        bool isTickResolution = state.Resolution.IsTick;
        BarPeriodAlignment alignment = GetBarAlignment(state.Symbol);
        // Tick resolution gets no primary consolidator, so the final flush further down yields
        // null for such streams.
        state.PrimaryConsolidator = isTickResolution ? null : new TickConsolidator(state.Resolution, alignment);
        state.BarConsolidators = new Dictionary<Timeframe, BarConsolidator>();
        state.TickConsolidators = new List<TickConsolidator>();
        state.PendingBars = new List<Bar>();

        // Each matching subscription gets exactly one consolidator. Timeframes built straight from
        // ticks get a TickConsolidator, and the rest get a BarConsolidator that reports finished
        // bars through the state's OnBarConsolidated handler.
        foreach (var (_, timeframe) in _subscriptions.Where(state.MatchesSubscription))
        {
            if (ConsolidatesFromTicks(state.Symbol, timeframe))
            {
                state.TickConsolidators.Add(new TickConsolidator(timeframe, alignment));
            }
            else
            {
                var consolidator = new BarConsolidator(timeframe, alignment);
                consolidator.BarConsolidated += state.OnBarConsolidated;
                state.BarConsolidators[timeframe] = consolidator;
            }
        }

        // Counters and last-seen quotes start empty, so the tail logic below can tell whether any
        // tick was processed.
        state.BarCount = 0L;
        state.SortedBars = new List<Bar>();
        state.ReportedTickCount = 0L;
        state.TickCount = 0L;
        state.PartialBar = null;
        state.LastTickTime = null;
        state.LastPrice = null;
        state.LastBid = null;
        state.LastAsk = null;
        state.AlgorithmInitialized = false;

        if (TryGetCachedTicks(_tickStore, state.Symbol, loadStart, settings.EndDate, out IReadOnlyList<CachedTickData>? cachedTicks) && cachedTicks != null)
        {
            IReadOnlyList<Tick>? callbackTicks = null;
            if (state.TickCallbacksEnabled)
            {
                // Callback ticks are loaded only when tick callbacks are on, and they are paired
                // with cached ticks by position.
                TryGetTicks(_tickStore, state.Symbol, loadStart, settings.EndDate, out callbackTicks);
            }

            for (int index = 0; index < cachedTicks.Count; index++)
            {
                CachedTickData cachedTick = cachedTicks[index];
                // A callback tick is passed only if the callback list exists and has an entry at
                // this index; otherwise the cached tick is processed alone.
                Tick? callbackTick = state.TickCallbacksEnabled && callbackTicks != null && index < callbackTicks.Count
                    ? callbackTicks[index]
                    : null;
                state.ProcessTick(in cachedTick, callbackTick);
                if (_stopRequested)
                {
                    break;
                }
            }
        }
        else if (TryGetTicks(_tickStore, state.Symbol, loadStart, settings.EndDate, out IReadOnlyList<Tick>? ticks) && ticks != null)
        {
            for (int index = 0; index < ticks.Count; index++)
            {
                Tick tick = ticks[index];
                CachedTickData cachedTick = CachedTickData.FromTick(tick);
                state.ProcessTick(in cachedTick, state.TickCallbacksEnabled ? tick : null);
                if (_stopRequested)
                {
                    break;
                }
            }
        }
        else
        {
            // This is the last resort when neither cached nor preloaded ticks exist, and it is the
            // only path that observes the cancellation token.
            await foreach (Tick tick in StreamTicksAsync(_tickStore, state.Symbol, loadStart, settings.EndDate, cancellationToken))
            {
                CachedTickData cachedTick = CachedTickData.FromTick(tick);
                state.ProcessTick(in cachedTick, state.TickCallbacksEnabled ? tick : null);
                if (_stopRequested)
                {
                    break;
                }
            }
        }

        Bar? finalBar = state.PrimaryConsolidator?.FlushBar();
        // The trailing primary bar is discarded through ReleaseBar when the stream uses source
        // bid/ask spreads or when the bar would end after the backtest end date.
        if (finalBar != null && (stream.SpreadModel == ExecutionSpreadModel.SourceBidAsk || finalBar.EndTime > settings.EndDate))
        {
            ReleaseBar(finalBar);
            finalBar = null;
        }
        if (finalBar != null)
        {
            state.EnqueueBar(finalBar);
        }

        if (!_stopRequested)
        {
            // Tick consolidators are flushed only on a run that was not stopped, and their bars go
            // into PendingBars.
            FlushTickConsolidators(stream, state.TickConsolidators, settings.EndDate, state.PendingBars);
        }

        if (state.TickCount == 0L)
        {
            ReportWarning($"No tick data was found for {state.Symbol} between {settings.StartDate:yyyy-MM-dd} and {settings.EndDate:yyyy-MM-dd}; the symbol was skipped.");
        }

        if (!state.AlgorithmInitialized)
        {
            // If no tick initialized the algorithm, for example because the symbol had no data, it
            // is initialized here with just this symbol.
            InitializeAlgorithm(settings, [state.Symbol]);
        }

        long unreportedTicks = state.TickCount - state.ReportedTickCount;
        if (unreportedTicks > 0L && _eventBus.HasSubscribers<ProgressEvent>())
        {
            // The count is clamped to fit an int. For example, 3,000,000,000 unreported ticks are
            // published as 2,147,483,647.
            int reportedTicks = (int)Math.Min(int.MaxValue, unreportedTicks);
            _eventBus.Publish(new ProgressEvent(_runId, 100d, reportedTicks, reportedTicks));
        }

        if (state.PendingBars.Count > 0 || state.PartialBar != null)
        {
            // SortedBars is a reused scratch list. Clearing PendingBars after the copy means the
            // later loop only sees bars added after this point.
            state.SortedBars.Clear();
            state.SortedBars.AddRange(state.PendingBars);
            state.PendingBars.Clear();
            state.SortedBars.Sort((left, right) => left.EndTime.CompareTo(right.EndTime));

            foreach (Bar bar in state.SortedBars)
            {
                // Each bar is timed against the last tick's time and priced with the last seen
                // trade, bid and ask.
                DateTime barTime = ResolveBarTime(bar.EndTime, state.LastTickTime.Value);
                AdvanceClock(barTime);
                ProcessBar(bar, barTime, state.LastPrice.Value, state.LastBid, state.LastAsk);
                if (_stopRequested)
                {
                    break;
                }
            }

            // The partial bar is processed after all sorted bars, so it always comes last in time
            // order, and is then cleared.
            if (!_stopRequested && state.PartialBar != null)
            {
                DateTime partialBarTime = ResolveBarTime(state.PartialBar.EndTime, state.LastTickTime.Value);
                AdvanceClock(partialBarTime);
                ProcessBar(state.PartialBar, partialBarTime, state.LastPrice.Value, state.LastBid, state.LastAsk);
                state.PartialBar = null;
            }
        }

        _logger?.LogInformation(
            "Processed {TickCount} ticks and {BarCount} bars for {Symbol}",
            state.TickCount, state.BarCount, state.Symbol);

        // Bar consolidators are flushed up to the end date only when a bar feed exists and spreads
        // are not taken from source bid/ask. The resulting pending bars are then ordered with
        // CompareBars.
        if (!_stopRequested && state.BarFeed != null && stream.SpreadModel != ExecutionSpreadModel.SourceBidAsk)
        {
            foreach (BarConsolidator consolidator in state.BarConsolidators.Values)
            {
                consolidator.FlushIfCompleted(settings.EndDate);
            }
            state.PendingBars.Sort(CompareBars);
        }

        // This runs unconditionally, replaying whatever PendingBars now holds, and stops early
        // like the other loops.
        foreach (Bar bar in state.PendingBars)
        {
            DateTime barTime = ResolveBarTime(bar.EndTime, state.LastTickTime.Value);
            AdvanceClock(barTime);
            ProcessBar(bar, barTime, state.LastPrice.Value, state.LastBid, state.LastAsk);
            if (_stopRequested)
            {
                break;
            }
        }

        _logger?.LogInformation(
            "Emitted {BarCount} bars across {ConsolidatorCount} bar consolidators",
            state.BarCount, state.BarConsolidators.Count);
    }
}
