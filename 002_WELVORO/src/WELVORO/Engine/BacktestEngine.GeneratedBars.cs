/*
 * Replays one primary bar in a fixed order: orders and open trades are processed against an
 * execution bar, the clock moves to the bar's end, scheduled events run, and bars generated from
 * the execution bar are dispatched to the algorithm in chronological replay order before pending
 * events are drained. Futures roll callbacks are raised during dispatch from a per-symbol roll
 * list with a forward-only cursor. Live indicator history can be rebuilt by replaying supplied
 * bars and their consolidations into indicator updates only. Cold-start progress and completion
 * reporting count only bars past warmup.
 */
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using WELVORO.Data.Consolidation;
using WELVORO.Engine.Execution;
using WELVORO.Core.Futures;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Progress counts only bars past warmup, and nothing is published until at least one such bar
    /// exists or when no progress subscriber is listening.
    /// </summary>
    private void EmitColdStartProgress(ColdStartState state)
    {
        var processed = state.ProcessedBars - state.WarmupBars;
        if (processed <= 0L)
        {
            return;
        }

        if (!wf.HasSubscribers<ProgressEvent>())
        {
            return;
        }

        // The total is never below the processed count, so the percentage stays at most 100: with
        // 150 processed, 50 warmup and 120 total bars, processed is 100 and total is max(100, 70)
        // = 100, giving 100%.
        var total = Math.Max(processed, state.TotalBars - state.WarmupBars);
        // Both counts are clamped to int.MaxValue before the narrowing cast so large runs cannot
        // wrap to negative values.
        wf.Publish(new ProgressEvent(xb, (double)processed / (double)total * 100.0, (int)Math.Min(2147483647L, processed), (int)Math.Min(2147483647L, total)));
    }

    private void LogColdStartComplete(ColdStartState state)
    {
        var logger = wg;
        if (logger == null)
        {
            return;
        }

        logger.LogInformation("Engine cold start complete: {ProcessedBars} bars ({Warmup} warmup, {Real} real), {Gaps} gap events", state.ProcessedBars, state.WarmupBars, state.ProcessedBars - state.WarmupBars, state.GapsOver60);
    }

    /// <summary>
    /// Generated bars are registered before any is dispatched, then dispatched one by one, and only
    /// then are pending events drained and end-of-bar scheduled events run.
    /// </summary>
    private void ProcessRosettaPrimaryReplayBar(Bar n)
    {
        xb = n.EndTime;
        List<Bar> generatedBars = MergeCustomGeneratorBarWithPendingBars(n, out Bar executionBar);
        RegisterGeneratedBars(generatedBars);

        foreach (var generatedBar in GetCustomGeneratorBarsInChronologicalReplayOrder(generatedBars))
        {
            ProcessGeneratedBarsForCustomSymbol(generatedBar);
        }

        ProcessCurrentGeneratedBars(n);
    }

    /// <summary>
    /// Orders are matched and open trades marked while the order clock sits at the bar's start
    /// timestamp; the clock then moves to the bar's end, so time-based exits and scheduled events
    /// see the bar as finished.
    /// </summary>
    private List<Bar> MergeCustomGeneratorBarWithPendingBars(Bar n, out Bar executionBar)
    {
        xb = n.EndTime;
        AdvanceOrderClock(n.Timestamp);

        executionBar = BuildExecutionBar(n);
        wj.ProcessOrders(executionBar, xo, false, true);

        var markPrices = GetExcursionPrices(executionBar);
        wj.UpdateOpenTrades(executionBar.Symbol, executionBar.Close, markPrices.Item1, markPrices.Item2);

        AdvanceOrderClock(n.EndTime);
        ProcessTimeBasedExits(xb);
        UpdateMarketPrices(n);

        if (wg?.IsEnabled(LogLevel.Trace) ?? false)
        {
            wg.LogTrace("Clock at {CurrentTime} after bar ending {BarEnd}", xb, n.EndTime);
        }

        RunScheduledEvents(xb);
        RecordPrimaryBar(n);

        // The generated bars are built from the execution bar, not the raw input bar.
        return BuildGeneratedBars(executionBar);
    }

    private void ProcessGeneratedBarsForCustomSymbol(Bar n, DateTime? dispatchTime = null)
    {
        // An explicit dispatch time takes precedence over the bar's end time for xb.
        xb = dispatchTime ?? n.EndTime;

        if (wv.Count > 0)
        {
            HandleFuturesRollScheduling(n);
        }

        // Indicators are updated here only in Standard dispatch mode, before OnBar runs.
        if (xp?.AlgorithmDispatchMode == AlgorithmDispatchMode.Standard)
        {
            xe.UpdateIndicatorsForBar(n);
        }

        if (wg?.IsEnabled(LogLevel.Trace) ?? false)
        {
            wg.LogTrace("Dispatching bar at {CurrentTime} (end {BarEnd}) for {Symbol} {Timeframe}", xb, n.EndTime, n.Symbol, n.Timeframe);
        }

        xe.OnBar(n);

        if (wg?.IsEnabled(LogLevel.Trace) ?? false)
        {
            wg.LogTrace("Dispatched bar at {CurrentTime} (end {BarEnd}) for {Symbol} {Timeframe}", xb, n.EndTime, n.Symbol, n.Timeframe);
        }
    }

    /// <summary>
    /// Each due roll moves the cursor forward whether or not a callback is raised, so a roll is
    /// considered at most once per symbol.
    /// </summary>
    private void HandleFuturesRollScheduling(Bar n)
    {
        if (xd)
        {
            return;
        }

        if (FlushNeededForFutures(n))
        {
            return;
        }

        if (!wv.TryGetValue(n.Symbol, out SymbolFuturesRollState value))
        {
            return;
        }

        var previousTimestamp = value.LastBarTimestamp;
        // Bars at or before the last seen timestamp for the symbol leave the cursor untouched.
        if (previousTimestamp.HasValue && n.Timestamp <= previousTimestamp.Value)
        {
            return;
        }

        value.LastBarTimestamp = n.Timestamp;

        // For rolls at 10:00 and 12:00 with a first bar at 11:00, the 10:00 roll is passed over
        // without a callback because there was no earlier bar; a later bar at 13:00 delivers the
        // 12:00 roll.
        while (value.Next < value.Rolls.Count && value.Rolls[value.Next].RollTimeUtc <= n.Timestamp)
        {
            var index = value.Next++;
            var rollEvent = value.Rolls[index];

            if (!previousTimestamp.HasValue || xh)
            {
                continue;
            }

            var consumer = xe as IFuturesRollConsumer;
            if (consumer == null)
            {
                continue;
            }

            consumer.OnFuturesContractRolled(new FuturesRollInfo
            {
                ContinuousSymbol = n.Symbol,
                FromContract     = rollEvent.FromSymbol,
                ToContract       = rollEvent.ToSymbol,
                RollTimeUtc      = rollEvent.RollTimeUtc,
                FromPrice        = rollEvent.FromPrice,
                ToPrice          = rollEvent.ToPrice,
                AdjustmentMode   = value.Mode,
                Adjustment       = rollEvent.Adjustment,
                IsLive           = false,
                RolledQuantity   = 0.0m
            });
        }
    }

    /// <summary>
    /// After validation the roll is forwarded only when the algorithm implements
    /// IFuturesRollConsumer; otherwise the call has no further effect.
    /// </summary>
    public void NotifyFuturesContractRolled(FuturesRollInfo roll)
    {
        EnsureMutable();
        ArgumentNullException.ThrowIfNull(roll);
        ValidateFuturesRollTarget(roll.ContinuousSymbol);

        var consumer = xe as IFuturesRollConsumer;
        consumer?.OnFuturesContractRolled(roll);
    }

    /// <summary>
    /// Rebuilds the indicator state of a subscribed live symbol from the supplied bars.
    /// The bars and the bars consolidated from them only update indicators; they are never
    /// dispatched to the algorithm as actionable bars.
    /// </summary>
    public void ReseedLiveIndicatorHistory(Symbol symbol, IReadOnlyList<Bar> bars)
    {
        EnsureMutable();
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(bars);
        ValidateFuturesRollTarget(symbol);

        // Symbols of custom generators are rejected before any state is cleared.
        if (wu.Contains(symbol))
        {
            throw new NotSupportedException($"Indicator history reseed is not supported for custom generator symbol {symbol}.");
        }

        var timeframe = wq[symbol];
        var alignment = GetBarPeriodAlignment(symbol);
        ws.Remove(symbol);
        wt.Remove(symbol);

        // The symbol's consolidators are ordered from longest to shortest timeframe and each is
        // replaced with a fresh one that keeps the symbol's period alignment.
        var consolidatorKeys = wn.Keys
            .Where(key => key.Item1 == symbol)
            .OrderByDescending(key => key.Item2.ToTimeSpan())
            .ToList();

        foreach (var key in consolidatorKeys)
        {
            wn[key] = new BarConsolidator(key.Item2, alignment);
        }

        if (xe is IIndicatorHistoryReset historyReset)
        {
            historyReset.ResetIndicators(symbol);
        }

        var algorithm = xe;
        var consolidatedBars = new List<Bar>();
        DateTime? previousTimestamp = null;

        void OnBarConsolidated(Bar consolidated) => consolidatedBars.Add(consolidated);

        // Validation happens bar by bar, so when a bar is rejected, the bars before it have
        // already updated indicators and consolidators.
        foreach (var bar in bars)
        {
            if (bar.Symbol != symbol)
            {
                throw new ArgumentException($"Reseed bar symbol {bar.Symbol} does not match {symbol}.", nameof(bars));
            }

            if (bar.Timeframe != timeframe)
            {
                throw new ArgumentException($"Reseed bar timeframe {bar.Timeframe} for {symbol} does not match subscribed timeframe {timeframe}.", nameof(bars));
            }

            if (previousTimestamp.HasValue && bar.Timestamp <= previousTimestamp.Value)
            {
                throw new ArgumentException($"Reseed bars must be strictly increasing: {bar.Timestamp:O} follows {previousTimestamp.Value:O}.", nameof(bars));
            }

            previousTimestamp = bar.Timestamp;

            // A bar that uses generated bars feeds its generated bars to indicators instead of
            // itself; the raw bar still goes to the consolidators below.
            if (UsesGeneratedBars(bar))
            {
                foreach (var generatedBar in GetCustomGeneratorBarsInChronologicalReplayOrder(BuildGeneratedBars(bar)))
                {
                    algorithm.UpdateIndicatorsForBar(generatedBar);
                }
            }
            else
            {
                algorithm.UpdateIndicatorsForBar(bar);
            }

            // The buffer is cleared for each input bar, so only the consolidations completed by
            // that bar are fed in.
            consolidatedBars.Clear();

            foreach (var key in consolidatorKeys)
            {
                var consolidator = wn[key];
                // The handler is attached only for this update and removed in finally, even if
                // Update throws, so no handler stays on a consolidator.
                consolidator.BarConsolidated += OnBarConsolidated;
                try
                {
                    consolidator.Update(bar);
                    // Flushing at the bar's end emits a consolidated bar as soon as its period is
                    // complete, without waiting for the next input bar.
                    consolidator.FlushIfCompleted(bar.EndTime);
                }
                finally
                {
                    consolidator.BarConsolidated -= OnBarConsolidated;
                }
            }

            if (consolidatedBars.Count != 0)
            {
                // Consolidators run longest timeframe first, so their outputs are sorted back into
                // chronological order before they update indicators.
                consolidatedBars.Sort(CompareBarsChronologically);
                foreach (var consolidated in consolidatedBars)
                {
                    algorithm.UpdateIndicatorsForBar(consolidated);
                }
            }
        }
    }

    private void ProcessCurrentGeneratedBars(Bar n)
    {
        xb = n.EndTime;
        DrainPendingEvents();

        // When xr is set, scheduled events at the bar's end are not run and xo keeps its previous
        // value.
        if (xr)
        {
            return;
        }

        RunScheduledEvents(xb);
        xo = n.EndTime;
    }
}
