/*
 * Runs a backtest by merging each symbol's event stream into one time-ordered sequence.
 * RunCoreAsync builds one runtime state per symbol through CreateSymbolRuntimeState, advances each
 * state once, and then loops: it picks the state whose current event is earliest, breaking ties by
 * precious-metal priority, effective AddedAtUtc and MaterializationOrder. It processes one step
 * for that state and advances it again. FlushStateBars and ProcessStateTick feed ticks and base
 * bars into consolidators and gather completed higher-timeframe bars through each state's shared
 * CompletedHigherTimeframeBars list, which they empty after copying. ProcessBar runs pending
 * orders against a synthetic open-only bar before it updates prices and native state.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;

namespace WELVORO.Engine
{
    public sealed partial class BacktestEngine : IAlgorithmExecutionContext
    {
        /// <summary>
        /// Records and logs the message, then always throws InvalidOperationException, so a caller
        /// never continues after a failed check.
        /// </summary>
        private void Fail(string message)
        {
            xn.Add(message);
            wg?.LogError("{Message}", message);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Removing duplicates and sorting by ordinal Value gives the same symbol list in the error
        /// message whatever the input order was; the first failing check throws, so the date check
        /// is reached only when at least one symbol exists.
        /// </summary>
        private void ValidateConfig(BacktestConfig config, IEnumerable<Symbol> symbols)
        {
            var symbolArray = symbols.Distinct().OrderBy(static s => s.Value, StringComparer.Ordinal).ToArray();
            if (symbolArray.Length == 0)
                Fail("Backtest configuration must resolve at least one unique symbol.");
            if (config.EndDate <= config.StartDate)
                Fail(
                    $"Backtest configuration invalid: EndDate '{config.EndDate:O}' must be after StartDate '{config.StartDate:O}' for '{string.Join(", ", symbolArray.Select(static s => s.Value))}'."
                );
        }

        /// <summary>
        /// Each symbol's original index is kept as symbolOrder before sorting. The state's
        /// SymbolOrder therefore reflects the resolved order, and the sort only changes which state
        /// each scan meets first.
        /// </summary>
        private async Task RunCoreAsync(
            BacktestConfig config,
            IReadOnlyList<SymbolConfig> resolvedSymbols,
            CancellationToken ct
        )
        {
            // False sorts before true, so Gold symbols come last, Silver symbols come after the
            // rest of the non-Gold symbols, and within each group a null AddedAtUtc sorts before
            // any date; the original index settles the remaining ties.
            var symbols = resolvedSymbols
                .Select((symbol, index) => (materializedSymbol: symbol, symbolOrder: index))
                .OrderBy(item => ResolveExecutionPriority(item.materializedSymbol) == PreciousMetalExecutionPriority.Gold)
                .ThenBy(item => ResolveExecutionPriority(item.materializedSymbol) == PreciousMetalExecutionPriority.Silver)
                .ThenBy(item => item.materializedSymbol.AddedAtUtc)
                .ThenBy(item => item.symbolOrder)
                .ToArray();

            // StartDate is passed as both the load start and the requested start;
            // CreateSymbolRuntimeState may move only the load start later, to the symbol's
            // AddedAtUtc.
            var states = symbols.Select(symbol => CreateSymbolRuntimeState(
                symbol.materializedSymbol,
                symbol.symbolOrder,
                config.StartDate,
                config.StartDate,
                config.EndDate,
                ct
            )).ToArray();
            var totalBaseBarsProcessed = 0L;
            var barFinalizeLatencyUsTotal = 0L;
            var barFinalizeCount = 0;

            // Every state is advanced once so that it has a current event before the first
            // selection, and a state with no data at all is marked ended right away.
            foreach (var state in states)
            {
                if (await MoveStateNextAsync(state, ct).ConfigureAwait(false))
                    continue;

                state.HasReachedEnd = true;
            }

            // Each pass handles exactly one event from one symbol, so events from all symbols
            // interleave in timestamp order.
            while (states.Any(state => !state.HasReachedEnd))
            {
                ct.ThrowIfCancellationRequested();

                SymbolBarRuntimeState? selectedState = null;
                var selectedEventTime = DateTime.MaxValue;
                DateTime? selectedAddedAtUtc = DateTime.MaxValue;
                var selectedMaterializationOrder = int.MaxValue;

                foreach (var state in states)
                {
                    if (state.HasReachedEnd || !state.CurrentEventTime.HasValue)
                        continue;

                    var symbolPriority = ResolveExecutionPriority(state.Config.Symbol);
                    var selectedPriority = selectedState is null
                        ? PreciousMetalExecutionPriority.None
                        : ResolveExecutionPriority(selectedState.Config.Symbol);

                    // A candidate wins outright if nothing is selected yet, if its event is
                    // strictly earlier, or if the times are equal and it outranks the selection.
                    // Example: at 10:00 a Gold candidate replaces a selected Silver state, but a
                    // Silver candidate does not replace a selected Gold state.
                    var candidateWinsPriority = selectedState is null ||
                        state.CurrentEventTime.Value < selectedEventTime ||
                        (state.CurrentEventTime.Value == selectedEventTime &&
                        (symbolPriority == PreciousMetalExecutionPriority.Gold && selectedPriority != PreciousMetalExecutionPriority.Gold ||
                        symbolPriority == PreciousMetalExecutionPriority.Silver &&
                        selectedPriority is not PreciousMetalExecutionPriority.Gold and not PreciousMetalExecutionPriority.Silver));

                    // The tie-break runs only at equal times and equal priority. Lifted DateTime?
                    // comparison makes < and == false when exactly one side is null, so such a
                    // candidate never wins here; when both are null the == test holds and
                    // MaterializationOrder decides.
                    if (!candidateWinsPriority && selectedState is not null &&
                        symbolPriority == selectedPriority &&
                        state.CurrentEventTime.Value == selectedEventTime)
                    {
                        candidateWinsPriority =
                            (state.CurrentBarAddedAtUtc ?? state.Config.AddedAtUtc) < (selectedState.CurrentBarAddedAtUtc ?? selectedState.Config.AddedAtUtc) ||
                            ((state.CurrentBarAddedAtUtc ?? state.Config.AddedAtUtc) == (selectedState.CurrentBarAddedAtUtc ?? selectedState.Config.AddedAtUtc) &&
                            state.MaterializationOrder < selectedState.MaterializationOrder);
                    }

                    // Strict comparisons mean a fully tied candidate loses, so the state met first
                    // in the array keeps the slot.
                    if (!candidateWinsPriority)
                        continue;

                    selectedState = state;
                    selectedEventTime = state.CurrentEventTime.Value;
                    selectedAddedAtUtc = state.CurrentBarAddedAtUtc ?? state.Config.AddedAtUtc;
                    selectedMaterializationOrder = state.MaterializationOrder;
                }

                // This is reached when no unfinished state has a current event time; breaking here
                // stops the while loop from spinning forever.
                if (selectedState is null)
                    break;

                var processResult = ProcessUnifiedBarStateStep(selectedState);
                totalBaseBarsProcessed += processResult.BaseBars;
                // Only positive finalization latencies are added, so the count covers only steps
                // that reported a latency.
                if (processResult.FinalizationLatencyUs > 0)
                {
                    barFinalizeLatencyUsTotal += processResult.FinalizationLatencyUs;
                    barFinalizeCount++;
                }

                // A state whose stream runs out is marked ended and is skipped by every later
                // scan.
                if (await MoveStateNextAsync(selectedState, ct).ConfigureAwait(false))
                    continue;

                selectedState.HasReachedEnd = true;
            }

            foreach (var state in states)
                ReportSymbolSummary(config, state);

            var totalDataPoints = states.Sum(state => state.SymbolDataPoints);
            // Clamping to 1 ms avoids division by zero. Example: 12,345 data points in 2,000 ms
            // gives 6172.5 per second, and the same count at 0 ms is computed as if 1 ms had
            // passed.
            var millisecondsElapsed = Math.Max(_instrumentation.Runtime.ElapsedMilliseconds, 1L);
            var dataPointsPerSecond = Math.Round(totalDataPoints * 1000.0 / millisecondsElapsed, 2);
            wg?.LogInformation(
                "Backtest complete. Base bars: {BaseBars}, total base bars: {TotalBaseBars}, time: {ElapsedMs}ms, data points: {DataPoints}, processed data points/second: {DataPointsPerSecond}",
                states.Sum(state => state.SymbolBarCount),
                totalBaseBarsProcessed,
                _instrumentation.Runtime.ElapsedMilliseconds,
                totalDataPoints,
                dataPointsPerSecond
            );
            _instrumentation.LogSummary();
        }

        /// <summary>
        /// Returns calendar bars first, then the base bar, then higher-timeframe bars;
        /// baseBarsProcessed is increased only when the base bar is actually emitted.
        /// </summary>
        private List<Bar> FlushStateBars(SymbolBarRuntimeState state, DateTime time, ref long baseBarsProcessed)
        {
            // The capacity covers one base bar plus one bar per higher-timeframe consolidator;
            // calendar bars may push it beyond this.
            var bars = new List<Bar>(1 + state.HigherTimeframeConsolidators.Count);
            FlushCalendarTickConsolidators(state.Config, state.CalendarTickConsolidators, time, bars);
            var baseBar = state.BaseConsolidator?.FlushBar();

            // Under the SourceBidAsk spread model, or when the flushed base bar ends after the
            // flush time, the base bar is deferred instead of emitted. Higher-timeframe bars
            // already queued are dropped, and only calendar bars are returned.
            if (state.Config.SpreadModel == ExecutionSpreadModel.SourceBidAsk ||
                baseBar is not null && baseBar.EndTime > time)
            {
                if (baseBar is not null)
                    DeferBar(baseBar);

                state.CompletedHigherTimeframeBars.Clear();
                return bars;
            }

            if (baseBar is not null)
            {
                state.BaseBarCount++;
                baseBarsProcessed++;

                // Each higher-timeframe consolidator receives the base bar and then flushes at its
                // end time; a completed bar reaches CompletedHigherTimeframeBars through the
                // BarConsolidated subscription set up in CreateSymbolRuntimeState.
                foreach (var consolidator in state.HigherTimeframeConsolidators)
                {
                    consolidator.Update(baseBar);
                    consolidator.FlushIfCompleted(baseBar.EndTime);
                }

                bars.Add(baseBar);
            }

            // A second flush at the requested time closes higher-timeframe bars whose period ended
            // even though no base bar completed them.
            foreach (var consolidator in state.HigherTimeframeConsolidators)
                consolidator.FlushIfCompleted(time);

            bars.AddRange(state.CompletedHigherTimeframeBars);
            state.CompletedHigherTimeframeBars.Clear();
            return bars;
        }

        /// <summary>
        /// Returns true only when this tick completes a base bar, so it is always false for
        /// tick-resolution symbols, whose BaseConsolidator is null. Unlike FlushStateBars, queued
        /// higher-timeframe and calendar bars go into the output before the base bar.
        /// </summary>
        private static bool ProcessStateTick(SymbolBarRuntimeState state, in CachedTickData tick, List<Bar> bars)
        {
            // Calendar consolidators take ticks directly and append their completed bars to the
            // same list that the higher-timeframe consolidators fill.
            UpdateCalendarTickConsolidators(
                state.Config.Symbol,
                state.CalendarTickConsolidators,
                in tick,
                state.CurrentTickInBarSession,
                state.CompletedHigherTimeframeBars
            );

            Bar? baseBar = null;
            var baseConsolidator = state.BaseConsolidator;
            if (baseConsolidator is not null &&
                TryUpdateTickConsolidator(
                    baseConsolidator,
                    state.Config.Symbol,
                    in tick,
                    state.CurrentTickInBarSession,
                    out var completedBar,
                    null))
            {
                baseBar = completedBar;
                state.BaseBarCount++;

                foreach (var consolidator in state.HigherTimeframeConsolidators)
                {
                    consolidator.Update(baseBar);
                    consolidator.FlushIfCompleted(baseBar.EndTime);
                }
            }

            // A tick outside the bar session closes any higher-timeframe bar whose period has
            // ended by the tick's timestamp, so such bars are not left open across the session
            // gap.
            if (!state.CurrentTickInBarSession)
            {
                foreach (var consolidator in state.HigherTimeframeConsolidators)
                    consolidator.FlushIfCompleted(tick.Timestamp);
            }

            if (state.CompletedHigherTimeframeBars.Count > 0)
            {
                bars.AddRange(state.CompletedHigherTimeframeBars);
                state.CompletedHigherTimeframeBars.Clear();
            }

            if (baseBar is not null)
                bars.Add(baseBar);

            return baseBar is not null;
        }

        /// <summary>
        /// Processes a single bar through the algorithm and order manager.
        /// </summary>
        /// <param name="bar">The bar to process.</param>
        /// <param name="nextBarTime">The time passed on to order processing for this bar.</param>
        private void ProcessBar(Bar bar, DateTime? nextBarTime)
        {
            // Deferred bars are flushed up to this bar's timestamp before the bar is prepared, so
            // they are handled ahead of it.
            xb = bar.Timestamp;
            FlushDeferredBars(bar.Timestamp);
            bar = PrepareBar(bar);

            // The opening quote is built with bid and ask held at their open values and zero
            // volume, matching the open-only bar below.
            BarBidAsk? openBidAsk = null;
            if (bar.SourceBidAsk is { } sourceBidAsk)
            {
                openBidAsk = new BarBidAsk(
                    sourceBidAsk.BidOpen,
                    sourceBidAsk.BidOpen,
                    sourceBidAsk.BidOpen,
                    sourceBidAsk.BidOpen,
                    0L,
                    sourceBidAsk.AskOpen,
                    sourceBidAsk.AskOpen,
                    sourceBidAsk.AskOpen,
                    sourceBidAsk.AskOpen,
                    0L
                );
            }

            // Every price field is set to Open with zero volume, so orders processed here can see
            // only the opening price, not the bar's range.
            var openBar = new Bar(
                bar.Symbol,
                bar.Timestamp,
                bar.Open,
                bar.Open,
                bar.Open,
                bar.Open,
                0L,
                bar.Timeframe,
                0L,
                null,
                openBidAsk,
                1L
            );

            // Orders are processed before the market price is updated, and open trades are
            // revalued afterwards with the opening quote.
            wj.ProcessOrders(openBar, nextBarTime, false, false);
            wp.Add(bar.Symbol);
            var quote = wj.GetBarOpenQuote(bar);
            UpdateMarketPrice(bar.Symbol, bar.Timestamp, bar.Open, quote.Item1, quote.Item2);
            wj.UpdateOpenTrades(bar.Symbol, bar.Open, quote.Item1, quote.Item2);

            // The timeframe is rounded up to whole minutes with a minimum of 1. Example: a
            // 30-second bar gives 0.5, which becomes 1, and a 90-second bar gives 2.
            var barMinutes = Math.Max(1, (int)Math.Ceiling(bar.Timeframe.ToTimeSpan().TotalMinutes));
            var symbolIndex = GetNativeSymbolIndex(bar.Symbol);
            NativeCore.UpdateTickPrice(symbolIndex, bar.Open, quote.Item1, quote.Item2);
            NativeCore.ApplyBarState(bar.Timestamp, symbolIndex, bar.Open, bar.Open, barMinutes);

            // Stores this bar's timestamp under its symbol in aae as the last step, once orders
            // and prices reflect the bar.
            aae[bar.Symbol] = bar.Timestamp;
        }

        /// <summary>
        /// Picks one data source for the symbol in this order: cached tick data, then cached Tick
        /// objects, then an async stream. Only the chosen source is set on the state; the others
        /// stay null.
        /// </summary>
        private SymbolBarRuntimeState CreateSymbolRuntimeState(
            SymbolConfig symbol,
            int symbolOrder,
            DateTime loadStartDate,
            DateTime requestedStartDate,
            DateTime requestedEndDate,
            CancellationToken ct
        )
        {
            var dataLoader = CreateSymbolDataLoader(symbol.Symbol);
            var resolution = symbol.DataResolution;
            IReadOnlyList<CachedTickData>? cachedTickData = null;
            IReadOnlyList<Tick>? cachedTicks = null;
            IReadOnlyList<Tick>? cachedCallbackTicks = null;
            IAsyncEnumerator<Tick>? enumerator = null;

            // A symbol added after the load start starts loading at its AddedAtUtc, while
            // RequestedStartDate keeps the configured start.
            if (symbol.AddedAtUtc is { } addedAtUtc && addedAtUtc > loadStartDate)
                loadStartDate = addedAtUtc;

            if (TryLoadCachedTicks(dataLoader, symbol.Symbol, loadStartDate, requestedEndDate, out IReadOnlyList<CachedTickData>? loadedTickData) &&
                loadedTickData is not null)
            {
                cachedTickData = loadedTickData;

                // Callback ticks are loaded only when tick callbacks are enabled, and they are
                // kept only when their count equals the count of the cached tick data, so both
                // lists have the same length.
                if (symbol.EnableTickCallbacks &&
                    TryLoadCachedTicks(dataLoader, symbol.Symbol, loadStartDate, requestedEndDate, out IReadOnlyList<Tick>? callbackTicks) &&
                    callbackTicks?.Count == loadedTickData.Count)
                {
                    cachedCallbackTicks = callbackTicks;
                }
            }
            else if (TryLoadCachedTicks(dataLoader, symbol.Symbol, loadStartDate, requestedEndDate, out IReadOnlyList<Tick>? loadedTicks) &&
                     loadedTicks is not null)
            {
                cachedTicks = loadedTicks;
            }
            else
            {
                // The enumerator is created but not advanced here; RunCoreAsync's priming loop
                // makes the first move.
                enumerator = StreamTicks(dataLoader, symbol.Symbol, loadStartDate, requestedEndDate, ct).GetAsyncEnumerator(ct);
            }

            var state = new SymbolBarRuntimeState
            {
                Config = symbol,
                SymbolOrder = symbolOrder,
                RequestedStartDate = requestedStartDate,
                RequestedEndDate = requestedEndDate,
                RegularBarSchedule = ResolveRegularBarSchedule(symbol),
                Enumerator = enumerator,
                CachedTickData = cachedTickData,
                CachedTicks = cachedTicks,
                CachedCallbackTicks = cachedCallbackTicks,
                BaseConsolidator = resolution.IsTick ? null : new TickConsolidator(resolution, ResolveExchangeTimeZone(symbol.Symbol))
            };

            // Only this symbol's registered timeframes other than its base resolution are used,
            // longest first. Calendar-aligned ones consume ticks directly; the rest consolidate
            // base bars and publish to CompletedHigherTimeframeBars.
            foreach (var tfPair in wk
                .Where(candidate => candidate.Item1 == symbol.Symbol)
                .Where(candidate => candidate.Item2 != resolution)
                .OrderByDescending(candidate => candidate.Item2.ToTimeSpan()))
            {
                var timeframe = tfPair.Item2;
                if (ShouldRegisterBarAggregator(symbol.Symbol, timeframe))
                {
                    state.CalendarTickConsolidators.Add(
                        new TickConsolidator(timeframe, ResolveExchangeTimeZone(symbol.Symbol))
                    );
                }
                else
                {
                    var consolidator = new BarConsolidator(timeframe, ResolveExchangeTimeZone(symbol.Symbol));
                    state.HigherTimeframeConsolidators.Add(consolidator);
                    consolidator.BarConsolidated += state.CompletedHigherTimeframeBars.Add;
                }
            }

            if (xu.IsRenko)
            {
                if (ShouldWarnForRenkoClockAlignment(symbol.Symbol, resolution))
                    wu.Add(symbol.Symbol);
            }

            return state;
        }
    }
}
