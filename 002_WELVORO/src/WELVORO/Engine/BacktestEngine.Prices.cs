/*
 * Reads last trade, open and quote values from the native core by each symbol's native instrument
 * id, and turns them into bid/ask prices through the order manager's quote resolution. Long
 * positions are priced on the bid and short ones on the ask, both for order execution and for
 * marking open positions. Configure resets run state, validates the config, and then builds the
 * position manager, order manager, bar alignments, swap rates, margin schedules and market-hour
 * hooks in that order. The order manager must exist before its callbacks and settings are
 * assigned. Warmup ends in CompleteWarmupIfNeeded once the native core reports the handoff.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using System.Buffers.Text;
using WELVORO.Engine.Portfolio;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace WELVORO.Engine;

/// <summary>
/// Composition root for backtesting runtime components.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Builds a fresh native core from the active config and throws if Configure has not run yet.
    /// </summary>
    private NativeBacktestCore DrainOneMinuteCore()
    {
        var activeConfig = _config ?? throw new InvalidOperationException("BacktestEngine has not been configured.");
        // A default _currentTime means the clock has not advanced, so the new core starts at the
        // configured StartDate; otherwise it resumes from the current engine time.
        var clockStartUtc = _currentTime == default ? activeConfig.StartDate : _currentTime;
        return NativeBacktestCore.Create(
            clockStartUtc,
            _realTimeStartUtc,
            _hasRealTimeStartUtc,
            _initialCapital,
            activeConfig.CapTimerGapsAtMidnight);
    }

    /// <summary>
    /// defaultPrice is handed to the native lookup as its fallback value.
    /// </summary>
    private decimal GetLastPrice(Symbol symbol, decimal defaultPrice)
    {
        return NativeCore.GetLastPriceOrDefault(GetNativeInstrumentId(symbol), defaultPrice);
    }

    private decimal? GetLastOpenPrice(Symbol symbol)
    {
        return NativeCore.GetLastOpenPrice(GetNativeInstrumentId(symbol));
    }

    private (decimal? Bid, decimal? Ask) GetLastQuote(Symbol symbol)
    {
        return NativeCore.GetLastQuote(GetNativeInstrumentId(symbol));
    }

    private decimal GetOrderExecutionPrice(Position position)
    {
        return GetOrderExecutionPrice(position.Symbol, position.IsLong);
    }

    /// <summary>
    /// When _config is null or broker-managed execution is off, the price comes from native quotes.
    /// A zero last price is passed as the fallback to quote resolution. Longs take the resolved bid
    /// and shorts the ask.
    /// </summary>
    private decimal GetOrderExecutionPrice(Symbol symbol, bool isLong)
    {
        if (!(_config?.BrokerManagedExecution ?? false))
        {
            var nativeInstrumentId = GetNativeInstrumentId(symbol);
            var (nativeBid, nativeAsk) = NativeCore.GetLastQuote(nativeInstrumentId);
            var nativeLast = NativeCore.GetLastPriceOrDefault(nativeInstrumentId, decimal.Zero);
            var nativeExecution = ResolveExecutionQuote(symbol, nativeLast, nativeBid, nativeAsk);
            return isLong
                ? nativeExecution.Bid
                : nativeExecution.Ask;
        }

        // With broker-managed execution on, the order manager supplies the price.
        return _orderManager.GetOrderExecutionPrice(symbol, isLong);
    }

    private (DateTime TimeUtc, decimal Price) GetMarkedPrice(Position position)
    {
        var symbol = position.Symbol;
        // Open-only execution instruments are marked at zero at the current time.
        if (IsOpenOnlyExecutionInstrument(symbol))
        {
            return (_currentTime, decimal.Zero);
        }

        // For symbols with an execution session, the cached latest data point is preferred. Its
        // timestamp is reconciled with the engine clock through GetLatestValidTime.
        if (_executionSessions.ContainsKey(symbol) && _latestDataPoints.TryGetValue(symbol, out var point))
        {
            var (lastUpdateTime, lastPrice, lastBid, lastAsk) = point;
            var valuationQuote = ResolveExecutionQuote(symbol, lastPrice, lastBid, lastAsk);
            return (
                GetLatestValidTime(lastUpdateTime, _currentTime),
                position.IsLong ? valuationQuote.Bid : valuationQuote.Ask);
        }

        // Fallback: native core values, stamped with the current engine time instead of a
        // data-point time.
        var nativeInstrumentId = GetNativeInstrumentId(symbol);
        var nativeLast = NativeCore.GetLastPriceOrDefault(nativeInstrumentId, decimal.Zero);
        var (nativeBid, nativeAsk) = NativeCore.GetLastQuote(nativeInstrumentId);
        var nativeQuote = ResolveExecutionQuote(symbol, nativeLast, nativeBid, nativeAsk);
        return (_currentTime, position.IsLong ? nativeQuote.Bid : nativeQuote.Ask);
    }

    private (decimal Bid, decimal Ask) ResolveExecutionQuote(
        Symbol symbol,
        decimal fallbackPrice,
        decimal? lastBid,
        decimal? lastAsk)
    {
        return _orderManager.ResolveExecutionQuote(symbol, fallbackPrice, lastBid, lastAsk);
    }

    /// <summary>
    /// Returns false without touching the native core when no warmup is pending, or while the run
    /// is active and historical quote execution is required. On a successful handoff, the clock
    /// moves to currentTime, the pending flag clears and RunEntityIdScope is reset to false.
    /// </summary>
    private bool CompleteWarmupIfNeeded(DateTime currentTime)
    {
        if (!_hasRealTimeStartUtc)
            return false;

        if (_isRunning && _historicalQuoteExecutionRequired)
            return false;

        if (!NativeCore.CompleteWarmupIfNeeded(currentTime))
            return false;

        _currentTime = currentTime;
        _hasRealTimeStartUtc = false;
        RunEntityIdScope.Set(false);
        return true;
    }

    private void Configure(BacktestConfig config, bool enableLogging = false)
    {
        // State from any earlier run is reset before validation, and _config is assigned only
        // after validation, logging and recording setup.
        ResetRunState();
        ValidateConfiguration(config, enableLogging);
        ConfigureLogging(config, enableLogging);
        ConfigureRecording(config, enableLogging);
        _config = config;
        _priceFeedSettings = config.PriceFeed;
        _marketBarCapture = config.MarketBarCapture;

        var executionAccounts = BuildExecutionAccountMap(config, enableLogging);
        _singleReportingSymbol = ResolveSingleReportingSymbol(config);
        ValidateSymbolConfiguration(config);
        var marginSchedules = BuildMarginSchedules(config, executionAccounts);
        var positionManager = new ExecutionAccountPositionManager();

        foreach (var sc in config.Symbols)
        {
            var executionAccount = executionAccounts[sc.ExecutionAccountId];
            positionManager.RegisterSymbol(sc.Symbol, executionAccount.AccountingMode);
        }

        _positionManager = positionManager;
        _orderManager = new OrderManager(
            _eventBus,
            _positionManager,
            _equityCurve);
        // Records the order manager's current accounting version as already published before the
        // commit callback is attached.
        _lastPublishedExecutionAccountingVersion = _orderManager.AccountingMutationVersion;

        _orderManager.ConfigureBrokerManagedExecution(config.BrokerManagedExecution);
        _orderManager.ConfigureExecutionAccounts(config.ExecutionAccounts);
        _orderManager.AccountingStateCommitted = PublishExecutionAccountingStateIfChanged;

        foreach (var sc in config.Symbols)
        {
            _barPeriodAlignments.Add(sc.Symbol, CreateBarPeriodAlignment(config, sc));
        }

        _realTimeStartUtc = config.StartDate;
        // Warmup is pending only when WarmupDays is positive. StartDate then marks the handoff
        // point rather than the first processed bar.
        _hasRealTimeStartUtc = config.WarmupDays > 0;
        // This capability check runs for every configuration, including ones without warmup.
        if (!NativeEngine.GetInfo().Capabilities.HasFlag(NativeEngineCapabilities.HistoricalQuoteDrain))
            throw new NativeEngineException("The loaded native engine cannot activate warmup handoff. Native warmup handoff parity is required for this feature.");

        // These lambdas read engine state when they are called, so later changes to warmup or
        // prices are seen.
        _orderManager.IsWarmingUp = () => IsWarmingUp;
        _orderManager.SetClosePriceFunction(p => GetOrderExecutionPrice(p));
        _orderManager.SetInstrumentUniverse(config.Symbols.Select(s => s.Symbol));

        var swapsEnabled = config.ExecutionAccounts.Any(account => account.EnableSwaps);
        // Each account that enables swaps must name a rates file. Once any account enables swaps,
        // both run dates must be of UTC kind.
        if (config.ExecutionAccounts.Any(account => account.EnableSwaps && account.SwapRatesPath is null))
            throw new InvalidOperationException("Execution accounts with swaps enabled must specify a swap rates path.");
        if (swapsEnabled && (config.StartDate.Kind != DateTimeKind.Utc || config.EndDate.Kind != DateTimeKind.Utc))
            throw new InvalidOperationException("BacktestConfig.StartDate and BacktestConfig.EndDate must be UTC.");

        _swapsEnabled = swapsEnabled;
        _runStartUtc = config.StartDate;

        if (_swapsEnabled)
        {
            // Ordinal-keyed cache so accounts sharing a path load it once; for example, three
            // symbols on one path cause a single Load call.
            var loadedSwapRates = new Dictionary<string, SwapRates>(StringComparer.Ordinal);
            foreach (var sc in config.Symbols)
            {
                // Currency-conversion-only symbols get no swap rates.
                if (sc.IsCurrencyConversionOnly)
                    continue;

                var executionAccount = executionAccounts[sc.ExecutionAccountId];
                var swapRatesPath = executionAccount.EnableSwaps ? executionAccount.SwapRatesPath : null;
                if (swapRatesPath is not null)
                {
                    if (!loadedSwapRates.TryGetValue(swapRatesPath, out var rates))
                    {
                        rates = SwapRates.Load(swapRatesPath);
                        loadedSwapRates.Add(swapRatesPath, rates);
                        if (_logger != null)
                            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Loaded swap rates from {Path}", swapRatesPath);
                    }

                    // The return value is discarded; the call is made for each ticker before its
                    // rates are stored.
                    rates.GetRequiredSettings(sc.Symbol.Ticker);
                    _swapRates[sc.Symbol] = rates;
                }
            }
        }

        _orderManager.IndexUniverse = config.IndexUniverse;
        _orderManager.EquitySessionCalendar = config.EquitySessionCalendar;
        // True whenever a historical quote execution section is present in the config.
        _orderManager.HistoricalQuoteExecutionRequired = config.HistoricalQuoteExecution != null;
        _execAudit = null;

        LoadHistoricalQuoteExecutionConfiguration(config);
        if (config.TradingHoursOpenFunction != null)
            _orderManager.SetTradingHoursOpenFunction(config.TradingHoursOpenFunction);

        foreach (var sc in config.Symbols)
        {
            AssignMarginSchedule(config, sc, marginSchedules);
        }

        ConfigureExecutionSessions(config);

        // ConfigureExecutionSessions runs first, then a market-open function is installed only if
        // an equity calendar exists or market schedules are present.
        if (config.EquitySessionCalendar != null || _marketSchedules.Count > 0)
            _orderManager.SetMarketOpenFunction((s, t) => IsMarketOpen(s, t));
        ConfigureEquityMarketHours(config);
    }
}
