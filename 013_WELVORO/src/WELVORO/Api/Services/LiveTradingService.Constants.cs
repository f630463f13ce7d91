/*
 * Holds the service's fixed settings and shared state: named constants, static intervals, sets and
 * caches that every instance in the process shares, per-instance delegates, counters and timers,
 * and the readonly collaborators the service keeps for its lifetime. The one method here,
 * ResolveRiskConversionRate, scans live sessions for a recent, non-stale risk-conversion
 * observation that pairs the two requested currencies directly or in reverse. It returns that
 * stored rate or its reciprocal, reading each session under the session's own SyncRoot and
 * measuring age against ConversionStaleAfter.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Algorithms;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Core.Services;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using WELVORO.Engine.Native;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Instruments;
using WELVORO.Api.Services.Notifications;
using Analytics.Series;
using App.Conversion;
using Backtesting;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private const int MaxPendingEvents = 2000;
    private static readonly TimeSpan IdleSessionTimeout;
    private static readonly TimeSpan ReconnectDelay;
    private const string PrimaryBrokerKey = "primary";
    /// <summary>
    /// Static, so every instance of the service in the process shares this one cache.
    /// ConcurrentDictionary makes each single call thread-safe, but a separate lookup followed by
    /// an insert is not atomic as a pair.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ActiveAccountCache;
    private static readonly TimeSpan HeartbeatInterval;
    private static readonly TimeSpan SnapshotInterval;
    private static readonly TimeSpan RetryDelay;
    private const int MaxRetryAttempts = 3;
    private static readonly TimeSpan QuoteStaleTimeout;
    private static readonly TimeSpan BrokerSyncInterval;
    private static readonly TimeSpan OrderPollInterval;
    private static readonly TimeSpan ReconcileDebounce;
    private const int MaxPayloadBytes = 4096;
    private const string PushTransportKey = "push";
    private static readonly TimeSpan FeedWatchdogInterval;
    private static readonly TimeSpan AccountRefreshInterval;
    private static readonly TimeSpan CacheExpiry;
    private static readonly HashSet<string> ActiveSymbolSet;
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own value even though the field is static. A
    /// value set before an await is still seen after it and flows into tasks started from that
    /// flow, but a change made inside a child task does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<RequestScope> RequestContextLocal;
    internal const string OrderRejectedEventName = "orderRejected";
    private static readonly TimeSpan StaleQuoteWindow;
    /// <summary>
    /// Kept as an instance delegate rather than a direct clock call, so each instance reads time
    /// from whatever delegate it holds.
    /// </summary>
    private Func<DateTime> UtcClock;
    internal const int MaxSnapshotAgeSeconds = 120;
    private static readonly TimeSpan ShutdownGrace;
    private static readonly TimeSpan HealthCheckTimeout;
    private Func<BinanceApiConfiguration, BinanceDataService> BrokerDataServiceFactory;
    /// <summary>
    /// readonly fixes only the array reference; the TimeSpan elements stay writable by any code in
    /// the class.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays;
    private static readonly TimeSpan LeaseDuration;
    private static readonly TimeSpan LeaseRenewInterval;
    private static readonly TimeSpan ConnectTimeout;
    internal static readonly TimeSpan DefaultCommandTimeout;
    /// <summary>
    /// Plain long fields with no volatile marker; on 32-bit runtimes a 64-bit read or write is not
    /// guaranteed atomic unless it goes through Interlocked or a lock.
    /// </summary>
    private long lastSequenceNumber;
    private long lastBarTicks;
    private int pendingCount;
    internal const string RollPositionEventName = "roll_position";
    private static readonly TimeSpan AutoRollInterval;
    private static readonly TimeSpan AutoRollRetryDelay;
    private const int AutoRollMaxAttempts = 3;
    private Func<string, Task> PositionRollHandler;
    private Action ShutdownHandler;
    private Func<DateTime> LocalClock;
    private string ActiveRollStatus;
    private static readonly TimeSpan AutoRollCooldown;
    internal const string SetPositionAutoRollEventName = "set_position_auto_roll";
    private const string AutoRollLabel = "Auto roll";
    private const string RollPositionLabel = "RollPosition()";
    /// <summary>
    /// volatile makes every read see the latest write without caching or reordering across it. A
    /// read followed by a write, such as check-then-set, is still two separate steps that another
    /// thread can interleave.
    /// </summary>
    private volatile bool IsRunning;
    private int activeSessionCount;
    private int reconnectAttempts;
    private string currentBrokerState;
    private const int MaxLogLineLength = 2048;
    private const int MaxQueuedMessages = 2000;
    private const int MaxDepthLevels = 1024;
    private const int MaxEventBufferSize = 4096;
    private const int MaxOrderBatchSize = 4096;
    private static readonly TimeSpan MarketOpenGrace;
    private static readonly TimeSpan MarketCloseGrace;
    private static readonly TimeSpan SessionStartDelay;
    private static readonly TimeSpan SessionEndDelay;
    private static readonly TimeSpan PositionSyncInterval;
    /// <summary>
    /// ResolveRiskConversionRate subtracts a session's observation time from asOfUtc and rejects
    /// the session when the result is larger than this span, so changing it widens or narrows which
    /// session rates may still answer a conversion.
    /// </summary>
    private static readonly TimeSpan ConversionStaleAfter;
    private const double BackoffBaseSeconds = 10d;
    private const double BackoffMultiplier = 2d;
    private const double MaxBackoffSeconds = 80d;
    private const double JitterSeconds = 5d;
    private const double FailoverMultiplier = 2d;
    private const double HardStopBufferPercent = 40d;
    /// <summary>
    /// The readonly instance fields from here on can be assigned only during construction, so the
    /// collaborators they hold cannot be swapped later in the service's life.
    /// </summary>
    private readonly WelvoroConfiguration TradingConfiguration;
    private readonly IBrokerCredentialService BrokerCredentialService;
    private readonly ILoggerFactory LoggerFactory;
    private readonly ILogger<LiveTradingService> Logger;
    private readonly WebSocketHandler WebSocketHandler;
    private readonly AlgorithmFactory AlgorithmFactory;
    private readonly PluginAlgorithmLoader PluginAlgorithmLoader;
    private readonly BrokerSessionState brokerGateway;
    private readonly ILiveBrokerClientFactory LiveBrokerClientFactory;
    private readonly RemoteWorkerClientFactory RemoteWorkerClientFactory;
    private readonly CTraderScheduleStore ScheduleStore;
    private readonly SymbolPropertiesDatabase SymbolPropertiesDatabase;
    private readonly TradingHoursDefinitionStore TradingHoursDefinitionStore;
    private readonly CTraderSecurityMasterRefreshService SecurityMasterRefreshService;
    private readonly CTraderConnectionRegistry ConnectionRegistry;
    private readonly CTraderLinkedIdentityStore LinkedIdentityStore;
    private readonly IUserTradingConfirmation UserTradingConfirmation;
    private readonly LiveTradeAuditStore TradeAuditStore;
    private readonly LiveSettingsStore SettingsStore;
    private readonly InteractiveBrokersGatewayAuthService GatewayAuthService;
    private readonly NativeWorkloadProtectionService WorkloadProtectionService;
    private readonly INotificationPublisher NotificationPublisher;
    private static readonly TimeSpan ReadinessTimeout;
    private long lastHeartbeatTicks;
    private int consecutiveFailures;
    private Action<string, ProtoOASpotEvent> SpotEventHandler;
    private bool isDisposed;
    private Func<string, DateTime, DateTime, CancellationToken, Task<bool>> BarRepairHandler;
    private static readonly Timeframe BarTimeframe;
    /// <summary>
    /// Lazy builds the repair service on the first read of Value, not when this service is
    /// constructed; until then nothing is created.
    /// </summary>
    private readonly Lazy<MarketDataRepairService> LazyMarketDataRepair;
    private static readonly TimeSpan EntryMaxAge;
    private readonly EventQueue<ProtoOAOrder> OrderQueue;
    private readonly EventQueue<ProtoOADeal> DealQueue;
    /// <summary>
    /// These sets are static and shared by all instances. A HashSet supports many concurrent
    /// readers only while no thread is adding or removing entries.
    /// </summary>
    private static readonly HashSet<string> ActiveOrderStatuses;
    private static readonly HashSet<string> FilledOrderStatuses;
    private static readonly HashSet<string> CancelledOrderStatuses;
    private static readonly HashSet<string> RejectedOrderStatuses;
    private static readonly HashSet<string> OpeningDealKinds;
    private static readonly HashSet<string> ClosingDealKinds;
    private static readonly HashSet<string> ExcludedKeys;
    /// <summary>
    /// As with the other static arrays, readonly protects only the reference, not the folder
    /// entries inside it.
    /// </summary>
    private static readonly string[] dataFileFolders;
    private const string DebugEnterLongMarketCommand = "debug_enter_long_market";
    private const string DebugEnterShortMarketCommand = "debug_enter_short_market";
    private const string DebugCloseCurrentPositionCommand = "debug_close_current_position";
    private const string DebugClosePositionCommand = "debug_close_position";
    private const string DebugDoublePositionCommand = "debug_double_position";
    private const string DebugReversePositionCommand = "debug_reverse_position";
    private const string DebugReconcileBrokerStateCommand = "debug_reconcile_broker_state";
    private const string DebugSetStopLossCommand = "debug_set_stop_loss";
    private const string DebugSetTakeProfitCommand = "debug_set_take_profit";
    private const string DebugUpdateStopLossPriceCommand = "debug_update_stop_loss_price";
    private const string DebugUpdateTakeProfitPriceCommand = "debug_update_take_profit_price";
    private const string DebugCancelStopLossCommand = "debug_cancel_stop_loss";
    private const string DebugCancelTakeProfitCommand = "debug_cancel_take_profit";
    private const string DebugPlaceBuyLimitCommand = "debug_place_buy_limit";
    private const string DebugPlaceBuyStopCommand = "debug_place_buy_stop";
    private const string DebugPlaceSellLimitCommand = "debug_place_sell_limit";
    private const string DebugPlaceSellStopCommand = "debug_place_sell_stop";
    private const string DebugCancelBrokerOrderCommand = "debug_cancel_broker_order";
    private const string DebugAmendPendingOrderCommand = "debug_amend_pending_order";
    private const string BrokerPositionMarksKey = "__broker_position_marks__";
    /// <summary>
    /// Exposed through IReadOnlyDictionary, which blocks writes through this reference only; the
    /// string arrays stored as values are still mutable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> BrokerActionMap;
    private const decimal RiskThresholdLow = 60m;
    private const decimal RiskThresholdHigh = 90m;
    /// <summary>
    /// Holds the same literal as UnknownConnectionLabel, and HealthyStateLabel matches
    /// HealthyConnectionLabel. They are separate constants, so editing one leaves the other
    /// unchanged.
    /// </summary>
    private const string UnknownStateLabel = "Unknown";
    private const string BrokerNativeSourceLabel = "BrokerNative";
    private const string HealthyStateLabel = "Healthy";
    private const string DriftStateLabel = "Drift";
    private const string AwaitingExecutionLabel = "AwaitingExecution";
    /// <summary>
    /// Literal message text, unlike the neighbouring single-word state labels.
    /// </summary>
    private const string AwaitingExecutionMessage = "Waiting for the broker execution before reconciling this position.";
    private const string UnavailableStateLabel = "Unavailable";
    private const string UnknownConnectionLabel = "Unknown";
    private const string HealthyConnectionLabel = "Healthy";
    private const string DisconnectedLabel = "Disconnected";
    private const string RecoveringLabel = "Recovering";
    private const string FailedLabel = "Failed";
    internal const string CorruptDataBackfillReason = "corruptDataBackfill";
    internal const string CorruptDataBackfillMessage = "Backfilling due to a corrupted data file.";
    private const string ExternalAllocationAdjustmentReason = "external_allocation_adjustment";
    private const string VirtualAllocationAdjustmentTicket = "MS-VIRTUAL-ALLOCATION-ADJUSTMENT";
    private const string VirtualAllocationAccountTag = "WELVORO-VirtualAllocation";
    private const string ExternalPositionBaselineReason = "external_position_baseline";
    private const string VirtualExternalBaselineTicket = "MS-VIRTUAL-EXTERNAL-BASELINE";
    private const int MaxVirtualTickets = 50;
    private static readonly TimeSpan VirtualOrderGrace;
    private static readonly TimeSpan VirtualDealGrace;
    private static readonly TimeSpan VirtualPositionGrace;
    private static readonly TimeSpan VirtualSyncInterval;
    private static readonly TimeSpan VirtualPruneInterval;
    private const int MaxBaselineEntries = 1024;
    private const int MaxAllocationEntries = 4096;
    private const int MaxPendingAdjustments = 1024;
    private const int MaxHistoryRows = 100000;
    private static readonly TimeSpan SessionWarmupDelay;
    private static readonly TimeSpan SessionCooldownDelay;
    private static readonly TimeSpan SessionHeartbeatTimeout;
    private const int MaxSessionRestarts = 5;
    private static readonly TimeSpan ConnectionProbeInterval;
    private static readonly TimeSpan ConnectionProbeTimeout;
    private static readonly TimeSpan StatusRefreshInterval;
    private static readonly TimeSpan StatusRefreshTimeout;
    private static readonly TimeSpan ActionDebounce;
    private static readonly TimeSpan ActionCooldown;
    private const int MaxActionButtons = 1024;
    private const int MaxStatusRows = 1024;
    private static readonly IReadOnlyList<LiveSessionActionButtonDto> ActionButtonsLive;
    private static readonly IReadOnlyList<LiveSessionActionButtonDto> ActionButtonsPaused;
    private static readonly IChartSessionCalendar ChartSessionCalendar;
    private readonly Timer ReconnectTimer;
    private int pollTick;
    internal const string RithmicForcedLogoutEvent = "RITHMIC_TICKER_FORCED_LOGOUT";
    internal const string CqgForcedLogoffEvent = "CQG_FORCED_LOGOFF";
    internal const string CqgConnectionLostEvent = "CQG_CONNECTION_LOST";
    internal const string CqgMarketDataDisconnectedEvent = "CQG_MARKET_DATA_DISCONNECTED";
    private Func<string, Task> SessionErrorHandler;
    private Action<string> SessionMessageHandler;
    internal const string ScreenerFeedKey = "__screener_feed__";
    private Func<NativeAuthoritativeOperationLedger> AuthoritativeLedgerFactory;
    private static readonly TimeSpan OperationLedgerTimeout;
    private static readonly TimeSpan OperationLedgerRetryDelay;
    private const string AwaitingLaterBrokerBarStatus = "AwaitingLaterBrokerBar";
    internal static readonly int nextSessionId;
    /// <summary>
    /// Static, so the semaphore's count is shared across every instance in the process: all
    /// instances together draw from one pool, not each one separately.
    /// </summary>
    private static readonly SemaphoreSlim ConcurrencyGate;
    internal const int MaxConcurrentStarts = 20;
    private static readonly TimeSpan engineLockTimeout;
    private Func<ProtoOADeal, long?, Task> dealHandler;
    private static readonly TimeSpan AutoResumeDelay;
    /// <summary>
    /// A public const is copied into any assembly that references it when that assembly is
    /// compiled, so a changed value reaches such callers only after they are rebuilt.
    /// </summary>
    public const string AutoResumeEnvVar = "WELVORO_LIVE_AUTO_RESUME";
    private static readonly TimeSpan SessionPruneInterval;
    private static readonly TimeSpan SessionIdleTimeout;
    private Func<DateTime> utcNowSource;
    internal const string KeySeparator = "_";
    internal static readonly TimeSpan DefaultStaleThreshold;
    private static readonly TimeSpan StaleThresholdGrace;
    /// <summary>
    /// These public constants carry their unit, seconds, only in the name, unlike the TimeSpan
    /// intervals; the same compile-time copying applies to them.
    /// </summary>
    public const int FleetRiskCheckIntervalSeconds = 5;
    public const int FleetRiskUnmeasuredGraceSeconds = 30;
    public const int FleetRiskActionRetryLimit = 3;
    public const int FleetRiskActionRetrySeconds = 30;
    private const string UnknownStrategyLabel = "UnknownStrategy";
    private const string WorkspacePrefix = "workspace_";
    private const string KillSwitchLabel = "Kill switch";
    private static readonly TimeSpan FleetRiskTimeout;
    private FleetRiskStore FleetRiskStore;
    private long lastFleetSequence;
    private LiveBrokerAccountCatalogService BrokerAccountCatalogService;
    private const string FleetSetEntryGuardEvent = "fleet_set_entry_guard";
    private const int MaxRequestBodyBytes = 65536;
    private const int MaxBatchSize = 500;
    internal const string StopLossPriceField = "stopLossPrice";
    internal const string TakeProfitPriceField = "takeProfitPrice";
    internal const string StopLossDistanceField = "stopLossDistance";
    internal const string TakeProfitDistanceField = "takeProfitDistance";
    internal const int MaxRecentActions = 20;
    private static readonly TimeSpan RecentActionTtl;
    private Timer reconcileTimer;
    private int reconcileTick;
    private LiveMarketDepthService MarketDepthService;
    private LiveFuturesContractMonitor FuturesContractMonitor;
    private Func<LiveSessionStartRequest, AlgorithmBase> AlgorithmStartFactory;
    internal static readonly TimeSpan DepthRefreshInterval;
    private static readonly TimeSpan DepthRefreshTimeout;
    private TradingHoursResolutionService TradingHoursResolutionService;
    internal static readonly TimeSpan ProximityThreshold;
    internal static readonly TimeSpan ProximityWindow;
    private const int StatusOpen = 1;
    private const int StatusClosing = 2;
    private const int SmallBatchSize = 256;
    private const int MediumBatchSize = 512;
    private const int RetryCount = 3;
    private static readonly TimeSpan MonitorInterval;
    private static readonly TimeSpan MonitorTimeout;
    private MonitoredBrokerAccountsStore MonitoredBrokerAccountsStore;
    private static readonly TimeSpan AccountSnapshotInterval;
    private static readonly TimeSpan AccountSnapshotTimeout;
    /// <summary>
    /// As with RetryDelays, readonly covers only the array reference; its steps can still be
    /// overwritten in place.
    /// </summary>
    private static readonly TimeSpan[] pollBackoffSteps;
    private static readonly TimeSpan PollIdleDelay;
    private Timer marketDataTimer;
    private int marketDataTick;
    private int initializationState;
    private bool hasPendingRestart;
    private static readonly TimeSpan RestartBackoff;
    private const int MaxPriceHistory = 200;
    /// <summary>
    /// The outer tuple and the decimal inside it are nullable independently, so a caller must
    /// handle both a null result and a result that carries a text value with a null price.
    /// </summary>
    private Func<long, bool, (string, decimal?)?> PriceResolver;
    internal const string SimulationReferencePriceEvent = "SimulationReferencePrice";
    /// <summary>
    /// Like RequestContextLocal, this is static but holds a separate value per asynchronous flow,
    /// so two concurrent calls each see their own state.
    /// </summary>
    private static readonly AsyncLocal<SimulationScope> SimulationStateLocal;
    internal const string StaleQuoteOverrideIdField = "staleQuoteOverrideId";
    private const string StaleQuoteOverrideClosedEvent = "stale_quote_override_closed";
    private const string StaleQuoteOverrideCannotSendEvent = "stale_quote_override_cannot_send";
    private const int MaxStaleQuoteOverrides = 50;
    internal const string LiveSettingKeyPrefix = "live-setting:";
    private const string CtraderAccountKeyPrefix = "ctrader-account:";
    private IReadOnlyList<LiveSessionStatusResponse> LiveSessionStatuses;
    internal static readonly TimeSpan SessionStatusTtl;
    internal const int MaxTrackedOrders = 200000;
    private static readonly TimeZoneInfo ExchangeTimeZone;
    /// <summary>
    /// ConditionalWeakTable keys by object identity, not Equals, and does not keep a client alive:
    /// once a client is garbage-collected, its inner dictionary becomes collectable with it. Each
    /// live client object gets its own per-account dictionary.
    /// </summary>
    private static readonly ConditionalWeakTable<ILiveBrokerClient, ConcurrentDictionary<long, ClientSubscriptionState>> PerAccountSymbolCache;

    /// <summary>
    /// Finds a rate from a live session's recent risk-conversion observation. The first session in
    /// enumeration order that qualifies wins, so the caller's ordering decides which session's rate
    /// is used. Returns null when none qualifies, including when the input is empty.
    /// </summary>
    private static decimal? ResolveRiskConversionRate(
        IEnumerable<LiveSessionEntry> liveSessions,
        string fromCurrency,
        string toCurrency,
        DateTime asOfUtc)
    {
        // Identical currencies give 1 without looking at any session. The comparison is ordinal
        // and case-sensitive, so "usd" and "USD" fall through to the session search.
        if (fromCurrency == toCurrency)
            return decimal.One;

        // Each session is locked separately and only while it is examined; no lock spans the whole
        // loop, so two sessions may be read at different moments and the collection itself is
        // enumerated outside any session lock.
        foreach (var session in liveSessions)
        {
            // The stale flag, timestamp, currencies and rate are read under one lock so they all
            // come from the same update of the session.
            lock (session.SyncRoot)
            {
                // Sessions whose live input is flagged stale are skipped even if their conversion
                // timestamp is recent.
                if (session.IsLiveInputStale)
                    continue;

                // A session that has never recorded a conversion has no timestamp and is skipped
                // before any currency check.
                var observedAt = session.RiskConversionObservedAtUtc;
                if (!observedAt.HasValue)
                    continue;

                // The HasValue check just above means this is the real timestamp, never a default
                // value.
                var observed = observedAt.GetValueOrDefault();
                // Rejects timestamps later than asOfUtc as well as ones older than
                // ConversionStaleAfter. An age exactly equal to ConversionStaleAfter still passes.
                if (observed > asOfUtc || asOfUtc - observed > ConversionStaleAfter)
                    continue;

                // Starts as null, so a session whose currencies fit neither pairing reaches the
                // positivity check with no rate and is passed over.
                decimal? rate = null;
                // The stored rate pairs RiskValuationCurrency (from) with BrokerAccountCurrency
                // (to). A direct match uses it as is.
                if (session.RiskValuationCurrency == fromCurrency && session.BrokerAccountCurrency == toCurrency)
                {
                    // The stored rate can itself be null here; the positivity check then skips
                    // this session.
                    rate = session.RiskConversionRate;
                }
                else if (session.RiskValuationCurrency == toCurrency && session.BrokerAccountCurrency == fromCurrency)
                {
                    // The reverse pairing uses the reciprocal. For example, a stored EUR→USD rate
                    // of 1.25 answers a USD→EUR request with 1 / 1.25 = 0.8.
                    var inverse = session.RiskConversionRate;
                    // A negative stored rate gives a negative reciprocal, which the positivity
                    // check rejects. For a stored rate of 0.5, the reverse request gets 1 / 0.5 =
                    // 2.
                    rate = inverse.HasValue ? decimal.One / inverse.GetValueOrDefault() : null;
                }

                // Only a strictly positive rate is returned. A null or non-positive result moves
                // on to the next session instead of ending the search.
                if (rate.HasValue && rate.GetValueOrDefault() > decimal.Zero)
                    return rate;
            }
        }

        // No cross rate through a third currency is built; only sessions that pair the two
        // currencies directly or in reverse can give an answer.
        return null;
    }
}
