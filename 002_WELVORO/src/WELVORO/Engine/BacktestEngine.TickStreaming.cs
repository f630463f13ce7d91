/*
 * Runs a backtest by merging several time-ordered inputs into one event loop: tick streams for
 * tick-resolution symbols, loaded bar series, a replay of the same bars as source bars, and an
 * optional native event source. Setup opens and primes each tick stream and skips past the resume
 * point when resuming. It then loads bars for the other symbols and builds three priority queues.
 * Each loop pass picks the earliest pending timestamp across all inputs and handles, in order,
 * ticks, merged bars (loaded and tick-built), scheduled events and source bars at that instant.
 * Tick enumerators are disposed in a finally block whether the run ends normally, is cancelled or
 * throws.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Drives the whole streaming run and returns only when every queue and the native event source
    /// are exhausted; resumeFromUtc, when set, suppresses data at or before that instant and seeds
    /// the clock so replay cannot move backwards.
    /// </summary>
    private async Task RunTickStreamingAsync(
        BacktestRequest request,
        IReadOnlyList<SymbolConfig> symbolConfigs,
        CancellationToken cancellationToken,
        DateTime? resumeFromUtc)
    {
        _tickStreamingActive = true;
        // WarmupDays of zero or less means no warmup; otherwise data starts earlier, for example
        // StartDate minus 5 days when WarmupDays is 5.
        var warmupStart = request.WarmupDays <= 0
            ? request.StartDate
            : request.StartDate.AddDays(-request.WarmupDays);
        // Ordinal sorting by symbol text fixes a repeatable order whose index is used as the
        // tie-breaker in every queue key, so equal timestamps are processed in the same order on
        // each run.
        var orderedConfigs = symbolConfigs
            .OrderBy(static config => config.Symbol.ToString(), StringComparer.Ordinal)
            .ToList();
        var tickConfigs = orderedConfigs
            .Where(static config => SourceBarResolution.Resolve(config.DataResolution, config.SourceResolution).IsTick)
            .ToList();
        var barConfigs = orderedConfigs
            .Where(static config => !SourceBarResolution.Resolve(config.DataResolution, config.SourceResolution).IsTick)
            .ToList();
        // True only when a native event source exists and no symbol streams ticks; it selects the
        // branch that updates session state on native-only steps.
        var nativeDrivenOnly = _nativeEventSource != null && tickConfigs.Count == 0;
        var tickStreams = new List<TickStreamState>(tickConfigs.Count);
        // Ordered by tick timestamp, then by the symbol's order, through TickQueueKeyComparer.
        var tickQueue = new PriorityQueue<TickStreamState, TickQueueKey>(tickConfigs.Count, TickQueueKeyComparer.Instance);

        try
        {
            var symbolsWithoutTicks = new List<Symbol>();
            // The order index is the position among all ordered configs, not among tick configs,
            // so tick streams and bar series share one ordering space.
            for (var order = 0; order < orderedConfigs.Count; order++)
            {
                var config = orderedConfigs[order];
                var sourceResolution = SourceBarResolution.Resolve(config.DataResolution, config.SourceResolution);
                if (!sourceResolution.IsTick)
                {
                    continue;
                }

                var stream = OpenTickStream(config, order, warmupStart, request.StartDate, request.EndDate, cancellationToken);
                tickStreams.Add(stream);
                // The first advance primes the stream; a stream with no ticks stays in tickStreams
                // so the finally block still disposes it, but it is never queued.
                if (!await AdvanceTickStreamAsync(stream, cancellationToken))
                {
                    symbolsWithoutTicks.Add(config.Symbol);
                    continue;
                }

                // A symbol added exactly at the resume point replays its history; all others skip ahead.
                var resumeTime = resumeFromUtc.GetValueOrDefault();
                // Ticks at or before the resume time are dropped, so with resume at 10:00 and
                // ticks at 09:59, 10:00 and 10:01, the stream is queued at 10:01.
                if (resumeFromUtc.HasValue && config.AddedAtUtc != resumeTime)
                {
                    var hasMoreTicks = true;
                    while (stream.CurrentTickData.Timestamp <= resumeTime)
                    {
                        if (!await AdvanceTickStreamAsync(stream, cancellationToken))
                        {
                            hasMoreTicks = false;
                            break;
                        }
                    }

                    // A stream that runs out while skipping is left unqueued without a warning,
                    // unlike one that had no ticks at all.
                    if (!hasMoreTicks)
                    {
                        continue;
                    }
                }

                tickQueue.Enqueue(stream, new TickQueueKey(stream.CurrentTickData.Timestamp.Ticks, order));
            }

            // Symbols are named in config order; the run continues without them.
            if (symbolsWithoutTicks.Count > 0)
            {
                AddWarning(
                    $"No tick data found for {string.Join(", ", symbolsWithoutTicks)} in the requested range " +
                    $"{request.StartDate:yyyy-MM-dd} to {request.EndDate:yyyy-MM-dd}; these symbols are skipped.");
            }

            // Streams whose Enumerator is still null after prefetching are reported separately
            // from the empty ones found above.
            await PrefetchTickStreamsAsync(tickStreams, cancellationToken);
            var unopenedSymbols = tickStreams
                .Where(static stream => stream.Enumerator is null)
                .Select(static stream => stream.Config.Symbol)
                .ToArray();
            if (unopenedSymbols.Length != 0)
            {
                ReportSymbolsWithoutTickData(request, unopenedSymbols);
            }

            // Bars are loaded only for non-tick symbols, starting at warmupStart so warmup bars
            // are included.
            var barSeries = barConfigs.Count != 0
                ? await LoadBarsAsync(request, barConfigs, warmupStart, cancellationToken)
                : new List<(Symbol, IReadOnlyList<Bar>)>();
            // ToDictionary throws if two bar configs share a symbol, and the lookup below throws
            // if a loaded series has a symbol with no bar config.
            var executionTimeframes = barConfigs.ToDictionary(static config => config.Symbol, GetExecutionTimeframe);
            var tickSymbols = tickConfigs.Select(static config => config.Symbol).ToHashSet();
            // Loaded bars are released at their EndTime, while sourceQueue releases the same bars
            // at their start Timestamp, ordered by ticks then stream order.
            var barQueue = new PriorityQueue<MergedStream, MergedStreamOrderKey>(barSeries.Count, MergedStreamOrderKeyComparer.Instance);
            var sourceQueue = new PriorityQueue<SourceBarStream, (long TimestampTicks, int StreamOrder)>(barSeries.Count);
            long loadedBarCount = 0;
            for (var order = 0; order < barSeries.Count; order++)
            {
                var (symbol, bars) = barSeries[order];
                // checked makes an implausibly large total bar count throw OverflowException
                // instead of wrapping negative.
                loadedBarCount = checked(loadedBarCount + bars.Count);
                // On a fresh run the merged stream starts at bar 0; on resume the start index
                // comes from FindFirstBarIndexAtOrAfter with the resume time.
                var stream = new MergedStream
                {
                    Bars = bars,
                    ExpectedSymbol = symbol,
                    StreamOrder = order,
                    Index = resumeFromUtc.HasValue ? FindFirstBarIndexAtOrAfter(bars, resumeFromUtc.Value) : 0
                };
                // A series that is empty or fully skipped is not queued for merging but may still
                // feed the source-bar replay below.
                if (stream.Index < bars.Count)
                {
                    ValidateStream(stream.Current, stream.ExpectedSymbol);
                    barQueue.Enqueue(stream, new MergedStreamOrderKey(stream.Current, stream.StreamOrder));
                }

                var executionTimeframe = executionTimeframes[symbol];
                // A recorded source bar end for this symbol moves the replay start past bars that
                // begin before that end.
                var hasLastSourceBarEnd = _lastSourceBarEndTimes.TryGetValue(symbol, out var lastSourceBarEnd);
                var replayIndex = 0;
                // Finds the first bar to replay: skipped bars are those before the resume time or
                // starting before the last source bar end already recorded. The timeframe check
                // covers only the bars scanned up to that first one.
                while (replayIndex < bars.Count)
                {
                    if (bars[replayIndex].Timeframe != executionTimeframe)
                    {
                        throw new InvalidDataException(
                            $"Bar series for {symbol} does not match its execution timeframe {executionTimeframe}.");
                    }

                    if (resumeFromUtc.HasValue && bars[replayIndex].Timestamp < resumeFromUtc.Value)
                    {
                        replayIndex++;
                        continue;
                    }

                    if (hasLastSourceBarEnd && bars[replayIndex].Timestamp < lastSourceBarEnd)
                    {
                        replayIndex++;
                        continue;
                    }

                    break;
                }

                // Only a series with at least one bar left to replay gets a source stream; its
                // Index starts at the first bar the scan accepted.
                if (replayIndex < bars.Count)
                {
                    var sourceStream = new SourceBarStream
                    {
                        Bars = bars,
                        ExpectedSymbol = symbol,
                        ExecutionTimeframe = executionTimeframe,
                        StreamOrder = order,
                        Index = replayIndex
                    };
                    ValidateStream(sourceStream.Current, sourceStream.ExpectedSymbol);
                    sourceQueue.Enqueue(sourceStream, (sourceStream.Current.Timestamp.Ticks, order));
                }
            }

            // Starts empty for this run and is passed to the bar execution pipeline on every
            // merged batch.
            var sourceBarEndTimes = new Dictionary<Symbol, DateTime>(barConfigs.Count);
            // The list is reused for each timestamp; capacity is twice the symbol count with a
            // floor of 4.
            var mergedBars = new List<Bar>(Math.Max(4, orderedConfigs.Count * 2));
            // Bar-based progress is reported only when no symbol streams ticks, so tick runs
            // report tick progress alone.
            var noTickSymbols = tickConfigs.Count == 0;
            // Seeding with the resume time makes any data earlier than the resume point fail the
            // back-in-time check.
            var previousTime = resumeFromUtc;
            long processedTickCount = 0;
            long warmupTickCount = 0;
            long generatedBarCount = 0;
            long processedBarCount = 0;
            long warmupBarCount = 0;

            var startTime = resumeFromUtc.GetValueOrDefault();
            // Without a resume time the default value is DateTime.MinValue, so clock and session
            // state are left untouched.
            if (startTime > DateTime.MinValue)
            {
                _currentTime = startTime;
                UpdateSessionState(startTime);
            }

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // long.MaxValue marks no pending input; for example, a tick at 10:00:01, a bar
                // ending at 10:01 and a source bar starting at 10:00 give 10:00.
                var nextTicks = long.MaxValue;
                if (tickQueue.TryPeek(out _, out var nextTickKey))
                {
                    nextTicks = Math.Min(nextTicks, nextTickKey.TimestampTicks);
                }

                if (barQueue.TryPeek(out _, out var nextBarKey))
                {
                    nextTicks = Math.Min(nextTicks, nextBarKey.Bar.EndTime.Ticks);
                }

                if (sourceQueue.TryPeek(out _, out var nextSourceKey))
                {
                    nextTicks = Math.Min(nextTicks, nextSourceKey.TimestampTicks);
                }

                var nativeEventTicks = long.MaxValue;
                // A missing native event source counts as having no event.
                var hasNativeEvent = _nativeEventSource?.TryGetNextEventTicks(out nativeEventTicks) ?? false;
                if (hasNativeEvent)
                {
                    nextTicks = Math.Min(nextTicks, nativeEventTicks);
                }

                // All queues are empty and no native event remains, so the run is complete.
                if (nextTicks == long.MaxValue)
                {
                    break;
                }

                var currentTime = new DateTime(nextTicks, DateTimeKind.Utc);
                // Warmup ends once, at the first step that reaches the backtest start; the tick
                // and bar counts are captured so later progress excludes warmup data.
                if (!_warmupCompleted && HasReachedBacktestStart(currentTime))
                {
                    _currentTime = currentTime;
                    CompleteWarmup();
                    warmupTickCount = processedTickCount;
                    warmupBarCount = processedBarCount;
                    _logger?.LogInformation("Warmup completed after {TickCount} ticks", warmupTickCount);
                    _algorithm?.OnWarmupComplete();
                }

                if (previousTime.HasValue)
                {
                    // Input from all sources must be non-decreasing in time; any reversal aborts
                    // the run.
                    if (currentTime < previousTime.Value)
                    {
                        throw new InvalidDataException(
                            $"Market data went back in time from {previousTime.Value:O} to {currentTime:O}.");
                    }

                    var gap = currentTime - previousTime.Value;
                    // Only gaps strictly longer than two minutes are handed to HandleTimeGap;
                    // exactly two minutes is not.
                    if (gap.TotalMinutes > 2d)
                    {
                        HandleTimeGap(previousTime.Value, currentTime);
                    }
                }

                previousTime = currentTime;

                var ticksAtTimestamp = 0;
                // Drains every tick at this exact timestamp; a stream re-queued with another tick
                // at the same instant is picked up again by this loop.
                while (tickQueue.TryPeek(out _, out var pendingTickKey) && pendingTickKey.TimestampTicks == nextTicks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var stream = tickQueue.Dequeue();
                    // Counters advance before normalization, so ticks rejected below still count
                    // toward progress and the final total.
                    stream.TickCount++;
                    processedTickCount++;
                    ticksAtTimestamp++;

                    var symbol = stream.Config.Symbol;
                    var rawTick = stream.CurrentTickData;
                    // A tick that fails normalization is skipped and the stream's last timestamp
                    // is taken from the raw data.
                    if (!TryNormalizeTick(stream.Config, in rawTick, out var tick, true))
                    {
                        SkipCurrentTick(stream);
                        stream.LastTimestamp = stream.CurrentTickData.Timestamp;
                    }
                    else
                    {
                        stream.LastTimestamp = tick.Timestamp;
                        UpdateLastTick(symbol, in tick);
                        // The last tick is recorded for every accepted tick, but quotes, callbacks
                        // and bar building happen only inside the bar session.
                        if (stream.CurrentTickInBarSession)
                        {
                            UpdateQuote(symbol, in tick);
                            if (stream.Config.EnableTickCallbacks)
                            {
                                var scenario = stream.Config.RecordedQuoteScenario;
                                // With no scenario or a neutral one, the stream's current tick is
                                // passed along; a non-neutral recorded scenario passes null
                                // instead.
                                DispatchTick(symbol, in tick, scenario is { IsNeutral: false } ? null : stream.CurrentTick, true);
                            }

                            if (RequiresTickBars(symbol, stream.Config.DataResolution))
                            {
                                if (_barSettings.IsRenko)
                                {
                                    // Renko bricks are built from the bid price when present,
                                    // otherwise from the trade price.
                                    var renkoBars = GetRenkoBuilder(symbol).AddPricePoint(
                                        symbol,
                                        tick.Timestamp,
                                        tick.BidPrice ?? tick.Price,
                                        tick.Size,
                                        stream.Config.DataResolution,
                                        tick.SizeScale,
                                        tick.VolumeKind);
                                    ProcessGeneratedBars(renkoBars, tick.BidPrice, tick.AskPrice, true, tick.Timestamp, tick.MidPrice);
                                }
                                else if (TryAppendTickToBar(stream, in tick, mergedBars))
                                {
                                    generatedBarCount++;
                                }
                                else
                                {
                                    // When the tick does not fit the open bar, finished bars are
                                    // drained, sorted with CompareBars and queued as their own
                                    // merged stream.
                                    var completedBars = DrainCompletedBars(stream, request.EndDate, ref generatedBarCount);
                                    if (completedBars.Count > 0)
                                    {
                                        completedBars.Sort(CompareBars);
                                        var generatedStream = new MergedStream
                                        {
                                            Bars = completedBars,
                                            ExpectedSymbol = symbol,
                                            StreamOrder = orderedConfigs.Count + stream.SymbolOrder,
                                            Index = 0
                                        };
                                        ValidateStream(generatedStream.Current, generatedStream.ExpectedSymbol);
                                        barQueue.Enqueue(generatedStream, new MergedStreamOrderKey(generatedStream.Current, generatedStream.StreamOrder));
                                    }
                                }
                            }
                        }
                    }

                    // An exhausted stream is simply not re-queued and drops out of the run.
                    if (await AdvanceTickStreamAsync(stream, cancellationToken))
                    {
                        tickQueue.Enqueue(stream, new TickQueueKey(stream.CurrentTickData.Timestamp.Ticks, stream.SymbolOrder));
                    }
                }

                // Order flushing, market state and expirations run once per timestamp, after all
                // ticks at that instant are applied.
                if (ticksAtTimestamp > 0)
                {
                    _currentTime = currentTime;
                    FlushPendingOrders(currentTime);
                    UpdateMarketState(currentTime);
                    ProcessExpirations(currentTime);
                    // True when this batch crossed a multiple of 100,000: going from 99,998 to
                    // 100,003 with 5 ticks gives 3 < 5, so progress is published.
                    if (processedTickCount % 100000L < ticksAtTimestamp && _eventBus.HasSubscribers<ProgressEvent>())
                    {
                        _eventBus.Publish(new ProgressEvent(
                            _currentTime,
                            0d,
                            (int)Math.Min(int.MaxValue, processedTickCount - warmupTickCount),
                            0));
                    }
                }

                mergedBars.Clear();
                // Collects every queued bar whose EndTime equals this step, across loaded and
                // tick-generated streams.
                while (barQueue.TryPeek(out _, out var pendingBarKey) && pendingBarKey.Bar.EndTime.Ticks == nextTicks)
                {
                    var stream = barQueue.Dequeue();
                    var bar = stream.Current;
                    mergedBars.Add(bar);
                    stream.Index++;
                    if (stream.Index >= stream.Bars.Count)
                    {
                        continue;
                    }

                    var nextBar = stream.Current;
                    ValidateStream(nextBar, stream.ExpectedSymbol);
                    // Each stream must stay ordered under CompareBars; a violation aborts the run.
                    if (CompareBars(bar, nextBar) > 0)
                    {
                        throw new InvalidDataException(
                            $"Bars for {stream.ExpectedSymbol} are out of order: {bar.Timeframe} bar at {bar.Timestamp:O} " +
                            $"is followed by {nextBar.Timeframe} bar at {nextBar.Timestamp:O}.");
                    }

                    barQueue.Enqueue(stream, new MergedStreamOrderKey(nextBar, stream.StreamOrder));
                }

                var mergedBarCount = mergedBars.Count;
                processedBarCount += mergedBarCount;
                if (mergedBars.Count > 0)
                {
                    _currentTime = currentTime;
                    // Orders are flushed one tick before the bar time so pending orders settle
                    // before the bars at this instant are applied.
                    FlushPendingOrders(currentTime.AddTicks(-1L));
                    if (!_nativeTimeAdvanceDisabled)
                    {
                        NativeCore.AdvanceTime(currentTime);
                    }

                    UpdateSessionState(currentTime);
                    ApplyBarExecutionPipeline(
                        mergedBars,
                        request,
                        sourceBarEndTimes,
                        request.FillMarketOrdersOnBarClose,
                        cancellationToken,
                        false,
                        false,
                        executionTimeframes,
                        null,
                        true,
                        currentTime,
                        tickSymbols,
                        true);
                    UpdateMarketState(currentTime);
                    ProcessExpirations(currentTime);
                    // Same crossing test as for ticks, at every 1,000 bars.
                    if (noTickSymbols &&
                        processedBarCount % 1000L < mergedBarCount &&
                        _eventBus.HasSubscribers<ProgressEvent>())
                    {
                        _eventBus.Publish(new ProgressEvent(
                            _currentTime,
                            0d,
                            (int)Math.Min(int.MaxValue, processedBarCount - warmupBarCount),
                            0));
                    }
                }
                else if (!_nativeTimeAdvanceDisabled)
                {
                    _currentTime = currentTime;
                    NativeCore.AdvanceTime(currentTime);
                }
                else if (nativeDrivenOnly)
                {
                    _currentTime = currentTime;
                    UpdateSessionState(null);
                }

                // Scheduled events run after bars and before source bars for the same timestamp.
                RunScheduledEvents(currentTime, cancellationToken);
                var deliveredSourceBars = 0;
                // Source bars are delivered at their start time, with the previous bar's end time
                // from the same stream.
                while (sourceQueue.TryPeek(out _, out var pendingSourceKey) && pendingSourceKey.TimestampTicks == nextTicks)
                {
                    var stream = sourceQueue.Dequeue();
                    var sourceBar = stream.Current;
                    DeliverSourceBar(sourceBar, stream.PreviousSourceBarEndTime);
                    deliveredSourceBars++;
                    stream.PreviousSourceBarEndTime = sourceBar.EndTime;
                    if (!stream.MoveNext())
                    {
                        continue;
                    }

                    var nextSourceBar = stream.Current;
                    // Touching or gapped source bars are allowed; only a bar starting before the
                    // previous one ended is rejected.
                    if (nextSourceBar.Timestamp < sourceBar.EndTime)
                    {
                        throw new InvalidDataException(
                            $"Source bars for {stream.ExpectedSymbol} overlap: bar ending {sourceBar.EndTime:O} " +
                            $"is followed by bar starting {nextSourceBar.Timestamp:O}.");
                    }

                    ValidateStream(nextSourceBar, stream.ExpectedSymbol);
                    sourceQueue.Enqueue(stream, (nextSourceBar.Timestamp.Ticks, stream.StreamOrder));
                }

                if (deliveredSourceBars > 0)
                {
                    _currentTime = currentTime;
                }
            }

            // If data ended before the backtest start, warmup is still completed so later stages
            // see a finished warmup.
            if (!_warmupCompleted)
            {
                CompleteWarmup();
            }

            UpdateSessionState(null);

            // Final progress events report 100 percent with warmup data excluded, and are skipped
            // when nothing was processed after warmup.
            if (_eventBus.HasSubscribers<ProgressEvent>())
            {
                var tickDelta = processedTickCount - warmupTickCount;
                var barDelta = processedBarCount - warmupBarCount;
                if (tickDelta > 0L)
                {
                    _eventBus.Publish(new ProgressEvent(
                        _currentTime,
                        100d,
                        (int)Math.Min(int.MaxValue, tickDelta),
                        (int)Math.Min(int.MaxValue, tickDelta)));
                }

                if (noTickSymbols && barDelta > 0L)
                {
                    _eventBus.Publish(new ProgressEvent(
                        _currentTime,
                        100d,
                        (int)Math.Min(int.MaxValue, barDelta),
                        (int)Math.Min(int.MaxValue, barDelta)));
                }
            }

            _logger?.LogInformation(
                "Tick streaming finished: {TickCount} ticks, {GeneratedBarCount} generated bars, {LoadedBarCount} loaded bars, {SymbolCount} symbols",
                processedTickCount,
                generatedBarCount,
                loadedBarCount,
                orderedConfigs.Count);
        }
        finally
        {
            // Runs on success, cancellation and failure; streams whose enumerator was never opened
            // are skipped.
            foreach (var stream in tickStreams)
            {
                if (stream.Enumerator != null)
                {
                    await stream.Enumerator.DisposeAsync();
                }
            }
        }
    }
}
