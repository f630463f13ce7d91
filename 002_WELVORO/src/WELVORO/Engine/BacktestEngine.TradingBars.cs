/*
 * Drives the backtest engine's per-bar and per-tick work: it updates prices, builds trading bars,
 * runs orders at bar close and checks accounting and drawdown. A bar may first go through
 * BuildTradingBars, which swaps it for Renko or Heikin-Ashi output from a per-symbol builder when
 * its timeframe is the symbol's largest current timeframe. ProcessTradingBar then pushes the close
 * quote to the portfolio, the execution-price cache and the native core, and
 * ProcessNewOrdersAtClose publishes signal bars and fills orders against at most one executable
 * bar. Ticks follow a parallel path through AddTick. The methods share _currentDecisionTime,
 * _tradingSymbols and _lastExecutionPrices, and the drawdown checks latch a one-time stop.
 */
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Backtesting engine that consumes historical data and simulates live trading
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private void ProcessBar(Bar bar)
    {
        // The clock is moved to the bar's end time before either the timeframe callback or the
        // BarEvent fires.
        SetCurrentTime(bar.EndTime, bar.Symbol);
        PublishPriceChange(bar);

        // Subscribers are checked first, so no BarEvent is allocated when nobody listens.
        if (EventHandler.HasSubscribers<BarEvent>() && ShouldProcessBar(bar, false))
            EventHandler.Publish(new BarEvent(bar));
    }

    private void PublishPriceChange(Bar bar)
    {
        // A symbol with no entry yields null, which never equals bar.Timeframe, so it raises no
        // callback.
        var current = LargestTimeframeCurrentBars.TryGetValue(bar.Symbol, out var config)
            ? config
            : (Timeframe?)null;

        if (OnTimeFrameChanged != null && bar.Timeframe == current)
            OnTimeFrameChanged(bar);
    }

    /// <summary>
    /// Raises the timeframe-changed callback with a tick bar built from cached tick data
    /// when the symbol's largest timeframe is the tick timeframe.
    /// </summary>
    private void ProcessTickBarPriceChange(Symbol symbol, in CachedTickData tick)
    {
        var currentTimeframe = LargestTimeframeCurrentBars.TryGetValue(symbol, out var config) ? config : (Timeframe?)null;
        // A null timeframe makes IsTick == true false, so symbols with no largest timeframe are
        // skipped.
        if (OnTimeFrameChanged != null && currentTimeframe?.IsTick == true)
        {
            var price = tick.BarPrice;
            // The synthetic bar is flat, with open, high, low and close all equal to BarPrice.
            // Volume is the size clamped at zero only when the tick updates volume (a size of -3
            // gives 0), and the tick count is at least 1.
            OnTimeFrameChanged(new Bar(
                symbol,
                tick.Timestamp,
                price,
                price,
                price,
                price,
                tick.UpdatesVolume ? (long)Math.Max(0, tick.Size) : 0L,
                Timeframe.Tick,
                Math.Max(1, tick.SourceTickCount),
                null,
                null,
                tick.SizeScale)
            { VolumeKind = tick.VolumeKind });
        }
    }

    private void ProcessAccounting()
    {
        if (_accountingDisabled)
            return;

        // Accounting is throttled: it runs only once decision time reaches
        // _nextAccountingEvaluationAt.
        if (_currentDecisionTime < _nextAccountingEvaluationAt)
            return;

        if (IsAccountingSuspended())
            return;

        _portfolio.SetExecutionTime(_currentDecisionTime);
        var observation = _portfolio.EvaluatePortfolioAccountingObservation(
            GetAccountingPriceAt,
            _nativeResult.PeakEquity,
            _nativeResult.MaxDrawdown,
            _currentDecisionTime);
        var equityUpdate = observation.EquityUpdate;
        var equity = equityUpdate.Equity;
        RecordCurrentPositions(_currentDecisionTime, equity);
        var mutationVersion = _portfolio.AccountingMutationVersion;
        // The flag tells the result whether the portfolio mutated since the last observation
        // (version 7 against a stored 6 gives true). Storing the new version afterwards makes the
        // next call compare against it.
        _nativeResult.RecordPortfolioObservation(_currentDecisionTime, observation, mutationVersion != _accountingMutationVersion);
        _accountingMutationVersion = mutationVersion;
        // The drawdown stop is evaluated on this equity before the equity curve takes it.
        EvaluateDrawdownStop(equity);
        UpdateEquityCurveFromPortfolio(equity);
    }

    private (decimal BidPrice, decimal AskPrice) ProcessTradingBar(Bar bar)
    {
        // The timeframe is converted to whole minutes, rounded up and never below 1. A 90-second
        // bar gives 1.5, so 2, and a zero-length span gives 1.
        var multiplier = Math.Max(1, (int)Math.Ceiling(bar.Timeframe.ToTimeSpan().TotalMinutes));

        // Add symbol to trading symbols HashSet (regardless of source/largest status)
        _tradingSymbols.Add(bar.Symbol);

        (decimal BidPrice, decimal AskPrice) closeQuote = _portfolio.GetBarCloseQuote(bar);
        // The submission quote, the execution-price cache and the native tick price all take the
        // same close quote, before the native bar state is applied.
        _portfolio.UpdateSubmissionQuote(bar.Symbol, _currentDecisionTime, closeQuote.BidPrice, closeQuote.AskPrice);
        SetExecutionTimeFromBarClose(bar.Symbol, bar.EndTime, bar.Close, closeQuote.BidPrice, closeQuote.AskPrice);
        var symbolIndex = GetSymbolIndex(bar.Symbol);
        NativeCore.UpdateTickPrice(symbolIndex, bar.Close, closeQuote.BidPrice, closeQuote.AskPrice);

        NativeCore.ApplyBarState(
            bar.EndTime,
            symbolIndex,
            bar.Open,
            bar.Close,
            multiplier);
        return closeQuote;
    }

    private List<Bar> BuildTradingBars(Bar bar)
    {
        // Filtered bars and signal bars yield nothing. Bars that don't need conversion pass
        // through unchanged. Renko may return zero or several bricks, and Heikin-Ashi always
        // returns one bar.
        if (!ShouldProcessBar(bar, true))
            return [];

        // This check comes before the source-bar check, so a signal-timeframe symbol never feeds
        // its largest-timeframe bars to a builder.
        if (ShouldPublishSignalBar(bar))
            return [];

        if (!ShouldUseSourceBar(bar))
            return [bar];

        if (_config.IsRenko) return GetRenkoOrCreate(bar.Symbol).AddSourceBar(bar);
        if (_config.IsHeikinAshi) return [GetHAOrCreate(bar.Symbol).AddSourceBar(bar)];
        return [bar];
    }

    private bool ShouldUseSourceBar(Bar bar) => UsesSourceBarsForTiming(bar.Symbol, bar.Timeframe);
    private bool UsesSourceBarsForTiming(Symbol symbol, Timeframe timeframe)
    {
        // Conversion applies only in Renko or Heikin-Ashi mode, and only to bars at the symbol's
        // largest current timeframe.
        if (!_config.IsRenko && !_config.IsHeikinAshi) return false;
        return LargestTimeframeCurrentBars.TryGetValue(symbol, out var cfg) && timeframe == cfg;
    }
    private bool ShouldPublishSignalBar(Bar bar) =>
        _signalTimeframeSymbols.Contains(bar.Symbol)
        && LargestTimeframeCurrentBars.TryGetValue(bar.Symbol, out var cfg)
        && bar.Timeframe == cfg;

    private RenkoBarBuilder GetRenkoOrCreate(Symbol symbol)
    {
        // Builders are cached per symbol, so brick and Heikin-Ashi state carries over from one
        // source bar to the next.
        if (!_renkoBuilders.TryGetValue(symbol, out var builder))
        {
            var size = _config.RenkoBrickSize!.Value;
            builder = new RenkoBarBuilder(size);
            _renkoBuilders[symbol] = builder;
        }
        return builder;
    }

    private HeikinAshiBarBuilder GetHAOrCreate(Symbol symbol)
    {
        if (!_haBuilders.TryGetValue(symbol, out var builder))
        {
            builder = new HeikinAshiBarBuilder();
            _haBuilders[symbol] = builder;
        }
        return builder;
    }

    private void AddTick(Tick tick)
    {
        var cachedTick = CachedTickData.FromTick(tick);
        AddTick(tick.Symbol, in cachedTick);
    }

    private void AddTick(Symbol symbol, in CachedTickData tickData)
    {
        // Decision time follows the tick timestamp before any price state is updated.
        _currentDecisionTime = tickData.Timestamp;
        decimal price = tickData.LastPrice;
        _tradingSymbols.Add(symbol);

        // Only quote ticks supply bid and ask. Trade ticks pass nulls to both NormalizeQuote and
        // the native core.
        var isQuote = tickData.TickType == TickType.Quote;
        (decimal BidPrice, decimal AskPrice) quote = NormalizeQuote(
            symbol,
            price,
            isQuote ? tickData.BidPrice : (decimal?)null,
            isQuote ? tickData.AskPrice : (decimal?)null);

        SetExecutionTimeFromBarClose(symbol, tickData.Timestamp, price, quote.BidPrice, quote.AskPrice);

        NativeCore.ApplyTickState(
            tickData.Timestamp,
            GetSymbolIndex(symbol),
            price,
            isQuote ? tickData.BidPrice : (decimal?)null,
            isQuote ? tickData.AskPrice : (decimal?)null);

        // A pending schedule becomes active only when its time exactly equals this tick's
        // timestamp. The pending entry is left in place.
        if (_pendingSubscriptionSchedules.TryGetValue(symbol, out var schedule)
            && schedule.Time == tickData.Timestamp)
        {
            _subscriptionScheduleByIndex[symbol] = schedule;
        }

        MaterializePendingDrawdownDerivedVisibility(tickData.Timestamp);
    }

    private void SetExecutionTimeFromBarClose(Symbol symbol, DateTime barEndTime, decimal closePrice,
        decimal? closeBidPrice, decimal? closeAskPrice)
    {
        // A non-positive price, or a time outside the symbol's execution session, leaves the
        // previously cached execution price untouched.
        if (closePrice <= decimal.Zero)
            return;

        _executionSessions.TryGetValue(symbol, out var session);
        if (session != null && !session.IsExecutionTimeAllowed(barEndTime))
            return;

        _lastExecutionPrices[symbol] = (barEndTime, closePrice, closeBidPrice, closeAskPrice);
    }

    private void ProcessNewOrdersAtClose(
        IReadOnlyList<Bar> bars,
        decimal? closePrice,
        decimal? closeBidPrice,
        bool keepMarketableOrders = false,
        DateTime? executionTime = null,
        decimal? closeAskPrice = null)
    {
        PublishSignalBars(bars);
        // When no executable bar remains, signal bars are still published but no orders are
        // processed.
        foreach (var bar in SelectExecutionBars(bars))
        {
            UpdateOrderContext(bar, executionTime);
            _portfolio.ProcessNewOrdersAtClose(bar, closePrice, closeBidPrice, executionTime, closeAskPrice);
            // Setting keepMarketableOrders skips the ready-order pass, so marketable orders stay
            // queued.
            if (!keepMarketableOrders)
                ProcessReadyOrders(_currentDecisionTime);
        }
    }

    private void PublishSignalBars(IReadOnlyList<Bar> bars)
    {
        foreach (var bar in bars)
        {
            if (EventHandler.HasSubscribers<SignalBarEvent>() && ShouldProcessBar(bar, false))
                EventHandler.Publish(new SignalBarEvent(bar));
        }
    }

    private IReadOnlyList<Bar> SelectExecutionBars(IReadOnlyList<Bar> bars)
    {
        // For example, three Renko bricks of which two pass both filters leave only the later of
        // the two.
        bars = bars.Where(IsTradingBar).Where(IsExecutableBar).ToList();
        if (bars.Count <= 1)
            return bars;

        return [bars[bars.Count - 1]];
    }

    private bool IsQuoteTickSymbol(Symbol symbol) => _quoteTickSymbols.Contains(symbol);

    private void EvaluateDrawdownStopAtClose()
    {
        if (_drawdownStopTriggered)
            return;

        if (IsAccountingSuspended())
            return;

        var stopPct = _options?.MaxDrawdownStopPct;
        var fromStartPct = _options?.MaxDrawdownFromStartPct;
        // The method exits unless at least one of the two percentages is positive. With only
        // MaxDrawdownFromStartPct set, the equity curve is still updated, while
        // EvaluateDrawdownStop returns at its own stop-percentage check.
        if ((!stopPct.HasValue || stopPct.Value <= decimal.Zero)
            && (!fromStartPct.HasValue || fromStartPct.Value <= decimal.Zero))
        {
            return;
        }

        // Equity here is valued with position close prices rather than the accounting price
        // lookup.
        var equity = _portfolio.GetAccountEquityUsingClosePrices(GetPositionClosePrice);
        EvaluateDrawdownStop(equity);
        UpdateEquityCurveFromPortfolio(equity);
    }

    private void EvaluateDrawdownStop(decimal equity)
    {
        if (_drawdownStopTriggered)
            return;

        var stopPct = _options?.MaxDrawdownStopPct;
        if (!stopPct.HasValue || stopPct.Value <= decimal.Zero)
            return;

        // An unchanged equity value is not fed to the native trailing-drawdown evaluator again.
        if (_lastDrawdownEquity.HasValue && _lastDrawdownEquity.Value == equity)
            return;

        _lastDrawdownEquity = equity;
        var result = NativeCore.EvaluateTrailingDrawdown(equity, stopPct.Value);
        if (!result.Triggered)
            return;

        // The stop latches, so every later call to either drawdown method returns at once.
        _drawdownStopTriggered = true;
        _drawdownStopTriggeredAt = _currentDecisionTime;
        _drawdownStopReason = $"{result.DrawdownPct}{stopPct.Value}";
        _warnings.Add(_drawdownStopReason);
        _logger?.LogWarning("{Reason}", _drawdownStopReason);
    }
}
