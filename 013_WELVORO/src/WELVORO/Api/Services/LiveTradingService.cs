/*
 * Declares the constants, static lookup tables, action button lists and instance fields of
 * LiveTradingService, which implements IDisposable, INotificationActionExecutor and
 * IAccountFiguresTargetSource. Static members are shared by every instance in the process: the
 * chart-session lock dictionary, the start semaphore, the async-local request and simulation
 * scopes, the New York time zone and the diagnostics table. Readonly dependency references can
 * only be assigned during construction, while the delegate, clock and handler fields can still be
 * reassigned afterwards. Static initializers in one file run in the order written, so
 * StartThrottle must stay below MaxConcurrentStarts, which it reads.
 */
using WELVORO.Algorithms;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Instruments;
using WELVORO.Api.Services.Notifications;
using WELVORO.Binance;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Services;
using WELVORO.Core.Security;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using WELVORO.CTrader;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using App.Conversion;
using Backtesting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IDisposable, INotificationActionExecutor
    , IAccountFiguresTargetSource
{
    private const int DefaultWaitMilliseconds = 2000;
    private static readonly TimeSpan OneSecondInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Ten minutes, the same length as AutoResumeWindow further down.
    /// </summary>
    private static readonly TimeSpan ProviderFallbackWindow = TimeSpan.FromMinutes(10);
    private const string PrimaryConnectionKey = "primary";
    /// <summary>
    /// Static, so one dictionary serves every instance in the process and entries outlive any
    /// single service. ConcurrentDictionary lets threads add and look up keys at the same time;
    /// under contention GetOrAdd can run its value factory more than once but keeps only one stored
    /// value per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> SharedChartSessionLocks = new();
    /// <summary>
    /// The idle timeout of 2 minutes is much shorter than ChartSessionMaxIdle of 30 minutes (15
    /// times longer), and the sweep interval of 5 minutes sits between them.
    /// </summary>
    private static readonly TimeSpan ChartSessionIdleTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ChartSessionMaxIdle = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ChartSessionSweepInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A plain count of 3 attempts, shared by every chart session that reads it.
    /// </summary>
    private const int MaxChartSessionRetries = 3;
    /// <summary>
    /// The 25 ms handoff delay is tiny next to the 30 second ProviderScopeTimeout on the next line:
    /// 30 seconds is 1200 handoff delays.
    /// </summary>
    private static readonly TimeSpan ProviderScopeHandoffDelay = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan ProviderScopeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// At the 100 ms ProviderPollDelay, a 5 second connect timeout allows 50 polls; changing either
    /// value changes that count.
    /// </summary>
    private static readonly TimeSpan ProviderConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ProviderPollDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// 4096, the same bound as MaxTrackedSpotEvents, MaxTrackedDepthEvents and MaxDealCache.
    /// </summary>
    private const int MaxPendingProviderEvents = 4096;
    private const string PushDeliveryMode = "push";
    /// <summary>
    /// Both cooldowns are 2 minutes, while ReconnectRetryDelay is 2 seconds, so 60 retry delays fit
    /// into one reconnect cooldown.
    /// </summary>
    private static readonly TimeSpan ResubscribeCooldown = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ReconnectCooldown = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ReconnectRetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Built once when the type initializes from three localized message accessors.
    /// OrdinalIgnoreCase makes membership tests culture-independent and case-blind, so codes
    /// differing only in letter case count as the same entry, and the collection initializer's Add
    /// silently skips a duplicate.
    /// </summary>
    private static readonly HashSet<string> ForcedLogoutCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bT8(), Localization.Messages.RitRo50bT9(), Localization.Messages.RitRo50bTg()
    };
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own value: a value set before an await is seen
    /// by continuations and tasks started from that flow, but a value set inside an awaited callee
    /// does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<RequestScope> CurrentRequestScope = new();
    internal const string OrderRejectedEventName = "orderRejected";
    /// <summary>
    /// 5000 ms, that is 5 seconds, written in milliseconds unlike most neighbouring TimeSpan
    /// constants.
    /// </summary>
    private static readonly TimeSpan OrderRejectionWindow = TimeSpan.FromMilliseconds(5000);
    /// <summary>
    /// Not readonly, so the current-time source can be swapped after construction; it stays null
    /// until something assigns it.
    /// </summary>
    private Func<DateTime> _utcNowProvider;
    internal const int DefaultChartBarCount = 120;
    private static readonly TimeSpan BinanceRequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan BinanceRetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A delegate that turns a BinanceApiConfiguration into a BinanceDataService, so the service
    /// instance is built from configuration at call time rather than injected directly.
    /// </summary>
    private Func<BinanceApiConfiguration, BinanceDataService> _binanceDataServiceFactory;
    /// <summary>
    /// A collection expression holding delays of 1, 2 and 3 seconds; walking all three adds 6
    /// seconds of waiting, which is less than the 15 second BinanceRequestTimeout.
    /// </summary>
    private static readonly TimeSpan[] BinanceRetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3)];
    /// <summary>
    /// The 15 second refresh timeout fits four times into the 1 minute AccountRefreshInterval below
    /// it, and AccountProbeTimeout doubles it to 30 seconds.
    /// </summary>
    private static readonly TimeSpan AccountRefreshTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AccountRefreshInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AccountProbeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Internal, so other types in the assembly can read this 5 second limit.
    /// </summary>
    internal static readonly TimeSpan BrokerReadinessTimeout = TimeSpan.FromSeconds(5);
    private long _lastAccountRefreshTicks;
    private long _lastBrokerSyncTicks;
    /// <summary>
    /// Kept as an int rather than a bool; Interlocked.CompareExchange and Interlocked.Exchange have
    /// int overloads but none for bool, which matters for flags toggled atomically.
    /// </summary>
    private int _accountRefreshInFlight;
    internal const string RollPositionEventName = "roll_position";
    /// <summary>
    /// Roll checks every 5 minutes; with MaxRollAttempts of 3 and RollRetryDelay of 5 seconds,
    /// three attempts separated by the retry delay add 10 seconds of waiting.
    /// </summary>
    private static readonly TimeSpan RollCheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RollRetryDelay = TimeSpan.FromSeconds(5);
    private const int MaxRollAttempts = 3;
    /// <summary>
    /// Roll handler and schedule-change callback are assignable delegate fields that remain null
    /// until set.
    /// </summary>
    private Func<string, Task> _rollPositionHandler;
    private Action _rollScheduleChanged;
    private Func<DateTime> _rollClock;
    private string _lastRollStatus;
    /// <summary>
    /// One minute, a fifth of RollCheckInterval.
    /// </summary>
    private static readonly TimeSpan AutoRollGracePeriod = TimeSpan.FromMinutes(1);
    internal const string SetPositionAutoRollEventName = "set_position_auto_roll";
    private const string AutoRollSource = "Auto roll";
    private const string RollPositionOperation = "RollPosition()";
    /// <summary>
    /// volatile makes writes to this flag visible to other threads without a lock, so a loop on
    /// another thread reading it sees a stop request promptly.
    /// </summary>
    private volatile bool _monitorStopRequested;
    private int _monitorRunning;
    private int _monitorIteration;
    private string _monitorStatus;
    /// <summary>
    /// Order tracking allows 2048 entries, twice MaxPendingOrderCache, while deals are capped at
    /// 2000 here but 4096 in MaxDealCache.
    /// </summary>
    private const int MaxTrackedOrders = 2048;
    private const int MaxTrackedDeals = 2000;
    private const int MaxTrackedPositions = 1024;
    private const int MaxTrackedSpotEvents = 4096;
    private const int MaxTrackedDepthEvents = 4096;
    /// <summary>
    /// Sweep every minute with a 25 ms delay, matching ProviderScopeHandoffDelay in length.
    /// </summary>
    private static readonly TimeSpan ResolverSweepInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ResolverSweepDelay = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// Socket connect uses 5 seconds, the same as ProviderConnectTimeout, with 2 second retries
    /// like ReconnectRetryDelay.
    /// </summary>
    private static readonly TimeSpan SocketConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SocketRetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Depth subscription gets 10 seconds, double the socket connect timeout.
    /// </summary>
    private static readonly TimeSpan DepthSubscribeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Three minutes, longer than ChartSessionIdleTimeout of 2 minutes.
    /// </summary>
    private static readonly TimeSpan ObserverDisposeAllowance = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Default 10 sits between the declared minimum 2 and maximum 80; the trading-data trio below
    /// keeps the same shape at 5, 2 and 40. These are doubles, unlike the TimeSpan constants around
    /// them.
    /// </summary>
    private const double SymbolDataRetentionMinutes = 10;
    private const double SymbolDataRetentionMinimum = 2;
    private const double SymbolDataRetentionMaximum = 80;
    private const double TradingDataRetentionMinutes = 5;
    private const double TradingDataRetentionMinimum = 2;
    private const double TradingDataRetentionMaximum = 40;
    /// <summary>
    /// Readonly references: once the constructor returns they cannot be replaced, so every method
    /// of the service works with the same configuration, stores and factories for its whole
    /// lifetime.
    /// </summary>
    private readonly WelvoroConfiguration _configuration;
    private readonly IBrokerCredentialService _credentialService;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LiveTradingService> _logger;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly AlgorithmFactory _algorithmFactory;
    private readonly PluginAlgorithmLoader _pluginAlgorithmLoader;
    private readonly BrokerSessionState _brokerSessionState;
    private readonly ILiveBrokerClientFactory _liveBrokerClientFactory;
    private readonly RemoteWorkerClientFactory _remoteWorkerClientFactory;
    private readonly CTraderScheduleStore _scheduleStore;
    private readonly SymbolPropertiesDatabase _symbolPropertiesDatabase;
    private readonly TradingHoursDefinitionStore _tradingHoursStore;
    private readonly CTraderSecurityMasterRefreshService _securityMasterRefreshService;
    private readonly CTraderConnectionRegistry _connectionRegistry;
    private readonly CTraderLinkedIdentityStore _linkedIdentityStore;
    private readonly IUserTradingConfirmation _tradingConfirmation;
    private readonly LiveTradeAuditStore _tradeAuditStore;
    private readonly LiveSettingsStore _liveSettingsStore;
    private readonly InteractiveBrokersGatewayAuthService _gatewayAuthService;
    private readonly NativeWorkloadProtectionService _workloadProtectionService;
    private readonly INotificationPublisher _notificationPublisher;

    /// <summary>
    /// A 30 second watchdog period; the spot counter beside it is a long, so it will not overflow
    /// at realistic event rates.
    /// </summary>
    private static readonly TimeSpan SpotWatchdogInterval = TimeSpan.FromSeconds(30);
    private long _spotEventCount;
    private int _spotWatchdogRunning;
    /// <summary>
    /// Handler and attachment flag are separate fields; the flag is a plain bool, not volatile and
    /// not an int for Interlocked.
    /// </summary>
    private Action<string, ProtoOASpotEvent> _spotEventHandler;
    private bool _spotHandlerAttached;
    /// <summary>
    /// The backfill delegate takes a string, a start and an end DateTime and a token, and returns a
    /// Task whose bool result is the outcome; it is null until assigned.
    /// </summary>
    private Func<string, DateTime, DateTime, CancellationToken, Task<bool>> _historyBackfillHandler;

    /// <summary>
    /// One shared default timeframe for every instance.
    /// </summary>
    private static readonly Timeframe DefaultTimeframe = Timeframe.Minute;
    /// <summary>
    /// Lazy defers creating the repair service until Value is first read, so constructing this
    /// service does not build it.
    /// </summary>
    private readonly Lazy<MarketDataRepairService> _marketDataRepairService;
    /// <summary>
    /// 75 ms, shorter than the 100 ms ProviderPollDelay.
    /// </summary>
    private static readonly TimeSpan OrderEventBatchDelay = TimeSpan.FromMilliseconds(75);

    /// <summary>
    /// Order and deal queues are readonly: the queue objects are fixed at construction, though
    /// their contents change.
    /// </summary>
    private readonly EventQueue<ProtoOAOrder> _orderEvents;
    private readonly EventQueue<ProtoOADeal> _dealEvents;

    /// <summary>
    /// A one-entry set; using a HashSet still gives case-blind ordinal lookups that match the other
    /// action-code sets.
    /// </summary>
    private static readonly HashSet<string> EntryActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTk()
    };
    /// <summary>
    /// Each category set is an independent HashSet, so nothing in these initializers stops one code
    /// from appearing in two categories.
    /// </summary>
    private static readonly HashSet<string> CloseActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTl(), Localization.Messages.RitRo50bTm(), Localization.Messages.RitRo50bTn()
    };
    /// <summary>
    /// Six entries, the largest of the category sets.
    /// </summary>
    private static readonly HashSet<string> ProtectionActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTo(), Localization.Messages.RitRo50bTp(), Localization.Messages.RitRo50bTq(), Localization.Messages.RitRo50bTr(), Localization.Messages.RitRo50bTs(), Localization.Messages.RitRo50bTt()
    };
    private static readonly HashSet<string> RollActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTu(), Localization.Messages.RitRo50bTv()
    };
    /// <summary>
    /// Mixes two localized codes with MidasAdministratorAuthorization.LiveStrategyOperation, so
    /// membership also depends on that constant's value.
    /// </summary>
    private static readonly HashSet<string> OperatorActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTw(), Localization.Messages.RitRo50bTx(), MidasAdministratorAuthorization.LiveStrategyOperation
    };
    /// <summary>
    /// Two codes, compared with OrdinalIgnoreCase like every other set here.
    /// </summary>
    private static readonly HashSet<string> SettingsActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bTy(), Localization.Messages.RitRo50bTz()
    };
    /// <summary>
    /// A single-code set, mirroring EntryActionCodes in shape.
    /// </summary>
    private static readonly HashSet<string> DiagnosticActionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.RitRo50bU0()
    };
    /// <summary>
    /// Enum.GetNames returns the names ordered by their underlying values; the array is computed
    /// once when the type initializes.
    /// </summary>
    private static readonly string[] IndicatorPlacementPolicyNames = Enum.GetNames<IndicatorPlacementPolicy>();
    /// <summary>
    /// Nineteen debug action constants, each used as the ActionCode of exactly one entry in
    /// DebugActionButtons.
    /// </summary>
    private const string DebugEnterLongMarketAction = "debug_enter_long_market";
    private const string DebugEnterShortMarketAction = "debug_enter_short_market";
    private const string DebugCloseCurrentPositionAction = "debug_close_current_position";
    private const string DebugClosePositionAction = "debug_close_position";
    private const string DebugDoublePositionAction = "debug_double_position";
    private const string DebugReversePositionAction = "debug_reverse_position";
    private const string DebugReconcileBrokerStateAction = "debug_reconcile_broker_state";
    private const string DebugSetStopLossAction = "debug_set_stop_loss";
    private const string DebugSetTakeProfitAction = "debug_set_take_profit";
    private const string DebugUpdateStopLossPriceAction = "debug_update_stop_loss_price";
    private const string DebugUpdateTakeProfitPriceAction = "debug_update_take_profit_price";
    private const string DebugCancelStopLossAction = "debug_cancel_stop_loss";
    private const string DebugCancelTakeProfitAction = "debug_cancel_take_profit";
    private const string DebugPlaceBuyLimitAction = "debug_place_buy_limit";
    private const string DebugPlaceBuyStopAction = "debug_place_buy_stop";
    private const string DebugPlaceSellLimitAction = "debug_place_sell_limit";
    private const string DebugPlaceSellStopAction = "debug_place_sell_stop";
    private const string DebugCancelBrokerOrderAction = "debug_cancel_broker_order";
    private const string DebugAmendPendingOrderAction = "debug_amend_pending_order";
    /// <summary>
    /// Wrapped in double underscores like ScreenerFeedSessionId further down.
    /// </summary>
    private const string BrokerPositionMarksKey = "__broker_position_marks__";
    /// <summary>
    /// Keys compare case-blind. Indexer-style initializers assign rather than add, so a repeated
    /// key would silently replace the earlier value instead of throwing. Eighteen keys are listed;
    /// several pairs share one dependency value, and one key lists three dependencies.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ActionDependencies = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        [Localization.Messages.RitRo50bU1()] =
        [
            Localization.Messages.RitRo50bU2()
        ],
        [Localization.Messages.RitRo50bU3()] =
        [
            Localization.Messages.RitRo50bU4()
        ],
        [Localization.Messages.RitRo50bU5()] =
        [
            Localization.Messages.RitRo50bU4()
        ],
        [Localization.Messages.RitRo50bU6()] =
        [
            Localization.Messages.RitRo50bU7()
        ],
        [Localization.Messages.RitRo50bU8()] =
        [
            Localization.Messages.RitRo50bU9()
        ],
        [Localization.Messages.RitRo50bUa()] =
        [
            Localization.Messages.RitRo50bUb()
        ],
        [Localization.Messages.RitRo50bUc()] =
        [
            Localization.Messages.RitRo50bUd()
        ],
        [Localization.Messages.RitRo50bUe()] =
        [
            Localization.Messages.RitRo50bUf()
        ],
        [Localization.Messages.RitRo50bUg()] =
        [
            Localization.Messages.RitRo50bUh()
        ],
        [Localization.Messages.RitRo50bUi()] =
        [
            Localization.Messages.RitRo50bT6()
        ],
        [Localization.Messages.RitRo50bUj()] =
        [
            Localization.Messages.RitRo50bT6()
        ],
        [Localization.Messages.RitRo50bUk()] =
        [
            Localization.Messages.RitRo50bT7()
        ],
        [Localization.Messages.RitRo50bUl()] =
        [
            Localization.Messages.RitRo50bT7()
        ],
        [Localization.Messages.RitRo50bUm()] =
        [
            Localization.Messages.RitRo50bUn()
        ],
        [Localization.Messages.RitRo50bUo()] =
        [
            Localization.Messages.RitRo50bUp(), Localization.Messages.RitRo50bUq(), Localization.Messages.RitRo50bU4()
        ],
        [Localization.Messages.RitRo50bUr()] =
        [
            Localization.Messages.RitRo50bUs()
        ],
        [Localization.Messages.RitRo50bUt()] =
        [
            Localization.Messages.RitRo50bUs()
        ],
        [Localization.Messages.RitRo50bUu()] =
        [
            Localization.Messages.RitRo50bUv()
        ]
    };
    /// <summary>
    /// Warning at 60 and critical at 90: a value of 75 is at or above the warning level but below
    /// the critical one.
    /// </summary>
    private const decimal MarginWarningPercent = 60m;
    private const decimal MarginCriticalPercent = 90m;
    /// <summary>
    /// Reconciliation states are plain strings, not an enum, so comparisons must match these exact
    /// values.
    /// </summary>
    private const string ReconciliationUnknown = "Unknown";
    private const string ReconciliationBrokerNative = "BrokerNative";
    private const string ReconciliationHealthy = "Healthy";
    private const string ReconciliationDrift = "Drift";
    private const string ReconciliationAwaitingExecution = "AwaitingExecution";
    private const string AwaitingExecutionMessage = "Waiting for the broker execution before reconciling this position.";
    private const string ReconciliationUnavailable = "Unavailable";
    /// <summary>
    /// ConnectionUnknown and ConnectionHealthy share their text with ReconciliationUnknown and
    /// ReconciliationHealthy, so a bare string cannot show which family it came from.
    /// </summary>
    private const string ConnectionUnknown = "Unknown";
    private const string ConnectionHealthy = "Healthy";
    private const string ConnectionDisconnected = "Disconnected";
    private const string ConnectionRecovering = "Recovering";
    private const string ConnectionFailed = "Failed";
    /// <summary>
    /// Internal, so other types in the assembly share the same reason code and message text.
    /// </summary>
    internal const string CorruptDataBackfillReason = "corruptDataBackfill";
    internal const string CorruptDataBackfillMessage = "Backfilling due to a corrupted data file.";
    /// <summary>
    /// Kind and id are fixed strings; the allocation and baseline ids both start with the same
    /// prefix and differ only in the suffix.
    /// </summary>
    private const string ExternalAllocationAdjustmentKind = "external_allocation_adjustment";
    private const string ExternalAllocationAdjustmentId = "MS-VIRTUAL-ALLOCATION-ADJUSTMENT";
    private const string VirtualAllocationSource = "WELVORO-VirtualAllocation";
    private const string ExternalPositionBaselineKind = "external_position_baseline";
    private const string ExternalPositionBaselineId = "MS-VIRTUAL-EXTERNAL-BASELINE";
    /// <summary>
    /// A 100 ms debounce fits 40 times into the 4 second settle window, and the 10 second
    /// ExternalFlowTimeout is two and a half settle windows.
    /// </summary>
    private const int MaxExternalFlowEvents = 50;
    private static readonly TimeSpan ExternalFlowDebounce = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ExternalFlowSettleWindow = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Evidence lives 30 minutes, three times the 10 minute ProviderFallbackWindow.
    /// </summary>
    private static readonly TimeSpan ExternalShareEvidenceLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ExternalFlowTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Twenty seconds, between the 10 second broker timeouts and the 30 second stop timeout.
    /// </summary>
    private static readonly TimeSpan EntitlementGracePeriod = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Cache bounds: 1024 pending orders, 4096 deals and 1024 positions; the position bound matches
    /// MaxTrackedPositions.
    /// </summary>
    private const int MaxPendingOrderCache = 1024;
    private const int MaxDealCache = 4096;
    private const int MaxPositionCache = 1024;
    /// <summary>
    /// An upper bound of 100000 bars, far above DefaultChartBarCount of 120.
    /// </summary>
    private const int MaxHistoryBars = 100000;
    /// <summary>
    /// Request, cancel and amend each allow 10 seconds; five retries that each hit the request
    /// timeout would spend 50 seconds before giving up.
    /// </summary>
    private static readonly TimeSpan BrokerRequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BrokerCancelTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BrokerAmendTimeout = TimeSpan.FromSeconds(10);
    private const int MaxBrokerRequestRetries = 5;
    /// <summary>
    /// Reconcile has a 10 second timeout, a 20 second retry window that covers two timeouts, and a
    /// 30 second interval.
    /// </summary>
    private static readonly TimeSpan ReconcileTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ReconcileRetryWindow = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Close retries may span 30 seconds, three close timeouts, and StopTimeout is also 30 seconds.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CloseRetryWindow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Audit and notification entries share the 1024 bound.
    /// </summary>
    private const int MaxAuditEntries = 1024;
    private const int MaxNotificationEntries = 1024;
    /// <summary>
    /// Twenty buttons built once. The first nine set Position placement; four take a decimal input
    /// bounded 0 to 100, one a decimal with only a minimum of 0, one a text input with a watermark,
    /// and one an input with label and placeholder only.
    /// </summary>
    private static readonly IReadOnlyList<LiveSessionActionButtonDto> ActionButtons =
    [
        new()
        {
            // Codes, names and descriptions come from localized accessors evaluated once at type
            // initialization, so changing the active culture later does not change these stored
            // strings.
            ActionCode = Localization.Messages.RitRo50bVa(),
            ButtonName = Localization.Messages.RitRo50bVb(),
            Description = Localization.Messages.RitRo50bVc(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVd(),
            ButtonName = Localization.Messages.RitRo50bVe(),
            Description = Localization.Messages.RitRo50bVf(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVg(),
            ButtonName = Localization.Messages.RitRo50bVh(),
            Description = Localization.Messages.RitRo50bVi(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVj(),
            ButtonName = Localization.Messages.RitRo50bVk(),
            Description = Localization.Messages.RitRo50bVl(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVm(),
            ButtonName = Localization.Messages.RitRo50bVn(),
            Description = Localization.Messages.RitRo50bVo(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVp(),
            ButtonName = Localization.Messages.RitRo50bVq(),
            Description = Localization.Messages.RitRo50bVr(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVs(),
            ButtonName = Localization.Messages.RitRo50bVt(),
            Description = Localization.Messages.RitRo50bVu(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVv(),
            ButtonName = Localization.Messages.RitRo50bVw(),
            Description = Localization.Messages.RitRo50bVx(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bVy(),
            ButtonName = Localization.Messages.RitRo50bVz(),
            Description = Localization.Messages.RitRo50bW0(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bW1(),
            ButtonName = Localization.Messages.RitRo50bW2(),
            Description = Localization.Messages.RitRo50bW3()
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bW4(),
            ButtonName = Localization.Messages.RitRo50bW5(),
            Description = Localization.Messages.RitRo50bW6()
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bW7(),
            ButtonName = Localization.Messages.RitRo50bW8(),
            Description = Localization.Messages.RitRo50bW9(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bWa(),
                Placeholder = Localization.Messages.RitRo50bWb(),
                Kind = AlgorithmActionInputKind.Decimal,
                MinimumValue = 0,
                MaximumValue = 100
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWc(),
            ButtonName = Localization.Messages.RitRo50bWd(),
            Description = Localization.Messages.RitRo50bWe(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bWf(),
                Placeholder = Localization.Messages.RitRo50bWg(),
                Kind = AlgorithmActionInputKind.Decimal,
                MinimumValue = 0,
                MaximumValue = 100
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWh(),
            ButtonName = Localization.Messages.RitRo50bWi(),
            Description = Localization.Messages.RitRo50bWj(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bWk(),
                Placeholder = Localization.Messages.RitRo50bWl(),
                Kind = AlgorithmActionInputKind.Decimal,
                MinimumValue = 0,
                MaximumValue = 100
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWm(),
            ButtonName = Localization.Messages.RitRo50bWn(),
            Description = Localization.Messages.RitRo50bWo(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bWp(),
                Placeholder = Localization.Messages.RitRo50bWq(),
                Kind = AlgorithmActionInputKind.Decimal,
                MinimumValue = 0,
                MaximumValue = 100
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWr(),
            ButtonName = Localization.Messages.RitRo50bWs(),
            Description = Localization.Messages.RitRo50bWt()
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWu(),
            ButtonName = Localization.Messages.RitRo50bWv(),
            Description = Localization.Messages.RitRo50bWw()
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bWx(),
            ButtonName = Localization.Messages.RitRo50bWy(),
            Description = Localization.Messages.RitRo50bWz(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bX0(),
                Placeholder = Localization.Messages.RitRo50bX1(),
                Kind = AlgorithmActionInputKind.Decimal,
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bX2(),
            ButtonName = Localization.Messages.RitRo50bX3(),
            Description = Localization.Messages.RitRo50bX4(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bX5(),
                Placeholder = Localization.Messages.RitRo50bX6(),
                Kind = AlgorithmActionInputKind.Text,
                WatermarkDescription = Localization.Messages.RitRo50bX7()
            }
        },
        new()
        {
            ActionCode = Localization.Messages.RitRo50bX8(),
            ButtonName = Localization.Messages.RitRo50bX9(),
            Description = Localization.Messages.RitRo50bXa(),
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bXb(),
                Placeholder = Localization.Messages.RitRo50bXc()
            }
        }
    ];
    /// <summary>
    /// Nineteen debug buttons, every one with Position placement except the reconcile button. The
    /// reverse button carries the RequiresBinance visibility rule and the four buy and sell limit
    /// and stop buttons carry RequiresCTrader.
    /// </summary>
    private static readonly IReadOnlyList<LiveSessionActionButtonDto> DebugActionButtons =
    [
        new()
        {
            // Codes here are the string constants above, not localized accessors, so they stay the
            // same whatever text the names and descriptions resolve to.
            ActionCode = DebugEnterLongMarketAction,
            ButtonName = Localization.Messages.RitRo50bXd(),
            Description = Localization.Messages.RitRo50bXe(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugEnterShortMarketAction,
            ButtonName = Localization.Messages.RitRo50bXf(),
            Description = Localization.Messages.RitRo50bXg(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugCloseCurrentPositionAction,
            ButtonName = Localization.Messages.RitRo50bXh(),
            Description = Localization.Messages.RitRo50bXi(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugClosePositionAction,
            ButtonName = Localization.Messages.RitRo50bXj(),
            Description = Localization.Messages.RitRo50bXk(),
    Placement = LiveSessionActionPlacements.Position,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bXl(),
                MinimumValue = 0,
                MaximumValue = 100
            }
        },
        new()
        {
            ActionCode = DebugDoublePositionAction,
            ButtonName = Localization.Messages.RitRo50bXm(),
            Description = Localization.Messages.RitRo50bXn(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugReversePositionAction,
            ButtonName = Localization.Messages.RitRo50bXo(),
            Description = Localization.Messages.RitRo50bXp(),
    Placement = LiveSessionActionPlacements.Position,
            VisibilityRule = AlgorithmFeatureVisibilityRules.RequiresBinance
        },
        new()
        {
            ActionCode = DebugReconcileBrokerStateAction,
            ButtonName = Localization.Messages.RitRo50bXq(),
            Description = Localization.Messages.RitRo50bXr()
        },
        new()
        {
            ActionCode = DebugSetStopLossAction,
            ButtonName = Localization.Messages.RitRo50bXs(),
            Description = Localization.Messages.RitRo50bXt(),
    Placement = LiveSessionActionPlacements.Position,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bXu(),
                Placeholder = Localization.Messages.RitRo50bXv(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugSetTakeProfitAction,
            ButtonName = Localization.Messages.RitRo50bXw(),
            Description = Localization.Messages.RitRo50bXx(),
    Placement = LiveSessionActionPlacements.Position,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bXy(),
                Placeholder = Localization.Messages.RitRo50bXz(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugUpdateStopLossPriceAction,
            ButtonName = Localization.Messages.RitRo50bY0(),
            Description = Localization.Messages.RitRo50bY1(),
    Placement = LiveSessionActionPlacements.Position,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bY2(),
                Placeholder = Localization.Messages.RitRo50bY3(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugUpdateTakeProfitPriceAction,
            ButtonName = Localization.Messages.RitRo50bY4(),
            Description = Localization.Messages.RitRo50bY5(),
    Placement = LiveSessionActionPlacements.Position,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bY6(),
                Placeholder = Localization.Messages.RitRo50bY7(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugCancelStopLossAction,
            ButtonName = Localization.Messages.RitRo50bY8(),
            Description = Localization.Messages.RitRo50bY9(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugCancelTakeProfitAction,
            ButtonName = Localization.Messages.RitRo50bYa(),
            Description = Localization.Messages.RitRo50bYb(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugPlaceBuyLimitAction,
            ButtonName = Localization.Messages.RitRo50bYc(),
            Description = Localization.Messages.RitRo50bYd(),
    Placement = LiveSessionActionPlacements.Position,
            VisibilityRule = AlgorithmFeatureVisibilityRules.RequiresCTrader,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bYe(),
                Placeholder = Localization.Messages.RitRo50bYf(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugPlaceBuyStopAction,
            ButtonName = Localization.Messages.RitRo50bYg(),
            Description = Localization.Messages.RitRo50bYh(),
    Placement = LiveSessionActionPlacements.Position,
            VisibilityRule = AlgorithmFeatureVisibilityRules.RequiresCTrader,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bYi(),
                Placeholder = Localization.Messages.RitRo50bYj(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugPlaceSellLimitAction,
            ButtonName = Localization.Messages.RitRo50bYk(),
            Description = Localization.Messages.RitRo50bYl(),
    Placement = LiveSessionActionPlacements.Position,
            VisibilityRule = AlgorithmFeatureVisibilityRules.RequiresCTrader,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bYm(),
                Placeholder = Localization.Messages.RitRo50bYn(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugPlaceSellStopAction,
            ButtonName = Localization.Messages.RitRo50bYo(),
            Description = Localization.Messages.RitRo50bYp(),
    Placement = LiveSessionActionPlacements.Position,
            VisibilityRule = AlgorithmFeatureVisibilityRules.RequiresCTrader,
            Input = new AlgorithmActionInputDefinition
            {
                Label = Localization.Messages.RitRo50bYq(),
                Placeholder = Localization.Messages.RitRo50bYr(),
                MinimumValue = 0
            }
        },
        new()
        {
            ActionCode = DebugCancelBrokerOrderAction,
            ButtonName = Localization.Messages.RitRo50bYs(),
            Description = Localization.Messages.RitRo50bYt(),
    Placement = LiveSessionActionPlacements.Position
    },
        new()
        {
            ActionCode = DebugAmendPendingOrderAction,
            ButtonName = Localization.Messages.RitRo50bYu(),
            Description = Localization.Messages.RitRo50bYv(),
    Placement = LiveSessionActionPlacements.Position
    }
    ];
    /// <summary>
    /// One calendar instance shared by all instances through the interface.
    /// </summary>
    private static readonly IChartSessionCalendar ChartSessionCalendar = new MarketHoursChartSessionCalendar();
    /// <summary>
    /// Timer is readonly; the int flag next to it is separate mutable state.
    /// </summary>
    private readonly Timer _housekeepingTimer;
    private int _housekeepingRunning;
    /// <summary>
    /// Four internal event-name constants, written in upper case with underscores, unlike the
    /// camelCase and snake_case event names elsewhere.
    /// </summary>
    internal const string RithmicForcedLogoutEvent = "RITHMIC_TICKER_FORCED_LOGOUT";
    internal const string CqgForcedLogoffEvent = "CQG_FORCED_LOGOFF";
    internal const string CqgConnectionLostEvent = "CQG_CONNECTION_LOST";
    internal const string CqgMarketDataDisconnectedEvent = "CQG_MARKET_DATA_DISCONNECTED";
    /// <summary>
    /// Forced-logout and session-removed handlers are assignable delegates, null until set.
    /// </summary>
    private Func<string, Task> _forcedLogoutHandler;
    private Action<string> _sessionRemovedHandler;
    /// <summary>
    /// Wrapped in double underscores like BrokerPositionMarksKey.
    /// </summary>
    internal const string ScreenerFeedSessionId = "__screener_feed__";
    /// <summary>
    /// The provider itself may be null, and its return type is nullable, so a caller can get no
    /// ledger either way.
    /// </summary>
    private Func<NativeAuthoritativeOperationLedger?> _operationLedgerProvider;

    /// <summary>
    /// A 50 ms retry delay, half the 100 ms ProviderPollDelay.
    /// </summary>
    private static readonly TimeSpan QuoteRetryDelay = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan QuotePollInterval;

    /// <summary>
    /// A status string like the reconciliation and connection states, matched by exact text.
    /// </summary>
    private const string AwaitingLaterBrokerBarStatus = "AwaitingLaterBrokerBar";
    /// <summary>
    /// Read once when the type initializes; on a machine with 8 logical processors this is 8.
    /// </summary>
    internal static readonly int MaxConcurrentStarts = Environment.ProcessorCount;
    /// <summary>
    /// Initial and maximum count both equal MaxConcurrentStarts, so at most that many holders at
    /// once. Must stay below MaxConcurrentStarts: if it ran first it would read 0, and
    /// SemaphoreSlim rejects a maximum count of 0 with an exception.
    /// </summary>
    private static readonly SemaphoreSlim StartThrottle = new(MaxConcurrentStarts, MaxConcurrentStarts);
    /// <summary>
    /// A batch of 20 can exceed the semaphore count; on 8 processors only 8 of those 20 hold the
    /// semaphore at the same time.
    /// </summary>
    internal const int MaxStartBatch = 20;

    /// <summary>
    /// Deal retries span 1 minute; AutoResumeWindow is 10 minutes.
    /// </summary>
    private static readonly TimeSpan DealRetryWindow = TimeSpan.FromMinutes(1);
    private Func<ProtoOADeal, long?, Task> _dealHandler;
    private static readonly TimeSpan AutoResumeWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A public const is copied into any assembly that references it when that assembly compiles,
    /// so changing this value needs those callers rebuilt.
    /// </summary>
    public const string AutoResumeEnvVar = "WELVORO_LIVE_AUTO_RESUME";
    /// <summary>
    /// 65 seconds, longer than the 25 second guard queue timeout and the 30 second provider scope
    /// timeout.
    /// </summary>
    private static readonly TimeSpan LadderRequestTimeout = TimeSpan.FromSeconds(65);
    private static readonly TimeSpan GuardQueueTimeout = TimeSpan.FromSeconds(25);
    private Func<DateTime> _fleetClock;
    /// <summary>
    /// WorkspaceKeyPrefix ends with this separator character, so the two must stay consistent if
    /// either changes.
    /// </summary>
    internal const string KeySeparator = "_";
    /// <summary>
    /// Fleet actions time out after 5 seconds and retry after 15, so each retry cycle waits three
    /// times the timeout.
    /// </summary>
    internal static readonly TimeSpan FleetActionTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FleetActionRetryDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Risk checks run every 5 seconds; the 30 second unmeasured grace spans six checks, and 3
    /// retries at 30 seconds cover 90 seconds.
    /// </summary>
    public const int FleetRiskCheckIntervalSeconds = 5;
    public const int FleetRiskUnmeasuredGraceSeconds = 30;
    public const int FleetRiskActionRetryLimit = 3;
    public const int FleetRiskActionRetrySeconds = 30;
    private const string UnknownStrategyName = "UnknownStrategy";
    private const string WorkspaceKeyPrefix = "workspace_";
    private const string KillSwitchSource = "Kill switch";
    /// <summary>
    /// Thirty seconds, six fleet risk check intervals.
    /// </summary>
    private static readonly TimeSpan FleetRiskEvaluationTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Fleet risk store and version counter are mutable instance fields, not readonly.
    /// </summary>
    private FleetRiskStore _fleetRiskStore;
    private long _fleetRiskVersion;
    private LiveBrokerAccountCatalogService _accountCatalogService;
    /// <summary>
    /// 65536 bytes is exactly 64 KiB.
    /// </summary>
    private const int MaxPluginPayloadBytes = 65536;
    private const string FleetSetEntryGuardAction = "fleet_set_entry_guard";
    /// <summary>
    /// A length bound of 500.
    /// </summary>
    private const int MaxGuestStackLength = 500;
    private static readonly TimeSpan IndicatorRouteTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Four internal field-name constants in camelCase; MaxProtectionUpdates caps at 20.
    /// </summary>
    internal const string StopLossPriceField = "stopLossPrice";
    internal const string TakeProfitPriceField = "takeProfitPrice";
    internal const string StopLossDistanceField = "stopLossDistance";
    internal const string TakeProfitDistanceField = "takeProfitDistance";
    internal const int MaxProtectionUpdates = 20;
    /// <summary>
    /// System.Threading.Timer is named in full here, while _housekeepingTimer uses the short Timer
    /// name.
    /// </summary>
    private System.Threading.Timer _indicatorTimer;
    private int _indicatorTimerRunning;
    private LiveMarketDepthService _marketDepthService;
    private LiveFuturesContractMonitor _futuresContractMonitor;
    /// <summary>
    /// An override factory turning a start request into an AlgorithmBase; null until assigned.
    /// </summary>
    private Func<LiveSessionStartRequest, AlgorithmBase> _algorithmOverrideFactory;
    /// <summary>
    /// Warmup of 3 seconds and BarBackfillTimeout of 5 seconds.
    /// </summary>
    internal static readonly TimeSpan BarBackfillWarmup = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan BarBackfillTimeout = TimeSpan.FromSeconds(5);
    private TradingHoursResolutionService _tradingHoursResolutionService;
    /// <summary>
    /// Retry delay 2 seconds and maximum delay 15 seconds; the maximum is seven and a half retry
    /// delays.
    /// </summary>
    internal static readonly TimeSpan BackfillRetryDelay = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan BackfillMaxDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Tier values 1 and 2; the batch size of 256 doubles to the 512 maximum.
    /// </summary>
    private const int BackfillTierBase = 1;
    private const int BackfillTierFull = 2;
    private const int BackfillBatchSize = 256;
    private const int BackfillMaxBatchSize = 512;
    /// <summary>
    /// Three attempts at 6 seconds each use 18 seconds, well inside the 2 minute session timeout.
    /// </summary>
    private const int MaxBackfillAttempts = 3;
    private static readonly TimeSpan BackfillAttemptTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan BackfillSessionTimeout = TimeSpan.FromMinutes(2);
    private MonitoredBrokerAccountsStore _monitoredAccountsStore;
    /// <summary>
    /// History loading waits 5 seconds before starting and times out after 10.
    /// </summary>
    private static readonly TimeSpan HistoryLoadDelay = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan HistoryLoadTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Retry delays of 10, 20 and 30 seconds, so all three together wait 60 seconds.
    /// </summary>
    private static readonly TimeSpan[] HistoryLoadRetryDelays =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30)
    ];
    /// <summary>
    /// History-load state: a timer, two int flags and a plain bool disposal flag.
    /// </summary>
    private static readonly TimeSpan HistoryLoadPollInterval = TimeSpan.FromSeconds(2);
    private System.Threading.Timer _historyLoadTimer;
    private int _historyLoadRunning;
    private int _historyLoadPending;
    private bool _historyLoadDisposed;
    private static readonly TimeSpan HistoryLoadStaleAfter;
    /// <summary>
    /// A queue bound of 200 entries.
    /// </summary>
    private const int MaxHistoryLoadQueue = 200;
    /// <summary>
    /// Returns a nullable tuple: null means no result, otherwise a string paired with an optional
    /// decimal.
    /// </summary>
    private Func<long, bool, (string, decimal?)?> _positionSymbolResolver;
    internal const string SimulationReferencePriceEvent = "SimulationReferencePrice";
    /// <summary>
    /// A second AsyncLocal scope with the same flow rules as CurrentRequestScope: values set in a
    /// callee do not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<SimulationScope> CurrentSimulationScope = new();
    /// <summary>
    /// The override id field name is internal, while the two result codes beside it are private,
    /// snake_case strings.
    /// </summary>
    internal const string StaleQuoteOverrideIdField = "staleQuoteOverrideId";
    private const string StaleQuoteOverrideClosedCode = "stale_quote_override_closed";
    private const string StaleQuoteOverrideCannotSendCode = "stale_quote_override_cannot_send";
    /// <summary>
    /// Up to 50 stale-quote overrides.
    /// </summary>
    private const int MaxStaleQuoteOverrides = 50;
    /// <summary>
    /// Both key prefixes end with a colon; the live-setting prefix is internal and the account
    /// prefix private.
    /// </summary>
    internal const string LiveSettingKeyPrefix = "live-setting:";
    private const string CTraderAccountKeyPrefix = "ctrader-account:";
    /// <summary>
    /// Cached status list with a 500 ms lifetime; MaxStatusEntries bounds it at 200000.
    /// </summary>
    private IReadOnlyList<LiveSessionStatusResponse> _lastSessionStatuses;
    internal static readonly TimeSpan StatusCacheLifetime = TimeSpan.FromMilliseconds(500);
    internal const int MaxStatusEntries = 200000;
    /// <summary>
    /// The lookup runs once when the type initializes; if the system has no zone with that id,
    /// FindSystemTimeZoneById throws and the type cannot be initialized.
    /// </summary>
    private static readonly TimeZoneInfo NewYorkTimeZone = TimeZoneInfo.FindSystemTimeZoneById(MarketHoursChartSessionCalendar.NewYorkTimeZoneId);
    /// <summary>
    /// ConditionalWeakTable does not keep a client alive; once a client is collected, its entry and
    /// the per-client dictionary of samplers are released with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ILiveBrokerClient, ConcurrentDictionary<long, CTraderSessionKeyDiagnosticsSampler>> SessionKeyDiagnostics = new();
}
