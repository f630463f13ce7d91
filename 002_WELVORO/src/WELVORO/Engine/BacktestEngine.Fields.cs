/*
 * Holds the mutable state of a backtest run, split across this partial class and read and reset by
 * the run logic. Two static weak tables key shared objects by data loader, so every engine built
 * on the same loader reaches the same entries, and an entry can be collected once its loader is.
 * The instance fields cover instrument registration and timeframes, the bars and prices seen so
 * far, timers and daily callbacks, continuous-futures bookkeeping, the run clock and stop flags,
 * and swap and audit records. Run preparation overwrites or clears these before each run, so
 * values from one run are not meant to carry into the next.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// The engine's run state: the fields the class reads and resets.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    // Per-loader state shared by every engine built on the same data loader.
    private static readonly ConditionalWeakTable<IDataLoader, LoaderSharedState> _loaderSharedStates = new();
    /// <summary>
    /// A weak table keeps no loader alive: an entry lives only as long as its loader object does.
    /// </summary>
    private static readonly ConditionalWeakTable<IDataLoader, DataPreparationTracker> _dataPreparationTrackers = new();

    private readonly IDataLoader _dataLoader;
    private readonly IEventBus _eventBus;
    private readonly ILogger<BacktestEngine>? _engineLogger;
    private readonly IPositionManager _positionManager;
    private readonly EquityCurve _equityCurve;
    private readonly OrderManager _orderManager;
    /// <summary>
    /// Readonly, so the engine stays bound to one shared-state object and one tracker for its whole
    /// life, across runs.
    /// </summary>
    private readonly LoaderSharedState _loaderSharedState;
    private readonly DataPreparationTracker _dataPreparationTracker;

    // Continuous futures: execution state per symbol, roll records, roll leg groups, warnings and
    // the auto-roll decision of the run.
    private readonly Dictionary<Symbol, ContinuousFuturesPriceMap> _continuousPriceMaps = new();
    private readonly List<ContinuousFuturesRollRecord> _continuousFuturesRolls = new();
    /// <summary>
    /// Maps a trade id to the id of the roll group whose legs it belongs to.
    /// </summary>
    private readonly Dictionary<long, long> _rollGroupIdsByTradeId = new();
    private readonly List<string> _continuousFuturesWarnings = new();
    private ContinuousFuturesAutoRollResolution? _continuousFuturesAutoRoll;

    private object? vx;
    /// <summary>
    /// Converter arguments follow the order ConvertCurrency in OrderManager uses: source currency,
    /// target currency, amount and the time of the conversion.
    /// </summary>
    private Func<string, string, decimal, DateTime, decimal>? _activeCurrencyConverter;
    private Func<string, string, decimal, DateTime, decimal>? _liveCurrencyConverter;

    // Consolidator registrations, bar history and per-symbol timeframes.
    private readonly List<(Symbol Symbol, Timeframe Timeframe)> _consolidatorRegistrations = new();
    /// <summary>
    /// Bars seen per symbol; _lastBars keeps only the newest one, and the close-price and
    /// terminal-quote lookups read it.
    /// </summary>
    private readonly Dictionary<Symbol, List<Bar>> _barHistory = new();
    private readonly Dictionary<Symbol, Bar> _lastBars = new();
    private readonly Dictionary<(Symbol Symbol, Timeframe Timeframe), BarConsolidator> _registeredConsolidators = new();
    /// <summary>
    /// Close of the newest bar per symbol, read by GetLastPrice and GetSecurityClosingRate.
    /// </summary>
    private readonly Dictionary<Symbol, decimal> _lastPrices = new();
    private readonly HashSet<Symbol> _symbolsWithBars = new();
    /// <summary>
    /// The resolution the algorithm sees for each symbol; _feedTimeframes holds the source
    /// resolution that bars are loaded at, which may be finer and is then consolidated up.
    /// </summary>
    private readonly Dictionary<Symbol, Timeframe> _symbolTimeframes = new();
    private readonly Dictionary<Symbol, Timeframe> _feedTimeframes = new();
    private readonly Dictionary<Symbol, Bar> ws = new();
    private readonly Dictionary<Symbol, Bar> wt = new();
    /// <summary>
    /// Filled by the data-availability pass and the warm-up registration; a traded symbol missing
    /// here fails the pre-run check.
    /// </summary>
    private readonly HashSet<Symbol> _preparedSymbols = new();
    private readonly Dictionary<Symbol, IReadOnlyList<FuturesRollEvent>> _futuresRollEvents = new();

    // Scheduled callbacks and timers.
    private readonly List<DailyCallback> _dailyCallbacks = new();
    private readonly List<NativeTimer> _timers = new();
    /// <summary>
    /// Lets a native timer fire find its managed timer by the native id it carries.
    /// </summary>
    private readonly Dictionary<int, NativeTimer> _timersByNativeId = new();
    /// <summary>
    /// Timer ids start at 1 and count up as timers are created.
    /// </summary>
    private int _nextTimerId = 1;
    private int _runningTimerCount;

    // The run clock and run flags.
    private DateTime _currentTime;
    private bool _running;
    private bool _liveExecution;
    private IAlgorithm? _currentAlgorithm;
    /// <summary>
    /// The bar period alignment per symbol; loading consolidated data reads it, so a symbol must be
    /// configured before its bars are loaded.
    /// </summary>
    private readonly Dictionary<Symbol, BarPeriodAlignment> _barAlignments = new();
    private DateTime _scheduleStartTime;
    private bool _isWarmingUp;
    private readonly Dictionary<Symbol, SwapRates> _symbolSwapRates = new();
    private bool _swapsEnabled;
    /// <summary>
    /// MinValue stands for swaps not yet charged for any period.
    /// </summary>
    private DateTime _swapsChargedThroughUtc = DateTime.MinValue;
    private readonly Dictionary<Symbol, MarketSchedule> _symbolMarketSchedules = new();
    private readonly Dictionary<Symbol, BacktestExecutionSession> _executionSessions = new();
    private readonly List<string> _warnings = new();
    private DateTime? _lastIntradayBarEnd;
    private BacktestConfig? _config;
    private Symbol? _primarySymbol;
    private bool _stoppedEarly;
    private string? _stopReason;
    private DateTime? _stopTime;
    private PriceFeedSettings _priceFeed = PriceFeedSettings.Candlestick;
    private IDisposable? _nativeBacktestCore;
    private int xw = 1;
    private readonly Dictionary<Symbol, (decimal, decimal, decimal?)> _referencePrices = new();
    private readonly HashSet<Symbol> _declaredSymbols = new();
    private readonly HashSet<Symbol> _tradingSymbols = new();
    private readonly Dictionary<Symbol, int> _providerSymbolRegistrations = new();
    private object? yb;
    private decimal? _lastDrawdownCheckEquity;
    private decimal _startingEquity;
    private Action<Bar>? _marketBarCapture;
    private readonly List<PercentageSwapValuationEvent> _swapValuationEvents = new();
    /// <summary>
    /// Keys compare ordinally, so schedule names differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, PercentageSwapValuationEvent> _cashDividendSchedules = new(StringComparer.Ordinal);
    private readonly List<PercentageSwapValuationAudit> _swapValuationAudits = new();
    /// <summary>
    /// Index of the next swap valuation event to apply in _swapValuationEvents.
    /// </summary>
    private int _swapValuationEventCursor;
    private ulong yl;
    private decimal _longSwaps;
    private decimal _shortSwaps;
    private decimal _longSwapMultipliers;
    private decimal _shortSwapMultipliers;
    private readonly List<TimeWeightedTradeProfitPoint> _timeWeightedProfitPoints = new();
    private TerminalPositionAudit? _terminalPositionAudit;
    private HistoricalQuoteExecutionAudit? _historicalQuoteExecutionAudit;
    private bool _deferLiveStart;
    private readonly List<MarketDepthReplayStatistics> _marketDepthReplay = new();
    private readonly Dictionary<Symbol, TickQuoteQualityAudit> _recordedQuoteScenarioStatistics = new();
    private readonly Dictionary<Symbol, TickQuoteQualityAudit> _tickQuoteQuality = new();
}
