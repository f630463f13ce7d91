/*
 * Holds the backtest engine's per-run state: per-symbol lookups, per-(symbol, timeframe) markers,
 * logs, counters and the core collaborators that other parts of this partial class read and fill.
 * The constructor wires a data loader and event bus to a fresh position manager, equity curve and
 * order manager, and gets or creates shared state and a data-preparation tracker keyed by the
 * loader instance. Two static methods reach that same tracker through any loader, so callers can
 * wait on or end preparation work without holding an engine. The remaining members are read-only
 * views, and Config and PrimaryInstrument throw until their backing values are set.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using BarConsolidator = WELVORO.Data.Consolidation.BarConsolidator;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private readonly Dictionary<Symbol, IndicatorContext> _contexts = new();
    private readonly List<ContinuousFuturesRollRecord> _continuousFuturesRollHistory = new();
    /// <summary>
    /// Keyed by order id; the value is a running count per order, not a flag.
    /// </summary>
    private readonly Dictionary<long, long> _suppressedOrderStateHistoryCountsByOrderId = new();
    private readonly List<string> _orderRateLimitDenialMessages = new();
    /// <summary>
    /// Tuple keys mark each symbol and timeframe pair at most once, independent of the other
    /// timeframes of the same symbol.
    /// </summary>
    private readonly HashSet<(Symbol Symbol, Timeframe Timeframe)> _bootstrappedFirstCompletedBarHistory = new();
    private readonly HashSet<(Symbol Symbol, Timeframe Timeframe)> _mergeCollectionsMarkerAlignedSlice = new();

    private readonly Dictionary<Symbol, MoneyMarketFundBonusState> _moneyMarketFundStates = new();
    /// <summary>
    /// One consolidator per symbol and timeframe pair, so a symbol consolidated into several
    /// timeframes keeps a separate builder for each.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, Timeframe Timeframe), BarConsolidator> _consolidators = new();
    private readonly Dictionary<Symbol, int> _warmupBarCounts = new();
    private readonly HashSet<Symbol> _warmedUpInstrumentsBeforeSimulation = new();
    private readonly Dictionary<Symbol, Timeframe> _warmupTimeframes = new();
    private readonly Dictionary<Symbol, Timeframe> _historyModelingTimeframes = new();
    private readonly Dictionary<Symbol, WELVORO.Core.Services.RenkoBarBuilder> _renkoBuilders = new();
    private readonly Dictionary<Symbol, WELVORO.Core.Services.HeikinAshiBarBuilder> _heikinAshiBuilders = new();
    private readonly HashSet<Symbol> _inProgressSimulationMinuteBarsApplyEquity = new();
    private readonly Dictionary<Symbol, CorporateActionInfo> _upcomingCorporateActions = new();
    private readonly List<DataPreparationIdleWaitRecord> _dataPreparationIdleWaits = new();
    private readonly List<TimedHistoryEntry> _timedHistoryEntries = new();
    /// <summary>
    /// Indexes the same entries as the list above by their id, so an entry can be found without
    /// scanning the list.
    /// </summary>
    private readonly Dictionary<int, TimedHistoryEntry> _timedHistoryEntriesById = new();
    /// <summary>
    /// Ids are handed out from 1 upward.
    /// </summary>
    private int _nextTimedHistoryEntryId = 1;
    private readonly Dictionary<Symbol, WELVORO.Data.Consolidation.BarPeriodAlignment> _barPeriodAlignments = new();
    private readonly Dictionary<Symbol, SwapRates> _swapRates = new();

    private readonly Dictionary<Symbol, MarketSchedule> _marketSchedules = new();
    private readonly Dictionary<Symbol, BacktestExecutionSession> _computedMarketSessions = new();
    private readonly List<string> _diagnosticMessages = new();
    /// <summary>
    /// Candlestick is the feed setting in effect until something replaces it.
    /// </summary>
    private PriceFeedSettings _priceFeedSettings = PriceFeedSettings.Candlestick;
    private int _continuousFuturesPrimaryVersionNumber = 1;
    /// <summary>
    /// Bid and Ask are nullable, so a reference can carry a mark price with no quote sides.
    /// </summary>
    private readonly Dictionary<Symbol, (DateTime AsOf, decimal Mark, decimal? Bid, decimal? Ask)> _lastReferenceByInstrument = new();
    private readonly HashSet<Symbol> _seenSymbols = new();
    private readonly HashSet<Symbol> _instrumentedSymbolsBeforeStart = new();
    private readonly Dictionary<Symbol, int> _symbolVersions = new();
    private readonly List<TickGapWarning> _tickGapWarnings = new();
    /// <summary>
    /// The key combines the symbol with a data type string, so one symbol can hold several
    /// subscriptions of different types.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, string DataType), MarketDataSubscription> _marketDataSubscriptions = new();
    private readonly List<CorporateActions.CorporateActionLedgerEntry> _corporateActionLedger = new();
    private readonly List<TimeWeightedTradeProfitPoint> _timeWeightedTradeProfitPoints = new();
    private readonly Dictionary<Symbol, TradeCacheEntry> _tradeCacheLookups = new();
    private readonly Dictionary<Symbol, TradeCacheEntry> _tradeCacheRequests = new();
    private readonly Dictionary<string, List<PercentageSwapValuationEvent>> _activatedPercentageSwapEvents = new();
    private readonly Dictionary<string, string> _exchangeCodeClassifications = new();
    private readonly Dictionary<Symbol, HistoricalExecutionQuote> _overflowHistoricalQuotes = new();
    private readonly Dictionary<long, ExecutionQuoteAudit> _executionQuoteAuditsByOrderId = new();
    private long _nextExecutionQuoteSequenceNumber = -1;

    private readonly Dictionary<Symbol, SymbolOptionsStyle> _symbolOptionsStyles = new();
    private readonly Dictionary<Symbol, HistoricalExecutionQuote> _latestHistoricalSecondaryBarQuotes = new();
    private readonly Dictionary<Symbol, HistoricalExecutionQuote> _latestHistoricalSecondaryTradeBarQuotes = new();
    private readonly Dictionary<Symbol, SymbolExpiries> _endOfDayFuturesOnlyExpiry = new();
    private bool _primaryEventLogging = true;
    /// <summary>
    /// A set of tuples, so each combination of source, operation and time range is recorded once
    /// however many times it is seen.
    /// </summary>
    private readonly HashSet<(IHistoricalExecutionQuoteSource Source, string Operation, DateTime Start, DateTime End)> _seenHistoricalExecutionQuoteSourceZips = new();
    private readonly Dictionary<Symbol, DateTime> _lastInstrumentActivityTimestamps = new();
    private readonly List<MarketDepthReplayStatistics> _marketDepthReplayStatistics = new();
    private readonly Dictionary<Symbol, TradeFillEligibilityState> _tradeFillEligibilityStates = new();

    private readonly Dictionary<Symbol, SymbolCacheMode> _requestedSymbolCacheModes = new();

    /// <summary>
    /// The logger is optional and may stay null, while a null loader or event bus throws
    /// ArgumentNullException.
    /// </summary>
    public BacktestEngine(IDataLoader dataLoader, IEventBus eventBus, ILogger<BacktestEngine>? logger = null)
    {
        _dataLoader = dataLoader ?? throw new ArgumentNullException(nameof(dataLoader));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _engineLogger = logger;
        // The same _dataPreparationTrackers lookup, keyed by the data loader, is used by WaitForDataPreparationIdleAsync
        // and EndDataPreparationLifetimeAsync, so both static methods key on the loader this
        // engine was built with.
        _loaderSharedState = _loaderSharedStates.GetValue(_dataLoader, static _ => new LoaderSharedState());
        _dataPreparationTracker = _dataPreparationTrackers.GetValue(_dataLoader, static _ => new DataPreparationTracker());
        // The order manager takes the position manager and equity curve, so both are created
        // before it.
        _positionManager = new PositionManager();
        _equityCurve = new EquityCurve();
        _orderManager = new OrderManager(_eventBus, _positionManager, _equityCurve);
    }

    /// <summary>
    /// Any loader can be passed, including one no engine has used; in that case a new tracker is
    /// created and waited on.
    /// </summary>
    public static Task WaitForDataPreparationIdleAsync(IDataLoader dataLoader)
    {
        ArgumentNullException.ThrowIfNull(dataLoader, nameof(dataLoader));
        Task trackerIdle = _dataPreparationTrackers.GetValue(dataLoader, static _ => new DataPreparationTracker()).WaitForIdleAsync();
        // Loaders that do not implement the lifetime interface are waited on only through the
        // engine tracker.
        if (dataLoader is not IDataLoaderPreparationLifetime lifetime)
            return trackerIdle;
        // With the lifetime interface, the task completes only when both the tracker and the
        // loader's own preparation report idle.
        return Task.WhenAll(trackerIdle, lifetime.WaitForDataPreparationIdleAsync());
    }

    public static Task EndDataPreparationLifetimeAsync(IDataLoader dataLoader)
    {
        ArgumentNullException.ThrowIfNull(dataLoader, nameof(dataLoader));
        // Same get-or-create lookup as the wait method, so ending and waiting reach the same
        // tracker for a given loader.
        Task trackerEnd = _dataPreparationTrackers.GetValue(dataLoader, static _ => new DataPreparationTracker()).EndLifetimeAsync();
        if (dataLoader is not IDataLoaderPreparationLifetime lifetime)
            return trackerEnd;
        // Both the tracker lifetime and the loader's own lifetime must finish before the returned
        // task completes.
        return Task.WhenAll(trackerEnd, lifetime.EndDataPreparationLifetimeAsync());
    }

    public DateTime CurrentTime => _currentTime;

    public bool IsRunning => _running;

    public bool IsWarmingUp => _isWarmingUp;

    public IEventBus EventBus => _eventBus;

    public IPositionManager Positions => _positionManager;

    public EquityCurve Equity => _equityCurve;

    /// <summary>
    /// The explicit interface members expose only the narrower equity and order views to callers
    /// typed as IAlgorithmExecutionContext.
    /// </summary>
    IAlgorithmEquityView IAlgorithmExecutionContext.Equity => _equityCurve;

    public OrderManager Orders => _orderManager;

    IOrderExecutionContext IAlgorithmExecutionContext.Orders => _orderManager;

    /// <summary>
    /// Throws instead of returning null while no configuration has been assigned.
    /// </summary>
    public BacktestConfig Config =>
        _config ?? throw new InvalidOperationException("Backtest configuration is not available.");

    /// <summary>
    /// Throws InvalidOperationException while no primary symbol has been assigned.
    /// </summary>
    public Symbol PrimaryInstrument =>
        _primarySymbol ?? throw new InvalidOperationException("Primary instrument is not available.");

    public decimal GetAccountEquity()
    {
        // Account equity is valued with GetPositionClosePrice supplying each position's close
        // price.
        return _orderManager.GetAccountEquityUsingClosePrices(GetPositionClosePrice);
    }

    public decimal GetAccountEquity(Symbol symbol)
    {
        // The symbol is checked as a registered instrument before equity for that symbol is
        // computed from close prices.
        EnsureRegisteredInstrument(symbol);
        return _orderManager.GetAccountEquityUsingClosePrices(symbol, GetPositionClosePrice);
    }
}
