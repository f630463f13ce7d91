/*
 * Tracks capital usage over a backtest and prepares continuous-futures execution state for
 * back-adjusted runs. The capital-usage tracker is created once from the config, unless execution
 * is broker-managed. The AccountMarkEquity overloads and AccountPortfolioMarkEquity then feed it
 * mark equity or used margin at replay times, with times that would move backwards held at the
 * last accounted time. RecordEquityAndCapitalUsage adds the closing context tags, makes a final
 * mark and returns the metrics. ApplyBacktestConfig validates the futures modes and builds price
 * maps and Chicago-time roll schedules converted to UTC.
 */
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace WELVORO.Engine;

/// <summary>
/// High-precision backtest execution engine built on the event-driven architecture.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private const string TichDataExecutesAcrossAllTicksOfEnabledInstrumentsMessage = "Bar-mode backtests approximate intra-bar fills; use tick data for exact continuous capital usage.";

    /// <summary>
    /// Stays null when execution is broker-managed or before initialization, and every accounting
    /// method below then does nothing.
    /// </summary>
    private CapitalUsageTracker? _capitalUsage;
    public const string ContinuousRollOrderTag = "ROLL";
    public const string ContinuousLastSafeDayOrderTag = "LAST SAFE DAY";
    private ContinuousFuturesAutoRollResolution? continuousAutoRollResolution;
    private Func<WELVORO.Core.Models.Symbol, bool>? continuousAutoRollEligibility;
    private readonly IDataLoader _dataLoader;
    private readonly IEventBus _eventBus;
    private readonly ILogger<BacktestEngine> _logger;
    private IPositionManager _positionManager;
    private readonly EquityCurve _equity;
    private OrderManager _orderManager;

    // State
    private int _totalBars;
    private DateTime _startTime;
    private bool _isRunning;
    private bool _isInitialized;
    private IAlgorithm? _algorithm;
    /// <summary>
    /// Lower bound for accounting: marks for times before this instant are dropped rather than
    /// recorded.
    /// </summary>
    private DateTime _replayNowUtc = DateTime.MinValue;
    private bool _cutoffTriggered;
    private bool _portfolioReplaying;
    private DateTime _executionDataStartUtc;
    private DateTime? _executionDataEndUtc;
    private BacktestConfig? _currentConfig;
    private WELVORO.Core.Models.Symbol? _activeSymbol;
    private bool _continuousRollOrdersValid;
    /// <summary>
    /// Holds "NoBacktestRun" until a run sets the roll-order validity and its reason.
    /// </summary>
    private string _continuousRollOrderReason = "NoBacktestRun";
    private DateTime? _continuousRollOrderEndUtc;
    private NativeBacktestCore _native = null!;
    private decimal? _simClockMsMin;
    private decimal? _simClockMsMax;
    private LimitCurve? _activeTplSlGainLimit;
    private LossLimitCurve? _activeTplSlLossLimit;
    private decimal _initialEquity;
    private Action<Bar>? _activeOnBar;

    private int _accountingContractionGraceCount;
    private ulong _executionDataVersion;
    private const int ExecutionDataPreviewLimit = 8;
    private const long ExecutionDataHardLimit = 2_000_000L;
    private const int ExecutionDataSampleLimit = 8;
    private readonly TicketedPositionRegistry _activeTicketedPositions;
    private readonly SignalRecursionLog _executionSignalRecursionWarnings;
    private bool _terminalPositionInventoryValid;
    private decimal _terminalPositionFloatingPnL;
    private decimal _terminalPositionCalculatedFloatingPnL;
    private int _terminalPositionEvaluatedSymbolCount;
    private int _terminalPositionValuationCount;
    public const string PercentageSwapValuationRevision = "percentage-swap-observation-v1";
    public const string TerminalPositionHandlingRevision = "terminal-position-handling-v1";
    private long _percentageSwapObservationMicroseconds;
    private long _terminalPositionValuationMicroseconds;
    private TerminalPositionAudit? _terminalPositionAudit;
    private bool _terminalPositionAuditComplete;
    private const string TradeBarsWithEventQuoteExecutionMode = "TradeBarsWithEventQuoteExecution";
    private (DateTime date, long occurrence, string symbol)? _activeFuturesRollFailure;
    private bool _activeExecutionCouldBeIntrabarDependent;
    private InvalidDataException? _activeExecutionCompletenessFailure;
    private long? _activeHistoricalQuoteTimestampMs;
    private HistoricalQuoteExecutionAudit? _activeHistoricalQuoteExecutionAudit;
    private ScheduledEventQueue? _scheduledEventQueue;
    private (long configVersion, int symbolCount, DateTime? eventStart)? _scheduledEventQueueCacheKey;
    private Dictionary<WELVORO.Core.Models.Symbol, IDataLoader> _scheduledEventLoadersBySymbol = new();
    private bool _portfolioBarLoopActive;
    private DateTime? _portfolioLoopEndUtc;
    private bool _portfolioLoopCriticalFailureRecorded;
    private bool _simulationTerminalStateRecorded;
    private readonly Dictionary<WELVORO.Core.Models.Symbol, DateTime> _lastPositionValuationUtc = new();
    private bool _allValuationAccountingRequired;
    private EventTickDrivenPolicyRecord? _activeTickPolicy;
    public const string RecordedQuoteTransformRevision = "recorded-quote-widening-v1";

    /// <summary>
    /// Returns without effect once the engine is marked initialized. The caller must set
    /// _initialEquity first, because the tracker is seeded with it at config.StartDate.
    /// </summary>
    private void InitializeCapitalUsage(BacktestConfig config)
    {
        if (_isInitialized)
            return;

        if (config.BrokerManagedExecution)
            return;

        _capitalUsage = new CapitalUsageTracker(config.PortfolioReportingCurrency, config.StartDate, _initialEquity);

        // Tags margin accounting when any execution account uses a margin mode other than Cash.
        if (config.ExecutionAccounts.Any(account => account.MarginMode != ExecutionAccountConfig.Cash))
        {
            _capitalUsage.AddContext(ContextualizationEvents.FundsInitialized);
        }

        if (config.Symbols.Any(symbol => symbol.SecurityType is SecurityType.Forward or SecurityType.FutureOption or SecurityType.IndexOption))
        {
            _capitalUsage.AddContext(ContextualizationEvents.CorporateActionsInitialized);
        }
    }

    /// <summary>
    /// Decision-time accounting: drops the mark after the cutoff or before the replay clock. A time
    /// earlier than the last accounted one is moved forward and tagged, so a 10:00 bar arriving
    /// after a 10:05 record is counted at 10:05.
    /// </summary>
    private void AccountMarkEquity(DateTime barTime)
    {
        if (_capitalUsage is not null)
        {
            if (_cutoffTriggered || barTime < _replayNowUtc)
                return;

            if (barTime < _capitalUsage.LastUtc)
            {
                _capitalUsage.AddContext("DecisionTimeBeforeLastAccountedUtc");
                barTime = _capitalUsage.LastUtc;
            }

            // Full portfolio valuation runs when historical quote execution is set or no symbol is
            // decision-only. Otherwise only used margin is recorded at the decision time.
            if (_currentConfig!.HistoricalQuoteExecution is not null || !_currentConfig.Symbols.Any(IsDecisionOnlySymbol))
            {
                AccountPortfolioMarkEquity(barTime);
                return;
            }

            _capitalUsage.AddContext("DecisionOnlyCapitalUsage");
            _capitalUsage.AccountDecisionAt(barTime, _orderManager.GetUsedMargin());
        }
    }

    /// <summary>
    /// Values every symbol held in an open or hedge position. If any of them lacks a valuation
    /// quote, only used margin is recorded, again held to be no earlier than the last accounted
    /// time.
    /// </summary>
    private void AccountPortfolioMarkEquity(DateTime barTime)
    {
        if (_capitalUsage is null || _cutoffTriggered || barTime < _replayNowUtc)
            return;

        bool valuationUnavailable = _positionManager.GetOpenPositions()
            .Select(position => position.Symbol)
            .Concat(_positionManager.GetHedgePositions(null).Select(position => position.Symbol))
            .Distinct()
            .Any(IsValuationQuoteUnavailable);
        if (valuationUnavailable)
        {
            _capitalUsage.AddContext("PortfolioValuationQuoteUnavailable");
            _capitalUsage.AccountDecisionAt(barTime < _capitalUsage.LastUtc ? _capitalUsage.LastUtc : barTime,
                _orderManager.GetUsedMargin());
            return;
        }

        // The native observation gets the curve's peak equity and max drawdown, and only its
        // equity is passed on to the tracker.
        NativePortfolioAccountingObservation observation = _orderManager.EvaluatePortfolioAccountingObservation(
            GetAccountingPrice, _equity.PeakEquity, _equity.MaxDrawdown, barTime);
        AccountMarkEquity(barTime, observation.EquityUpdate.Equity);
    }

    /// <summary>
    /// Unlike the decision-time overload, this still records after the cutoff, and in that case it
    /// neither drops nor moves earlier times.
    /// </summary>
    private void AccountMarkEquity(DateTime barTime, decimal markEquity)
    {
        if (_capitalUsage is not null)
        {
            if (!_cutoffTriggered)
            {
                if (barTime < _replayNowUtc)
                    return;

                if (barTime < _capitalUsage.LastUtc)
                {
                    _capitalUsage.AddContext("MarkTimeBeforeLastAccountedUtc");
                    barTime = _capitalUsage.LastUtc;
                }
            }

            // The drawdown tag is added on cutoff as well, since equity past that boundary was not
            // seen through execution quotes.
            if (_cutoffTriggered || HasUnobservedQuoteDrawdown())
                _capitalUsage.AddContext("DrawdownEffectEventBoundaryUnobservedByExecutionQuotes");

            _capitalUsage.AccountMarkChangedAt(barTime, markEquity, _orderManager.GetUsedMargin());
        }
    }

    /// <summary>
    /// Returns null when no tracker exists. Otherwise it tags unobserved quote drawdowns,
    /// incomplete terminal-position accounting, unavailable swap component values and decision-only
    /// symbols that traded, before making the final mark.
    /// </summary>
    private BacktestCapitalUsageMetrics? RecordEquityAndCapitalUsage(
        BacktestConfig config,
        DateTime maxExecutionEnd,
        decimal markEquity)
    {
        if (_capitalUsage is null)
            return null;

        foreach (TickQuoteQualityAudit qualityAudit in EffectiveQuoteQualityAudits())
        {
            if (qualityAudit.HasUnobservedDrawdown)
                _capitalUsage.AddContext("DrawdownEffectEventBoundaryUnobservedByExecutionQuotes");
        }

        TerminalPositionAudit? terminalPositionAudit = _terminalPositionAudit;
        if (terminalPositionAudit is not null && !terminalPositionAudit.AccountingComplete)
            _capitalUsage.AddContext("TerminalPositionHandling:AccountingIncomplete");
        if (PercentageSwapValuations().Any(audit => audit.Status == SwapValuationStatus.ComponentValuesUnavailable))
            _capitalUsage.AddContext("PercentageSwapObservations:PartialComponentQuotesDidNotChangeAvailableTotal");
        if (config.Symbols.Any(IsCapitalUsageContextSymbol) && _orderManager.AllTrades.Count != 0)
            _capitalUsage.AddContext("DecisionOnlyCapitalUsage");

        AccountMarkEquity(maxExecutionEnd, markEquity);
        // Metrics use the tracker's last time, not maxExecutionEnd, because the final mark may
        // have been moved forward or dropped.
        DateTime accountedEnd = _capitalUsage.LastUtc;
        // The flag passed with the metrics is true only when roll orders were not valid and
        // accounting reached exactly the configured end date.
        return _capitalUsage.GetCapitalUsageMetrics(accountedEnd, !_continuousRollOrdersValid && accountedEnd == config.EndDate);
    }

    /// <summary>
    /// Clears the state of any earlier run before validating, so a rejected config leaves no stale
    /// roll state behind.
    /// </summary>
    private void ApplyBacktestConfig(BacktestConfig config)
    {
        vy.Clear();
        vz.Clear();
        wa.Clear();
        wb.Clear();
        continuousAutoRollResolution = null;

        // Enum.IsDefined catches integer values cast into the enum that name no member.
        if (!Enum.IsDefined(config.FuturesAutoRoll))
            throw new ArgumentOutOfRangeException(nameof(config), config.FuturesAutoRoll,
                "Unsupported futures auto-roll mode.");

        if (!Enum.IsDefined(config.ContinuousPriceMode))
            throw new ArgumentOutOfRangeException(nameof(config), config.ContinuousPriceMode,
                "Unsupported continuous-futures price adjustment mode.");

        // Only BackAdjusted mode builds per-symbol continuous state. Other modes return with the
        // collections left empty.
        if (config.ContinuousPriceMode != ContinuousPriceMode.BackAdjusted)
            return;

        foreach (SymbolConfig symbol in config.Symbols)
            PrepareContinuousExecutionState(config, symbol);
    }

    private void PrepareContinuousExecutionState(BacktestConfig config, SymbolConfig symbol)
    {
        // Currency-conversion-only symbols and symbols with no roll events get no state.
        if (config.ContinuousPriceMode != ContinuousPriceMode.BackAdjusted || symbol.IsCurrencyConversionOnly)
            return;

        IReadOnlyList<FuturesRollEvent> rolls = symbol.FuturesRolls;
        if (rolls is null || rolls.Count <= 0)
            return;

        var priceMap = new ContinuousFuturesPriceMap(
            rolls,
            symbol.FuturesRollAdjustment,
            symbol.MinimumPriceVariation);
        string productTicker = BacktestEngine.ExtractProductTicker(symbol.Symbol.Ticker);
        var schedules = priceMap.Rolls
            .Select(roll => BacktestEngine.CreateContinuousRollSchedule(productTicker, roll, config))
            .ToArray();
        // Single throws unless exactly one execution account matches the symbol's account id.
        var accountingMode = config.ExecutionAccounts.Single(account => account.ExecutionAccountId == symbol.ExecutionAccountId)
            .AccountingMode;
        vy[symbol.Symbol] = new ContinuousExecutionState
        {
            Map = priceMap,
            SpreadModel = symbol.SpreadModel,
            ContractSize = symbol.ContractSize,
            AccountingMode = accountingMode,
            Schedules = schedules
        };
    }

    /// <summary>
    /// Strips the continuous suffix from continuous tickers and returns any other ticker unchanged.
    /// </summary>
    private static string ExtractProductTicker(string ticker)
    {
        if (!FuturesSymbology.IsContinuousSymbol(ticker))
            return ticker;
        return ticker[..^FuturesSymbology.ContinuousSuffix.Length];
    }

    private static ContinuousFuturesRollSchedule CreateContinuousRollSchedule(
        string productTicker,
        FuturesRollEvent roll,
        BacktestConfig config)
    {
        // Uses the default execution time unless the product is in the catalog and its family has
        // a configured override.
        FuturesProductFamily? family = FuturesProductCatalog.Find(productTicker)?.Family;
        TimeOnly executionTime = FuturesAutoRollSettings.DefaultExecutionTime;
        if (family.HasValue && config.FuturesAutoRollExecutionTimes.TryGetValue(family.Value, out TimeOnly timeChicago))
            executionTime = timeChicago;

        DateTime rollTimeUtc = NormalizeUtc(roll.RollTimeUtc);
        // Schedules the roll at the execution time on the Globex trading date of the roll. The
        // result is raised to the roll time when it would come earlier.
        DateTime scheduledUtc = ToUtc(CmeGlobexSession.GetTradingDate(rollTimeUtc), executionTime);
        if (scheduledUtc < rollTimeUtc)
            scheduledUtc = rollTimeUtc;

        (DateOnly? lastSafeDate, DateTime? lastSafeUtc) =
            FuturesContinuousContractWindows.LastSafe(
                productTicker,
                roll.FromSymbol,
                rollTimeUtc,
                executionTime);

        // A product not found in the catalog is reported with the family "Unknown".
        return new ContinuousFuturesRollSchedule(
            family?.ToString() ?? "Unknown",
            executionTime,
            scheduledUtc,
            lastSafeUtc,
            lastSafeDate);
    }

    /// <summary>
    /// A Globex trading date begins at the previous evening's session open. An execution time at or
    /// after the open therefore falls on the calendar day before chicagoDate, while earlier times
    /// fall on chicagoDate itself.
    /// </summary>
    private static DateTime ToUtc(DateOnly chicagoDate, TimeOnly chicagoTime)
    {
        return ChicagoToUtc(
            chicagoTime.ToTimeSpan() >= CmeGlobexSession.SessionOpenLocal ? chicagoDate.AddDays(-1) : chicagoDate,
            chicagoTime);
    }

    private static DateTime ChicagoToUtc(DateOnly day, TimeOnly time)
    {
        // The Unspecified kind makes the value read as Chicago wall time. ConvertTimeToUtc throws
        // for a time inside a spring-forward gap.
        return TimeZoneInfo.ConvertTimeToUtc(
            day.ToDateTime(time, DateTimeKind.Unspecified),
            CmeGlobexSession.ChicagoTimeZone);
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // SpecifyKind relabels the kind without shifting the clock value, so Local and Unspecified
        // inputs are treated as already being UTC.
        if (value.Kind != DateTimeKind.Utc)
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return value;
    }

    private void ResetContinuousExecutionState()
    {
        vy.Clear();
        vz.Clear();
        wa.Clear();
        continuousAutoRollResolution = null;
    }
}
