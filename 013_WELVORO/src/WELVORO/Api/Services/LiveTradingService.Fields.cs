/*
 * Declares the shared state of LiveTradingService and the constructor that wires injected
 * collaborators into properties and starts background work. Most per-account and per-position
 * state sits in concurrent dictionaries keyed by string or PositionKey, but several Dictionary and
 * HashSet fields are not thread-safe and rely on the object and SemaphoreSlim fields declared
 * alongside them. The constructor works in a fixed order: it stores dependencies, builds the order
 * and deal event queues, and defers creation of the market-data repair service. It then hooks
 * WebSocket client events, starts the periodic feed-health timer, calls RestoreState and
 * InitializeMonitoring, and finally subscribes to symbol-property reloads.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using WELVORO.Core;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Configuration;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Core.Services;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Platform.Contracts;
using Analytics.Series;
using App.Conversion;
using Backtesting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Networking;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : global::WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, global::WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    private readonly ConcurrentDictionary<string, AccountStartPrice> accountStartPrices = new(StringComparer.Ordinal);
    /// <summary>
    /// Unlike accountStartPrices, this dictionary ignores case, so "Abc" and "ABC" name the same
    /// key. The byte value type lets the dictionary act as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> ClaimedKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly object outerLock = new();
    private readonly object executionLock = new();
    private readonly FleetSnapshotBuilder orderCache = new();
    /// <summary>
    /// positionCaches and dealCaches are plain Dictionary instances, so concurrent readers and
    /// writers must synchronize outside the collection.
    /// </summary>
    private readonly Dictionary<PositionKey, PositionCache> positionCaches = new();
    private readonly Dictionary<PositionKey, OrderSyncTracker> dealCaches = new();
    /// <summary>
    /// Each queued position carries its event time and a sequence number with the payload, so a
    /// consumer can order or discard entries without asking the broker again.
    /// </summary>
    private readonly ConcurrentQueue<(PositionKey Key, ProtoOAPosition Pos, DateTime EventTime, long SeqNum, long LogBuild)> pendingPositions = new();
    /// <summary>
    /// IsUpdate separates an order amendment from a newly seen order, and the item keeps the same
    /// event-time and sequence fields as pendingPositions.
    /// </summary>
    private readonly ConcurrentQueue<(PositionKey Key, ProtoOAOrder Order, bool IsUpdate, DateTime EventTime, long SeqNum)> orderUpdateQueue = new();
    private readonly ConcurrentDictionary<PositionKey, byte> activeTargets = new();
    private readonly ConcurrentDictionary<PositionKey, (string, DateTime?)> errorByTarget = new();
    /// <summary>
    /// The initial and maximum counts of two let at most two callers hold this gate at once.
    /// syncGate below has the same limit.
    /// </summary>
    private readonly SemaphoreSlim positionGate = new(2, 2);
    private readonly ConcurrentDictionary<PositionKey, DateTime> lastSeenByTarget = new();
    private readonly ConcurrentDictionary<PositionKey, byte> flaggedTargets = new();
    private readonly SemaphoreSlim syncGate = new(2, 2);
    /// <summary>
    /// Each reconcile response is stored with a timestamp and a long value. Like the other plain
    /// Dictionary fields, this one needs external locking.
    /// </summary>
    private readonly Dictionary<PositionKey, (ProtoOAReconcileRes, DateTime, long)> reconcileByTarget = new();
    private readonly Dictionary<string, string> accountAliases = new(StringComparer.Ordinal);
    private readonly HashSet<string> disabledAccounts = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim startGate = new(1, 1);

    private TimeSpan startTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// ConditionalWeakTable keys by reference identity and does not keep an options instance alive,
    /// so its MarketContext entry can be collected along with the options object.
    /// </summary>
    private readonly ConditionalWeakTable<LiveVenueConnectionOptions, MarketContext> venueOptionStates = new();

    /// <summary>
    /// The field is mutable, so the time source can be swapped; by default it reads DateTime.UtcNow
    /// on every call.
    /// </summary>
    private Func<DateTime> utcNowProvider = () => DateTime.UtcNow;

    private TimeSpan heartbeatInterval = TimeSpan.FromSeconds(15);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, int> failureCounts = new(StringComparer.Ordinal);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, byte> quarantinedAccounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// retryAttempts and attemptCounters below hold similar tuples, but here the account id is
    /// nullable and the value records when the account was last seen.
    /// </summary>
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, (int? AccountId, DateTime SeenAtUtc)> retryAttempts = new(StringComparer.OrdinalIgnoreCase);

    private readonly global::System.Collections.Concurrent.ConcurrentQueue<global::WELVORO.Api.Services.Notifications.NotificationEnvelope> notificationQueue = new();

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, (string BlockKey, string Detail)> pendingActions = new(StringComparer.Ordinal);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, string> actionTokens = new(StringComparer.Ordinal);
    private TimeSpan rollCheckInterval = TimeSpan.FromMinutes(1);
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, FuturesAutoRoll> futuresAutoRolls = new(StringComparer.Ordinal);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, string> accountSymbols = new(StringComparer.Ordinal);
    private readonly object actionLock = new();
    private readonly ConcurrentDictionary<string, LiveSessionEntry> sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PortfolioRun> portfolioRuns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Generated once per service instance as 32 hex digits with no hyphens, so two instances never
    /// share a tag by construction.
    /// </summary>
    private readonly string accountTag = Guid.NewGuid().ToString("N");
    private readonly KeyedAsyncLock keyedLock = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim startupGate = new(1, 1);
    private readonly SemaphoreSlim shutdownGate = new(1, 1);
    /// <summary>
    /// The nested structure maps a case-insensitive string to numeric ids, and each id to a set of
    /// strings. Neither level is thread-safe.
    /// </summary>
    private readonly Dictionary<string, Dictionary<long, HashSet<string>>> subscriptionIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DetectHostedBuild runs once, when the object is constructed, and the result is fixed for the
    /// instance's lifetime.
    /// </summary>
    private readonly bool isHostedBuild = DetectHostedBuild();

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> lastHeartbeats = new(StringComparer.OrdinalIgnoreCase);
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> lastConnectedAt = new(StringComparer.OrdinalIgnoreCase);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, byte> activeSessions = new(StringComparer.Ordinal);

    /// <summary>
    /// The map stores Lazy&lt;Task&gt; rather than Task, so a value built by a caller that loses a
    /// GetOrAdd race never starts work unless its Value is read. historyLoaders and
    /// reconcileLoaders use the same shape.
    /// </summary>
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task>> sessionLoaders = new(StringComparer.OrdinalIgnoreCase);
    private readonly ArchiveCache rateLimiter = new(32, 128_000, default(TimeSpan?), null);

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<GapFetchResult>>> historyLoaders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SpotFetchEntry> fetchCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<ProtoOAReconcileRes>>> reconcileLoaders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// BarRequestKeyComparer.Instance, not the key's default equality, decides when two requests
    /// share a cache entry. barCaches uses the same comparer.
    /// </summary>
    private readonly ConcurrentDictionary<BarRequestKey, BarCache<ProtoOATrendbar>> trendbarCaches = new(BarRequestKeyComparer.Instance);
    private readonly ConcurrentDictionary<BarRequestKey, BarCache<Bar>> barCaches = new(BarRequestKeyComparer.Instance);

    private readonly ConcurrentDictionary<string, PositionKey> sharedBrokerStates = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, string>> PositionOwnersByBroker = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, (string CredentialScope, IReadOnlyList<string> TradingSchedule)> accountLabels = new(StringComparer.Ordinal);

    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly ConcurrentDictionary<string, AccountFailure> accountFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> brokerNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> lastRefreshTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> keyTimestamps = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (int AccountId, DateTime StoppedAtUtc)> attemptCounters = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> lastPingTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (DateTime ObservedAtUtc, decimal Value)> lastPrices = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim priceGate = new(1, 1);
    /// <summary>
    /// A tuple key compares its three strings with default, case-sensitive equality, unlike the
    /// OrdinalIgnoreCase dictionaries around it.
    /// </summary>
    private readonly ConcurrentDictionary<(string CredentialIdentityHash, string BrokerHost, string OAuthHost), bool> visibilityFlags = new();

    private readonly ConcurrentDictionary<string, bool> enabledVenues = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, SemaphoreSlim> symbolLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> resolvedSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AccountReconciler> retryStates = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, LiveVenueConnectionOptions> venueConnectionOptions = new();
    private readonly ConcurrentDictionary<string, string> accountCodes = new();

    private readonly ConcurrentDictionary<Guid, ConnectionSession> Sessions = new();

    /// <summary>
    /// The field is initialised from MaintainerVenues.AvailableInThisBuild but is not readonly, so
    /// the value can change after construction.
    /// </summary>
    private bool availableInBuild = MaintainerVenues.AvailableInThisBuild;

    private TimeSpan sweepInterval = TimeSpan.FromSeconds(60);
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, CachedMarketState> executionStates = new(StringComparer.OrdinalIgnoreCase);

    private Func<DateTime> utcNowFallback = () => DateTime.UtcNow;

    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, CachedOpenState> openStateCache = new(StringComparer.OrdinalIgnoreCase);

    private TimeSpan sessionTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Up to three callers can hold this gate at once, more than the two allowed by positionGate
    /// and syncGate.
    /// </summary>
    private readonly global::System.Threading.SemaphoreSlim commandGate = new(3, 3);
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, BrokerRecord> reconnectStates = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, byte> pendingCommands = new(StringComparer.OrdinalIgnoreCase);

    private ClockSource clock = NetworkChangeObserver.Instance;

    private readonly SemaphoreSlim clockGate = new(1, 1);
    private readonly object syncRoot = new();
    /// <summary>
    /// The field is not readonly, so the completion source can be replaced with a fresh one after
    /// it has completed.
    /// </summary>
    private TaskCompletionSource readySignal = NewTaskCompletionSource();

    private TimeSpan idleTimeout = TimeSpan.FromMinutes(15);

    private TimeSpan reconnectDelay = TimeSpan.FromSeconds(20);
    private readonly object finalLock = new();

    public LiveTradingService(
        WelvoroConfiguration config,
        ILoggerFactory loggerFactory,
        ILogger<LiveTradingService> logger,
        AlgorithmFactory algorithmFactory,
        PluginAlgorithmLoader pluginLoader,
        ILiveBrokerClientFactory brokerClientFactory,
        RemoteWorkerClientFactory workerClientFactory,
        WebSocketHandler wsHandler = null,
        SymbolPropertiesDatabase symbolPropertiesDb = null,
        CTraderSecurityMasterRefreshService cTraderSecurityMasterRefresh = null,
        CTraderScheduleStore cTraderScheduleStore = null,
        LiveTradeAuditStore tradeAuditStore = null,
        InteractiveBrokersGatewayAuthService interactiveBrokersAuthService = null,
        NativeWorkloadProtectionService protectionService = null,
        TradingHoursDefinitionStore tradingHoursDefinitionStore = null,
        LiveSettingsStore liveSettingsStore = null,
        INotificationPublisher notificationPublisher = null,
        CTraderConnectionRegistry cTraderConnectionRegistry = null,
        CTraderLinkedIdentityStore cTraderLinkedIdentities = null,
        IBrokerCredentialService brokerCredentials = null,
        IUserTradingConfirmation userTradingConfirmation = null)
    {
        UserTradingConfirmation = userTradingConfirmation;
        TradingConfiguration = config;
        LoggerFactory = loggerFactory;
        Logger = logger;
        AlgorithmFactory = algorithmFactory;
        PluginAlgorithmLoader = pluginLoader;
        // brokerGateway gets its own logger from loggerFactory, so a null factory fails here
        // before any queue or timer is created.
        brokerGateway = new BrokerSessionState(pluginLoader, loggerFactory.CreateLogger<BrokerSessionState>());
        LiveBrokerClientFactory = brokerClientFactory;
        RemoteWorkerClientFactory = workerClientFactory;
        WebSocketHandler = wsHandler;
        SymbolPropertiesDatabase = symbolPropertiesDb;
        SecurityMasterRefreshService = cTraderSecurityMasterRefresh;
        ConnectionRegistry = cTraderConnectionRegistry;
        // When no audit store is injected, one is built from config, so TradeAuditStore is never
        // null after construction. The other optional dependencies may stay null.
        TradeAuditStore = tradeAuditStore ?? new LiveTradeAuditStore(config, loggerFactory.CreateLogger<LiveTradeAuditStore>());
        SettingsStore = liveSettingsStore;
        ScheduleStore = cTraderScheduleStore;
        GatewayAuthService = interactiveBrokersAuthService;
        WorkloadProtectionService = protectionService;
        TradingHoursDefinitionStore = tradingHoursDefinitionStore;
        NotificationPublisher = notificationPublisher;
        LinkedIdentityStore = cTraderLinkedIdentities;
        BrokerCredentialService = brokerCredentials;

        // The fetch delegate logs each request and then forwards the time window, limit and token
        // unchanged to GetOrderHistoryAsync. Orders are identified by OrderId and passed through
        // as-is. IsQueuePaused is given to the queue as a delegate, so it is checked when the
        // queue calls it rather than now.
        OrderQueue = new EventQueue<ProtoOAOrder>(
            (client, from, to, limit, token) =>
            {
                Logger.LogInformation(global::Localization.Messages.OrderHistoryRequestMessage());
                return client.GetOrderHistoryAsync(from, to, limit, token);
            },
            order => order.OrderId,
            order => order,
            null,
            IsQueuePaused,
            default(TimeSpan?),
            default(TimeSpan?));
        // DealQueue mirrors OrderQueue, except that it fetches through GetRecentDealHistoryAsync
        // and identifies entries by DealId.
        DealQueue = new EventQueue<ProtoOADeal>(
            (client, from, to, limit, token) =>
            {
                Logger.LogInformation(global::Localization.Messages.DealHistoryRequestMessage());
                return client.GetRecentDealHistoryAsync(from, to, limit, token);
            },
            deal => deal.DealId,
            deal => deal,
            null,
            IsQueuePaused,
            default(TimeSpan?),
            default(TimeSpan?));

        // CreateMarketDataRepairService runs only on the first read of Value, not during
        // construction.
        LazyMarketDataRepair = new Lazy<MarketDataRepairService>(CreateMarketDataRepairService);
        // The WebSocket handler is optional, so client-event registration is skipped when none was
        // injected.
        if (WebSocketHandler != null)
        {
            WebSocketHandler.RegisterClientHandler(OnWebSocketClientEvent);
        }

        // The first PublishFeedHealth tick comes one ConnectionProbeInterval after this line and
        // then repeats at that interval on a thread-pool thread. It can therefore run while
        // RestoreState or InitializeMonitoring is still executing.
        ReconnectTimer = new System.Threading.Timer(_ => PublishFeedHealth(), null, ConnectionProbeInterval, ConnectionProbeInterval);
        RestoreState();
        InitializeMonitoring();

        if (SymbolPropertiesDatabase != null)
        {
            // The subscription is made last and only when a symbol properties database was
            // injected. The database's event then holds a reference to this service.
            SymbolPropertiesDatabase.Reloaded += OnSymbolPropertiesReloaded;
        }
    }
}
