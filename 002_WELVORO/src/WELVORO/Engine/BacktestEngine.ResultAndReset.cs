/*
 * Handles the end and the cleanup of a backtest run. Native timers are drained up to a time or
 * across a gap, and the engine clock is always put back afterwards. Pending orders can be filled
 * against flat bars built from closing rates. The BacktestResult is assembled from the order
 * manager, the equity curve and the state gathered during the run, with trades converted to the
 * reporting currency. Every per-run collection, counter and flag is cleared so the engine can
 * start another run.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Consolidation;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Drains timers due by the given time through NativeCore.DrainDueTimers. ScheduleNativeTimers
    /// and NativeTimerNextDueTime are passed in as callbacks. When tracing is enabled, it logs the
    /// time and the running timer count first.
    /// </summary>
    private void SyncAlgorithmTime(DateTime time)
    {
        if (_engineLogger?.IsEnabled(LogLevel.Trace) ?? false)
            _engineLogger.LogTrace(BacktestInternalDiagnosticMessages.SyncAlgorithmTime, time, _runningTimerCount);

        // When _runningTimerCount is zero there is nothing to drain, so neither _currentTime nor the native clock is
        // touched.
        if (_runningTimerCount == 0)
            return;

        // In live execution with a deferred start, no timers are drained yet, and the clock is
        // left untouched as in the zero-count case.
        if (_liveExecution && _deferLiveStart)
            return;

        var originalTime = _currentTime;

        // The finally block puts _currentTime and the native clock back at the time held on entry, even if a
        // timer callback throws, so draining never leaves the clock at a timer's due time.
        try
        {
            NativeCore.DrainDueTimers(time, ScheduleNativeTimers, NativeTimerNextDueTime);
        }
        finally
        {
            _currentTime = originalTime;
            NativeCore.AdvanceTime(originalTime);
        }
    }

    /// <summary>
    /// Drains timers that fall between previousTime and currentTime through
    /// NativeCore.DrainGapTimers. It follows the same guard and clock-restoring pattern as
    /// SyncAlgorithmTime, but uses the gap callback ScheduleNativeGapTimers.
    /// </summary>
    private void DrainNativeTimerGap(DateTime previousTime, DateTime currentTime)
    {
        var duration = currentTime - previousTime;
        _ = duration.TotalMinutes;

        // As in SyncAlgorithmTime, a zero _runningTimerCount skips the drain, and the finally block restores the
        // clock if a gap timer throws.
        if (_runningTimerCount == 0)
            return;

        var originalTime = _currentTime;

        try
        {
            NativeCore.DrainGapTimers(previousTime, currentTime, ScheduleNativeGapTimers, NativeTimerNextDueTime);
        }
        finally
        {
            _currentTime = originalTime;
            NativeCore.AdvanceTime(originalTime);
        }
    }

    /// <summary>
    /// For each symbol that has bars, feeds the order manager a synthetic one-minute bar at the
    /// given time whose open, high, low and close all equal the symbol's closing rate. With a
    /// closing rate of 1.25, for example, the bar is 1.25 on all four prices with zero volume.
    /// </summary>
    private void ProcessOrdersAtClosingRates(DateTime time)
    {
        // When historical quote execution is configured, this pass is skipped entirely. With no
        // _config it still runs.
        if (_config?.HistoricalQuoteExecution != null)
            return;

        // The array is a copy, so changes to _symbolsWithBars during order processing do not affect this loop.
        var symbols = _symbolsWithBars.ToArray();

        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];
            var spreadModel = _config?.Symbols.FirstOrDefault(item => item.Symbol == symbol)?.SpreadModel;
            // Symbols priced from source bid/ask are skipped; with no _config no symbol is skipped.
            if (_config is not null && spreadModel.GetValueOrDefault() == ExecutionSpreadModel.SourceBidAsk)
                continue;

            // Symbols without a closing rate get no synthetic bar, so their orders are not
            // processed here.
            var rate = GetSecurityClosingRate(symbol);
            if (!rate.HasValue)
                continue;

            var bar = new Bar(
                symbol,
                time,
                rate.Value,
                rate.Value,
                rate.Value,
                rate.Value,
                0L,
                Timeframe.Minutes(1),
                0L,
                null,
                null,
                1L);

            _orderManager.ProcessOrders(bar, null, true, true);
        }
    }

    /// <summary>
    /// Order matters here. The result and algorithm state are finalized first, then the evaluation
    /// time is fixed. That time is set on the order manager and commissions are flushed before the
    /// settlements are copied, so the flushed settlements appear both in the result and in the
    /// profit points.
    /// </summary>
    private BacktestResult BuildResult(BacktestConfig config)
    {
        PrepareResultState();
        FinalizeAlgorithmState();

        // A default _currentTime means time never advanced, so the configured end date is used.
        var evaluatedUtc = _currentTime == default ? config.EndDate : _currentTime;
        // In live execution, the equity curve may already hold an observation later than
        // _currentTime. The evaluation time then moves forward to it, and is never moved back.
        if (_liveExecution)
        {
            var recordedFinalEquity = _equityCurve.LastObservationTimestamp;
            if (recordedFinalEquity.HasValue && recordedFinalEquity.Value > evaluatedUtc)
                evaluatedUtc = recordedFinalEquity.Value;
        }

        _orderManager.SetExecutionTime(evaluatedUtc);
        _orderManager.FlushCommissionSettlements(evaluatedUtc);
        var settlements = _orderManager.CommissionSettlements.ToArray();

        FinalizeExecutionAudits();
        // Each trade is converted at its exit time, or at evaluatedUtc if it is still open, and
        // the converted array is then normalized.
        var trades = NormalizeReportedTrades(_orderManager.AllTrades
            .Select(trade => ConvertTradeToReportingCurrency(trade, config.PortfolioReportingCurrency, evaluatedUtc))
            .ToArray());

        var exits = trades.Where(static trade => !trade.IsOpen).ToList();
        // A gross profit of exactly zero counts as a win. For profits 10, -4 and 0, there are two
        // wins and one loss, grossProfit is 10 and grossLoss is 4, after Math.Abs turns the
        // negative sum positive.
        var grossProfits = ClosedTradeGrossProfits(trades);
        var wins = grossProfits.Where(static p => p >= 0m).ToList();
        var losses = grossProfits.Where(static p => p < 0m).ToList();
        var grossProfit = wins.Sum();
        var grossLoss = Math.Abs(losses.Sum());

        // The final equity is taken from this observation, which is built from the current
        // position values and the curve's peak equity and max drawdown. The observation is then
        // recorded on the curve, so the curve ends at evaluatedUtc.
        var observation = _orderManager.EvaluatePortfolioAccountingObservation(
            GetPositionNotionalValue, _equityCurve.PeakEquity,
            _equityCurve.MaxDrawdown, evaluatedUtc);
        var finalEquity = observation.EquityUpdate.Equity;

        _equityCurve.RecordPortfolioObservation(evaluatedUtc, observation, true);

        var capitalUsage = EvaluateCapitalUsage(config, evaluatedUtc, finalEquity);

        // Time-weighted profit combines three sources: closed trades, points accumulated during
        // the run, and commission settlements placed at their settlement time with their reporting
        // amount.
        var profitPoints = exits
            .Select(TimeWeightedTradeProfitPoint.FromTrade)
            .Concat(_timeWeightedProfitPoints)
            .Concat(settlements
                .Select(settlement => new TimeWeightedTradeProfitPoint(
                    settlement.SettledAtUtc,
                    settlement.ReportingAmount)));

        var executionAccounts = _orderManager.GetExecutionAccountSnapshots(GetPositionNotionalValue)
            .Select(static account => new BacktestExecutionAccountResult
            {
                Id = account.Id, BrokerId = account.BrokerId, BrokerAccountId = account.BrokerAccountId,
                AccountCurrency = account.AccountCurrency, AccountingMode = account.AccountingMode,
                TotalMarginCalculationMode = account.TotalMarginCalculationMode, StartingCash = account.StartingCash,
                Cash = account.Cash, Equity = account.Equity, UsedMargin = account.UsedMargin, StoppedOut = account.StoppedOut
            })
            .ToList();

        // Ratios fall back to zero when their divisor is empty. With the 10, -4, 0 example,
        // WinRate is 2/3 × 100 ≈ 66.67, AverageWin is 5, AverageLoss is 4 and ProfitFactor is 2.5.
        // With no losses and a positive gross profit, ProfitFactor is decimal.MaxValue.
        // MaxDrawdown is multiplied by 100 to give a percentage.
        return new BacktestResult
        {
            HistoricalQuoteExecutionAudit = _historicalQuoteExecutionAudit,
            CapitalUsageMetrics = capitalUsage,
            HistoricalQuoteWindows = ApplicableHistoricalQuoteExecutionWindows(config),
            StartDate = config.StartDate,
            EndDate = config.EndDate,
            StartingEquity = _startingEquity,
            FinalEquity = finalEquity,
            TotalReturnPct = _equityCurve.TotalReturnPct(finalEquity),
            MaxDrawdownPct = _equityCurve.MaxDrawdown * 100m,
            MaxPositiveEquityDelta = _equityCurve.MaxPositiveEquityDelta,
            TimeWeightedTradeProfit = BacktestMetricCalculator.CalculateTimeWeightedTradeProfit(
                profitPoints,
                config.StartDate,
                config.EndDate),
            TotalTrades = grossProfits.Count,
            WinningTrades = wins.Count,
            LosingTrades = losses.Count,
            WinRate = grossProfits.Count > 0 ? ((decimal)wins.Count / grossProfits.Count) * 100m : 0m,
            AverageWin = wins.Count > 0 ? grossProfit / wins.Count : 0m,
            AverageLoss = losses.Count > 0 ? grossLoss / losses.Count : 0m,
            ProfitFactor = grossLoss > 0m ? grossProfit / grossLoss : grossProfit > 0m ? decimal.MaxValue : 0m,
            Trades = trades,
            Orders = _orderManager.AllOrders.ToArray(),
            EquityCurve = _equityCurve.Points.ToArray(),
            CommissionSettlements = settlements,
            CorporateActions = CorporateActionsForEndpoint(config),
            ExecutionAccounts = executionAccounts,
            Warnings = _warnings.ToList(),
            TickQuoteQuality = CurrentTickQuoteQuality(),
            RecordedQuoteScenarioAudits = RecordedQuoteScenarioAudits(),
            PercentageSwapValuationAudits = PercentageSwapValuationAudits(),
            TerminalPositionAudit = _terminalPositionAudit,
            MarketDepthReplay = _marketDepthReplay.ToList(),
            ContinuousFuturesRolls = _continuousFuturesRolls.ToList(),
            ContinuousFuturesAutoRoll = _continuousFuturesAutoRoll,
            ContinuousFuturesWarnings = _continuousFuturesWarnings.ToList(),
            AlgorithmDispatchMode = config.AlgorithmDispatchMode,
            AccountingMode = AccountingModeFor(config),
            TotalSwaps = _longSwaps + _shortSwaps,
            LongSwaps = _longSwaps,
            ShortSwaps = _shortSwaps,
            StoppedEarly = _stoppedEarly,
            StopReason = _stopReason,
            StoppedAt = _stopTime,
            StoppedOut = _orderManager.IsStoppedOut
        };
    }

    /// <summary>
    /// Returns a copy of the trade made with a record with-expression, stamped with the execution
    /// account, its currency and the reporting currency. Gross profit is converted at the exit
    /// time, or at fallbackExitTime for an open trade. Net reporting profit is gross minus
    /// commission plus swap, so gross 100, commission 3 and swap -2 give 95. A null gross profit
    /// leaves both reporting profits null.
    /// </summary>
    private Trade ConvertTradeToReportingCurrency(Trade trade, string reportingCurrency, DateTime fallbackExitTime)
    {
        var conversionTime = trade.ExitTime ?? fallbackExitTime;
        var grossProfitReporting = trade.GrossProfit is null
            ? (decimal?)null
            : _orderManager.ConvertAccountAmountToReporting(trade.Symbol, trade.GrossProfit.Value, conversionTime);
        return trade with
        {
            ExecutionAccountId = _orderManager.GetExecutionAccountId(trade.Symbol),
            AccountCurrency = _orderManager.GetExecutionAccountCurrency(trade.Symbol),
            ReportingCurrency = reportingCurrency,
            GrossProfitReportingCurrency = grossProfitReporting,
            NetProfitReportingCurrency = grossProfitReporting is null ? null :
                grossProfitReporting.Value - trade.CommissionReportingCurrency + trade.SwapReportingCurrency
        };
    }

    /// <summary>
    /// Returns the engine to its pre-run state. Data aggregation state is reset first and runtime
    /// state last. In between, every manager, collection, counter and flag tied to a run is
    /// cleared, so nothing from one run leaks into the result of the next.
    /// </summary>
    private void ResetState()
    {
        ResetDataAggregationState();

        vx = null;
        _liveCurrencyConverter = null;
        _activeCurrencyConverter = null;

        // The position, equity and order managers are each reset in place rather than replaced.
        _positionManager.Reset();
        _equityCurve.Reset();
        _orderManager.Reset();

        _consolidatorRegistrations.Clear();
        _barHistory.Clear();
        _lastBars.Clear();
        _registeredConsolidators.Clear();
        _lastPrices.Clear();
        _symbolsWithBars.Clear();
        _symbolTimeframes.Clear();
        _feedTimeframes.Clear();
        ws.Clear();
        wt.Clear();
        _preparedSymbols.Clear();
        _futuresRollEvents.Clear();
        _dailyCallbacks.Clear();
        _timers.Clear();
        // Both timer maps are cleared together and the running count is zeroed. With a zero count,
        // SyncAlgorithmTime and DrainNativeTimerGap return without draining until new timers run.
        _timersByNativeId.Clear();
        // _nextTimerId and xw restart at 1, not 0.
        _nextTimerId = 1;
        _runningTimerCount = 0;
        // A default _currentTime is what BuildResult reads as "time never advanced", which makes
        // it fall back to the configured end date.
        _currentTime = default;
        _liveExecution = false;
        ResetDeferredState();
        _marketDepthReplay.Clear();
        _barAlignments.Clear();
        _symbolSwapRates.Clear();
        _swapsEnabled = false;
        // The charged-through marker goes back to DateTime.MinValue, together with swapsEnabled
        // being turned off.
        _swapsChargedThroughUtc = DateTime.MinValue;
        _symbolMarketSchedules.Clear();
        _executionSessions.Clear();
        _warnings.Clear();
        _tickQuoteQuality.Clear();
        _recordedQuoteScenarioStatistics.Clear();
        _lastIntradayBarEnd = null;
        _primarySymbol = null;
        _stoppedEarly = false;
        _stopReason = null;
        _stopTime = null;
        // The price feed returns to candlestick settings, and market bar capture is dropped.
        _priceFeed = PriceFeedSettings.Candlestick;
        _marketBarCapture = null;
        // _nativeBacktestCore is disposed before it is dropped, so the next run starts without it.
        _nativeBacktestCore?.Dispose();
        _nativeBacktestCore = null;
        xw = 1;
        _referencePrices.Clear();
        _declaredSymbols.Clear();
        _tradingSymbols.Clear();
        _providerSymbolRegistrations.Clear();
        yb = null;
        _lastDrawdownCheckEquity = null;
        _swapValuationEvents.Clear();
        _cashDividendSchedules.Clear();
        _swapValuationAudits.Clear();
        // The swap valuation cursor returns to 0 alongside the cleared event list, so it never
        // indexes past an empty list.
        _swapValuationEventCursor = 0;
        yl = 0UL;
        // Swap totals and multipliers restart at zero. BuildResult reports TotalSwaps as their
        // sum.
        _longSwaps = 0m;
        _shortSwaps = 0m;
        _longSwapMultipliers = 0;
        _shortSwapMultipliers = 0;
        // Accumulated time-weighted profit points are cleared, so BuildResult in the next run only
        // combines points from that run.
        _timeWeightedProfitPoints.Clear();

        ResetRuntimeState();
    }
}
