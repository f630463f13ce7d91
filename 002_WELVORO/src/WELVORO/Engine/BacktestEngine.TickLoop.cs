/*
 * Replays the tick data of several symbols in one time order. Each runner holds the next tick of
 * one symbol, and a priority queue keyed by that tick's timestamp and the runner's index picks
 * which runner goes next. Each distinct timestamp is handled as one batch. Every tick in the batch
 * is prepared, applied to quotes, dispatched or applied silently, and fed to the Renko and
 * time-based bar builders. The bars it completes are processed after the batch closes. The method
 * shares engine state with the rest of the partial class, such as `_isWarmingUp`,
 * `_stopRequested`, `_currentTime` and the event bus. After the stream ends, runners are
 * completed, symbols finalized, progress reported, leftover bars flushed and every runner's
 * enumerator disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Runs the chronological tick loop over all configured symbols: sets up one runner per symbol,
    /// merges their tick streams by timestamp, builds bars, reports progress and flushes the final bars.
    /// </summary>
    private async Task RunTickLoopAsync(
        IAlgorithmContext context,
        IReadOnlyList<SymbolConfig> symbolConfigs,
        CancellationToken cancellationToken)
    {
        // Warmup starts `WarmupDays` days before `StartDate`, so a value of 5 feeds five extra
        // days of ticks first; zero or a negative value means no warmup range.
        DateTime warmupStart = context.WarmupDays <= 0
            ? context.StartDate
            : context.StartDate.AddDays(-context.WarmupDays);
        // Ordinal sorting fixes each runner's index regardless of input order, and that index goes
        // into every schedule key alongside the tick timestamp.
        List<SymbolConfig> sortedConfigs = symbolConfigs
            .OrderBy(config => config.Symbol.Value, StringComparer.Ordinal)
            .ToList();
        List<BacktestSymbolRunner> runners = new List<BacktestSymbolRunner>(sortedConfigs.Count);
        // The heap holds only runners that currently have a tick loaded; a runner drops out for
        // good once `TryAdvanceAsync` returns false.
        PriorityQueue<BacktestSymbolRunner, BacktestScheduleKey> heap =
            new PriorityQueue<BacktestSymbolRunner, BacktestScheduleKey>(BacktestScheduleKeyComparer.Instance);
        // These two dictionaries persist across all `ProcessConsolidatedBars` calls, both inside
        // the loop and in the final flush.
        Dictionary<Symbol, DateTime> lastBarTimes = new Dictionary<Symbol, DateTime>();
        Dictionary<Symbol, Timeframe> barTimeframes = new Dictionary<Symbol, Timeframe>();
        HashSet<Symbol> backtestSymbols = sortedConfigs.Select(config => config.Symbol).ToHashSet();

        // The finally block disposes the enumerators even when cancellation or an exception ends
        // the run early.
        try
        {
            List<Symbol> symbolsWithoutData = new List<Symbol>();
            for (int i = 0; i < sortedConfigs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SymbolConfig symbolConfig = sortedConfigs[i];
                BacktestSymbolRunner runner = SetupSymbol(
                    symbolConfig,
                    i,
                    warmupStart,
                    context.StartDate,
                    context.EndDate,
                    cancellationToken);
                runners.Add(runner);

                // Loads each runner's first tick; a symbol with no tick never enters the heap and
                // is only named in the warning below.
                if (await TryAdvanceAsync(runner, cancellationToken))
                {
                    heap.Enqueue(runner, new BacktestScheduleKey(runner.CurrentTickData.Timestamp.Ticks, i));
                }
                else
                {
                    symbolsWithoutData.Add(symbolConfig.Symbol);
                }
            }

            if (symbolsWithoutData.Count > 0)
            {
                ReportWarning(
                    $"No tick data found for {string.Join(", ", symbolsWithoutData)}. " +
                    $"Requested range: {context.StartDate:yyyy-MM-dd} to {context.EndDate:yyyy-MM-dd}.");
            }

            long processedTicks = 0L;
            long warmupTicks = 0L;
            DateTime? previousTimestamp = null;
            List<Bar> pendingBars = new List<Bar>(runners.Count * 2);

            // Each outer pass handles one distinct timestamp, read from the key of the earliest
            // runner without dequeuing it.
            while (heap.TryPeek(out _, out BacktestScheduleKey nextKey))
            {
                UpdateEngineClock(new DateTime(nextKey.TimestampTicks, DateTimeKind.Utc));
                cancellationToken.ThrowIfCancellationRequested();
                DateTime timestamp = new DateTime(nextKey.TimestampTicks, DateTimeKind.Utc);

                // The tick count at warmup end is saved so progress events count only backtest
                // ticks; with 1,000 warmup ticks and 250,000 processed, 249,000 is reported.
                if (TryCompleteWarmup(timestamp))
                {
                    warmupTicks = processedTicks;
                    _logger?.LogInformation("Warmup completed after {WarmupTicks} ticks", warmupTicks);
                    _algorithm?.OnWarmupComplete();
                }

                // Gap handling runs only after warmup and only when consecutive batches are more
                // than two minutes apart, so a 10:00 to 10:03 jump triggers it. The clock is set
                // again afterwards because `HandleDataGap` runs with the earlier time in view.
                if (previousTimestamp.HasValue
                    && !_isWarmingUp
                    && (timestamp - previousTimestamp.Value).TotalMinutes > 2d)
                {
                    HandleDataGap(previousTimestamp.Value, timestamp);
                    UpdateEngineClock(timestamp);
                }

                // `BeginTimestamp` and `EndTimestamp` bracket the batch, and `pendingBars`
                // collects only the bars completed within this timestamp.
                BeginTimestamp(timestamp);
                pendingBars.Clear();

                // Drain every runner whose next tick shares this exact timestamp.
                while (heap.TryPeek(out _, out nextKey) && nextKey.TimestampTicks == timestamp.Ticks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    BacktestSymbolRunner runner = heap.Dequeue();
                    CachedTickData rawTick = runner.CurrentTickData;

                    // A rejected tick still counts as processed and moves its runner on. It does
                    // not update quotes, callbacks or bars.
                    if (!TryPrepareTick(runner.Config, in rawTick, out CachedTickData tick, true))
                    {
                        runner.LastTimestamp = tick.Timestamp;
                        runner.TickCount++;
                        processedTicks++;
                        // The runner is re-queued under its next tick's timestamp; if that equals
                        // the current one, the inner loop drains it again in this batch.
                        if (await TryAdvanceAsync(runner, cancellationToken))
                        {
                            heap.Enqueue(runner, new BacktestScheduleKey(runner.CurrentTickData.Timestamp.Ticks, runner.SymbolOrder));
                        }
                        continue;
                    }

                    UpdateQuote(runner.Config.Symbol, in tick);
                    if (runner.Config.EnableTickCallbacks)
                    {
                        RecordedQuoteScenario scenario = runner.Config.RecordedQuoteScenario;
                        // With a non-neutral recorded quote scenario, the runner's current tick
                        // object is withheld and null is passed instead.
                        DispatchTick(
                            runner.Config.Symbol,
                            in tick,
                            scenario is not null && !scenario.IsNeutral ? null : runner.CurrentTick,
                            true);
                    }
                    else
                    {
                        ApplyTickSilently(runner.Config.Symbol, in tick);
                    }

                    // Renko bars are built only for ticks inside the bar session, in Renko mode,
                    // and for symbols and resolutions that use the Renko builder. The bid price is
                    // used when present, else the trade price.
                    if (runner.CurrentTickInBarSession
                        && _barSettings.IsRenko
                        && UsesRenkoBuilder(runner.Config.Symbol, runner.Config.DataResolution))
                    {
                        RenkoBarBuilder renkoBuilder = GetRenkoBarBuilder(runner.Config.Symbol);
                        List<Bar> renkoBars = renkoBuilder.AddPricePoint(
                            runner.Config.Symbol,
                            tick.Timestamp,
                            tick.BidPrice ?? tick.Price,
                            tick.Size,
                            runner.Config.DataResolution,
                            tick.SizeScale,
                            tick.VolumeKind);
                        ProcessRenkoBars(renkoBars, tick.BidPrice, tick.AskPrice, true, tick.Timestamp, tick.MidPrice);
                    }

                    // Bars completed by this tick are appended to `pendingBars` and are processed
                    // only after `EndTimestamp`.
                    ConsolidateTick(runner, in tick, pendingBars);

                    runner.LastTimestamp = tick.Timestamp;
                    runner.TickCount++;
                    processedTicks++;
                    // On a stop request the runner is not re-queued, and the outer loop breaks
                    // below without processing the batch's bars or advancing time.
                    if (_stopRequested)
                    {
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (await TryAdvanceAsync(runner, cancellationToken))
                    {
                        heap.Enqueue(runner, new BacktestScheduleKey(runner.CurrentTickData.Timestamp.Ticks, runner.SymbolOrder));
                    }
                }

                EndTimestamp(timestamp);
                if (pendingBars.Count > 0 && !_stopRequested)
                {
                    ProcessConsolidatedBars(
                        pendingBars,
                        context,
                        lastBarTimes,
                        true,
                        cancellationToken,
                        false,
                        false,
                        barTimeframes,
                        null,
                        true,
                        timestamp,
                        backtestSymbols,
                        false);
                }

                // `_currentTime` moves only while no stop is requested, so after a stop it stays
                // at the previous batch.
                if (!_stopRequested)
                {
                    _currentTime = timestamp;
                    OnTimeAdvanced();
                }

                if (_stopRequested)
                {
                    break;
                }

                // Progress is checked once per batch, so it fires only when the count lands
                // exactly on a multiple of 100,000. A batch taking the count from 99,999 to
                // 100,001 publishes nothing. Counts are clamped to the `int` range.
                if (processedTicks > 0L
                    && processedTicks % 100_000L == 0L
                    && _eventBus.HasSubscribers<ProgressEvent>())
                {
                    _eventBus.Publish(new ProgressEvent(
                        _currentTime,
                        0d,
                        (int)Math.Min(int.MaxValue, processedTicks - warmupTicks),
                        0));
                }

                previousTimestamp = timestamp;
            }

            // Runners are completed only after the heap is empty or the loop has broken on a stop.
            await CompleteRunnersAsync(runners, cancellationToken);

            // Only symbols whose runner handled at least one tick, rejected ones included, are
            // finalized.
            Symbol[] finishedSymbols = runners
                .Where(runner => runner.LastTimestamp.HasValue)
                .Select(runner => runner.Config.Symbol)
                .ToArray();
            if (finishedSymbols.Length > 0)
            {
                FinalizeSymbols(context, finishedSymbols);
            }

            if (processedTicks == 0L)
            {
                ReportWarning(
                    "No ticks were processed. " +
                    $"Requested range: {context.StartDate:yyyy-MM-dd} to {context.EndDate:yyyy-MM-dd}.");
            }
            else
            {
                // The closing 100% event is sent only when ticks ran after warmup, and it reports
                // that count as both done and total.
                long backtestTicks = processedTicks - warmupTicks;
                if (backtestTicks > 0L && _eventBus.HasSubscribers<ProgressEvent>())
                {
                    _eventBus.Publish(new ProgressEvent(
                        _currentTime,
                        100d,
                        (int)Math.Min(int.MaxValue, backtestTicks),
                        (int)Math.Min(int.MaxValue, backtestTicks)));
                }
            }

            // The leftover-bar flush is skipped entirely after a stop request.
            if (!_stopRequested)
            {
                List<Bar> finalBars = new List<Bar>(runners.Count * 2);
                foreach (BacktestSymbolRunner runner in runners.OrderBy(runner => runner.SymbolOrder))
                {
                    // Calendar consolidators are flushed up to `EndDate` before the base bar, and
                    // their bars are kept even when the base bar is discarded below.
                    FlushCalendarConsolidators(runner.Config, runner.CalendarTickConsolidators, context.EndDate, finalBars);
                    Bar? lastBar = runner.BaseConsolidator?.FlushBar();

                    // With the `SourceBidAsk` spread model, or when the partial bar would end
                    // after `EndDate`, the base bar is dropped. This runner's pending
                    // higher-timeframe bars are cleared so nothing built from it is emitted.
                    if (runner.Config.SpreadModel == ExecutionSpreadModel.SourceBidAsk
                        || lastBar?.EndTime > context.EndDate)
                    {
                        if (lastBar is not null)
                        {
                            DiscardBar(lastBar);
                        }
                        runner.CompletedHigherTimeframeBars.Clear();
                        continue;
                    }

                    if (lastBar is not null)
                    {
                        // The final base bar feeds every higher-timeframe consolidator, which
                        // flushes at the bar's end time if that completes its period.
                        runner.BaseBarCount++;
                        foreach (var consolidator in runner.HigherTimeframeConsolidators)
                        {
                            consolidator.Update(lastBar);
                            consolidator.FlushIfCompleted(lastBar.EndTime);
                        }
                        finalBars.Add(lastBar);
                    }

                    // A second flush at `EndDate` closes periods that end exactly at the end of
                    // the range.
                    foreach (var consolidator in runner.HigherTimeframeConsolidators)
                    {
                        consolidator.FlushIfCompleted(context.EndDate);
                    }

                    finalBars.AddRange(runner.CompletedHigherTimeframeBars);
                    runner.CompletedHigherTimeframeBars.Clear();
                }

                if (finalBars.Count > 0)
                {
                    // Final bars are processed at their latest end time, but never earlier than
                    // the last tick: bars ending 16:00 after a last tick at 16:05 use 16:05.
                    DateTime flushTime = finalBars.Max(bar => bar.EndTime);
                    if (previousTimestamp.HasValue && previousTimestamp.Value > flushTime)
                    {
                        flushTime = previousTimestamp.Value;
                    }

                    ProcessConsolidatedBars(
                        finalBars,
                        context,
                        lastBarTimes,
                        true,
                        cancellationToken,
                        false,
                        false,
                        barTimeframes,
                        null,
                        true,
                        flushTime,
                        backtestSymbols,
                        false);
                }
            }

            // `processedTicks` and the summed runner counts both include rejected ticks.
            _logger?.LogInformation(
                "Tick loop finished: {ProcessedTicks} ticks processed, {RunnerTicks} runner ticks across {SymbolCount} symbols",
                processedTicks,
                runners.Sum(runner => runner.TickCount),
                runners.Count);
        }
        finally
        {
            // Covers every runner created before any failure, including those that never loaded a
            // tick.
            foreach (BacktestSymbolRunner runner in runners)
            {
                if (runner.Enumerator is not null)
                {
                    await runner.Enumerator.DisposeAsync();
                }
            }
        }
    }
}
