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
    private void SyncAlgorithmTime(DateTime time)
    {
        // The IsEnabled check skips building the trace message's arguments when trace logging is
        // off.
        if (wg?.IsEnabled(LogLevel.Trace) ?? false)
            wg.LogTrace(BacktestInternalDiagnosticMessages.SyncAlgorithmTime, time, xa);

        // When xa is zero there is nothing to drain, so neither xb nor the native clock is
        // touched.
        if (xa == 0)
            return;

        if (xd && aag)
            return;

        var originalTime = xb;

        // The finally block puts xb and the native clock back at the time held on entry, even if a
        // timer callback throws, so draining never leaves the clock at a timer's due time.
        try
        {
            NativeCore.DrainDueTimers(time, ScheduleNativeTimers, NativeTimerNextDueTime);
        }
        finally
        {
            xb = originalTime;
            NativeCore.AdvanceTime(originalTime);
        }
    }

    private void DrainNativeTimerGap(DateTime previousTime, DateTime currentTime)
    {
        var duration = currentTime - previousTime;
        _ = duration.TotalMinutes;

        // As in SyncAlgorithmTime, a zero xa skips the drain, and the finally block restores the
        // clock if a gap timer throws.
        if (xa == 0)
            return;

        var originalTime = xb;

        try
        {
            NativeCore.DrainGapTimers(previousTime, currentTime, ScheduleNativeGapTimers, NativeTimerNextDueTime);
        }
        finally
        {
            xb = originalTime;
            NativeCore.AdvanceTime(originalTime);
        }
    }

    private void ProcessOrdersAtClosingRates(DateTime time)
    {
        // Closing-rate settlement is skipped whenever historical quote execution is configured.
        if (xp?.HistoricalQuoteExecution != null)
            return;

        // The array is a copy, so changes to wp during order processing do not affect this loop.
        var symbols = wp.ToArray();

        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];
            var spreadModel = xp?.Symbols.FirstOrDefault(item => item.Symbol == symbol)?.SpreadModel;
            // Symbols priced from source bid/ask are skipped; with no xp no symbol is skipped.
            if (xp is not null && spreadModel.GetValueOrDefault() == ExecutionSpreadModel.SourceBidAsk)
                continue;

            var rate = GetSecurityClosingRate(symbol);
            if (!rate.HasValue)
                continue;

            // Open, high, low and close all equal the closing rate with zero volume, so every
            // price-triggered order sees the one price.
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

            wj.ProcessOrders(bar, null, true, true);
        }
    }

    private BacktestResult BuildResult(BacktestConfig config)
    {
        PrepareResultState();
        FinalizeAlgorithmState();

        // A default xb means time never advanced, so the configured end date is used.
        var evaluatedUtc = xb == default ? config.EndDate : xb;
        if (xd)
        {
            var recordedFinalEquity = wi.LastObservationTimestamp;
            // Evaluation moves forward to the last recorded observation if that is later, so the
            // final point is never dated before earlier ones.
            if (recordedFinalEquity.HasValue && recordedFinalEquity.Value > evaluatedUtc)
                evaluatedUtc = recordedFinalEquity.Value;
        }

        // The execution time is set before settlements are flushed, so pending commissions are
        // settled at the evaluation time and included in the snapshot.
        wj.SetExecutionTime(evaluatedUtc);
        wj.FlushCommissionSettlements(evaluatedUtc);
        var settlements = wj.CommissionSettlements.ToArray();

        FinalizeExecutionAudits();
        var trades = NormalizeReportedTrades(wj.AllTrades
            .Select(trade => ConvertTradeToReportingCurrency(trade, config.PortfolioReportingCurrency, evaluatedUtc))
            .ToArray());

        var exits = trades.Where(static trade => !trade.IsOpen).ToList();
        var grossProfits = ClosedTradeGrossProfits(trades);
        // A zero gross profit counts as a win.
        var wins = grossProfits.Where(static p => p >= 0m).ToList();
        var losses = grossProfits.Where(static p => p < 0m).ToList();
        var grossProfit = wins.Sum();
        // Example: wins 300 and 100, losses -50 and -50 give grossProfit 400 and grossLoss 100, so
        // ProfitFactor is 4.
        var grossLoss = Math.Abs(losses.Sum());

        var observation = wj.EvaluatePortfolioAccountingObservation(
            GetPositionNotionalValue, wi.PeakEquity,
            wi.MaxDrawdown, evaluatedUtc);
        var finalEquity = observation.EquityUpdate.Equity;

        wi.RecordPortfolioObservation(evaluatedUtc, observation, true);

        var capitalUsage = EvaluateCapitalUsage(config, evaluatedUtc, finalEquity);

        var profitPoints = exits
            .Select(TimeWeightedTradeProfitPoint.FromTrade)
            .Concat(yz)
            .Concat(settlements
                .Select(settlement => new TimeWeightedTradeProfitPoint(
                    settlement.SettledAtUtc,
                    settlement.ReportingAmount)));

        var executionAccounts = wj.GetExecutionAccountSnapshots(GetPositionNotionalValue)
            .Select(static account => new BacktestExecutionAccountResult
            {
                Id = account.Id, BrokerId = account.BrokerId, BrokerAccountId = account.BrokerAccountId,
                AccountCurrency = account.AccountCurrency, AccountingMode = account.AccountingMode,
                TotalMarginCalculationMode = account.TotalMarginCalculationMode, StartingCash = account.StartingCash,
                Cash = account.Cash, Equity = account.Equity, UsedMargin = account.UsedMargin, StoppedOut = account.StoppedOut
            })
            .ToList();

        // With no losses, ProfitFactor is decimal.MaxValue if there is any profit, otherwise 0.
        // MaxDrawdown is scaled by 100, so 0.25 reports as 25.
        return new BacktestResult
        {
            HistoricalQuoteExecutionAudit = zr,
            CapitalUsageMetrics = capitalUsage,
            HistoricalQuoteWindows = ApplicableHistoricalQuoteExecutionWindows(config),
            StartDate = config.StartDate,
            EndDate = config.EndDate,
            StartingEquity = yf,
            FinalEquity = finalEquity,
            TotalReturnPct = wi.TotalReturnPct(finalEquity),
            MaxDrawdownPct = wi.MaxDrawdown * 100m,
            MaxPositiveEquityDelta = wi.MaxPositiveEquityDelta,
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
            Orders = wj.AllOrders.ToArray(),
            EquityCurve = wi.Points.ToArray(),
            CommissionSettlements = settlements,
            CorporateActions = CorporateActionsForEndpoint(config),
            ExecutionAccounts = executionAccounts,
            Warnings = xn.ToList(),
            TickQuoteQuality = CurrentTickQuoteQuality(),
            RecordedQuoteScenarioAudits = RecordedQuoteScenarioAudits(),
            PercentageSwapValuationAudits = PercentageSwapValuationAudits(),
            TerminalPositionAudit = zg,
            MarketDepthReplay = aai.ToList(),
            ContinuousFuturesRolls = vz.ToList(),
            ContinuousFuturesAutoRoll = wc,
            ContinuousFuturesWarnings = wb.ToList(),
            AlgorithmDispatchMode = config.AlgorithmDispatchMode,
            AccountingMode = AccountingModeFor(config),
            TotalSwaps = yv + yw,
            LongSwaps = yv,
            ShortSwaps = yw,
            StoppedEarly = xr,
            StopReason = xs,
            StoppedAt = xt,
            StoppedOut = wj.IsStoppedOut
        };
    }

    private Trade ConvertTradeToReportingCurrency(Trade trade, string reportingCurrency, DateTime fallbackExitTime)
    {
        // Trades still open are converted at the evaluation time.
        var conversionTime = trade.ExitTime ?? fallbackExitTime;
        var grossProfitReporting = trade.GrossProfit is null
            ? (decimal?)null
            : wj.ConvertAccountAmountToReporting(trade.Symbol, trade.GrossProfit.Value, conversionTime);
        return trade with
        {
            ExecutionAccountId = wj.GetExecutionAccountId(trade.Symbol),
            AccountCurrency = wj.GetExecutionAccountCurrency(trade.Symbol),
            ReportingCurrency = reportingCurrency,
            GrossProfitReportingCurrency = grossProfitReporting,
            NetProfitReportingCurrency = grossProfitReporting is null ? null :
                grossProfitReporting.Value - trade.CommissionReportingCurrency + trade.SwapReportingCurrency
        };
    }

    private void ResetState()
    {
        ResetDataAggregationState();

        vx = null;
        ye = null;
        yd = null;

        wh.Reset();
        wi.Reset();
        wj.Reset();

        wk.Clear();
        wl.Clear();
        wm.Clear();
        wn.Clear();
        wo.Clear();
        wp.Clear();
        wq.Clear();
        wr.Clear();
        ws.Clear();
        wt.Clear();
        wu.Clear();
        wv.Clear();
        ww.Clear();
        wx.Clear();
        wy.Clear();
        // wz and xw restart at 1, not 0.
        wz = 1;
        xa = 0;
        xb = default;
        xd = false;
        ResetDeferredState();
        aai.Clear();
        xf.Clear();
        xi.Clear();
        xj = false;
        xk = DateTime.MinValue;
        xl.Clear();
        xm.Clear();
        xn.Clear();
        aak.Clear();
        aaj.Clear();
        xo = null;
        xq = null;
        xr = false;
        xs = null;
        xt = null;
        xu = PriceFeedSettings.Candlestick;
        yg = null;
        // xv is disposed before it is dropped, so the next run starts without it.
        xv?.Dispose();
        xv = null;
        xw = 1;
        xx.Clear();
        xy.Clear();
        xz.Clear();
        ya.Clear();
        yb = null;
        yc = null;
        yh.Clear();
        yi.Clear();
        yj.Clear();
        yk = 0;
        yl = 0UL;
        yv = 0m;
        yw = 0m;
        yx = 0;
        yy = 0;
        yz.Clear();

        ResetRuntimeState();
    }
}
